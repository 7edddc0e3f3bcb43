/*
 * Runs each connector action end to end. Each test seeds its own user's mailboxes through
 * ImapServer, builds a Host from setting values and runs an action. It then checks the files
 * written to a fresh temporary folder, the mailbox subjects left on the server and, for some
 * tests, the values or user errors the host kept. xUnit builds the class anew for each test, so
 * each test has its own user while all tests share the server. Console input is replaced where the
 * host's context prompts for a choice, and a Windows Forms timer answers the one form that
 * appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Core;
using ImapConnector.Client;
using ImapConnector.Forms;
using ImapConnector.Types;
using MimeKit;
using Xunit;

namespace ImapConnector.Tests
{
    /// <summary>Each job run through the host example, as the host joins the connector, against Dovecot.</summary>
    [Collection("server")]
    public class JobTests
    {
        private readonly ImapServer _server;
        private readonly string _user;

        /// <summary>
        /// Called once per test, so _user is a new user whose mailboxes only this test touches.
        /// </summary>
        public JobTests(ImapServer server)
        {
            _server = server;
            _user = server.NewUser();
        }

        /// <summary>
        /// Each call gives a new empty folder, so Files sees only what one run wrote.
        /// </summary>
        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "imapconnector-out-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Lists every file below folder, relative to it: folder/Inbox/Invoice-1.pdf gives
        /// "Inbox/Invoice-1.pdf". The list is sorted so assertions do not depend on directory
        /// order.
        /// </summary>
        private static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => f.Substring(folder.Length + 1)).OrderBy(f => f).ToArray();

        /// <summary>
        /// A new Host per call, so settings written back by one run do not reach the next; a null
        /// setting_id runs the action itself instead of a browse.
        /// </summary>
        private ActionResult Run(string action, string argument, out string result_value, params string[] values)
        {
            return _server.NewHost(_server.Values(_user, values)).Run(action, argument, null, out result_value);
        }

        [Fact]
        public void Setup_loads_the_connector_its_connection_settings_and_five_actions()
        {
            // SecurityType is a connection setting, so ParseConnectionSettings must map "Implicit
            // SSL/TLS" to SecurityTypes.ImplicitSSLTLS and read Port back as the number the server
            // listens on.
            var host = _server.NewHost(_server.Values(_user, "SecurityType=Implicit SSL/TLS"));

            Assert.Equal("IMAP", host.Connector.Id);
            // Actions.Types lists the action interfaces that RegisterActions gave
            // ConnectorActions, in the order asserted here.
            Assert.Equal(new[] { typeof(IJobImportDocuments), typeof(IJobOutputDocument), typeof(IRoutingImportDocuments), typeof(IRoutingOutputDocument), typeof(IUploadDocument) }, host.Actions.Types);
            Assert.Equal(new[] { "Server", "Port", "Username", "Password", "SecurityType" }, host.ConnectionSettings.All.Select(s => s.Id));
            var options = Connector.ParseConnectionSettings(host.Context, host.ConnectionSettings);
            Assert.Equal(("localhost", _server.Port, _user, ImapServer.PASSWORD, SecurityTypes.ImplicitSSLTLS), (options.Server, options.Port, options.Username, options.Password, options.SecurityType));
        }

        [Fact]
        public void Job_import_saves_the_import_type_attachments_with_their_index_and_moves_the_emails()
        {
            var invoice = ImapServer.Email("Invoice", "scan.pdf", "notes.txt", "logo.png");
            ((Multipart)invoice.Body).Add(new MimePart("application", "octet-stream") { Content = new MimeContent(new MemoryStream(new byte[1])), ContentDisposition = new ContentDisposition() });   // no filename
            // Of the three named attachments and the nameless part, only scan.pdf and notes.txt
            // match ImportTypes "*.pdf;*.txt", so they become documents 1 and 2, while the index
            // count still reads 4.
            _server.Append(_user, "INBOX", invoice, ImapServer.Email("No attachments"));
            var folder = NewFolder();

            // <<Attachment:Number>> numbers the imported attachments, <<MAILBOX>> in
            // FilesystemSubfolder puts the files under "Inbox", and CreateEmailIndexFile adds an
            // .xml with the same base name next to each document.
            var result = Run("job-import", folder, out var returned, "EmailDocumentBaseName=<<Email:Subject>>-<<Attachment:Number>>", "CreateEmailIndexFile=true", "FilesystemSubfolder=<<MAILBOX>>");

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "Inbox/Invoice-1.pdf", "Inbox/Invoice-1.xml", "Inbox/Invoice-2.txt", "Inbox/Invoice-2.xml" }, Files(folder));
            // The returned value is the path of the first document.
            Assert.Equal(Path.Combine(folder, "Inbox", "Invoice-1.pdf"), returned);
            Assert.Equal("content of scan.pdf", File.ReadAllText(returned));
            var index = XDocument.Load(Path.Combine(folder, "Inbox", "Invoice-1.xml")).Root;
            Assert.Equal(("Invoice", "bob@example.com", "4", "scan.pdf; notes.txt", "Body of Invoice"),
                (index.Element("subject").Value, index.Element("from").Element("address").Value, index.Element("attachments").Element("count").Value, index.Element("importattachments").Element("names").Value, index.Element("body").Value));
            // Both emails, including the one without attachments, leave INBOX for "Deleted Items"
            // when no MoveToMailbox is given.
            Assert.Empty(_server.Subjects(_user, "INBOX"));
            Assert.Equal(new[] { "Invoice", "No attachments" }, _server.Subjects(_user, "Deleted Items"));
        }

        [Fact]
        public void Job_import_applies_the_search_filter_and_count_limit_and_the_All_attachments_filter()
        {
            _server.Append(_user, "INBOX", ImapServer.Email("No attachments"), ImapServer.Email("First", "a.pdf", "logo.png"), ImapServer.Email("Second", "b.pdf"));
            var folder = NewFolder();

            // DownloadAttachmentsFilter=All saves logo.png although ImportTypes names only *.pdf
            // and *.txt, and <<Attachment:Base>> names each file after its attachment without the
            // extension.
            var result = Run("job-import", folder, out _, "SearchResultFilter=Has Attachments", "DownloadCountLimit=2", "DownloadAttachmentsFilter=All", "CreateEmailIndexFile=true", "EmailDocumentBaseName=<<Attachment:Base>>");

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(new[] { "a.pdf", "a.xml", "logo.png", "logo.xml" }, Files(folder));
            // The index of logo lists both attachments imported from its email, joined with "; ".
            Assert.Equal("a.pdf; logo.png", XDocument.Load(Path.Combine(folder, "logo.xml")).Root.Element("importattachments").Element("names").Value);
            // Only "First" is imported and moved; "No attachments" and "Second" stay in INBOX.
            Assert.Equal(new[] { "No attachments", "Second" }, _server.Subjects(_user, "INBOX"));
        }

        [Fact]
        public void Job_import_generates_an_eml_file_with_an_index_whose_html_body_is_converted()
        {
            var email = ImapServer.Email("News");
            // Replaces the body with one HTML part, so the index body comes from HTML that
            // ConvertHtmlBodyToXml turns into XML and from which HtmlTagsToRemove drops the script
            // element.
            email.Body = new TextPart("html") { Text = "<html><body><p>Hello</p><script>track()</script></body></html>" };
            _server.Append(_user, "INBOX", email);
            var folder = NewFolder();

            var result = Run("job-import", folder, out var returned, "CreateEmlFileFromEmail=true", "CreateEmailIndexFile=true", "ConvertHtmlBodyToXml=true", "HtmlTagsToRemove=script", "EmailDocumentBaseName=<<Email:Subject>>");

            Assert.Equal(ActionResult.Success, result);
            // With CreateEmlFileFromEmail the returned document is the .eml, named after the
            // subject.
            Assert.Equal(Path.Combine(folder, "News.eml"), returned);
            var saved = MimeMessage.Load(returned);
            // The saved .eml carries an X-Unsent header with the value "0".
            Assert.Equal(("News", "0"), (saved.Subject, saved.Headers["X-Unsent"]));
            var body = XDocument.Load(Path.Combine(folder, "News.xml")).Root.Element("body").Value;
            Assert.Contains("<body><p>Hello</p></body>", body);
            Assert.DoesNotContain("script", body);
        }

        [Fact]
        public void Job_import_with_prompt_for_subfolder_imports_the_chosen_subfolder_or_cancels()
        {
            _server.CreateMailbox(_user, "Scans");
            _server.CreateMailbox(_user, "Faxes");
            _server.Append(_user, "INBOX/Scans", ImapServer.Email("Scanned", "s.pdf"));
            var folder = NewFolder();
            // Per the assert below, MoveToMailbox "<<MAILBOX>>/Faxes" is expected to put the email
            // in "INBOX/Faxes".
            var values = new[] { "PromptForSubfolder=true", "EmailDocumentBaseName=<<Attachment:Base>>", "MoveToMailbox=<<MAILBOX>>/Faxes" };

            // The host's console chooser reads this line. An empty answer is not a number in
            // range, so the choice counts as cancelled and the run gives Cancel.
            Console.SetIn(new StringReader("\n"));
            Assert.Equal(ActionResult.Cancel, Run("job-import", folder, out _, values));
            Console.SetIn(new StringReader("2\n"));   // 1. Faxes 2. Scans
            Assert.Equal(ActionResult.Success, Run("job-import", folder, out _, values));

            // Only s.pdf is there, so the cancelled run wrote nothing.
            Assert.Equal(new[] { "s.pdf" }, Files(folder));
            Assert.Equal(new[] { "Scanned" }, _server.Subjects(_user, "INBOX/Faxes"));
        }

        [Fact]
        public void Job_import_with_select_emails_downloads_the_chosen_email_and_keeps_the_form_settings()
        {
            _server.Append(_user, "INBOX", ImapServer.Email("Keep", "keep.pdf"), ImapServer.Email("Pick me", "pick.pdf"));
            var folder = NewFolder();
            // The form reads the sort settings (column 0, descending). The column, splitter and
            // position values it leaves end up in host.Values through Run's write-back, as the
            // asserts below check.
            var host = _server.NewHost(_server.Values(_user, "SelectEmailsToImport=true", "EmailDocumentBaseName=<<Attachment:Base>>", "SelectEmailsSortColumn=0", "SelectEmailsSortAscending=false"));
            string first_listed = null;
            // A Windows Forms timer raises Tick through this thread's message loop, so it acts
            // while Run has the form open. It polls every 200 ms until both emails are listed.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.OfType<SelectEmails_Form>().FirstOrDefault();
                var list = (ListView)form?.Controls.Find("listViewEmails", true).FirstOrDefault();
                if (list == null || list.Items.Count < 2)
                    return;
                // Stopped first so the accept button is clicked only once.
                timer.Stop();
                first_listed = list.Items[0].Text;
                list.Items.Cast<ListViewItem>().First(item => item.Text == "Pick me").Selected = true;
                form.AcceptButton.PerformClick();
            };
            timer.Start();

            var result = host.Run("job-import", folder, null, out _);

            Assert.Equal(ActionResult.Success, result);
            // Descending by subject puts "Pick me" before "Keep", as P follows K.
            Assert.Equal("Pick me", first_listed);   // sorted by subject, descending, as saved
            Assert.Equal(new[] { "pick.pdf" }, Files(folder));
            // The email that was not chosen stays in INBOX.
            Assert.Equal(new[] { "Keep" }, _server.Subjects(_user, "INBOX"));
            // Five column widths, comma separated.
            Assert.Equal("260,200,130,80,80", host.Values["SelectEmailsColumnWidths"]);
            Assert.True(int.Parse(host.Values["SelectEmailsSplitterDistance"]) > 0);
            Assert.NotEmpty(host.Values["SelectEmailsFormPosition"]);
        }

        [Fact]
        public void Route_import_downloads_the_attachments()
        {
            _server.Append(_user, "INBOX", ImapServer.Email("Routed", "r.pdf"));
            var folder = NewFolder();

            var result = Run("route-import", folder, out var returned, "EmailDocumentBaseName=<<Email:Subject>>");

            Assert.Equal(ActionResult.Success, result);
            // The returned path is the single document, named after the subject with the
            // attachment's extension.
            Assert.Equal(Path.Combine(folder, "Routed.pdf"), returned);
            Assert.Equal(new[] { "Routed" }, _server.Subjects(_user, "Deleted Items"));
        }

        [Fact]
        public void Browse_lists_the_mailboxes_for_a_setting_and_for_the_upload_field()
        {
            var host = _server.NewHost(_server.Values(_user));

            // The chooser lists the user's mailboxes, here "Deleted Items" then "INBOX", and
            // answer 1 picks the first.
            Console.SetIn(new StringReader("1\n"));   // 1. Deleted Items 2. INBOX
            Assert.Equal(ActionResult.Success, host.Run("job-import", null, "Mailbox", out var chosen));
            Assert.Equal("Deleted Items", chosen);
            Console.SetIn(new StringReader("2\n"));
            // For upload, Mailbox is a field, so Run browses it through BrowseStaticFieldValue
            // rather than the setting's Browse event.
            Assert.Equal(ActionResult.Success, host.Run("upload", null, "Mailbox", out chosen));
            Assert.Equal("INBOX", chosen);
            // No input at all also cancels.
            Console.SetIn(new StringReader(""));
            Assert.Equal(ActionResult.Cancel, host.Run("route-output", null, "Mailbox", out _));
        }

        [Fact]
        public void Output_and_upload_append_the_eml_document_to_the_mailbox_and_refuse_an_empty_one()
        {
            var document = Path.Combine(NewFolder(), "document.eml");
            // WriteTo saves the MIME message as an .eml file, which is the document the output
            // actions append.
            ImapServer.Email("Appended", "a.pdf").WriteTo(document);

            Assert.Equal(ActionResult.Success, Run("job-output", document, out _, "Mailbox=INBOX"));
            Assert.Equal(ActionResult.Success, Run("upload", document, out _, "Mailbox=Deleted Items"));
            // "Mailbox=" sets an empty mailbox, which route-output refuses with Error and one user
            // error message.
            var host = _server.NewHost(_server.Values(_user, "Mailbox="));
            Assert.Equal(ActionResult.Error, host.Run("route-output", document, null, out _));

            Assert.Equal(new[] { "A valid mailbox is required." }, host.Context.UserErrorMessages);
            // Each mailbox holds one copy, so the refused run appended nothing.
            Assert.Equal(new[] { "Appended" }, _server.Subjects(_user, "INBOX"));
            Assert.Equal(new[] { "Appended" }, _server.Subjects(_user, "Deleted Items"));
        }
    }
}
