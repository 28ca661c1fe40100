namespace Scout
{
    /// <summary>
    /// Holder of the hidden features' variables (StaticTouch.HidenVariables).
    /// </summary>
    public class HidenVars
    {
    }

    /// <summary>
    /// A report package that this run saved.
    /// </summary>
    public class CollectedDataPackage
    {
        /// <summary>
        /// CollectedDataPackage
        /// </summary>
        /// <param name="filePath">Path of the package's zip</param>
        public CollectedDataPackage(string filePath)
        {
            this.FilePath = filePath;
        }

        /// <summary>
        /// FilePath
        /// </summary>
        public string FilePath { get; private set; }
    }
}
