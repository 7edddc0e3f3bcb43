// Stand-in for the Chilkat mail library (Chilkat.Imap, MessageSet, Mailboxes): only the members that src/
// calls, written from those callers, handing the IMAP work on to MailKit. It has no unlock key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;

namespace Chilkat
{
    public class Imap : IDisposable
    {
        private readonly ImapClient _client = new ImapClient();
        private ImapFolder _folder;

        public Imap()
        {
            // Like the library's default, the server certificate is not required to verify.
            _client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        }

        public string LastErrorText { get; private set; } = "";
        public int Port { get; set; } = 143;
        public bool Ssl { get; set; }
        public bool StartTls { get; set; }
        /// <summary>Seconds.</summary>
        public int ConnectTimeout { get; set; } = 30;
        /// <summary>False: fetching an email marks it seen.</summary>
        public bool PeekMode { get; set; }
        /// <summary>False: a fetched email holds its bodies only; its attachments stay on the server.</summary>
        public bool AutoDownloadAttachments { get; set; } = true;
        public string SeparatorChar { get; private set; } = "/";

        /// <summary>
        /// Returns false for every code and leaves the component locked, while Chilkat accepts any
        /// string as a trial unlock and returns true for it.
        /// </summary>
        public bool UnlockComponent(string unlock_code)
        {
            LastErrorText = "UnlockComponent failed: this stand-in holds no unlock key, the component is not unlocked.";
            return false;
        }

        public bool IsUnlocked() => false;

        private bool Try(Action action)
        {
            try
            {
                action();
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public bool Connect(string host) => Try(() =>
        {
            if (_client.IsConnected)
                _client.Disconnect(true);
            _client.Timeout = ConnectTimeout * 1000;
            _client.Connect(host, Port, Ssl ? SecureSocketOptions.SslOnConnect : StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
        });

        public bool Login(string login, string password) => Try(() => _client.Authenticate(login, password));

        public bool IsConnected() => _client.IsConnected;

        public bool Disconnect() => Try(() => _client.Disconnect(true));

        /// <summary>The mailboxes whose names match reference + wildcard by IMAP LIST rules, or null on failure.</summary>
        public Mailboxes ListMailboxes(string reference, string wildcard)
        {
            try
            {
                var name_space = _client.PersonalNamespaces[0];
                SeparatorChar = name_space.DirectorySeparator.ToString();
                var pattern = "^" + Regex.Escape(InboxUpper(reference + wildcard)).Replace(@"\*", ".*").Replace("%", "[^" + Regex.Escape(SeparatorChar) + "]*") + "$";
                var folders = string.IsNullOrEmpty(wildcard) ? new List<IMailFolder>() // LIST "" "" only tells the separator
                    : _client.GetFolders(name_space).Where(folder => Regex.IsMatch(InboxUpper(folder.FullName), pattern)).ToList();
                LastErrorText = "";
                return new Mailboxes(folders);
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return null;
            }
        }

        // INBOX is the one mailbox name that IMAP compares without case.
        private string InboxUpper(string name)
        {
            return name.StartsWith("INBOX", StringComparison.OrdinalIgnoreCase) && (name.Length == 5 || name.Substring(5, 1) == SeparatorChar)
                ? "INBOX" + name.Substring(5) : name;
        }

        public bool SelectMailbox(string mailbox) => Try(() =>
        {
            _folder = (ImapFolder)_client.GetFolder(mailbox);
            _folder.Open(FolderAccess.ReadWrite);
        });

        /// <summary>Sends the criteria as they are; the set holds UIDs.</summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            try
            {
                // bUid is ignored here and the set always holds UIDs, while Chilkat returns
                // sequence numbers when bUid is false.
                var uids = _folder.Search(criteria).UniqueIds;
                LastErrorText = "";
                return new MessageSet(uids.Select(uid => (int)uid.Id).ToList());
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return null;
            }
        }

        public Email FetchSingle(int uid, bool bUid)
        {
            try
            {
                // bUid is ignored and uid is always read as a UID, while Chilkat reads it as a
                // sequence number when bUid is false.
                var id = new UniqueId((uint)uid);
                // Headers and structure only when the whole message is not downloaded
                var items = AutoDownloadAttachments ? MessageSummaryItems.Size : MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.Headers;
                var summary = _folder.Fetch(new[] { id }, items).FirstOrDefault();
                if (summary == null)
                    throw new Exception("No email with UID " + uid + " in " + _folder.FullName);

                var email = new Email { Uid = uid, Size = (int)(summary.Size ?? 0) };
                if (AutoDownloadAttachments)
                {
                    email.Message = _folder.GetMessage(id);
                }
                else
                {
                    var bodies = new[] { summary.TextBody, summary.HtmlBody }.Where(part => part != null).Select(part => _folder.GetBodyPart(id, part)).ToList();
                    email.Message = new MimeKit.MimeMessage(summary.Headers.Where(header => !header.Field.StartsWith("Content-", StringComparison.OrdinalIgnoreCase)))
                    {
                        Body = bodies.Count == 1 ? bodies[0] : new MimeKit.MultipartAlternative(bodies.ToArray())
                    };
                    email.ServerAttachments = summary.Attachments.Select(part => new KeyValuePair<string, int>(part.FileName, (int)part.Octets)).ToList();
                    email.Size -= email.ServerAttachments.Sum(attachment => attachment.Value);
                }
                if (!PeekMode)
                    _folder.AddFlags(id, MessageFlags.Seen, true);
                LastErrorText = "";
                return email;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return null;
            }
        }

        public int GetMailNumAttach(Email email) => email.ServerAttachments?.Count ?? email.NumAttachments;

        public string GetMailAttachFilename(Email email, int index) => email.ServerAttachments?[index].Key ?? email.GetAttachmentFilename(index);

        public int GetMailAttachSize(Email email, int index) => email.ServerAttachments?[index].Value ?? email.GetAttachmentSize(index);

        /// <summary>
        /// As in FetchSingle, bUid is ignored and uid is always a UID, unlike Chilkat, where false
        /// means a sequence number.
        /// </summary>
        public bool Copy(int uid, bool bUid, string mailbox) => Try(() => _folder.CopyTo(new UniqueId((uint)uid), _client.GetFolder(mailbox)));

        /// <summary>value 1 adds the flag (Seen, Deleted, ...), 0 removes it.</summary>
        public bool SetFlag(int uid, bool bUid, string flag_name, int value) => Try(() =>
        {
            // bUid is ignored here too, so uid is always a UID, whereas Chilkat takes a sequence
            // number when bUid is false.
            var flag = (MessageFlags)Enum.Parse(typeof(MessageFlags), flag_name, true);
            if (value == 1)
                _folder.AddFlags(new UniqueId((uint)uid), flag, true);
            else
                _folder.RemoveFlags(new UniqueId((uint)uid), flag, true);
        });

        public bool Expunge() => Try(() => _folder.Expunge());

        public bool AppendMail(string mailbox, Email email) => Try(() => _client.GetFolder(mailbox).Append(email.Message));

        public void Dispose() => _client.Dispose();
    }

    public class MessageSet : IDisposable
    {
        private readonly List<int> _ids;

        internal MessageSet(List<int> ids) { _ids = ids; }

        public int Count => _ids.Count;

        public int GetId(int index) => _ids[index];

        public void Dispose() { }
    }

    public class Mailboxes
    {
        private readonly List<IMailFolder> _folders;

        internal Mailboxes(List<IMailFolder> folders) { _folders = folders; }

        public int Count => _folders.Count;

        public string GetName(int index) => _folders[index].FullName;

        public bool IsSelectable(int index) => (_folders[index].Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent)) == 0;
    }
}
