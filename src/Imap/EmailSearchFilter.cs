namespace ImapConnector.Imap
{
    /// <summary>
    ///  What to search for 
    /// </summary>
    internal enum EmailSearchFilter
    {
        /// <summary>
        /// Value 0, so an unset or default filter means None.
        /// </summary>
        None,
        HasAttachments,
        NoAttachments
    }
}
