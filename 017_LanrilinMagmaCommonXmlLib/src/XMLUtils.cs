using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;


namespace Lanrilin.Magma.Common.XmlLib
{
    /// <summary>
    /// Static helpers for reading attributes, child values and XPath matches from LINQ to XML
    /// trees.
    /// </summary>
    public static class XMLUtils
    {
        /// <summary>
        /// Get the specific XML attribute from an element
        /// </summary>
        /// <param name="element">
        /// the specific XML element to search in
        /// </param>
        /// <param name="attributeName">
        /// the name of the attribute to get
        /// </param>
        /// <param name="throwIfNotFound">
        /// if the attribute doesn't exists on the element specified
        /// an exception will be thrown if this flag is TRUE,
        /// a null value otherwise
        /// </param>
        public static XAttribute GetAttribute(XElement element, string attributeName, bool throwIfNotFound)
        {
            var attribute = element.Attribute(attributeName);
            if (throwIfNotFound && attribute == null)
            {
                throw new Exception(string.Format("Attribute '{0}' not found on element '{1}'", attributeName, element.Name));
            }
            return attribute;
        }

        public static IEnumerable<XElement> GetXPathElements(XNode node, string xPathExpression)
        {
            // The expression must select nodes, because the result is cast to a sequence. Only
            // element matches are kept, so attributes and text nodes are silently dropped.
            return ((IEnumerable<object>)node.XPathEvaluate(xPathExpression)).OfType<XElement>();
        }

        public static XElement GetXPathElement(XNode node, string xPathExpression, bool throwIfNotFound)
        {
            // Takes the first element in the order the XPath result returns it. Returns null on no
            // match unless throwIfNotFound is set.
            var element = GetXPathElements(node, xPathExpression).FirstOrDefault();
            if (throwIfNotFound && element == null)
            {
                throw new Exception("XPath '" + xPathExpression + "' not found.");
            }
            return element;
        }

        public static string ElementValue(this XElement element, string elementName, string defaultValue = null, string emptyValue = "")
        {
            var e = element.Element(elementName);
            if (e == null)
            {
                return defaultValue;
            }
            // A missing child and an empty child are told apart. For <a><b/></a>, asking for "c"
            // gives defaultValue (null), while asking for "b" gives emptyValue ("").
            return (e.Value == "") ? emptyValue : e.Value;
        }
    }
}
