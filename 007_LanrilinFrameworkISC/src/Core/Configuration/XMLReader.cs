using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lanrilin.Framework.Configuration;
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    public static class XElementXPathExtentions
    {
        /// <summary>
        /// Resolves one step, "name" or "name[n]", where n is 1-based. For example, "item[2]" is
        /// the second item child. A missing index means the first child. A step that does not exist
        /// gives null.
        /// </summary>
        private static XElement SelectSingleElement(this XElement e, String path)
        {
            // check if null
            if (e == null)
                return null;

            // verify if syntax is supported
            var rgx = new Regex("(?<name>[\\w]+)(\\[(?<index>[0-9]*)\\])?", RegexOptions.Singleline);
            var mts = rgx.Matches(path);
            if (mts.Count == 0)
                throw new Exception(string.Format("Unsupported syntax in {0}", path));

            // get XML tag
            var name = mts[0].Groups["name"].Value;
            var indexstr = mts[0].Groups["index"].Value;
            var index = 0;
            if (indexstr != "")
            {
                // An index of "[0]" becomes -1. Count() > -1 is then true, so ElementAt(-1)
                // throws, and the caller turns that into null.
                index = Int32.Parse(indexstr) - 1;// -1 because indexes in paths are 1 based
            }

            var childs = e.Elements(name);
            return childs.Count() > index ? childs.ElementAt(index) : null;
        }
        /// <summary>
        /// An empty path returns the source itself. Steps are separated by '/', and any failure in
        /// any step gives null instead of an exception.
        /// </summary>
        public static XElement SelectSingleNode(this XElement source, String xpath)
        {
            // protect
            if (xpath == "")
                return source;

            // get element using a simplified xpath where order is ELEMENT[INDEXINTEGER{1..?}]/ELEMENT[INDEXINTEGER{1..?}]
            try
            {
                return xpath.Split('/').Aggregate(source, (e, name) => e.SelectSingleElement(name));
            }
            catch (Exception)
            {
                return null;
            }
        }

    }


    /// <summary>
    /// XML Utility
    /// </summary>
    [Obsolete("To be removed", true)]
    public class XMLReader
    {
        XElement _source;
        internal XElement Xml
        {
            get { return _source; }
        }
        /// <summary>
        /// The prefix's first segment names the root. Only the part after the first '/' is
        /// navigated. For example, "app/a/b" selects a/b under the root.
        /// </summary>
        public XMLReader(String text, string prefix)
        {
            var doc = XDocument.Parse(text).Document;
            var baseSource = doc.Root;
            _source = prefix.IndexOf("/") == -1 ? baseSource : baseSource.SelectSingleNode(prefix.Substring(prefix.IndexOf("/") + 1));
        }
        internal XMLReader(XElement source, String prefix)
        {
            _source = prefix.IndexOf("/") == -1 ? source : source.SelectSingleNode(prefix.Substring(prefix.IndexOf("/") + 1));
        }
        /// <summary>
        /// Get a value from XML node
        /// </summary>
        /// <param name="path">Path of XML node</param>
        /// <param name="defaultValue">Default value</param>
        /// <param name="mandatory">True if value is mandatory, and an exception is thrown if value is not found</param>
        /// <returns>Value found.</returns>
        public string Get(string path, string defaultValue = null, bool mandatory = false)
        {
            try
            {
                var element = _source.SelectSingleNode(path);
                // Value on an XElement is never null, so this check reduces to a missing element.
                if (mandatory && (element == null || element.Value == null))
                    throw new ConfigurationException("Missing mandatory configuration for {0}", path);
                // Values are trimmed, so text that is only whitespace comes back as an empty
                // string, not as the default.
                return element == null ? defaultValue : element.Value == null ? defaultValue : element.Value.Trim();
            }
            catch (Exception)
            {
                if (mandatory)
                    throw new ConfigurationException("Missing mandatory configuration for {0}", path);
                return defaultValue;
            }
        }
        /// <summary>
        /// Get a list of values from XML node
        /// </summary>
        /// <param name="path">Path pointing to values count start from 1</param>
        /// <param name="defaultValues">Default value</param>
        /// <param name="mandatory">True if at least one error is mandatory, and an exception is thrown if no value is found</param>
        /// <returns>Values found</returns>
        public string[] GetAll(string path, string[] defaultValues = null, bool mandatory = false)
        {
            // Items are fetched by 1-based index. An empty result returns the defaults rather than
            // an empty array, and mandatory is not applied.
            var res = new List<string>();
            var count = Count(path);
            for (var i = 1; i <= count; i++)
                res.Add(Get(path + "[" + i + "]", null, false));
            return res.Count != 0 ? res.ToArray() : defaultValues;
        }
        /// <summary>
        /// Get the XML associated to path
        /// </summary>
        /// <param name="path">xpath to retrieve</param>
        /// <returns>XML found</returns>
        public string GetXML(string path)
        {
            try
            {
                var element = _source.SelectSingleNode(path);
                // Returns only the first child node, such as the first element or text, not the
                // whole inner content.
                return element == null ? null : element.FirstNode == null ? null : element.FirstNode.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Gets a new XMLReader oriented on path sub-element if exists
        /// </summary>
        /// <param name="path">xpath element</param>
        /// <returns>new XMLReader class if found the sun-element. null otherwise</returns>
        public XMLReader GetXMLReader(string path)
        {
            try
            {
                return new XMLReader(_source, path);
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Elements childs
        /// </summary>
        /// <param name="path">Path to element</param>
        /// <returns></returns>
        public string[] GetChildNames(string path)
        {
            try
            {
                var element = _source.SelectSingleNode(path);
                return element == null ? new string[0] : element.Elements().Select(e => e.Name.LocalName).ToArray();
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
        /// <summary>
        /// Set a value
        /// </summary>
        /// <param name="path">Path of XML node</param>
        /// <param name="value">Value to set</param>
        public void Set(string path, string value)
        {
            Set(path, value, true);
        }
        /// <summary>
        /// Set a value
        /// </summary>
        /// <param name="path">Path of XML node</param>
        /// <param name="value">Value to set</param>
        /// <param name="create">True if node must be created if missing</param>
        public void Set(string path, string value, bool create)
        {
            if (_source.SelectSingleNode(path) != null)
            {
                _source.SelectSingleNode(path).Value = value;
            }
            else
            {
                if (create)
                {
                    // Missing steps are created as plain child elements. An indexed step such as
                    // "a[2]" would be taken as an element name, and XElement rejects that name.
                    var elements = path.Split('/');
                    var xsource = _source;
                    foreach (var e in elements)
                    {
                        if (xsource.SelectSingleNode(e) == null)
                        {
                            xsource.Add(new XElement(e));
                        }
                        xsource = xsource.Element(e);
                    }
                    _source.SelectSingleNode(path).Value = value;
                }
                else
                {
                    throw new ConfigurationException("Cannot find '{0}' configuration", path);
                }
            }
        }
        /// <summary>
        /// count the number of return values for xpath
        /// NOT TO USE. Use GetList from IConfiguration
        /// </summary>
        /// <param name="path"></param>
        /// <returns>count</returns>
        public int Count(string path)
        {
            // Splits at the last '/'. For example, "a/b/item" counts the item children of a/b, and
            // a path with no slash counts children of the source.
            var refPath = path.LastIndexOf("/") > -1 ? path.Substring(0, path.LastIndexOf("/")) : "";
            var node = path.LastIndexOf("/") > -1 ? path.Substring(path.LastIndexOf("/") + 1) : path;

            try
            {
                var element = _source.SelectSingleNode(refPath);
                if (element == null)
                    return 0;

                var elements = element.Elements(node);
                return elements.Count();
            }
            catch (Exception)
            {
                return 0;
            }
        }

    }
}
