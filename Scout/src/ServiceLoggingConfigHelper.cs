/*
 * Builds the per-machine lists of agent services whose logging can be switched, reads each
 * service's executable path through WMI locally or through WS-Management (WinRM) remotely, and
 * switches logging by editing the service's .config appSettings or by writing or deleting an XML
 * file beside the executable. CheckServiceLogging has to run before a change or a check because it
 * fills Msci.SvcConfigPathName, which both the change and the check methods read.
 * ChangeServiceAndLogging then restarts the service; the remote restart also stops and restarts
 * the services that depend on it. WinRM itself is handled apart from the services: it is enabled
 * or stopped with command-line tools and confirmed with a "winrm id" probe. All results go back
 * through the passed MachineServicesConfiguration (Status, IsButtonOn, Msci.SvcConfigPathName),
 * and remote files are reached through administrative-share UNC paths built by ConvertToUnc.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Xml;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// Contains methods and data for configuring the logging for the agent services on a machine.
    /// </summary>
    public static class ServiceLoggingConfigHelper
    {       
        /// <summary>
        /// Start of a WS-Management resource URI that selects one Win32_Service instance by name;
        /// callers append the service name as it stands, so "BrokerAgent" gives
        /// "...Win32_Service?Name=BrokerAgent".
        /// </summary>
        private static string uriprefix = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/Win32_Service?Name=";

        /// <summary>
        /// Get service list.
        /// </summary>
        public static Collection<MachineServiceInfo> GetWinRMConfigList(CXDataMachine cdm)
        {
            // The single entry uses the same resource string for its display name, service name
            // and short name, and has an empty log path; the machine argument is not read.
            Collection<MachineServiceInfo> msciList = new Collection<MachineServiceInfo>();
            string sName = Resources.WinRMSvcLogUI_WinRMConfig;

            msciList.Add(new MachineServiceInfo(sName, sName, sName, string.Empty));

            return msciList;
        }

        /// <summary>
        /// Get service list.
        /// </summary>
        public static Collection<MachineServiceInfo> GetServiceLogConfigList(CXDataMachine cdm)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            Collection<MachineServiceInfo> msciList = new Collection<MachineServiceInfo>();

            // cdm.VM must be non-null here and below; the machine type and the global run type
            // together pick which entries go into the list.
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "cdm.VM = {0}, VMType = {1}", cdm.VM.VMMachineName, cdm.VM.VMType));

            // A desktop-type VDA gets two entries: one agent chosen by run type and OS version,
            // and the PorticaService entry.
            if (cdm.VM.VMType == VirtualMachineType.Vda)
            {
                 switch (StaticTouch.Runtype)
                {
                    case RunType.XD7:
                    case RunType.XDC:
                        // Under XD7 or XDC, an OS version such as "6.1" gives the BrokerAgent
                        // entry and "5.1" gives WorkstationAgent; OSVer must not be null.
                        if (!cdm.VM.OSVer.StartsWith("5."))
                        {
                            msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroDesktopService, "BrokerAgent", Resources.WinRMSvcLogUI_BrokerAgent, "c:\\XDLogs\\BrokerAgent.log"));
                        }
                        else
                        {
                            msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroDesktopService, "WorkstationAgent", Resources.WinRMSvcLogUI_WorkstationAgent, "c:\\XDLogs\\WorkstationAgent.log"));
                        }

                        break;

                    // Every run type other than XD7 and XDC always gets WorkstationAgent on a
                    // desktop VDA, whatever the OS version.
                    default:
                        msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroDesktopService, "WorkstationAgent", Resources.WinRMSvcLogUI_WorkstationAgent, "c:\\XDLogs\\WorkstationAgent.log"));
                        break;
                }

                // The fourth argument here is a folder rather than a .log file; the Portica change
                // and check methods work from the executable path and do not read it.
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_IcaService, "PorticaService", Resources.WinRMSvcLogUI_PicaService, @"c:\Documents and Settings\LocalService\Local Settings\Temp"));
            }
            else if (cdm.VM.VMType == VirtualMachineType.ServerVda)
            {
                // A server VDA gets only the BrokerAgent entry, with no run-type or OS check.
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroDesktopService, "BrokerAgent", Resources.WinRMSvcLogUI_BrokerAgent, "c:\\XDLogs\\BrokerAgent.log"));
            }
            else
            {
                // Any other machine type gets the core service entries; the AD identity service
                // name depends on the run type.
                string sAdIdentityServiceName;

                switch (StaticTouch.Runtype)
                {
                    case RunType.XD7:
                    case RunType.XDC:
                        // The two names differ only in the casing of "Ad"/"AD".
                        // CheckServiceLoggingLocal compares names case-sensitively, so this casing
                        // has to match the installed service exactly.
                        sAdIdentityServiceName = "ObrotroAdIdentityService";
                        break;

                    default:
                        sAdIdentityServiceName = "ObrotroADIdentityService";
                        break;
                }

                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroADIdentityService, sAdIdentityServiceName, Resources.WinRMSvcLogUI_ADIdentityService, "c:\\XDLogs\\ADIdentity.log"));
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroBrokerService, "ObrotroBrokerService", Resources.WinRMSvcLogUI_BrokerService, "c:\\XDLogs\\Broker.log"));
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroConfigurationService, "ObrotroConfigurationService", Resources.WinRMSvcLogUI_ConfigurationService, "c:\\XDLogs\\Configuration.log"));
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroHostService, "ObrotroHostService", Resources.WinRMSvcLogUI_HostService, "c:\\XDLogs\\Host.log"));
                msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroMCS, "ObrotroMachineCreationService", Resources.WinRMSvcLogUI_MCS, "c:\\XDLogs\\MachineCreation.log"));

                // XD7 and XDC stop at five entries here; every other run type also gets the
                // machine identity entry, for six.
                switch (StaticTouch.Runtype)
                {
                    case RunType.XD7:
                    case RunType.XDC:
                        break;

                    default:
                        msciList.Add(new MachineServiceInfo(Resources.WinRMSvcLogUI_ObrotroMachineIdentityService, "ObrotroMachineIdentityService", Resources.WinRMSvcLogUI_MachineIdentityService, "c:\\XDLogs\\MachineIdentity.log"));
                        break;
                }
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return msciList;
        }

        /// <summary>
        /// Query the PathName of a service on the local machine.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to check.</param>
        /// <returns>The PathName of the service, or null if the service was not found.</returns>
        public static string CheckServiceLoggingLocal(MachineServicesConfiguration rse)
        {
            // Stays null when no service matches, which CheckServiceLogging treats the same as an
            // empty path.
            string configPathName = null;

            // Enumerates every Win32_Service instance on the local machine and stops at the first
            // match. The class, the collection and each instance are disposed.
            using (ManagementClass managementClass = new ManagementClass("Win32_Service"))
            using (ManagementObjectCollection instances = managementClass.GetInstances())
            {
                foreach (ManagementObject managementObject in instances)
                {
                    using (managementObject)
                    {
                        // An ordinal, case-sensitive match on the WMI Name, so Msci.Name must use
                        // the installed service's exact casing.
                        if (managementObject.GetPropertyValue("Name").ToString() == rse.Msci.Name)
                        {
                            // PathName holds the service's command line as the service control
                            // manager stores it, which can be quoted; CheckServiceLogging trims
                            // quotes and spaces before using it.
                            configPathName = managementObject.GetPropertyValue("PathName").ToString();
                            break;
                        }
                    }
                }
            }

            return configPathName;
        }

        /// <summary>
        /// Query the state of a service on a remote machine.
        /// </summary>
        /// <param name="rse"></param>
        /// <returns></returns>
        public static string GetServiceStateRemote(MachineServicesConfiguration rse)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string state = null;
            // Each call opens its own session on the target machine; Discard is called once the
            // single Get has returned.
            WinRMSession winRMSession = new WinRMSession(rse.Cdm.VM.VMMachineName);

            try
            {
                // For service "BrokerAgent" this builds the prefix followed by "BrokerAgent", one
                // Win32_Service instance.
                string resource = string.Format(CultureInfo.InvariantCulture, "{0}{1}", uriprefix, rse.Msci.Name);                
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "1");
                // Get returns the instance as XML text; a null result leaves state null, and the
                // caller's polling loops take null as the signal to stop waiting.
                string g = winRMSession.Get(resource, string.Empty, string.Empty);
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "2");
                winRMSession.Discard();

                if (g != null)
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "3");
                    doc.LoadXml(g);
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "4");
                    // The lookup matches the literal qualified name "p:State", so the response
                    // must use the prefix p for the Win32_Service properties.
                    XmlNode node = doc.GetElementsByTagName("p:State")[0];
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "5");
                    // Values such as "Running" or "Stopped" are compared exactly by
                    // ChangeService's polling loop.
                    state = node.InnerText;
                }
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (XmlException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return state;
        }

        /// <summary>
        /// Same query as the overload above but for any service name on rse's machine, with no
        /// logging and no exception handling, so every failure goes up to ChangeDependentServices
        /// and on to RestartServiceRemote.
        /// </summary>
        public static string GetServiceStateRemote(MachineServicesConfiguration rse, string svcName)
        {
            string state = null;
            WinRMSession winRMSession = new WinRMSession(rse.Cdm.VM.VMMachineName);

            // svcName comes from the dependent-service list and is appended as it stands.
            string resource = string.Format(CultureInfo.InvariantCulture, "{0}{1}", uriprefix, svcName);
            string g = winRMSession.Get(resource, string.Empty, string.Empty);
            winRMSession.Discard();

            if (g != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(g);
                XmlNode node = doc.GetElementsByTagName("p:State")[0];
                state = node.InnerText;
            }

            return state;
        }

        /// <summary>
        /// Query the PathName of a service on a remote machine.
        /// </summary>
        /// <param name="rse"></param>
        /// <returns></returns>
        public static string GetServiceLoggingPathRemote(MachineServicesConfiguration rse)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string PathName = null;
            // Nothing here catches exceptions: a failure to connect or parse goes up to
            // CheckServiceLogging and, in the change path, to ChangeServiceLoggingSetting's
            // catches.
            WinRMSession winRMSession = new WinRMSession(rse.Cdm.VM.VMMachineName);

            string resource = string.Format(CultureInfo.InvariantCulture, "{0}{1}", uriprefix, rse.Msci.Name);
            string g = winRMSession.Get(resource, string.Empty, string.Empty);
            winRMSession.Discard();

            if (g != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(g);
                // Reads the literal "p:PathName" element, the same property that
                // CheckServiceLoggingLocal reads through WMI.
                XmlNode node = doc.GetElementsByTagName("p:PathName")[0];
                PathName = node.InnerText;
            }

            // PathName is still untrimmed here; quotes are removed by the caller.
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit path=" + PathName);

            return PathName;
        }

        /// <summary>
        /// Check if the erorr log is eanblded on the Machine services or not.
        /// This is for C# or VB .NET utiltiy app that user ..Config file to save the Error log setting.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to check.</param>
        /// <param name="updateButton">Whether or not the button should be updated after the check.</param>
        public static void CheckServiceLogging(MachineServicesConfiguration rse, bool updateButton)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string configPathName = null;

            // The local WMI read is used only when the VM name equals LocalFqdn ignoring case; any
            // other name, including a short name for this machine, goes through WinRM.
            // ChangeServiceAndLogging and ConvertToUnc compare with LocalFqdn case-sensitively.
            if (rse.Cdm.VM.VMMachineName.Equals(StaticTouch.GlobalMethods.LocalFqdn, StringComparison.OrdinalIgnoreCase))
            {
                configPathName = ServiceLoggingConfigHelper.CheckServiceLoggingLocal(rse);
            }
            else {
                configPathName = ServiceLoggingConfigHelper.GetServiceLoggingPathRemote(rse);
            }

            // A null or empty result leaves Msci.SvcConfigPathName as it was, so a value from an
            // earlier check stays in place.
            if (!string.IsNullOrEmpty(configPathName))
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Untrimmed path: " + configPathName);
                // Strips quotes and spaces at both ends: "\"C:\\Svc\\a.exe\"" becomes
                // C:\Svc\a.exe.
                configPathName = configPathName.Trim(new[] { '"', ' ' });

                // A path made only of quotes and spaces is empty after trimming and is skipped.
                if (!string.IsNullOrEmpty(configPathName))
                {
                    // Stored as the executable path, local or UNC; on machine m1, C:\Svc\a.exe
                    // becomes \\m1\C$\Svc\a.exe, and the config methods then open the .config next
                    // to it.
                    rse.Msci.SvcConfigPathName = ServiceLoggingConfigHelper.ConvertToUnc(rse.Cdm.VM.VMMachineName, configPathName);
                }
            }

            if (updateButton)
            {
                // && short-circuits, so the service's config is not read when no path was found
                // this time; with updateButton false IsButtonOn is left unchanged.
                rse.IsButtonOn = (!string.IsNullOrEmpty(configPathName) && ServiceLoggingConfigHelper.CheckServiceExeLogging(rse));
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Change the state of winrm
        /// </summary>
        /// <param name="rse">remotesessionexecutor</param>
        /// <param name="isEnable">target state</param>
        public static void ChangeWinRMConfiguration(MachineServicesConfiguration rse, bool isEnable)
        {

            // results stays empty when no command runs, which is the case for a remote name that
            // fails the character check.
            string results = string.Empty;
            string cmd = string.Empty;
            string args = string.Empty;

            if (rse.Cdm.VM.IsLocal)
            {
                // Local: enabling runs winrm quick config from the system directory, disabling
                // stops the WinRM service with net.exe.
                cmd = string.Format(
                    CultureInfo.InvariantCulture,
                    @"{0}\{1}",
                    Environment.SystemDirectory,
                    isEnable ? "WinRM.cmd" : "net.exe");
                // "qc -q" runs quick config without prompts; "stop winrm" is the net.exe argument
                // form.
                args = isEnable ? "qc -q" : "stop winrm";
                // The returned text is kept only for the disable case, where it decides Status.
                results = StaticTouch.GlobalMethods.ProcessCli(cmd, args, null, null, true);
            }
            else if (IsValidMachineName(rse.Cdm.VM.VMMachineName))
            {
                if (isEnable)
                {
                    // from Remote to enable winrm
                    // If the copied helper could not get WinRM to answer, the fallback only starts
                    // the WinRM service remotely through the service control manager.
                    if (!RemoteWinRMEnable(rse))
                    {
                        // Starts the remote WinRM service through the service control manager; it
                        // only starts the service and does not create listener configuration.
                        cmd = @"c:\windows\system32\sc.exe";
                        args = string.Format(
                            CultureInfo.InvariantCulture,
                            @"\\{0} start ""WinRM""",
                            rse.Cdm.VM.VMMachineName);
                        // This output is ignored for the enable case, because Status is decided by
                        // WinRMID below.
                        results = StaticTouch.GlobalMethods.ProcessCli(cmd, args, null, null, true);
                    }                    
                }
                else
                {
                    // disable winrm use paexec // from local
                    cmd = Path.Combine(StaticTouch.DirUtil, "PAExec.exe");
                    args = string.Format(
                        CultureInfo.InvariantCulture,
                        @"\\{0} c:\Windows\System32\net.exe stop winrm",
                        rse.Cdm.VM.VMMachineName);
                    // Both remote command branches pass the same null arguments and wait flag to
                    // ProcessCli as the local one.
                    results = StaticTouch.GlobalMethods.ProcessCli(cmd, args, null, null, true);
                }
            }

            // Enabling sets Status from a fresh identify probe, whichever path ran; disabling sets
            // Status true whenever the command returned any text, and false when no command ran.
            rse.Status = isEnable ? WinRMID(rse.Cdm.VM.VMMachineName) : !string.IsNullOrEmpty(results); 
        }

        /// <summary>
        /// Change logging settings on the machine service.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to change.</param>
        /// <param name="isEnable">The log switch of Error or Debug log on or off. true is on, false is off. </param>
        public static void ChangeServiceLoggingSetting(MachineServicesConfiguration rse, bool isEnable)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            // Status starts false and only a dispatched change method sets it true, so a caught
            // exception leaves false and ChangeServiceAndLogging skips the restart.
            rse.Status = false;

            try
            {
                // Runs first to refresh Msci.SvcConfigPathName, which all three change methods
                // read; passing false leaves IsButtonOn as it is.
                CheckServiceLogging(rse, false);

                // Dispatch is on the exact service name; WorkstationAgent and the controller
                // services all take the regular appSettings branch.
                switch (rse.Msci.Name)
                {
                    case "PorticaService":
                        ChangePortIcaServiceLoggingSetting(rse, isEnable);
                        break;
                    case "BrokerAgent":
                        ChangeBrokerAgentServiceLoggingSetting(rse, isEnable);
                        break;
                    default:
                        ChangeServiceLoggingSettingRegular(rse, isEnable);
                        break;
                }
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (ConfigurationErrorsException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Change logging settings on the machine service.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to change.</param>
        /// <param name="isEnable">Switch to enable or disable the logging on the service.</param>
        public static void ChangeServiceLoggingSettingRegular(MachineServicesConfiguration rse, bool isEnable)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            // Reset so that a failure anywhere before the save leaves Status false.
            rse.Status = false;

            try
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "try to change log setting for " + rse.Msci.SvcConfigPathName);
                // OpenExeConfiguration is given the executable path and works on the .config
                // beside it; for a remote machine that is the UNC path from CheckServiceLogging.
                Configuration exeConfiguration = ConfigurationManager.OpenExeConfiguration(rse.Msci.SvcConfigPathName);
                KeyValueConfigurationCollection settings = exeConfiguration.AppSettings.Settings;
                // Each lookup returns null when the key is absent; these nulls decide what is
                // added or removed.
                KeyValueConfigurationElement LogToCDFELEMENT = exeConfiguration.AppSettings.Settings["LogToCDF"];
                KeyValueConfigurationElement LogFileName = exeConfiguration.AppSettings.Settings["LogFileName"];
                KeyValueConfigurationElement OverwriteLogFile = exeConfiguration.AppSettings.Settings["OverwriteLogFile"];

                // Enabling only adds keys that are missing; existing keys keep their values, so a
                // LogToCDF of "0" stays "0" and CheckServiceExeLogging then still reports logging
                // off.
                if (isEnable)
                {
                    if (LogToCDFELEMENT == null)
                    {
                        settings.Add("LogToCDF", "1");
                    }

                    if (LogFileName == null)
                    {
                        // The value is the local-form path from the service list, such as
                        // c:\XDLogs\Broker.log, because the service reads it on its own machine.
                        settings.Add("LogFileName", rse.Msci.LogFileFullName);

                        // Create the log file folder in case it didn't exist.
                        string logFilePath = ServiceLoggingConfigHelper.ConvertToUnc(rse.Cdm.VM.VMMachineName, rse.Msci.LogFileFullName);
                        // On remote machine m1 the folder created is \\m1\c$\XDLogs; locally it is
                        // c:\XDLogs, and CreateDirectory does nothing when it already exists.
                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Create Folder {0}", Path.GetDirectoryName(logFilePath)));
                        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    }

                    if (OverwriteLogFile == null)
                    {
                        settings.Add("OverwriteLogFile", "1");
                    }
                }
            	else
                {
                    // Disabling removes LogFileName and OverwriteLogFile but leaves LogToCDF;
                    // CheckServiceExeLogging then returns false because it needs all three keys.
                    if (LogFileName != null)
                    {
                        settings.Remove("LogFileName");
                    }

                    if (OverwriteLogFile != null)
                    {
                        settings.Remove("OverwriteLogFile");
                    }
                }

                // Save the application configuration file.
                exeConfiguration.Save(ConfigurationSaveMode.Minimal, true);

                // Force a reload of the changed section.
                ConfigurationManager.RefreshSection("appSettings");

                // Reached only after the save; only NullReferenceException is caught here, and
                // other failures go to ChangeServiceLoggingSetting, leaving Status false.
                rse.Status = true;
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Change logging settings on the machine service.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to change.</param>
        /// <param name="isEnable">Switch to enable or disable the logging on the service.</param>
        public static void ChangePortIcaServiceLoggingSetting(MachineServicesConfiguration rse, bool isEnable)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            // Status stays false when no executable path is known, so no restart follows.
            rse.Status = false;

            if (!string.IsNullOrEmpty(rse.Msci.SvcConfigPathName))
            {
                try
                {
                    string parentDirectoryOfServiceExe = Path.GetDirectoryName(rse.Msci.SvcConfigPathName);
                    // The file sits in an Xml folder beside the executable: \\m1\C$\Svc\svc.exe
                    // gives \\m1\C$\Svc\Xml\PorticaConfig.Xml.
                    string xmlDirectory = Path.Combine(parentDirectoryOfServiceExe, @"Xml");

                    // The folder is created even when disabling.
                    if (!Directory.Exists(xmlDirectory))
                    {
                        Directory.CreateDirectory(xmlDirectory);
                    }

                    string configXmlFileFullPath = Path.Combine(xmlDirectory, "PorticaConfig.Xml"); 

                    if (isEnable)
                    {
                        // false means truncate, so enabling always rewrites the whole file rather
                        // than merging into it.
                        StreamWriter output = new StreamWriter(configXmlFileFullPath, false);

                        output.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                        output.WriteLine(@"<Config xmlns=""Portica.xsd"">");
                        output.WriteLine("\t<Portica>");
                        output.WriteLine("\t<LogFile>");
                        // Each of the three sections gets LogLevel 5; the check side only tests
                        // that the file exists, not these values.
                        output.WriteLine("\t\t<LogLevel>5</LogLevel>");
                        output.WriteLine("\t</LogFile>");
                        output.WriteLine("\t<CdfTrace>");
                        output.WriteLine("\t\t<LogLevel>5</LogLevel>");
                        output.WriteLine("\t</CdfTrace>");
                        output.WriteLine("\t<FunctionTrace>");
                        output.WriteLine("\t\t<LogLevel>5</LogLevel>");
                        output.WriteLine("\t</FunctionTrace>");                        
                        output.WriteLine("\t</Portica>");
                        output.WriteLine("</Config>");

                        output.Close();
                    }
                    else
                    {
                        // Deleting the file is the whole disable step, because
                        // CheckIcaServiceExeLogging takes the file's presence as the enabled
                        // state.
                        if (File.Exists(configXmlFileFullPath))
                        {
                            File.Delete(configXmlFileFullPath);
                        }
                    }

                    // Set after either branch finishes without an exception.
                    rse.Status = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (ArgumentNullException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (IOException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Change logging settings on the machine service.
        /// </summary>
        /// <param name="rse">The configuration item representing the service to change.</param>
        /// <param name="isEnable">Switch to enable or disable the logging on the service.</param>
        public static void ChangeBrokerAgentServiceLoggingSetting(MachineServicesConfiguration rse, bool isEnable)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            rse.Status = false;

            try
            {
                // Same appSettings approach as the regular method, opening the .config beside the
                // executable, but this service uses LogToFileLevel and ModulesToLog instead of
                // OverwriteLogFile.
                Configuration exeConfiguration = ConfigurationManager.OpenExeConfiguration(rse.Msci.SvcConfigPathName);
                KeyValueConfigurationCollection settings = exeConfiguration.AppSettings.Settings;
                KeyValueConfigurationElement LogToCDFELEMENT = exeConfiguration.AppSettings.Settings["LogToCDF"];
                KeyValueConfigurationElement LogFileName = exeConfiguration.AppSettings.Settings["LogFileName"];
                KeyValueConfigurationElement LogToFileLevel = exeConfiguration.AppSettings.Settings["LogToFileLevel"];
                KeyValueConfigurationElement ModulesToLog = exeConfiguration.AppSettings.Settings["ModulesToLog"];

                if (isEnable)
                {
                    // As in the regular method, keys already present are left at their current
                    // values.
                    if (LogToCDFELEMENT == null)
                    {
                        settings.Add("LogToCDF", "1");
                    }

                    if (LogFileName == null)
                    {
                        settings.Add("LogFileName", rse.Msci.LogFileFullName);

                        // Create the log file folder in case it didn't exist.
                        string logFilePath = ServiceLoggingConfigHelper.ConvertToUnc(rse.Cdm.VM.VMMachineName, rse.Msci.LogFileFullName);
                        // Creates the log folder through its UNC form for remote machines, like
                        // the regular method.
                        Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    }

                    if (LogToFileLevel == null)
                    {
                        // "9" passes CheckBrokerAgentServiceExeLogging, which needs a level that
                        // sorts above "1" as a string.
                        settings.Add("LogToFileLevel", "9");
                    }

                    if (ModulesToLog == null)
                    {
                        // The module list is one comma-separated string stored as a single value.
                        settings.Add("ModulesToLog", "BrokerAgent, BrokerAgentEvents, BrokerAgentSessionParameters, BrokerAgentLaunchStore, BrokerAgentMonitorManager, BrokerAgentPluginProxy");
                    }
                }
                else
                {
                    // LogToCDF is kept on disable; removing any one of the other three keys is
                    // enough for the check to report logging off.
                    if (LogFileName != null)
                    {
                        settings.Remove("LogFileName");
                    }

                    if (LogToFileLevel != null)
                    {
                        settings.Remove("LogToFileLevel");
                    }

                    if (ModulesToLog != null)
                    {
                        settings.Remove("ModulesToLog");
                    }
                }

                // Save the application configuration file.
                exeConfiguration.Save(ConfigurationSaveMode.Minimal, true);

                // Force a reload of the changed section.
                ConfigurationManager.RefreshSection("appSettings");

                // Only reached after the save and the section refresh both succeed.
                rse.Status = true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (ConfigurationErrorsException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// To restart a service locally with timeout option.
        /// It will sorely restart the service, Not handling the dependedn service now.
        /// </summary>
        public static void RestartServiceLocal(MachineServicesConfiguration rse)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            // The controller targets the named service on the local machine and is disposed in the
            // finally block on every path.
            ServiceController sc = new ServiceController(rse.Msci.Name);

            try
            {
                // Only a Running service is stopped first; in any other state the method goes
                // straight to Start, and a state that cannot be started throws
                // InvalidOperationException, which is caught.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();

                    // Wait for the service to stop for 120 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 120));
                }

                // Start runs even when the stop wait timed out; the timeout exception skips it,
                // because WaitForStatus throws when its wait runs out.
                sc.Start();

                // Wait for the service to start for up to 120 seconds.
                sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 120));
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            finally
            {
                sc.Dispose();
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Eixt");
        }

        /// <summary>
        /// In any case, we will check the dependedn service, return a collection of dependedn services, including the first one.
        /// </summary>
        /// <param name="rse"></param>
        /// <returns></returns>
        public static Collection<string> GetDependentServiceRemote(MachineServicesConfiguration rse)
        {
            // Collects only the direct dependents of the service, one level deep; the service
            // itself is not added.
            Collection<string> ss = new Collection<string>();

            try
            {
                // Fetches every Win32_DependentService association on the machine as one XML
                // document and scans its selectors.
                XmlDocument doc = (XmlDocument)rse.Cdm.GetWin32Function("Win32_DependentService", rse.Cdm.VM.VMMachineName).UnderlyingObject;
                XmlNodeList nodes = doc.GetElementsByTagName("w:Selector");

                foreach (XmlNode nn in nodes)
                {
                    // Any selector whose text equals the service name ignoring case is a
                    // candidate, whichever side of the association it sits on.
                    if (string.Compare(nn.InnerText, rse.Msci.Name, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Three levels up from the selector is the association's role element;
                        // only the Antecedent role means the matched service is the one being
                        // depended on.
                        XmlNode xmlNode = nn.ParentNode.ParentNode.ParentNode;

                        if (xmlNode.Name == "p:Antecedent")
                        {
                            // The dependent's name is read by fixed child positions in the next
                            // sibling (child 1, its child 1, its first child), so it depends on
                            // the exact node layout of the response.
                            XmlNode dependentNameSelector = xmlNode.NextSibling.ChildNodes[1].ChildNodes[1].ChildNodes[0];
                            ss.Add(dependentNameSelector.InnerText);
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                // null is returned on a parse failure; ChangeDependentServices then fails on it
                // inside RestartServiceRemote's catch, so no stop or start is sent.
                ss = null;
            }

            return ss;
        }

        /// <summary>
        /// To start or stop a Dependedn Service
        /// </summary>
        public static void ChangeDependentServices(WinRMSession winRMSession, MachineServicesConfiguration rse, Collection<string> svcList, bool isStart)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string psname = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/Win32_Service";
            // Builds the empty input element of the method call, e.g. <p:StopService_INPUT
            // xmlns:p="...Win32_Service"/>.
            string method = string.Format(CultureInfo.InvariantCulture, @"<p:{0}_INPUT xmlns:p=""{1}""/>", isStart ? "StartService" : "StopService", psname);
            string resource;

            // Services are handled in list order, and each one is waited on before the next is
            // sent.
            foreach (string n in svcList)
            {
                resource = string.Format(CultureInfo.InvariantCulture, "{0}?Name={1}", psname, n);
                // Invoke's result is not read; success is judged only by polling the state
                // afterwards.
                winRMSession.Invoke(isStart ? "StartService" : "StopService", resource, method);

                // Added int this way because this process fails the remote invocation with no notification
                // that it failed.  Therefore, we don't knmocwn if it started or stopped properly.
                string state = null;
                int i = 0;

                // Polls once a second until the expected state, a null state, or 120 tries, so one
                // service can take about two minutes plus request time; running out of tries is
                // not reported.
                while ((state = GetServiceStateRemote(rse, n)) != (isStart ? "Running" : "Stopped") && state != null && i < 120)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "state = " + state);
                    System.Threading.Thread.Sleep(1000);
                    i++;
                }
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// To Start or Stop a service.
        /// </summary>
        public static void ChangeService(WinRMSession winRMSession, MachineServicesConfiguration rse, bool isStart)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string psname = "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/Win32_Service";
            // Same call body as for dependents, built for the configured service itself.
            string method = string.Format(CultureInfo.InvariantCulture, @"<p:{0}_INPUT xmlns:p=""{1}""/>", isStart ? "StartService" : "StopService", psname);

            string resource = string.Format(CultureInfo.InvariantCulture, "{0}?Name={1}", psname, rse.Msci.Name);

            winRMSession.Invoke(isStart ? "StartService" : "StopService", resource, method);

            // Added in this way because this process fails the remote invocation with no notification
            // that it failed.  Therefore, we don't knmocwn if it started or stopped properly.
            string state = null;
            int i = 0;

            // Uses the logged overload, which turns IO, XML and access errors into null, and null
            // ends the wait at once.
            while ((state = GetServiceStateRemote(rse)) != (isStart ? "Running" : "Stopped") && state != null && i < 120)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "state = " + state);
                System.Threading.Thread.Sleep(1000);
                i++;
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// To restart a service remotely,
        /// To handle Dependend Service.
        /// </summary>
        public static void RestartServiceRemote(MachineServicesConfiguration rse)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            try
            {
                // Dependents are read before anything is stopped, so the same list is used for
                // both the stop and the start passes.
                Collection<string> collectService = GetDependentServiceRemote(rse);

                // One session is shared by all four stop and start steps and discarded after them.
                WinRMSession winRMSession = new WinRMSession(rse.Cdm.VM.VMMachineName);

                // Dependents stop first, then the service; then dependents are started, then the
                // service, each step waiting for its expected state.
                ChangeDependentServices(winRMSession, rse, collectService, false);
                ChangeService(winRMSession, rse, false);
                ChangeDependentServices(winRMSession, rse, collectService, true);
                ChangeService(winRMSession, rse, true);
                winRMSession.Discard();
            }
            catch (NullReferenceException ex)
            {
                // A NullReferenceException from any step, including a null dependent list, ends
                // the restart at that step.
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Serve as a switch to change the service config setting and stop/start the Service. 
        /// </summary>
        /// <param name="rse">The configuration item representing the service to change logging for.</param>
        /// <param name="turnOn">Passed in to Change service logging setting False for turning off and true for enable.</param>

        public static void ChangeServiceAndLogging(MachineServicesConfiguration rse, bool turnOn)
        {
            try
            {
                // A display name containing "WinRM" (case-sensitive) switches WinRM only; no
                // logging config is changed and nothing is restarted.
                if (rse.SvcObrotroDisplayName.Contains("WinRM"))
                {
                    // Only control the winrm, doesn't change anything else.
                    ChangeWinRMConfiguration(rse, turnOn);
                }
                else
                {
                    // Sets rse.Status, which decides whether a restart follows.
                    ChangeServiceLoggingSetting(rse, turnOn);

                    // Restart the service
                    if (rse.Status)
                    {
                        // Exact, case-sensitive comparison: a match restarts through the local
                        // ServiceController, anything else through WinRM with dependent services.
                        if (StaticTouch.GlobalMethods.LocalFqdn == rse.Cdm.VM.VMMachineName)
                        {
                            RestartServiceLocal(rse);
                        }
                        else
                        {
                            RestartServiceRemote(rse);
                        }
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
        }

        #region Utility functions

        /// <summary>
        /// Turns a drive path into an administrative-share path for any machine name that is not
        /// exactly LocalFqdn: c:\XDLogs\a.log on m1 becomes \\m1\c$\XDLogs\a.log. Every ':' in the
        /// path is replaced, not only the drive one; the local machine gets the path unchanged.
        /// </summary>
        public static string ConvertToUnc(string machinename, string path)
        {
            string result = path;

            if (StaticTouch.GlobalMethods.LocalFqdn != machinename)
            {
                result = string.Format(CultureInfo.InvariantCulture, "\\\\{0}\\{1}", machinename, path.Replace(':', '$'));
            }

            return result;
        }

        /// <summary>
        /// Check whether the service is turned on error and debug log or not
        /// </summary>
        /// <param name="configpath">the configPath path user gave you</param>
        /// <returns></returns>
        public static bool CheckServiceExeLogging(string configpath)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter " + configpath);

            bool isLogEnabled = false;

            try
            {
                // Opens the .config beside the executable; a missing or malformed file gives
                // ConfigurationErrorsException, which is logged and returns false.
                Configuration exeConfiguration = ConfigurationManager.OpenExeConfiguration(configpath);
                KeyValueConfigurationElement LogToCDFELEMENT = exeConfiguration.AppSettings.Settings["LogToCDF"];
                KeyValueConfigurationElement LogFileName = exeConfiguration.AppSettings.Settings["LogFileName"];
                KeyValueConfigurationElement OverwriteLogFile = exeConfiguration.AppSettings.Settings["OverwriteLogFile"];

                // All three keys have to exist; any one missing means off.
                if (LogToCDFELEMENT == null || LogFileName == null || OverwriteLogFile == null)
                {
                    isLogEnabled = false;
                }
                else
                {
                    string LogToCDFvalue = LogToCDFELEMENT.Value;
                    string LogFileNameValue = LogFileName.Value;
                    string OverwriteLogFileValue = OverwriteLogFile.Value;

                    // LogFileName only has to exist, its value is not tested; LogToCDF and
                    // OverwriteLogFile must both be exactly "1".
                    isLogEnabled = (LogToCDFvalue == "1" && OverwriteLogFileValue == "1");
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return isLogEnabled;
        }

        /// <summary>
        /// Check the Broker agent service config settings.
        /// </summary>
        /// <returns></returns>
        public static bool CheckBrokerAgentServiceExeLogging(string configpath)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter " + configpath);

            bool isLogEnabled = false;

            try
            {
                // Same opening as CheckServiceExeLogging; other exception types than
                // ConfigurationErrorsException reach the caller.
                Configuration exeConfiguration = ConfigurationManager.OpenExeConfiguration(configpath);
                KeyValueConfigurationElement LogToCDFELEMENT = exeConfiguration.AppSettings.Settings["LogToCDF"];
                KeyValueConfigurationElement LogFileName = exeConfiguration.AppSettings.Settings["LogFileName"];
                KeyValueConfigurationElement LogToFileLevelELEMENT = exeConfiguration.AppSettings.Settings["LogToFileLevel"];
                KeyValueConfigurationElement ModulesToLogELEMENT = exeConfiguration.AppSettings.Settings["ModulesToLog"];

                // All four keys have to exist; LogFileName and ModulesToLog values are not tested.
                if (LogToCDFELEMENT == null || LogFileName == null || LogToFileLevelELEMENT == null || ModulesToLogELEMENT == null)
                {
                    isLogEnabled = false;
                }
                else
                {
                    string sLogToCDFvalue = LogToCDFELEMENT.Value;
                    string sLogFileName = LogFileName.Value;
                    string sLogToFileLevelValue = LogToFileLevelELEMENT.Value;
                    string sModulesToLogValue = ModulesToLogELEMENT.Value;

                    // Logtofilelevel should be greater than 1.
                    isLogEnabled = (sLogToCDFvalue == "1" && 
                        string.Compare(sLogToFileLevelValue, "1", StringComparison.Ordinal) > 0);
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return isLogEnabled;
        }

        /// <summary>
        /// Check the Ica Service XML config settings.
        /// Check whether the xml file exists or not.
        /// </summary>
        /// <returns></returns>
        public static bool CheckIcaServiceExeLogging(string configpath)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            bool isLogEnabled = false;
            
            // configpath must not be null, since Path.Combine throws ArgumentNullException on a
            // null directory and this method does not catch it.
            string parentDirectoryOfServiceExe = Path.GetDirectoryName(configpath);
            string xmlDirectory = Path.Combine(parentDirectoryOfServiceExe, @"Xml");
                
            // A missing Xml folder means off without checking for the file.
            if (Directory.Exists(xmlDirectory))
            {
                string xmlConfigFullPath = Path.Combine(xmlDirectory, "PorticaConfig.Xml");

                try
                {
                    // Presence alone means enabled; the file's contents are not read.
                    isLogEnabled = File.Exists(xmlConfigFullPath);
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return isLogEnabled;
        }
        
        /// <summary>
        /// To find the service logging setting on the remote service, based on the service name. 
        /// Return whether the it is logging enabled or not. If there is no config file path name found, we will return false too.
        /// That is mean, no correct Xml file on the remote.
        /// </summary>
        /// <param name="rse"></param>
        /// <returns></returns>
        public static bool CheckServiceExeLogging(MachineServicesConfiguration rse)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            bool logEnabled;

            // The dispatch matches ChangeServiceLoggingSetting, so each service is checked in the
            // same format it was written in.
            switch (rse.Msci.Name)
            {
                case "PorticaService":
                    logEnabled = CheckIcaServiceExeLogging(rse.Msci.SvcConfigPathName);
                    break;
                case "BrokerAgent":
                    logEnabled = CheckBrokerAgentServiceExeLogging(rse.Msci.SvcConfigPathName);
                    break;
                default:
                    logEnabled = CheckServiceExeLogging(rse.Msci.SvcConfigPathName);
                    break;
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");

            return logEnabled;
        }

        /// <summary>
        /// Copy and Run utility with paexec.exe we write to set WinRM.        
        /// </summary>
        /// <param name="rse"></param>
        /// <returns></returns>
        private static bool RemoteWinRMEnable(MachineServicesConfiguration rse)
        {
            // Invoke PAExec and copy RemoteScout in to enable WinRM
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

            string cli = null;
            string cmd = null;
            // The helper and its .config are taken from the Apps folder under StaticTouch.ExePath.
            string utilName = Path.Combine(StaticTouch.ExePath + '\\' + "Apps", "RemoteScout.exe");
            // The target is the remote Windows\Temp folder reached through the c$ share, so the
            // local account needs admin-share access there.
            string copyTo = string.Format(
                CultureInfo.InvariantCulture,
                @"\\{0}\c$\windows\Temp\{1}",
                rse.Cdm.VM.VMMachineName,
                "RemoteScout.exe");
 
            // Must copy RemoteScout.exe to remote side%windir%
            cmd = Path.Combine(StaticTouch.DirUtil, "PAExec.exe");

            try
            {
                // The executable copy overwrites; the .config copy does not, so an existing remote
                // .config throws IOException, which is logged, and the run goes on.
                File.Copy(utilName, copyTo, true);
                File.Copy(utilName + ".config", copyTo + ".config");
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Copy Files: " + utilName);
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception:" + ex.Message);
            }
            
            // The path as the target machine sees it, which is the same file as copyTo.
            string targetApp = @"c:\windows\Temp\RemoteScout.exe";
            cli = string.Format(
                CultureInfo.InvariantCulture,
                @"\\{0} -s {1} WinRM create listener 60",
                rse.Cdm.VM.VMMachineName,
                targetApp);
            // The helper is run on the target with the arguments "WinRM create listener 60"; its
            // output is not read, since the result comes from the identify probe below.
            string cliResult = StaticTouch.GlobalMethods.ProcessCli(cmd, cli, null, null, true);

            // No matter whether we enable the config successfully or not, we have to remote the files from remote side. 
            try
            {
                // remove the stuff after.
                if (File.Exists(copyTo))
                {
                    // Cleanup runs whatever the helper did, and a failed delete is only logged.
                    File.Delete(copyTo);
                }

                if (File.Exists(copyTo + ".config"))
                {
                    File.Delete(copyTo + ".config");
                }
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Delete Files: " + utilName);
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception:" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception:" + ex.Message);
            }
            
            // Success means only that WinRM answers an identify request now; the copy and run
            // results above are not used.
            bool bResult = WinRMID(rse.Cdm.VM.VMMachineName);

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit WinRMID=" + bResult.ToString(CultureInfo.InvariantCulture));

            return bResult;
        }

        /// <summary>
        /// Check whether WinRM answers an identify request on the given machine.
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        private static bool WinRMID(string serverName)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Enter - serverName = {0}", serverName));

            // The name is checked first because it is put straight into the command-line argument.
            if (!IsValidMachineName(serverName))
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Invalid server name");
                return false;
            }
            
            System.Diagnostics.Process proc = new System.Diagnostics.Process();

            string output = null;
            string sysWinRMPath = Path.Combine(Environment.SystemDirectory, "WinRM.cmd");
            
            proc.StartInfo.FileName = sysWinRMPath;

            // Without winrm.cmd in the system directory the probe cannot run, and the method
            // returns false before starting any process.
            if (!File.Exists(sysWinRMPath))
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                    string.Format(CultureInfo.InvariantCulture, "proc = {0} does not exist", sysWinRMPath));
                return false;
            }
                       
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            // For server m1 this runs "winrm.cmd id -r:m1", an identify request against that
            // machine.
            proc.StartInfo.Arguments = "id -r:" + serverName;

            proc.Start();
            // Standard output is read to the end before standard error.
            output = proc.StandardOutput.ReadToEnd();
            string error = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            int iResult = proc.ExitCode;
            proc.Close();

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Exit - output = {0}", output));

            bool bResult = false;
            // True needs exit code 0 and output containing both "IdentifyResponse" and
            // "ProtocolVersion"; a zero exit without both words still gives false.
            if (iResult == 0)
            {
                if (!string.IsNullOrEmpty(output))
                {
                    if (output.Contains("IdentifyResponse") &&
                        output.Contains("ProtocolVersion"))
                    {
                        bResult = true;
                    }
                }
            }
            else
            {
                bResult = false;
            }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Exit - code = {0}", iResult));
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Exit - output = {0}", output));
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Exit - error = {0}", error));
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, 
                string.Format(CultureInfo.InvariantCulture, "Exit - bResult = {0}", bResult));

            return bResult;
        }

        /// <summary>
        /// Check that a machine name holds only characters allowed in host names and addresses,
        /// so it can be passed safely on a command line.
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        private static bool IsValidMachineName(string machineName)
        {
            // A null or empty name passes this check.
            if (string.IsNullOrEmpty(machineName))
            {
                return true;
            }

            foreach (char ch in machineName)
            {
                // Allowed are char.IsLetterOrDigit characters (Unicode letters included), '.',
                // '-', '_' and ':'; "host-01.corp" passes, while "m1 x" fails on the space.
                if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_' && ch != ':')
                {
                    return false;
                }
            }

            return true;
        }
        #endregion
    }
}
