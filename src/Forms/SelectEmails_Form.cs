/*
 * Lists the emails available on an IMAP server so the user can choose which to download, and
 * previews the body of the selected one. ShowSelectEmailsForm stores the options and session,
 * restores the saved position, column widths and sort from the settings object, then shows the
 * form modally and returns the chosen EmailItem tags through the ref array when the result is OK.
 * Once the form is shown, Connect and GetAvailableEmails run on a worker task, and the list is
 * filled afterwards unless closing has cancelled the load. FormClosing writes the splitter, sort,
 * widths and bounds back into the same settings object that the caller passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EzeScan.Connectors.Sdk.Common;
using EzeScan.Connectors.Sdk.Core;
using ImapConnector.Imap;

namespace ImapConnector.Forms
{
    /// <summary>
    /// Lists the emails available for download so that the user can pick the ones to download.
    /// </summary>
    internal partial class SelectEmails_Form : Form
    {
        // Sort key of each list column: Subject, From, Received, Attachments, Size
        private static readonly Func<EmailItem, IComparable>[] SORT_KEYS = { e => e.Subject ?? "", e => e.From ?? "", e => e.Received, e => e.NumAttachments, e => e.SizeInBytes };

        private readonly CancellationTokenSource _cancelLoad = new CancellationTokenSource();
        private IContext _context;
        private EmailConnectionOptions _connectionOptions;
        private EmailDownloadOptions _downloadOptions;
        private SelectEmailsFormSettings _formSettings;
        private ImapSession _imapSession;
        /// <summary>
        /// -1 means no sort, so SortEmails leaves the list in load order until a column is clicked
        /// or a saved column is restored.
        /// </summary>
        private int _sortColumn = -1;
        private bool _sortAscending = true;

        public SelectEmails_Form()
        {
            InitializeComponent();
        }

        public DialogResult ShowSelectEmailsForm(IContext context, EmailConnectionOptions connection_options, EmailDownloadOptions download_options, SelectEmailsFormSettings form_settings, ImapSession imap_session, ref EmailItem[] items)
        {
            _context = context;
            _connectionOptions = connection_options;
            _downloadOptions = download_options;
            _formSettings = form_settings;
            _imapSession = imap_session;

            // Empty bounds means nothing was saved, so the designer's CenterParent is kept; Manual
            // is required or the assigned Bounds would be overridden.
            if (!form_settings.FormPosition.Bounds.IsEmpty)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = form_settings.FormPosition.Bounds;
            }
            // Saved widths are applied only when there is one for each column; a null array or an
            // array of another length is ignored.
            if (form_settings.ColumnWidths?.Length == listViewEmails.Columns.Count)
            {
                for (var i = 0; i < form_settings.ColumnWidths.Length; i++)
                    listViewEmails.Columns[i].Width = form_settings.ColumnWidths[i];
            }
            _sortColumn = form_settings.SortColumn;
            _sortAscending = form_settings.SortAscending;

            // ShowDialog blocks until the form closes, and Load, Shown and FormClosing all run
            // inside it.
            var result = ShowDialog(context.OwnerWindow);
            // A form shown with ShowDialog is hidden on close, not disposed, so its selection can
            // still be read here; for Cancel or Abort, items is left unchanged.
            if (result == DialogResult.OK)
                items = listViewEmails.SelectedItems.Cast<ListViewItem>().Select(item => (EmailItem)item.Tag).ToArray();
            return result;
        }

        private void SelectEmails_Form_Load(object sender, EventArgs e)
        {
            // The splitter distance only holds once the form has its size
            if (_formSettings.SplitterDistance > 0)
                splitContainer.SplitterDistance = _formSettings.SplitterDistance;
        }

        /// <summary>
        /// Shown fires after the form is first displayed, so the status text is visible while the
        /// load runs without blocking the UI thread.
        /// </summary>
        private async void SelectEmails_Form_Shown(object sender, EventArgs e)
        {
            labelStatus.Text = "Loading emails ... Please Wait";
            string error_message = null;
            List<EmailItem> emails = null;
            bool loaded;
            try
            {
                var token = _cancelLoad.Token;
                // If Connect fails, && skips GetAvailableEmails and error_message keeps Connect's
                // text; if the token is already cancelled, Task.Run throws instead of starting.
                loaded = await Task.Run(() => _imapSession.Connect(_connectionOptions, out error_message)
                                              && _imapSession.GetAvailableEmails(_context, _downloadOptions, token, out emails, out error_message), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The await resumes on the UI thread; if the form closed in the meantime, return
            // before touching its controls.
            if (_cancelLoad.IsCancellationRequested)
                return;
            if (!loaded)
            {
                MessageBox.Show(this, error_message, "Unable to load emails", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Setting DialogResult closes the modal form, so the caller receives Abort.
                DialogResult = DialogResult.Abort;
                return;
            }

            foreach (var email in emails)
            {
                // Subitems follow the column order of SORT_KEYS; sorting reads the EmailItem in
                // Tag rather than this text, so Received sorts by date and Size by bytes.
                listViewEmails.Items.Add(new ListViewItem(new[] { email.Subject, email.From, email.Received.ToString("g"), email.NumAttachments.ToString(),
                    CommonFunctions.FormatByteValue(email.SizeInBytes, ByteFormats.Byte, "#,##0", "#,##0.0") }) { Tag = email });
            }
            SortEmails();
            labelStatus.Text = string.Format("{0} email(s) available", emails.Count);
        }

        private void listViewEmails_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Mirrors the designer's disabled OK button, so OK can never return an empty
            // selection.
            buttonOK.Enabled = listViewEmails.SelectedItems.Count > 0;

            // With nothing selected, email is null, so the text box is shown and cleared; with
            // several selected, only the first is previewed.
            var email = listViewEmails.SelectedItems.Cast<ListViewItem>().Select(item => (EmailItem?)item.Tag).FirstOrDefault();
            webBrowserBody.Visible = email?.UseHTMLFormat == true;
            textBoxBody.Visible = !webBrowserBody.Visible;
            if (webBrowserBody.Visible)
                webBrowserBody.DocumentText = new Ganss.Xss.HtmlSanitizer().Sanitize(email?.BodyText ?? "");   // the sender's HTML, without its scripts
            else
                textBoxBody.Text = email?.BodyText ?? "";
        }

        private void listViewEmails_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // A click on the column already sorted flips the direction, and any other column
            // starts ascending: with column 2 ascending, clicking 2 gives descending, then
            // clicking 3 gives ascending.
            _sortAscending = e.Column != _sortColumn || !_sortAscending;
            _sortColumn = e.Column;
            SortEmails();
        }

        private void SortEmails()
        {
            // Also guards against a saved column number outside the five keys.
            if (_sortColumn < 0 || _sortColumn >= SORT_KEYS.Length)
                return;
            var key = SORT_KEYS[_sortColumn];
            var direction = _sortAscending ? 1 : -1;
            // The direction multiplies the comparison result (1 or -1), and assigning a new sorter
            // makes the ListView re-sort at once.
            listViewEmails.ListViewItemSorter = Comparer<object>.Create((x, y) => direction * key((EmailItem)((ListViewItem)x).Tag).CompareTo(key((EmailItem)((ListViewItem)y).Tag)));
        }

        private void SelectEmails_Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stops a load that is still running, so the Shown handler returns without filling the
            // list.
            _cancelLoad.Cancel();

            _formSettings.SplitterDistance = splitContainer.SplitterDistance;
            _formSettings.SortColumn = _sortColumn;
            _formSettings.SortAscending = _sortAscending;
            _formSettings.ColumnWidths = listViewEmails.Columns.Cast<ColumnHeader>().Select(column => column.Width).ToArray();
            // When the form is maximised or minimised, Bounds is not its normal size, so
            // RestoreBounds saves the normal-state rectangle for the next time the form opens.
            _formSettings.FormPosition.Bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        }
    }
}
