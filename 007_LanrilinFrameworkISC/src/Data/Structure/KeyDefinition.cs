/*
 * Describes an index key: a name, a uniqueness flag and an ordered list of segments, each pairing
 * a field with an ascending or descending order. Two keys are equal when name, uniqueness and
 * segment count match and each segment of this key appears in the other, so segment position does
 * not affect equality. GetHashCode caches a hash built from the uniqueness flag and sorted segment
 * texts. Serialization stores only each segment's field name, type full name and order, so
 * Deserialize rebuilds plain fields without properties or inner definers.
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
    public class KeyDefinition : ISerializable, ICloneable
    {
        public class Segment
        {
            public FieldDefinition Field { get; set; }
            public FieldOrder Order { get; set; }

            /// <summary>
            /// Without an explicit order the segment is ascending.
            /// </summary>
            public Segment(FieldDefinition field)
            {
                this.Field = field;
                this.Order = FieldOrder.Ascending;
            }

            public Segment(FieldDefinition field, FieldOrder order)
            {
                this.Field = field;
                this.Order = order;
            }

            public override bool Equals(object obj)
            {
                var other = obj as Segment;
                // Field equality is FieldDefinition.Equals, which compares the name, plus the type
                // full name when both types are set.
                return other != null && this.Field.Equals(other.Field) && this.Order == other.Order;
            }

            public override int GetHashCode()
            {
                // Uses only the field name and order, for example "|Id@Ascending", so segments
                // that are equal under Equals hash alike.
                return (string.Format("|{0}@{1}", this.Field.Name, this.Order.ToString())).GetHashCode();
            }

            public override string ToString()
            {
                var result = new StringBuilder();
                result.Append("{Order=");
                result.Append(Order);
                result.Append(",Field=");
                result.Append(this.Field);
                result.Append("}");
                return result.ToString();
            }
        }

        internal static string PrimaryKeyName { get { return "primary"; } }

        /// <summary>
        /// -1 means the hash has not been computed yet. Once GetHashCode has run the value is kept,
        /// so Unique and Segments should not change while the key sits in a hashed collection.
        /// </summary>
        int _hashCode = -1;
        public string Name { get; internal set; }
        public bool Unique { get; set; }
        public List<Segment> Segments { get; set; }

        public KeyDefinition()
        {
        }

        public KeyDefinition(string name, bool unique, params Segment[] segments)
        {
            Name = name;
            Unique = unique;
            Segments = segments.ToList();
        }

        public KeyDefinition(string name, bool unique, params FieldDefinition[] fields)
        {
            Name = name;
            Unique = unique;
            Segments = new List<Segment>(fields.Length);
            for (int i = 0, l = fields.Length; i < l; i++) Segments.Add(new Segment(fields[i]));
        }

        public override bool Equals(object other)
        {
            // The argument is cast directly, so a non-KeyDefinition throws InvalidCastException,
            // and null throws when its Name is read.
            var key = (KeyDefinition)other;
            if (Name != key.Name || Unique != key.Unique || Segments.Count != key.Segments.Count) return false;
            // Membership uses Segment.Equals and ignores position, so (A asc, B asc) equals (B
            // asc, A asc).
            foreach (Segment s in Segments) if (!key.Segments.Contains(s)) return false;
            return true;
        }

        public override int GetHashCode()
        {
            if (_hashCode != -1) return _hashCode;
            var s = new StringBuilder(Unique ? "1" : "0");
            // Name is left out of the hash, and segments are deduplicated and sorted ordinally so
            // their order does not change it. Example: a unique key on Id ascending hashes the
            // text "1|Id@Ascending".
            foreach (var t in Segments.Select(fs => String.Format("|{0}@{1}", fs.Field.Name, fs.Order.ToString())).Distinct().OrderBy(t => t, StringComparer.Ordinal)) s.Append(t);
            _hashCode = s.ToString().GetHashCode();
            return _hashCode;
        }

        public void Deserialize(byte[] stream)
        {
            int idx = 0;
            Name = ISCContext.Serializer.DeserializeString(stream, ref idx);
            Unique = ISCContext.Serializer.DeserializeBoolean(stream, ref idx);
            int count = ISCContext.Serializer.DeserializeInt(stream, ref idx);
            Segments = new List<Segment>(count);
            for (int i = 0; i < count; i++)
            {
                var name = ISCContext.Serializer.DeserializeString(stream, ref idx);
                var typeName = ISCContext.Serializer.DeserializeString(stream, ref idx);
                var order = (FieldOrder)ISCContext.Serializer.DeserializeInt(stream, ref idx);
                // Each field comes back with only a name and a type, through the two-argument
                // FieldDefinition constructor. The type is resolved from its full name.
                Segments.Add(new Segment(new FieldDefinition(name, Type.GetType(typeName)), order));
            }
        }

        public byte[] Serialize()
        {
            var result = new List<byte>();

            result.AddRange(ISCContext.Serializer.Serialize(Name));
            result.AddRange(ISCContext.Serializer.Serialize(Unique));
            result.AddRange(ISCContext.Serializer.Serialize(Segments.Count));
            for (int i = 0, l = Segments.Count; i < l; i++)
            {
                result.AddRange(ISCContext.Serializer.Serialize(Segments[i].Field.Name));
                // A null field type is written as an empty type name, so every segment still has
                // three entries in the stream.
                if (Segments[i].Field.Type != null) result.AddRange(ISCContext.Serializer.Serialize(Segments[i].Field.Type.FullName)); else result.AddRange(ISCContext.Serializer.Serialize(""));
                result.AddRange(ISCContext.Serializer.Serialize((int)Segments[i].Order));
            }
            return result.ToArray();
        }

        public object Clone()
        {
            // The segment list is copied so the clone can gain or lose segments on its own, but
            // the Segment objects are shared. The cached hash is copied too.
            var result = (KeyDefinition)MemberwiseClone();
            if (Segments != null)
            {
                var array = new Segment[Segments.Count];
                Segments.CopyTo(array);
                result.Segments = array.ToList();
            }
            return result;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append("{Name=");
            result.Append(Name);
            result.Append(",UniqueName=");
            result.Append(Unique);
            result.Append(",Segments={");
            var i = 0;
            foreach (var name in Segments)
            {
                if (i++ > 0) result.Append(",");
                result.Append(name.ToString());
            }
            result.Append("}");
            return result.ToString();
        }
    }
}
