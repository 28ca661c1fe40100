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
        /// Starts or stops the CDF trace of a stoppable item.
        /// </summary>
        /// <param name="state">The ScoutStateType that starts or stops it</param>
        public void Record(object state)
        {
            throw new NotImplementedException("issue 9");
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
