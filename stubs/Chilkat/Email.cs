// Stand-in for the Chilkat mail library (Chilkat.Email): only the members that src/ calls, written from
// those callers, handing the MIME work on to MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class Email : IDisposable
    {
        internal MimeMessage Message { get; set; }
        internal int Uid { get; set; } = -1;
        /// <summary>Name and size of each attachment left on the server (null when they were downloaded).</summary>
        internal List<KeyValuePair<string, int>> ServerAttachments { get; set; }

        public string LastErrorText { get; private set; } = "";
        /// <summary>Size in bytes of what was downloaded.</summary>
        public int Size { get; internal set; }

        public bool LoadEml(string path)
        {
            try
            {
                Message = MimeMessage.Load(path);
                Size = (int)new FileInfo(path).Length;
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public bool SaveEml(string path)
        {
            try
            {
                Message.WriteTo(path);
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public int GetImapUid() => Uid;

        /// <summary>The header's value, or null when the email has no such header.</summary>
        public string GetHeaderField(string name) => Message.Headers[name];

        public void AddHeaderField(string name, string value) => Message.Headers.Add(name, value);

        public string Subject => Message.Subject ?? "";
        public string From => Message.From.ToString();
        public string FromName => Message.From.Mailboxes.FirstOrDefault()?.Name ?? "";
        public string FromAddress => Message.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        public string ReplyTo => Message.ReplyTo.Mailboxes.FirstOrDefault()?.Address ?? "";

        public int NumTo => Message.To.Mailboxes.Count();
        public int NumCC => Message.Cc.Mailboxes.Count();
        public int NumBcc => Message.Bcc.Mailboxes.Count();
        public string GetToAddr(int index) => Message.To.Mailboxes.ElementAtOrDefault(index)?.Address ?? "";
        public string GetToName(int index) => Message.To.Mailboxes.ElementAtOrDefault(index)?.Name ?? "";
        public string GetCcAddr(int index) => Message.Cc.Mailboxes.ElementAtOrDefault(index)?.Address ?? "";
        public string GetBccAddr(int index) => Message.Bcc.Mailboxes.ElementAtOrDefault(index)?.Address ?? "";

        /// <summary>The Date header in UTC.</summary>
        public DateTime EmailDate => Message.Date.UtcDateTime;
        public DateTime LocalDate => Message.Date.LocalDateTime;

        public bool HasHtmlBody() => Message.HtmlBody != null;
        public string GetHtmlBody() => Message.HtmlBody;
        public string GetPlainTextBody() => Message.TextBody;
        /// <summary>The plain-text body, or the HTML body when there is no plain one.</summary>
        public string Body => Message.TextBody ?? Message.HtmlBody ?? "";

        private List<MimePart> Attachments => Message.Attachments.OfType<MimePart>().ToList();
        public int NumAttachments => Attachments.Count;
        public string GetAttachmentFilename(int index) => Attachments[index].FileName;
        public int GetAttachmentSize(int index) => GetAttachmentData(index).Length;

        public byte[] GetAttachmentData(int index)
        {
            using (var data = new MemoryStream())
            {
                Attachments[index].Content.DecodeTo(data);
                return data.ToArray();
            }
        }

        public void Dispose() => Message?.Dispose();
    }
}
