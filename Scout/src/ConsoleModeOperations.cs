using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using TaasWebServiceClient;

namespace Scout
{
    /// <summary>
    /// The steps of a collection and upload without the window: discovery, collection, the report
    /// package and its upload.
    /// </summary>
    public static class ConsoleModeOperations
    {
        /// <summary>
        /// Name of the file in StaticTouch.DirSettings that keeps the upload key of /key=create
        /// </summary>
        public const string UploadKeyFileName = "UploadKey.txt";

        /// <summary>
        /// The tree that holds the collection's nodes
        /// </summary>
        public static CXDataTree Tv { get; private set; }

        /// <summary>
        /// Runs the job that the CLI arguments name: a key operation, a collection (/test=collect),
        /// an upload (/test=upload), or else a collection with its upload.
        /// </summary>
        /// <param name="ssi">The service interface</param>
        /// <returns>true when the job succeeded</returns>
        public static bool RunCli(ScoutServiceInterface ssi)
        {
            if (ConsoleParameters.KeyOperation != null)
            {
                return RunKeyOperation(ConsoleParameters.KeyOperation, ConsoleParameters.UserName);
            }
            string result;
            switch (ConsoleParameters.TestOperation)
            {
                case ConsoleParameters.STRTESTCOLLECT:
                    result = CollectReport(ConsoleLoadDataNodes(), null);
                    break;
                case ConsoleParameters.STRTESTUPLOAD:
                    result = Upload(ConsoleParameters.UploadFileName);
                    break;
                default:
                    ssi.ConsoleCollect();
                    return true;
            }
            Console.WriteLine(result ?? "Failed: see " + Path.Combine(StaticTouch.DirLog, "Scout.log"));
            return result != null;
        }

        /// <summary>
        /// /key=create or /key=get for a user of the upload service.
        /// </summary>
        /// <param name="operation">CREATE or GET</param>
        /// <param name="user">The user</param>
        /// <returns>true when it succeeded</returns>
        public static bool RunKeyOperation(string operation, string user)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, operation + " " + user);
            Console.Write("Password of " + user + ": ");
            string password = Console.ReadLine();
            TaasUserInfo taasUser;
            string msg;
            try
            {
                taasUser = new TaasUserInfo(StaticTouch.GlobalMethods.GConfig.TaasSiteUrl.ToString(), user, password, GetProxyStrategy());
                if (operation == ConsoleParameters.STRKEYGET)
                {
                    taasUser.GetKey(out msg);
                    foreach (Dictionary<string, object> entry in (System.Collections.ArrayList)ReadJson(msg)["keys"])
                    {
                        Console.WriteLine(entry["name"] + " " + entry["key"]);
                    }
                    return true;
                }
            }
            catch (UploadException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
                Console.WriteLine("Refused: " + e.Message);
                return false;
            }

            int version;
            if (!IsLegalAgreed(taasUser, out version))
            {
                taasUser.GetLegalTerm("text", out msg);
                Console.WriteLine(msg);
                Console.Write("Do you agree to these terms? (yes/no): ");
                bool agreed = string.Equals((Console.ReadLine() ?? string.Empty).Trim(), "yes", StringComparison.OrdinalIgnoreCase);
                taasUser.SetLegalAgreed(agreed, version, "json", out msg);
                if (!agreed)
                {
                    Console.WriteLine("The terms were not agreed: no key was created.");
                    return false;
                }
            }

            if (taasUser.CreateKey(Environment.MachineName, out msg) != 200)
            {
                Console.WriteLine("Refused: " + msg);
                return false;
            }
            string key = (string)ReadJson(msg)["key"];
            File.WriteAllText(Path.Combine(StaticTouch.DirSettings, UploadKeyFileName), key);
            Console.WriteLine(key);
            return true;
        }

        private static Dictionary<string, object> ReadJson(string json)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        /// <summary>
        /// Whether the user agreed to the current upload terms, from the answer
        /// { "result": "Ok", "version": 1, "agreed": "yes"|"no" }.
        /// </summary>
        /// <param name="user">The signed-in user</param>
        /// <param name="version">The version of the current terms</param>
        /// <returns>true when agreed</returns>
        public static bool IsLegalAgreed(TaasUserInfo user, out int version)
        {
            string msg;
            user.GetLegalAgreed("json", out msg);
            Dictionary<string, object> agreement = ReadJson(msg);
            version = (int)agreement["version"];
            Logger.Info(MethodBase.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "version {0} agreed {1}", version, agreement["agreed"]));
            return (string)agreement["agreed"] == "yes";
        }

        /// <summary>
        /// Collects the tree into a report package (/test=collect and the window's Collect) while each
        /// item reports the DataPath of its DataCollectSummary to the worker as it starts.
        /// </summary>
        /// <param name="root">The root of the tree of ConsoleModeOperations.ConsoleLoadDataNodes</param>
        /// <param name="worker">The busy worker that the progress goes to; null for none</param>
        /// <returns>Path of the saved report package</returns>
        public static string CollectReport(CXDataXenDesktop root, BackgroundWorker worker)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            foreach (CXDataNode node in UiOperations.GetNodes(root))
            {
                node.BKWorker = worker;
            }
            UpdateCollectionList(root.GetFarm(), CXDataNode.CollectionList);
            CollectData(root);
            StaticTouch.GlobalMethods.CreateManifestFile(Tv);
            string zipFile = SaveReport(root, true);
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit " + zipFile);
            return zipFile;
        }

        /// <summary>
        /// Discovers the site with the collection config Settings/DataConfig.Xml and builds the tree
        /// of every machine found in Tv.
        /// </summary>
        /// <returns>The root of the tree</returns>
        public static CXDataXenDesktop ConsoleLoadDataNodes()
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            string config = Path.Combine(StaticTouch.DirSettings, "DataConfig.Xml");
            CXDataXenDesktop discovery = new CXDataXenDesktop(config, null, null);
            List<CXDataMachine> machines = new List<CXDataMachine>(discovery.GetFarm().VMNodeListAll);
            discovery.GetFarm().Nodes.Clear();

            Tv = new CXDataTree();
            CXDataXenDesktop root = new CXDataXenDesktop(config, null, machines);
            Tv.Nodes.Add(root);
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
            return root;
        }

        /// <summary>
        /// Keeps in the tree only the items that the list names (all of them when it is empty), then
        /// lets the farm drop the others from its lists.
        /// </summary>
        /// <param name="farm">The farm</param>
        /// <param name="collectionList">Names of the items to collect</param>
        public static void UpdateCollectionList(CXDataFarm farm, List<string> collectionList)
        {
            if (collectionList.Count > 0)
            {
                List<TreeNode> nodes = new List<TreeNode>();
                foreach (TreeNode node in farm.Nodes)
                {
                    nodes.Add(node);
                }
                for (int i = 0; i < nodes.Count; i++)
                {
                    foreach (TreeNode child in nodes[i].Nodes)
                    {
                        nodes.Add(child);
                    }
                    if (nodes[i].GetType() == typeof(CXDataNode) && nodes[i].Nodes.Count == 0 && !collectionList.Contains(nodes[i].Name))
                    {
                        nodes[i].Remove();
                    }
                }
            }
            farm.UpdateCollectionList();
        }

        /// <summary>
        /// Collects every item of the tree into the report package.
        /// </summary>
        /// <param name="root">The root of the tree</param>
        public static void CollectData(CXDataXenDesktop root)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            root.GetFarm().Collect(ScoutStateType.ScoutStateCollect);
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
        }

        /// <summary>
        /// Writes Packinglist.csv, adds Scout.log when asked and zips the package into the report
        /// folder.
        /// </summary>
        /// <param name="root">The root of the tree</param>
        /// <param name="addLog">Add Scout.log to the package</param>
        /// <returns>Path of the zip</returns>
        public static string SaveReport(CXDataXenDesktop root, bool addLog)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter");
            string package = StaticTouch.DirTmp;
            if (addLog)
            {
                string log = Path.Combine(StaticTouch.DirLog, "Scout.log");
                using (FileStream source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream target = new FileStream(Path.Combine(package, "Scout.log"), FileMode.Create))
                {
                    source.CopyTo(target);
                }
            }

            string packingList = Path.Combine(package, "Packinglist.csv");
            using (StreamWriter sw = new StreamWriter(packingList, false, Encoding.UTF8))
            {
                sw.WriteLine("File,Size");
                foreach (string file in Directory.GetFiles(package, "*", SearchOption.AllDirectories))
                {
                    if (file != packingList)
                    {
                        sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1}",
                            StaticTouch.GlobalMethods.ConvertToCsv(file.Substring(package.Length + 1)), new FileInfo(file).Length));
                    }
                }
            }

            if (!Directory.Exists(StaticTouch.GlobalMethods.GConfig.StrSavePath))
            {
                Directory.CreateDirectory(StaticTouch.GlobalMethods.GConfig.StrSavePath);
            }
            string zipFile = Path.Combine(StaticTouch.GlobalMethods.GConfig.StrSavePath,
                string.Format(CultureInfo.InvariantCulture, StaticTouch.StrSaveFileFormat, DateTime.Now, Environment.MachineName) + ".zip");
            using (ZipFile zip = new ZipFile())
            {
                zip.AddDirectory(package);
                zip.Save(zipFile);
            }
            StaticTouch.CollectedPackage.Add(new CollectedDataPackage(zipFile));
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit " + zipFile);
            return zipFile;
        }

        /// <summary>
        /// Uploads a file to the upload service with the upload key of /key=create, and waits for
        /// the end.
        /// </summary>
        /// <param name="file">The file</param>
        /// <returns>The name the file went up under; null when it failed</returns>
        public static string Upload(string file)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Enter " + file);
            string keyFile = Path.Combine(StaticTouch.DirSettings, UploadKeyFileName);
            if (!File.Exists(keyFile))
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "No upload key is saved: run /mode=cli /key=create /user=<name> first");
                return null;
            }
            if (file == null || !File.Exists(file))
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "The file does not exist: " + file);
                return null;
            }
            string key = File.ReadAllText(keyFile).Trim();
            using (TaasUploadClient client = new TaasUploadClient(StaticTouch.GlobalMethods.GConfig.TaasSiteUrl.ToString(), key, null,
                string.Empty, file, StaticTouch.ExeName, StaticTouch.FarmName ?? string.Empty))
            {
                client.SetProxyStrategy(GetProxyStrategy());
                client.Go();
                string status = null;
                while (!client.IsError() && client.GetStatus() != "Uploaded")
                {
                    Thread.Sleep(500);
                    if (status != client.GetStatus())
                    {
                        status = client.GetStatus();
                        Logger.Info(MethodBase.GetCurrentMethod().Name, string.Format(CultureInfo.InvariantCulture, "{0} {1:F0}% {2}",
                            status, client.GetProgress(), client.GetSpeed()));
                    }
                }
                if (client.IsError())
                {
                    Logger.Info(MethodBase.GetCurrentMethod().Name, "Upload failed: " + client.GetErrorMessage());
                    return null;
                }
            }
            Logger.Info(MethodBase.GetCurrentMethod().Name, "Exit");
            return Path.GetFileName(file);
        }

        /// <summary>
        /// The proxy that the settings give.
        /// </summary>
        /// <returns>The proxy strategy of the upload client</returns>
        public static ProxyStrategy GetProxyStrategy()
        {
            switch (StaticTouch.GlobalMethods.GConfig.ProxyType)
            {
                case ProxyType.IeSetting:
                    return new ProxyStrategy(ProxyMode.System, null, null);
                case ProxyType.UserSetting:
                    return new ProxyStrategy(ProxyMode.User, StaticTouch.GlobalMethods.GConfig.ProxyServer, null);
                default:
                    return new ProxyStrategy(ProxyMode.Direct, null, null);
            }
        }
    }
}
