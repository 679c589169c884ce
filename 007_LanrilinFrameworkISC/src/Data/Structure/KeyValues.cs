/*
 * Holds the values of one key instance, mapping field names to values, and is tied to the
 * KeyDefinition that describes them. Equality and ordering compare values by field name through
 * TypeHelper.Compare. CompareTo walks the entries in dictionary order and flips the sign of the
 * first difference on descending segments. GetKeyValues projects the values onto another key
 * definition, and SetKeyValues copies in values from an instance with an equal definition.
 */
using Lanrilin.Framework.ISC.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public class KeyValues : Dictionary<string, object>, IEquatable<KeyValues>, IComparable<KeyValues>, IComparable, IKeyable
    {
        public KeyDefinition Definition { get; private set; }

        public KeyValues(KeyDefinition definition)
        {
            // A definition is required because CompareTo reads segment order from it.
            if (definition == null) throw new ArgumentNullException("key", "Key definition can't be null");
            Definition = definition;
        }

        public override int GetHashCode()
        {
            // Joins value texts in ordinal field-name order and skips nulls. Values (1, 23) and (12, 3)
            // both give "123" and therefore collide.
            var output = new StringBuilder();
            foreach (var key in this.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                object val = this[key];
                if (val != null) output.Append(val.ToString());
            }
            return output.ToString().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var keyValues = obj as KeyValues;
            // A null or non-KeyValues argument throws ArgumentException instead of returning
            // false.
            if (keyValues == null) throw new ArgumentException("Not a KeyValues instance", "obj");
            return Equals(keyValues);
        }

        public override string ToString()
        {
            // Each entry prints as a KeyValuePair, so the output looks like [Id, 7]|[Code, A].
            return string.Join("|", this.Select(e => e.ToString()).ToArray());
        }

        public bool Equals(KeyValues other)
        {
            if (Count != other.Count) return false;
            // Both instances must hold the same field names: other[k] throws KeyNotFoundException
            // when a name of this instance is missing from other.
            foreach (var k in this.Keys) if (TypeHelper.Compare(this[k], other[k]) != 0) return false;
            return true;
        }

        public int CompareTo(KeyValues other)
        {
            if (other == null) return 1;
            // Only the counts are checked here, but the field names must also match, since
            // other[k] is read for each key.
            if (Count != other.Count) throw new ArgumentException("Different number of segments found");
            foreach (var k in this.Keys)
            {
                // Fields are compared in this dictionary's enumeration order, not in segment
                // order.
                int val = TypeHelper.Compare(this[k], other[k]);
                if (val != 0)
                {
                    var o = Definition.Segments.Find(segment => segment.Field.Name == k).Order;
                    // Example: if Id differs with Compare giving -1 on a descending segment, the
                    // result is 1, so this instance sorts after other.
                    return val * (o == Types.FieldOrder.Ascending ? 1 : -1);
                }
            }
            return 0;
        }

        public int CompareTo(object obj)
        {
            var other = obj as KeyValues;
            // Null and non-KeyValues arguments both throw.
            if (other == null) throw new ArgumentException("Incompatible types to compare", "other");
            return ((IComparable<KeyValues>)this).CompareTo(other);
        }

        /// <summary>
        /// Returns this instance if key definitions are compatibles
        /// Returns a new KeyValues containing common fields otherwise
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public KeyValues GetKeyValues(KeyDefinition key)
        {
            // When the definitions are equal the same instance is returned, so later changes to
            // the result also change this one.
            if (this.Definition.Equals(key)) return this;

            var target = new KeyValues(key);
            foreach (var segment in key.Segments)
            {
                object value;
                // Every segment of the target key must have a value here, otherwise ISCException
                // is thrown.
                if (!this.TryGetValue(segment.Field.Name, out value)) throw new ISCException("Inconsistent definition between key values");
                target[segment.Field.Name] = value;
            }
            return target;
        }

        public void SetKeyValues(KeyValues values)
        {
            if (!this.Definition.Equals(values.Definition)) throw new ISCException("Inconsistent definition between key values");
            // Overwrites matching entries in place and adds any missing names.
            foreach (var field in values) this[field.Key] = field.Value;
        }

    }
}
