using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Scout
{
    /// <summary>
    /// The options of ScoutPlus (GlobalTouch.GConfig). Each property starts with its default and is
    /// kept in the options file as an element of the same name.
    /// </summary>
    public class ScoutSetting
    {
        /// <summary>
        /// ScoutSetting
        /// </summary>
        public ScoutSetting()
        {
            this.StrSavePath = StaticTouch.DirReport;
            this.CheckNewUpdate = false;
            this.CaptureEventLastDays = true;
            this.NumberLastDays = 7;
            this.MaxServer = 10;
            this.MaxVda = 10;
            this.ApplicationLog = true;
            this.SystemLog = true;
            this.SecurityLog = false;
            this.CdfLogSize = 100;
            this.CdfLogsizelimt = 1024;
            this.CdfMaxSeqtracefiles = 10;
            this.CdfMode = "Circular";
            this.ProxyType = ProxyType.NoProxy;
            this.ProxyServer = null;
            this.NoShowUploadWarning = false;
            this.TaasSiteUrl = new Uri("https://taas.vendor.example/");
            this.LinkUrl = new Uri("http://www.vendor.example/scoutplus/ScoutPlus.xml");
            this.PackageUrl = new Uri("http://www.vendor.example/scoutplus/ScoutPlus.zip");
        }

        /// <summary>
        /// Report folder
        /// </summary>
        public string StrSavePath { get; set; }

        /// <summary>
        /// CheckNewUpdate
        /// </summary>
        public bool CheckNewUpdate { get; set; }

        /// <summary>
        /// Collect only the events of the last NumberLastDays days
        /// </summary>
        public bool CaptureEventLastDays { get; set; }

        /// <summary>
        /// NumberLastDays
        /// </summary>
        public int NumberLastDays { get; set; }

        /// <summary>
        /// MaxServer
        /// </summary>
        public int MaxServer { get; set; }

        /// <summary>
        /// MaxVda
        /// </summary>
        public int MaxVda { get; set; }

        /// <summary>
        /// ApplicationLog
        /// </summary>
        public bool ApplicationLog { get; set; }

        /// <summary>
        /// SystemLog
        /// </summary>
        public bool SystemLog { get; set; }

        /// <summary>
        /// SecurityLog
        /// </summary>
        public bool SecurityLog { get; set; }

        /// <summary>
        /// CDF log size in MB
        /// </summary>
        public int CdfLogSize { get; set; }

        /// <summary>
        /// Largest CDF log size in MB
        /// </summary>
        public int CdfLogsizelimt { get; set; }

        /// <summary>
        /// Most files of a sequential CDF trace
        /// </summary>
        public int CdfMaxSeqtracefiles { get; set; }

        /// <summary>
        /// CDF mode: Circular, Sequential, Multiple or Append
        /// </summary>
        public string CdfMode { get; set; }

        /// <summary>
        /// ProxyType
        /// </summary>
        public ProxyType ProxyType { get; set; }

        /// <summary>
        /// Proxy of UserSetting
        /// </summary>
        public Uri ProxyServer { get; set; }

        /// <summary>
        /// NoShowUploadWarning
        /// </summary>
        public bool NoShowUploadWarning { get; set; }

        /// <summary>
        /// Address of the upload service
        /// </summary>
        public Uri TaasSiteUrl { get; set; }

        /// <summary>
        /// Address of the update information
        /// </summary>
        public Uri LinkUrl { get; set; }

        /// <summary>
        /// Address of the update package
        /// </summary>
        public Uri PackageUrl { get; set; }

        /// <summary>
        /// Reads the options file; a missing file or element keeps the default.
        /// </summary>
        /// <param name="file">Options file</param>
        public void Load(string file)
        {
            if (!File.Exists(file))
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, file + " does not exist, defaults are used");
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (PropertyInfo prop in typeof(ScoutSetting).GetProperties())
            {
                XmlNode node = doc.DocumentElement.SelectSingleNode(prop.Name);
                if (node != null)
                {
                    object value = node.InnerText.Length == 0 ? null
                        : TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromInvariantString(node.InnerText);
                    prop.SetValue(this, value, null);
                }
            }
        }

        /// <summary>
        /// Writes every option into the options file.
        /// </summary>
        /// <param name="file">Options file</param>
        public void Save(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("ScoutOptions"));
            foreach (PropertyInfo prop in typeof(ScoutSetting).GetProperties())
            {
                object value = prop.GetValue(this, null);
                XmlElement element = doc.CreateElement(prop.Name);
                element.InnerText = value == null ? string.Empty
                    : TypeDescriptor.GetConverter(prop.PropertyType).ConvertToInvariantString(value);
                doc.DocumentElement.AppendChild(element);
            }
            doc.Save(file);
            Logger.Info(MethodBase.GetCurrentMethod().Name, file);
        }
    }
}
