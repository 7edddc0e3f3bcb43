using System.IO;
using System.Text;

namespace ImapConnector.Imap
{
    public class Utf8StringWriter :StringWriter
    {
        public Utf8StringWriter(StringBuilder sb) : base(sb)
        {
        }

        /// <summary>
        /// Writers that read Encoding, such as XmlWriter, then declare utf-8 rather than utf-16.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8; //This is the only thing we need.
    }
}
