namespace ImapConnector.Types
{
    /// <summary>
    ///     Types of encryption the Imap Connector can accept/use.
    /// </summary>
    internal enum SecurityTypes
    {
        NoSecurity,
        ExplicitSSLTLS,
        ImplicitSSLTLS
    }
}
