using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace Scout
{
    /// <summary>
    /// extention of TreeNode, base of the farm, farm info and machine nodes, and a data item of the
    /// collection config (a p element of DataConfig.Xml). An item collects by its attributes:
    /// Script (a PowerShell script whose rows are saved as CSV), Registry (a key read through the
    /// machine's WinRMSession, Recursive="True" for its subkeys) or Wmi (a Win32 class read through
    /// CXDataMachine.GetWin32Function); a Stoppable="True" item is recorded instead.
    /// </summary>
    public class CXDataNode : TreeNode
    {
        private static List<string> collectionList = new List<string>();

        /// <summary>
        /// File name of Windows' trace tool in StaticTouch.DirUtil, which Record runs
        /// </summary>
        public const string TraceToolName = "tracelog.exe";

        /// <summary>
        /// Name of the trace session that Record starts and stops on a machine
        /// </summary>
        public const string CdfSessionName = "ScoutPlusCdf";

        private CXAccess cxaccessInfo = new CXAccess();

        /// <summary>
        /// Names of the items to collect; all items are collected while it is empty.
        /// </summary>
        public static List<string> CollectionList
        {
            get { return collectionList; }
        }

        /// <summary>
        /// The p element of DataConfig.Xml that this node comes from
        /// </summary>
        public XPathNavigator XmlConfig { get; set; }

        /// <summary>
        /// Name of the Resources string that shows this node
        /// </summary>
        public string DisplayText { get; set; }

        /// <summary>
        /// Worker that progress is reported to while it is busy
        /// </summary>
        public BackgroundWorker BKWorker { get; set; }

        /// <summary>
        /// The machine that the node's data is read from
        /// </summary>
        public CXAccess CxaccessInfo
        {
            get { return this.cxaccessInfo; }
            set { this.cxaccessInfo = value; }
        }

        /// <summary>
        /// Data of a report package's folder
        /// </summary>
        public DataTable CxdnTable { get; set; }

        /// <summary>
        /// Result of the node's last collection
        /// </summary>
        public DataCollectSummary Summary { get; private set; }

        /// <summary>
        /// Machine of a machine item; null for a farm info item
        /// </summary>
        public CXDataMachine Machine { get; private set; }

        /// <summary>
        /// Value of an attribute of the node's config element; null when it has none.
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <returns>Its value</returns>
        public string GetNodeAttribute(string name)
        {
            if (this.XmlConfig == null)
            {
                return null;
            }
            XmlAttribute xa = ((XmlNode)this.XmlConfig.UnderlyingObject).Attributes[name];
            return xa == null ? null : xa.Value;
        }

        /// <summary>
        /// Adds a node for each p element under xn to parent, and so on down.
        /// </summary>
        /// <param name="parent">Node the items are added to</param>
        /// <param name="fm">The farm</param>
        /// <param name="sv">The machine of the items; null for farm info items</param>
        /// <param name="xn">The config element of parent</param>
        public void AddSubitems(CXDataNode parent, CXDataFarm fm, CXDataMachine sv, XPathNavigator xn)
        {
            XPathNodeIterator children = xn.SelectChildren("p", string.Empty);
            while (children.MoveNext())
            {
                XmlNode xmlNode = (XmlNode)children.Current.UnderlyingObject;
                CXDataNode node = new CXDataNode();
                node.XmlConfig = children.Current.Clone();
                node.Name = xmlNode.Attributes["Name"].Value;
                node.Text = xmlNode.Attributes["Text"].Value;
                node.DisplayText = xmlNode.Attributes["DisplayText"].Value;
                node.BKWorker = parent.BKWorker;
                node.Machine = sv;
                node.CxaccessInfo = parent.CxaccessInfo;
                parent.Nodes.Add(node);
                this.AddSubitems(node, fm, sv, node.XmlConfig);
            }
        }

        /// <summary>
        /// Collects the item's data into its folder of the report package; a node without a Script,
        /// Registry or Wmi attribute has nothing of its own to collect.
        /// </summary>
        /// <param name="state">not used</param>
        public void Collect(object state)
        {
            string script = this.GetNodeAttribute("Script");
            string registry = this.GetNodeAttribute("Registry");
            string wmi = this.GetNodeAttribute("Wmi");
            if (script == null && registry == null && wmi == null)
            {
                return;
            }
            DataCollectSummary summary = new DataCollectSummary();
            summary.Start(this);
            this.Summary = summary;
            if (this.BKWorker != null && this.BKWorker.IsBusy)
            {
                this.BKWorker.ReportProgress(0, summary.DataPath);
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, summary.DataPath);
            try
            {
                string folder = this.GetDataFolder();
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, this.Text + ".csv");
                if (script != null)
                {
                    this.CollectScript(script, file);
                }
                else if (registry != null)
                {
                    this.CollectRegistry(registry, file);
                }
                else
                {
                    this.CollectWmi(wmi, file);
                }
            }
            catch (IOException e)
            {
                this.CollectFailed(summary, e);
            }
            catch (UnauthorizedAccessException e)
            {
                this.CollectFailed(summary, e);
            }
            catch (XmlException e)
            {
                this.CollectFailed(summary, e);
            }
            catch (InvalidOperationException e)
            {
                this.CollectFailed(summary, e);
            }
            catch (NullReferenceException e)
            {
                this.CollectFailed(summary, e);
            }
            catch (KeyNotFoundException e)
            {
                this.CollectFailed(summary, e);
            }
            summary.Finish();
        }

        /// <summary>
        /// Starts (ScoutStateTraceStart) or stops (ScoutStateTraceStop) the CDF trace of a stoppable
        /// item on its machine with Windows' trace tool (TraceToolName in StaticTouch.DirUtil, through
        /// PAExec for a remote machine). The start writes the control file CtlFileSelected, one
        /// "&lt;guid&gt; &lt;name&gt;" line per selected module of the machine's CdfTraceModules, into
        /// the item's folder and traces with GConfig's CDF mode and size; after the stop the trace
        /// file is in the item's folder (VM.EtlExist). Other states do nothing.
        /// </summary>
        /// <param name="state">The ScoutStateType that starts or stops it</param>
        public void Record(object state)
        {
            ScoutStateType recordState = (ScoutStateType)state;
            if (recordState != ScoutStateType.ScoutStateTraceStart && recordState != ScoutStateType.ScoutStateTraceStop)
            {
                return;
            }
            CXDataMachine cdm = this.Machine;
            string folder = this.GetDataFolder();
            // A remote machine traces into its own temp folder, reached from here through its share.
            string share = Path.Combine(@"\\" + cdm.Text, "c$", "Windows", "Temp");
            string remoteFolder = @"c:\Windows\Temp\";
            Logger.Info(MethodBase.GetCurrentMethod().Name, recordState + " " + folder);
            try
            {
                Directory.CreateDirectory(folder);
                string args = "-stop " + CdfSessionName;
                if (recordState == ScoutStateType.ScoutStateTraceStart)
                {
                    cdm.CtlFileSelected = Path.Combine(folder, cdm.Text + ".ctl");
                    WriteControlFile(cdm);
                    string ctl = cdm.CtlFileSelected;
                    string trace = Path.Combine(folder, cdm.Text);
                    if (!cdm.VM.IsLocal)
                    {
                        File.Copy(ctl, Path.Combine(share, cdm.Text + ".ctl"), true);
                        ctl = remoteFolder + cdm.Text + ".ctl";
                        trace = remoteFolder + cdm.Text;
                    }
                    args = string.Format(CultureInfo.InvariantCulture, "-start {0} -guid \"{1}\" {2}", CdfSessionName, ctl, GetCdfModeArguments(trace));
                }
                string tool = Path.Combine(StaticTouch.DirUtil, TraceToolName);
                string result = cdm.VM.IsLocal
                    ? StaticTouch.GlobalMethods.ProcessCli(tool, args, null, null, true)
                    : StaticTouch.GlobalMethods.ProcessCli(Path.Combine(StaticTouch.DirUtil, "PAExec.exe"),
                        string.Format(CultureInfo.InvariantCulture, @"\\{0} -s -c -f ""{1}"" {2}", cdm.Text, tool, args), null, null, true);
                Logger.Info(MethodBase.GetCurrentMethod().Name, result ?? "The trace tool did not start");
                if (recordState == ScoutStateType.ScoutStateTraceStop)
                {
                    if (!cdm.VM.IsLocal)
                    {
                        foreach (string etl in Directory.GetFiles(share, cdm.Text + "*.etl"))
                        {
                            File.Copy(etl, Path.Combine(folder, Path.GetFileName(etl)), true);
                            File.Delete(etl);
                        }
                    }
                    cdm.VM.EtlExist = Directory.GetFiles(folder, "*.etl").Length > 0;
                }
            }
            catch (IOException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, this.Text + " Exception: " + e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, this.Text + " Exception: " + e.Message);
            }
            catch (XmlException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, this.Text + " Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Folder of the node in the report package (StaticTouch.DirTmp), named by its place in the
        /// tree.
        /// </summary>
        /// <returns>The folder</returns>
        public string GetDataFolder()
        {
            string folder = StaticTouch.DirTmp;
            foreach (string part in this.FullPath.Split(new string[] { this.TreeView.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = Path.Combine(folder, part);
            }
            return folder;
        }

        /// <summary>
        /// Writes the machine's control file CtlFileSelected: one "&lt;guid&gt; &lt;name&gt;" line per
        /// module whose IsSelected is "True" in any case, the lines that CdfSelWindow.ReadModuleList
        /// reads.
        /// </summary>
        private static void WriteControlFile(CXDataMachine cdm)
        {
            using (StreamWriter sw = new StreamWriter(cdm.CtlFileSelected, false))
            {
                XPathNodeIterator modules = cdm.CdfTraceModules.Select("CDFTraceModules/Modules/Module");
                while (modules.MoveNext())
                {
                    if (modules.Current.GetAttribute("IsSelected", string.Empty).ToUpper(CultureInfo.InvariantCulture) == "TRUE")
                    {
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1}",
                            modules.Current.GetAttribute("GUID", string.Empty), modules.Current.GetAttribute("Name", string.Empty)));
                    }
                }
            }
        }

        /// <summary>
        /// The trace tool's file and mode switches for GConfig's CdfMode and CdfLogSize (MB):
        /// Circular (also any other value), Sequential, Multiple (a new numbered file at each size)
        /// or Append (sequential, added to an earlier trace file).
        /// </summary>
        /// <param name="trace">The trace file without its extension</param>
        private static string GetCdfModeArguments(string trace)
        {
            string size = StaticTouch.GlobalMethods.GConfig.CdfLogSize.ToString(CultureInfo.InvariantCulture);
            switch (StaticTouch.GlobalMethods.GConfig.CdfMode.Trim())
            {
                case "Sequential":
                    return "-f \"" + trace + ".etl\" -seq " + size;
                case "Multiple":
                    return "-f \"" + trace + "_%d.etl\" -newfile " + size;
                case "Append":
                    return "-f \"" + trace + ".etl\" -seq " + size + " -append";
                default:
                    return "-f \"" + trace + ".etl\" -cir " + size;
            }
        }

        private void CollectFailed(DataCollectSummary summary, Exception e)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, this.Text + " Exception: " + e.Message);
            summary.SetError(e.Message);
        }

        private void CollectScript(string script, string file)
        {
            string result = StaticTouch.GlobalMethods.RunScript(string.Format(CultureInfo.InvariantCulture,
                "{0} | Export-Csv -Path \"{1}\" -Encoding UTF8{2}", script, file, StaticTouch.RemoveTypeLineCsv ? " -NoTypeInformation" : string.Empty));
            if (result == null)
            {
                throw new InvalidOperationException("The script failed: " + script);
            }
        }

        private void CollectRegistry(string key, string file)
        {
            int split = key.IndexOf('\\');
            string hive = split < 0 ? key : key.Substring(0, split);
            string subkey = split < 0 ? string.Empty : key.Substring(split + 1);
            using (StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8))
            {
                sw.WriteLine("Hive,Subkey,Value,Type,Data");
                this.Machine.RMSession.RetrieveRegistryDetails(EnumMethods.GethDefKey(hive), subkey,
                    this.GetNodeAttribute("Recursive") == "True", Path.GetDirectoryName(file), sw);
            }
        }

        private void CollectWmi(string wmiClass, string file)
        {
            XmlDocument doc = (XmlDocument)this.Machine.GetWin32Function(wmiClass, this.Machine.Text).UnderlyingObject;
            using (StreamWriter sw = new StreamWriter(file, false, Encoding.UTF8))
            {
                bool header = true;
                foreach (XmlNode instance in doc.DocumentElement.ChildNodes)
                {
                    List<string> names = new List<string>();
                    List<string> values = new List<string>();
                    foreach (XmlNode property in instance.ChildNodes)
                    {
                        names.Add(property.LocalName);
                        values.Add(StaticTouch.GlobalMethods.ConvertToCsv(property.InnerText));
                    }
                    if (header)
                    {
                        sw.WriteLine(string.Join(",", names.ToArray()));
                        header = false;
                    }
                    sw.WriteLine(string.Join(",", values.ToArray()));
                }
            }
        }
    }
}
