using System;

namespace Scout
{
    /// <summary>
    /// Class DownloadedVersionInfo.
    /// </summary> 
    public class DownloadedVersionInfo
    {
        /// <summary>
        /// The error
        /// </summary>
        private bool error;

        /// <summary>
        /// The version
        /// </summary>
        private string ver;

        /// <summary>
        /// The build
        /// </summary>
        private string bld;

        /// <summary>
        /// The string version
        /// </summary>
        private string strVer;

        /// <summary>
        /// The string build
        /// </summary>
        private string strBld;

        /// <summary>
        /// The date
        /// </summary>
        private DateTime date = DateTime.Now;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DownloadedVersionInfo"/> is error.
        /// </summary>
        /// <value><c>true</c> if error; otherwise, <c>false</c>.</value>
        public bool Error
        {
            get { return error; }
 
            set { error = value; }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Ver
        {
            get { return ver; }
 
            set { ver = value; }
        }

        /// <summary>
        /// Gets or sets the build.
        /// </summary>
        /// <value>The build.</value>
        public string Bld
        {            
            get { return bld; }
 
            set { bld = value; }
        }

        /// <summary>
        /// Gets or sets the string version.
        /// </summary>
        /// <value>The string version.</value>
        public string StrVer
        {
            get { return strVer; }
 
            set { strVer = value; }
        }
      
        /// <summary>
        /// Gets or sets the string build.
        /// </summary>
        /// <value>The string build.</value>
        public string StrBld
        {
            get { return strBld; }
 
            set { strBld = value; }
        }
       
        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>The date.</value>
        public DateTime Date
        {
            get
            {
                // The default is DateTime.Now taken when the instance is created, in local time.
                return date;
            }
            
            set
            {
                date = value;
            }
        }
    }
}
