/*
 * Base for resolvers that read a parameter as text and convert it to the requested type. A null
 * string from GetStringValue means no value; otherwise the StringParserEngine's conversion decides
 * both the result and its success.
 */
using Lanrilin.Magma.Playout.Core.ComponentModel.Parsers;
using System;

namespace Lanrilin.Magma.Playout.Core.ComponentModel.Resolvers.Base
{
    public abstract class ExpressionParameterResolverBase : IParameterResolver
    {
        private StringParserEngine m_Converter;

        protected abstract string GetStringValue(string id, Type type);

        public ExpressionParameterResolverBase(StringParserEngine converter)
        {
            m_Converter     = converter;
        }

        public bool Resolve(string paramName, Type type, out object resolved)
        {
            var value = GetStringValue(paramName, type);
            if (value != null) 
                return m_Converter.ConvertExpression(value, type, out resolved);
            
            resolved = null;
            return false;
        }
    }
}
