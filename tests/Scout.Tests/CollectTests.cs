/*
 * Drives discovery and collection of the JSON site in Site through the console code and checks the
 * package and the node tree that result. CollectPackage is the shared route. It starts the site,
 * fills the static CollectionList, selects the collect test operation and captures console output,
 * which it returns trimmed as the zip path. It clears the list again afterwards. The tests check
 * the manifest's machine types, the service interface with broken and intact settings, and
 * collection limited to listed items. They also check name and zone parsing for the XA65 and XD4
 * run types and the lone local machine when no site is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// Discovery of the stand-in site and collection into a report package.
    /// </summary>
    public class CollectTests
    {
        /// <summary>
        /// Desktop types follow the catalogs: vda1 is in catalog 1 (SingleSession) and becomes Vda,
        /// and srv1 is in catalog 2 (MultiSession) and becomes ServerVda. lost names catalog 9,
        /// which does not exist, and the test expects Unsupported. The farm, xaServers and
        /// xdVirtualDesktops entries feed the XA65 and XD4 cases of ServersAndXd4NamesAreParsed.
        /// </summary>
        internal const string Site = @"{
  ""snapins"": [ { ""Name"": ""Obrotro.Broker.Admin.V2"", ""Version"": ""7.0"" } ],
  ""brokerSite"": { ""Name"": ""SiteOne"" },
  ""brokerControllers"": [ { ""DNSName"": ""ddc1.site.test"", ""ControllerVersion"": ""7.1"" }, { ""DNSName"": ""ddc2.site.test"", ""ControllerVersion"": ""7.1"" } ],
  ""brokerDesktops"": [
    { ""DNSName"": ""vda1.site.test"", ""OSVersion"": ""Windows 10"", ""LastConnectionUser"": ""SITE\\ann"", ""AgentVersion"": ""7.1"", ""CatalogUid"": 1 },
    { ""DNSName"": ""srv1.site.test"", ""OSVersion"": ""Windows 2019"", ""LastConnectionUser"": null, ""AgentVersion"": ""7.1"", ""CatalogUid"": 2 },
    { ""DNSName"": ""lost.site.test"", ""OSVersion"": ""Windows 10"", ""LastConnectionUser"": ""SITE\\bob"", ""AgentVersion"": ""7.1"", ""CatalogUid"": 9 } ],
  ""brokerCatalogs"": [ { ""Uid"": 1, ""SessionSupport"": ""SingleSession"" }, { ""Uid"": 2, ""SessionSupport"": ""MultiSession"" } ],
  ""farm"": { ""FarmName"": ""FarmOne"", ""Name"": ""FarmOne"" },
  ""xaServers"": [ { ""ServerName"": ""XA1"", ""ObrotroVersion"": ""6.5"", ""ZoneName"": ""ZoneA"" } ],
  ""xdControllers"": [ { ""Name"": ""SITE\\localhost$"", ""Version"": ""4.0"" } ],
  ""xdVirtualDesktops"": [ { ""Name"": ""SITE\\localhost$"", ""AssignedUserName"": ""SITE\\ann"", ""AgentVersion"": ""4.0"" }, { ""Name"": ""SITE\\unresolved$"", ""AssignedUserName"": ""SITE\\bob"", ""AgentVersion"": ""4.0"" } ],
  ""cwcAccount"": { ""CustomerId"": ""c1"", ""UserName"": ""ann"" },
  ""registryKeys"": [ ""Software\\Obrotro\\SDKProxy\\Snapin\\Obrotro.Sdk.Proxy"" ]
}";

        /// <summary>
        /// Collects the stand-in site as /test=collect does and returns the zip.
        /// </summary>
        internal static string CollectPackage(List<string> collectionList)
        {
            ScoutTestSetup.Start(Site, "XD7");
            // CollectionList is static, so it is refilled here and emptied after the run. That
            // keeps one test's list from limiting another's collection.
            CXDataNode.CollectionList.Clear();
            CXDataNode.CollectionList.AddRange(collectionList);
            // Clearing KeyOperation and setting TestOperation to the collect value selects the
            // /test=collect path of RunCli.
            ConsoleParameters.KeyOperation = null;
            ConsoleParameters.TestOperation = ConsoleParameters.STRTESTCOLLECT;
            StringWriter output = new StringWriter();
            // Console output is captured because the zip path is read from what RunCli prints.
            Console.SetOut(output);
            Assert.True(ConsoleModeOperations.RunCli(new ScoutServiceInterface()));
            CXDataNode.CollectionList.Clear();
            return output.ToString().Trim();
        }

        [Fact]
        public void ASiteIsCollectedIntoAPackage()
        {
            string zip = CollectPackage(new List<string>());

            using (ZipFile package = ZipFile.Read(zip))
            {
                XmlDocument manifest = new XmlDocument();
                manifest.Load(package["Manifest.xml"].OpenReader());
                // Five entries in the Site JSON's order: the two controllers, then the desktops
                // typed by their catalogs.
                Assert.Equal(new[] { "ddc1.site.test:Controller", "ddc2.site.test:Controller", "vda1.site.test:Vda", "srv1.site.test:ServerVda", "lost.site.test:Unsupported" },
                    manifest.SelectNodes("Manifest/Computer").Cast<XmlElement>().Select(c => c.GetAttribute("Name") + ":" + c.GetAttribute("Type")));
                Assert.NotNull(package["Scout.log"]);
                string packingList = new StreamReader(package["Packinglist.csv"].OpenReader()).ReadToEnd();
                Assert.Contains("SiteOne/Site Info/Controllers/Controllers.csv", packingList);
                Assert.Contains("ddc2.site.test", new StreamReader(package["SiteOne/Site Info/Controllers/Controllers.csv"].OpenReader()).ReadToEnd());
                // vda1 is remote, yet its OS table is expected to carry CodeSet. That column is
                // one of the Win32_OperatingSystem properties the WS-Management session returns.
                Assert.Contains("CodeSet", new StreamReader(package["SiteOne/vda1.site.test/Software/OS/OS.csv"].OpenReader()).ReadToEnd());
                Assert.NotNull(package["SiteOne/srv1.site.test/Software/Registry/Registry.csv"]);
            }
        }

        [Fact]
        public void TheServiceInterfaceCollectsWithoutUpload()
        {
            ScoutTestSetup.Start(Site, "XD7");
            string config = Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml");
            // The shipped bytes are kept so that the finally block can restore DataConfig.Xml even
            // when an assertion fails.
            byte[] shipped = File.ReadAllBytes(config);

            try
            {
                // "<root>" is not well-formed, so the service interface must return null instead
                // of a zip.
                File.WriteAllText(config, "<root>");
                Assert.Null(new ScoutServiceInterface().LibCollect(false, true));
                // The good file must be back before the second call, which has to produce a real
                // package.
                File.WriteAllBytes(config, shipped);
                string zip = new ScoutServiceInterface().LibCollect(false, true);

                Assert.True(File.Exists(zip));
                // The package is expected under the configured save path.
                Assert.StartsWith(StaticTouch.GlobalMethods.GConfig.StrSavePath, zip);
            }
            finally
            {
                File.WriteAllBytes(config, shipped);
                // Also removes the folder used by the service interface, so later tests start
                // without it.
                ScoutTestSetup.RemoveServiceFolder();
            }
        }

        [Fact]
        public void OnlyTheListedItemsAreCollectedAndAFailedItemIsMarked()
        {
            // Only OS and Desktops are listed, so site-level Controllers and per-machine Services
            // must not appear.
            CollectPackage(new List<string> { "OS", "Desktops" });

            CXDataFarm farm = ((CXDataXenDesktop)ConsoleModeOperations.Tv.Nodes[0]).GetFarm();
            Assert.True(File.Exists(Path.Combine(StaticTouch.DirTmp, "SiteOne", "Site Info", "Desktops", "Desktops.csv")));
            Assert.False(Directory.Exists(Path.Combine(StaticTouch.DirTmp, "SiteOne", "Site Info", "Controllers")));
            Assert.False(Directory.Exists(Path.Combine(StaticTouch.DirTmp, "SiteOne", "vda1.site.test", "Services")));
            Assert.True(File.Exists(Path.Combine(StaticTouch.DirTmp, "SiteOne", "vda1.site.test", "Software", "OS", "OS.csv")));

            // With SCOUTPLUS_SITE cleared, the test expects the Desktops item's own Collect to
            // fail and to mark its summary ERROR instead of throwing.
            Environment.SetEnvironmentVariable("SCOUTPLUS_SITE", null);
            // The first child of the first farm node is taken to be the Desktops item under Site
            // Info.
            CXDataNode desktops = (CXDataNode)farm.Nodes[0].Nodes[0];
            desktops.Collect(null);
            Assert.Equal("ERROR", desktops.Summary.Status);
        }

        [Theory]
        [InlineData("XA65", "XA1.", "ZoneA", "XA1.")]
        [InlineData("XD4", "localhost", "None", "unresolved")]
        public void ServersAndXd4NamesAreParsed(string runType, string name, string zone, string last)
        {
            ScoutTestSetup.Start(Site, runType);

            // The tree is built straight from DataConfig.Xml, so only discovery runs here and
            // nothing is collected.
            CXDataXenDesktop root = new CXDataXenDesktop(Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml"), null, null);

            ObrotroVirtualMachine vm = root.GetFarm().VMNodeListAll[0].VM;
            Assert.StartsWith(name, vm.VMMachineName);
            Assert.StartsWith(last, root.GetFarm().VMNodeListAll.Last().VM.VMMachineName);
            Assert.Equal(zone, vm.Zone);
            Assert.Equal("FarmOne", root.GetFarm().Text);
        }

        [Fact]
        public void WithoutASiteTheLocalMachineIsAlone()
        {
            ScoutTestSetup.Start(null, "XD7");

            // With no site data the farm holds only this machine, named by its FQDN, under the
            // name "Unknown Site".
            CXDataFarm farm = new CXDataXenDesktop(Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml"), null, null).GetFarm();

            Assert.Equal(StaticTouch.GlobalMethods.LocalFqdn, farm.VMNodeListAll.Single().Text);
            Assert.Equal("Unknown Site", farm.Text);
            // A unique file name under the temp folder keeps parallel runs apart. The unclosed
            // "<root>" makes the constructor throw XmlException.
            string broken = Path.Combine(Path.GetTempPath(), "scoutplus-broken-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(broken, "<root>");
            Assert.Throws<XmlException>(() => new CXDataXenDesktop(broken, null, null));
            File.Delete(broken);
        }

    }
}
