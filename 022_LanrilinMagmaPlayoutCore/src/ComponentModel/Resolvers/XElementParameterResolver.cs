/*
 * Supplies the text of the XML attribute named after the parameter for the base class to convert;
 * the requested type is ignored here, and a missing attribute leaves the parameter unresolved.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel.Parsers;
using Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers.Base;
using System;
using System.Xml.Linq;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers
{
    public class XElementParameterResolver : ExpressionParameterResolverBase
    {
        private XElement m_Xml;

        public XElementParameterResolver(XElement xmlElement, StringParserEngine converter)
            : base(converter)
        {
            m_Xml = xmlElement;
        }

        protected override string GetStringValue(string id, Type type)
        {
            return m_Xml.Attribute(id)?.Value;
        }
    }

}
