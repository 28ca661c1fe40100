using System;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;


namespace Scout
{
    /// <summary>
    /// CXDataXenDesktop
    /// </summary>
    public class CXDataXenDesktop : CXDataNode
    {
        private XmlDocument xmlDoc = new XmlDocument();

        /// <summary>
        /// CXDataXenDesktop
        /// </summary>
        /// <param name="xmlConfig"></param>
        /// <param name="uiBackgroundWorker"></param>
        /// <param name="selectedServers"></param>
        public CXDataXenDesktop(string xmlConfig, System.ComponentModel.BackgroundWorker uiBackgroundWorker, object selectedServers)
        {
            // Progress is reported only while the worker is running, since ReportProgress on a
            // worker that is not busy is not meant for use.
            if (uiBackgroundWorker != null)
            {
                if (uiBackgroundWorker.IsBusy)
                {
                    uiBackgroundWorker.ReportProgress(0, "Snapin");
                }
            }
            try
            {
                if (uiBackgroundWorker != null)
                {
                    if (uiBackgroundWorker.IsBusy)
                    {
                        uiBackgroundWorker.ReportProgress(0, "Config file");
                    }
                }
                xmlDoc.Load(xmlConfig);
                // A missing Farm node makes SelectSingleNode return null, and the resulting
                // NullReferenceException is caught below.
                XmlConfig = xmlDoc.SelectSingleNode("root/p/p[@Name='Farm']").CreateNavigator();
                CXDataFarm fm = new CXDataFarm(XmlConfig, uiBackgroundWorker, selectedServers);
                this.Nodes.Add(fm);
            }
            catch (NullReferenceException ex)
            {
                // A parse failure or a missing Farm node is logged and passed on to the caller, as
                // a missing file is, since a node without its farm serves no job.
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + ex.Message);
                throw;
            }
            catch (XmlException xe)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + xe.Message);
                throw;
            }

        }

        /// <summary>
        /// GetFarm
        /// </summary>
        /// <returns></returns>
        public CXDataFarm GetFarm()
        {
            // Returns null if the first child is not a CXDataFarm.
            return (Nodes[0] as CXDataFarm);
        }
    }
}
