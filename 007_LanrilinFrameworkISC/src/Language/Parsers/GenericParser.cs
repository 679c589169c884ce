/*
 * Provides the parsing machinery shared by the ISC parsers. Parse strips comments, inlines expand
 * directives, and recursively parses import files on this same instance, moving their symbols into
 * _imports. It then requires exactly one namespace directive. Last, it finds every "name
 * identifier [meta(...)] {" header and passes the braced content to the handler a subclass
 * registered for that name. ParseTextFile sets _workingDir, which relative expand and import paths
 * are joined to, and the expanded and imported file lists persist for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Core;
using IOISCDir = Lanrilin.Framework.ISC.Core.Configuration.Directory;
using IOISCFile = Lanrilin.Framework.ISC.Core.Configuration.File;

namespace Lanrilin.Framework.ISC.Language.Parsers
{
    public abstract class GenericParser
    {
        /// common RegExp
        protected struct CommonEx
        {
            internal static string separators = @"\s";
            internal static string size = "[1-9][0-9]*";
            /// <summary>
            /// An identifier starts with a letter, followed by word characters or dots; the
            /// namespace directive uses the same pattern.
            /// </summary>
            internal static string identifier = @"[a-z,A-Z][\.\w]*";
            internal static string value = @"\w*";
            internal static string name = @"\w+";
            /// <summary>
            /// Uses .NET balancing groups: each '(' pushes Open and each ')' pops it, and
            /// (?(Open)(?!)) fails the match if any parenthesis stays open, so nested parentheses
            /// inside meta(...) are matched as a whole.
            /// </summary>
            internal static string meta = @"meta\([^\(\)]*(((?'Open'\()[^\(\)]*)+((?'Close-Open'\))[^\(\)]*)+)*(?(Open)(?!))\)";
            internal static string whatever = @"[^\}]*";
        }

        /// <summary>
        /// Handlers receive the block keyword, its identifier, the parsed metadata (null when the
        /// header has none) and the text between the braces.
        /// </summary>
        protected delegate void ParseBlock(string name, string identifier, Metadata meta, string content);

        /// after each parsing the resolved source is available
        public string ResolvedText { get; private set; }

        /// <summary>
        /// Import parsing runs on this same instance and overwrites Namespace with each imported
        /// file's value; Parse sets the outer file's namespace only after imports are resolved.
        /// </summary>
        public string Namespace { get; private set; }
        public List<string> Namespaces { get; private set; }

        /// common RegExp
        private Regex metaExp = new Regex(
                                    @"((?<key>\w+)=\""(?<value>[^\""]+)[^,])+",
                                    RegexOptions.Singleline);

        private Regex namespaceExp = new Regex(
                                    "namespace" + CommonEx.separators + @"+(?<filename>" + CommonEx.identifier + ")",
                                    RegexOptions.Singleline);

        /// <summary>
        /// Everything up to the next whitespace is taken as the path, and it is later joined to
        /// _workingDir.
        /// </summary>
        private Regex expandExp = new Regex(
                                    @"expand\s+(?<filename>[\S]+)",
                                    RegexOptions.Singleline);

       private Regex importExp = new Regex(
                                    @"import\s+(?<filename>[\S]+)",
                                    RegexOptions.Singleline);

        /// <summary>
        /// The match ends just after the opening brace, so m.Index + m.Length is the first
        /// character of the block content.
        /// </summary>
        private Regex blockExp = new Regex(	@"(?<name>" + CommonEx.name + 
											@")" + CommonEx.separators + @"+" +
											@"(?<identifier>"+ CommonEx.identifier + @")(" + CommonEx.separators + @"+(?<meta>" + CommonEx.meta +
											@"))?" + CommonEx.separators + @"*\{",
											RegexOptions.Singleline);

        private Regex commentExp = new Regex(@"\/\/.*|/\*[\d\D]*?\*/");

        /// main parsers code starts here
        private string _workingDir = null;

        private List<string> _importedFilenames = new List<string>();
        /// <summary>
        /// ParseTextFile also adds the top-level file here, so a file that expands itself is
        /// rejected.
        /// </summary>
        private List<string> _expandedFilenames = new List<string>();

        /// <summary>
        /// _symbols is merged into _imports and then cleared after each imported file is parsed.
        /// </summary>
        protected Dictionary _imports = new Dictionary();
        protected Dictionary _symbols = new Dictionary();
        /// <summary>
        /// Keyed by block keyword; registering the same name again replaces the earlier handler.
        /// </summary>
        private Dictionary<string, ParseBlock> _parsers = new Dictionary<string, ParseBlock>();


        /// <summary>
        /// Constructor
        /// </summary>
        public GenericParser()
        {
            Namespaces = new List<string>();
        }

        private bool IsAlreadyConsidered(string filename, List<string> alreadyConsideredFiles)
        {
            return alreadyConsideredFiles.Contains( IOISCFile.GetFullPath(filename) );
        }

        protected void RegisterBlockParser(string name, ParseBlock parser)
        {
            _parsers[name] = parser;
        }

        /// <summary>
        /// Each expand directive is replaced by the named file's text, with comments stripped and
        /// its own expands resolved recursively. Paths inside expanded files are still joined to
        /// the current _workingDir, not to the expanded file's directory.
        /// </summary>
        protected string ResolveExpands(string text)
        {
            MatchCollection mcol = expandExp.Matches(text);

            for (int i = 0; i < mcol.Count; i++)
            {
                Match m = mcol[i];
                string filename = m.Groups["filename"].Value;
                // Plain string concatenation works only because ParseTextFile ends _workingDir
                // with a directory separator.
                string fullname = IOISCFile.GetFullPath(_workingDir + filename);

                if (_expandedFilenames.Contains(fullname))
                    throw new ParserException("Illegal recursive expantion of file {0}", fullname);

                _expandedFilenames.Add(fullname);

                try
                {
                    string expand = ResolveExpands(StripComments(IOISCFile.ReadAllText(fullname)));
                    // String.Replace substitutes every occurrence of the directive text, not only
                    // this match.
                    text = text.Replace(m.ToString(), expand);
                }
                catch (System.Exception e)
                {
                    // Errors from nested expansions, including the recursion error, are wrapped
                    // here, so their messages nest one level per file.
                    throw new ParserException("Unable to expand file {0}: {1}", fullname, e.Message);
                }
            }

            return text;
        }

        /// <summary>
        /// Import results go into _imports directly, as a side effect of parsing each imported file
        /// on this instance.
        /// </summary>
        protected Dictionary ResolveImports(string text)
        {
            MatchCollection mcol = importExp.Matches(text);
            Dictionary imports = new Dictionary();
            
            for (int i = 0; i < mcol.Count; i++)
            {
                Match m = mcol[i];
                string filename = m.Groups["filename"].Value;
                string fullname = filename = IOISCFile.GetFullPath(_workingDir + filename);

                // An import already seen is skipped silently, unlike a repeated expand, which
                // throws.
                if (!_importedFilenames.Contains(fullname))
                {
                    _importedFilenames.Add(fullname);

                    try
                    {
                        string oldWorkingDir = _workingDir;
                        // ParseTextFile resets _workingDir to the imported file's directory, so it
                        // is saved and restored for the remaining imports of this file.
                        ParseTextFile(fullname);
                        _workingDir = oldWorkingDir;
                        
                        _imports.Merge(_symbols);
                        if (Namespace != null)
                            Namespaces.Add(Namespace);

                        // Clearing keeps one imported file's symbols from being merged again along
                        // with the next one.
                        _symbols.ClearAll();
                    }
                    catch (System.Exception e)
                    {
                        throw new ParserException("Unable to import file " + fullname + ": " + e.Message, new string[] {});
                    }
                }
            }

            return imports;
        }

        protected string GetNamespace(string text)
        {
            MatchCollection mcol = namespaceExp.Matches(text);
            // Zero directives or more than one both throw, so each parsed file needs exactly one
            // namespace.
            if (mcol.Count != 1)
                throw new ParserException("Wrong number of namespace directives found", new string[] {});

            return mcol[0].Groups["filename"].Value;
        }

        /// <summary>
        /// For example, meta(a="1", b="x\"y") is cut to a="1", b="x\"y" by dropping the
        /// five-character "meta(" and the final ")". This yields a=1 and b=x"y, with keys and
        /// values trimmed. An empty group means no meta and returns null.
        /// </summary>
        protected Metadata ParseMeta(string name, string identifier, string text)
        {
            if (text == "")
                return null;

            text = text.Substring(5, text.Length - 6);

            Metadata meta = new Metadata();

            int i = 0;
            while (i < text.Length)
            {
                StringBuilder key = new StringBuilder();
                StringBuilder value = new StringBuilder();

                while (i < text.Length && text[i] != '=')
                    key.Append(text[i++]);

                // Skips to the opening quote of the value; with no quote, parsing stops.
                int q = text.IndexOf('"', i);
                if (q == -1)
                    break;
                i = q + 1;
                // A quote preceded by a backslash counts as part of the value; the first unescaped
                // quote ends it.
                while (i < text.Length && (text[i] != '"' || text[i - 1] == '\\'))
                    value.Append(text[i++]);

                meta.SetMeta(key.ToString().Trim(), value.ToString().Trim().Replace(@"\""", "\""));

                // Jumps past the next comma to the next key; with no comma left, i steps over the
                // closing quote, which normally ends the loop.
                int j = text.IndexOf(',', i);
                if (j == -1)
                    i++;
                else
                    i = j + 1;
            }

            // Text with no quoted value yields no pair at all and is reported as a syntax error.
            if (meta.Count == 0)
                throw new ParserException("Incorrect metadata syntax for {0} type {1} in {2}", name, identifier, text);

            return meta;
        }

        /// <summary>
        /// The scan starts at depth 1, just after the opening brace, and returns the text up to the
        /// matching brace. For "a{b{c}d}e" with startIndex 2, depth goes 2, 1, 0 at index 7, and
        /// the result is "b{c}d".
        /// </summary>
        protected string GetBlockContent(string name, string identifier, string text, int startIndex)
        {
            int c = 1;
            int i = startIndex - 1;
            char[] delim = { '{', '}' };

            while (c > 0 && i < text.Length)
            {
                i = text.IndexOfAny(delim, i + 1);
                // With no brace left the depth never reached zero, and i is set to the length so
                // the check below throws.
                if (i == -1)
                {
                    i = text.Length;
                    break;
                }
                c += (text[i] == '{' ? 1 : -1);
            }

            if (i == text.Length)
                throw new ParserException("Unmatched curly brackets for {0} {1}", name, identifier);

            return text.Substring(startIndex, i - startIndex);
        }

        /// <summary>
        /// Headers are matched across the whole text, so blocks nested inside another block are
        /// also dispatched on their own, with their own content.
        /// </summary>
        protected void ParseBlocks(string text)
        {
            MatchCollection mcol = blockExp.Matches(text);

            for (int i = 0; i < mcol.Count; i++)
            {
                Match m = mcol[i];
                string name = m.Groups["name"].Value;
                string identifier = m.Groups["identifier"].Value;

                // Dots are allowed by the identifier pattern but rejected for block names. This
                // check and the meta parse run even for keywords without a handler, so such blocks
                // can still throw.
                if (identifier.IndexOf(".") != -1)
                    throw new ParserException("Invalid character '.' found in identifier {0}", identifier);

                Metadata meta = ParseMeta(name, identifier, m.Groups["meta"].Value);

                ParseBlock parser = null;

                if ( _parsers.TryGetValue(name, out parser) )
                    parser(name, identifier, meta, GetBlockContent(name, identifier, text, m.Index + m.Length));
            }
        }

        protected string StripComments(string text)
        {
            return commentExp.Replace(text, "");
        }

        /// <summary>
        /// Comments go first so commented-out directives are ignored, and expansion comes next so
        /// expanded text's imports and blocks count. The namespace is read after imports because
        /// parsing an import overwrites it.
        /// </summary>
        public void Parse(string text)
        {
            text = StripComments(text);
            text = ResolveExpands(text);

            _imports.Merge(ResolveImports(text));
            Namespace = GetNamespace(text);
            ResolvedText = text;
            ParseBlocks(text);
        }

        /// <summary>
        /// Failures anywhere in the file, including in imports and expands, are rethrown as a
        /// ParserException that names this file.
        /// </summary>
        public void ParseTextFile(string filename)
        {
            try
            {
                filename = IOISCFile.GetFullPath(filename);
                string text = IOISCFile.ReadAllText(filename);

                _expandedFilenames.Add(filename);

                // Sets the base directory used to resolve this file's expand and import paths.
                _workingDir = IOISCDir.GetDirectoryName(filename) + System.IO.Path.DirectorySeparatorChar;
                Parse(text);
            }
            catch (System.Exception e)
            {
                throw new ParserException("Unable to parse {0}: {1}", filename, e.Message);
            }
        }

    }
}
