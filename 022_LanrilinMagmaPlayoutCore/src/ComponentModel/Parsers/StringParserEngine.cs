/*
 * Turns configuration strings into typed values using an ordered list of IStringParser plus
 * StringConversions for supported types. ConvertValue offers the raw text to each parser in turn
 * and then falls back to StringConversions. ConvertExpression handles "{prefix:text}" by
 * dispatching to the parser with that prefix, and it parses a string result again as a new
 * expression. Prefixes must be unique within one engine.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Parsers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Lanrilin.Magma.Playout.Core.Helpers;

    public class StringParserEngine : ICloneable
    {
        private List<IStringParser> m_StringParsers = new List<IStringParser>();
        /// <summary>
        /// Prefix-to-parser map. Dictionary.Add throws ArgumentException when a second parser
        /// arrives with a prefix already present.
        /// </summary>
        private Dictionary<string, IStringParser> m_parsersById = new Dictionary<string, IStringParser>();

        public StringParserEngine(params IStringParser[] parsers)
        {
            this.Add(parsers);
        }

        public StringParserEngine(IEnumerable<IStringParser> parsers)
        {
            this.Add(parsers);
        }

        public void Add(params IStringParser[] parsers)
        {
            this.Add((IEnumerable<IStringParser>)parsers);
        }

        public void Add(IEnumerable<IStringParser> parsers)
        {
            foreach (IStringParser p in parsers)
            {
                // Null entries are skipped without error.
                if (p != null)
                {
                    this.m_StringParsers.Add(p);
                    this.m_parsersById.Add(p.Prefix, p);
                }
            }
        }

        public StringParserEngine Clone()
        {
            // The clone is shallow: it gets new collections but shares the same parser instances,
            // so adding to it leaves this engine unchanged.
            return new StringParserEngine(this.m_StringParsers);
        }

        object ICloneable.Clone()
        {
            return new StringParserEngine(this.m_StringParsers);
        }

        public bool ConvertValue(string strvalue, Type destType, out object o)
        {
            // The first parser that returns true wins, so the order of Add calls decides which
            // source takes precedence.
            foreach (var parser in this.m_StringParsers)
            {
                if (parser.Convert(strvalue, destType, out o))
                    return true;
            }
            // Reached only after every parser has declined the text.
            if (StringConversions.IsTypeSupported(destType))
            {
                o = StringConversions.ParseValue(strvalue, destType);
                return true;
            }
            o = null;
            return false;
        }

        public bool ConvertExpression(string strvalue, Type destType, out object o)
        {
            // All three conditions are required. For example, "{abc}" with no colon is handled as
            // plain text.
            if (strvalue.StartsWith("{") && strvalue.EndsWith("}") && strvalue.Contains(':'))
            {
                // parametro con parser complesso { xxxxx : yyyyyyy }
                strvalue = strvalue.Substring(1, strvalue.Length - 2);
                // A count of 2 splits on the first colon only, so "{config:/a:b}" gives the prefix
                // "config" and the text "/a:b". Nothing is trimmed, so "{ config :x}" looks up "
                // config " and fails.
                string[] g = strvalue.Split(new[] { ':' }, 2);
                if (this.m_parsersById.ContainsKey(g[0]))
                {
                    bool r = this.m_parsersById[g[0]].Convert(g[1], destType, out o);
                    // A string result is parsed again. For example, "{config:/root/w}" yields
                    // "720", which is not braced and so goes to StringConversions, becoming an int
                    // if that type is supported.
                    if (r && o is string)
                    {
                        // redirect
                        return this.ConvertExpression(o as string, destType, out o);
                    }
                    return r;
                }
                else
                {
                    // An unknown prefix fails outright, with no fallback to StringConversions.
                    o = null;
                    return false;
                }
            }
            else if (StringConversions.IsTypeSupported(destType))
            {
                o = StringConversions.ParseValue(strvalue, destType);
                return true;
            }
            else
            {
                o = null;
                return false;
            }
        }
    }
}
