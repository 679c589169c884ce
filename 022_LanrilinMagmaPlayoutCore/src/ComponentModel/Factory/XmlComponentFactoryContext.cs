/*
 * Builds components from an XML tree. An element with a "type" attribute in the component
 * namespace is created through the base CreateComponent, using an XElementParameterResolver over
 * that element and the parser. An element without it is treated as a container: its children are
 * resolved recursively into a set named after it. The longer ResolveXml overload assembles the
 * "null", optional "const" and "config" parsers and the resolvers, then delegates to the shorter
 * one. Each created component is registered in this context, so a later element can reach an
 * earlier one through the "component" prefix.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Factory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Lanrilin.Magma.Playout.Core.ComponentModel.Parsers;
    using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers;

    public class XmlComponentFactoryContext : ComponentFactoryContext, IStringParser
    {
        public const string XML_NAMESPACE_URI = "http://www.componentfactory.example/2012/Magma/ComponentFactory";
        /// <summary>
        /// Converted implicitly from the URI string. The type and id attributes are found only when
        /// qualified with this namespace.
        /// </summary>
        private readonly XNamespace component = XML_NAMESPACE_URI;
        

        public XmlComponentFactoryContext(ComponentFactory factory) : base(factory)
        {
        }

        public object ResolveXml(XElement xe, string objectSet = null, StringParserEngine optionalParser = null, IParameterResolver optionalResolver = null)
        {
            XAttribute type = xe.Attribute(this.component + "type");
            // The caller's engine is cloned so that adding this context does not change it. The
            // engine must not already hold a "component" prefix, because Add rejects duplicate
            // prefixes.
            StringParserEngine parser = optionalParser != null ? optionalParser.Clone() : new StringParserEngine();
            parser.Add(this);
            if (type != null)
            {
                IParameterResolver resolver = new XElementParameterResolver(xe, parser);
                // The element's own resolver comes first in the composite and the caller's
                // resolver second.
                if (optionalResolver != null)
                    resolver = new CompositeParameterResolver(new[] { resolver, optionalResolver });
                
                // The id is the id attribute or, failing that, the element's local name, so even
                // unnamed elements get registered. Siblings with the same name overwrite each
                // other in the id registry.
                return CreateComponent(type.Value, GetComponentId(xe), objectSet, resolver);
            }
            else
            {
                // Each child joins the set named after this container, and this container's own
                // objectSet is not passed down. For example, <Graphics><Logo
                // c:type="X"/></Graphics> registers Logo under "Logo" and in set "Graphics". The
                // recursion passes on the caller's original parser and resolver, and a container
                // returns null.
                foreach (var element in xe.Elements())
                    ResolveXml(element, GetComponentId(xe), optionalParser, optionalResolver);
                return null;
            }
        }

        public object ResolveXml(XElement xe, XElement xConfigKey, Dictionary<Type, object> knownObjectsByType, Dictionary<string, object> constObjects, StringParserEngine optionalParser = null, IParameterResolver optionalResolver = null)
        {
            var parser = optionalParser != null ? optionalParser.Clone() : new StringParserEngine();
            parser.Add(new NullStringParser());
            if (constObjects != null) 
                parser.Add(new DictionaryStringParser("const", constObjects));
            // Without an explicit config key element, "config" XPath lookups run against the root
            // of the element's own document or, for a standalone element, of its own tree.
            parser.Add(new XPathStringParser("config", xConfigKey ?? xe.AncestorsAndSelf().Last()));
                       
            IParameterResolver resolver = null;
            if (knownObjectsByType != null) 
                resolver = new ConstantsParameterResolver(null, knownObjectsByType);
            if (optionalResolver != null)
                resolver = new CompositeParameterResolver(new[] { resolver, optionalResolver });

            // The root gets no object set, so a typed root element joins no set.
            return ResolveXml(xe, null, parser, resolver);
        }

        private string GetComponentId(XElement xe)
        {
            XAttribute componentId = xe.Attribute(this.component + "id");
            if (componentId != null)
                return componentId.Value;
            else
                return xe.Name.LocalName;
        }
    }
}
