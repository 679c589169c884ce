/*
 * Parses message, enum and longenum blocks of the interface language into type definitions and
 * registers them in the parser's symbol table. The constructor hooks one handler per block keyword
 * into GenericParser, which calls it with the block's identifier, metadata and body text. Each
 * handler splits the body with a regular expression, builds one field or item per match, and
 * stores the finished type under its namespace-qualified name. Message fields resolve their type
 * names through GetMessageFieldType, which searches built-in types, then this parser's
 * definitions, then imported ones. Only types already registered when a block is parsed can
 * therefore be referenced.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;

namespace Lanrilin.Framework.ISC.Language.Parsers
{
    public class TypeParser : GenericParser
    {
        /// <summary>
        /// Splits a field's type text into three parts: the type name, an optional trailing ? that
        /// marks it nullable, and an optional parenthesized size that serves as the string length.
        /// </summary>
        private Regex typeExp = new Regex(
                    @"(?<name>" + GenericParser.CommonEx.identifier + ")" +
                    "(?<nullable>\\?)?" +
                    @"(\((?<size>" + GenericParser.CommonEx.size + @")\))?",
                    RegexOptions.Singleline);

        /// <summary>
        /// Matches one field in this order: type text, whitespace, identifier, an optional
        /// bracketed size and optional metadata. For a field written as T(32) label[4], the type
        /// group holds T(32) and the size group holds 4.
        /// </summary>
        private Regex fieldExp = new Regex(
                    @"" + GenericParser.CommonEx.separators + @"*" +
                    "(?<type>" + GenericParser.CommonEx.identifier +
                    @"(?<nullable>\?)?" +
                    @"(\(" + GenericParser.CommonEx.size + @"\))?)" +
                    GenericParser.CommonEx.separators + @"+" +
                    "(?<identifier>" + GenericParser.CommonEx.identifier + @")" +
                    @"(\[(?<size>" + GenericParser.CommonEx.size + @")\])?" +
                    @"(" + GenericParser.CommonEx.separators + @"+(?<meta>" + GenericParser.CommonEx.meta + @"))?",
                    RegexOptions.Singleline);

        /// <summary>
        /// Matches one enum item: an identifier, an optional explicit value, and optional metadata.
        /// The value is = followed by an optional minus sign and digits, and the value group keeps
        /// the = and any whitespace after it.
        /// </summary>
        private Regex itemExp = new Regex(
                    @"" + GenericParser.CommonEx.separators + @"*" +
                    "(?<identifier>" + GenericParser.CommonEx.identifier + ")" +
                    @"(" + GenericParser.CommonEx.separators + @"*(?<value>=" + GenericParser.CommonEx.separators + @"*(-)?[0-9]+))?" +
                    @"(" + GenericParser.CommonEx.separators + @"+(?<meta>" + GenericParser.CommonEx.meta + @"))?",
                    RegexOptions.Singleline);

        /// <summary>
        /// Defined types are keyed by their namespace-qualified name, as stored by the Parse
        /// handlers below.
        /// </summary>
        public Dictionary<string, MessageType> DefinedMessageTypes { get { return _symbols.MessageTypes; } }
        public Dictionary<string, EnumType> DefinedEnumTypes { get { return _symbols.EnumTypes; } }
        public Dictionary<string, MessageType> ImportedMessageTypes { get { return _imports.MessageTypes; } }
        public Dictionary<string, EnumType> ImportedEnumTypes { get { return _imports.EnumTypes; } }

        public TypeParser()
        {
            RegisterBlockParser("message", new GenericParser.ParseBlock(ParseMessageType));
            RegisterBlockParser("enum", new GenericParser.ParseBlock(ParseEnumType));
            RegisterBlockParser("longenum", new GenericParser.ParseBlock(ParseLongEnumType));
        }

        /// <summary>
        /// size is the element count from the field's brackets, or -1 when there are none, and it
        /// is parsed for every kind of field. A string's length comes instead from the parentheses
        /// in the type text. The type text must yield exactly one typeExp match. The resolved type
        /// is tried as message, enum, scalar, then string. If T resolves to the string type, T(32)
        /// with [4] gives a StringField with count 4 and length 32. A string field without a length
        /// throws.
        /// </summary>
        private SimpleField CreateField(string identifier, string type, string size, bool isOptional, Metadata meta)
        {
            MatchCollection m = typeExp.Matches(type);
            if (m.Count == 0) throw new ParserException("Syntax error on type {0} specified for field {1}", type, identifier);
            if (m.Count > 1) throw new ParserException("Syntax error on type {0} specified for field {1}", type, identifier);

            MessageFieldType fieldType = GetMessageFieldType(m[0].Groups["name"].Value);
            if (fieldType == null) throw new ParserException("Unknown data type {0} referred in field {1}", m[0].Groups["name"].Value, identifier);

            // Nullability is set on the resolved type object before the field is built from it.
            fieldType.IsNullable = m[0].Groups["nullable"].Value == "?";

            if (fieldType is MessageFieldMessage)
                return new MessageField(identifier, (MessageFieldMessage)fieldType, Int32.Parse(size), isOptional, meta);
            else if (fieldType is MessageFieldEnum)
                return new EnumField(identifier, (MessageFieldEnum)fieldType, Int32.Parse(size), isOptional, meta);
            else if (fieldType.IsScalar)
                return new SimpleField(identifier, fieldType, Int32.Parse(size), isOptional, meta);
            else if (fieldType is MessageFieldString)
            {
                string stringSize = m[0].Groups["size"].Value;
                if (stringSize == "") throw new ParserException("String size not specified for field {0}", identifier);
                return new StringField(identifier, Int32.Parse(size), Int32.Parse(stringSize), isOptional, meta);
            }
            else
                throw new ParserException("Unknown type {0} specified for field {1}", type, identifier);
        }

        /// <summary>
        /// Returns null when nothing matches, which CreateField reports as an unknown data type.
        /// Built-in names are checked first. A name without a dot is then qualified with the
        /// current Namespace, so Point in namespace A.B is looked up as A.B.Point, with the bare
        /// name as a fallback. Local definitions are searched before imports, and message types
        /// before enum types of the same name.
        /// </summary>
        private MessageFieldType GetMessageFieldType(string name)
        {
            MessageFieldType fieldType = MessageFieldType.GetTypeByName(name);
            if (fieldType != null) return fieldType;

            string fullName = name.IndexOf(".") < 0 ? (String.IsNullOrEmpty(Namespace) ? name : Namespace + "." + name) : name;

            MessageType message = null;
            if (_symbols.MessageTypes.TryGetValue(fullName, out message))
                return new MessageFieldMessage(message);
            else if (_imports.MessageTypes.TryGetValue(fullName, out message))
                return new MessageFieldMessage(message);
            else if (_symbols.MessageTypes.TryGetValue(name, out message))
                return new MessageFieldMessage(message);
            else if (_imports.MessageTypes.TryGetValue(name, out message))
                return new MessageFieldMessage(message);

            EnumType en = null;
            if (_symbols.EnumTypes.TryGetValue(fullName, out en))
                return new MessageFieldEnum(en);
            else if (_imports.EnumTypes.TryGetValue(fullName, out en))
                return new MessageFieldEnum(en);
            else if (_symbols.EnumTypes.TryGetValue(name, out en))
                return new MessageFieldEnum(en);
            else if (_imports.EnumTypes.TryGetValue(name, out en))
                return new MessageFieldEnum(en);

            return null;
        }

        internal void ParseMessageType(string name, string identifier, Metadata meta, string content)
        {
            MatchCollection matches = fieldExp.Matches(content);
            // A body with no matching fields returns without registering any type.
            if (matches.Count == 0) return;

            SimpleField[] fields = new SimpleField[matches.Count];
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];

                string fieldIdentifier = m.Groups["identifier"].Value;
                string fieldType = m.Groups["type"].Value;
                string fieldSize = m.Groups["size"].Value;
                // Fields parsed here are never marked optional.
                bool isOptional = false;

                // A field whose identifier matched as meta is rejected with an error.
                if (fieldIdentifier == "meta") throw new ParserException("Undefined identifier for message field in message type {0}", identifier);
                if (String.IsNullOrEmpty(fieldType)) throw new ParserException("Undefined type for message field {0} in message type {1}", fieldIdentifier, identifier);
                // -1 marks a field with no bracketed count; CreateField parses it like any other
                // count.
                if (String.IsNullOrEmpty(fieldSize)) fieldSize = "-1";

                Metadata meta2 = ParseMeta(name, fieldIdentifier, m.Groups["meta"].Value);

                // Any failure while building the field, including a count too large for Int32, is
                // rethrown with the message type's identifier. Only the inner exception's message
                // text is kept.
                try { fields[i] = CreateField(fieldIdentifier, fieldType, fieldSize, isOptional, meta2); }
                catch (Exception e) { throw new ParserException("Unable to create message field in message type {0}: {1}", identifier, e.Message); }
            }

            // Assigning through the indexer means a later definition with the same qualified name
            // replaces the earlier one.
            string unique = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
            _symbols.MessageTypes[unique] = new MessageType(identifier, Namespace, fields, meta);
        }

        internal void ParseEnumType(string name, string identifier, Metadata meta, string content)
        {
            MatchCollection matches = itemExp.Matches(content);
            // A body with no matching items returns without registering the enum.
            if (matches.Count == 0) return;

            EnumItem[] items = new EnumItem[matches.Count];
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];

                string itemIdentifier = m.Groups["identifier"].Value;
                string itemValueString = m.Groups["value"].Value;
                // Items without an explicit value keep null and are passed to EnumType that way.
                long? itemValue = null;

                // The value group starts with =, which Substring(1) drops. For example, "= -3"
                // becomes " -3", and Int64.Parse accepts the leading whitespace and gives -3.
                // Values outside the Int64 range throw and are rewrapped with the enum's
                // identifier.
                try { if (itemValueString != "" && itemValueString[0] == '=') itemValue = Int64.Parse(m.Groups["value"].Value.Substring(1)); }
                catch (Exception e) { throw new ParserException("Invalid value for enum element in enum type {0}. {1}", e, identifier, e.Message); }

                if (itemIdentifier == "meta") throw new ParserException("Undefined identifier for enum element in enum type {0}", identifier);

                Metadata meta2 = ParseMeta("enum item", itemIdentifier, m.Groups["meta"].Value);
                items[i] = new EnumItem(itemIdentifier, itemValue, meta2);
            }

            string unique = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
            // Item values are always parsed as 64-bit numbers, but the type is registered with
            // Int32 as its underlying type.
            _symbols.EnumTypes[unique] = new EnumType(identifier, Namespace, items, typeof(Int32), meta);
        }

        /// <summary>
        /// Parses the same way as ParseEnumType. It differs only in the wording of its errors and
        /// metadata label and in registering Int64 as the underlying type.
        /// </summary>
        internal void ParseLongEnumType(string name, string identifier, Metadata meta, string content)
        {
            MatchCollection matches = itemExp.Matches(content);
            if (matches.Count == 0) return;

            EnumItem[] items = new EnumItem[matches.Count];
            for (int i = 0; i < matches.Count; i++)
            {
                Match m = matches[i];

                string itemIdentifier = m.Groups["identifier"].Value;
                string itemValueString = m.Groups["value"].Value;
                long? itemValue = null;

                try { if (itemValueString != "" && itemValueString[0] == '=') itemValue = Int64.Parse(m.Groups["value"].Value.Substring(1)); }
                catch (Exception e) { throw new ParserException("Invalid value for longenum element in enum type {0}. {1}", e, identifier, e.Message); }

                if (itemIdentifier == "meta") throw new ParserException("Undefined identifier for enum element in longenum type {0}", identifier);

                Metadata meta2 = ParseMeta("longenum item", itemIdentifier, m.Groups["meta"].Value);
                items[i] = new EnumItem(itemIdentifier, itemValue, meta2);
            }

            string unique = String.IsNullOrEmpty(Namespace) ? identifier : Namespace + "." + identifier;
            // Stored in the same EnumTypes table as enum blocks, so the two kinds share one
            // namespace of names and the later definition wins.
            _symbols.EnumTypes[unique] = new EnumType(identifier, Namespace, items, typeof(Int64), meta);
        }
    }
}
