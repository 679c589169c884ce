/*
 * Answers expressions by evaluating the text as an XPath expression against a fixed element. The
 * text is wrapped in string(...) so the result is always a string. The destination type is
 * ignored.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Parsers
{
    using System;
    using System.Xml.Linq;
    using System.Xml.XPath;

    public class XPathStringParser : IStringParser
    {
        private XElement m_Xml;

        public XPathStringParser(string prefix, XElement xmlElement)
        {
            this.m_Xml = xmlElement;
            this.Prefix = prefix;
        }

        public bool Convert(string strvalue, Type destType, out object o)
        {
            // string() turns a missing node into "", so a failed match still returns true with an
            // empty string. Invalid XPath throws XPathException.
            o = this.m_Xml.XPathEvaluate(string.Concat("string(", strvalue, ")")) as string;
            return o != null;
        }

        public string Prefix
        {
            get;
            private set;
        }
    }
}
