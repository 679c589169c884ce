/*
 * Contract for the value sources StringParserEngine tries. Prefix names the source inside
 * "{prefix:text}" expressions.
 */
namespace Lanrilin.Magma.Playout.Core.ComponentModel.Parsers
{
    using System;

    public interface IStringParser
    {
        bool Convert(string strvalue, Type destType, out object o);
        string Prefix { get; }
    }
}
