/*
 * Tests CDF trace recording on the machine the tests run on. One test loads a site whose
 * controller is this machine and whose desktop is remote, then starts and stops tracing on the
 * farm and saves a report. It checks that only the local machine gets an .etl file and that the
 * packing list names it. The other test checks that the control file written on trace start has
 * one line per Module in ModuleMap.xml, less any module that a saved selection file marks
 * unselected.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using Xunit;

namespace Scout.Tests
{
    /// <summary>
    /// CDF tracing: a machine's trace settings from ModuleMap.xml and Record on its stoppable item,
    /// with the trace tool's stand-in in Utilities.
    /// </summary>
    public class CdfTests
    {
        [Fact]
        public void FarmRecordTracesIntoThePackage()
        {
            // This machine is the controller; the desktop is a remote machine (its trace goes
            // through PAExec, which is not here).
            ScoutTestSetup.Start("{ \"brokerSite\": { \"Name\": \"CdfSite\" }, \"brokerControllers\": [ { \"DNSName\": \""
                + GlobalTouch.GetLocalhostFqdn() + "\", \"ControllerVersion\": \"7.15\" } ], \"brokerDesktops\": [ { \"DNSName\": "
                + "\"vda01.example.test\", \"AgentVersion\": \"7.15\", \"CatalogUid\": 1 } ], \"brokerCatalogs\": [ { \"Uid\": 1, "
                + "\"SessionSupport\": \"SingleSession\" } ] }", "XD7");
            CXDataXenDesktop root = ConsoleModeOperations.ConsoleLoadDataNodes();
            CXDataMachine[] machines = root.GetFarm().Nodes.OfType<CXDataMachine>().ToArray();
            // Single throws unless exactly one machine is local, which the site JSON arranges by
            // giving the controller this machine's FQDN.
            CXDataMachine cdm = machines.Single(m => m.VM.IsLocal);

            root.GetFarm().Record(ScoutStateType.ScoutStateTraceStart);
            // Right after trace start, the local control file lists every module of the map,
            // because no saved selection exists in this run.
            Assert.Equal(MapCount("Module"), File.ReadAllLines(cdm.CtlFileSelected).Length);
            root.GetFarm().Record(ScoutStateType.ScoutStateTraceStop);
            StaticTouch.GlobalMethods.CreateManifestFile(ConsoleModeOperations.Tv);
            ConsoleModeOperations.SaveReport(root, false);

            string trace = Path.Combine(((CXDataNode)cdm.Nodes["CDF"]).GetDataFolder(), cdm.Text + ".etl");
            // The controller comes first in the farm's nodes, and only it gets an .etl, since the
            // remote desktop's trace cannot run here.
            Assert.Equal(new[] { true, false }, machines.Select(m => m.VM.EtlExist).ToArray());
            Assert.Contains("Provider: ", File.ReadAllText(trace));
            // The packing list holds paths relative to DirTmp, so the trace path is cut after
            // DirTmp and its separator (the +1) before the search.
            Assert.Contains(trace.Substring(StaticTouch.DirTmp.Length + 1), File.ReadAllText(Path.Combine(StaticTouch.DirTmp, "Packinglist.csv")));
        }

        /// <summary>
        /// A null case leaves the default selection. The BrokerAgent case saves a selection with
        /// that one module turned off.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("BrokerAgent")]
        public void ControlFileHoldsTheSelectedModulesOnly(string unselected)
        {
            ScoutTestSetup.Start(null, "XD7");
            if (unselected != null)
            {
                // What CdfSelWindow's Continue saves for a changed selection.
                XmlDocument saved = (XmlDocument)NewLocalMachine().CdfTraceModules.UnderlyingObject;
                saved.DocumentElement.SetAttribute("Selection", "Changed");
                ((XmlElement)saved.SelectSingleNode("CDFTraceModules/Modules/Module[@Name='" + unselected + "']")).SetAttribute("IsSelected", "False");
                saved.Save(Path.Combine(StaticTouch.DirTmp, StaticTouch.GlobalMethods.LocalFqdn + "_cdf.xml"));
            }
            // The machine is created only after the file is saved, so it can read the file named
            // after the local FQDN.
            CXDataMachine cdm = NewLocalMachine();

            cdm.Record(ScoutStateType.ScoutStateTraceStart);
            // The lines are read between start and stop, while the control file exists.
            string[] lines = File.ReadAllLines(cdm.CtlFileSelected);
            cdm.Record(ScoutStateType.ScoutStateTraceStop);

            Assert.Equal(unselected == null ? "Default" : "Changed", cdm.CdfTraceModules.SelectSingleNode("CDFTraceModules/@Selection").Value);
            // With N modules in the map, the file must have N lines, or N-1 when one is
            // unselected.
            Assert.Equal(MapCount("Module") - (unselected == null ? 0 : 1), lines.Length);
            // For the null case the suffix is just " ", so this asserts that no line ends with a
            // space.
            Assert.DoesNotContain(lines, l => l.EndsWith(" " + unselected));
            Assert.True(cdm.VM.EtlExist);
        }

        /// <summary>
        /// Builds a machine node for this machine from the Machine entry of DataConfig.Xml and puts
        /// it in a new TreeView, so it sits in a tree like the nodes loaded from a site.
        /// </summary>
        private static CXDataMachine NewLocalMachine()
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml"));
            CXDataMachine cdm = new CXDataMachine(config.SelectSingleNode("root/p/p/p[@Name='Machine']").CreateNavigator(),
                StaticTouch.GlobalMethods.LocalFqdn, null, null);
            new TreeView().Nodes.Add(cdm);
            return cdm;
        }

        /// <summary>
        /// Counts the child elements of the named section under the map's root; "Module" gives the
        /// number of trace modules.
        /// </summary>
        private static int MapCount(string section)
        {
            XmlDocument map = new XmlDocument();
            map.Load(Path.Combine(StaticTouch.DirSettings, "ModuleMap.xml"));
            return map.DocumentElement.SelectNodes(section + "/*").Count;
        }
    }
}
