/*
 * Holds a MessageType and a dictionary of Field objects keyed by field name, and moves that data
 * between forms. It converts to and from other messages and IMessage wrappers through deep copies
 * built on Field.Clone, to and from a flat byte stream through ISCContext.Serializer, and to and
 * from Storable dictionaries. Fields are resolved by plain name or by dotted paths with array
 * indexes into nested messages, and the same lookup feeds key values, key comparison and partition
 * strings. Serialize and Deserialize both walk _fields in enumeration order and the stream carries
 * no field names, so the reader's fields must be built in the same order as the writer's.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using Lanrilin.Framework.Monitoring;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;
using Lanrilin.Framework.ISC.Data.Types;
using Lanrilin.Framework.ISC.Messaging;
using Lanrilin.Framework.ISC.Storage;

namespace Lanrilin.Framework.ISC.Data
{
	public class Message : ISerializable, ICloneable, IMessage, IKeyable, IPartitionable, IStorable
	{
		MessageType _type;

		/// <summary>
		/// A null message maps to null rather than to an empty T.
		/// </summary>
		public static T MessageTo<T>(Message m) where T : class, IMessage, new()
		{
			if (m == null)
				return null;

			T iMessage = new T();
			iMessage.FromMessage(m);
			return iMessage;
		}
		
		/// <summary>
		/// FromMessage clones each field of m.ToMessage() into the new message.
		/// </summary>
		public static Message MessageFrom<T>(T m) where T : class, IMessage
		{
			if (m == null)
				return null;

			Message message = new Message(m.MessageType);
			message.FromMessage(m.ToMessage());
			return message;
		}

		/// <summary>
		/// Field name to Field; the type-based constructor fills it in the order of _type.Fields.
		/// </summary>
		Dictionary<string, Field> _fields = new Dictionary<string, Field>();

		/// <summary>
		/// Used by Clone: each Field is cloned, which deep-copies nested messages but leaves array
		/// values shared.
		/// </summary>
		internal Message(MessageType type, Dictionary<string, Field> fields)
		{
			if (type == null)
				throw new ISCException("Cannot create a message out a null message type");

			_type = type;
			_fields = new Dictionary<string, Field>();
			// deep copy of fields
			foreach (KeyValuePair<string, Field> entry in fields)
				_fields[entry.Key] = (Field)entry.Value.Clone();
		}

		public Message(MessageType type)
		{
			if (type == null)
				throw new ISCException("Cannot create a message out a null message type");

			_type = type;
			FieldsDefinition fields = _type.GetFieldsDefinition();
			// Creates one Field per declared field, taking its definition by name from the type's
			// fields definition. A duplicate name makes Dictionary.Add throw.
			for (int i = 0, i_max = _type.Fields.Length; i < i_max; i++)
			{
				SimpleField fieldDefinition = _type.Fields[i];
				_fields.Add(fieldDefinition.Name, new Field(fields[fieldDefinition.Name]));
			}
		}

		/// <summary>
		/// Leaves the type null and the fields empty, which lets the class meet new() constraints
		/// such as MessageTo&lt;T&gt;. The type can then be set once through MessageType or adopted
		/// by FromMessage.
		/// </summary>
		public Message()
		{ }

		public Field this[string fieldPath]
		{
			get { return GetField(fieldPath); }
		}
		
		void ParseFieldName(string fieldPath, out int[] indexes, out string[] fieldNames)
		{
			// Each match is a run of word characters with an optional bracketed number, so
			// "order.lines[2].qty" gives names order, lines, qty and indexes -1, 2, -1. Empty
			// brackets also give -1, and any non-word characters act as separators.
			Regex arrayParser = new Regex(@"(?<name>[\w]+)(\[(?<size>[0-9]*)\])?", RegexOptions.Singleline);
			MatchCollection parsings = arrayParser.Matches(fieldPath);
			if (parsings.Count == 0)
				throw new Exception("Illegal field path " + fieldPath);

			indexes = new int[parsings.Count];
			fieldNames = new string[parsings.Count];
			for (int i = 0; i < parsings.Count; i++)
			{
				Match m = parsings[i];
				fieldNames[i] = m.Groups["name"].Value;
				indexes[i] = m.Groups["size"].Value == "" ? -1 : int.Parse(m.Groups["size"].Value);
			}
		}

		Field GetField(string fieldPath)
		{
			// A plain field name is found directly, without parsing.
			if (_fields.ContainsKey(fieldPath))
				return _fields[fieldPath];

			string[] fieldNames = null;
			int[] indexes = null;
			ParseFieldName(fieldPath, out indexes, out fieldNames);
			// The last segment names the field that is returned, so it cannot carry an index:
			// "lines[2]" throws here, while "lines" returns the whole array field.
			if (indexes[indexes.Length - 1] != -1)
				throw new ISCException("Too many indexes specified in the field path " + fieldPath);

			try
			{
				Dictionary<string, Field> fields = _fields;
				// Each earlier segment steps into a nested message, or into an array element when
				// it has an index. A missing name, a non-message field or a bad index all surface
				// as the not-found ISCException below.
				for (int i = 0, i_max = fieldNames.Length - 1; i < i_max; i++)
					fields = (indexes[i] == -1) ?
						fields[fieldNames[i]].GetMessage()._fields :
						fields[fieldNames[i]].GetMessageAt(indexes[i])._fields;
				return fields[fieldNames[fieldNames.Length - 1]];
			}
			catch (Exception)
			{ throw new ISCException("Field path " + fieldPath + " not found"); }
		}

		public Field this[int index]
		{
			// The index is a position in the type's declared field list.
			get { return this[_type.Fields[index].Name]; }
		}

		public bool Equals(KeyDefinition key, Message other)
		{
			// With no key, this falls back to Equals(object), which this class does not override,
			// so the result is reference equality.
			if (key == null)
				return Equals(other);
			try
			{
				// Every key segment must compare equal through TypeHelper.Compare. Any exception,
				// such as a field missing from other, counts as unequal.
				for (int i = 0, i_max = key.Segments.Count; i < i_max; i++)
				{
					FieldDefinition complexFieldDefinition = key.Segments[i].Field;
					if (TypeHelper.Compare(this[complexFieldDefinition.Name], 
							               other[complexFieldDefinition.Name]) != 0)
						return false;
				}
			}
			catch (Exception)
			{ return false; }

			return true;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("Message of " + _type.Name);
			sb.Append(" \n{ ");
			for (int i = 0, i_max = _type.Fields.Length; i < i_max; i++)
				sb.Append("\t " + this[_type.Fields[i].Name].ToString().Replace("\n", "\n\t"));
			sb.Append(" \n}");
			return sb.ToString();
		}

		public void Deserialize(byte[] stream)
		{
			// position is passed by ref to every read, so each value starts where the previous one
			// ended.
			int position = 0;
			foreach (KeyValuePair<string, Field> entry in _fields)
			{
				Field field = entry.Value;
				// Nested messages are read into a fresh Message of the inner fields definer's
				// type.
				if (!field.Definition.Type.IsArray)
					if (field.Definition.Type == typeof(IMessage))
						field.Value = ISCContext.Serializer.Deserialize<Message>(stream, new Message((MessageType)field.Definition.InnerFieldsDefiner), ref position);
					else
						field.Value = ISCContext.Serializer.Deserialize(stream, field.Definition.Type, ref position);
				else
					if (field.Definition.Type == typeof(IMessage[]))
						if ((ISCContext.Serializer.DeserializeByte(stream, ref position) & 0x02) == 0x02)//null value
							field.Value = null;
						else
						{
							int count = ISCContext.Serializer.DeserializeInt(stream, ref position);
							// The count is bounded by the bytes still left before the array is
							// allocated, e.g. a count of 20 with 10 bytes remaining throws.
							if (count < 0 || count > stream.Length - position)
								throw new ISCException("Invalid array size " + count + " for the field " + field.Definition.Name);
							Message[] messages = new Message[count];
							for (int i = 0, i_max = messages.Length; i < i_max; i++)
								messages[i] = ISCContext.Serializer.Deserialize<Message>(stream, 
													new Message((MessageType)field.Definition.InnerFieldsDefiner), ref position);
							field.Value = messages;
						}
					else
						field.Value = ISCContext.Serializer.Deserialize(stream, field.Definition.Type, ref position);
			}
		}

		public byte[] Serialize()
		{
			List<byte> stream = new List<byte>();

			foreach (KeyValuePair<string, Field> entry in _fields)
			{
				Field field = entry.Value;
				if (!field.Definition.Type.IsArray)
					if (field.Definition.Type == typeof(IMessage))
						stream.AddRange(ISCContext.Serializer.Serialize((Message)field.Value));
					else
						stream.AddRange(ISCContext.Serializer.Serialize(field.Value, field.Definition.Type));
				else
				{
					if (field.Definition.Type == typeof(IMessage[]))
						if (field.IsNull)
							stream.AddRange(ISCContext.Serializer.Serialize((byte)0x03)); //null value
						else
						{
							stream.AddRange(ISCContext.Serializer.Serialize((byte)0x01)); //not null value
							Message[] messages = field.GetMessageArray();
							stream.AddRange(ISCContext.Serializer.Serialize(messages.Length)); //array size
							for (int i = 0, i_max = messages.Length; i < i_max; i++)
								stream.AddRange(ISCContext.Serializer.Serialize(messages[i]));
						}
					else
						stream.AddRange(ISCContext.Serializer.Serialize(field.Value, field.Definition.Type));
				}
			}
			return stream.ToArray();
		}

		public void FromMessage(Message message)
		{
			// The signature check runs only when this message already has a type, so an untyped
			// Message adopts the source's type. Its fields are then replaced by clones.
			if (_type != null && _type.Signature != message.MessageType.Signature)
				throw new ISCException("Incorrect convertion between type " + _type.Name + " and message type " + message.MessageType.Name);
            _type = message.MessageType;
			_fields.Clear();
			// deep copy of fields
			foreach (KeyValuePair<string, Field> entry in message._fields)
				_fields[entry.Key] = (Field)entry.Value.Clone();
		}

		public Message ToMessage()
		{
			return (Message)Clone();
		}

		#region IDeduceType

		public MessageType MessageType
		{
			get { return _type; }
			// Settable once: a message built with a type, or one that has already received a type,
			// rejects any change.
			set
			{
				if (value == null)
					throw new ISCException("Message types cannot be nullified");
				if (_type != null)
					throw new ISCException("Message types cannot be changed");
				_type = value;
			}
		}

		#endregion

		#region IStorable

		public void FromStorable(Storable storable)
		{
			foreach (KeyValuePair<string, Field> entry in _fields)
			{
				Field field = entry.Value;
				// Only fields named in storable are touched; all other fields keep their current
				// values.
				if (storable.ContainsKey(field.Definition.Name))
				{
					Object obj = storable[field.Definition.Name];
					if (obj == null)
						field.Value = null;
					else
						if (obj is Storable)
						{
							// A nested Storable becomes a Message of the field's inner type, built
							// recursively.
							Message m = new Message((MessageType)field.Definition.InnerFieldsDefiner);
							m.FromStorable((Storable)obj);
							field.SetMessage(m);
						}
						else
							if (obj is Storable[])
							{
								Storable[] sObj = (Storable[])obj;
								// The array is set first with null slots so that the element
								// setter can fill it in place.
								field.SetMessageArray(new Message[sObj.Length]);
								for (int i = 0, i_max = sObj.Length; i < i_max; i++)
								{
									Message m = new Message((MessageType)field.Definition.InnerFieldsDefiner);
									m.FromStorable(sObj[i]);
									field.SetMessageAt(i, m);
								}
							}
							else
								field.Value = obj;
				}
			}
		}

		public Storable ToStorable()
		{
			Storable storable = new Storable();
			foreach (KeyValuePair<string, Field> entry in _fields)
			{
				Field field = entry.Value;
				// Values are stored as held, so nested messages and message arrays go in as
				// Message objects, not as Storable.
				storable[field.Definition.Name] = field.Value;
			}
			return storable;
		}

		#endregion

		#region IKeyable

		public KeyValues GetKeyValues(KeyDefinition key)
		{
			KeyValues values = new KeyValues(key);
			foreach (KeyDefinition.Segment segment in key.Segments)
				values.Add(segment.Field.Name, GetField(segment.Field.Name).Value);
			return values;
		}

		public void SetKeyValues(KeyValues values)
		{
			if (values == null)
				throw new ArgumentNullException("values", "Key values can't be null");

			foreach (KeyDefinition.Segment segment in values.Definition.Segments)
				GetField(segment.Field.Name).Value = values[segment.Field.Name];
		}

		#endregion

		#region IPartitionable

		public string GetPartitionValues(PartitionDefinition partition)
		{
			// A null partition yields "*".
			if (partition == null)
				return "*";

			StringBuilder sb = new StringBuilder("");
			// Values are joined with dots, e.g. region "EU" and id 7 give "EU.7". A null field
			// value throws NullReferenceException.
			for (int i = 0, i_max = partition.Fields.Length; i < i_max; i++)
				sb.Append(((i == 0) ? "" : ".") + GetField(partition.Fields[i].Name).Value.ToString());
			return sb.ToString();
		}

		#endregion

		#region ICloneable

		public Object Clone()
		{
			// Goes through the internal constructor, which clones every field.
			return new Message(_type, _fields);
		}

		#endregion
	}
}
