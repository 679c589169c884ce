/*
 * Keeps one static GenericParser as shared state and exposes parsing as static calls. Each Parse
 * or ParseText call replaces that parser with a fresh ServiceParser and runs it on the input. It
 * then copies the enum, message, service and package types the parser found into a new Dictionary,
 * depending on which parser types the instance can be cast to. The parser stays reachable through
 * CurrentParser, so callers read the namespace data after a parse and before the next one replaces
 * it.
 */
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Language.Parsers;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Core;
using IOISCFile = Lanrilin.Framework.ISC.Core.Configuration.File;


namespace Lanrilin.Framework.ISC.Language
{
    public static class Parser
    {
        /// <summary>
        /// Each access to the ServiceParser property builds a new instance, so this starts as an
        /// unused parser until the first parse replaces it.
        /// </summary>
        private static GenericParser _parser = ServiceParser;

        /// <summary>
        /// Registration depends on the runtime type of _parser: enums and messages come in when it
        /// is a TypeParser, services when it is a ServiceParser, packages when it is a
        /// PackageParser. An exception thrown partway is swallowed, so a partly filled dictionary
        /// can come back without any error.
        /// </summary>
        private static Lanrilin.Framework.ISC.Data.Types.Dictionary GetFilledDictionary()
        {
            var dict = new Lanrilin.Framework.ISC.Data.Types.Dictionary();

            try
            {
                TypeParser _typeParser = _parser as TypeParser;
                if (_typeParser != null)
                    dict.RegisterEnumTypes(_typeParser.DefinedEnumTypes);

                if (_typeParser != null)
                    dict.RegisterMessageTypes(_typeParser.DefinedMessageTypes);

                ServiceParser _serviceParser = _parser as ServiceParser;
                if (_serviceParser != null)
                    dict.RegisterServiceTypes(_serviceParser.DefinedServiceTypes);

                PackageParser _packageParser = _parser as PackageParser;
                if (_packageParser != null)
                    dict.RegisterPackageTypes(_packageParser.DefinedPackageTypes);
            }
            catch (System.Exception) {}

            return dict;
        }

        /// <summary>
        /// Each get returns a new parser with no state carried over; nothing is cached.
        /// </summary>
        internal static PackageParser PackageParser
        {
            get { return new PackageParser(); }
        }

        internal static ServiceParser ServiceParser
        {
            get { return new ServiceParser(); }
        }

        public static TypeParser TypeParser
        {
            get { return new TypeParser(); }
        }

        /// <summary>
        /// A value set here lasts only until the next Parse or ParseText, which overwrite it with a
        /// new ServiceParser.
        /// </summary>
        public static GenericParser CurrentParser
        {
            get { return _parser; }
            set { _parser = value; }
        }

        public static Lanrilin.Framework.ISC.Data.Types.Dictionary ParseText(string source)
        {
            if (source == null)
                throw new System.ArgumentNullException("source");

            // A fresh parser per call keeps the imported and expanded file lists of earlier parses
            // from affecting this one.
            _parser = ServiceParser;
            _parser.Parse(source);
            return GetFilledDictionary();
        }

        public static Lanrilin.Framework.ISC.Data.Types.Dictionary Parse(string filename)
        {
            if (filename == null)
                throw new System.ArgumentNullException("filename");

            _parser = ServiceParser;
            _parser.ParseTextFile(IOISCFile.GetFullPath(filename));
            return GetFilledDictionary();
        }

        /// <summary>
        /// Unlike the other overloads this one does not check filename for null. The out values
        /// come from the same parser run, and namespaces is that parser's own list, not a copy.
        /// </summary>
        public static Lanrilin.Framework.ISC.Data.Types.Dictionary Parse(string filename, out string resolvedText, out string ns, out List<string> namespaces)
        {
            _parser = ServiceParser;
            _parser.ParseTextFile(IOISCFile.GetFullPath(filename));
            resolvedText = _parser.ResolvedText;
            ns = _parser.Namespace;
            namespaces = _parser.Namespaces;
            return GetFilledDictionary();
        }
    }
}
