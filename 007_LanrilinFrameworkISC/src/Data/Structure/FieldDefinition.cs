/*
 * Describes one field of a message structure: its name, its CLR type, optional text properties
 * such as length limits, and, for nested message fields, an IFieldsDefiner that gives the inner
 * layout. The constructors require an inner definer for message-typed fields and reject one for
 * other types. Serialize and Deserialize must stay exact mirrors: name, type full name, property
 * count with key/value pairs, a presence flag, then the inner FieldsDefinition. Equality uses the
 * name, plus the type full name when both types are set.
 */
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanrilin.Framework.ISC.Data.Structure
{
    public class FieldDefinition : ISerializable, ICloneable
    {
        #region Properties

        /// <summary>
        /// Renders as {StringMaximumLength=10,ArrayMaximumSize=5} in dictionary enumeration order.
        /// An empty set gives {}.
        /// </summary>
        public class FieldProperties : Dictionary<PropertyNames, string>
        {
            public override string ToString()
            {
                var result = new StringBuilder();
                result.Append("{");
                var i = 0;
                foreach (PropertyNames name in Keys)
                {
                    if (i++ > 0) result.Append(",");
                    result.Append(name.ToString());
                    result.Append("=");
                    result.Append(this[name]);
                }
                result.Append("}");
                return result.ToString();
            }
        }

        public enum PropertyNames
        {
            StringMaximumLength, ArrayMaximumSize
        }

        public string Name { get; internal set; }
        public Type Type { get; internal set; }
        public FieldProperties Properties { get; internal set; }
        public IFieldsDefiner InnerFieldsDefiner { get; internal set; }

        #endregion Properties

        /// <summary>
        /// Left empty for deserialization: FieldsDefinition.Deserialize passes a new instance to
        /// the serializer, and ISerializable.Deserialize fills it.
        /// </summary>
        internal FieldDefinition()
        {

        }

        public FieldDefinition(string name, Type type)
        {
            if (type is IMessage) throw new ISCException("Cannot create a IMessage field without an IFieldsDefiner");

            Properties = new FieldProperties();
            this.Name = name;
            this.Type = type;
            this.InnerFieldsDefiner = null;
        }

        public FieldDefinition(string name, Type type, IFieldsDefiner innerFieldsDefiner)
        {
            // For an array type the expected type is IMessage[], otherwise IMessage. Example:
            // typeof(IMessage[]) with a definer passes, typeof(int) with a definer throws, and
            // typeof(IMessage) without one throws.
            var elementSingleType = (type.IsArray ? typeof(IMessage[]) : typeof(IMessage));
            if (type == elementSingleType && innerFieldsDefiner == null) throw new ISCException("Cannot create {0} field {1} without an IFieldsDefiner", type.FullName, name);
            if (type != elementSingleType && innerFieldsDefiner != null) throw new ISCException("Cannot associate a IFieldsDefiner to the {0} field  {1}", type.FullName, name);

            Properties = new FieldProperties();
            this.Name = name;
            this.Type = type;
            this.InnerFieldsDefiner = innerFieldsDefiner;
        }

        public FieldDefinition(string name, IFieldsDefiner innerFieldsDefiner)
        {
            Properties = new FieldProperties();
            this.Name = name;
            // The field is always a single nested message, and this constructor does not check the
            // definer for null.
            this.Type = typeof(IMessage);
            this.InnerFieldsDefiner = innerFieldsDefiner;
        }

        public FieldDefinition(string name, int maxLength)
        {
            Properties = new FieldProperties();
            this.Name = name;
            this.Type = typeof(string);
            this.InnerFieldsDefiner = null;
            // The limit is stored as text, so 50 becomes "50", because FieldProperties holds only
            // strings.
            Properties.Add(PropertyNames.StringMaximumLength, maxLength.ToString());
        }

        public override bool Equals(object obj)
        {
            var other = obj as FieldDefinition;
            bool result = other != null && Name == other.Name;
            // When either type is null only the names are compared, so an untyped field equals any
            // field with the same name.
            if (other != null && Type != null && other.Type != null) result &= (Type.FullName == other.Type.FullName);
            return result;
        }

        public override int GetHashCode()
        {
            // Builds the hash from name and type full name, for example "Id#System.Int32", so
            // fields that are equal with both types set hash alike.
            return (Name + "#" + Type.FullName).GetHashCode();
        }

        void ISerializable.Deserialize(byte[] stream)
        {
            int idx = 0;
            Name = ISCContext.Serializer.DeserializeString(stream, ref idx);
            // Only the full name is stored, so Type.GetType must resolve it without an assembly
            // name; when it cannot, Type becomes null.
            Type = Type.GetType(ISCContext.Serializer.DeserializeString(stream, ref idx));
            int propertiesCount = ISCContext.Serializer.DeserializeInt(stream, ref idx);
            Properties = new FieldProperties();
            for (int i = 0; i < propertiesCount; i++)
            {
                // Property keys are stored as the enum's integer value, so reordering
                // PropertyNames would change the meaning of stored data.
                var k = (PropertyNames)ISCContext.Serializer.DeserializeInt(stream, ref idx);
                Properties[k] = ISCContext.Serializer.DeserializeString(stream, ref idx);
            }

            InnerFieldsDefiner = null;
            var innerFieldsDefinerExists = ISCContext.Serializer.DeserializeBoolean(stream, ref idx);
            if (innerFieldsDefinerExists)
            {
                // The inner layout comes back as a plain FieldContainer around the deserialized
                // FieldsDefinition, not as the definer object that was serialized.
                var innerFieldsDefinition = ISCContext.Serializer.Deserialize<FieldsDefinition>(stream, new FieldsDefinition(), ref idx);
                InnerFieldsDefiner = (innerFieldsDefinition == null ? null : new FieldContainer(innerFieldsDefinition));
            }
        }

        byte[] ISerializable.Serialize()
        {
            var result = new List<byte>();

            result.AddRange(ISCContext.Serializer.Serialize(Name));
            result.AddRange(ISCContext.Serializer.Serialize(Type.FullName));
            result.AddRange(ISCContext.Serializer.Serialize(Properties.Count));
            foreach (PropertyNames k in Properties.Keys)
            {
                result.AddRange(ISCContext.Serializer.Serialize((int)k));
                result.AddRange(ISCContext.Serializer.Serialize(Properties[k]));
            }
            // The presence flag comes first so Deserialize knows whether an inner FieldsDefinition
            // follows.
            result.AddRange(ISCContext.Serializer.Serialize(InnerFieldsDefiner != null));
            if (InnerFieldsDefiner != null) result.AddRange(ISCContext.Serializer.Serialize(InnerFieldsDefiner.GetFieldsDefinition()));

            return result.ToArray();
        }

        public object Clone()
        {
            // Shallow copy: the clone shares the same FieldProperties dictionary and inner
            // definer, so a property change on one shows on both.
            return MemberwiseClone();
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append("{Name=");
            result.Append(Name);
            result.Append(";Properties=");
            result.Append(Properties.ToString());
            result.Append(";TypeName=");
            // A null Type is shown as an empty type name.
            result.Append(Type != null ? Type.FullName : "");
            result.Append("}");
            return result.ToString();
        }

    }
}
