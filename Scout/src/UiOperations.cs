using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using TaasWebServiceClient;

namespace Scout
{
    /// <summary>
    /// The steps of the main window that need no window: its collection summaries, its sign-in,
    /// legal terms and upload, and the machine of the collection tree. ScoutMainWindow calls them;
    /// they hold no WPF type, so that they also run where WPF is missing.
    /// </summary>
    public static class UiOperations
    {
        /// <summary>
        /// The DataCollectSummary of every item of the tree that was collected, depth first.
        /// </summary>
        /// <param name="root">The root of the tree</param>
        /// <returns>The summaries</returns>
        public static List<DataCollectSummary> GetCollectSummaries(CXDataNode root)
        {
            List<DataCollectSummary> summaries = new List<DataCollectSummary>();
            foreach (CXDataNode node in GetNodes(root))
            {
                if (node.Summary != null)
                {
                    summaries.Add(node.Summary);
                }
            }
            return summaries;
        }

        /// <summary>
        /// The machine node of the collection tree (the one that Record traces) with the name of a
        /// machine of the farm's VMNodeListAll, which the machine list shows; the listed machine
        /// itself when the tree has none of that name.
        /// </summary>
        /// <param name="farm">The farm of the tree</param>
        /// <param name="listed">A machine of farm.VMNodeListAll</param>
        /// <returns>The machine</returns>
        public static CXDataMachine GetTreeMachine(CXDataFarm farm, CXDataMachine listed)
        {
            foreach (TreeNode node in farm.Nodes)
            {
                CXDataMachine cdm = node as CXDataMachine;
                if (cdm != null && string.Equals(cdm.Text, listed.Text, System.StringComparison.OrdinalIgnoreCase))
                {
                    return cdm;
                }
            }
            return listed;
        }

        /// <summary>
        /// Signs in at the upload service of the settings with the user and password of the sign-in
        /// dialog, through the proxy of the settings.
        /// </summary>
        /// <param name="taas">What the sign-in dialog took</param>
        /// <returns>The signed-in user; UploadException when the service refuses</returns>
        public static TaasUserInfo SignIn(CXTaas taas)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, taas.GetUser());
            return new TaasUserInfo(StaticTouch.GlobalMethods.GConfig.TaasSiteUrl.ToString(), taas.GetUser(), taas.GetPasscode(),
                ConsoleModeOperations.GetProxyStrategy());
        }

        /// <summary>
        /// The upload terms as HTML (a head and a body), as UploadLegalPage shows them.
        /// </summary>
        /// <param name="user">The signed-in user</param>
        /// <returns>The terms</returns>
        public static string GetLegalHtml(TaasUserInfo user)
        {
            string msg;
            user.GetLegalTerm("html", out msg);
            return msg;
        }

        /// <summary>
        /// The last report package that SaveReport saved (StaticTouch.CollectedPackage).
        /// </summary>
        /// <returns>Its path; null when none was saved</returns>
        public static string GetLastPackage()
        {
            if (StaticTouch.CollectedPackage.Count == 0)
            {
                return null;
            }
            return StaticTouch.CollectedPackage[StaticTouch.CollectedPackage.Count - 1].FilePath;
        }

        /// <summary>
        /// Starts the upload of a report package for the signed-in user, with the service number
        /// and description of the sign-in dialog, through the proxy of the settings.
        /// </summary>
        /// <param name="user">The signed-in user</param>
        /// <param name="taas">What the sign-in dialog took</param>
        /// <param name="file">The package</param>
        /// <returns>The running upload</returns>
        public static TaasUploadClient StartUpload(TaasUserInfo user, CXTaas taas, string file)
        {
            Logger.Info(MethodBase.GetCurrentMethod().Name, file);
            TaasUploadClient client = new TaasUploadClient(StaticTouch.GlobalMethods.GConfig.TaasSiteUrl.ToString(), user.GetAuthCookies(),
                taas.GetServiceNumber(), file, StaticTouch.ExeName, taas.GetDescription());
            client.SetProxyStrategy(ConsoleModeOperations.GetProxyStrategy());
            client.Go();
            return client;
        }

        /// <summary>
        /// Every CXDataNode of the tree under node, node first, depth first.
        /// </summary>
        internal static List<CXDataNode> GetNodes(CXDataNode node)
        {
            List<CXDataNode> nodes = new List<CXDataNode>();
            AddNodes(node, nodes);
            return nodes;
        }

        private static void AddNodes(CXDataNode node, List<CXDataNode> nodes)
        {
            nodes.Add(node);
            foreach (TreeNode child in node.Nodes)
            {
                AddNodes((CXDataNode)child, nodes);
            }
        }
    }
}
