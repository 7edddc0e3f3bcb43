/*
 * Downloads emails from an IMAP mailbox into a route's import folder and defines the settings that
 * control this. ImportDocuments reads the connection settings through Connector and the job
 * settings through ParseEmailDownloadOptions. It then expands mailbox placeholders and passes
 * everything to ImapUtil.DownloadAvailableEmails inside one ImapSession. SettingDefinitions
 * registers the settings and hooks OnImportDocumentsSettingBrowsing, which connects to the server
 * so the user can pick a mailbox from a list. The output members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Common;
using EzeScan.Connectors.Sdk.Core;
using EzeScan.Connectors.Sdk.Extensions;
using System.Windows.Forms;
using ImapConnector.Types;
using ImapConnector.Imap;

namespace ImapConnector.Client.Actions
{
    /// <summary>
    /// Marks this class as the provider for the Routing_ImportDocuments action type.
    /// </summary>
    [ActionDescriptor(ActionType.Routing_ImportDocuments)]
    internal class RoutingImportDocumentsProvider : IRoutingImportDocuments
    {
        /// <summary>
        /// Setting ids are used both to define each setting in SettingDefinitions and to read its
        /// value back in ParseEmailDownloadOptions and the browse handler, so all of these uses
        /// must keep the same text.
        /// </summary>
        private const string MAILBOX_PROPERTY_ID = "Mailbox";
        private const string MOVE_TO_MAILBOX_PROPERTY_ID = "MoveToMailbox";
        private const string EMAIL_DOWNLOAD_LIMIT_ID = "DownloadCountLimit";
        private const string DOWNLOAD_ATTACHMENTS_FILTER_ID = "DownloadAttachmentsFilter";
        private const string EMAIL_DOCUMENT_BASE_NAME_ID = "EmailDocumentBaseName";
        private const string CREATE_XML_PROPERTY_ID = "CreateEmailIndexFile";
        private const string CONVERT_HTML_BODY_TO_XML_PROPERTY_ID = "ConvertHtmlBodyToXml";
        private const string HTML_TAGS_TO_REMOVE_PROPERTY_ID = "HtmlTagsToRemove";
        private const string CREATE_EML_PROPERTY_ID = "CreateEmlFileFromEmail";
        private const string SEARCH_RESULT_FILTER = "SearchResultFilter";
        private const string FILESYSTEM_SUBFOLDER = "FilesystemSubfolder";

        /// <summary>
        /// These display texts are the list choices of the search filter setting and also the keys
        /// of _searchResultFilterMap, so the saved list value is looked up by this exact text.
        /// </summary>
        private const string SEARCH_RESULT_FILTER_NONE = "None";
        private const string SEARCH_RESULT_FILTER_HAS_ATTACHMENTS = "Has Attachments";
        private const string SEARCH_RESULT_FILTER_NO_ATTACHMENTS = "No Attachments";

        /// <summary>
        /// The keys fill the choices of the search filter list, and ParseEmailDownloadOptions
        /// indexes the map with the saved value. A value that is not a key throws
        /// KeyNotFoundException, which ImportDocuments catches and reports as Failed.
        /// </summary>
        private static readonly Dictionary<string, EmailSearchFilter> _searchResultFilterMap = new Dictionary<string, EmailSearchFilter>()
        {
            { SEARCH_RESULT_FILTER_NONE, EmailSearchFilter.None },
            { SEARCH_RESULT_FILTER_HAS_ATTACHMENTS, EmailSearchFilter.HasAttachments },
            { SEARCH_RESULT_FILTER_NO_ATTACHMENTS, EmailSearchFilter.NoAttachments }
        };

        #region Public Methods/Implmentation of IImportDocuments
        /// <summary>
        /// Returns the path of the first downloaded file through returned_document_path.
        /// files_to_delete and document_references are not read here.
        /// </summary>
        public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // The out parameter must be assigned before any return, including the catch path. An
            // empty string means no document path was produced.
            returned_document_path = "";

            try
            {
                // Parse out the settings
                EmailConnectionOptions connectionOptions = Connector.ParseConnectionSettings(context, connection_settings);
                // files_to_import is used only to build the list of allowed attachment extensions.
                EmailDownloadOptions downloadOptions = ParseEmailDownloadOptions(context, import_documents_settings, files_to_import);  

                // Both lists start empty and are filled by DownloadAvailableEmails. Only
                // downloadedFiles is read afterwards.
                var downloadedFiles = new List<string>();
                var downloadedEmails = new List<string>();
                
                // allow placeholders in the move to mailbox and filesystem subfolder settings
                downloadOptions.MoveToMailbox = ImapUtil.ReplaceMailboxPlaceholders(context, downloadOptions.MoveToMailbox, downloadOptions.Mailbox, "/");
                // The separator argument differs: '/' for the IMAP move-to mailbox above and '\\'
                // for the filesystem subfolder, which becomes part of a folder path.
                downloadOptions.FilesystemSubfolder = ImapUtil.ReplaceMailboxPlaceholders(context, downloadOptions.FilesystemSubfolder, downloadOptions.Mailbox, "\\");

                // The using block disposes the session when the block exits, whether by return or
                // by exception.
                using (ImapSession session = new ImapSession(context))
                {
                    ActionResult downloadResult = ImapUtil.DownloadAvailableEmails(context, session, connectionOptions, downloadOptions, target_folder, downloadedFiles, downloadedEmails);
                    
                    // See if we have got anything back as a path
                    if (downloadResult == ActionResult.Success && downloadedFiles.Any())
                    {
                        returned_document_path = downloadedFiles.First();
                        context.LogDebugMessage(LogLevel.Trace, "Returning path '" + returned_document_path + "'");
                    }
                    // The download result is passed back unchanged to the caller.
                    return downloadResult;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a bad setting value during parsing, is logged and also
                // shown as a user error. The action then reports Failed instead of throwing.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage("ImportDocuments Ex: " + ex.Message);
                return ActionResult.Failed;
            }
        }
        #endregion

        #region Public Methods/Implementation of ISettingProvider
        /// <summary>
        /// Subscribes the browse handler and adds every setting. The order of the calls below is
        /// the order the settings are added, and the method always returns true.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings import_documents_settings)
        {
            // Setting hooks
            import_documents_settings.SettingBrowsing += OnImportDocumentsSettingBrowsing;

            // Add settings controls
            import_documents_settings.AddBrowseSetting(
                MAILBOX_PROPERTY_ID,
                MAILBOX_PROPERTY_ID,
                "Specify the IMAP mailbox to download emails from, default is Inbox",
                ConnectorBrowseButtons.DefaultBrowse,
                ConnectorEditModes.Editable,
                "Inbox");
            // The default mailbox is "Deleted Items". The help text says a blank value deletes the
            // email instead of moving it.
            import_documents_settings.AddBrowseSetting(
                MOVE_TO_MAILBOX_PROPERTY_ID,
                "Move to mailbox",
                "Specify the IMAP mailbox to move the email to after processing, or leave blank to delete the email",
                ConnectorBrowseButtons.DefaultBrowse,
                ConnectorEditModes.Editable,
                "Deleted Items");
            // The saved text is converted back with DownloadAttachmentTypesConverter.FromName in
            // CleanImportTypeExtensions.
            import_documents_settings.AddListSetting(
                DOWNLOAD_ATTACHMENTS_FILTER_ID,
                "Download attachments filter",
                "Select 'Import Types Only' to only download file types this Job can import, otherwise select 'All' to download all file types",
                ConnectorEditModes.SelectOnly,
                DownloadAttachmentTypesConverter.ToName(DownloadAttachmentTypes.ImportTypesOnly),
                DownloadAttachmentTypesConverter.GetNames());
            // The value is validated as numeric with "0" as the default. The parser falls back to
            // -1 if the value cannot be read as an Int32.
            import_documents_settings.AddTextSetting(
                EMAIL_DOWNLOAD_LIMIT_ID,
                "Download count limit",
                "Specify the maximum number of emails to display/download, default is 0 for unlimited",
                ConnectorTextBoxValidations.Numeric,
                "0");
            // The choices come from the map keys, so adding a filter needs only a new map entry
            // and enum value.
            import_documents_settings.AddListSetting(
                SEARCH_RESULT_FILTER,
                "Email search filter",
                "Optionally restrict email search results using this filter",
                ConnectorEditModes.SelectOnly,
                SEARCH_RESULT_FILTER_NONE,
                _searchResultFilterMap.Keys);
            // Unlike the mailbox and subfolder settings, this value is not placeholder-expanded in
            // ParseEmailDownloadOptions.
            import_documents_settings.AddTextSetting(
                EMAIL_DOCUMENT_BASE_NAME_ID,
                "Document basename",
                "Specify the base name to use when downloading the email or attachments (supported placeholders include <<Email:ToAddress>>, <<Email:Subject>>, <<Attachment:Base>>, and <<Attachment:Number>>)",
                ConnectorTextBoxValidations.None,
                "");
            import_documents_settings.AddCheckBoxSetting(
                CREATE_XML_PROPERTY_ID,
                "Create index from headers",
                "Generate an XML index file from the email header that can be used to populate fields in KFI",
                "true",
                "false",
                false);
            // The trailing CREATE_XML_PROPERTY_ID argument links this setting to the index-file
            // checkbox.
            import_documents_settings.AddCheckBoxSetting(
                CONVERT_HTML_BODY_TO_XML_PROPERTY_ID,
                "Convert HTML body to XML",
                "Convert HTML body to XML when inserting it into the XML index file",
                "true",
                "false",
                false,
                CREATE_XML_PROPERTY_ID);
            // This setting is also linked to the index-file checkbox. Its value is split on ';'
            // when parsed.
            import_documents_settings.AddTextSetting(
                HTML_TAGS_TO_REMOVE_PROPERTY_ID,
                "HTML tags to remove",
                "Enter the name of the HTML tags to remove when converting the HTML body to XML (for example, \"img;br;script\")",
                ConnectorTextBoxValidations.None,
                "",
                CREATE_XML_PROPERTY_ID);
            import_documents_settings.AddCheckBoxSetting(
                CREATE_EML_PROPERTY_ID,
                "Generate .eml file from email",
                "Generates an .eml file from the email body and TIFF/PDF attachments",
                "true",
                "false",
                false);
            import_documents_settings.AddTextSetting(
                FILESYSTEM_SUBFOLDER,
                "Filesystem subfolder",
                "The subfolder to use in the Route's import directory, or leave blank to not use a subfolder",
                ConnectorTextBoxValidations.None,
                "");

            return true;
        }

        /// <summary>
        /// Builds EmailDownloadOptions from the job settings. The mailbox, move-to mailbox and
        /// subfolder pass through context.ReplacePlaceholders. The base name is stored as typed.
        /// </summary>
        private static EmailDownloadOptions ParseEmailDownloadOptions(IContext context, ISettings import_documents_settings, IEnumerable<string> files_to_import)
        {
            EmailDownloadOptions downloadOptions = new EmailDownloadOptions();
            downloadOptions.Mailbox = context.ReplacePlaceholders(import_documents_settings[MAILBOX_PROPERTY_ID].Value);
            downloadOptions.MoveToMailbox = context.ReplacePlaceholders(import_documents_settings[MOVE_TO_MAILBOX_PROPERTY_ID].Value);
            // If the text cannot be read as an Int32, the limit becomes -1. Per the setting's help
            // text, 0 means unlimited.
            downloadOptions.DownloadCountLimit = import_documents_settings[EMAIL_DOWNLOAD_LIMIT_ID].ValueAsInt32(-1);
            downloadOptions.DocumentBaseName = import_documents_settings[EMAIL_DOCUMENT_BASE_NAME_ID].Value;
            downloadOptions.CreateEmailIndexFile = import_documents_settings[CREATE_XML_PROPERTY_ID].Checked;
            downloadOptions.ConvertHtmlBodyToXml = import_documents_settings[CONVERT_HTML_BODY_TO_XML_PROPERTY_ID].Checked;
            // For example, "img;br;script" becomes ["img", "br", "script"]. An empty string gives
            // one empty element, and a null value leaves the array null.
            downloadOptions.HtmlTagsToRemove = import_documents_settings[HTML_TAGS_TO_REMOVE_PROPERTY_ID].Value?.Split(';');
            downloadOptions.GenerateEmlFile = import_documents_settings[CREATE_EML_PROPERTY_ID].Checked;
            downloadOptions.AllowedAttachments = CleanImportTypeExtensions(import_documents_settings, files_to_import);
            // The saved list text must be one of the map keys, or this indexer throws.
            downloadOptions.SearchResultFilter = _searchResultFilterMap[import_documents_settings[SEARCH_RESULT_FILTER].Value];
            downloadOptions.FilesystemSubfolder = context.ReplacePlaceholders(import_documents_settings[FILESYSTEM_SUBFOLDER].Value);

            return downloadOptions;
        }

        /// <summary>
        /// With ImportTypesOnly, removes "*." from each import pattern, ignoring case, so "*.PDF"
        /// becomes "PDF". With All it returns null, and AllowedAttachments is then null.
        /// </summary>
        private static string[] CleanImportTypeExtensions(ISettings import_documents_settings, IEnumerable<string> files_to_import)
        {
            var downloadAttachmentsFilter = DownloadAttachmentTypesConverter.FromName(import_documents_settings[DOWNLOAD_ATTACHMENTS_FILTER_ID].Value);
            if (downloadAttachmentsFilter == DownloadAttachmentTypes.ImportTypesOnly)
                return ArrayUtil.ReplaceAcrossArray(files_to_import?.ToArray(), "*.", "", comparison: StringComparison.CurrentCultureIgnoreCase);
            return null;
        }

        /// <summary>
        /// Handles browse clicks for the mailbox settings. e.Cancel ends up true on every path
        /// except a successful pick from the list, so the setting keeps its old value otherwise.
        /// </summary>
        private void OnImportDocumentsSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                // Connection settings are parsed before the setting id is checked, so a parse
                // error is logged even when another setting is being browsed.
                EmailConnectionOptions connOpts = Connector.ParseConnectionSettings(e.Context, e.ConnectionSettings);
                
                if (e.CurrentSetting.Id == MAILBOX_PROPERTY_ID || e.CurrentSetting.Id == MOVE_TO_MAILBOX_PROPERTY_ID)
                {
                    // Connect to Imap server
                    using (ImapSession session = new ImapSession(e.Context))
                    {
                        // If the connection fails, the server's error message is shown and
                        // browsing is cancelled before any mailbox listing.
                        if (!session.Connect(connOpts, out string errMsg))
                        {
                            MessageBox.Show(
                                errMsg,
                                "Unable to connect to IMAP server",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            
                            e.Cancel = true;
                            return;
                        }
                        
                        // Both ids share one listing branch, since the outer check already limits
                        // which ids reach this point.
                        switch (e.CurrentSetting.Id)
                        {
                        case MAILBOX_PROPERTY_ID:
                        case MOVE_TO_MAILBOX_PROPERTY_ID:
                            try
                            {
                                // The arguments "" and "*" ask for mailboxes and folders under no
                                // reference name, matching any name.
                                var mailboxes = session.GetMailboxesAndFolders("", "*");
                                // The mailbox names are sorted before they are shown in the pick
                                // list.
                                mailboxes.Sort();
                                if (e.Context.FormTools.ShowChooseFromListForm(
                                        "IMAP Mailboxes",
                                        "",
                                        mailboxes,
                                        null,
                                        out string mailbox,
                                        "",
                                        e.Context.OwnerWindow) == ActionResult.Success)
                                {
                                    // Returning here skips the final e.Cancel = true, so the
                                    // chosen mailbox is applied to the setting.
                                    e.NewValue = mailbox;
                                    e.Cancel = false;
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A listing error is shown and logged, then control breaks out and
                                // falls through to cancel.
                                MessageBox.Show(
                                    ex.Message,
                                    "List IMAP Mailboxes Error",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                                e.Context.LogException(LogLevel.Error, ex);
                            }
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
            }
            // Reached on every path except a successful selection, including a dismissed list, so
            // the setting is left unchanged.
            e.Cancel = true;
        }

        #endregion

        #region Not Implemented In This Revision

        /// <summary>
        /// This provider only imports documents, so output is not supported.
        /// </summary>
        public ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No output settings are defined, and calling this method throws NotSupportedException.
        /// </summary>
        public bool OutputDocumentSettings(IContext context, ISettings output_settings)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
