/*
 * Sends a finished document to an IMAP mailbox as an appended message, as an output step in a job
 * or in routing. At design time the Mailbox setting gets a browse button. Browsing parses the
 * connection settings, opens an ImapSession, lists the server's mailboxes and lets the user pick
 * one. At run time OutputDocument repeats the same parse-and-connect steps, reads the chosen
 * mailbox from the output settings and hands the document path to AppendEmlToMailbox. Each call
 * opens its own session and disposes it before returning, so no connection state is shared between
 * calls.
 */
using System;

using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Core;

using ImapConnector.Imap;

namespace ImapConnector.Client.Actions
{
    [ActionDescriptor("AppendEmailFileToMailbox", "Append Email File to Mailbox", Description = "Appends the output document as an email to an IMAP mailbox. The output document must be of mime type RFC-822.")]
	public class AppendEmailFileToMailboxOutput : IJobOutputDocument,  // The AppendEmailFileToMailbox action can work in a Job.
        IRoutingOutputDocument  // The AppendEmailFileToMailbox action can work in a SupplementaryIndex.
    {
        /// <summary>
        /// This one value is the setting's id and its label, and it is compared against the browsed
        /// setting's id, so changing it changes all three together.
        /// </summary>
        private const string MAILBOX = "Mailbox";

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            setting_definitions.AddBrowseSetting(MAILBOX, MAILBOX, "Append email to this mailbox.");
            // The handler is subscribed on the definitions object, so a browse of any setting
            // reaches OnBrowseSetting, which only checks the setting id after connecting.
            setting_definitions.SettingBrowsing += OnBrowseSetting;
            return true;
        }

        private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                EmailConnectionOptions imap_options = Connector.ParseConnectionSettings(e.Context, e.ConnectionSettings);

                using (ImapSession imap = new ImapSession(e.Context))
                {

                    string error_message;
                    // On a failed connect the error text is shown in a modal box and the browse is
                    // marked cancelled; the using block still disposes the session on this early
                    // return.
                    if (!imap.Connect(imap_options, out error_message))
                    {
                        System.Windows.Forms.MessageBox.Show(error_message, @"Unable to connect to IMAP server", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);

                        e.Cancel = true;
                        return;
                    }

                    // Only the Mailbox setting is handled; for any other id the session is opened
                    // and closed without changing e.
                    if (e.CurrentSetting.Id == MAILBOX)
                    {
                        OnBrowseMailbox(imap, e);
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing failures land here too: a blank or non-numeric port makes int.Parse
                // throw, and the exception is logged, shown to the user and turned into a
                // cancelled browse.
                e.Context.LogException(LogLevel.Error, ex);
                System.Windows.Forms.MessageBox.Show(ex.Message, @"Browse setting exception. Error=" + ex.Message);

                e.Cancel = true;
            }
        }

        private static void OnBrowseMailbox(ImapSession imap_connection, SettingBrowsingEventArgs e)
        {
            try
            {
                System.Collections.Generic.List<string> mailboxes = imap_connection.GetMailboxesAndFolders();
                // Sorting in place makes the picker show names alphabetically rather than in the
                // order the server listed them.
                mailboxes.Sort();

                string value_to_select;
                // Only a Success result from the picker writes the chosen name to e.NewValue; any
                // other result cancels the browse.
                if (e.Context.FormTools.ShowChooseFromListForm("IMAP Mailboxes", "", mailboxes, e.NewValue, out value_to_select, "", e.Context.OwnerWindow) == ActionResult.Success)
                    e.NewValue = value_to_select;
                else
                    e.Cancel = true;
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                System.Windows.Forms.MessageBox.Show(ex.Message, @"Browse mailbox exception. Error=" + ex.Message);

                e.Cancel = true;
            }
        }

        public ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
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

                    // The mailbox comes from the saved output settings rather than from the
                    // document, so every document through this step goes to the mailbox configured
                    // there.
                    string mailbox = output_settings[MAILBOX].Value;
                    // A null or empty mailbox is rejected only after the connection is already
                    // open, and the message goes to both the debug log and the user log.
                    if (string.IsNullOrEmpty(mailbox))
                    {
                        context.LogDebugMessage(LogLevel.Information, @"A valid mailbox is required.");
                        context.LogUserErrorMessage(@"A valid mailbox is required.");
                        return ActionResult.Error;
                    }

                    // The result depends only on the append; when it fails, the error text filled
                    // in by that call is passed to the user log.
                    if (imap.AppendEmlToMailbox(document_path, mailbox, out error_message))
                        return ActionResult.Success;

                    context.LogUserErrorMessage(error_message);
                    return ActionResult.Error;
                }
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }
    }
}
