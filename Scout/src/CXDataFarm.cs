/*
 * Builds the farm-level tree node from an XML configuration node and fills it with machine nodes
 * found by running script strings through StaticTouch.GlobalMethods.RunScriptAsync. Most queries
 * pipe their results into export-clixml files under StaticTouch.DirTmp, which are loaded as XML,
 * read by property position, and deleted. The constructor's order matters: CreateFarmInfo adds
 * info children, CreateAllVMList builds nodeListAll, AddSelectedMachines chooses which machines
 * join the tree, and FillCollectionList copies the children into farmSubNodeList, which Collect,
 * Record and UpdateCollectionList then walk. CXDataFInfo holds the sub-items of one info section
 * and forwards Collect and Record to them.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Windows.Forms;
using System.Security.Principal;
using System.ComponentModel;
using System.Net;
using System.Management.Automation;
using System.Collections;

namespace Scout
{
    /// <summary>
    /// extention of TreeNode, represents a farm node in CXA treeview
    /// </summary>
    public class CXDataFarm : CXDataNode
    {
        /// <summary>
        /// Holds one CXDataMachine for every machine CreateAllVMList found, or a single Local node
        /// for this machine when none were found. Only the nodes chosen by AddSelectedMachines join
        /// the tree, so this list can be larger than Nodes.
        /// </summary>
        private List<CXDataMachine> nodeListAll = new List<CXDataMachine>();    //all vm list, include all servers.
        public IList<CXDataMachine> VMNodeListAll { get { return nodeListAll; } }
        private List<CXDataMachine> selectedNodes = new List<CXDataMachine>();  //selected virtual machine, which will run script. 
        public IList<CXDataMachine> SelectedNodes { get { return selectedNodes; } }
        /// <summary>
        /// Set only by the CXDataMachine overload of CreateMachineNode. It stays null when no
        /// machine's text matches LocalFqdn, and also when the fallback node is built from the
        /// string overload.
        /// </summary>
        private CXDataMachine localCdm = null;
        /// <summary>
        /// the cdm represents server installed both infrastructure and CXA component
        /// </summary>
        public CXDataMachine LocalCdm
        {
            get { return localCdm; }
            set { localCdm = value; }
        }

        /// <summary>
        /// Any NullReferenceException in the steps below ends construction with a log line. This
        /// covers a missing Name attribute, and an underlying object that is not an XmlNode, since
        /// "as" then gives null. The steps after the failing one are skipped, so the node can be
        /// left with no children or an empty farmSubNodeList.
        /// </summary>
        public CXDataFarm(XPathNavigator xn, BackgroundWorker uiBackgroundWorker, Object selectedServers)
        {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "CXDataFarm Start");
	        try
	        {
		        XmlConfig = xn;
	
		        Name   = (xn.UnderlyingObject as XmlNode).Attributes["Name"].Value;
		        // The farm or site name is queried here through a script, so building the node
		        // already depends on the shell being usable. StaticTouch.FarmName then shares that
		        // name as global state.
		        Text   = GetFarmName(CxaccessInfo);
                StaticTouch.FarmName = Text;
		        this.BKWorker = uiBackgroundWorker;
		
		        // Info children are added first, so they come before machine nodes in Nodes and in
		        // farmSubNodeList.
		        CreateFarmInfo(xn.UnderlyingObject as XmlNode, true);
		        CreateAllVMList(xn.UnderlyingObject as XmlNode);
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "CXDataFarm Middle");
		        // Has to come after CreateAllVMList, because with a null selectedServers the local
		        // machine is picked out of nodeListAll.
		        AddSelectedMachines(xn.UnderlyingObject as XmlNode, this, selectedServers);
                // Has to run last, because it copies whatever Nodes holds at this point.
                FillCollectionList();
            }
	        catch( NullReferenceException ex)
	        {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
	        }

            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "CXDataFarm End");
        }

        /// <summary>
        /// Picks a name query for the current StaticTouch.Runtype, runs it, and returns the trimmed
        /// output. A run type outside the switch leaves strScript null, so no script runs and the
        /// fallback name is used.
        /// </summary>
        public string GetFarmName(CXAccess accessInfo)
        {
            string strScript = null;
            string strResult = null;
            switch (StaticTouch.Runtype)
            {
                case RunType.XA60:
                case RunType.XA65:
                    strScript = "Get-XAFarm |select-object FarmName |ft -hide";
                    break;
                case RunType.XD4:
                    strScript = "Get-XAFarm |select-object Name |ft -hide";
                    break;
                case RunType.XD5:
                case RunType.XD7:
                case RunType.XDC:
                    strScript = "Get-BrokerSite |select-object name |ft -hide";
                    break;
            }
            if (strScript != null)
            {
                strResult = StaticTouch.GlobalMethods.RunScriptAsync(strScript);
            }
            // Reached both when no script matched the run type and when the run returned null.
            if (null == strResult)
            {
                // Uses the first two characters of the enum name. For example, XD7 gives "XD", so
                // the result is "Unknown Site", and XA65 gives "XA", so it is "Unknown Farm".
                switch (StaticTouch.Runtype.ToString().Substring(0,2))
                {
                    case "XD":
                        strResult = "Unknown Site";
                        break;
                    case "XA":
                        strResult = "Unknown Farm";
                        break;
                    default:
                        strResult = "Unknown Site-Farm";
                        break;
                }
                Logger.Info("GetFarmName return null", "ScoutLog");
            }
            // Strips carriage returns, line feeds and spaces from both ends of the table output.
            // For example, "\r\nFarmA  \r\n" becomes "FarmA".
            return strResult.Trim(new char[]{'\r', '\n', ' '});
        }


        /// <summary>
        /// Drops tracked children that have left the tree, then lets each remaining info or machine
        /// child prune its own list.
        /// </summary>
        public void UpdateCollectionList()
        {
            // clear those nodes that not in the treeview (been removed)
            for (int index = farmSubNodeList.Count - 1; index >= 0; index--)
            {
                // The loop walks backwards so that RemoveAt does not shift an unvisited item into
                // the index just checked. A TreeView of null means the node is no longer attached
                // to any tree.
                if (farmSubNodeList[index].TreeView == null)
                    farmSubNodeList.RemoveAt(index);
                else
                {
                    // The test is for the exact type, so a subclass of either type stays in the
                    // list but is not asked to prune its own list.
                    if (farmSubNodeList[index].GetType() == typeof(CXDataFInfo))
                    {
                        CXDataFInfo fi = (CXDataFInfo)farmSubNodeList[index];
                        fi.UpdateCollectionList();
                    }
                    else if (farmSubNodeList[index].GetType() == typeof(CXDataMachine))
                    {
                        CXDataMachine nodeMachine = (CXDataMachine)farmSubNodeList[index];
                        nodeMachine.UpdateCollectionList();
                    }
                }
            }
        }

        /// <summary>
        /// Collect()    call Collect for every child
        /// </summary>
        /// <param name="state">
        ///	state passed to every child
        /// </param>
        public void Collect(Object state)
        {
            // Walks the snapshot taken at construction. Nodes of any type other than exactly
            // CXDataFInfo or CXDataMachine are passed over without being collected.
            foreach (CXDataNode cnode in farmSubNodeList)
            {
                if (cnode.GetType() == typeof(CXDataFInfo))
                {
                    CXDataFInfo fi = (CXDataFInfo)cnode;
                    fi.Collect(state);
                }
                else if (cnode.GetType() == typeof(CXDataMachine))
                {
                    CXDataMachine nodeMachine = (CXDataMachine)cnode;
                    nodeMachine.Collect(state);
                }
            }
        }
        /// <summary>
        /// Record()    call record for every child
        /// </summary>
        /// <param name="state">
        ///	state passed to every child
        /// </param>
        public void Record(Object state)
        {
            // Walks the same snapshot and type test as Collect, so a node that Collect reaches is
            // also recorded.
            foreach (CXDataNode cnode in farmSubNodeList)
            {
                if (cnode.GetType() == typeof(CXDataFInfo))
                {
                    CXDataFInfo fi = (CXDataFInfo)cnode;
                    fi.Record(state);
                }
                else if  (cnode.GetType() == typeof(CXDataMachine))
                {
                    CXDataMachine nodeMachine = (CXDataMachine)cnode;
                    nodeMachine.Record(state);
                }
            }
        }

        /// <summary>
        /// Maps each server's short name to its zone name. Any caught XML, IO, null or
        /// invalid-operation failure leaves the map empty or partly filled, and callers then fall
        /// back to the no-zone resource.
        /// </summary>
        private Dictionary<string, string> GetMachineZoneMap()
        {
            Dictionary<string, string> zoneMap = new Dictionary<string, string>();

            // Reuses the vm.xml name that GetVMs uses. This works because GetVMs has already
            // loaded and deleted its own vm.xml before it calls this method.
            string   sFileInfo  =  System.IO.Path.Combine(StaticTouch.DirTmp, @"vm.xml");
            // The path is wrapped in double quotes so that a temp folder containing spaces stays
            // one argument to export-clixml.
            string   sParam		=	String.Format(CultureInfo.InvariantCulture, @"{0}{1}{2}", "\"", sFileInfo, "\"");
            string script = "Get-XAZone|Get-XAServer|Select ServerName, ZoneNAMe";
            StaticTouch.GlobalMethods.RunScriptAsync(String.Format(CultureInfo.InvariantCulture, @"{0} | {1}", script, "export-clixml " + sParam));

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(sFileInfo);
                if (xmlDoc != null)
                {
                    // The file is deleted right after loading, so the next export to the same name
                    // starts fresh.
                    File.Delete(sFileInfo);
                }
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList xnl = null;
                if (rootElem != null)
                {
                    if (rootElem.ChildNodes != null)
                    {
                        // In the exported XML, each object's selected properties sit under an MS
                        // element. Child 0 and child 1 follow the Select order, ServerName and
                        // then ZoneNAMe.
                        xnl = rootElem.GetElementsByTagName("MS");
                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "xnl.count: " + xnl.Count);
                        foreach (XmlNode xn in xnl)
                        {
                            string sServer = xn.ChildNodes[0].InnerText;
                            string sZone = xn.ChildNodes[1].InnerText;
                            // Keys are compared case-sensitively, so the caller's lookup must use
                            // the server name exactly as the shell reported it.
                            zoneMap.Add(sServer, sZone);
                        }
                    }
                }
            }
            catch (XmlException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (IOException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (NullReferenceException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }

            return zoneMap;
        }


        /// <summary>
        /// Turns a catalog export into a Hashtable that maps an int Uid to a CatalogInfo holding
        /// its SessionSupport text. It returns null when the file cannot be parsed as XML, when the
        /// XPath query fails, or when no MS elements exist.
        /// </summary>
        private Hashtable ParseGetCatalog(string file)
        {
            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(file);
            }
            catch (XmlException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                return null;
            }
            XmlElement rootElem = xmlDoc.DocumentElement;
            // The exported root carries a default namespace, so the XPath queries below need a
            // prefix bound to it to match any element.
            string nsUri = rootElem.NamespaceURI;

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsMgr.AddNamespace("ns", nsUri);
            // Adds the prefix to every step, turning "/Objs/Obj/MS" into "/ns:Objs/ns:Obj/ns:MS".
            string xmlPath = "/Objs/Obj/MS".Replace("/", "/ns:");
            XmlNodeList xnlMS = null;
            try
            {
                xnlMS = rootElem.SelectNodes(xmlPath, nsMgr);
            }
            catch (System.Xml.XPath.XPathException ex)
            {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            if (xnlMS == null || xnlMS.Count == 0)
            {
                return null;
            }
            else
            {
                Hashtable uid2CatSessionSupportTable = new Hashtable();
                foreach (XmlNode xnMS in xnlMS)
                {
                    XmlNode xnNode_I32_Uid = null;
                    XmlNode xnNode_I32_SessionSupport = null;
                    try
                    {
                        xnNode_I32_Uid = xnMS.SelectSingleNode("ns:I32[@N='Uid']", nsMgr);
                        // SessionSupport is stored as a nested object, and its ToString child
                        // holds the text form that GetVMs compares against.
                        xnNode_I32_SessionSupport = xnMS.SelectSingleNode("ns:Obj[@N='SessionSupport']/ns:ToString", nsMgr);
                    }
                    catch (System.Xml.XPath.XPathException ex)
                    {
                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                        continue;
                    }
                    // An entry that lacks either value, or has an empty one, is skipped, so that
                    // catalog falls back to Unsupported in GetVMs.
                    if (xnNode_I32_Uid != null && xnNode_I32_SessionSupport != null && xnNode_I32_Uid.InnerText.Length > 0
                        && xnNode_I32_SessionSupport.InnerText.Length > 0)
                    {
                        int uid = Int32.Parse(xnNode_I32_Uid.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                        string sessionSupport = xnNode_I32_SessionSupport.InnerText;
                        CatalogInfo info = new CatalogInfo(uid, sessionSupport);
                        uid2CatSessionSupportTable.Add(uid, info);
                    }
                }
                return uid2CatSessionSupportTable;
            }
        }

        /// <summary>
        /// Runs strGetVMs through the shell, exports the result to vm.xml, and appends one
        /// ObrotroVirtualMachine per record to vmlist. The fields read depend on both the run type
        /// and vmt.
        /// </summary>
        private void GetVMs(RunType rt, List<ObrotroVirtualMachine> vmlist, string strGetVMs, VirtualMachineType vmt)
        {
                // The XML is read by sibling position, so each branch below expects the properties
                // in the order named in the script string that CreateAllVMList passes in.
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");
            String sFileInfo = System.IO.Path.Combine(StaticTouch.DirTmp, @"vm.xml");
            String sParam = String.Format(CultureInfo.InvariantCulture, @"{0}{1}{2}", "\"", sFileInfo, "\"");
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, sParam);
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, StaticTouch.DirTmp);
            // The folder must exist before export-clixml can write into it.
            if (!Directory.Exists(StaticTouch.DirTmp))
                Directory.CreateDirectory(StaticTouch.DirTmp);
            // A null result counts as a failed run. In that case the file is not loaded, and only
            // the local fallback at the end can add a machine.
            String strResult = StaticTouch.GlobalMethods.RunScriptAsync(String.Format(CultureInfo.InvariantCulture, @"{0} | {1}", strGetVMs, "export-clixml " + sParam));
                
                try
                {
                        if (strResult != null)
                        {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(sFileInfo);
                if (xmlDoc != null)
                {
                    // Deleting vm.xml here frees the name for GetMachineZoneMap, which the
                    // XAServer branch calls later with the same path.
                    File.Delete(sFileInfo);
                }
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList xnl = null;
                if (rootElem != null)
                {
                    if (rootElem.ChildNodes != null)
                    {
                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "RunType: " + rt.ToString());
                        switch (rt)
                        {
                            case RunType.XD4:
                                {
                                    switch (vmt)
                                    {
                                        case VirtualMachineType.Controller:
                                            // Scans every string property and uses its N attribute
                                            // to find Name. NextSibling is then the next selected
                                            // property, Version.
                                            xnl = rootElem.GetElementsByTagName("S");
                                            foreach (XmlNode xn in xnl)
                                            {
                                                if (xn.Attributes["N"].Value == "Name")
                                                {                                                    
                                                    // Reduces an account-style name to the host part.
                                                    // For example, "CORP\HOST1$" loses the trailing $
                                                    // and then keeps the text after the last backslash,
                                                    // giving "HOST1", which is then resolved to a full
                                                    // host name.
                                                    String stripped = xn.InnerText.TrimEnd('$');
                                                    String[] array = stripped.Split('\\');

                                                    String strippedDns = array[array.Length - 1];
                                                    // A name that DNS does not resolve is kept as it
                                                    // is, so the other machines are still listed.
                                                    String hostName = strippedDns;
                                                    try
                                                    {
                                                        hostName = Dns.GetHostEntry(strippedDns).HostName;
                                                    }
                                                    catch (System.Net.Sockets.SocketException ex)
                                                    {
                                                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                                                    }
                                                    ObrotroVirtualMachine vm = new ObrotroVirtualMachine(hostName, Environment.UserName, vmt, xn.NextSibling.InnerText, "None");
                                                    vmlist.Add(vm);
                                                }
                                            }
                                            break;
                                        case VirtualMachineType.Vda:
                                            xnl = rootElem.GetElementsByTagName("S");
                                            foreach (XmlNode xn in xnl)
                                            {
                                                if (xn.Attributes["N"].Value == "Name")
                                                {
                                                    String stripped = xn.InnerText.TrimEnd('$');
                                                    String[] array = stripped.Split('\\');

                                                    String strippedDns = array[array.Length - 1];
                                                    // A name that DNS does not resolve is kept as it
                                                    // is, so the other machines are still listed.
                                                    String hostName = strippedDns;
                                                    try
                                                    {
                                                        hostName = Dns.GetHostEntry(strippedDns).HostName;
                                                    }
                                                    catch (System.Net.Sockets.SocketException ex)
                                                    {
                                                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                                                    }
                                                    // With the order Name, AssignedUserName,
                                                    // AgentVersion, the first sibling is the user and
                                                    // the second is the agent version.
                                                    ObrotroVirtualMachine vm = new ObrotroVirtualMachine(hostName, xn.NextSibling.InnerText, vmt, xn.NextSibling.NextSibling.InnerText, "None");
                                                    vmlist.Add(vm);
                                                }
                                            }
                                            break;
                                    }
                                }
                                break;
                            default:
                                {
                                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "svType: " + vmt.ToString());
                                    switch (vmt)
                                    {
                                        case VirtualMachineType.Controller:
                                            xnl = rootElem.GetElementsByTagName("S");
                                            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "xnl.Count=" + xnl.Count.ToString(CultureInfo.InvariantCulture));
                                            foreach (XmlNode xn in xnl)
                                            {
                                                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, xn.Attributes["N"].Value);
                                                // Matches DNSName; the next sibling is
                                                // ControllerVersion. The controller's user is the
                                                // account running this process.
                                                if (xn.Attributes["N"].Value == "DNSName")
                                                {
                                                    String dnsname = xn.InnerText;
                                                    String version = xn.NextSibling.InnerText;
                                                    ObrotroVirtualMachine vm = new ObrotroVirtualMachine(dnsname, Environment.UserName, vmt, version, "None");
                                                    vmlist.Add(vm);
                                                }
                                            }
                                            break;
                                        case VirtualMachineType.Vda:
                                            xnl = rootElem.GetElementsByTagName("S");
                                            // With the order DNSName, OSVersion,
                                            // LastConnectionUser, AgentVersion, CatalogUid, the
                                            // code steps through NextSibling three times for the
                                            // last three string values.
                                            Logger.Info("XML innertext", rootElem.InnerXml);
                                            string osVer = string.Empty;
                                            foreach (XmlNode xn in xnl)
                                            {
                                                if (xn.Attributes["N"].Value == "DNSName")
                                                {
                                                    String dnsname = xn.InnerText;
                                                    // A row with no DNS name is logged and skipped, and
                                                    // no machine is added for it.
                                                    if (String.IsNullOrEmpty(dnsname))
                                                    {
                                                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Warning - dnsName = null");
                                                    }
                                                    else
                                                    {
                                                        XmlNode xs3 = xn.NextSibling;
                                                        osVer = xs3.InnerText;
                                                        if (!String.IsNullOrEmpty(osVer))
                                                        {
                                                            // Keeps only the last space-separated word. For
                                                            // example, "Windows 10 Pro" becomes "Pro". A value
                                                            // with no space, or whose only space is its first
                                                            // character, is kept whole.
                                                            int index = osVer.LastIndexOf(' ');
                                                            if (index > 0)
                                                            {
                                                                osVer = osVer.Substring(index+1);
                                                            }
                                                        }
                                                        XmlNode xs4 = xs3.NextSibling;
                                                        String userName = xs4.InnerText;
                                                        XmlNode xs5 = xs4.NextSibling;
                                                        String version = xs5.InnerText;
                                                        switch (StaticTouch.Runtype)
                                                        {
                                                            case RunType.XD7:
                                                            case RunType.XDC:
                                                                // For these run types, each desktop starts as
                                                                // Unsupported and is reclassified from its catalog.
                                                                // SingleSession gives Vda, MultiSession gives
                                                                // ServerVda, and any other or missing catalog leaves
                                                                // it Unsupported. Other run types keep the Vda type
                                                                // passed in.
                                                                vmt = VirtualMachineType.Unsupported;
                                                                // The catalog table is fetched once and cached in
                                                                // uid2CatSessionSupport. If the fetch or the parse
                                                                // fails, the field stays null and the fetch is tried
                                                                // again for the next desktop row.
                                                                if (this.uid2CatSessionSupport == null)
                                                                {
                                                                    string script = "Get-BrokerCatalog |select-object Uid, SessionSupport";
                                                                    DateTime dt = DateTime.Now;
                                                                    // Builds a time-stamped name: a four-digit year
                                                                    // followed by two-digit month, day, hour, minute and
                                                                    // second, wrapped as catalog_<stamp>.xml.
                                                                    string xmlFileName = String.Format(CultureInfo.InvariantCulture,
                                                                        @"{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                                                                    xmlFileName = @"catalog_" + xmlFileName + ".xml";
                                                                    string filePathCatalog = System.IO.Path.Combine(StaticTouch.DirTmp, xmlFileName); ;
                                                                    string outputFileParam = String.Format(CultureInfo.InvariantCulture, @"{0}{1}{2}", "\"", filePathCatalog, "\"");
                                                                    string xmlResult = StaticTouch.GlobalMethods.RunScriptAsync(string.Format(CultureInfo.InvariantCulture,
                                                                         @"{0} | {1}", script, "export-clixml " + outputFileParam));
                                                                    if (xmlResult != null)
                                                                    {
                                                                        const int MAX_TIME_OUT = 4;
                                                                        int iTimeOut = 0;
                                                                        // Polls once a second, at most four times, for the
                                                                        // export file to appear. The file is parsed only
                                                                        // while iTimeOut is still below 4, so after four
                                                                        // waits it is left unread.
                                                                        while ( !File.Exists(filePathCatalog) && iTimeOut < MAX_TIME_OUT)
                                                                        {
                                                                            System.Threading.Thread.Sleep(1000);
                                                                            ++iTimeOut;
                                                                        }
                                                                        if (iTimeOut < MAX_TIME_OUT)
                                                                        {
                                                                            uid2CatSessionSupport = ParseGetCatalog(filePathCatalog);
                                                                            File.Delete(filePathCatalog);
                                                                        }
                                                                    }

                                                                }

                                                                if (uid2CatSessionSupport != null && uid2CatSessionSupport.Count > 0)
                                                                {
                                                                    // The namespace is taken from the current export so
                                                                    // that CatalogUid can be found inside the same MS
                                                                    // element as the row's other properties.
                                                                    XmlNamespaceManager nsMgr = new XmlNamespaceManager(xs5.OwnerDocument.NameTable);
                                                                    nsMgr.AddNamespace("ns", xs5.OwnerDocument.DocumentElement.NamespaceURI);
                                                                    XmlNode xns_I32_CatalogUid = xs5.ParentNode.SelectSingleNode("ns:I32[@N='CatalogUid']", nsMgr);
                                                                    if (xns_I32_CatalogUid != null && xns_I32_CatalogUid.InnerText.Length > 0)
                                                                    {
                                                                        int catalogUid = Int32.Parse(xns_I32_CatalogUid.InnerText, System.Globalization.CultureInfo.InvariantCulture);
                                                                        // A Hashtable indexer returns null for a missing
                                                                        // key, so an unknown catalog gives a null info and
                                                                        // the type stays Unsupported.
                                                                        CatalogInfo info =  uid2CatSessionSupport[catalogUid] as CatalogInfo;
                                                                        if (info != null)
                                                                        {
                                                                            if (String.Compare(info.SessionSupport, "SingleSession", StringComparison.OrdinalIgnoreCase) == 0)
                                                                            {
                                                                                vmt = VirtualMachineType.Vda;
                                                                            }
                                                                            else if (String.Compare(info.SessionSupport, "MultiSession", StringComparison.OrdinalIgnoreCase) == 0)
                                                                            {
                                                                                vmt = VirtualMachineType.ServerVda;
                                                                            }
                                                                        }
                                                                    }
                                                                }

                                                                break;
                                                        }//switch (StaticTouch.Runtype)
                                                        ObrotroVirtualMachine vm = new ObrotroVirtualMachine(dnsname, userName, vmt, version, Scout.Properties.Resources.VirtualMachine_Zone_None);
                                                        vm.OSVer = osVer;
                                                        vmlist.Add(vm);
                                                    }

                                                }
                                            }
                                            break;
                                        case VirtualMachineType.XAServer:
                                            // The zone map is fetched once per call, before the
                                            // rows are read, and then shared by every server row.
                                            Dictionary<string, string> zoneMap = GetMachineZoneMap();
                                            xnl = rootElem.GetElementsByTagName("S");
                                            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "xnl.count: " + xnl.Count);
                                            foreach (XmlNode xn in xnl)
                                            {
                                                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, xn.Attributes["N"].Value);
                                                if (xn.Attributes["N"].Value == "ServerName")
                                                {
                                                    String dnsname = xn.InnerText;
                                                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "GetVMs: XAServer dnsName " + dnsname);
                                                    // Appends the domain to the bare server name. For
                                                    // example, "SRV1" with domain "corp.example" becomes
                                                    // "SRV1.corp.example", and splitting on '.' below
                                                    // gives "SRV1" back for the zone lookup.
                                                    dnsname = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", dnsname, StaticTouch.GlobalMethods.DomainName);
                                                        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "GetVMs: XAServer dnsName " + dnsname);
                                                    String version = xn.NextSibling.InnerText;
                                                    String shortname = dnsname.Split('.')[0];
                                                    string zone = Scout.Properties.Resources.XAZone_None;
                                                    // A server missing from the map, including one that
                                                    // differs only in letter case, gets the XAZone_None
                                                    // resource.
                                                    if (zoneMap.ContainsKey(shortname))
                                                    {
                                                        zone = zoneMap[shortname];
                                                    }
                                                    ObrotroVirtualMachine vm = new ObrotroVirtualMachine(dnsname, Environment.UserName, vmt, version, zone);
                                                    vmlist.Add(vm);
                                                }
                                            }
                                            break;
                                    }//switch (vmt)
                                }
                                break;
                        }// switch (rt)
                    }
                }
                        }

            }
            catch (NullReferenceException ex)
            {
                // A missing N attribute or a missing sibling stops the parse here. Machines
                // already added to vmlist stay in it.
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
            }
            // The local machine is added only when the script failed and nothing has been listed
            // yet. For example, a failed desktop query after a successful controller query adds
            // nothing.
            if (strResult == null && vmlist.Count == 0)
            {
                vmlist.Add(new ObrotroVirtualMachine(StaticTouch.GlobalMethods.LocalFqdn, Environment.UserName, vmt));
            }
        }

        /// <summary>
        /// create farm info node
        /// </summary>
        /// <param name="xn"></param>
        /// <returns></returns>
        private void CreateFarmInfo(XmlNode xn, bool supportMultipleType)
        {
            // Both the farm and site sections are searched, so one configuration can hold either
            // or both.
            string[] nameArr = { "p[@Name='Farm Info']" , "p[@Name='Site Info']" };

            foreach (string str in nameArr)
            {
                XmlNodeList nodeList = xn.SelectNodes(str);
                foreach (XmlNode node in nodeList)
                {
                    XmlAttribute xa = node.Attributes["RunType"];
                    if (xa != null)
                    {
                        // The match is a substring test. For example, a RunType attribute of
                        // "XD5,XD7" matches both XD5 and XD7, and a section without the attribute
                        // is never added.
                        if (xa.Value.Contains( StaticTouch.Runtype.ToString()))
                        {
                            CXDataFInfo cfi = new CXDataFInfo(node.CreateNavigator(), this, null, this.BKWorker);
                            Nodes.Add(cfi);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a node for a machine known only by name, using the shared Machine template.
        /// Unlike the other overload, it never sets LocalCdm.
        /// </summary>
        private CXDataMachine CreateMachineNode(XmlNode xn, string svr, VirtualMachineType vmt)
        {
            XmlNode node = xn.SelectSingleNode("p[@Name='Machine']");
            CXDataMachine cm = new CXDataMachine(node.CreateNavigator(), svr, this, this.BKWorker);
            cm.VM.VMType = vmt;
            return cm;
        }

        private CXDataMachine CreateMachineNode(XmlNode xn, ObrotroVirtualMachine vm)
        {
            XmlNode node = xn.SelectSingleNode("p[@Name='Machine']");
            CXDataMachine cm = new CXDataMachine(node.CreateNavigator(), vm, this, this.BKWorker);
            // The match against LocalFqdn ignores case. When several machines match, the last one
            // built becomes LocalCdm.
            if (String.Compare(cm.Text, StaticTouch.GlobalMethods.LocalFqdn, StringComparison.OrdinalIgnoreCase) == 0)
			{
				this.LocalCdm = cm;
			}
            cm.VM = vm;
            return cm;
        }

        /// <summary>
        /// Chooses the queries by run type. XA60 and XA65 list servers only. XD4, XD5 and XD7 list
        /// controllers and then desktops. XDC lists desktops only. Any other run type runs nothing
        /// and ends with the single Local node.
        /// </summary>
        private void CreateAllVMList(XmlNode node)
        {
            List<ObrotroVirtualMachine> cxvmList = new List<ObrotroVirtualMachine>();
            String strGetVMs = null;
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");

                try
                {
                    switch (StaticTouch.Runtype)
                    {
                        case RunType.XA60:
                        case RunType.XA65:
                            strGetVMs = "get-xaserver |select-object ServerName, ObrotroVersion";
                            GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.XAServer);
                            break;
                        case RunType.XD5:
                        case RunType.XD7:
							strGetVMs = "get-brokercontroller |select-object DNSName, ControllerVersion";
                            GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.Controller);
                            // GetVMs already adds the local machine as a Controller when the
                            // controller script fails. This break is therefore reached only when
                            // the script ran but no controller rows were parsed.
                            if (cxvmList == null || cxvmList.Count == 0)
                            {
					            break;
                            }
                            // MaxVda from the global configuration caps how many desktop records
                            // the query returns.
                            strGetVMs = String.Format(CultureInfo.InvariantCulture, 
                                "Get-BrokerDesktop -MaxRecordCount {0}| select-object DNSName, OSVersion, LastConnectionUser, AgentVersion, CatalogUid",
                                StaticTouch.GlobalMethods.GConfig.MaxVda);
					        GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.Vda);
                            foreach (var cxvm in cxvmList)
                            {
                                Logger.Info("****************** vm = ", cxvm.VMMachineName);
                            }
                        break;
                        case RunType.XD4:
                            strGetVMs = "get-xdcontroller |select-object Name,Version";
                            GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.Controller);
                            if (cxvmList == null || cxvmList.Count == 0)
                            {
                                break;
                            }
                            strGetVMs = "Get-XdVirtualDesktop |select-object Name, AssignedUserName, AgentVersion";
                            GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.Vda);
                            break;
                            case RunType.XDC:
                                strGetVMs = String.Format(CultureInfo.InvariantCulture,
                                    "Get-BrokerDesktop -MaxRecordCount {0}| select-object DNSName, OSVersion, LastConnectionUser, AgentVersion, CatalogUid",
                                    StaticTouch.GlobalMethods.GConfig.MaxVda);
                                GetVMs(StaticTouch.Runtype, cxvmList, strGetVMs, VirtualMachineType.Vda);
                                foreach (var cxvm in cxvmList)
                                {
                                    Logger.Info("****************** vm = ", cxvm.VMMachineName);
                                }
                            break;
                    }
                }
                catch (NullReferenceException ex)
                {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                }
            if (cxvmList != null)
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, " cxvmList count is " + cxvmList.Count.ToString(CultureInfo.InvariantCulture));
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, " vmNodeListAll count is " + nodeListAll.Count.ToString(CultureInfo.InvariantCulture));
            // An empty list, whether from an unmatched run type or from parsing that yielded no
            // rows, still leaves exactly one Local node for this machine.
            if (cxvmList == null || cxvmList.Count == 0)
            {
                nodeListAll.Add(CreateMachineNode(node, StaticTouch.GlobalMethods.LocalFqdn, VirtualMachineType.Local));
            }
            else
            {
                foreach (ObrotroVirtualMachine cxvm in cxvmList)
                {
                    nodeListAll.Add(CreateMachineNode(node, cxvm));
                }
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, " vmNodeListAll count is " + nodeListAll.Count.ToString(CultureInfo.InvariantCulture));
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
            }
        }

        /// <summary>
        /// Decides which machine nodes join the tree. A null selection adds only the first node in
        /// nodeListAll whose text matches LocalFqdn, or nothing if none match. A List&lt;string&gt;
        /// builds a fresh node for each name, separate from nodeListAll. A
        /// List&lt;CXDataMachine&gt; is added as it is. Any other type adds nothing.
        /// </summary>
        private void AddSelectedMachines(XmlNode xn, CXDataFarm fm, Object selectedSvrs)
	    {
            Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Enter");
		    XmlNode node = xn.SelectSingleNode("p[@Name='Machine']");
		    if (selectedSvrs == null)
		    {
                Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "selectedSvrs = null");
			    foreach (CXDataMachine cdm in nodeListAll)
			    {
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "cdm.Text =" +cdm.Text);
                    Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "StaticTouch.GlobalMethods.LocalFqdn =" + StaticTouch.GlobalMethods.LocalFqdn);
                    // The third argument, true, makes the comparison ignore case, with rules that
                    // do not depend on the user's culture.
                    if (String.Compare(cdm.Text, StaticTouch.GlobalMethods.LocalFqdn, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
				    {
					    Nodes.Add(cdm);
                        break;
				    }
			    }
		    }
		    else
		    {
                if (selectedSvrs.GetType() == typeof(List<string>))
                {
                    List<string> selectedServers = (List<string>)selectedSvrs;
			        foreach (string svr in selectedServers)
			        {
				        CXDataMachine cm = new CXDataMachine(node.CreateNavigator(), svr, fm, this.BKWorker);
				        Nodes.Add(cm);
			        }
                }
                else if (selectedSvrs.GetType() == typeof(List<CXDataMachine>))
                {
                    List<CXDataMachine> selectedMachines = (List<CXDataMachine>)selectedSvrs;
                    this.Nodes.AddRange( selectedMachines.ToArray());
                }
            }
        Logger.Info(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exit");
	    }

        /// <summary>
        /// Copies only the direct children present at this moment. Nodes added to the tree later
        /// are not seen by Collect or Record, because UpdateCollectionList only removes entries.
        /// </summary>
        private void FillCollectionList()
        {
            // add all subnodes in farminfo to collection list.
            foreach (TreeNode tn in this.Nodes)
                farmSubNodeList.Add((CXDataNode)tn);
        }

 
        /// <summary>
        /// Filled once by FillCollectionList and then only shrunk by UpdateCollectionList.
        /// </summary>
        private List<CXDataNode> farmSubNodeList = new List<CXDataNode>();  //all nodes without children and grandchildren.
        /// <summary>
        /// Caches catalog Uid to CatalogInfo for GetVMs. It stays null until a catalog export has
        /// been parsed successfully.
        /// </summary>
        private Hashtable uid2CatSessionSupport = null;

    }


    /// <summary>
    /// extention of TreeNode, represents a farm info node in CXA treeview
    /// </summary>
    public class CXDataFInfo : CXDataNode
    {
        /// <summary>
        /// extention of TreeNode, represents a farm info node in CXA treeview
        /// </summary>
        /// <param name="xn"> XML Node </param>
        public CXDataFInfo(XPathNavigator  xn, CXDataFarm fm, CXDataMachine sv, BackgroundWorker bkworker)
	    {
            // A missing Name, Text or DisplayText attribute throws NullReferenceException. When
            // this node is built from CreateFarmInfo, the CXDataFarm constructor catches it.
            Name = (xn.UnderlyingObject as XmlNode).Attributes["Name"].Value;
            Text = (xn.UnderlyingObject as XmlNode).Attributes["Text"].Value;
            DisplayText  = (xn.UnderlyingObject as XmlNode).Attributes["DisplayText"].Value;
            this.BKWorker = bkworker;
            // FillCollectionList below copies whatever Nodes holds once this call returns, so the
            // sub-items have to be added first.
            AddSubitems(this, fm, sv, xn);

            // fill collection list
            FillCollectionList(); 
	    }

        /// <summary>
        /// clear the nodes that not in treeview 
        /// </summary>
        public void UpdateCollectionList()
        {
            // clear those nodes that not in the treeview (been removed)
            for (int index = farmInfoNodeList.Count - 1; index >= 0; index--)
            {
                // The loop walks backwards so that RemoveAt does not skip the item that moves into
                // the freed index. Unlike the farm version, it does not recurse into the children.
                if (farmInfoNodeList[index].TreeView == null)
                    farmInfoNodeList.RemoveAt(index);
            }
        }


        /// <summary>
        /// Collect()	Call collect for every child
        /// </summary>
        /// <param name="state">
        ///	not passed on to the children
        /// </param>
        public void Collect(Object state)
        {
            // Walks the snapshot taken in the constructor, so children removed from the tree are
            // still collected until UpdateCollectionList prunes them.
            foreach (CXDataNode cnode in farmInfoNodeList)
            {
                cnode.Collect(null);
            }
        }

        /// <summary>
        /// Record()	Call record for every stoppable child
        /// </summary>
        /// <param name="state">
        ///	state passed to every child
        /// </param>
        public void Record(Object state)
        {
            foreach (CXDataNode cnode in stoppableList)
            {
                cnode.Record(state);
            }
        }
        /// <summary>
        /// add treeview nodes to collection
        /// </summary>
        private void FillCollectionList()
        {
            // add all subnodes in farminfo to collection list.
            foreach (TreeNode tn in this.Nodes)
                farmInfoNodeList.Add((CXDataNode)tn);
        }

        /// <summary>
        /// A snapshot of the direct children taken at construction, kept in tree order.
        /// </summary>
        private List<CXDataNode> farmInfoNodeList = new List<CXDataNode>();	// all nodes without children and grandchildren.
        private List<CXDataNode> stoppableList	= new List<CXDataNode>();		// nodes that can be stopped

    }
}
