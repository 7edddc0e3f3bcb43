namespace ImapConnector.Types
{
    /// <summary>
    /// Types of options for filtering attachemnts
    /// </summary>
    internal enum DownloadAttachmentTypes
    {
        /// <summary>
        /// Value 0, so an unset value is ImportTypesOnly rather than All.
        /// </summary>
        ImportTypesOnly,
        All
    }
}
