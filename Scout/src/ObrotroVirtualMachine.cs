using System;
using System.Management.Automation;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;

namespace Scout
{
    #region ObrotroVirtualMachine Class

    /// <summary>
    /// Class ObrotroVirtualMachine.
    /// </summary>
    public class ObrotroVirtualMachine
    {
        private string zone;
        private string machineName;
        private string userName;
        private VirtualMachineType vmt = VirtualMachineType.Unsupported;
        private string svrVer = Scout.Properties.Resources.Version_Unknown;
        private string osver = string.Empty;
        private string programfiles = null;
        private string programfilesx86 = null;
        private bool isLocal = false;
        private bool etlExist = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObrotroVirtualMachine"/> class.
        /// </summary>
        /// <param name="m">The m.</param>
        /// <param name="u">The u.</param>
        /// <param name="vmt">The VMT.</param>
        public ObrotroVirtualMachine(string m, string u, VirtualMachineType vmt)
        {
            this.machineName = m;
            this.userName = u;
            this.vmt = vmt;
            // Overwritten at once by the case-insensitive comparison on the next line, so only
            // that result counts.
            this.IsLocal = this.machineName == StaticTouch.GlobalMethods.LocalFqdn;

            // Ordinal, case-insensitive, so "HOST.example" and "host.EXAMPLE" both count as local.
            this.IsLocal = String.Compare(this.machineName, StaticTouch.GlobalMethods.LocalFqdn, StringComparison.OrdinalIgnoreCase) == 0;

            Logger.Info(MethodBase.GetCurrentMethod().Name, "_machinenmae = " + this.machineName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObrotroVirtualMachine"/> class.
        /// </summary>
        /// <param name="m">The m.</param>
        /// <param name="u">The u.</param>
        /// <param name="vmt">The VMT.</param>
        /// <param name="ver">The ver.</param>
        /// <param name="zone">The zone.</param>
        public ObrotroVirtualMachine(string m, string u, VirtualMachineType vmt, string ver, string zone)
        {
            this.machineName = m;
            this.IsLocal = String.Compare(this.machineName, StaticTouch.GlobalMethods.LocalFqdn, StringComparison.OrdinalIgnoreCase) == 0;
            this.userName = u;
            this.zone = zone;
            this.vmt = vmt;
            this.svrVer = ver;
            Logger.Info(MethodBase.GetCurrentMethod().Name, "_machineName = " + this.machineName);
        }

        /// <summary>
        /// Gets a value indicating whether [etl exist].
        /// </summary>
        /// <value><c>true</c> if [etl exist]; otherwise, <c>false</c>.</value>
        public bool EtlExist
        {
            get { return this.etlExist; }

            set { this.etlExist = value; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is local.
        /// </summary>
        /// <value><c>true</c> if this instance is local; otherwise, <c>false</c>.</value>
        public bool IsLocal
        {
            get { return this.isLocal; }

            set { this.isLocal = value; }
        }

        /// <summary>
        /// Gets or sets the program files location.
        /// </summary>
        /// <value>The program files location.</value>
        public string ProgramFilesLocation
        {
            get { return this.programfiles; }

            set { this.programfiles = value; }
        }

        /// <summary>
        /// Gets or sets the program filesx86 location.
        /// </summary>
        /// <value>The program filesx86 location.</value>
        public string ProgramFilesx86Location
        {
            get { return this.programfilesx86; }

            set { this.programfilesx86 = value; }
        }

        /// <summary>
        /// Gets or sets the VM machine name.
        /// </summary>
        /// <value>The VM machine name.</value>
        public string VMMachineName
        {
            get { return this.machineName; }

            set { this.machineName = value; }
        }

        /// <summary>
        /// Gets or sets the type of the VM.
        /// </summary>
        /// <value>The type of the VM.</value>
        public VirtualMachineType VMType
        {
            get { return this.vmt; }

            set { this.vmt = value; }
        }

        /// <summary>
        /// Gets or sets the VM user.
        /// </summary>
        /// <value>The VM user.</value>
        public string VMUser
        {
            get { return this.userName; }

            // A null value is stored as the current process user name; the constructors write the
            // field directly and so keep a null.
            set { this.userName = value == null ? Environment.UserName : value; }
        }

        /// <summary>
        /// Gets or sets the VM ver.
        /// </summary>
        /// <value>The VM ver.</value>
        public string VMVer
        {
            get { return this.svrVer; }

            set { this.svrVer = value; }
        }

        /// <summary>
        /// Gets or sets the os ver.
        /// </summary>
        /// <value>The os ver.</value>
        public string OSVer
        {
            get { return this.osver; }

            set { this.osver = value; }
        }

        /// <summary>
        /// Gets or sets the zone.
        /// </summary>
        /// <value>The zone.</value>
        public string Zone
        {
            get { return this.zone; }

            set { this.zone = value; }
        }

        /// <summary>
        /// Gets the program files.
        /// </summary>
        /// <param name="session">The session.</param>
        public void GetProgramFiles(WinRMSession session)
        {
            try
            {
                // This test is case-sensitive and ordinal, unlike IsLocal, so a name that differs
                // from the local FQDN only in case takes the remote path.
                if (this.VMMachineName == StaticTouch.GlobalMethods.LocalFqdn)
                {
                    // Registry.GetValue returns null when the value is missing; a value of another
                    // kind fails the string cast with InvalidCastException, which the catch below
                    // does not handle.
                    this.ProgramFilesLocation =
                        (string)
                        Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion", 
                            "ProgramFilesDir",
                            null);
                    this.ProgramFilesx86Location =
                        (string)
                        Registry.GetValue(
                            @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion", 
                            "ProgramFilesDir (x86)",
                            null);
                }
                else
                {
                    if (session != null)
                    {
                        // Maps the hive name to its numeric form for the remote registry query.
                        string strHkey = EnumMethods.GethDefKey("HKEY_LOCAL_MACHINE");

                        string strSubKey = @"Software\Microsoft\Windows\CurrentVersion";

                        // The last argument "1" is the value-type code that GetAction maps to
                        // GetStringValue.
                        string results = session.RetrieveRegistryValue(
                            strHkey, 
                            strSubKey, 
                            "ProgramFilesDir", 
                            "1");

                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(results);
                        // A result with no child element makes node null, so the
                        // NullReferenceException below is caught and ProgramFilesx86Location is
                        // left unchanged.
                        XmlNode node = xmldoc.DocumentElement.ChildNodes[0];
                        this.ProgramFilesLocation = node.InnerText;

                        results = session.RetrieveRegistryValue(
                            strHkey, 
                            strSubKey, 
                            "ProgramFilesDir (x86)", 
                            "1");
                        xmldoc = new XmlDocument();
                        xmldoc.LoadXml(results);
                        node = xmldoc.DocumentElement.ChildNodes[0];
                        this.ProgramFilesx86Location = node.InnerText;
                    }
                    else
                    {
                        Logger.Info(MethodBase.GetCurrentMethod().Name, "RMSession == null");
                    }
                }
            }
            catch (NullReferenceException e)
            {
                Logger.Info(MethodBase.GetCurrentMethod().Name, "Exception: " + e.Message);
            }
        }
    }

    #endregion
}
