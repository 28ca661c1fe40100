using System;

namespace Scout
{
    /// <summary>
    /// Class CXTaas.
    /// </summary> 
    public class CXTaas
    {
        /// <summary>
        /// The UID
        /// </summary>
        private string uid = string.Empty;

        /// <summary>
        /// The password
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// The SRN
        /// </summary>
        private string srn = string.Empty;

        /// <summary>
        /// The description
        /// </summary>
        private string description = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="CXTaas"/> class.
        /// </summary>
        /// <param name="u">The u.</param>
        /// <param name="p">The p.</param>
        /// <param name="s">The s.</param>
        /// <param name="d">The d.</param>
        public CXTaas(string u, string p, string s, string d)
        {
            // Values are kept exactly as given; a null replaces the empty-string default of the
            // field.
            uid = u;
            password = p;
            srn = s;
            description = d;
        }

        /// <summary>
        /// Gets the UID.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetUser()
        {
            return uid;
        }

        /// <summary>
        /// Gets the passcode.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetPasscode()
        {
            // Returns the stored password as plain text.
            return password;
        }

        /// <summary>
        /// Gets the service number.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetServiceNumber()
        {
            return srn;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetDescription()
        {
            return description;
        }
    }
}
