/*
 * Runs the job's IMAP email import and defines the settings it reads. ImportDocuments turns the
 * job settings into download options and opens an ImapSession. If the user is to pick a subfolder,
 * it asks for one at this point. It then hands off either to the Select Emails form flow or to a
 * plain download of the available emails. SettingDefinitions must register the settings first,
 * because every other method reads them back by the same id constants. It also hooks
 * OnSettingBrowsing so the Browse buttons on the two mailbox settings list the server's mailboxes.
 * Hidden settings keep the Select Emails form layout: they are read before the form opens and
 * written back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ImapConnector.Forms;
using ImapConnector.Imap;
using ImapConnector.Types;
using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Client.Tools;
using EzeScan.Connectors.Sdk.Common;
using EzeScan.Connectors.Sdk.Core;
using EzeScan.Connectors.Sdk.Extensions;

namespace ImapConnector.Client.Actions
{
    [ActionDescriptor("", "")]
    internal class JobImportDocumentsProvider : IJobImportDocuments
    {
        /// <summary>
        /// Setting ids. Each one is used both to register a setting in SettingDefinitions and to
        /// look it up by indexer later, so the two uses must agree.
        /// </summary>
        private const string MAILBOX_PROPERTY_ID = "Mailbox";
        private const string PROMPT_FOR_SUBFOLDER = "PromptForSubfolder";
        private const string MOVE_TO_MAILBOX_PROPERTY_ID = "MoveToMailbox";
        private const string EMAIL_DOWNLOAD_LIMIT_ID = "DownloadCountLimit";
        private const string DOWNLOAD_ATTACHMENTS_FILTER_ID = "DownloadAttachmentsFilter";
        private const string SELECT_EMAILS_PROPERTY_ID = "SelectEmailsToImport";
        private const string EMAIL_DOCUMENT_BASE_NAME_ID = "EmailDocumentBaseName";
        private const string CREATE_XML_PROPERTY_ID = "CreateEmailIndexFile";
        private const string CONVERT_HTML_BODY_TO_XML_PROPERTY_ID = "ConvertHtmlBodyToXml";
        private const string HTML_TAGS_TO_REMOVE_PROPERTY_ID = "HtmlTagsToRemove";
        private const string CREATE_EML_PROPERTY_ID = "CreateEmlFileFromEmail";
        private const string SEARCH_RESULT_FILTER = "SearchResultFilter";
        private const string FILESYSTEM_SUBFOLDER = "FilesystemSubfolder";
        private const string SELECT_EMAILS_SPLITTER_DISTANCE_ID = "SelectEmailsSplitterDistance";
        private const string SELECT_EMAILS_SORT_COLUMN = "SelectEmailsSortColumn";
        private const string SELECT_EMAILS_SORT_ASCENDING = "SelectEmailsSortAscending";
        private const string SELECT_EMAILS_COLUMN_WIDTHS = "SelectEmailsColumnWidths";
        private const string SELECT_EMAILS_FORM_POSITION = "SelectEmailsFormPosition";

        /// <summary>
        /// These display texts are the choices of the search filter list and also the keys of
        /// _searchResultFilterMap. A stored value that is not one of them makes the lookup in
        /// ParseEmailDownloadOptions throw.
        /// </summary>
        private const string SEARCH_RESULT_FILTER_NONE = "None";
        private const string SEARCH_RESULT_FILTER_HAS_ATTACHMENTS = "Has Attachments";
        private const string SEARCH_RESULT_FILTER_NO_ATTACHMENTS = "No Attachments";

        /// <summary>
        /// The map's Keys fill the list setting in SettingDefinitions, so the choices offered and
        /// the lookups stay in step.
        /// </summary>
        private static readonly Dictionary<string, EmailSearchFilter> _searchResultFilterMap = new Dictionary<string, EmailSearchFilter>
        {
            { SEARCH_RESULT_FILTER_NONE, EmailSearchFilter.None },
            { SEARCH_RESULT_FILTER_HAS_ATTACHMENTS, EmailSearchFilter.HasAttachments },
            { SEARCH_RESULT_FILTER_NO_ATTACHMENTS, EmailSearchFilter.NoAttachments }
        };

        #region IJobImportDocuments implementation

        /// <summary>
        /// The result is Success, Cancel or Failure. returned_document_path becomes the first
        /// folder the download helpers added to jobImportFolder, but only on Success with at least
        /// one folder; otherwise it stays "".
        /// </summary>
        public ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references)
        {
            // An out parameter must be assigned on every path, including the early returns and the
            // outer catch. Setting it first means those paths return "".
            returned_document_path = "";

            try
            {
                // Both settings are parsed before any session is opened. A bad value, such as an
                // unknown search filter, therefore fails through the outer catch without
                // contacting the server.
                var connection_options = Connector.ParseConnectionSettings(context, connection_settings);
                var download_options = ParseEmailDownloadOptions(context, import_documents_settings, files_to_import);

                var jobImportFolder = new List<string>();
                var exportFolders = new List<string>();

                // Cancel is only the starting value; each branch below overwrites it with the
                // helper's result.
                var importActionResult = ActionResult.Cancel;
                // The using block disposes the session on every exit, including the early returns
                // from the subfolder prompt.
                using (var imap = new ImapSession(context))
                {
                    // If we are prompting the user for a subfolder, get the user's selection and overwrite the Mailbox property
                    if (import_documents_settings[PROMPT_FOR_SUBFOLDER].Checked)
                    {
                        // This inner catch reports any failure while connecting, listing or
                        // prompting as a subfolder error, instead of the generic message from the
                        // outer catch.
                        try
                        {
                            var error_message = "";
                            // The connection is only made here when prompting; the download
                            // helpers receive the session and the connection options either way.
                            if (!imap.Connect(connection_options, out error_message))
                            {
                                context.LogUserErrorMessage("Unable to connect to IMAP server");
                                return ActionResult.Failure;
                            }

                            // Append a '/' to set the search path incase the user selected the root of the mailbox
                            var search_path = download_options.Mailbox.TrimEnd('/') + '/';
                            // The "%" pattern asks LIST for one hierarchy level below search_path.
                            // The prefix is cut off for display and the names are sorted. For
                            // example, with Mailbox "Inbox" the search path is "Inbox/", and
                            // "Inbox/Invoices" is shown as "Invoices".
                            var currentSubfolderNames = imap.GetMailboxesAndFolders(search_path, "%").Select(i => i.Substring(search_path.Length)).OrderBy(i => i).ToList();

                            // Only Success carries on; any other result from the list form is
                            // treated as the user cancelling.
                            if (context.FormTools.ShowChooseFromListForm("Select Subfolder", "", currentSubfolderNames, "", out var selected_folder, "", context.OwnerWindow) == ActionResult.Success)
                            {
                                // Re-append the search path to the user selected value to give us a full path for the mailbox (search path portion was removed for display)
                                var selected_mailbox = search_path + selected_folder;
                                // The chosen subfolder replaces the Mailbox value from the
                                // settings, for this run only.
                                context.LogDebugMessage(LogLevel.DebugDetail, $"Setting Mailbox = '{selected_mailbox}'");
                                download_options.Mailbox = selected_mailbox;
                            }
                            else
                            {
                                context.LogDebugMessage(LogLevel.DebugDetail, "User cancelled subfolder prompt");
                                // Returning Cancel skips the download completely.
                                return ActionResult.Cancel;
                            }
                        }
                        catch (Exception ex)
                        {
                            context.LogUserErrorMessage($"Get subfolders failed. Error={ex.Message}");
                            return ActionResult.Failure;
                        }
                    }

                    // Replace placeholders in the mailbox and subfolder since now we have selected Mailbox
                    download_options.MoveToMailbox = ImapUtil.ReplaceMailboxPlaceholders(context, download_options.MoveToMailbox, download_options.Mailbox, "/");
                    // Replacement has to happen after Mailbox is final, since the subfolder prompt
                    // may have just changed it. The separator argument differs: "/" for the IMAP
                    // path to move emails to, and a backslash for the local filesystem subfolder.
                    download_options.FilesystemSubfolder = ImapUtil.ReplaceMailboxPlaceholders(context, download_options.FilesystemSubfolder, download_options.Mailbox, @"\");

                    if (import_documents_settings[SELECT_EMAILS_PROPERTY_ID].Checked)
                    {
                        // The saved layout is loaded so the form reopens as the user last left it.
                        var formSettings = ParseSelectEmailsFormSettings(context, import_documents_settings);
                        importActionResult = ImapUtil.SelectAndDownloadEmails(context, imap, connection_options, download_options, formSettings, target_folder, jobImportFolder, exportFolders);

                        context.LogDebugMessage(LogLevel.DebugDetail, "Saving Select Emails form settings");
                        // This runs whatever the import result was, so the layout is stored even
                        // when the user cancelled or the download failed.
                        ApplySelectEmailsFormSettings(context, import_documents_settings, formSettings);
                    }
                    else
                    {
                        // Without the selection form, the helper decides which emails to download
                        // from the options alone, for example the count limit and the search
                        // filter.
                        importActionResult = ImapUtil.DownloadAvailableEmails(context, imap, connection_options, download_options, target_folder, jobImportFolder, exportFolders);
                    }
                }


                // Success with an empty folder list still returns Success, but with an empty path.
                if (importActionResult == ActionResult.Success && jobImportFolder.Any())
                {
                    returned_document_path = jobImportFolder.First();

                    context.LogDebugMessage(LogLevel.DebugDetail, $"Returning path '{returned_document_path}'");
                }

                return importActionResult;
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and the user sees only its message.
                context.LogException(LogLevel.Error, ex, false);
                context.LogUserErrorMessage("ImportDocuments Ex: " + ex.Message);
                return ActionResult.Failure;
            }

        }

        /// <summary>
        /// Registers every setting in display order and always returns true. The browse handler is
        /// attached here so that OnSettingBrowsing handles the Browse buttons of the settings added
        /// below.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings import_documents_settings)
        {
            // Attach event handler to the setting controller
            import_documents_settings.SettingBrowsing += OnSettingBrowsing;

            // Defaults to "Inbox", which ParseEmailDownloadOptions reads as the starting mailbox
            // before any subfolder prompt.
            import_documents_settings.AddBrowseSetting(MAILBOX_PROPERTY_ID, MAILBOX_PROPERTY_ID, "Specify the IMAP mailbox to download emails from, default is Inbox",
                ConnectorBrowseButtons.Browse, ConnectorEditModes.Editable, "Inbox", "", "");
            import_documents_settings.AddCheckBoxSetting(PROMPT_FOR_SUBFOLDER, "Prompt for subfolder", "Prompt user to select subfolder to import emails from", "true", "false", false, "", "");
            // Defaults to "Deleted Items"; the description says a blank value deletes processed
            // emails instead of moving them.
            import_documents_settings.AddBrowseSetting(MOVE_TO_MAILBOX_PROPERTY_ID, "Move to mailbox", "Specify the IMAP mailbox to move the email to after processing, or leave blank to delete the email",
                ConnectorBrowseButtons.Browse, ConnectorEditModes.Editable, "Deleted Items", "", "");
            import_documents_settings.AddCheckBoxSetting(SELECT_EMAILS_PROPERTY_ID, "Select emails to download", "Check to prompt the user for which email messages to process", "true", "false", false, "", "");
            // The chosen name is turned back into a DownloadAttachmentTypes value by
            // CleanImportTypeExtensions.
            import_documents_settings.AddListSetting(DOWNLOAD_ATTACHMENTS_FILTER_ID, "Download attachments filter", "Select 'Import Types Only' to only download file types this Job can import, otherwise select 'All' to download all file types", ConnectorEditModes.NotEditable, DownloadAttachmentTypesConverter.ToName(DownloadAttachmentTypes.ImportTypesOnly), DownloadAttachmentTypesConverter.GetNames(), "", "");
            import_documents_settings.AddListSetting(SEARCH_RESULT_FILTER, "Email search filter", "Optionally restrict email search results using this filter", ConnectorEditModes.NotEditable, SEARCH_RESULT_FILTER_NONE, _searchResultFilterMap.Keys, "", "");
            // The default "0" means unlimited, per the description. ParseEmailDownloadOptions uses
            // -1 when the text can't be read as an Int32.
            import_documents_settings.AddTextSetting(EMAIL_DOWNLOAD_LIMIT_ID, "Download count limit", "Specify the maximum number of emails to display/download, default is 0 for unlimited", ConnectorTextBoxValidations.Numeric, "0", "", "");
            import_documents_settings.AddTextSetting(EMAIL_DOCUMENT_BASE_NAME_ID, "Document basename", "Specify the base name to use when downloading the email or attachments (supported placeholders include <<Email:ToAddress>>, <<Email:Subject>>, <<Attachment:Base>>, and <<Attachment:Number>>)", ConnectorTextBoxValidations.NoValidation, "", "", "");
            import_documents_settings.AddCheckBoxSetting(CREATE_XML_PROPERTY_ID, "Create index from headers", "Generate an XML index file from the email header that can be used to populate fields in KFI", "true", "false", false, "", "");
            // Unlike most settings, this one and the next pass CREATE_XML_PROPERTY_ID in that
            // argument instead of an empty string.
            import_documents_settings.AddCheckBoxSetting(CONVERT_HTML_BODY_TO_XML_PROPERTY_ID, "Convert HTML body to XML", "Convert HTML body to XML when inserting it into the XML index file", "true", "false", false, CREATE_XML_PROPERTY_ID, "");
            import_documents_settings.AddTextSetting(HTML_TAGS_TO_REMOVE_PROPERTY_ID, "HTML tags to remove", "Enter the name of the HTML tags to remove when converting the HTML body to XML (for example, \"img;br;script\")", ConnectorTextBoxValidations.NoValidation, "", CREATE_XML_PROPERTY_ID, "");
            import_documents_settings.AddCheckBoxSetting(CREATE_EML_PROPERTY_ID, "Generate .eml file from email", "Generates an .eml file from the email body and TIFF/PDF attachments", "true", "false", false, "", "");
            import_documents_settings.AddTextSetting(FILESYSTEM_SUBFOLDER, "Filesystem subfolder", "The subfolder to use in the Job's import directory, or leave blank to not use a subfolder", ConnectorTextBoxValidations.NoValidation, "", "", "");
            // The five layout settings that follow store the Select Emails form state. -1 is the
            // "not set" value for the splitter distance and the sort column.
            import_documents_settings.AddTextSetting(SELECT_EMAILS_SPLITTER_DISTANCE_ID, "Select Emails Form - Splitter Distance", "", ConnectorTextBoxValidations.NoValidation, "-1", "", "");
            import_documents_settings.AddTextSetting(SELECT_EMAILS_SORT_COLUMN, "Select Emails Form - Sort Column", "", ConnectorTextBoxValidations.NoValidation, "-1", "", "");
            import_documents_settings.AddCheckBoxSetting(SELECT_EMAILS_SORT_ASCENDING, "Select Emails Form - Sort Ascending", "", "true", "false", true, "", "");
            import_documents_settings.AddTextSetting(SELECT_EMAILS_COLUMN_WIDTHS, "Select Emails Form - Column Widths", "", ConnectorTextBoxValidations.NoValidation, "", "", "");
            import_documents_settings.AddTextSetting(SELECT_EMAILS_FORM_POSITION, "Select Emails Form - Position", "", ConnectorTextBoxValidations.NoValidation, "", "", "");

            // These are hidden because the form writes them through ApplySelectEmailsFormSettings
            // rather than the user editing them.
            import_documents_settings[SELECT_EMAILS_SPLITTER_DISTANCE_ID].Visible = false;
            import_documents_settings[SELECT_EMAILS_SORT_COLUMN].Visible = false;
            import_documents_settings[SELECT_EMAILS_SORT_ASCENDING].Visible = false;
            import_documents_settings[SELECT_EMAILS_COLUMN_WIDTHS].Visible = false;
            import_documents_settings[SELECT_EMAILS_FORM_POSITION].Visible = false;

            return true;
        }



        #endregion

        #region Private methods

        /// <summary>
        /// Builds the form layout from the hidden settings. Numbers that can't be read fall back to
        /// -1, and the column widths are split from the stored text.
        /// </summary>
        private static SelectEmailsFormSettings ParseSelectEmailsFormSettings(IContext context, ISettings import_document_settings)
        {
            var result = new SelectEmailsFormSettings();

            result.SplitterDistance = import_document_settings[SELECT_EMAILS_SPLITTER_DISTANCE_ID].ValueAsInt32(-1);
            result.SortColumn = import_document_settings[SELECT_EMAILS_SORT_COLUMN].ValueAsInt32(-1);
            result.SortAscending = import_document_settings[SELECT_EMAILS_SORT_ASCENDING].Checked;
            result.ColumnWidths = import_document_settings[SELECT_EMAILS_COLUMN_WIDTHS].Value.SplitLongArray();

            // A fresh WindowPosition is kept when the stored text is empty or can't be read.
            result.FormPosition = new WindowPosition();
            try
            {
                if (!String.IsNullOrEmpty(import_document_settings[SELECT_EMAILS_FORM_POSITION].Value))
                {
                    result.FormPosition.ReadFromString(import_document_settings[SELECT_EMAILS_FORM_POSITION].Value);
                }
            }
            catch (Exception ex)
            {
                // A stored position that can't be read is only logged as a warning, so it never
                // stops the import.
                context.LogException(LogLevel.Warning, ex, false);
            }
            return result;
        }

        /// <summary>
        /// Does the reverse of ParseSelectEmailsFormSettings, writing each layout value back as
        /// text under the same ids.
        /// </summary>
        private static void ApplySelectEmailsFormSettings(IContext context, ISettings import_document_settings, SelectEmailsFormSettings form_settings)
        {
            import_document_settings[SELECT_EMAILS_SPLITTER_DISTANCE_ID].Value = form_settings.SplitterDistance.ToString();
            import_document_settings[SELECT_EMAILS_SORT_COLUMN].Value = form_settings.SortColumn.ToString();
            import_document_settings[SELECT_EMAILS_SORT_ASCENDING].Checked = form_settings.SortAscending;
            // The widths are joined with commas for SplitLongArray to read back on the next run.
            import_document_settings[SELECT_EMAILS_COLUMN_WIDTHS].Value = string.Join(",", form_settings.ColumnWidths.NonNull());
            import_document_settings[SELECT_EMAILS_FORM_POSITION].Value = form_settings.FormPosition.WriteToString();
        }

        /// <summary>
        /// Copies the job settings into an EmailDownloadOptions. Mailbox, MoveToMailbox and
        /// FilesystemSubfolder get context placeholders replaced here; ImportDocuments later
        /// replaces the mailbox placeholders in the last two. DocumentBaseName is copied as it is.
        /// </summary>
        private static EmailDownloadOptions ParseEmailDownloadOptions(IContext context, ISettings import_document_settings, IEnumerable<string> files_to_import)
        {
            var options = new EmailDownloadOptions();

            options.Mailbox = context.ReplacePlaceholders(import_document_settings[MAILBOX_PROPERTY_ID].Value);
            options.MoveToMailbox = context.ReplacePlaceholders(import_document_settings[MOVE_TO_MAILBOX_PROPERTY_ID].Value);
            // -1 is used when the setting text is not a valid Int32; the setting's own default "0"
            // is passed through unchanged.
            options.DownloadCountLimit = import_document_settings[EMAIL_DOWNLOAD_LIMIT_ID].ValueAsInt32(-1);
            options.DocumentBaseName = import_document_settings[EMAIL_DOCUMENT_BASE_NAME_ID].Value;
            options.CreateEmailIndexFile = import_document_settings[CREATE_XML_PROPERTY_ID].Checked;
            options.ConvertHtmlBodyToXml = import_document_settings[CONVERT_HTML_BODY_TO_XML_PROPERTY_ID].Checked;
            // The tag list is split on ';'. For example, "img;br;script" gives three names, a null
            // value gives null, and an empty value gives one empty entry.
            options.HtmlTagsToRemove = import_document_settings[HTML_TAGS_TO_REMOVE_PROPERTY_ID].Value?.Split(';');
            options.GenerateEmlFile = import_document_settings[CREATE_EML_PROPERTY_ID].Checked;
            options.AllowedAttachments = CleanImportTypeExtensions(import_document_settings, files_to_import);
            // The indexer throws if the stored text is not one of the three keys, and
            // ImportDocuments turns that into Failure.
            options.SearchResultFilter = _searchResultFilterMap[import_document_settings[SEARCH_RESULT_FILTER].Value];
            options.FilesystemSubfolder = context.ReplacePlaceholders(import_document_settings[FILESYSTEM_SUBFOLDER].Value);

            return options;
        }

        /// <summary>
        /// With Import Types Only, the job's import patterns go to ReplaceAcrossArray with "*." as
        /// the text to replace with "". Any other filter choice returns null.
        /// </summary>
        private static string[] CleanImportTypeExtensions(ISettings import_documents_settings, IEnumerable<string> files_to_import)
        {
            var download_attachments_filter = DownloadAttachmentTypesConverter.FromName(import_documents_settings[DOWNLOAD_ATTACHMENTS_FILTER_ID].Value);
            if (download_attachments_filter == DownloadAttachmentTypes.ImportTypesOnly)
                return ArrayUtil.ReplaceAcrossArray(files_to_import?.ToArray(), "*.", "");
            else
                return null;
        }

        /// <summary>
        /// Handles a Browse click on either mailbox setting by connecting with the current
        /// connection settings and letting the user pick from every mailbox. e.Cancel is false only
        /// when a mailbox was chosen. Settings other than the two mailbox ids skip straight to the
        /// final cancel.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                var imapSettings = Connector.ParseConnectionSettings(e.Context, e.ConnectionSettings);
                
                if (e.CurrentSetting.Id == MAILBOX_PROPERTY_ID || e.CurrentSetting.Id == MOVE_TO_MAILBOX_PROPERTY_ID)
                {
                    using (var imap = new ImapSession(e.Context))
                    {

                        var error_message = "";
                        // Errors are shown in a message box because this runs while the settings
                        // are being edited, not during a job.
                        if (!imap.Connect(imapSettings, out error_message))
                        {
                            MessageBox.Show(error_message, "Unable to connect to IMAP server", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // Returning here skips the final line, so Cancel has to be set
                            // explicitly.
                            e.Cancel = true;
                            return;
                        }

                        switch (e.CurrentSetting.Id)
                        {
                            case MAILBOX_PROPERTY_ID:
                            case MOVE_TO_MAILBOX_PROPERTY_ID:
                                // List IMAP mailbox setting browsing
                                try
                                {
                                    // The "*" pattern lists mailboxes at every depth from the
                                    // root, unlike the one-level "%" used in the subfolder prompt.
                                    // The list is sorted before it is shown.
                                    var mailboxes = imap.GetMailboxesAndFolders("", "*");
                                    mailboxes.Sort();

                                    // The setting's current value is passed to the list form along
                                    // with the mailbox list.
                                    if (e.Context.FormTools.ShowChooseFromListForm("IMAP Mailboxes", "", mailboxes, e.CurrentSetting.Value, out string imap_mailbox, "", e.Context.OwnerWindow) == ActionResult.Success)
                                    {
                                        // This is the only path that supplies a new value and
                                        // clears Cancel.
                                        e.NewValue = imap_mailbox;
                                        e.Cancel = false;
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A listing failure is both shown to the user and logged, then
                                    // falls through to the final cancel.
                                    MessageBox.Show(ex.Message, "List IMAP Mailboxes Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    e.Context.LogException(LogLevel.Error, ex, false);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the listing step, such as parsing the connection settings, are
                // only logged.
                e.Context.LogException(LogLevel.Error, ex, false);
            }

            // Every path that did not return with a chosen mailbox ends here and reports the
            // browse as cancelled.
            e.Cancel = true;
        }

        #endregion

    }
}
