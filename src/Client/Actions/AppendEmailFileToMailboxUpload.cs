/*
 * Offers the same mailbox append as an upload step, but the target mailbox is an upload field
 * rather than a fixed action setting. GetBuiltinUploadFields declares a string field named
 * Mailbox. BrowseStaticFieldValue connects to the server and, for that field, lets the user pick
 * from the sorted mailbox list. UploadDocument connects again and appends the document file to the
 * mailbox held in the field. No action settings or custom fields are defined. Each method opens
 * and disposes its own ImapSession, and each exception is logged and mapped to ActionResult.Error.
 */
using System;
using System.Windows.Forms;
using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Client.Actions.Upload;
using EzeScan.Connectors.Sdk.Core;
using ImapConnector.Imap;

namespace ImapConnector.Client.Actions
{
    [ActionDescriptor("AppendEmailFileToMailbox", "Append Email File to Mailbox", Description = "Appends the upload document as an email to an IMAP mailbox. The upload document must be of mime type RFC-822.")]
	public class AppendEmailFileToMailboxUpload : IUploadDocument,   // The AppendEmailFileToMailbox action can work in an Upload.
                                                  IActionProvider
    {
        private const string MAILBOX = "Mailbox";
        /// <summary>
        /// This is the only type offered for the Mailbox field, and it is also passed as that
        /// field's default type.
        /// </summary>
        private const string STRING_FIELD_TYPE = "String";
        private static readonly string[] FIELD_TYPES = {STRING_FIELD_TYPE };

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // Returns true without adding settings, because the mailbox is supplied per upload
            // through the field rather than through action settings.
            return true;
        }

        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Registers the field that UploadDocument later reads by the same MAILBOX name, so the
            // two must stay in step.
            upload_field_set.AddField(MAILBOX, "", true, FIELD_TYPES, STRING_FIELD_TYPE);
            return ActionResult.Success;
        }

        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // Returns NotImplemented rather than an empty set; Mailbox is the only field this
            // action declares.
            return ActionResult.NotImplemented;
        }

        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name,
            ref string field_value)
        {
            try
            {
                EmailConnectionOptions imap_options = Connector.ParseConnectionSettings(context, connection_settings);

                using (ImapSession imap = new ImapSession(context))
                {
                    string error_message;
                    // A connection failure is reported through the user log rather than a message
                    // box, and the browse ends with Error.
                    if (!imap.Connect(imap_options, out error_message))
                    {
                        context.LogUserErrorMessage(error_message);
                        return ActionResult.Error;
                    }

                    // Browsing any other field still connects first, then returns NotImplemented.
                    if (field_name == MAILBOX)
                        return OnBrowseMailbox(context, imap, ref field_value);

                    return ActionResult.NotImplemented;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        private static ActionResult OnBrowseMailbox(IContext context, ImapSession imap_connection, ref string field_value)
        {
            try
            {
                System.Collections.Generic.List<string> mailboxes = imap_connection.GetMailboxesAndFolders();
                // The list is sorted with the default comparer before display, so a server list of
                // Sent, INBOX, Archive appears as Archive, INBOX, Sent.
                mailboxes.Sort();

                string value_to_select;
                // field_value is passed in as the current value and is overwritten only when the
                // picker returns Success; any other result returns NotImplemented and leaves
                // field_value as it was.
                if (context.FormTools.ShowChooseFromListForm("IMAP Mailboxes", "", mailboxes, field_value, out value_to_select, "",
                    context.OwnerWindow) == ActionResult.Success)
                {
                    field_value = value_to_select;
                    return ActionResult.Success;
                }

                return ActionResult.NotImplemented;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path,
            string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                EmailConnectionOptions imap_options = Connector.ParseConnectionSettings(context, connection_settings);

                using (ImapSession imap = new ImapSession(context))
                {
                    string error_message;
                    if (!imap.Connect(imap_options, out error_message))
                    {
                        context.LogUserErrorMessage(error_message);
                        return ActionResult.Error;
                    }

                    // The mailbox is read from this upload's field set, so each upload can name a
                    // different mailbox; the value is passed to the append exactly as read.
                    string mailbox = upload_field_set.Fields[MAILBOX].Value;
                    if (imap.AppendEmlToMailbox(document_path, mailbox, out error_message))
                        return ActionResult.Success;

                    context.LogUserErrorMessage(error_message);
                    return ActionResult.Error;
                }
            }
            catch (Exception ex)
            {
                // This block catches failures from settings parsing, connecting and appending
                // alike; the full exception is logged while only its message reaches the user.
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
