/*
 * Describes the kinds a message field can have, one subclass per kind. A private table built once
 * in the static constructor maps each kind to a name, a byte size, a scalar flag and a CLR type.
 * The table keeps one prototype instance per name, and GetTypeByName hands out clones of it. An
 * instance finds its own name by matching its runtime class against the prototypes, and size and
 * scalar answers are then looked up by that name. The enum and message kinds carry the EnumType or
 * MessageType they refer to, and the string and message kinds refuse to be made nullable.
 */
namespace Lanrilin.Framework.ISC.Data.Types
{
	using Lanrilin.Framework.ISC.Core;

	using System;
	using System.Collections.Generic;

	public class MessageFieldType : ICloneable
	{
		#region SingletonTypes

		static private SingletonTypes _supportedTypes = null;

		static private object syncObj = new object();

		/// <summary>
		/// Runs once before any static member is used, so the table exists before GetTypeByName or
		/// any Name lookup.
		/// </summary>
		static MessageFieldType()
		{
			lock (syncObj)
			{
				if (_supportedTypes == null)
					_supportedTypes = SingletonTypes.GetInstance();
			}
		}

		/// <summary>
		/// Returns a fresh clone of the prototype, or null for a name not in the table.
		/// </summary>
		static internal MessageFieldType GetTypeByName(String name)
		{
			return _supportedTypes.GetTypeByName(name);
		}

		static internal Type GetRealTypeByName(SimpleField f)
		{
			return _supportedTypes.GetRealTypeByName(f);
		}

		static internal Type GetRealTypeByName(SimpleField f, Boolean considerNullable)
		{
			return _supportedTypes.GetRealTypeByName(f, considerNullable);
		}
		#endregion SingletonTypes

		protected string _name = null;

		/// <summary>
		/// Recapture the typeName in form of string while compiling the file
		/// </summary>
		public string Name
		{
			get
			{
				// Resolved lazily from the runtime class and then cached. Matching is by exact
				// class, so a subclass with no entry of its own gets no name and the getter
				// throws, even if it derives from a listed kind.
				if (_name == null)
					_name = _supportedTypes.GetNameByType(this);

				if (_name == null)
					throw new ISCException("Unsuported type " + GetType().Name);

				return _name;
			}
		}

		/// <summary>
		/// In bytes
		/// </summary>
		public virtual int ByteSize
		{
			get
			{
				// Looked up by name: "long" gives 8 and "string" gives 2 (one char, the minimum).
				// "enum" and "message" map to 0 here, and MessageFieldEnum overrides this
				// property.
				return _supportedTypes.GetSizeByName(Name);
			}
		}

		public bool IsScalar
		{
			get
			{
				// The table answers 1, 0, or -1 for an unknown name. Only 1 counts as true, so
				// string, enum and message report false.
				return _supportedTypes.GetScalarByName(Name) == 1;
			}
		}

		public virtual bool IsNullable { get; set;}

		#region ICloneable Members

		/// <summary>
		/// Shallow copy: clones of the enum and message kinds share the referenced EnumType or
		/// MessageType.
		/// </summary>
		public Object Clone()
		{
			return this.MemberwiseClone();
		}

		#endregion ICloneable Members

		#region SingletonTypes

		/// <summary>
		/// Every name added in the constructor appears in all four maps, so a name found in one map
		/// is found in the others.
		/// </summary>
		private sealed class SingletonTypes
		{
			private Dictionary<string, MessageFieldType> _types = null;
			private Dictionary<string, int> _sizes = null;
			private Dictionary<string, bool> _scalars = null;
			private Dictionary<string, Type> _realtypes = null;

			private SingletonTypes()
			{
				_types = new Dictionary<string, MessageFieldType>();
				_sizes = new Dictionary<string, int>();
				_scalars = new Dictionary<string, bool>();
				_realtypes = new Dictionary<string, Type>();

				_types["byte"] = new MessageFieldByte();
				_sizes["byte"] = sizeof(Byte);
				_scalars["byte"] = true;
				_realtypes["byte"] = typeof(Byte);

				_types["bool"] = new MessageFieldBoolean();
				_sizes["bool"] = sizeof(Boolean);
				_scalars["bool"] = true;
				_realtypes["bool"] = typeof(Boolean);

				_types["short"] = new MessageFieldShort();
				_sizes["short"] = sizeof(Int16);
				_scalars["short"] = true;
				_realtypes["short"] = typeof(Int16);

				_types["int"] = new MessageFieldInt();
				_sizes["int"] = sizeof(Int32);
				_scalars["int"] = true;
				_realtypes["int"] = typeof(Int32);

				_types["long"] = new MessageFieldLong();
				_sizes["long"] = sizeof(Int64);
				_scalars["long"] = true;
				_realtypes["long"] = typeof(Int64);

				_types["float"] = new MessageFieldFloat();
				_sizes["float"] = sizeof(Single);
				_scalars["float"] = true;
				_realtypes["float"] = typeof(Single);

				_types["double"] = new MessageFieldDouble();
				_sizes["double"] = sizeof(Double);
				_scalars["double"] = true;
				_realtypes["double"] = typeof(Double);

				_types["char"] = new MessageFieldChar();
				_sizes["char"] = sizeof(Char);
				_scalars["char"] = true;
				_realtypes["char"] = typeof(Char);

				_types["time"] = new MessageFieldTime();
				_sizes["time"] = sizeof(Int32);
				_scalars["time"] = true;
				// time and date are carried as 32-bit integers, while datetime maps to DateTime
				// with a size of 8 bytes.
				_realtypes["time"] = typeof(Int32);

				_types["date"] = new MessageFieldDate();
				_sizes["date"] = sizeof(Int32);
				_scalars["date"] = true;
				_realtypes["date"] = typeof(Int32);

				_types["datetime"] = new MessageFieldDateTime();
				_sizes["datetime"] = sizeof(Int64);
				_scalars["datetime"] = true;
				_realtypes["datetime"] = typeof(DateTime);

				_types["string"] = new MessageFieldString();
				_sizes["string"] = sizeof(Char); //minimum size
				_scalars["string"] = false;
				_realtypes["string"] = typeof(String);

				_types["enum"] = new MessageFieldEnum(null);
				_sizes["enum"] = 0; //depends
				_scalars["enum"] = false;
				// Kept as a key with a null value so GetRealTypeByName still finds "enum" and then
				// substitutes the EnumType's own Type.
				_realtypes["enum"] = null; //depends

				_types["message"] = new MessageFieldMessage(null);
				_sizes["message"] = 0; //depends
				_scalars["message"] = false;
				_realtypes["message"] = typeof(IMessage);
			}

			/// <summary>
			/// Builds a new table on each call; the static constructor calls it once and keeps the
			/// result.
			/// </summary>
			internal static SingletonTypes GetInstance()
			{
				return new SingletonTypes();
			}

			internal MessageFieldType GetTypeByName(String name)
			{
				MessageFieldType ret = null;
				// Cloning stops callers that set IsNullable or a referenced type on the result
				// from changing the shared prototype.
				if (_types.TryGetValue(name, out ret))
					return (MessageFieldType)ret.Clone();
				else
					return null;
			}

			internal Type GetRealTypeByName(SimpleField f)
			{
				Type realType = null;
				// An unknown name gives null. Otherwise the base type is adjusted in order: an
				// enum field takes its EnumType.Type, a nullable type is wrapped in Nullable<T>,
				// and an array field wraps the result in an array type. So a nullable int array
				// field yields int?[], and a plain long array field yields long[].
				if (!_realtypes.TryGetValue(f.FieldType.Name, out realType))
					return null;

				if (f is EnumField)
					realType = ((EnumField)f).EnumType.Type;
				if (f.FieldType.IsNullable)
					realType = typeof(Nullable<>).MakeGenericType(new Type[] { realType });
				if (f.IsArray)
					realType = realType.MakeArrayType();

				return realType;
			}

			/// <summary>
			/// Same steps without the array wrapping, and with the nullable wrapping only when
			/// considerNullable is set, giving the element type of an array field.
			/// </summary>
			internal Type GetRealTypeByName(SimpleField f, Boolean considerNullable)
			{
				Type realType = null;
				if (!_realtypes.TryGetValue(f.FieldType.Name, out realType))
					return null;

				if (f is EnumField)
					realType = ((EnumField)f).EnumType.Type;
				if (f.FieldType.IsNullable & considerNullable)
					realType = typeof(Nullable<>).MakeGenericType(new Type[] { realType });

				return realType;
			}

			internal string GetNameByType(MessageFieldType value)
			{
				// Linear scan for the prototype whose class equals the argument's exact class.
				foreach (var key in _types.Keys)
					if (_types[key].GetType().Equals(value.GetType()))
						return key;

				return null;
			}

			internal int GetSizeByName(string name)
			{
				var value = -1;
				if (!_sizes.TryGetValue(name, out value))
					return -1; //probably unknown size for arrays and custom type
				else
					return value;
			}

			internal int GetScalarByName(string name)
			{
				bool value = false;
				if (_scalars.TryGetValue(name, out value))
					return value ? 1 : 0;
				else
					return -1;
			}
		}

		#endregion SingletonTypes
	}

	public class MessageFieldByte : MessageFieldType
	{
	}

	public class MessageFieldBoolean : MessageFieldType
	{
	}

	public class MessageFieldShort : MessageFieldType
	{
	}

	public class MessageFieldInt : MessageFieldType
	{
	}

	public class MessageFieldLong : MessageFieldType
	{
	}

	public class MessageFieldFloat : MessageFieldType
	{
	}

	public class MessageFieldDouble : MessageFieldType
	{
	}

	public class MessageFieldChar : MessageFieldType
	{
	}

	public class MessageFieldTime : MessageFieldType
	{
	}

	public class MessageFieldDate : MessageFieldType
	{
	}

	public class MessageFieldDateTime : MessageFieldType
	{
	}

	public class MessageFieldString : MessageFieldType
	{
		/// <summary>
		/// Rejects true, so a string field cannot be marked nullable; false passes through to the
		/// base setter.
		/// </summary>
		public override bool IsNullable
		{
			get
			{
				return base.IsNullable;
			}
			set
			{
				if (value)
					throw new ISCException("Cannot declare string field " + _name + " as nullable");
				base.IsNullable = value;
			}
		}
	}

	public class MessageFieldEnum : MessageFieldType
	{
		public EnumType EnumType
		{
			get;
			set;
		}

		public MessageFieldEnum(EnumType et)
		{
			EnumType = et;
		}

		/// <summary>
		/// Looks up the EnumType by name through ISCContext.Repository when the object is built.
		/// </summary>
		static public MessageFieldEnum FromDictionary(string etName)
		{
			return new MessageFieldEnum(ISCContext.Repository.GetEnumType(etName));
		}

		/// <summary>
		/// In bytes
		/// </summary>
		public override int ByteSize
		{
			get
			{
				// 4 bytes when the enum's underlying type is int, and 8 for any other type,
				// including narrower ones such as short.
				return (EnumType.Type == typeof(int)) ? sizeof(int) : sizeof(long);
			}
		}
	}

	public class MessageFieldMessage : MessageFieldType
	{
		public MessageType MessageType
		{
			get;
			set;
		}

		public MessageFieldMessage(MessageType mt)
		{
			MessageType = mt;
		}

		static public MessageFieldMessage FromDictionary(string name)
		{
			return new MessageFieldMessage(ISCContext.Repository.GetMessageType(name));
		}

		public override bool IsNullable
		{
			get
			{
				return base.IsNullable;
			}
			set
			{
				// Same rule as for strings: a message field cannot be marked nullable.
				if (value)
					throw new ISCException("Cannot declare message field " + _name + " as nullable");
				base.IsNullable = value;
			}
		}
	}
}
