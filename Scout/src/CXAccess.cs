/*
 * Holds the settings for reaching one server: a host name that defaults to the local machine's
 * fully qualified name, an admin user and password, permit information, and a flag saying whether
 * the server is treated as running.
 */
namespace Scout
{
    public class CXAccess
    {
        private bool alive = true; //Make sure we consider server as running want to avoid checks if we know it's down

        private string adminUser;

        private string adminPass;
        private string permitInfo;

        public string Server
        {
            get
            {
                return server;
            }

            set
            {
                server = value;
            }
        }

        /// <summary>
        /// Set once when the object is constructed, so it keeps the local host name from that
        /// moment until Server is assigned.
        /// </summary>
        private string server = Scout.GlobalTouch.GetLocalhostFqdn();

        /// <summary>
        /// Credentials and permit info start null and are stored exactly as given, with no checks.
        /// </summary>
        public string AdminUser
        {
            get
            {
                return adminUser;
            }

            set
            {
                adminUser = value;
            }
        }

        public string AdminPass
        {
            get
            {
                return adminPass;
            }

            set
            {
                adminPass = value;
            }
        }

        public string PermitInfo
        {
            get
            {
                return permitInfo;
            }

            set
            {
                permitInfo = value;
            }
        }

        /// <summary>
        /// Starts true and changes only when a caller sets it, since this class never checks the
        /// server itself.
        /// </summary>
        public bool IsLive
        {
            get
            {
                return alive;
            }

            set
            {
                alive = value;
            }
        }
    }
}
