/*
 * Wraps one Chilkat IMAP client to log in to a mail server, browse mailboxes, list candidate
 * messages, download messages to files and append EML files to a mailbox. Connect has to succeed
 * before the other calls, because every later method works on the same client object and on
 * whichever mailbox it last selected. Each listing or download call first selects the requested
 * mailbox, falling back to Inbox, then fetches messages by UID and hands them to ImapUtil for
 * filtering or file output. A message whose files were written is then optionally copied to
 * another mailbox and removed from the source by flagging and expunging. Paths from the user use
 * '/' and are translated to and from whatever separator the server reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Chilkat;
using ImapConnector.Types;
using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Common;
using EzeScan.Connectors.Sdk.Core;

namespace ImapConnector.Imap
{
    /// <summary>
    /// Keeps state between calls: the client object lives as long as the session, and the options
    /// of the last successful login decide whether Connect can reuse the open connection instead of
    /// opening a new one.
    /// </summary>
    internal class ImapSession : IDisposable
    {
        /// <summary>
        /// Passed to UnlockComponent when the client is created; a failed unlock is only logged.
        /// </summary>
        private const string UNLOCK_CODE = "YOUR_CHILKAT_UNLOCK_CODE";
        /// <summary>
        /// Applied to the client's ConnectTimeout on every Connect call, before the first attempt.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 10;
        /// <summary>
        /// Selected when the download options give a null, empty or whitespace-only mailbox.
        /// </summary>
        private const string DEFAULT_MAILBOX = "Inbox";
        /// <summary>
        /// Separator for every path the user supplies or receives; FixMailboxPathSeparator and
        /// GetMailboxesAndFolders convert between it and the server's separator.
        /// </summary>
        private const char PATH_SEPARATOR = '/';

        private readonly IContextBase _logger;
        /// <summary>
        /// The single client shared by every method. Settings such as PeekMode stay set across
        /// calls, which is why GetAvailableEmails restores whatever it changes.
        /// </summary>
        private Chilkat.Imap _imapConnection;
        /// <summary>
        /// Null until the first Connect. It holds the caller's options only after a completed
        /// login, and is replaced by an empty options object when a connect starts and on
        /// Disconnect, so only a finished login can be reused.
        /// </summary>
        private EmailConnectionOptions _connectOptions;

        public ImapSession(IContextBase logger)
        {
            // A null logger is rejected at once, because every method logs through it, including
            // the catch blocks.
            _logger = logger ?? throw new ArgumentNullException("logger");

            _imapConnection = new Chilkat.Imap();

            // A failed unlock does not stop construction; the error text is logged at Error level
            // and later calls still run on the same client.
            if (!_imapConnection.UnlockComponent(UNLOCK_CODE))
            {
                _logger.LogDebugMessage(LogLevel.Error, _imapConnection.LastErrorText);
                _imapConnection.IsUnlocked();
            }
        }

        /// <summary>
        /// Returns true when a connection logged in with these options is ready, whether it was
        /// reused or newly opened. On false, error_message holds the client's last error text or
        /// the exception message. It makes up to three connection attempts, then a single login.
        /// </summary>
        public bool Connect(EmailConnectionOptions connection_options, out string error_message)
        {
            error_message = null;

            try
            {
                //Have we already got a connection?
                if (_connectOptions != null)
                {
                    //Is there already an open session with the same options?
                    if (_connectOptions.Equals(connection_options) && IsConnected())
                    {
                        // Reuse needs both equal options and a live socket, so a dropped
                        // connection with unchanged options still reconnects.
                        _logger.LogDebugMessage(LogLevel.Trace, "Reusing existing IMAP connection");
                        return true;
                    }
                }

                // Replaced before connecting, so a failed connect or login does not leave the
                // earlier options stored. Only a successful login below puts the caller's options
                // back.
                _connectOptions = new EmailConnectionOptions();

                _imapConnection.ConnectTimeout = CONNECTION_TIMEOUT;
                _imapConnection.Port = connection_options.Port;
                // Both security flags are reset on every call, so an earlier Explicit or Implicit
                // choice does not carry over. A security type that the switch does not handle
                // leaves both off and connects without TLS.
                _imapConnection.Ssl = false;
                _imapConnection.StartTls = false;

                switch (connection_options.SecurityType)
                {
                    case SecurityTypes.ExplicitSSLTLS:
                        _logger.LogDebugMessage(LogLevel.Trace, "Setting IMAP Security = Explicit TLS/SSL");                        
                        _imapConnection.StartTls = true;
                        break;
                    case SecurityTypes.ImplicitSSLTLS:
                        _logger.LogDebugMessage(LogLevel.Trace, "Setting IMAP Security = Implicit TLS/SSL");
                        _imapConnection.Ssl = true;
                        break;                        
                }
                
                // Retries with a growing pause, three tries in all. Trace: try 1 fails and attempt
                // becomes 1; sleep 1000 ms and try 2; it fails and attempt becomes 2; sleep 2000
                // ms and try 3; it fails and attempt 3 ends the loop, after 3 seconds of pauses
                // plus the connect timeouts.
                int connect_attempt = 0;
                bool connected = false;
                do
                {
                    if (connect_attempt == 0)
                    {
                        _logger.LogDebugMessage(LogLevel.Trace, String.Format("Connecting to IMAP Server = {0}, Port = {1}", connection_options.Server, connection_options.Port));
                    }
                    else
                    {
                        // Blocks the calling thread for the whole pause.
                        Thread.Sleep(1000 * connect_attempt);
                        _logger.LogDebugMessage(LogLevel.Trace, String.Format("Retrying connect to IMAP Server (attempt number {0})", connect_attempt));
                    }
                    connected = _imapConnection.Connect(connection_options.Server);
                    if (!connected)
                    {
                        // Overwritten on each failure, so after three failures the caller sees
                        // only the last attempt's error.
                        error_message = _imapConnection.LastErrorText;
                        _logger.LogDebugMessage(LogLevel.Warning, "IMAP Connect Failed - " + error_message);
                        ++connect_attempt;
                    }
                } while (!connected && connect_attempt < 3);
                
                // Login is attempted once only; connect failures are retried, login failures are
                // not.
                if (connected)
                {
                    _logger.LogDebugMessage(LogLevel.Trace, "Authenticating User " + connection_options.Username);
                    // Reuses the connected flag, so a failed login makes the method return false
                    // while the stored options stay empty.
                    connected = _imapConnection.Login(connection_options.Username, connection_options.Password);
                    if (connected)
                    {
                        _logger.LogDebugMessage(LogLevel.Trace, "IMAP connected okay");
                        _connectOptions = connection_options;
                    }
                    else
                    {
                        error_message = _imapConnection.LastErrorText;
                        _logger.LogDebugMessage(LogLevel.Warning, String.Format("IMAP Login Failed - {0}", error_message));
                    }                    
                }
                return connected;
            }
            catch (Exception e)
            {
                // Exceptions from the client, or from null options, are reported as false with the
                // exception message and are not rethrown.
                error_message = e.Message;
                _logger.LogException(LogLevel.Error, e);
                return false;
            }
        }

        /// <summary>
        /// Clears the stored options first so a later Connect cannot reuse this session, then
        /// closes the connection only if the client reports it as connected. Exceptions are logged
        /// and never thrown.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                _connectOptions = new EmailConnectionOptions();
                if (_imapConnection.IsConnected())
                {
                    _logger.LogDebugMessage(LogLevel.Trace, "Disconnecting IMAP session");
                    _imapConnection.Disconnect();                    
                }
            }
            catch (Exception e)
            {
                _logger.LogException(LogLevel.Error, e);
            }
        }

        /// <summary>
        /// Converts a '/'-separated user path to the server's form. Paths without '/' are returned
        /// untouched, so a name that already uses the server separator passes through. Example:
        /// with a server separator of ".", "/Inbox/Scans/" is trimmed to "Inbox/Scans" and becomes
        /// "Inbox.Scans".
        /// </summary>
        private string FixMailboxPathSeparator(string mailbox_path)
        {
            // Some IMAP servers use '.' as the mailbox path separator, so translate what the user has supplied...
            if (mailbox_path.Contains(PATH_SEPARATOR))
            {
                // The listing result is discarded; the call is made so that SeparatorChar reflects
                // the connected server before it is read on the next line.
                _imapConnection.ListMailboxes("", "");
                string imap_separator = _imapConnection.SeparatorChar;
                // Trimming happens before replacing, so leading and trailing '/' characters are
                // dropped instead of becoming server separators.
                mailbox_path = mailbox_path.Trim(PATH_SEPARATOR).Replace(PATH_SEPARATOR.ToString(), imap_separator);
            }
            return mailbox_path;
        }

        /// <summary>
        /// Returns the client's select result. The selected mailbox is the one that later Search,
        /// FetchSingle, SetFlag and Expunge calls act on.
        /// </summary>
        private bool SelectMailbox(string mailbox_path)
        {
            // Whitespace-only names count as empty and fall back to the default mailbox.
            if (String.IsNullOrWhiteSpace(mailbox_path))
            {
                mailbox_path = DEFAULT_MAILBOX;
            }
            
            mailbox_path = FixMailboxPathSeparator(mailbox_path);

            _logger.LogDebugMessage(LogLevel.Trace, "Selecting the IMAP mailbox: " + mailbox_path);
            return _imapConnection.SelectMailbox(mailbox_path);
        }

        /// <summary>
        /// Returns the names of selectable mailboxes in the server's own separator form, unlike
        /// GetMailboxesAndFolders, which converts them to '/'. A failure gives false and a message
        /// instead of throwing, and mailbox_names stays null when no name was added.
        /// </summary>
        internal bool GetMailboxes(out string[] mailbox_names, out string error_message)
        {
            var successfull = true;
            mailbox_names = null;
            error_message = "";

            try
            {
                _logger.LogDebugMessage(LogLevel.Trace, "Listing IMAP mailboxes");

                // An empty reference and an empty wildcard are passed as given.
                var mailboxes = _imapConnection.ListMailboxes("", "");
                if (mailboxes != null)
                {
                    for (var index = 0; index < mailboxes.Count; index++)
                    {
                        // Entries the server marks as not selectable are left out.
                        if (mailboxes.IsSelectable(index))
                        {
                            var mailbox_path = mailboxes.GetName(index);                            
                            ArrayUtil.Append(ref mailbox_names, mailbox_path);                           
                        }
                    }
                }
                else
                {
                    _logger.LogDebugMessage(LogLevel.Warning, "List IMAP mailboxes failed - " + _imapConnection.LastErrorText);
                    error_message = "List mailboxs failed";
                    successfull = false;
                }
            }
            catch (Exception e)
            {
                error_message = e.Message;
                _logger.LogException(LogLevel.Error, e);
                successfull = false;
            }
            return successfull;
        }

        /// <summary>
        /// Lists the selectable mailboxes under search_path that match wildcard, converted to '/'
        /// form. Example: with server separator "." the name "Inbox.Scans" is returned as
        /// "Inbox/Scans". Unlike GetMailboxes, a listing failure throws with the client's error
        /// text.
        /// </summary>
        internal List<string> GetMailboxesAndFolders(string search_path = "", string wildcard = "*")
        {
            var mailbox_list = new List<string>();
            _logger.LogDebugMessage(LogLevel.Trace, "Listing IMAP mailbox subfolders: SearchPath='" + search_path + "'");

            var mailboxes = _imapConnection.ListMailboxes(search_path, wildcard);
            if (mailboxes != null)
            {
                // Some IMAP servers use '.' as the mailbox path separator, so translate it to ours...
                var imap_separator = _imapConnection.SeparatorChar;
                for (var index = 0; index < mailboxes.Count; index++)
                {
                    if (mailboxes.IsSelectable(index))
                    {
                        var mailbox_path = mailboxes.GetName(index);
                        // Replace runs before Trim, so a leading or trailing server separator,
                        // once it has become '/', is also removed.
                        mailbox_path = mailbox_path.Replace(imap_separator, PATH_SEPARATOR.ToString()).Trim(PATH_SEPARATOR);
                        mailbox_list.Add(mailbox_path);
                    }
                }                 
            }
            else
            {
                // If the mailboxes cannot be listed we throw an exception so that the caller knows exactly what has gone on...
                throw new Exception(string.Format("List IMAP mailbox subfolders failed - {0}", _imapConnection.LastErrorText));
            }

            return mailbox_list;
        }

        /// <summary>
        /// Downloads exactly the messages the caller picked, by UID, from the mailbox in
        /// download_options. Each written file path is appended to output_file_paths and
        /// index_file_paths, which the caller supplies. Returns false for null items, a failed
        /// mailbox selection, a vanished message, a processing failure or an exception, and
        /// error_message then explains.
        /// </summary>
        public bool DownloadEmails(EmailItem[] email_items, EmailDownloadOptions download_options, string output_folder, List<string> output_file_paths, List<string> index_file_paths, IContext context, IWin32Window owner
                                    , out string error_message
                                   )
        {

            var success = true;
            error_message = null;

            // The progress maximum is the number of requested items. The item is disposed whenever
            // the method leaves, including the early returns.
            using (var progress_item = context.ProgressItems.CreateItem("Downloading Email(s) ... Please Wait", "", ArrayUtil.Length(email_items), 0, owner))
            {
                try
                {
                    if (email_items == null)
                    {
                        _logger.LogDebugMessage(LogLevel.Trace, "No emails items specified for download");
                        error_message = "No emails items specified for download";
                        return false;
                    }

                    // Selection comes before any fetch, because the UIDs are only meaningful
                    // within the mailbox they were listed from.
                    if (!SelectMailbox(download_options.Mailbox))
                    {
                        _logger.LogDebugMessage(LogLevel.Warning, "Unable to select mailbox - " + _imapConnection.LastErrorText);
                        error_message = "Unable to select mailbox and subfolder";
                        return false;
                    }

                    var record_set_size = ArrayUtil.Length(email_items);
                    if (record_set_size > 0)
                    {
                        // Fetches here run with peek mode off, the opposite of the listing in
                        // GetAvailableEmails, and the setting is left that way afterwards.
                        _imapConnection.PeekMode = false;
                        var total_size_in_bytes = 0;

                        // The loop stops after the first message that sets success to false, so
                        // later items are not fetched. Files from earlier messages stay in the
                        // output lists.
                        for (var email_index = 0; email_index < ArrayUtil.Length(email_items) && success; email_index++)
                        {                            
                            // Fetched by UID (second argument true), so the identifier stays valid
                            // even as earlier messages are expunged from the mailbox during this
                            // loop.
                            using (var email_message = _imapConnection.FetchSingle(email_items[email_index].Uid, true))
                            {
                                // A failed fetch is logged and skipped without failing the
                                // download, so success can be true even when some requested
                                // messages were not retrieved.
                                if (email_message == null)
                                {
                                    var error_text = string.Format("Retrieve email {0} of {1} failed", email_index + 1, record_set_size);
                                    progress_item.Update(error_text, email_index + 1);                                 
                                    _logger.LogDebugMessage(LogLevel.Warning, error_text);
                                    _logger.LogDebugMessage(LogLevel.Warning, String.Format("IMAP Error = {0}", _imapConnection.LastErrorText));
                                    continue;
                                }
                                // A hard failure. The message was picked from an earlier listing,
                                // so a missing Date header is taken to mean it was handled
                                // elsewhere since then. Setting success to false ends the loop at
                                // its next check.
                                if (IsEmailDeleted(email_message))
                                {
                                    error_message = String.Format("Unable to download email with uid {0}. It appears this email has been registered by someone else.", email_items[email_index].Uid);
                                    _logger.LogDebugMessage(LogLevel.Warning, String.Format("Email with uid {0} is missing required 'Date' header field. The email might have been moved or deleted", email_items[email_index].Uid));
                                    success = false;
                                    continue;
                                }
                                total_size_in_bytes += email_message.Size;

                                List<string> email_output_file_paths;
                                List<string> email_index_file_paths;
                                var message = String.Format("Downloading email {0} of {1}", email_index + 1, record_set_size);

                                _logger.LogDebugMessage(LogLevel.Trace, message);
                                // The progress value advances only after a message is processed
                                // successfully; the status text changes before processing starts.
                                progress_item.StatusMessage = message;
                                
                                // On failure, ProcessEmail has already deleted the files it wrote
                                // for this message, and its error text replaces error_message.
                                success = ProcessEmail(context, email_message, output_folder, download_options, out email_output_file_paths, out email_index_file_paths, out error_message);
                                if (success)
                                {
                                    //Add the downloaded file to our data range ready for next step
                                    output_file_paths.AddRange(email_output_file_paths.NonNull());
                                    index_file_paths.AddRange(email_index_file_paths.NonNull());                                    
                                    progress_item.StatusValue = email_index + 1;
                                }
                            }
                        }

                        // Counts only messages that were fetched and passed the Date check,
                        // including any that later failed processing.
                        _logger.LogDebugMessage(LogLevel.Trace, "Total bytes downloaded = " + CommonFunctions.FormatByteValue(total_size_in_bytes, ByteFormats.Byte, "#,##0", "#,##0.0"));

                        if (success)
                        {
                            _logger.LogDebugMessage(LogLevel.Trace, String.Format("IMAP server downloaded {0} emails", record_set_size));
                            progress_item.Complete(String.Format("Download of {0} emails complete", record_set_size));
                        }
                        else
                        {
                            _logger.LogDebugMessage(LogLevel.Trace, String.Format("Download emails failed: {0}", error_message));
                            progress_item.Complete("Download emails failed");
                        }

                   }                       
                    else
                    {
                        _logger.LogDebugMessage(LogLevel.Trace, "No emails to download");
                        progress_item.Complete("No emails to download");
                    }
                }
                catch(Exception e)
                {
                    // Exceptions complete the progress item as failed and return false instead of
                    // propagating.
                    progress_item.Complete("Download emails failed");
                    error_message = e.Message;
                    _logger.LogException(LogLevel.Error, e);
                    success = false;
                }
            }

            return success;
        }
    
        /// <summary>
        /// Returns true only when GetHeaderField gives null for "Date". A header that is present
        /// but empty still counts as present.
        /// </summary>
        private bool IsEmailDeleted(Email email)
        {
            if(email.GetHeaderField("Date") == null)
            {
                // If the 'Date' header field is null the email no longer exists - probably because it has been deleted or moved by someone else... 
                _logger.LogDebugMessage(LogLevel.Warning, "Get email header field 'Date' failed - " + email.LastErrorText);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the message with the given UID (second argument true) into the target mailbox
        /// after translating the separator. The source message stays until DeleteEmail runs. A
        /// failure throws, so ProcessEmail treats the whole message as failed and does not delete
        /// it.
        /// </summary>
        private void CopyEmail(int current_uidl, string target_mailbox_path)
        {
            target_mailbox_path = FixMailboxPathSeparator(target_mailbox_path);
            
            _logger.LogDebugMessage(LogLevel.Trace, "Moving email to mailbox: " + target_mailbox_path);
            var success = _imapConnection.Copy(current_uidl, true, target_mailbox_path);
            if (!success)
            {
                throw new Exception("Copy email to mailbox failed - " + _imapConnection.LastErrorText);
            }
        }

        /// <summary>
        /// Failures in either step are only logged, so a message that cannot be removed still
        /// counts as downloaded and its files are kept. Expunge runs even when setting the flag
        /// failed.
        /// </summary>
        private void DeleteEmail(int current_uidl)
        {
            //Call the imap object with the current uidl to ensure we're talking  
            //about the expected message.
            //Flag the email for deletion...
            const string FLAG_NAME = "Deleted";
            const int OPERATION = 1; //Add flag (of FLAG_NAME)...
            var success = _imapConnection.SetFlag(current_uidl, true, FLAG_NAME, OPERATION);
            if (!success)
            {
                _logger.LogDebugMessage(LogLevel.Warning, string.Format("Set '{0}' flag on email {1} failed - {2}", FLAG_NAME, current_uidl, _imapConnection.LastErrorText));
            }

            //Physically deletes all email flagged for deletion in the selected mailbox...
            success = _imapConnection.Expunge();
            if (!success)
            {
                _logger.LogDebugMessage(LogLevel.Warning, "Expunge emails marked for deletion failed - " + _imapConnection.LastErrorText);
            }
        }

        /// <summary>
        /// Downloads up to DownloadCountLimit undeleted messages from the selected mailbox that
        /// ImapUtil.CanProcessEmail accepts, and appends the written file paths to the caller's
        /// lists. Returns false when the mailbox cannot be selected, a message fails processing or
        /// an exception occurs.
        /// </summary>
        public bool DownloadAvailableEmails(EmailDownloadOptions download_options, string output_folder, List<string> output_file_paths, List<string> index_file_paths, IContext context, IWin32Window owner, out string error_message)
        {
            bool success = true;
            error_message = "";

            // Progress starts with a maximum of 1 while the search runs and is resized once the
            // message count is known.
            using (var progress_item = context.ProgressItems.CreateItem("Downloading Email(s) ... Please Wait", "Checking for unread emails", 1, 0, owner))
            {
                try
                {
                    if (!SelectMailbox(download_options.Mailbox))
                    {
                        _logger.LogDebugMessage(LogLevel.Warning, "Unable to select mailbox - " + _imapConnection.LastErrorText);
                        error_message = "Unable to select mailbox and subfolder";
                        return false;
                    }

                    // Searches with UIDs returned (second argument true). The count covers every
                    // message without the Deleted flag, whether read or not.
                    using (var email_uids = _imapConnection.Search("UNDELETED", true))
                    {
                        int record_set_size = email_uids.Count;
                        _logger.LogDebugMessage(LogLevel.Trace, "IMAP server unread message count = " + record_set_size);
                        if (record_set_size > 0)
                        {
                            _imapConnection.PeekMode = false;

                            // A limit of zero or less means no limit. Example: 50 messages found
                            // with a limit of 20 gives 20 fetches, taken in search-result order.
                            // Messages that are skipped still count toward the 20.
                            if (download_options.DownloadCountLimit > 0 && record_set_size > download_options.DownloadCountLimit)
                            {
                                _logger.LogDebugMessage(LogLevel.Trace, String.Format("Restricting download to {0} emails", download_options.DownloadCountLimit));
                                record_set_size = download_options.DownloadCountLimit;

                            }

                            progress_item.StatusMax = record_set_size;
                            int total_size_in_bytes = 0;

                            // Stops at the first processing failure; failed fetches and skipped
                            // messages do not stop it.
                            for (int email_index = 0; email_index < record_set_size && success; email_index++)
                            {
                                _logger.LogDebugMessage(LogLevel.Trace, String.Format("Downloading email {0} of {1}", email_index + 1, record_set_size));

                                // Fetched by UID from the search result, so expunges done for
                                // earlier messages in this loop do not shift later ones.
                                using (var email_message = _imapConnection.FetchSingle(email_uids.GetId(email_index), true))
                                {
                                    if (email_message == null)
                                    {
                                        var error_text = String.Format("Retrieve email {0} of {1} failed", email_index + 1, record_set_size);
                                        progress_item.Update(error_text, email_index + 1);
                                        _logger.LogDebugMessage(LogLevel.Warning, error_text);
                                        _logger.LogDebugMessage(LogLevel.Warning, String.Format("IMAP Error = {0}", _imapConnection.LastErrorText));
                                        continue;
                                    }
                                    total_size_in_bytes += email_message.Size;

                                    // Only accepted messages go through ProcessEmail, which
                                    // removes them from the mailbox on success.
                                    if (ImapUtil.CanProcessEmail(context, _imapConnection, email_message, download_options))
                                    {
                                        List<string> email_output_file_paths;
                                        List<string> email_index_file_paths;
                                        success = ProcessEmail(context, email_message, output_folder, download_options, out email_output_file_paths, out email_index_file_paths, out error_message);
                                        if (success)
                                        {
                                            //Add the downloaded file to our data range ready for next step
                                            output_file_paths.AddRange(email_output_file_paths.NonNull());
                                            index_file_paths.AddRange(email_index_file_paths.NonNull());
                                            var message = String.Format("Retrieved email {0} of {1}", email_index + 1, record_set_size);
                                            progress_item.Update(message, email_index + 1);
                                        }
                                    }
                                    else
                                    {
                                        var message = String.Format("Skipped email {0} of {1}", email_index + 1, record_set_size);
                                        _logger.LogDebugMessage(LogLevel.Trace, message);
                                        progress_item.Update(message, email_index + 1);                                     
                                    }
                                }
                            }

                            _logger.LogDebugMessage(LogLevel.Trace, "Total bytes downloaded = " + CommonFunctions.FormatByteValue(total_size_in_bytes, ByteFormats.Byte, "#,##0", "#,##0.0"));

                            // When no message was accepted, success stays true and the completion
                            // text still reports the limited count as downloaded.
                            if (success)
                            {
                                _logger.LogDebugMessage(LogLevel.Trace, String.Format("IMAP server downloaded {0} emails", record_set_size));
                                progress_item.Complete(String.Format("Download of {0} emails complete", record_set_size));
                            }
                            else
                            {
                                _logger.LogDebugMessage(LogLevel.Trace, String.Format("Download emails failed: {0}", error_message));
                                progress_item.Complete("Download emails failed");
                            }
                        }
                        else
                        {
                            _logger.LogDebugMessage(LogLevel.Trace, "No emails found for download");
                            progress_item.Complete("No emails to download");
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including one from the search or a fetch, ends the whole run
                    // as failed.
                    progress_item.Complete("Download emails failed");
                    error_message = e.Message;
                    _logger.LogException(LogLevel.Error, e);
                    success = false;
                }
            }
            
            return success;            
        }

        /// <summary>
        /// Builds a preview list of the messages a download would accept, without writing files.
        /// Peek mode is switched on and attachment download off for the duration, and both are
        /// restored in nested finally blocks even on cancellation or error. Cancellation is checked
        /// after the search and before each fetch.
        /// </summary>
        public bool GetAvailableEmails(IContext context, EmailDownloadOptions download_options, CancellationToken cancel_token, out List<EmailItem> available_emails, out string error_message)
        {
            bool success = false;
            available_emails = new List<EmailItem>();
            error_message = null;
            
            try
            {
                if (!SelectMailbox(download_options.Mailbox))
                {
                    _logger.LogDebugMessage(LogLevel.Warning, "Unable to select mailbox - " + _imapConnection.LastErrorText);
                    error_message = "Unable to select mailbox and subfolder";
                    return false;
                }

                var initial_peek_mode = _imapConnection.PeekMode;
                // Peek mode is on so these fetches do not mark messages as seen.
                _imapConnection.PeekMode = true;
                try
                {
                    var initial_auto_download_attachments = _imapConnection.AutoDownloadAttachments;
                    // Attachments are not downloaded, so the size and attachment count come from
                    // what the server reports; see GetEmailSizeFromHeader.
                    _imapConnection.AutoDownloadAttachments = false;
                    try
                    {
                        using (var all_uids = _imapConnection.Search("UNDELETED", true))
                        {
                            // Checked after the search, so a cancellation requested during a slow
                            // search is noticed before any fetch.
                            cancel_token.ThrowIfCancellationRequested();

                            int record_set_size = all_uids.Count;
                            _logger.LogDebugMessage(LogLevel.Trace, "IMAP message count = " + record_set_size);

                            // Same limit rule as DownloadAvailableEmails: zero or less means
                            // unlimited, and rejected messages still use up the limit.
                            if (download_options.DownloadCountLimit > 0 && record_set_size > download_options.DownloadCountLimit)
                            {
                                _logger.LogDebugMessage(LogLevel.Trace, String.Format("Restricting query to {0} emails", download_options.DownloadCountLimit));
                                record_set_size = download_options.DownloadCountLimit;
                            }
                            int total_size_in_bytes = 0;

                            for (int i = 0; i < record_set_size; i++)
                            {
                                cancel_token.ThrowIfCancellationRequested();

                                using (var email = _imapConnection.FetchSingle(all_uids.GetId(i), true))
                                {
                                    // A failed fetch is skipped without ending the listing.
                                    if (email == null)
                                    {
                                        _logger.LogDebugMessage(LogLevel.Warning, String.Format("Fetch email {0} of {1} failed", i + 1, record_set_size));
                                        _logger.LogDebugMessage(LogLevel.Warning, String.Format("IMAP Error = {0}", _imapConnection.LastErrorText));
                                        continue;
                                    }
                                    total_size_in_bytes += email.Size;

                                    if (ImapUtil.CanProcessEmail(context, _imapConnection, email, download_options))
                                    {
                                        var available_email = new EmailItem();
                                        // DownloadEmails later fetches the message by this UID.
                                        available_email.Uid = email.GetImapUid();
                                        available_email.Subject = email.Subject;
                                        available_email.From = email.From;
                                        available_email.Received = email.LocalDate;
                                        available_email.NumAttachments = _imapConnection.GetMailNumAttach(email);
                                        available_email.SizeInBytes = GetEmailSizeFromHeader(email);

                                        // The HTML body is preferred. The plain-text body is used
                                        // only when there is no HTML part, and UseHTMLFormat
                                        // records which one was taken.
                                        if (email.HasHtmlBody())
                                        {
                                            available_email.BodyText = email.GetHtmlBody();
                                            available_email.UseHTMLFormat = true;
                                        }
                                        else
                                        {
                                            available_email.BodyText = email.GetPlainTextBody();
                                            available_email.UseHTMLFormat = false;
                                        }

                                        available_emails.Add(available_email);
                                    }
                                    else
                                    {
                                        var message = String.Format("Skipping email {0} of {1}", i + 1, record_set_size);
                                        _logger.LogDebugMessage(LogLevel.Trace, message);
                                    }
                                }
                            }
                            _logger.LogDebugMessage(LogLevel.Trace, "Total bytes downloaded = " + CommonFunctions.FormatByteValue(total_size_in_bytes, ByteFormats.Byte, "#,##0", "#,##0.0"));
                        }
                    }
                    finally
                    {
                        _imapConnection.AutoDownloadAttachments = initial_auto_download_attachments;
                    }
                }
                finally
                {
                    _imapConnection.PeekMode = initial_peek_mode;
                }
                // Set only after both settings are restored, so any exception on the way leaves
                // success false.
                success = true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebugMessage(LogLevel.Trace, "GetAvailableEmails cancelled");
                // Logged and rethrown unchanged, so callers can tell cancellation apart from
                // failure. The finally blocks above have already restored the client settings by
                // this point.
                throw;
            }
            catch (Exception e)
            {
                error_message = e.Message;
                _logger.LogException(LogLevel.Error, e);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Example: a Size of 2,000 with two attachments reported at 10,000 and 5,000 bytes gives
        /// 17,000.
        /// </summary>
        private int GetEmailSizeFromHeader(Email email_message)
        {           
            //Attachments are not downloaded here, so add up the email size and the attachment sizes reported by the server...
            var size_in_bytes = email_message.Size;
            for (var i = 0; i < _imapConnection.GetMailNumAttach(email_message); i++)
            {
                size_in_bytes = size_in_bytes + _imapConnection.GetMailAttachSize(email_message, i);
            }
            return size_in_bytes;
        }

        /// <summary>
        /// Returns false when the client is null or when its status check throws, so Connect treats
        /// any doubtful state as needing a fresh connection.
        /// </summary>
        private bool IsConnected()
        {
            bool connected = false;
            try
            { 
                if (_imapConnection != null) {
                    _logger.LogDebugMessage(LogLevel.Dump, "Checking IMAP connection status");
                    connected = _imapConnection.IsConnected();
                }
            }
            catch
            {
            }
            return connected;
        }

        /// <summary>
        /// Writes one message's output files through ImapUtil. On success it copies the message to
        /// MoveToMailbox when one is set, and in every case flags and expunges it from the current
        /// mailbox, so the source no longer holds it. A copy failure throws before the deletion,
        /// which leaves the original in place. Returns false with error_message on any failure.
        /// </summary>
        private bool ProcessEmail(IContext context, Email email_message, string output_folder_path, EmailDownloadOptions download_options
                                , out List<string> output_file_paths, out List<string> index_file_paths, out string error_message)
        {
            var success = false;
            output_file_paths = null;
            index_file_paths = null;
            error_message = "";
            try
            {
                var mail_uid = email_message.GetImapUid();
                success = ImapUtil.ProcessEmail(context, email_message, mail_uid.ToString(), output_folder_path, download_options
                                , out output_file_paths, out index_file_paths);

                if (success)
                {
                    // An empty or null target skips the copy, so the message is simply deleted.
                    if (!String.IsNullOrEmpty(download_options.MoveToMailbox))
                    {
                        //Move original email to another mailbox/folder...
                        CopyEmail(mail_uid, download_options.MoveToMailbox);
                    }

                    _logger.LogDebugMessage(LogLevel.Dump, "Deleting email from mailbox");
                    DeleteEmail(mail_uid);
                    
                }
            }
            catch(Exception e)
            {
                _logger.LogException(LogLevel.Error, e);
                error_message = e.Message;
                success = false;
            }
            finally
            {
                // Runs both when ImapUtil reports failure and when an exception was caught. The
                // null checks cover an exception thrown before the out lists were assigned.
                if(!success)
                {
                    _logger.LogDebugMessage(LogLevel.Warning, "Deleting files from failed email download");
                    output_file_paths?.ForEach(file => FileSystemUtil.SafeDeleteFile(file, _logger));
                    index_file_paths?.ForEach(file => FileSystemUtil.SafeDeleteFile(file, _logger));
                }
            }
            return success;
        }
                
        /// <summary>
        /// Loads an EML file and appends it to the given mailbox, which does not need to be
        /// selected; '/' paths are translated first. Returns true with a null error_message on
        /// success, and false with a message otherwise.
        /// </summary>
        public bool AppendEmlToMailbox(string eml_file_path, string mailbox_path, out string error_message)
        {
            try
            {
                // The Email object is disposed on every path out of this block, including the
                // early returns.
                using (var email_message = new Email())
                {
                    _logger.LogDebugMessage(LogLevel.Trace, "Loading document as EML '" + eml_file_path + "'");
                    //Load MIME document we are importing
                    var success = email_message.LoadEml(eml_file_path);
                    if (!success)
                    {
                        _logger.LogDebugMessage(LogLevel.Error, "Load EML file failed. Error=" + email_message.LastErrorText);
                        error_message = "Load EML file failed. Error=" + email_message.LastErrorText;
                        return false;
                    }
                    // Translated only after the file has loaded, so a bad file fails without a
                    // server round trip for the separator.
                    mailbox_path = FixMailboxPathSeparator(mailbox_path);

                    _logger.LogDebugMessage(LogLevel.Trace, "Appending email to mailbox: " + mailbox_path);
                    //Append the email to a specific mailbox using the email object itself
                    success = _imapConnection.AppendMail(mailbox_path, email_message);
                    if (success)
                    {
                        _logger.LogDebugMessage(LogLevel.Trace, "Email successfully appended to mailbox");
                        error_message = null;
                    }
                    else
                    {
                        _logger.LogDebugMessage(LogLevel.Error, "Append email to mailbox failed - " + _imapConnection.LastErrorText);
                        error_message = "Append email to mailbox failed. Error=" + _imapConnection.LastErrorText;
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogException(LogLevel.Error, e);
                error_message = "Append email to mailbox exception. Error=" + e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Disposes the client directly without calling Disconnect. Exceptions are logged and not
        /// rethrown, and the field keeps its reference.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_imapConnection != null)
                {
                    _logger.LogDebugMessage(LogLevel.Dump, "Disposing ImapSession");
                    _imapConnection.Dispose();
                }
            }
            catch(Exception e)
            {
                _logger.LogException(LogLevel.Error, e);
            }
        }
    }
}
