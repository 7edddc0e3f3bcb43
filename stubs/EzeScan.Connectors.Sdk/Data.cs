// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Data): XML and HTML helpers written from
// their callers in src/; HTML parsing is handed on to HtmlAgilityPack.
using System.IO;
using System.Linq;
using System.Xml;
using EzeScan.Connectors.Sdk.Core;
using HtmlAgilityPack;

namespace EzeScan.Connectors.Sdk.Data
{
    public static class SimpleXmlDocument
    {
        /// <summary>Drops the characters that an XML document cannot hold.</summary>
        public static string SanitizeXmlString(string text)
        {
            return text == null ? null : new string(text.Where(XmlConvert.IsXmlChar).ToArray());
        }
    }

    public class HtmlReader
    {
        private readonly HtmlAgilityPack.HtmlDocument _document = new HtmlAgilityPack.HtmlDocument();

        public static HtmlReader FromText(string html, bool fix_nested_tags, IContextBase context)
        {
            var reader = new HtmlReader();
            reader._document.OptionFixNestedTags = fix_nested_tags;
            reader._document.LoadHtml(html ?? "");
            return reader;
        }

        public HtmlXmlDocument ToXmlDocument()
        {
            _document.OptionOutputAsXml = true;
            return new HtmlXmlDocument { DocumentNode = new HtmlXmlNode(_document.DocumentNode) };
        }
    }

    public class HtmlXmlDocument
    {
        public HtmlXmlNode DocumentNode { get; set; }
    }

    public class HtmlXmlNode
    {
        private readonly HtmlNode _node;

        public HtmlXmlNode(HtmlNode node) { _node = node; }

        /// <summary>Removes the child elements named tag_name, or with recursive every such descendant.</summary>
        public void RemoveChild(string tag_name, bool recursive)
        {
            var nodes = recursive ? _node.Descendants(tag_name) : _node.ChildNodes.Where(n => n.Name == tag_name);
            foreach (var node in nodes.ToList())
                node.Remove();
        }

        public override string ToString()
        {
            using (var writer = new StringWriter())
            {
                _node.OwnerDocument.Save(writer);
                return writer.ToString();
            }
        }
    }
}
