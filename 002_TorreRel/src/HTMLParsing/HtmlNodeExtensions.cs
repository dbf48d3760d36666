using System.Xml.XPath;
using HtmlAgilityPack;

namespace TorreRel.HTMLParsing
{
    public static class HtmlNodeExtensions
    {
        /// <summary>
        /// The attribute that an expression such as //img/@src selects first, or null when it
        /// selects no attribute. A malformed expression throws XPathException.
        /// </summary>
        public static HtmlAttribute SelectSingleAttribute(this HtmlNode node, string xpath)
        {
            XPathNavigator navigator = node.CreateNavigator().SelectSingleNode(xpath);
            if(navigator == null || navigator.NodeType != XPathNodeType.Attribute)
                return null;
            return ((HtmlNodeNavigator)navigator).CurrentNode.Attributes[navigator.LocalName];
        }
    }
}
