/*
 * Defines a message as a named, namespaced, ordered list of fields, and derives from that list its
 * memory size, its field definitions with CLR types, and a binary form. Serialize writes the name,
 * the namespace and the field count, then for each field a fixed group of attributes, a kind tag
 * and any kind-specific data; nested message and enum types are written inline. Deserialize reads
 * the same sequence back and rebuilds concrete field objects from the tag. CompareTo is structural
 * and answers only 0 or 1.
 */
using System;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Messaging;
using System.Collections.Generic;

namespace Lanrilin.Framework.ISC.Data.Types
{
    public class MessageType : BaseType, IComparable<MessageType>, IFieldsDefiner, ISerializable, ICloneable
    {
        public SimpleField[] Fields { get; set; }
        public string Namespace { get; set; }

        /// <summary>
        /// Hides the base FullName, so the namespace-qualified name is seen only through references
        /// typed as MessageType, as in Dictionary's message registration.
        /// </summary>
        public new string FullName
        {
            get { return String.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name; }
        }

        /// <summary>
        /// Sums each field's ByteSize. An int field (4) plus a long field with array size 3 (8 × 3
        /// = 24) gives 28; a nested message field adds its message's own total.
        /// </summary>
        public int ByteSize
        {
            get
            {
                int size = 0;
                for (int i = 0, iMax = Fields.Length; i < iMax; i++)
                    size += Fields[i].ByteSize;
                return size;
            }
        }

        internal MessageType()
        {
        }


        public MessageType(string name, string ns, SimpleField[] fields, Metadata meta)
            : base(name, meta)
        {
            // Copies the array so later changes to the caller's array do not alter the field list;
            // the field objects themselves are shared.
            Fields = (SimpleField[]) fields.Clone();
            Namespace = ns;
        }

        public SimpleField GetField(string name)
        {
            // Takes the first field with this exact name. A missing name throws ArgumentException,
            // whereas HasField answers false.
            var res = Array.Find( Fields, f => f.Name == name);

            if (res == null)
                throw new ArgumentException("Field not found");

            return res;
        }

        public bool HasField(string name)
        {
            var res = Array.Find( Fields, f => f.Name == name);
            return res != null;
        }

        /// <summary>
        /// 1 means different, not greater. The base comparison runs first; two null field arrays
        /// count as equal, while one null array or differing lengths count as different. Fields are
        /// then compared pairwise by position, so the same fields in another order differ.
        /// </summary>
        public int CompareTo(MessageType mType)
        {
            if (base.CompareTo(mType) != 0)
                return 1;

            if (Fields == null && mType.Fields == null)
                return 0;

            if (Fields == null || mType.Fields == null)
                return 1;

            if (Fields.Length != mType.Fields.Length)
                return 1;

            for (int i = 0; i < Fields.Length; i++)
                if (Fields[i].CompareTo(mType.Fields[i]) != 0)
                    return 1;

            return 0;
        }

        public override int CompareTo(object obj)
        {
            MessageType mType = obj as MessageType;

            if (mType == null)
                throw new ArgumentException("Incompatible types to compare", "other");

            return CompareTo(mType);
        }

        public override int Signature
        {
            get { return GetSignature(); }
        }

        #region IFielsDefiner Membri di

        /// <summary>
        /// Builds one FieldDefinition per field, keyed by field name. Each gets its CLR type from
        /// GetRealTypeByName, such as int?[] for a nullable int array. Message fields also get
        /// their nested MessageType as definer, and string maximum length and array maximum size
        /// are stored as string properties.
        /// </summary>
        public FieldsDefinition GetFieldsDefinition()
        {
            FieldsDefinition result = new FieldsDefinition();

            for (int i = 0, iMax = Fields.Length; i < iMax; i++)
            {
                var fdType = MessageFieldType.GetRealTypeByName(Fields[i]);
                IFieldsDefiner fdDefiner = null;

                if (Fields[i] is MessageField)
                    fdDefiner = ((MessageField) Fields[i]).MessageType;

                FieldDefinition fd = new FieldDefinition(Fields[i].Name, fdType, fdDefiner);;
                if (Fields[i] is StringField)
                    fd.Properties.Add(FieldDefinition.PropertyNames.StringMaximumLength, ((StringField) Fields[i]).Length.ToString());
                if (Fields[i].IsArray)
                    fd.Properties.Add(FieldDefinition.PropertyNames.ArrayMaximumSize, Fields[i].ArraySize.ToString());

                result.Add(Fields[i].Name, fd);
            }

            result.Definer = this;
            return result;
        }

        #endregion

        #region ISerializable Membri di

        public void Deserialize(byte[] stream)
        {
            int offset = 0;

            Name = ISCContext.Serializer.DeserializeString(stream, ref offset);
            Namespace = ISCContext.Serializer.DeserializeString(stream, ref offset);

            int fLen = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            // Rejects negative counts and counts larger than the bytes left, so a corrupt count
            // cannot force a huge array allocation.
            if (fLen < 0 || fLen > stream.Length - offset)
                throw new ArgumentException("Invalid field count in serialized message type", "stream");
            Fields = new SimpleField[fLen];
            for (int i = 0; i < fLen; i++)
            {
                // Must read in the order Serialize writes: name, type name, nullable flag, array
                // size, isArray, isOptional, then the kind tag.
                string name = ISCContext.Serializer.DeserializeString(stream, ref offset);
                string fType = ISCContext.Serializer.DeserializeString(stream, ref offset);
                bool isNullable = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);
                int arraySize = ISCContext.Serializer.DeserializeInt(stream, ref offset);
                bool isArray = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);
                bool isOptional = ISCContext.Serializer.DeserializeBoolean(stream, ref offset);

                // -1 makes the SimpleField constructor set IsArray to false and ArraySize to 1,
                // the same values a non-array field was built with.
                if (!isArray)
                    arraySize = -1;

                // Tag 0 is a message, 1 an enum and 2 a string; any other value is a simple field
                // whose type is looked up by the serialized type name.
                int kind = ISCContext.Serializer.DeserializeInt(stream, ref offset);
                if (kind == 0)
                {
                       // The nested type is read inline into a new instance, so two fields that
                       // named the same MessageType come back holding distinct objects. The
                       // nullable flag is not applied here, since the message setter rejects true.
                       MessageType mType = ISCContext.Serializer.Deserialize<MessageType>(stream, new MessageType(), ref offset);
                       Fields[i] = new MessageField(name, new MessageFieldMessage(mType), arraySize, isOptional, null);
                }
                else if (kind == 1)
                {
                       EnumType mType = ISCContext.Serializer.Deserialize<EnumType>(stream, new EnumType(), ref offset);
                       Fields[i] = new EnumField(name, new MessageFieldEnum(mType ), arraySize, isOptional, null);
                       Fields[i].FieldType.IsNullable = isNullable;
                }
                else if (kind == 2)
                {
                    // String fields are the only kind that carries an extra length after the tag.
                    var length = ISCContext.Serializer.DeserializeInt(stream, ref offset);
                    Fields[i] = new StringField(name, arraySize, length, isOptional, null);
                }
                else
                {
                    Fields[i] = new SimpleField(name, MessageFieldType.GetTypeByName(fType), arraySize, isOptional, null);
                    // The flag is set on the clone GetTypeByName returned, not on the shared
                    // prototype.
                    Fields[i].FieldType.IsNullable = isNullable;
                }
            }
        }

        public byte[] Serialize()
        {
            List<byte> stream = new List<byte>();

            stream.AddRange(ISCContext.Serializer.Serialize(Name));
            stream.AddRange(ISCContext.Serializer.Serialize(Namespace));
            stream.AddRange(ISCContext.Serializer.Serialize(Fields.Length));
            for (int i = 0, iMax = Fields.Length; i < iMax; i++)
            {
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].Name));
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].FieldType.Name));
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].FieldType.IsNullable));
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].ArraySize));
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].IsArray));
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].IsOptional));
                
                // Kinds are chosen by exact runtime type, so a subclass of MessageField, EnumField
                // or StringField is written with tag 3 and no extra data.
                if (Fields[i].GetType() == typeof(MessageField))
                {
                    stream.AddRange(ISCContext.Serializer.Serialize(0));
                    // Nested definitions are written in full, so a type used by several fields is
                    // repeated once per field.
                    stream.AddRange(ISCContext.Serializer.Serialize(((MessageField) Fields[i]).MessageType));
                }
                else if (Fields[i].GetType() == typeof(EnumField))
                {
                    stream.AddRange(ISCContext.Serializer.Serialize(1));
                    stream.AddRange(ISCContext.Serializer.Serialize(((EnumField) Fields[i]).EnumType));
                }
                else if (Fields[i].GetType() == typeof(StringField))
                {
                    stream.AddRange(ISCContext.Serializer.Serialize(2));
                    stream.AddRange(ISCContext.Serializer.Serialize(((StringField)Fields[i]).Length));
                }
                else
                {
                    stream.AddRange(ISCContext.Serializer.Serialize(3));
                }
            }
            return stream.ToArray();
        }

        #endregion

        /// <summary>
        /// Shallow copy: the clone shares the Fields array with this instance.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
