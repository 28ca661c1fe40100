/*
 * Builds one collected package through CollectedPackage and checks how it is read back. The checks
 * cover unzipping the files its packing list names, turning its folder into a tree of CSV tables,
 * and getting each remote machine's code page from VDACodePageRetriever. xUnit's IClassFixture
 * creates CollectedPackage once and shares it across the tests of ReportTests. Other tests build
 * small package folders by hand with MakePackage and Write. These cover code page fallbacks,
 * several top folders, CSV quoting, a file that is not a zip, and a package without a manifest.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// One package made by the collection job's own code (as /test=collect makes it), unpacked as
    /// ReportWindow.OpenViewReport unpacks it.
    /// </summary>
    public sealed class CollectedPackage
    {
        /// <summary>
        /// The desktop's OSVersion holds a comma, so reading it back whole (see
        /// CollectedPackageBecomesATreeOfItsCsvTables) shows that CSV quoting survives the round
        /// trip.
        /// </summary>
        private const string Site = @"{ ""snapins"": [ { ""Name"": ""Obrotro.Broker.Admin.V2"", ""Version"": ""7.0"" } ], ""brokerSite"": { ""Name"": ""ExampleSite"" },
  ""brokerControllers"": [ { ""DNSName"": ""ddc01.example.test"" } ], ""brokerCatalogs"": [ { ""Uid"": 1, ""SessionSupport"": ""SingleSession"" } ],
  ""brokerDesktops"": [ { ""DNSName"": ""vda01.example.test"", ""OSVersion"": ""Windows 10, 64-bit"", ""LastConnectionUser"": ""EXAMPLE\\ann"", ""CatalogUid"": 1 } ] }";

        /// <summary>
        /// Steps run in collection order: start the site, empty the static list, and load the
        /// nodes. UpdateCollectionList then fills the list from the farm, the data is collected and
        /// the manifest is written. Only then is the package saved and unzipped into a folder named
        /// after the zip under DirViewTmp.
        /// </summary>
        public CollectedPackage()
        {
            ScoutTestSetup.Start(Site, "XD7");
            CXDataNode.CollectionList.Clear();
            CXDataXenDesktop root = ConsoleModeOperations.ConsoleLoadDataNodes();
            ConsoleModeOperations.UpdateCollectionList(root.GetFarm(), CXDataNode.CollectionList);
            ConsoleModeOperations.CollectData(root);
            StaticTouch.GlobalMethods.CreateManifestFile(ConsoleModeOperations.Tv);
            this.Zip = ConsoleModeOperations.SaveReport(root, true);
            this.Folder = Path.Combine(StaticTouch.DirViewTmp, Path.GetFileNameWithoutExtension(this.Zip));
            StaticTouch.GlobalMethods.ShellUnzip(this.Zip, this.Folder);
        }

        public string Zip { get; private set; }

        public string Folder { get; private set; }
    }

    public class ReportTests : IClassFixture<CollectedPackage>
    {
        private readonly CollectedPackage package;

        public ReportTests(CollectedPackage package)
        {
            this.package = package;
        }

        [Fact]
        public void CollectedPackageUnzipsWithEveryListedFile()
        {
            // Skip(1) drops the header row. The first comma field of each line is the file's path
            // relative to the package folder.
            foreach (string line in File.ReadAllLines(Path.Combine(this.package.Folder, "Packinglist.csv")).Skip(1))
            {
                Assert.True(File.Exists(Path.Combine(this.package.Folder, line.Split(',')[0])), line);
            }
        }

        [Fact]
        public void CollectedPackageBecomesATreeOfItsCsvTables()
        {
            CXDataNode root = StaticTouch.GlobalMethods.EnumCreateTreeNode(this.package.Folder);
            // The root table gets one row per packing-list entry, which is the file's line count
            // less the header.
            Assert.Equal(File.ReadAllLines(Path.Combine(this.package.Folder, "Packinglist.csv")).Length - 1, root.CxdnTable.Rows.Count);
            DataTable desktops = Find(root, "ExampleSite", "Site Info", "Desktops").CxdnTable;
            Assert.Equal(1, desktops.Rows.Count);
            Assert.Equal("Windows 10, 64-bit", desktops.Rows[0]["OSVersion"]);
            Assert.Equal(1, Find(root, "ExampleSite", "vda01.example.test", "Software", "OS").CxdnTable.Rows.Count);

            // ReportWindow.EnumCreateTreeNode's headers: DataConfig.Xml's DisplayText of a folder.
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml"));
            foreach (string text in new[] { "Site Info", "Desktops", "OS" })
            {
                // Each folder's DisplayText must name a public static string property of
                // Resources, so GetValue with no instance and no index returns the header text.
                string id = config.SelectSingleNode("//p[@Text='" + text + "']").Attributes["DisplayText"].Value;
                Assert.NotNull(typeof(Properties.Resources).GetProperty(id, BindingFlags.Public | BindingFlags.Static).GetValue(null, null) as string);
            }
        }

        [Fact]
        public void CollectedPackageGivesEachRemoteMachineItsCodePage()
        {
            VDACodePageRetriever retriever = new VDACodePageRetriever(this.package.Folder);
            // Both machines were answered from this machine, so each is expected to have this
            // machine's ANSI code page. The retriever accepts a full file path as well as a
            // package-relative path with '/'.
            int ansi = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            Assert.Equal(ansi, retriever[Path.Combine(this.package.Folder, "ExampleSite", "vda01.example.test", "trace.log")]);
            Assert.Equal(ansi, retriever["ddc01.example.test/trace.log"]);
        }

        /// <summary>
        /// Cases: a numeric CodeSet of 932 is used as is. With no CodeSet column, a non-numeric
        /// value such as "none", or no OS.csv at all, the result is 65001.
        /// </summary>
        [Theory]
        [InlineData("Caption,CodeSet,Locale\r\nWindows,932,0411\r\n", 932)]
        [InlineData("Caption,Locale\r\nWindows,0411\r\n", 65001)]
        [InlineData("Caption,CodeSet\r\nWindows,none\r\n", 65001)]
        [InlineData(null, 65001)]
        public void CodePageComesFromOsCsvOrIsUtf8(string osCsv, int codePage)
        {
            string folder = MakePackage("Site");
            if (osCsv != null)
            {
                Write(folder, "Site/vda02/Software/OS/OS.csv", osCsv);
            }
            VDACodePageRetriever retriever = new VDACodePageRetriever(folder);
            Assert.Equal(codePage, retriever["Site/vda02/trace.log"]);
            // scout01 is the manifest's ScoutServer, and its lookup is expected to give 0, not a
            // code page.
            Assert.Equal(0, retriever["Site/scout01/trace.log"]);
        }

        [Fact]
        public void SeveralTopFoldersGiveSeveralNodesAndNoCodePages()
        {
            string folder = MakePackage("SiteA", "SiteB");
            Write(folder, "SiteA/vda02/Software/OS/OS.csv", "Caption,CodeSet\r\nA,932\r\n");
            Write(folder, "SiteB/vda02/Software/OS/OS.csv", "Caption,CodeSet\r\nB,936\r\n");
            // Two top folders give two tree nodes, each reading its own OS.csv, so SiteB's row
            // shows 936.
            CXDataNode root = StaticTouch.GlobalMethods.EnumCreateTreeNode(folder);
            Assert.Equal(new[] { "SiteA", "SiteB" }, root.Nodes.Cast<CXDataNode>().Select(n => n.Text).OrderBy(t => t));
            Assert.Equal("936", Find(root, "SiteB", "vda02", "Software", "OS").CxdnTable.Rows[0]["CodeSet"]);
            // With more than one top folder the retriever is expected to give 0, even though
            // SiteA's OS.csv says 932.
            Assert.Equal(0, new VDACodePageRetriever(folder)["SiteA/vda02/trace.log"]);
        }

        [Fact]
        public void QuotedFieldsKeepCommasQuotesAndLineBreaks()
        {
            string folder = MakePackage("Site");
            // The first record quotes a comma, doubled quotes and a CRLF. The blank line after it
            // is skipped, and "c," gives an empty Note, so exactly two rows result.
            Write(folder, "Site/Notes/Notes.csv", "Name,Note\r\n\"a, b\",\"say \"\"hi\"\"\r\nbye\"\r\n\r\nc,\r\n");
            DataTable table = Find(StaticTouch.GlobalMethods.EnumCreateTreeNode(folder), "Site", "Notes").CxdnTable;
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("a, b", table.Rows[0]["Name"]);
            Assert.Equal("say \"hi\"\r\nbye", table.Rows[0]["Note"]);
            Assert.Equal(string.Empty, table.Rows[1]["Note"]);
        }

        [Fact]
        public void AFileThatIsNoZipUnpacksToNothing()
        {
            string zipFile = Path.Combine(NewFolder(), "other.zip");
            File.WriteAllText(zipFile, "no zip at all");
            string folder = NewFolder();
            // ShellUnzip is expected to return without throwing and to leave the target folder
            // empty.
            StaticTouch.GlobalMethods.ShellUnzip(zipFile, folder);
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void PackageWithoutManifestHasNoCodePages()
        {
            string zipFile = Path.Combine(NewFolder(), "nomanifest.zip");
            // Copies the fixture's zip without Manifest.xml into a new file, so the shared package
            // the other tests use is not changed.
            using (ZipFile zip = ZipFile.Read(this.package.Zip))
            {
                zip.RemoveEntry("Manifest.xml");
                zip.Save(zipFile);
            }
            string folder = NewFolder();
            StaticTouch.GlobalMethods.ShellUnzip(zipFile, folder);
            // Without Manifest.xml in the unpacked folder, constructing the retriever throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new VDACodePageRetriever(folder));
        }

        /// <summary>
        /// Descends one level per text by exact node Text; Single throws when a level has no such
        /// node or more than one.
        /// </summary>
        private static CXDataNode Find(CXDataNode node, params string[] texts)
        {
            foreach (string text in texts)
            {
                node = node.Nodes.Cast<CXDataNode>().Single(n => n.Text == text);
            }
            return node;
        }

        /// <summary>
        /// An unpacked package of the Scout host scout01 and vda02, with the given top folders.
        /// </summary>
        private static string MakePackage(params string[] topFolders)
        {
            string folder = NewFolder();
            // The manifest names scout01 as the Scout server and lists scout01 and vda02 as
            // computers, which the code page tests look up.
            Write(folder, "Manifest.xml", "<Manifest><ScoutServer>scout01</ScoutServer><Computer Name=\"scout01\" /><Computer Name=\"vda02\" /></Manifest>");
            foreach (string top in topFolders)
            {
                Directory.CreateDirectory(Path.Combine(folder, top));
            }
            return folder;
        }

        private static string NewFolder()
        {
            // A new GUID per folder keeps tests and runs from sharing files; these folders are
            // left in place.
            string folder = Path.Combine(Path.GetTempPath(), "scoutplus-report-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void Write(string folder, string file, string text)
        {
            // The '/' separators in the test paths are turned into the platform's separator, and
            // missing parent folders are created first.
            string path = Path.Combine(folder, file.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }
}
