/*
 * Resolves an expression's text by exact key lookup in a dictionary supplied by the caller, under
 * a prefix chosen at construction. The destination type is ignored.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Parsers
{
    using System;
    using System.Collections.Generic;

    public class DictionaryStringParser : IStringParser
    {
        private Dictionary<string, object> m_Dictionary;

        public DictionaryStringParser(string prefix, Dictionary<string, object> dictionary)
        {
            this.Prefix = prefix;
            // The dictionary is held by reference, so changes the caller makes later are visible
            // to Convert.
            this.m_Dictionary = dictionary;
        }

        public bool Convert(string strvalue, Type destType, out object o)
        {
            return this.m_Dictionary.TryGetValue(strvalue, out o);
        }

        public string Prefix
        {
            get;
            private set;
        }
    }
}
