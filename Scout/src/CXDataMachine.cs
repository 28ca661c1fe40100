/*
 * Represents one machine in the collection tree. Each constructor takes the node name from the XML
 * Name attribute and sets the display text and server. It then opens a WinRMSession, builds the
 * child nodes with AddSubitems and walks them with FillCollectionList. That walk puts each
 * stoppable node in the list that Record drives and most other nodes in the list that Collect
 * drives, and gives each descendant the machine's CxaccessInfo. Check results are kept in
 * ServerStatus and read by the status getters. CdfTraceModules is read on first use, and
 * GetWin32Function queries Win32 class instances over WS-Management.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Scout.Properties;

namespace Scout
{
    /// <summary>
    /// Machine level Node
    /// </summary>
    public class CXDataMachine : CXDataNode
    {
        /// <summary>
        /// Nodes that Collect calls. FillCollectionList fills it, and UpdateCollectionList prunes
        /// it. A node never sits in both this list and stoppableList, because the two are chosen in
        /// the branches of one if/else.
        /// </summary>
        private List<CXDataNode> collectionList = new List<CXDataNode>();
        /// <summary>
        /// Nodes whose Stoppable attribute is exactly "True". Record calls them.
        /// </summary>
        private List<CXDataNode> stoppableList = new List<CXDataNode>();

        /// <summary>
        /// Set by both constructors. The string constructor builds one itself, so it is not null
        /// once construction is done.
        /// </summary>
        private ObrotroVirtualMachine vm = null;
        /// <summary>
        /// One flag per ServerCheckItem name, indexed by casting the item to int. Every entry
        /// starts false until something sets it.
        /// </summary>
        private bool[] serverStatus = new bool[Enum.GetNames(typeof(ServerCheckItem)).Length];

        /// <summary>
        /// The remote machine ports checked status
        /// </summary>
        private int[] ports = new int[] { 445, 135, 80, 138, 139, 3389, 5985 }; //These are required for remote communication
        private bool portChecked = false;
        private WinRMSession winrmSession = null;
        private List<string> portStatus = new List<string>();
        private string ctlFileSelected = null;

        // Added to store the CDF trace providers
        private XPathNavigator cdfTraceModules = null;

        /// <summary>
        /// Starts true, meaning all providers are taken as selected until this is set otherwise.
        /// </summary>
        private bool cdfTraceAllModulesSelected = true;
        // This stores whether all providers are selected or not.

        /// <summary>
        /// CXDataMachine
        /// </summary>
        /// <param name="xn">XPathNavigator</param>
        /// <param name="vm">ObrotroVirtualMachine</param>
        /// <param name="fm">CXDataFarm</param>
        /// <param name="bkworker">BackgroundWorker</param>
        public CXDataMachine(XPathNavigator xn, ObrotroVirtualMachine vm, CXDataFarm fm, System.ComponentModel.BackgroundWorker bkworker)
        {
            // GetFrame(1) is the method that called this constructor, so the log shows who created
            // the machine, not the constructor's own name.
            Logger.Info(string.Format(CultureInfo.InvariantCulture, "{0} 2 Enter", new StackTrace().GetFrame(1).GetMethod().Name), "Enter");

            Name = (xn.UnderlyingObject as XmlNode).Attributes["Name"].Value;

            Logger.Info(string.Format(CultureInfo.InvariantCulture, "cxaccesinfo.server = {0} ", new StackTrace().GetFrame(1).GetMethod().Name), vm.VMMachineName);
            // Drops trailing '$' characters from the VM machine name, e.g. "SRV01$" becomes
            // "SRV01". This trimmed name is then used for the server, the WinRM session and the
            // local-machine test in FillCollectionList.
            this.Text = vm.VMMachineName.TrimEnd(new char[] { '$' });
            this.vm = vm;
            this.CxaccessInfo.Server = this.Text;

            Logger.Info(string.Format(CultureInfo.InvariantCulture, "cxaccesinfo.server = {0} ", new StackTrace().GetFrame(1).GetMethod().Name), Text);

            this.winrmSession = new WinRMSession(Text);
            this.BKWorker = bkworker;

            // AddSubitems must run before FillCollectionList, since the walk only sees the child
            // nodes that already exist.
            this.AddSubitems(this, fm, this, xn);
            this.FillCollectionList(this);

            Logger.Info(string.Format(CultureInfo.InvariantCulture, "{0} 2 Leave", new StackTrace().GetFrame(1).GetMethod().Name), "Exit");
        }

        /// <summary>
        /// CXDataMachine
        /// </summary>
        /// <param name="xn"></param>
        /// <param name="txt"></param>
        /// <param name="fm"></param>
        /// <param name="bkworker"></param>
        public CXDataMachine(XPathNavigator xn, string txt, CXDataFarm fm, System.ComponentModel.BackgroundWorker bkworker)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");

            Name = (xn.UnderlyingObject as XmlNode).Attributes["Name"].Value;            

            this.Text = txt;            
            // With only a name to go on, this constructor wraps it in a VM of type Unsupported
            // with the unknown-user resource string. Unlike the other constructor, it does not
            // trim any '$'.
            vm = new ObrotroVirtualMachine(this.Text, Resources.VirtualMachine_UserName_Unknown, VirtualMachineType.Unsupported);            
            CxaccessInfo.Server = Text;

            Logger.Info(string.Format(CultureInfo.InvariantCulture, "cxaccesinfo.server = {0} ", new StackTrace().GetFrame(1).GetMethod().Name), Text);
            
            this.winrmSession = new WinRMSession(Text);
            this.BKWorker = bkworker;

            this.AddSubitems(this, fm, this, xn);
            this.FillCollectionList(this);

            Logger.Info(string.Format(CultureInfo.InvariantCulture, "{0} 2 Leave", new StackTrace().GetFrame(1).GetMethod().Name), "Exit");
        }

        #region Variables/Properties

        /// <summary>
        /// VM
        /// </summary>
        public ObrotroVirtualMachine VM
        {
            get { return vm; }
            set { vm = value; }
        }
        
        /// <summary>
        /// RMSession
        /// </summary>
        public WinRMSession RMSession
        {
            get { return winrmSession; }
        }

        /// <summary>
        /// Ports
        /// </summary>
        public int[] Ports
        {
            get { return ports; }
            set { ports = value; }
        }

        /// <summary>
        /// PortStatus
        /// </summary>
        public IList<string> PortStatus
        {
            get { return portStatus; }
        }

        /// <summary>
        /// PortChecked
        /// </summary>
        public bool PortChecked
        {
            get { return portChecked; }
            set { portChecked = value; }
        }

        /// <summary>
        /// For servers where collection is being prevented from remote Machine Mode
        /// </summary>
        public bool PreventCapture { get; set; } = false;

        /// <summary>
        /// ServerStatus
        /// </summary>
        public bool[] ServerStatus
        {
            get { return serverStatus; }
            set { serverStatus = value; }
        }

        #endregion

        #region Update collected data related.

        /// <summary>
        /// CtlFileFull
        /// </summary>
        public string CtlFileFull { get; set; }

        /// <summary>
        /// CtlFileSelected
        /// </summary>
        public string CtlFileSelected
        {
            get { return ctlFileSelected; }
            set { ctlFileSelected = value; }
        }

        /// <summary>
        /// Added to store the CdfTraceModules; read by ReadCdfTraceModules when first asked for.
        /// </summary>
        public XPathNavigator CdfTraceModules
        {
            get
            {
                // Loaded on first read only. Setting the property to null makes the next read load
                // the file or map again.
                if (cdfTraceModules == null)
                {
                    cdfTraceModules = this.ReadCdfTraceModules();
                }
                return cdfTraceModules;
            }
            set { cdfTraceModules = value; }
        }

        /// <summary>
        /// CdfTraceAllModulesSelected
        /// </summary>
        public bool CdfTraceAllModulesSelected
        {
            get { return cdfTraceAllModulesSelected; }
            set { cdfTraceAllModulesSelected = value; }
        }

        /// <summary>
        /// GetWin32Function reads the instances of a Win32 class of the machine through WS-Management.
        /// </summary>
        /// <param name="wmiClass">The class, e.g. Win32_OperatingSystem</param>
        /// <param name="machine">The machine</param>
        /// <returns>A document whose root element holds one element per instance</returns>
        public XPathNavigator GetWin32Function(string wmiClass, string machine)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, wmiClass + " on " + machine);
            // Each call creates a new WS-Management session to the machine it is given, which need
            // not be this node's Text.
            WSManAutomation.IWSMan manObj = new WSManAutomation.WSManClass();
            WSManAutomation.IWSManSession session = (WSManAutomation.IWSManSession)manObj.CreateSession(machine, 0, manObj.CreateConnectionOptions());
            WSManAutomation.IWSManEnumerator items = (WSManAutomation.IWSManEnumerator)session.Enumerate(
                "http://schemas.microsoft.com/wbem/wsman/1/wmi/root/cimv2/" + wmiClass, string.Empty, string.Empty, 0);
            // Every enumerated item is appended inside one Items root, so LoadXml gets a single
            // well-formed document. With zero items the text is just "<Items></Items>" and the
            // result is an empty root.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("<Items>");
            while (!items.AtEndOfStream)
            {
                sb.Append(items.ReadItem());
            }
            sb.Append("</Items>");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sb.ToString());
            return doc.CreateNavigator();
        }

        /// <summary>
        /// The machine's trace settings, the document that CdfSelWindow reads and writes: the
        /// &lt;machine&gt;_cdf.xml that it saved in StaticTouch.DirTmp, or else one built from the
        /// Module and Category entries of Settings/ModuleMap.xml, every one selected (Selection
        /// "Default").
        /// </summary>
        /// <returns>The document, at its root</returns>
        private XPathNavigator ReadCdfTraceModules()
        {
            XmlDocument doc = new XmlDocument();
            string saved = Path.Combine(StaticTouch.DirTmp, this.Text + "_cdf.xml");
            // A saved per-machine file takes priority, so selections written earlier survive. The
            // map is read only when no such file exists.
            if (File.Exists(saved))
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, saved);
                doc.Load(saved);
                return doc.CreateNavigator();
            }
            XmlDocument map = new XmlDocument();
            map.Load(Path.Combine(StaticTouch.DirSettings, "ModuleMap.xml"));
            XmlElement root = doc.CreateElement("CDFTraceModules");
            root.SetAttribute("Selection", "Default");
            doc.AppendChild(root);
            XmlElement modules = doc.CreateElement("Modules");
            root.AppendChild(modules);
            // Takes every child of each Module element under the map's root. Each becomes one
            // Module entry that copies Name and GUID and is marked selected.
            foreach (XmlElement entry in map.DocumentElement.SelectNodes("Module/*"))
            {
                XmlElement module = doc.CreateElement("Module");
                module.SetAttribute("Name", entry.GetAttribute("Name"));
                module.SetAttribute("IsSelected", bool.TrueString);
                module.SetAttribute("GUID", entry.GetAttribute("GUID"));
                modules.AppendChild(module);
            }
            XmlElement categories = doc.CreateElement("Categories");
            root.AppendChild(categories);
            // Categories are copied the same way, but only their Name is kept.
            foreach (XmlElement entry in map.DocumentElement.SelectNodes("Category/*"))
            {
                XmlElement category = doc.CreateElement("Category");
                category.SetAttribute("Name", entry.GetAttribute("Name"));
                category.SetAttribute("IsSelected", bool.TrueString);
                categories.AppendChild(category);
            }
            return doc.CreateNavigator();
        }

        #endregion

        #region Collection List Methods

        /// <summary>
        /// UpdateCollectionList
        /// </summary>
        public void UpdateCollectionList()
        {
            // The loop runs backwards so that RemoveAt does not shift a node into an index the
            // loop has already passed.
            for (int i = collectionList.Count - 1; i >= 0; i--)
            {
                // Drops nodes whose TreeView is null, so Collect no longer reaches them.
                if (collectionList[i].TreeView == null)
                {
                    collectionList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Collect
        /// </summary>
        /// <param name="state">ScoutStateType</param>
        public void Collect(object state)
        {
            ScoutStateType collectState = (ScoutStateType)state;
            foreach (CXDataNode node in collectionList)
            {
                // Each node is called with null rather than the state passed in.
                node.Collect(null);
            }
        }

        /// <summary>
        /// Record
        /// </summary>
        /// <param name="state"></param>
        public void Record(object state)
        {
            foreach (CXDataNode node in stoppableList)
            {
                // Unlike Collect, this passes the caller's state on unchanged.
                node.Record(state);
            }
        }

        /// <summary>
        /// GetRemoteStatusCount
        /// </summary>
        /// <returns></returns>
        public int GetRemoteStatusCount()
        {
            // Counts three checks (CdfProvider, WinrmCheck and PSVersion), so the result is 0 to
            // 3. Any other ServerCheckItem flags do not count.
            int rv = 0;
            if (ServerStatus[(int)ServerCheckItem.CdfProvider])
            {
                rv++;
            }
            if (ServerStatus[(int)ServerCheckItem.WinrmCheck])
            {
                rv++;
            }
            if (ServerStatus[(int)ServerCheckItem.PSVersion])
            {
                rv++;
            }
            return rv;
        }

        /// <summary>
        /// GetCdfProviderStatus
        /// </summary>
        /// <returns></returns>
        public bool GetCdfProviderStatus()
        {
            return ServerStatus[(int)ServerCheckItem.CdfProvider];
        }

        /// <summary>
        /// GetWinRMStatus
        /// </summary>
        /// <returns></returns>
        public bool GetWinRMStatus()
        {
            return ServerStatus[(int)ServerCheckItem.WinrmCheck];
        }

        /// <summary>
        /// FillCollectionList
        /// </summary>
        /// <param name="dn"></param>
        private void FillCollectionList(CXDataNode dn)
        {
            // Only the exact string "True" matches. "true" or a missing attribute makes the node
            // non-stoppable.
            string stoppable = dn.GetNodeAttribute("Stoppable");
            if (stoppable == "True")
            {
                stoppableList.Add(dn);
            }
            else
            {
                // The test for this machine being the local host is a case-insensitive prefix
                // test. For example, Text "host1" matches the local FQDN "HOST1.corp.local", but
                // so would a local FQDN "host10.corp.local".
                if (StaticTouch.GlobalMethods.LocalFqdn.StartsWith(Text, StringComparison.OrdinalIgnoreCase))
                {
                    if (ServerStatus != null)
                    {
                        // On the local machine, a non-stoppable node joins the collection list
                        // only if WinrmCheck is already true when this runs. Otherwise it ends up
                        // in neither list.
                        if (ServerStatus[(int)ServerCheckItem.WinrmCheck])
                        {
                            collectionList.Add(dn);
                        }
                    }
                }
                else
                {
                    collectionList.Add(dn);
                }
            }
            foreach (CXDataNode node in dn.Nodes)
            {
                // The node's CxaccessInfo is set before recursing, so nodes at every depth get the
                // machine's value, not just direct children.
                node.CxaccessInfo = CxaccessInfo;
                FillCollectionList(node);
            }
        }

        #endregion
    }
}
