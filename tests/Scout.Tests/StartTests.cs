/*
 * Tests the program's start-up: ConsoleParameters' argument parsing, the run type taken from a
 * site file, and the options file that GlobalTouch loads and SaveOptionXml writes. It also checks
 * how a separately started ScoutPlus.exe behaves and exits. In-process tests change static state
 * in StaticTouch and ConsoleParameters, and ScoutTestSetup.Start resets the parts later tests
 * read. RunScoutPlus starts the program under mono in the tests' folder, and the child inherits
 * the SCOUTPLUS_SITE variable that Start set.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// The start of ScoutPlus: CLI arguments, settings, log, run type and the PowerShell host.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void ArgumentsInAnyCaseReachCliMode()
        {
            // ManualMode is set first so the test can see that /mode=cli clears it.
            StaticTouch.ManualMode = true;

            // The first element is the program name. The keys are matched in any case ("/MODE" as
            // well as "/user"), while the values keep their case, as "a.Zip" shows.
            ConsoleParameters.ArgumentParser(new[] { "ScoutPlus.exe", "/MODE=cli", "/user=Alice", "/key=get", "/test=upload", "/uploadfile=a.Zip", "/producttype=xd5" });

            Assert.False(StaticTouch.ManualMode);
            Assert.Equal("Alice", ConsoleParameters.UserName);
            Assert.Equal(ConsoleParameters.STRKEYGET, ConsoleParameters.KeyOperation);
            Assert.Equal(ConsoleParameters.STRTESTUPLOAD, ConsoleParameters.TestOperation);
            Assert.Equal("a.Zip", ConsoleParameters.UploadFileName);
            Assert.Equal(RunType.XD5, StaticTouch.Runtype);
            // Giving /producttype sets both the run type and SkipProductCheck.
            Assert.True(StaticTouch.SkipProductCheck);
            // GetParamValue returns the text after '=', and returns null when there is no '='.
            Assert.Equal("Zip", ConsoleParameters.GetParamValue("a=Zip"));
            Assert.Null(ConsoleParameters.GetParamValue("noValue"));
        }

        /// <summary>
        /// Starts ScoutPlus.exe beside the tests with the given arguments.
        /// </summary>
        private static int RunScoutPlus(string arguments, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "ScoutPlus.exe " + arguments);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(typeof(StaticTouch).Assembly.Location);
            psi.RedirectStandardOutput = true;
            using (Process process = Process.Start(psi))
            {
                // The output is read to its end before WaitForExit, so a full pipe cannot block
                // the child while the parent waits.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Theory]
        [InlineData("/nonsense")]
        [InlineData("/mode=other")]
        [InlineData("/?")]
        public void HelpIsShownForABadArgumentAndEndsTheProgram(string argument)
        {
            string output;
            // An unknown argument, an unknown mode and "/?" all print the help and exit with 0.
            Assert.Equal(0, RunScoutPlus(argument, out output));
            Assert.Contains("/key=create", output);
        }

        [Fact]
        public void TheSdkKeyGivesXdcWhichIsRefusedWithoutTheCloudAccount()
        {
            // Renaming the registryKeys entry in the site gives XD7. Renaming cwcAccount instead
            // gives XDC.
            ScoutTestSetup.Start(CollectTests.Site.Replace("registryKeys", "noRegistryKeys"), null);
            Assert.Equal(RunType.XD7, StaticTouch.Runtype);

            ScoutTestSetup.Start(CollectTests.Site.Replace("cwcAccount", "noCwcAccount"), null);
            Assert.Equal(RunType.XDC, StaticTouch.Runtype);
            // The package count is taken before the child runs, so the test can show the refused
            // collection wrote no package.
            int packages = Directory.GetFiles(StaticTouch.DirReport).Length;

            string output;
            // The child reads the same site file through the inherited variable, is refused with
            // exit code 1, and prints the not-authenticated message.
            Assert.Equal(1, RunScoutPlus("/mode=cli /test=collect", out output));
            Assert.Contains(Properties.Resources.CwcNotAuthenticated, output);
            Assert.Equal(packages, Directory.GetFiles(StaticTouch.DirReport).Length);

            string pwsh = Environment.GetEnvironmentVariable("PWSH");
            // PWSH is pointed at a path that does not exist, so no PowerShell host is found. The
            // old value is restored in finally even if the assert fails.
            Environment.SetEnvironmentVariable("PWSH", Path.Combine(Path.GetTempPath(), "no-pwsh-here"));
            try
            {
                Assert.False(CXCwcMethods.IsRemotePoshInstalled());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PWSH", pwsh);
            }
        }

        [Fact]
        public void SettingsAreReadFromTheOptionsFileAndWrittenBack()
        {
            ScoutTestSetup.Start(null, "Local");
            string options = Path.Combine(StaticTouch.DirSettings, GlobalTouch.OptionFileName);
            string shipped = File.ReadAllText(options);
            // The minimal options file leaves out the save path, so the loaded StrSavePath is
            // expected to default to DirReport.
            File.WriteAllText(options, "<ScoutOptions><MaxVda>3</MaxVda><ProxyType>UserSetting</ProxyType><ProxyServer>http://proxy.test:81/</ProxyServer></ScoutOptions>");
            try
            {
                // A new GlobalTouch is what reads the options file again.
                StaticTouch.GlobalMethods = new GlobalTouch();
                Assert.Equal(3, StaticTouch.GlobalMethods.GConfig.MaxVda);
                Assert.Equal(ProxyType.UserSetting, StaticTouch.GlobalMethods.GConfig.ProxyType);
                Assert.Equal(StaticTouch.DirReport, StaticTouch.GlobalMethods.GConfig.StrSavePath);
                StaticTouch.GlobalMethods.GConfig.NoShowUploadWarning = true;
                StaticTouch.GlobalMethods.SaveOptionXml();

                // A separate ScoutSetting loads the written file, so the asserts check the file
                // itself and not the objects in memory.
                ScoutSetting read = new ScoutSetting();
                read.Load(options);
                Assert.True(read.NoShowUploadWarning);
                Assert.Equal(81, read.ProxyServer.Port);
                Assert.Equal(3, read.MaxVda);
            }
            finally
            {
                // The shipped options text is written back so later tests start from it.
                File.WriteAllText(options, shipped);
            }
        }

        /// <summary>
        /// A site listing the Broker Admin V2 snap-in at version 7.0 yields XD7. With no site the
        /// run type stays Local.
        /// </summary>
        [Theory]
        [InlineData("{ \"snapins\": [ { \"Name\": \"Obrotro.Broker.Admin.V2\", \"Version\": \"7.0\" } ] }", RunType.XD7)]
        [InlineData(null, RunType.Local)]
        public void TheRunTypeComesFromTheSnapins(string site, RunType expected)
        {
            ScoutTestSetup.Start(site, null);

            Assert.Equal(expected, StaticTouch.Runtype);
        }
    }
}
