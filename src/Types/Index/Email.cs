/*
 * Describes the XML shape of an email index record: an <email> root with no namespace, holding
 * recipients, sender details, sent times, attachment lists and the body. Every value is stored as
 * a string, so callers format numbers and dates before serialization. Attachments groups a names
 * summary, a count and repeated attachment entries.
 */
using System.Xml.Serialization;

namespace ImapConnector.Types.Index
{
    public class Attachment
    {
        [XmlElement("number")]
        public string Number { get; set; }

        [XmlElement("filename")]
        public string FileName { get; set; }

        [XmlElement("basename")]
        public string BaseName { get; set; }

        [XmlElement("extension")]
        public string Extension { get; set; }

        [XmlElement("size")]
        public string Size { get; set; }
    }

    public class Attachments
    {
        [XmlElement("names")]
        public string Names { get; set; }

        [XmlElement("count")]
        public string Count { get; set; }

        /// <summary>
        /// Serialized as repeated &lt;attachment&gt; children directly under the parent, with no
        /// wrapping array element.
        /// </summary>
        [XmlElement("attachment")]
        public Attachment[] Items { get; set; }
    }

    [XmlRoot("email", Namespace = "")]
    public class Email
    {
        /// <summary>
        /// One backing field shared by UidAttribute and Uid, so setting either changes both.
        /// Serialization writes the value twice, as the uid attribute and as a uid child element.
        /// On reading, whichever one appears fills the field.
        /// </summary>
        private string _uid;
        [XmlAttribute("uid")]
        public string UidAttribute { get { return _uid; } set { _uid = value; } }   // Depricated, but left for backwards compatibility
        [XmlElement("uid")]
        public string Uid { get { return _uid; } set { _uid = value; } }            // Duplicated (child-element) of root attribute (for backwards compatibility)
        [XmlElement("to")]
        public string To { get; set; }
        [XmlElement("cc")]
        public string Cc { get; set; }
        [XmlElement("bcc")]
        public string Bcc { get; set; }
        [XmlElement("from")]
        public Party From { get; set; }
        [XmlElement("subject")]
        public string Subject { get; set; }
        [XmlElement("sent")]
        public Sent SentTime { get; set; }
        [XmlElement("downloaded")]
        public string Downloaded { get; set; }
        [XmlElement("message-id")]
        public string MessageId { get; set; }
        /// <summary>
        /// Because IsNullable is false, a null value omits the element entirely instead of writing
        /// an xsi:nil element.
        /// </summary>
        [XmlElement("attachments", IsNullable = false)]
        public Attachments Attachments { get; set; }
        /// <summary>
        /// Same Attachments shape as above, under its own element name.
        /// </summary>
        [XmlElement("importattachments", IsNullable = false)]
        public Attachments ImportAttachments { get; set; }
        [XmlElement("body")]
        public string Body { get; set; }
    }

    public class Party
    {
        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("address")]
        public string Address { get; set; }
        [XmlElement("full")]
        public string FullName { get; set; }
        [XmlElement("replyto")]
        public string ReplyTo { get; set; }
    }

    /// <summary>
    /// Sent time in two string forms, utc and local, each its own child element.
    /// </summary>
    public class Sent
    {
        [XmlElement("utc")]
        public string Utc { get; set; }
        [XmlElement("local")]
        public string Local { get; set; }
    }
}
