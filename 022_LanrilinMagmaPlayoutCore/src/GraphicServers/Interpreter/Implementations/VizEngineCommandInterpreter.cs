/*
 * Interprets a Viz Engine command string in three stages: the lexer splits it into typed tokens,
 * the parser consumes them, and Execute runs against a context whose Scene and Layer the getters
 * return. The context is reset first, so the names come only from the most recent command.
 */
using Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter;
using System;

namespace Lanrilin.Magma.Playout.Core.GraphicServers.Interpreter.Implementations
{
    class VizEngineCommandInterpreter : IEngineCommandInterperter<string>
    {
        private const string theSeparator = " ";
        private const string theEndOfLine = "\0";

        public void Interpret(string command)
        {
            _context.Reset();

            var tokens = this._lexer.Tokenize(command);

            this._parser.Parse(tokens);

            this._parser.Execute(this._context);
        }

        public string GetLayerName()
        {
            return _context.Layer;
        }

        public string GetSceneName()
        {
            return _context.Scene;
        }

        #region inner classes

        /// <summary>
        /// Marks the exact word -1 as beginning of line; the commands built by
        /// VizEngineGraphicServer start with it.
        /// </summary>
        private class BolDetector : IDetector<VizEngineCommandTokenType>
        {
            public bool TryDetect(string tokenWord, out VizEngineCommandTokenType value)
            {
                if (string.Equals(tokenWord, "-1", StringComparison.InvariantCulture))
                    value = VizEngineCommandTokenType.BOL;
                else
                    value = VizEngineCommandTokenType.Unknown;

                return value == VizEngineCommandTokenType.BOL;
            }
        }

        /// <summary>
        /// Matches a token that is exactly the NUL end-of-line marker, which the lexer emits as its
        /// own token.
        /// </summary>
        private class EolDetector : IDetector<VizEngineCommandTokenType>
        {
            public bool TryDetect(string tokenWord, out VizEngineCommandTokenType value)
            {
                if (string.Equals(tokenWord, theEndOfLine, StringComparison.InvariantCulture))
                    value = VizEngineCommandTokenType.EOL;
                else
                    value = VizEngineCommandTokenType.Unknown;

                return value == VizEngineCommandTokenType.EOL;
            }
        }

        private class VerbDetector : IDetector<VizEngineCommandTokenType>
        {
            /// <summary>
            /// Eight verbs, matched case-insensitively, so load and LOAD both become Verb.
            /// </summary>
            private static readonly string[] _verbs = new string[] { "LOAD", "SET", "SET_OBJECT", "STOP", "START", "INVOKE", "SHOW", "PREVIEW" };

            public bool TryDetect(string tokenWord, out VizEngineCommandTokenType value)
            {
                value = VizEngineCommandTokenType.Unknown;

                if (string.IsNullOrEmpty(tokenWord))
                    return false;

                foreach (var verb in _verbs)
                {
                    if (string.Equals(tokenWord, verb, StringComparison.InvariantCultureIgnoreCase))
                    {
                        value = VizEngineCommandTokenType.Verb;
                        break;
                    }
                }

                return value == VizEngineCommandTokenType.Verb;
            }
        }

        private class IdentifierDetector : IDetector<VizEngineCommandTokenType>
        {
            public bool TryDetect(string tokenWord, out VizEngineCommandTokenType value)
            {
                // Accepts any word that is not empty or whitespace, so it must stay last in the
                // detector list. Separator tokens, which are a single space, and empty words fall
                // through unmatched, so the lexer drops them.
                if (string.IsNullOrWhiteSpace(tokenWord))
                {
                    value = VizEngineCommandTokenType.Unknown;
                    return false;
                }

                value = VizEngineCommandTokenType.Identifier;
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Detector order is the match priority, because the lexer keeps the first detector that
        /// accepts a word: -1 becomes BOL rather than Identifier, and SET becomes Verb. These
        /// fields are initialized per instance, so each interpreter has its own lexer, parser and
        /// context.
        /// </summary>
        private readonly Lexer<VizEngineCommandTokenType> _lexer = new Lexer<VizEngineCommandTokenType>(theSeparator, theEndOfLine,
                                                                                                        new BolDetector(),
                                                                                                        new EolDetector(),
                                                                                                        new VerbDetector(),
                                                                                                        new IdentifierDetector());

        private readonly VizEngineParser _parser = new VizEngineParser();
        private readonly VizEngineContext _context = new VizEngineContext();
    }
}
