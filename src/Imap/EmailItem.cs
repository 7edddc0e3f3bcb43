/*
 * Value-type summary of one message: subject, sender, received time, UID, attachment count, size
 * in bytes, body text, and whether the body is HTML.
 */
using System;

namespace ImapConnector.Imap
{
    public struct EmailItem
    {
        public string Subject { get; set; }
        public string From { get; set; }
        public DateTime Received { get; set; }
        public int Uid { get; set; }
        public int NumAttachments { get; set; }
        public int SizeInBytes { get; set; }
        public string BodyText { get; set; }
        public bool UseHTMLFormat { get; set; }
    }
}
