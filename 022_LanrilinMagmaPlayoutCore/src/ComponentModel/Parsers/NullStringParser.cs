/*
 * Recognises the literal text "null" and yields a null value. Any other text is reported as not
 * converted.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Parsers
{
    using System;

    public class NullStringParser : IStringParser
    {
        public bool Convert(string strvalue, Type destType, out object o)
        {
            o = null;
            // Both a plain "null" and "{null:null}" match. Success with a null value lets callers
            // tell an intended null apart from a failure.
            return strvalue == this.Prefix;
        }

        public string Prefix
        {
            get { return "null"; }
        }
    }
}
