using System.Diagnostics;
using System.Reflection;

namespace Scout
{
    /// <summary>
    /// Helpers of the windows.
    /// </summary>
    public static class UIHelpers
    {
        /// <summary>
        /// Opens the address in the default browser.
        /// </summary>
        /// <param name="uri">The address to show</param>
        public static void LaunchBrowserUriDisplay(string uri)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, uri);
            Process.Start(uri);
        }
    }
}
