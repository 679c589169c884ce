/*
 * A string-keyed bag of field values that stands in for any IStorable record, converting to and
 * from typed records and writing itself to bytes according to a fields definition. Serialize and
 * Deserialize walk the definition's fields in order. They mark nested messages and message arrays
 * with a null-flag byte and recurse into inner definitions, so both sides must use the same
 * definition. Key and partition helpers read named fields to compare records, extract key values
 * or build a partition string. Copies are shallow: a Storable and its clones share the value
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Collections.Structure;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Core;
using System.Dynamic;
using System.Linq.Expressions;
using System.Xml.Serialization;
using Lanrilin.Framework.ISC.Core.Loaders;

namespace Lanrilin.Framework.ISC.Storage {
    [Serializable]
    public class Storable : Dictionary<string, object>, IStorable, IKeyable, IPartitionable, ICloneable {

        #region Static members

        /// <summary>
        /// Returns the same instance when s already is a T; otherwise it builds a new T from s,
        /// passing a Storable straight to FromStorable and sending anything else through ToStorable
        /// first. Null gives null.
        /// </summary>
        public static T StorableTo<T>(IStorable s) where T : class, IStorable, new() {
            if (s == null) {
                return null;
            }

            if (s is T) {
                return s as T;
            }

            else {
                var m = new T();
                if (s is Storable) {
                    m.FromStorable(s as Storable);
                }

                else {
                    m.FromStorable(s.ToStorable());
                }

                return m;
            }
        }

        /// <summary>
        /// Always returns a new Storable, even when m already is one, filled from m's ToStorable
        /// copy.
        /// </summary>
        public static Storable StorableFrom<T>(T m) where T : class, IStorable {
            if (m == null) {
                return null;
            }

            else {
                var s = new Storable();
                s.FromStorable(m.ToStorable());
                return s;
            }
        }

        #endregion

        /// <summary>
        /// Compares only the key's fields, using TypeHelper.Compare. A field missing on either side
        /// makes the indexer throw, which is caught and reported as not equal. A null key falls
        /// back to Equals(object), which Storable does not override here, so it compares
        /// references.
        /// </summary>
        public bool Equals(KeyDefinition key, Storable other) {
            if (other == null) return false;
            if (key == null) return this.Equals(other);
            try {
                for (int k = 0, t = key.Segments.Count; k < t; k++) {
                    var field = key.Segments[k].Field;
                    if (TypeHelper.Compare(this[field.Name], other[field.Name]) != 0)
                        return false;
                }
            }

            catch (Exception) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same rules as the key overload, but over every field in the collection definition.
        /// </summary>
        public bool Equals(CollectionDefinition definition, Storable other) {
            if (other == null) return false;
            if (definition == null) return this.Equals(other);
            try {
                foreach (var pair in definition.Fields) {
                    if (TypeHelper.Compare(this[pair.Value.Name], other[pair.Value.Name]) != 0)
                        return false;
                }
            }

            catch (Exception) {
                return false;
            }

            return true;
        }

        #region Serialize/Deserialize

        /// <summary>
        /// Fills this Storable from the stream starting at offset and leaves offset just past the
        /// last field read, so several records can be read back to back. Field order and types must
        /// match the definition that Serialize used.
        /// </summary>
        public void Deserialize(FieldsDefinition definition, byte[] stream, ref int offset) {

            foreach (var field in definition.Fields) {

                if (!field.Type.IsArray) {
                    if (field.Type == typeof(IMessage)) {

                        // A flag byte comes before each nested message; when the flag is IsNull,
                        // nothing else was written for that message.
                        var property = (FieldProperty)ISCContext.Serializer.DeserializeByte(stream, ref offset);

                        if ((property & FieldProperty.IsNull) == FieldProperty.IsNull) {
                            this[field.Name] = null;

                        }

                        else {
                            var storable = new Storable();
                            storable.Deserialize(field.InnerFieldsDefiner.GetFieldsDefinition(), stream, ref offset);
                            this[field.Name] = storable;
                        }
                    }

                    else {
                        this[field.Name] = ISCContext.Serializer.Deserialize(stream, field.Type, ref offset);
                    }
                }

                else {
                    if (field.Type == typeof(IMessage[])) {

                        var property = (FieldProperty)ISCContext.Serializer.DeserializeByte(stream, ref offset);

                        if ((property & FieldProperty.IsNull) == FieldProperty.IsNull) {
                            this[field.Name] = null;

                        }

                        else {

                            var length = ISCContext.Serializer.DeserializeInt(stream, ref offset);
                            // Each element takes at least its flag byte, so a count larger than
                            // the bytes left cannot be valid. For example, with 20 bytes and
                            // offset 12, a length of 9 is rejected. The check runs before the
                            // array is allocated.
                            if (length < 0 || length > stream.Length - offset) {
                                throw new ISCException("Invalid array length for field {0}", field.Name);
                            }

                            var array = new Storable[length];

                            for (int i = 0, k = array.Length; i < k; i++) {
                                var innerProperty = (FieldProperty)ISCContext.Serializer.DeserializeByte(stream, ref offset);
                                if ((innerProperty & FieldProperty.IsNull) == FieldProperty.IsNull) {
                                    array[i] = null;
                                }
                                else {
                                    array[i] = new Storable();
                                    array[i].Deserialize(field.InnerFieldsDefiner.GetFieldsDefinition(), stream, ref offset);
                                }
                            }

                            this[field.Name] = array;
                        }
                    }

                    else {
                        // Primitives and arrays other than message arrays are left to the
                        // serializer's type-driven reader.
                        this[field.Name] = ISCContext.Serializer.Deserialize(stream, field.Type, ref offset);
                    }

                }
            }
        }

        /// <summary>
        /// Every field in the definition must exist as a key, or the indexer throws
        /// KeyNotFoundException. Extra keys are ignored and not written.
        /// </summary>
        public byte[] Serialize(FieldsDefinition definition) {

            var buffer = new List<byte>();

            foreach (var field in definition.Fields) {

                if (!field.Type.IsArray) {
                    if (field.Type == typeof(IMessage)) {

                        // A nested value may be any IStorable; ToStorable converts it before it is
                        // written with the inner definition.
                        var storable = (IStorable)this[field.Name];
                        if (storable == null) {
                            buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsNull));
                        }

                        else {
                            buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsBorn));
                            buffer.AddRange(storable.ToStorable().Serialize(field.InnerFieldsDefiner.GetFieldsDefinition()));
                        }
                    }

                    else {
                        buffer.AddRange(ISCContext.Serializer.Serialize(this[field.Name], field.Type));
                    }
                }

                else {
                    if (field.Type == typeof(IMessage[])) {

                        var storables = (IStorable[])this[field.Name];
                        if (storables == null) {
                            buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsNull));
                        }

                        else {

                            buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsBorn));
                            // Layout for a message array: the IsBorn flag, then the element count,
                            // then for each element a flag and, when the element is not null, its
                            // fields.
                            buffer.AddRange(ISCContext.Serializer.Serialize(storables.Length));


                            for (int i = 0, k = storables.Length; i < k; i++) {
                                if (storables[i] == null) {
                                    buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsNull));

                                }

                                else {
                                    buffer.AddRange(ISCContext.Serializer.Serialize((byte)FieldProperty.IsBorn));
                                    buffer.AddRange(storables[i].ToStorable().Serialize(field.InnerFieldsDefiner.GetFieldsDefinition()));
                                }
                            }
                        }
                    }

                    else {
                        buffer.AddRange(ISCContext.Serializer.Serialize(this[field.Name], field.Type));
                    }
                }
            }

            return buffer.ToArray();
        }
        #endregion

        #region IStorable Members

        /// <summary>
        /// Merges the other record's entries into this one: matching keys are overwritten, keys
        /// found only here are kept, and values are shared rather than copied.
        /// </summary>
        public void FromStorable(Storable storable) {

            foreach (var pair in storable) {
                if (ContainsKey(pair.Key)) {
                    this[pair.Key] = pair.Value;
                }
                else {
                    this.Add(pair.Key, pair.Value);
                }
            }
        }

        public Storable ToStorable() {
            return (Storable)this.Clone();
        }

        /// <summary>
        /// A null key gives an empty KeyValues. Otherwise every key segment's field must be
        /// present, or an ISCException names the missing field.
        /// </summary>
        public KeyValues GetKeyValues(KeyDefinition key) {
            var all = new KeyValues(key);

            if (key == null) {
                return all;
            }

            foreach (var segment in key.Segments) {
                object value;
                if (!TryGetValue(segment.Field.Name, out value))
                {
                    throw new ISCException("Undefined field {0}", segment.Field.Name);
                }
                all.Add(segment.Field.Name, value);
            }

            return all;
        }

        /// <summary>
        /// Overwrites or adds each field named by the values' own definition and leaves other keys
        /// untouched.
        /// </summary>
        public void SetKeyValues(KeyValues values) {

            if (values == null) {
                throw new ArgumentNullException("values", "Key values can't be null");
            }

            foreach (var segment in values.Definition.Segments) {
                this[segment.Field.Name] = values[segment.Field.Name];
            }
        }

        /// <summary>
        /// Joins the partition field values with dots in field order; for example, fields valued 3
        /// and "eu" give "3.eu". With no partition the result is "*", and a missing field throws
        /// UndefinedFieldAccessException.
        /// </summary>
        public string GetPartitionValues(PartitionDefinition partition) {
            if (partition == null) {
                return "*";
            }

            var partitions = new object[partition.Fields.Length];
            for (int i = 0, k = partition.Fields.Length; i < k; i++) {
                object value;
                if (!TryGetValue(partition.Fields[i].Name, out value)) {
                    throw new UndefinedFieldAccessException(partition.Fields[i].Name);
                }

                partitions[i] = value;
            }

            return String.Join(".", partitions);
        }

        #endregion

        #region ICloneable Members

        public object Clone() {

            var s = new Storable();
            // Copies entries from a snapshot array into a new Storable; the copy holds the same
            // value object references.
            foreach (var pair in this.ToArray()) {
                s[pair.Key] = pair.Value;
            }

            return s;
        }

        #endregion

    }
}
