using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Lanrilin.Framework.Configuration
{
    /// <summary>
    /// A node of an XML configuration, read by simple paths: steps separated by '/', each a child
    /// element name with an optional 0-based index, as in "services/service[1]/scope". A step
    /// without an index takes the first child of that name. Get never returns null: a path that
    /// does not exist gives a node whose Value is null (or the default asked for).
    /// </summary>
    public class GenericConfiguration
    {
        private static readonly Regex StepRegex = new Regex(@"^(?<name>[^\[\]/]+)(\[(?<index>[0-9]+)\])?$");

        private XElement _element;
        private string _name;
        private string _value;

        /// <summary>
        /// An empty configuration, whose nodes can be created with Get(path, true).
        /// </summary>
        public GenericConfiguration()
            : this(new XElement("configuration"))
        {
        }

        /// <summary>
        /// Paths are read from the given element, which is used as it is, not copied.
        /// </summary>
        public GenericConfiguration(XElement contextNode)
        {
            _element = contextNode;
            _name = contextNode == null ? null : contextNode.Name.LocalName;
        }

        private GenericConfiguration(string name, string value)
        {
            _name = name;
            _value = value;
        }

        /// <summary>
        /// With keepRoot the element becomes the only child of this node, so paths start with its
        /// name ("application/..."); without it, the element is this node.
        /// </summary>
        public void LoadFromXml(XElement element, bool keepRoot)
        {
            _element = keepRoot ? new XElement("root", element) : element;
            _name = _element.Name.LocalName;
            _value = null;
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// The element's text, trimmed; null for a node that does not exist in the XML.
        /// </summary>
        public string Value
        {
            get { return _element == null ? _value : _element.Value.Trim(); }
            set
            {
                if (_element == null)
                    _value = value;
                else
                    _element.Value = value ?? "";
            }
        }

        public GenericConfiguration Get(string path)
        {
            return Get(path, false);
        }

        public GenericConfiguration Get(string path, string defaultValue)
        {
            var node = Get(path, false);
            return node.Value == null ? new GenericConfiguration(node.Name, defaultValue) : node;
        }

        /// <summary>
        /// With create, every missing element on the path is added to the XML.
        /// </summary>
        public GenericConfiguration Get(string path, bool create)
        {
            if (string.IsNullOrEmpty(path))
                return this;
            var steps = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var current = _element;
            foreach (var step in steps)
            {
                string name;
                int index;
                ParseStep(step, out name, out index);
                var next = current == null ? null : current.Elements(name).ElementAtOrDefault(index);
                if (next == null && create && current != null)
                {
                    while (current.Elements(name).Count() <= index)
                        current.Add(new XElement(name));
                    next = current.Elements(name).ElementAt(index);
                }
                if (next == null)
                    return new GenericConfiguration(name, null);
                current = next;
            }
            return new GenericConfiguration(current);
        }

        /// <summary>
        /// Every element named by the last step under the node the rest of the path reaches, in
        /// document order; an index on the last step keeps only that one. Empty when the path does
        /// not exist.
        /// </summary>
        public List<GenericConfiguration> GetList(string path)
        {
            var list = new List<GenericConfiguration>();
            if (string.IsNullOrEmpty(path))
                return list;
            var split = path.TrimEnd('/').LastIndexOf('/');
            var parent = split < 0 ? this : Get(path.Substring(0, split));
            if (parent._element == null)
                return list;
            string name;
            int index;
            var hasIndex = ParseStep(path.TrimEnd('/').Substring(split + 1), out name, out index);
            var elements = parent._element.Elements(name);
            if (hasIndex)
                elements = elements.Skip(index).Take(1);
            list.AddRange(elements.Select(e => new GenericConfiguration(e)));
            return list;
        }

        private static bool ParseStep(string step, out string name, out int index)
        {
            var match = StepRegex.Match(step);
            if (!match.Success)
                throw new ArgumentException(string.Format("Unsupported configuration path step '{0}'", step));
            name = match.Groups["name"].Value;
            var hasIndex = match.Groups["index"].Success;
            index = hasIndex ? int.Parse(match.Groups["index"].Value) : 0;
            return hasIndex;
        }
    }
}
