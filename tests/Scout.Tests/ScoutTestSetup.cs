using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scout.Tests
{
    /// <summary>
    /// Prepares the program as ScoutProgram.Main does (folders beside the program, the log, the
    /// settings) and points the stand-in site at a site file of the test's own.
    /// </summary>
    public static class ScoutTestSetup
    {
        /// <summary>
        /// Sets up the program with the given site (null for none) and run type (null to find it
        /// from the site's snap-ins).
        /// </summary>
        public static void Start(string siteJson, string runType)
        {
            string site = null;
            if (siteJson != null)
            {
                site = Path.Combine(Path.GetTempPath(), "scoutplus-site-" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(site, siteJson);
            }
            Environment.SetEnvironmentVariable("SCOUTPLUS_SITE", site);
            StaticTouch.SkipProductCheck = false;
            StaticTouch.Runtype = RunType.Local;
            new ScoutServiceInterface().SetupPathForConsole();
            GlobalTouch.SetupLogListner();
            StaticTouch.GlobalMethods = new GlobalTouch();
            if (runType != null)
            {
                GlobalTouch.SetProductRunType(runType);
            }
            GlobalTouch.GetProductRunType();
        }

        /// <summary>
        /// Sets the paths back as the console start does and removes the folder that
        /// ScoutServiceInterface.SetupPathForNetworkService makes for the service (under Mono, one
        /// folder of that Windows name in the working folder).
        /// </summary>
        public static void RemoveServiceFolder()
        {
            Start(null, "Local");
            string serviceFolder = @"C:\Windows\ServiceProfiles\NetworkService\CallHomeService";
            if (Directory.Exists(serviceFolder))
            {
                Directory.Delete(serviceFolder, true);
            }
        }
    }
}
