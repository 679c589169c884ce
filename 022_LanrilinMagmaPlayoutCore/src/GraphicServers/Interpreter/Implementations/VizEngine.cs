/*
 * Constants and token kinds for the engine's raw text protocol, in which words are separated by a
 * single space and each command ends with a NUL character.
 */
using System.Linq;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    /// <summary>
    /// Raw protocol direct from the engine
    /// </summary>
    static class VizEngineProtocol
    {
        public const string theSeparator = " ";
        public const string theEndOfLine = "\0";
    }
    enum VizEngineCommandTokenType
    {
        /// <summary>
        /// Unknown is the zero value, so a default-initialised token type reads as Unknown.
        /// </summary>
        Unknown = 0,
        BOL = 1,
        EOL = 2,
        Verb = 3,
        Identifier = 4
    }
}
