namespace Scout
{
    /// <summary>
    ///     Class CatalogInfo.
    /// </summary>
    public class CatalogInfo
    {
        /// <summary>
        ///     The UID
        /// </summary>
        private int uid;

        /// <summary>
        ///     The session support
        /// </summary>
        private string sessionSupport;

        /// <summary>
        ///     Initializes a new instance of the <see cref="CatalogInfo"/> class.
        /// </summary>
        /// <param name="uid">The UID.</param>
        /// <param name="ss">The ss.</param>
        public CatalogInfo(int uid, string ss)
        {
            // Goes through the property setters, which only store the values.
            Uid = uid;
            SessionSupport = ss;
        }

        /// <summary>
        ///     Gets or sets the UID.
        /// </summary>
        /// <value>The UID.</value>
        public int Uid
        {
            get { return uid; }

            set { uid = value; }
        }

        /// <summary>
        ///     Gets or sets the session support.
        /// </summary>
        /// <value>The session support.</value>
        public string SessionSupport
        {
            get { return sessionSupport; }

            set { sessionSupport = value; }
        }
    }
}
