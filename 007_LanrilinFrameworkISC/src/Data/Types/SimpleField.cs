namespace Lanrilin.Framework.ISC.Data.Types
{
	using Lanrilin.Framework.ISC.Core;
	using System;

	/// <summary>
	/// Field descriptor. A negative array size means not an array with one element.
	/// </summary>
	public class SimpleField : BaseType, IComparable<SimpleField>
	{
		public MessageFieldType FieldType
		{
			get;
			protected set;
		}

		public int ArraySize
		{
			get;
			protected set;
		}

		/// <summary>
		///  If true the field is optional and it will be included in the messages
		/// using a prefedined format
		/// </summary>
		public bool IsOptional
		{
			get;
			protected set;
		}

		public bool IsArray
		{
			get;
			protected set;
		}

		#region Constructors

		/// <summary>
		///  For deserialize only
		/// </summary>
		public SimpleField()
		{ }

		/// <summary>
		///  Generic definition
		/// </summary>
		public SimpleField(String identifier, MessageFieldType type, int arraySize, bool isOptional, Metadata meta)
			: base(identifier, meta)
		{
			this.FieldType = type;
			// Example: -1 gives IsArray false and ArraySize 1, 0 gives an empty array with
			// ByteSize 0, and 5 gives 5 elements.
			this.IsArray = arraySize >= 0;
			this.ArraySize = (arraySize < 0 ? 1 : arraySize);
			this.IsOptional = isOptional;
		}

		public SimpleField(String identifier, String type)
			: base(identifier, null)
		{
			// Unknown type names leave FieldType null, and later size or name access then throws.
			this.FieldType = MessageFieldType.GetTypeByName(type);
			this.IsArray = false;
			this.ArraySize = 1;
			this.IsOptional = false;
		}

		public SimpleField(String identifier, MessageFieldType type, int arraySize)
			: base(identifier, null)
		{
			this.FieldType = type;
			this.IsArray = arraySize >= 0;
			this.ArraySize = (arraySize < 0 ? 1 : arraySize);
			this.IsOptional = false;
		}

		#endregion Constructors

		/// <summary>
		///  Return the area required for the current
		/// field in memory (in bytes)
		/// </summary>
		virtual public int ByteSize
		{
			// Negative for unsized types such as enum, because the -1 from the table gets
			// multiplied.
			get
			{
				return FieldType.ByteSize * ArraySize;
			}
		}

		/// <summary>
		/// If the field is represented by one memory slice or not
		/// </summary>
		public bool IsScalar
		{
			get
			{
				return FieldType.IsScalar;
			}
		}

		/// <summary>
		///  Returns 0 if obj is equal to this
		/// (which implies that it itself is non-null).
		/// This is irrespective of the types involved.
		/// </summary>
		virtual public int CompareTo(SimpleField f)
		{
			if (base.CompareTo(f) == 0 &&
				FieldType.Name == f.FieldType.Name &&
				ArraySize == f.ArraySize)
				return 0;

			return 1;
		}

		override public int CompareTo(object obj)
		{
			var other = obj as SimpleField;

			if (other == null)
				throw new ArgumentException("Incompatible types to compare", "other");

			return CompareTo(other);
		}
	}

	public class StringField : SimpleField
	{
		/// <summary>
		/// Fixed length array
		/// </summary>
		public int Length
		{
			get;
			private set;
		}

		#region Constructors

		/// <summary>
		///  For deserialize only
		/// </summary>
		public StringField()
		{ }

		/// <summary>
		///  Generic definition
		/// </summary>
		public StringField(String identifier, int arraySize, int size, bool isOptional, Metadata meta)
			: base(identifier, new MessageFieldString(), arraySize, isOptional, meta)
		{
			this.Length = size;
		}

		public StringField(String identifier, int size)
			: base(identifier, new MessageFieldString(), -1, false, null)
		{
			this.Length = size;
		}

		#endregion Constructors

		/// <summary>
		///  Return the area required for the current
		/// field in memory (in bytes)
		/// </summary>
		override public int ByteSize
		{
			// Example: Length 10, ArraySize 2 gives (2*10+4)*2 = 48 bytes, with 4 bytes of length
			// prefix per element.
			get
			{
				return (FieldType.ByteSize * Length + sizeof(int)) * ArraySize; //NOTE 4 bytes for string length info
			}
		}

		/// <summary>
		///  Returns 0 if obj is equal to this
		/// (which implies that it itself is non-null).
		/// This is irrespective of the types involved.
		/// </summary>
		override public int CompareTo(SimpleField f)
		{
			if (!(f is StringField))
				return 1;

			if (base.CompareTo(f) == 0 && Length == ((StringField)f).Length)
				return 0;

			return 1;
		}
	}

	public class EnumField : SimpleField
	{
		public EnumType EnumType
		{
			get;
			private set;
		}

		#region Constructors

		public EnumField(String identifier, MessageFieldEnum type, int arraySize, bool isOptional, Metadata meta)
			: base(identifier, type, arraySize, isOptional, meta)
		{
			this.EnumType = type.EnumType;
		}

		/// <summary>
		/// Looks up the enum twice, and an unknown name throws from GetEnumType.
		/// </summary>
		public EnumField(String identifier, String type)
			: base(identifier, new MessageFieldEnum(ISCContext.Repository.GetEnumType(type)), -1, false, null)
		{
			this.EnumType = (new MessageFieldEnum(ISCContext.Repository.GetEnumType(type)).EnumType);
		}

		#endregion Constructors

		/// <summary>
		///  Returns 0 if obj is equal to this
		/// (which implies that it itself is non-null).
		/// This is irrespective of the types involved.
		/// </summary>
		override public int CompareTo(SimpleField f)
		{
			if (!(f is EnumField))
				return 1;

			// EnumType is compared by reference, not with EnumType.CompareTo.
			if (base.CompareTo(f) == 0 && EnumType == ((EnumField)f).EnumType)
				return 0;

			return 1;
		}
	}

	public class MessageField : SimpleField
	{
		public MessageType MessageType
		{
			get;
			private set;
		}

		#region Constructors

		public MessageField(String identifier, MessageFieldMessage type, int arraySize, bool isOptional, Metadata meta)
			: base(identifier, type, arraySize, isOptional, meta)
		{
			this.MessageType = type.MessageType;
		}

		/// <summary>
		/// Each FromDictionary call builds a new descriptor, and the second one is used only for
		/// its MessageType.
		/// </summary>
		public MessageField(String identifier, String type)
			: base(identifier, MessageFieldMessage.FromDictionary(type), -1, false, null)
		{
			this.MessageType = (MessageFieldMessage.FromDictionary(type).MessageType);
		}

		public MessageField(String identifier, String type, int arraySize)
			: base(identifier, MessageFieldMessage.FromDictionary(type), arraySize)
		{
			this.MessageType = (MessageFieldMessage.FromDictionary(type).MessageType);
		}

		#endregion Constructors

		override public int ByteSize
		{
			get
			{
				// ArraySize is 1 for non-array fields, so a single message counts once.
				return MessageType.ByteSize * ArraySize;
			}
		}

		/// <summary>
		///  Returns 0 if obj is equal to this
		/// (which implies that it itself is non-null).
		/// This is irrespective of the types involved.
		/// </summary>
		override public int CompareTo(SimpleField f)
		{
			if (!(f is MessageField))
				return 1;

			if (base.CompareTo(f) == 0 && MessageType.CompareTo(((MessageField)f).MessageType) == 0)
				return 0;

			return 1;
		}
	}
}
