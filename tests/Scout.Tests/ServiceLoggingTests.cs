/*
 * Tests which services ServiceLoggingConfigHelper offers for a machine, how it switches their
 * logging by editing each service's .config file and reads it back, and how a machine's RMSession
 * and a WinRMSession read registry keys and values. Machine wraps an ObrotroVirtualMachine in a
 * CXDataMachine. Tests that edit real files pass the local FQDN to it, and the others pass Remote.
 * Service makes a new service folder holding an empty exe and an .config with the given
 * appSettings, and Config reads that file back. Every test depends on the static state that
 * ScoutTestSetup.Start fills in, so a run type set inside a test lasts until the next Start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// Service logging switches, WinRM switching and the remote registry of a machine.
    /// </summary>
    public class ServiceLoggingTests
    {
        /// <summary>
        /// A machine name that differs from the local FQDN. Tests use it wherever the remote branch
        /// of the code is meant to run.
        /// </summary>
        private const string Remote = "remote-host";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test begins with freshly loaded
        /// settings and the XD7 run type.
        /// </summary>
        public ServiceLoggingTests()
        {
            ScoutTestSetup.Start(null, "XD7");
        }

        /// <summary>
        /// The Guid makes the folder unique on every call, so no two tests share files.
        /// </summary>
        private static string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scoutsvc-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// The machine node is built on a fixed one-element XML document. The type and OS version
        /// are the two inputs the service list depends on.
        /// </summary>
        private static CXDataMachine Machine(string name, VirtualMachineType type = VirtualMachineType.Vda, string osVer = null)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Machine Name=\"M\"/>");
            ObrotroVirtualMachine vm = new ObrotroVirtualMachine(name, "user", type, "7.0", "None") { OSVer = osVer };
            return new CXDataMachine(doc.DocumentElement.CreateNavigator(), vm, null, null);
        }

        /// <summary>
        /// Because the machine gets the local FQDN, the helper reaches the exe and its .config
        /// directly by path. The log path points into a Logs folder that is not created here.
        /// </summary>
        private static MachineServicesConfiguration Service(string name, string settings)
        {
            string dir = TempDir();
            MachineServiceInfo msci = new MachineServiceInfo("x", name, name, Path.Combine(dir, "Logs", name + ".log"));
            msci.SvcConfigPathName = Path.Combine(dir, name + ".exe");
            File.WriteAllText(msci.SvcConfigPathName, string.Empty);
            File.WriteAllText(msci.SvcConfigPathName + ".config", "<configuration><appSettings>" + settings + "</appSettings></configuration>");
            // The exe must exist because its path plus ".config" is the file that the helper
            // edits.
            return new MachineServicesConfiguration(msci, Machine(StaticTouch.GlobalMethods.LocalFqdn));
        }

        private static string Config(MachineServicesConfiguration rse)
        {
            return File.ReadAllText(rse.Msci.SvcConfigPathName + ".config");
        }

        /// <summary>
        /// Writes the CSV lines that RetrieveRegistryDetails produces for a key under
        /// HKEY_CURRENT_USER, read through the Remote machine's session.
        /// </summary>
        private static string[] Details(string sub)
        {
            string file = Path.Combine(TempDir(), "r.csv");
            // The writer is disposed before the file is read, so all written lines are flushed
            // first.
            using (StreamWriter sw = new StreamWriter(file))
            {
                Machine(Remote).RMSession.RetrieveRegistryDetails(EnumMethods.GethDefKey("HKEY_CURRENT_USER"), sub, true, null, sw);
            }
            return File.ReadAllLines(file);
        }

        /// <summary>
        /// The names are joined in the order the list returns them, so order is checked too. For
        /// example, a ServerVda with no OS version gets only BrokerAgent. An XD5 controller gets
        /// one service more than XD7 and spells the AD identity name differently.
        /// </summary>
        [Theory]
        [InlineData(VirtualMachineType.Vda, "XD7", "6.1", "BrokerAgent,PorticaService")]
        [InlineData(VirtualMachineType.Vda, "XDC", "5.1", "WorkstationAgent,PorticaService")]
        [InlineData(VirtualMachineType.ServerVda, "XD7", null, "BrokerAgent")]
        [InlineData(VirtualMachineType.Controller, "XD7", null, "ObrotroAdIdentityService,ObrotroBrokerService,ObrotroConfigurationService,ObrotroHostService,ObrotroMachineCreationService")]
        [InlineData(VirtualMachineType.Controller, "XD5", null, "ObrotroADIdentityService,ObrotroBrokerService,ObrotroConfigurationService,ObrotroHostService,ObrotroMachineCreationService,ObrotroMachineIdentityService")]
        public void ServiceListFollowsMachineAndRunType(VirtualMachineType type, string runType, string osVer, string names)
        {
            GlobalTouch.SetProductRunType(runType);
            var list = ServiceLoggingConfigHelper.GetServiceLogConfigList(Machine(Remote, type, osVer));
            Assert.Equal(names, string.Join(",", list.Select(m => m.Name)));
        }

        /// <summary>
        /// Each row names one public static method taking the configuration and a bool, so one
        /// theory covers all three switch paths.
        /// </summary>
        [Theory]
        [InlineData("ObrotroBrokerService", "ChangeServiceLoggingSettingRegular")]
        [InlineData("BrokerAgent", "ChangeBrokerAgentServiceLoggingSetting")]
        [InlineData("PorticaService", "ChangePortIcaServiceLoggingSetting")]
        public void LoggingSwitchesOnAndOffAndReadsBack(string name, string change)
        {
            MachineServicesConfiguration rse = Service(name, string.Empty);
            // Switching on and then off checks both directions against the same .config file. Each
            // read-back must match the value just written.
            foreach (bool on in new[] { true, false })
            {
                // The method is looked up by name through reflection, and null is the target
                // because the method is static.
                typeof(ServiceLoggingConfigHelper).GetMethod(change).Invoke(null, new object[] { rse, on });
                Assert.True(rse.Status);
                Assert.Equal(on, ServiceLoggingConfigHelper.CheckServiceExeLogging(rse));
            }
        }

        /// <summary>
        /// The theory turns off the first WinRM entry for a remote machine. Its Status is expected
        /// to match whether PAExec.exe exists in the utilities folder.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RemoteWinRMOffRunsPAExecFromUtilities(bool paexec)
        {
            // Each run gets an empty utilities folder, so PAExec.exe exists only in the true case.
            StaticTouch.DirUtil = TempDir();
            if (paexec)
            {
                // The file is a shell script, so it runs under a Unix host, and chmod marks it
                // executable.
                File.WriteAllText(Path.Combine(StaticTouch.DirUtil, "PAExec.exe"), "#!/bin/sh\necho stopped\n");
                Process.Start("chmod", "+x " + StaticTouch.DirUtil + "/PAExec.exe").WaitForExit();
            }
            CXDataMachine cdm = Machine(Remote);
            MachineServicesConfiguration rse = new MachineServicesConfiguration(ServiceLoggingConfigHelper.GetWinRMConfigList(cdm)[0], cdm);
            ServiceLoggingConfigHelper.ChangeServiceAndLogging(rse, false);
            Assert.Equal(paexec, rse.Status);
        }

        /// <summary>
        /// One key with four values of different kinds and one subkey should become five CSV lines:
        /// the values first, then the subkey's value.
        /// </summary>
        [Fact]
        public void RegistryKeyBecomesCsvLinesValuesBeforeSubkeys()
        {
            string sub = @"Software\ScoutPlusTests\" + Guid.NewGuid().ToString("N");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sub))
            {
                k.SetValue("Name", "a,b");
                k.SetValue("Count", 255, RegistryValueKind.DWord);
                k.SetValue("Blob", new byte[] { 1, 171, 255 });
                k.SetValue("Lines", new[] { "a", "b" });
                k.CreateSubKey("sub").SetValue("Path", "x");
            }
            string[] lines = Details(sub);
            string head = "HiveKeyCurrentUser," + sub;
            // The value lines may come in any order, so they are sorted ordinally before
            // comparing. Binary bytes 1, 171 and 255 become "01ABFF". DWord 255 becomes the eight
            // digits "000000FF". The multi-string lines are joined with a literal \0. A string
            // containing a comma is quoted.
            Assert.Equal(new[] { head + ",Blob,Binary,01ABFF", head + ",Count,DWord,000000FF", head + ",Lines,MultiString,a\\0b", head + ",Name,String,\"a,b\"" },
                lines.Take(4).OrderBy(l => l, StringComparer.Ordinal));
            // The subkey's line follows all the values of its parent and carries the full path
            // ending in \sub.
            Assert.Equal(new[] { "HiveKeyCurrentUser," + sub + "\\sub,Path,String,x" }, lines.Skip(4));
            WinRMSession session = new WinRMSession(Remote);
            Assert.NotNull(session.Get("http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/Win32_OperatingSystem", string.Empty, string.Empty));
            // GetSubkeys returns only the direct child names, here "sub".
            Assert.Equal(new[] { "sub" }, session.GetSubkeys("2147483649", sub));
            // The whole test tree is removed, including keys left by earlier runs.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ScoutPlusTests");
        }

        /// <summary>
        /// The theory reads both Program Files values through GetProgramFiles, once for the local
        /// FQDN and once for Remote, using the same registry values.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProgramFilesReadLocallyOrRemotely(bool local)
        {
            const string key = @"Software\Microsoft\Windows\CurrentVersion";
            // The highest key that the test makes; it is removed after, with the values.
            string made = null;
            // The loop climbs from the full key toward the hive root while each level is missing,
            // keeping the highest missing level in made. For example, if only Software\Microsoft
            // exists, made ends as Software\Microsoft\Windows. If nothing exists, made is
            // Software. When no backslash is left, LastIndexOf returns -1, Math.Max makes it 0,
            // and the empty string stops the loop.
            for (string k = key; k.Length > 0 && Registry.LocalMachine.OpenSubKey(k) == null; k = k.Substring(0, Math.Max(0, k.LastIndexOf('\\'))))
            {
                made = k;
            }
            // Registry.SetValue creates any missing keys on the path.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, "ProgramFilesDir", @"C:\Program Files");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + key, "ProgramFilesDir (x86)", @"C:\Program Files (x86)");
            try
            {
                CXDataMachine cdm = Machine(local ? StaticTouch.GlobalMethods.LocalFqdn : Remote);
                cdm.VM.GetProgramFiles(cdm.RMSession);
                Assert.Equal(@"C:\Program Files", cdm.VM.ProgramFilesLocation);
                Assert.Equal(@"C:\Program Files (x86)", cdm.VM.ProgramFilesx86Location);
            }
            finally
            {
                // If the test made keys, the tree under the highest one is removed. Otherwise the
                // key existed before, so only the two values are deleted.
                if (made != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(made);
                }
                else
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key, true))
                    {
                        k.DeleteValue("ProgramFilesDir");
                        k.DeleteValue("ProgramFilesDir (x86)");
                    }
                }
            }
        }

        /// <summary>
        /// The existing LogToCDF value is 0, and enabling leaves it as it is while adding
        /// LogToFileLevel 9. The check therefore still reports logging off. Disabling removes
        /// LogToFileLevel and keeps LogToCDF at 0.
        /// </summary>
        [Fact]
        public void EnableAddsOnlyMissingKeysAndDisableKeepsLogToCdf()
        {
            MachineServicesConfiguration rse = Service("BrokerAgent", "<add key=\"LogToCDF\" value=\"0\" />");
            ServiceLoggingConfigHelper.ChangeBrokerAgentServiceLoggingSetting(rse, true);
            Assert.Contains("key=\"LogToFileLevel\" value=\"9\"", Config(rse));
            Assert.False(ServiceLoggingConfigHelper.CheckServiceExeLogging(rse));
            ServiceLoggingConfigHelper.ChangeBrokerAgentServiceLoggingSetting(rse, false);
            Assert.Contains("key=\"LogToCDF\" value=\"0\"", Config(rse));
            Assert.DoesNotContain("LogToFileLevel", Config(rse));
        }

        /// <summary>
        /// Every other BrokerAgent setting is present, so only the level decides the result. "10"
        /// counts as on, while "1" and "05" count as off.
        /// </summary>
        [Theory]
        [InlineData("10", true)]
        [InlineData("1", false)]
        [InlineData("05", false)]
        public void BrokerAgentLevelIsComparedAsText(string level, bool on)
        {
            MachineServicesConfiguration rse = Service("BrokerAgent", "<add key=\"LogToCDF\" value=\"1\" /><add key=\"LogFileName\" value=\"l\" />"
                + "<add key=\"LogToFileLevel\" value=\"" + level + "\" /><add key=\"ModulesToLog\" value=\"m\" />");
            Assert.Equal(on, ServiceLoggingConfigHelper.CheckBrokerAgentServiceExeLogging(rse.Msci.SvcConfigPathName));
        }

        /// <summary>
        /// The exe itself need not exist. Only Xml\PorticaConfig.Xml beside it makes the check
        /// true, and the Xml folder alone gives false.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void PorticaIsOnOnlyWhenItsFileIsThere(bool folder, bool file)
        {
            string dir = TempDir();
            if (folder)
            {
                Directory.CreateDirectory(Path.Combine(dir, "Xml"));
            }
            if (file)
            {
                File.WriteAllText(Path.Combine(dir, "Xml", "PorticaConfig.Xml"), string.Empty);
            }
            Assert.Equal(file, ServiceLoggingConfigHelper.CheckIcaServiceExeLogging(Path.Combine(dir, "PorticaService.exe")));
        }

        /// <summary>
        /// Type "11" with the value 255 gives sixteen hex digits. Type "0" gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("11", "00000000000000FF")]
        [InlineData("0", "")]
        public void QwordIsHexAndUnknownIsEmpty(string type, string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<r><v>255</v></r>");
            Assert.Equal(text, new WinRMSession(Remote).ConvertRegDataValueString(type, doc));
        }

        /// <summary>
        /// A key that is not there produces an empty CSV file and an empty subkey list, not an
        /// error.
        /// </summary>
        [Fact]
        public void FailedEnumerationWritesNothing()
        {
            Assert.Empty(Details(@"Software\ScoutPlusTests\Missing"));
            Assert.Empty(new WinRMSession(Remote).GetSubkeys("2147483649", @"Software\ScoutPlusTests\Missing"));
        }
    }
}
