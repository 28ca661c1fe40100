using System;
using System.Drawing;
using System.Windows.Forms;

namespace Scout
{
	/// <summary>
	/// Model of a Data Collection Results
	/// </summary>
	public class DataCollectSummary
	{
		DateTime startTime;
		string strPath;
		string strStatus;
		string strErrMsg;
		int nDuration;

		/// <summary>
		/// Stays false until Start is called.
		/// </summary>
		bool pack=false;

		/// <summary>
		/// Init the object
		/// </summary>
		public DataCollectSummary()
		{
			DataPath = null;
			Status = null;
			ErrorMsg = null;
			Duration = 0;
		}

		/// <summary>
		/// Is current data collect marked as pack it to file?
		/// </summary>
		public bool Packed
		{
			get {return pack;}
			set {pack=value;}
		}

		/// <summary>
		/// Get/Set the data collect path
		/// </summary>
		public string DataPath
		{
			get { return strPath; }
			set { strPath = value; }
		}

		/// <summary>
		/// Get/Set the data collect status
		/// </summary>
		public string Status
		{
			get { return strStatus; }
			set { strStatus = value; }
		}

		/// <summary>
		/// Get/Set the data collect error message
		/// </summary>
		public string ErrorMsg
		{
			get { return strErrMsg; }
			set { strErrMsg = value; }
		}

		/// <summary>
		/// Get/Set the data collect duration
		/// </summary>
		public int Duration
		{
			get { return nDuration; }
			set { nDuration = value; }
		}

		/// <summary>
		/// Mark start of a data collect
		/// </summary>
		/// <param name="cdn"></param>
		public void Start(TreeNode cdn)
		{
			// Start always marks the collection as packed. Status begins as "OK" and only SetError
			// changes it afterwards.
			Packed = true;
			// FullPath joins the node names with the tree view's PathSeparator.
			DataPath = cdn.FullPath;
			Status = "OK";
			// The clock starts after the other fields are set, so setup time is not counted in
			// Duration.
			startTime = DateTime.Now;
		}

		/// <summary>
		/// Mark a data collect encouter a error
		/// </summary>
		/// <param name="errMsg"></param>
		public void SetError(string errMsg)
		{
			// This changes neither Duration nor Packed, so Finish is still needed after an error.
			// A later Start resets Status to "OK" but does not clear ErrorMsg.
			Status = "ERROR";
			ErrorMsg = errMsg;
		}

		/// <summary>
		/// Mark finished of a data collect
		/// </summary>
		public void Finish()
		{
			// Duration is wall-clock milliseconds since Start, truncated to int; for example, a
			// start at 10:00:00.000 and a finish at 10:00:01.250 give 1250. Call Start first,
			// because startTime keeps its default until then.
			DateTime dtNowTime = DateTime.Now;
			Duration = (int)(dtNowTime - startTime).TotalMilliseconds;
		}
	}

	/// <summary>
	/// Model for use update information
	/// </summary>
	public class AutoUpdateInfo
	{
		/// <summary>
		/// This is read from StaticTouch each time an instance is created, not fixed at compile
		/// time.
		/// </summary>
		string rootNode = StaticTouch.ExeName;
		/// <summary>
		/// This holds the XML node name "date". The actual update date goes in Date.
		/// </summary>
		string strDate = "date";
		string versionAttribute = "version";
		string strAttBuild = "build";
		string sizeAttribute = "size";
		Uri xmlFileUrl;
		Uri packageUrl;
		Uri homeUrl = new Uri( "http://www.vendor.example/" );
		string date = null;
		System.IO.DirectoryInfo expandDir;
		string downloadPath;
		string strExpandPath;
		string strBackupPath;
		string strFileName;

		/// <summary>
		/// Each instance gets its own version-info object unless Dvi is replaced.
		/// </summary>
		DownloadedVersionInfo dvi = new DownloadedVersionInfo();

        /// <summary>
        /// Get/Set the root node of update package XML file
        /// </summary>
		public string RootNode
		{
			get { return rootNode; }
			set { rootNode = value; }
		}

        /// <summary>
        /// Get/Set the node Name of update package XML file witch store update data
        /// </summary>
		public string StrDate
		{
			get { return strDate; }
			set { strDate = value; }
		}

		/// <summary>
		/// Get/Set the name of version attribute of update package XML file
		/// </summary>
		public string VersionAttribute
		{
			get { return versionAttribute; }
			set { versionAttribute = value; }
		}

		/// <summary>
		/// Get/Set the name of update pacage build attribute
		/// </summary>
		public string BuildAttribute
		{
			get { return strAttBuild; }
			set { strAttBuild = value; }
		}

		/// <summary>
		/// Get/Set the name of update package size attribute
		/// </summary>
		public string SizeAttribute
		{
			get { return sizeAttribute; }
			set { sizeAttribute = value; }
		}

		/// <summary>
		/// Get/Set the update package XML file query URI
		/// </summary>
		public Uri XmlFileUrl
		{
			get { return xmlFileUrl; }
			set { xmlFileUrl = value; }
		}

		/// <summary>
		/// Get/Set update package archive URI
		/// </summary>
		public Uri PackageUrl
		{
			get { return packageUrl; }
			set { packageUrl = value; }
		}

		/// <summary>
		/// Get/Set update package Website URI
		/// </summary>
		public Uri HomeUrl
		{
			get { return homeUrl; }
			set { homeUrl = value; }
		}

		/// <summary>
		/// Get/Set update date
		/// </summary>
		public string Date
		{
			get { return date; }
			set { date = value; }
		}

		/// <summary>
		/// Get/Set updaate package expand directory
		/// </summary>
		public System.IO.DirectoryInfo ExpandDir
		{
			get { return expandDir; }
			set { expandDir = value; }
		}

		/// <summary>
		/// Get/Set update package download directory
		/// </summary>
		public string DownloadPath
		{
			get { return downloadPath; }
			set { downloadPath = value; }
		}

		/// <summary>
		/// Get/Set update package expanded directory
		/// </summary>
		public string ExpandPath
		{
			get { return strExpandPath; }
			set { strExpandPath = value; }
		}

		/// <summary>
		/// Get/Set update package backup directory
		/// </summary>
		public string BackupPath
		{
			get { return strBackupPath; }
			set { strBackupPath = value; }
		}

		/// <summary>
		/// Get/Set update package filename
		/// </summary>
		public string FileName
		{
			get { return strFileName; }
			set { strFileName = value; }
		}

		/// <summary>
		/// Get/Set update package version information
		/// </summary>
		public DownloadedVersionInfo Dvi
		{
			get { return dvi; }
			set { dvi = value; }
		}
	}

	/// <summary>
	/// File update information
	/// </summary>
	public class FileUpdateInfo
	{
		string strFile;
		string strVer;
		string strBuild;
		string strSize;
		string strDate;

		/// <summary>
		/// Stays false until a caller sets it.
		/// </summary>
		bool different=false;

		public string File
		{
			get { return strFile; }
			set { strFile = value; }
		}

		public string Ver
		{
			get { return strVer; }
			set { strVer = value; }
		}

		public string Build
		{
			get { return strBuild; }
			set { strBuild = value; }
		}

		public string Size
		{
			get { return strSize; }
			set { strSize = value; }
		}

		public string Date
		{
			get { return strDate; }
			set { strDate = value; }
		}

		public bool Different
		{
			get { return different; }
			set { different = value; }
		}
	}
}
