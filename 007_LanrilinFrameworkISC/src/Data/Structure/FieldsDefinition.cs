/*
 * Maps field names to FieldDefinition entries for one message layout and keeps the IFieldsDefiner
 * that owns it. Equality walks the entries: a field with an inner definer is compared by recursing
 * into the nested FieldsDefinition, and other fields use FieldDefinition.Equals. Serialize writes
 * the count, each name with its serialized field, and then the definer cast to MessageType.
 * Deserialize reads the same order back and always rebuilds the definer as a MessageType.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public class FieldsDefinition : Dictionary<String, FieldDefinition>, ISerializable, ICloneable
    {
        public IFieldsDefiner Definer { get; set; }

        public FieldDefinition[] Fields
        {
            get
            {
                return Values.ToArray();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as FieldsDefinition;
            if (other == null) return false;
            if (this.Count != other.Count) return false;
            foreach (var one in this)
            {
                if (!other.Keys.Contains(one.Key)) return false;
                var o = other[one.Key];
                // Only this side's inner definer chooses the branch. If this field has one, the
                // other must too and the nested definitions must match, but the two field types
                // are not compared. If only the other field has one, FieldDefinition.Equals
                // ignores it.
                if (one.Value.InnerFieldsDefiner != null)
                {
                    if (o.InnerFieldsDefiner == null) return false;
                    var of = one.Value.InnerFieldsDefiner.GetFieldsDefinition();
                    var os = o.InnerFieldsDefiner.GetFieldsDefinition();
                    if (!of.Equals(os)) return false;
                }
                else
                {
                    if (!one.Value.Equals(o)) return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Uses the inherited reference-based hash, not the entries.
            return base.GetHashCode();
        }

        public object Clone()
        {
            var result = new FieldsDefinition();
            result.Definer = Definer;
            // Each field is cloned, but the Definer reference is shared, and the field clones are
            // themselves shallow.
            foreach (var p in this) result.Add(p.Key, (FieldDefinition)p.Value.Clone());
            return result;
        }

        public void Deserialize(byte[] stream)
        {
            int idx = 0;
            var count = ISCContext.Serializer.DeserializeInt(stream, ref idx);
            for (var i = 0; i < count; i++)
            {
                var key = ISCContext.Serializer.DeserializeString(stream, ref idx);
                // Entries are set through the indexer, so reading into a non-empty instance
                // overwrites fields with the same name and keeps the others.
                this[key] = ISCContext.Serializer.Deserialize<FieldDefinition>(stream, new FieldDefinition(), ref idx);
            }
            Definer = ISCContext.Serializer.Deserialize<MessageType>(stream, new MessageType(), ref idx);
        }

        public byte[] Serialize()
        {
            var result = new List<byte>();

            result.AddRange(ISCContext.Serializer.Serialize(Keys.Count));
            foreach (string k in Keys)
            {
                result.AddRange(ISCContext.Serializer.Serialize(k));
                result.AddRange(ISCContext.Serializer.Serialize(this[k]));
            }
            // This cast must match the MessageType that Deserialize reads back for the definer.
            result.AddRange(ISCContext.Serializer.Serialize((MessageType)Definer));

            return result.ToArray();
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append("{");
            var i = 0;
            foreach (var name in Keys)
            {
                if (i++ > 0) result.Append(",");
                result.Append(name);
                result.Append("=");
                result.Append(this[name].ToString());
            }
            result.Append("}");
            return result.ToString();
        }
    }
}
