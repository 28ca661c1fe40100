using System;
using System.Reflection;

namespace Scout
{
    /// <summary>
    /// CXCwcMethods module holds obrotro CWC related methods
    /// </summary>
    public class CXCwcMethods
    {
        /// <summary>
        /// Checks if remote powershell sdk is installed
        ///  1) checks for sdkproxy folder
        ///  2) checks for Snapin folder with Obrotro key object existsin32
        ///  3) checks for Snapin folder with Obrotro key object exists64
        /// </summary>
        /// <returns></returns>
        public static bool IsRemotePoshInstalled()
        {
            // Short-circuit OR, so later queries run only while the earlier ones find nothing;
            // each one runs a separate script.
            return RegistryKeyExists("(Get-ItemProperty HKLM:\\Software\\Obrotro\\SDKProxy\\Snapin\\*)") // x32
                   || RegistryKeyExists("(Get-ItemProperty HKLM:\\Software\\Wow6432Node\\Obrotro\\SDKProxy\\Snapin\\*)") // x64  
                   || RegistryKeyExists("(Get-ItemProperty HKLM:\\Software\\Microsoft\\PowerShell\\*\\PowerShellSnapIns\\Obrotro.Sdk.Proxy.*)") // x32 inc. MSPowerShell7
                   || RegistryKeyExists("(Get-ItemProperty HKLM:\\Software\\Wow6432Node\\Microsoft\\PowerShell\\*\\PowerShellSnapIns\\Obrotro.Sdk.Proxy.*)"); // x64 inc. MSPowerShell7
        }

        /// <summary>
        /// Key exists test
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static bool RegistryKeyExists(string command)
        {
            // Any non-empty output counts as the key existing; the content is never inspected.
            string data = StaticTouch.GlobalMethods.RunScript(command);
            // Only trailing CR and LF are stripped, so output of just spaces still counts as
            // existing. A script that failed gives null, which counts as missing.
            data = data?.TrimEnd('\r', '\n');

            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            Logger.Info(MethodBase.GetCurrentMethod().Name, "Registry key exists from command: " + command);

            return true;
        }

        /// <summary>
        /// Check User CWC Authentication
        /// </summary>
        /// <returns></returns>
        public static bool IsUserCwcAuthenticated()
        {
            bool checkResult = false;

            // The command runs only after a global runspace has been created; if creation fails
            // the result is false without running it.
            if (StaticTouch.GlobalMethods.CreateGlobalRunspace())
            {
              // Any non-null script output, even an empty string, counts as authenticated.
              checkResult =  (StaticTouch.GlobalMethods.RunScript("Get-CwcAuthentication") != null);
            }

            return checkResult;
        }
    }
}
