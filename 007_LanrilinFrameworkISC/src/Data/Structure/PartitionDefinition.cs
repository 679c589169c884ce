/*
 * Describes how a collection is partitioned, as a list of field definitions with value equality, a
 * name-based hash, a bracketed text form, a copy and a binary form. Serialize and Deserialize
 * share one layout through ISCContext.Serializer: an int field count, then a name string and a
 * type-name string for each field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public class PartitionDefinition : ISerializable, ICloneable
    {
        public FieldDefinition[] Fields { get; set; }

        /// <summary>
        /// Called with no arguments, Fields is an empty array; Clone and
        /// ServiceDataItem.GetPartitionDefinition use that form and set Fields afterwards.
        /// </summary>
        public PartitionDefinition(params FieldDefinition[] fields)
        {
            Fields = fields;
        }

        public override bool Equals( object obj )
        {
            var def = obj as PartitionDefinition;
            if (def == null)
                return false;

            // Field order is ignored: each field here only has to match some field of the other
            // definition through FieldDefinition.Equals, so [a b] equals [b a].
            if (Fields.Length != def.Fields.Length)
                return false;

            foreach (var field in Fields)
                if (def.Fields.FirstOrDefault(e => field.Equals(e)) == null)
                    return false;

            return true;
        }

        /// <summary>
        /// The hash is taken from the sorted distinct names, so [a b] and [b a] hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join(" ", Fields.Select(f => f.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal)).GetHashCode();
        }

        public override string ToString()
        {
            var builder = new StringBuilder("[");
            // Names are separated by single spaces, so fields a and b give "[a b]" and no fields
            // give "[]".
            for (int i = 0, iMax = Fields.Length; i < iMax; i++)
                builder.Append((i == 0 ? "" : " ") + Fields[i].Name);
            return builder.Append("]").ToString();
        }

        public void Deserialize(byte[] stream)
        {
            int offset = 0;

            int fLen = ISCContext.Serializer.DeserializeInt(stream, ref offset);
            // A negative count, or one larger than the bytes left after the count, is rejected
            // before the array is allocated.
            if (fLen < 0 || fLen > stream.Length - offset)
                throw new ArgumentException("Invalid field count in serialized partition definition", "stream");
            Fields = new FieldDefinition[fLen];
            for (int i = 0; i < fLen; i++)
            {
                string name = ISCContext.Serializer.DeserializeString(stream, ref offset);
                string type = ISCContext.Serializer.DeserializeString(stream, ref offset);

                // The type is looked up by its stored name with Type.GetType, which yields null
                // when no such type can be found.
                Fields[i] = new FieldDefinition(name, System.Type.GetType(type));
            }
        }

        public byte[] Serialize()
        {
            List<byte> stream = new List<byte>();

            // A null Fields array is written as a count of zero.
            int fLen = Fields != null ? Fields.Length : 0;
            stream.AddRange(ISCContext.Serializer.Serialize(fLen));
            for (int i = 0; i < fLen; i++)
            {
                stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].Name));
                // Enum types are written as Int32 and a missing type as String, so after a round
                // trip an enum field reads back as int and an untyped field as string.
                if( Fields[i].Type != null )
                    if( !Fields[i].Type.IsEnum )
                        stream.AddRange(ISCContext.Serializer.Serialize(Fields[i].Type.FullName));
                    else
                        stream.AddRange(ISCContext.Serializer.Serialize(typeof(int).FullName));
                else
                    stream.AddRange(ISCContext.Serializer.Serialize(typeof(string).FullName));
            }
            return stream.ToArray();
        }

        public object Clone()
        {
            PartitionDefinition pd = new PartitionDefinition();
            // The copy gets its own array, filled with the results of FieldDefinition.Clone
            // instead of the same field references.
            FieldDefinition[] fields = new FieldDefinition[Fields.Length];
            for (int i = 0, iMax = fields.Length; i < iMax; i++)
                fields[i] = (FieldDefinition)Fields[i].Clone();
            pd.Fields = fields;
            return pd;
        }
    }
}
