namespace ImapConnector.Imap
{
    /// <summary>
    /// Encapsulates options used when searching and downlodaing emails from an IMAP Email service.
    /// </summary>
    internal class EmailDownloadOptions
    {
        /// <summary>
        /// Maximum number of emails to download per execution (0 = no limit)
        /// </summary>
        public int DownloadCountLimit { get; set; }
        /// <summary>
        /// Base name of documents (folder where documents are stored, or batch name if appending to batch)
        /// </summary>
        public string DocumentBaseName { get; set; }
        /// <summary>
        /// List of allowed attachment extensions (also used for NestedEmail setting)
        /// </summary>
        public string[] AllowedAttachments { get; set; }
        /// <summary>
        /// Message filter to be used when searching emails if no previous search results are available.
        /// </summary>
        public EmailSearchFilter SearchResultFilter { get; set; }
        /// <summary>
        /// True to create XML index file with email details
        /// </summary>
        public bool CreateEmailIndexFile { get; set; }
        /// <summary>
        /// True to convert HTML email body to XML and save as email body bectument
        /// </summary>
        public bool ConvertHtmlBodyToXml { get; set; }
        /// <summary>
        /// List of HTML tags to remove when converting HTML to XML as a result of ConvertHtmlBodyToXml (only applies to browser capture since Kofax Import Connector does not support HTML anyway)
        /// </summary>
        public string[] HtmlTagsToRemove { get; set; }
        /// <summary>
        /// True to download entire email message within body of an EML document (forces all other options to false)
        /// </summary>
        public bool GenerateEmlFile { get; set; }
        /// <summary>
        /// Source mailbox name
        /// </summary>
        public string Mailbox { get; set; }
        /// <summary>
        /// Name of the mailbox that successfully downloaded emails are moved to at end of executiion.
        /// </summary>
        public string MoveToMailbox { get; set; }
        /// <summary>
        /// Subfolder (of base directory) for email and all none-filtered attachments
        /// </summary>
        public string FilesystemSubfolder { get; set; }
    }
}
