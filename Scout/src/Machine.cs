namespace Scout
{
    /// <summary>
    /// A row of the main window's machine list.
    /// </summary>
    public class Machine
    {
        /// <summary>
        /// Fqdn
        /// </summary>
        public string Fqdn { get; set; }

        /// <summary>
        /// User
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// MachineType
        /// </summary>
        public string MachineType { get; set; }

        /// <summary>
        /// Action
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// Cdm
        /// </summary>
        public CXDataMachine Cdm { get; set; }
    }
}
