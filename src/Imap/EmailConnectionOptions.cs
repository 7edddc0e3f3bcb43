using ImapConnector.Types;

namespace ImapConnector.Imap
{
    /// <summary>
    /// Encapsulates connection options used when connecting to an IMAP Email service.
    /// </summary>
    internal class EmailConnectionOptions
    {
        /// <summary>
        /// Email server address (e.g. api.gmail.com )
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// Email server port number (e.g. 990)
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Email server security method
        /// </summary>
        public SecurityTypes SecurityType { get; set; }
        /// <summary>
        /// Email server account username
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// Email server account password
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Compares this instance with the argument using the static overload below.
        /// </summary>
        internal bool Equals(EmailConnectionOptions connect_options)
        {
            return Equals(this, connect_options);
        }

        /// <summary>
        /// Server and username match ignoring case, while password, port and security type must
        /// match exactly. Both arguments are dereferenced, so a null argument throws.
        /// </summary>
        internal static bool Equals(EmailConnectionOptions connect_options1, EmailConnectionOptions connect_options2)
        {
            // Case-insensitive comparison uses the current culture, and two null strings compare
            // equal.
            return string.Compare(connect_options1.Server, connect_options2.Server, true) == 0
                && connect_options1.Port == connect_options2.Port
                && string.Compare(connect_options1.Username, connect_options2.Username, true) == 0
                && connect_options1.Password == connect_options2.Password
                && connect_options1.SecurityType == connect_options2.SecurityType;
        }
    }
}
