/*
 * Turns parsed message, enum and service definitions into source code through a CodeDOM provider.
 * Generate builds one CodeNamespace and adds imports through GenerateUsing. It then appends one
 * generated type per input definition, in input order, and passes the namespace to
 * CreateSourceCode, which prints it with the provider set by the constructor. The provider lives
 * in a static field, so all instances share it. Metatags reads metadata tags from a definition and
 * can convert a tag's text into an enum value.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Language.Generators
{
    public class CodeGenerator : ServiceCodeGenerator
    {
        /// <summary>
        /// Caller-supplied namespaces are imported first, in list order, followed by a fixed set:
        /// System and four framework namespaces.
        /// </summary>
        private static void GenerateUsing(CodeNamespace ns, List<string> namespaces)
        {
            foreach (string i in namespaces)
            {
                ns.Imports.Add(new CodeNamespaceImport(i));
            }
            ns.Imports.Add(new CodeNamespaceImport("System"));
            ns.Imports.Add(new CodeNamespaceImport("Lanrilin.Framework.ISC.Data.Collections"));
            ns.Imports.Add(new CodeNamespaceImport("Lanrilin.Framework.ISC.Data.Collections.Remote"));
            ns.Imports.Add(new CodeNamespaceImport("Lanrilin.Framework.ISC.Messaging.Runtime.Services"));
            ns.Imports.Add(new CodeNamespaceImport("Lanrilin.Framework.ISC.Messaging.Runtime.Connectables"));
        }

        private static string CreateSourceCode(CodeNamespace codeNamespaceDeclaration)
        {
            // Generation stops here with an ISCException, rather than inside the CodeDOM call,
            // when the constructor was given no provider.
            if (_provider == null) throw new ISCException("No code provider specified");

            var options = new CodeGeneratorOptions();
            // Members are printed without blank lines between them and are indented with four
            // spaces.
            options.BlankLinesBetweenMembers = false;
            options.IndentString = "    ";

            StringWriter sw = new StringWriter();
            _provider.GenerateCodeFromNamespace(codeNamespaceDeclaration, sw, options);
            return sw.ToString();
        }

        /// <summary>
        /// Static, so each constructor call replaces the provider used by every CodeGenerator and
        /// returned by the static Provider property.
        /// </summary>
        private static CodeDomProvider _provider = null;

        /// <summary>
        /// Each read creates a new provider object; passing one of these to the constructor selects
        /// the output language.
        /// </summary>
        public static CodeDomProvider CSharpProvider { get { return new Microsoft.CSharp.CSharpCodeProvider(); } }
        public static CodeDomProvider VisualBasicProvider { get { return new Microsoft.VisualBasic.VBCodeProvider(); } }
        public static CodeDomProvider Provider { get { return _provider; } }

        public CodeGenerator(CodeDomProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Every element of compilables must be one of the six handled definition kinds. Any other
        /// kind throws, and no source is returned. Types appear in the output in array order.
        /// </summary>
        public string Generate(BaseType[] compilables, string namespaceName, List<string> namespaces)
        {
            CodeNamespace code = new CodeNamespace(namespaceName);
            GenerateUsing(code, namespaces);

            for (int i = 0, count = compilables.Length; i < count; i++)
            {
                if (compilables[i] is MessageType)
                    code.Types.Add(GenerateType(code, (MessageType)compilables[i]));
                else if (compilables[i] is EnumType)
                    code.Types.Add(GenerateType(code, (EnumType)compilables[i]));
                else if (compilables[i] is ServiceExecuteType)
                    code.Types.Add(GenerateService(code, (ServiceExecuteType)compilables[i]));
                else if (compilables[i] is ServiceQueryType)
                    code.Types.Add(GenerateService(code, (ServiceQueryType)compilables[i]));
                else if (compilables[i] is ServicePublishType)
                    code.Types.Add(GenerateService(code, (ServicePublishType)compilables[i]));
                else if (compilables[i] is ServiceMessagesetType)
                    code.Types.Add(GenerateService(code, (ServiceMessagesetType)compilables[i]));
                else
                    throw new ISCException("Unknown type passed to the code generator " + compilables[i].GetType().FullName);
            }

            return CreateSourceCode(code);
        }
    }

    public static class Metatags
    {
        internal enum ChangeNotificationOptions
        {
            Automatic,
            Manual,
            Freezable,
            None
        }

        /// <summary>
        /// Returns 0 when the tag is absent. Otherwise it parses the tag text as a member name of
        /// enumType, ignoring case, and returns that member's numeric value. For example, the value
        /// "manual" with ChangeNotificationOptions gives 1, and a missing tag reads the same as
        /// Automatic, which is 0. Text that names no member makes Enum.Parse throw.
        /// </summary>
        public static int Get(BaseType type, string tag, Type enumType)
        {
            string value = type.Meta.GetMeta(tag);
            if (value == null) return 0;
            return (int)Enum.Parse(enumType, value, true);
        }

        public enum Tags
        {
            ChangeNotificationOptions,
            NETAttribute
        }

        public static string Get(BaseType type, string tag)
        {
            return type.Meta.GetMeta(tag);
        }

        /// <summary>
        /// Returns every value stored for the tag in the definition's metadata, where Get returns a
        /// single value.
        /// </summary>
        public static string[] GetAll(BaseType type, string tag)
        {
            return type.Meta.GetAllMeta(tag);
        }
    }
}
