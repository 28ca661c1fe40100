using System.ComponentModel;

namespace Scout
{
    /// <summary>
    /// A service of a machine whose logging ScoutPlus can switch.
    /// </summary>
    public class MachineServiceInfo
    {
        /// <summary>
        /// MachineServiceInfo
        /// </summary>
        /// <param name="svcObrotroDisplayName">Group text of the service</param>
        /// <param name="name">Service name</param>
        /// <param name="displayName">Display name of the service</param>
        /// <param name="logFileFullName">Log file the service writes when its logging is on</param>
        public MachineServiceInfo(string svcObrotroDisplayName, string name, string displayName, string logFileFullName)
        {
            this.SvcObrotroDisplayName = svcObrotroDisplayName;
            this.Name = name;
            this.DisplayName = displayName;
            this.LogFileFullName = logFileFullName;
        }

        /// <summary>
        /// SvcObrotroDisplayName
        /// </summary>
        public string SvcObrotroDisplayName { get; private set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// DisplayName
        /// </summary>
        public string DisplayName { get; private set; }

        /// <summary>
        /// LogFileFullName
        /// </summary>
        public string LogFileFullName { get; private set; }

        /// <summary>
        /// Path of the service's exe, as a UNC path for a remote machine; its .config sits beside it.
        /// </summary>
        public string SvcConfigPathName { get; set; }
    }

    /// <summary>
    /// One service of one machine in the service logging list, with its on/off button.
    /// </summary>
    public class MachineServicesConfiguration : INotifyPropertyChanged
    {
        private bool isButtonOn;

        /// <summary>
        /// MachineServicesConfiguration
        /// </summary>
        /// <param name="msci">The service</param>
        /// <param name="cdm">The machine</param>
        public MachineServicesConfiguration(MachineServiceInfo msci, CXDataMachine cdm)
        {
            this.Msci = msci;
            this.Cdm = cdm;
        }

        /// <summary>
        /// PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Msci
        /// </summary>
        public MachineServiceInfo Msci { get; private set; }

        /// <summary>
        /// Cdm
        /// </summary>
        public CXDataMachine Cdm { get; private set; }

        /// <summary>
        /// SvcObrotroDisplayName
        /// </summary>
        public string SvcObrotroDisplayName
        {
            get { return this.Msci.SvcObrotroDisplayName; }
        }

        /// <summary>
        /// Whether the last change succeeded.
        /// </summary>
        public bool Status { get; set; }

        /// <summary>
        /// Whether the service's logging is on, as the button shows it.
        /// </summary>
        public bool IsButtonOn
        {
            get { return this.isButtonOn; }
            set
            {
                this.isButtonOn = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsButtonOn"));
                }
            }
        }
    }
}
