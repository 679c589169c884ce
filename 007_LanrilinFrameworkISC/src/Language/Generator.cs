/*
 * Turns ISC source, read from a file or passed as a string, into C# or Visual Basic source text.
 * Each entry point first picks a CodeGenerator provider for the target language, then parses the
 * input through the static Parser. It then reads the namespace and the imported namespaces from
 * Parser.CurrentParser and hands them, with every defined type, to the generator. The file-output
 * overload runs the same path and writes the returned text to disk.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Core.Configuration;
using Lanrilin.Framework.ISC.Language.Generators;
using Lanrilin.Framework.ISC.Language.Parsers;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Language
{
    public static class Generator
    {
        public enum TargetLanguage
        {
            CSharp,
            VisualBasic
        }

        /// <summary>
        /// The provider is chosen before parsing, so an unsupported language throws before the ISC
        /// file is read at all.
        /// </summary>
        public static string Generate(string iscFileName, TargetLanguage targetLanguage)
        {
            if (iscFileName == null)
                throw new System.ArgumentNullException("iscFileName");

            string result = "";

            CodeGenerator cg = null;
            switch (targetLanguage)
            {
                case TargetLanguage.CSharp:
                    cg = new CodeGenerator(CodeGenerator.CSharpProvider);
                    break;

                case TargetLanguage.VisualBasic:
                    cg = new CodeGenerator(CodeGenerator.VisualBasicProvider);
                    break;

                default:
                    throw new ISCException("Unsupported language specified");
            }

            var dict = Parser.Parse(iscFileName);
            // Parser.Parse has just replaced CurrentParser with the parser that read this file, so
            // these reads must follow the Parse call to see this file's namespaces.
            var currentNamespace = Parser.CurrentParser.Namespace;
            var namespaces = Parser.CurrentParser.Namespaces;
            // The generator receives the current namespace separately from the list of namespaces,
            // which Parser fills from imported files.
            result = cg.Generate(dict.GetAllDefinedTypes(), currentNamespace, namespaces);

            return result;
        }

        public static string GenerateCodeFromSource(string inputISCCode, TargetLanguage targetLanguage)
        {
            if (inputISCCode == null)
                throw new System.ArgumentNullException("iscFileName");

            string result = "";

            CodeGenerator cg = null;
            switch (targetLanguage)
            {
                case TargetLanguage.CSharp:
                    cg = new CodeGenerator(CodeGenerator.CSharpProvider);
                    break;

                case TargetLanguage.VisualBasic:
                    cg = new CodeGenerator(CodeGenerator.VisualBasicProvider);
                    break;

                default:
                    throw new System.Exception("Unsupported language specified");
            }

            // Same flow as the file overload, but without a file path, so relative import or
            // expand paths resolve against whatever working directory the fresh parser holds.
            var dict = Parser.ParseText(inputISCCode);
            var currentNamespace = Parser.CurrentParser.Namespace;
            var namespaces = Parser.CurrentParser.Namespaces;
            result = cg.Generate(dict.GetAllDefinedTypes(), currentNamespace, namespaces);

            return result;
        }

        /// <summary>
        /// File.WriteAllText creates the output file or overwrites an existing one; the whole text
        /// is generated in memory before anything is written.
        /// </summary>
        public static void Generate(string iscFileName, string outputFileName, TargetLanguage targetLanguage)
        {
            if (iscFileName == null)
                throw new System.ArgumentNullException("iscFileName");

            if (outputFileName == null)
                throw new System.ArgumentNullException("outputFileName");

            System.IO.File.WriteAllText(outputFileName, Generate(iscFileName, targetLanguage));
        }
    }
}
