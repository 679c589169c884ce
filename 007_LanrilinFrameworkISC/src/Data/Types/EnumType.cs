/*
 * Describes an enum as a named, optionally namespaced list of items with an underlying CLR type,
 * and provides structural comparison, a binary form and a shallow clone. The registration
 * dictionary keys enums by FullName, while field sizing and CLR type mapping read the Type field.
 */
namespace Lanrilin.Framework.ISC.Data.Types
{
	using Lanrilin.Framework.ISC.Core;

	using System;

	using System.Linq;
	using System.Collections.Generic;

	using Monitoring;
	using Lanrilin.Framework.ISC.Messaging;

	public class EnumType : BaseType, IComparable<EnumType>, ISerializable, ICloneable
	{
		public EnumItem[] Items
		{
			get;
			private set;
		}

		public string Namespace
		{
			get;
			set;
		}

		public string FullName
		{
			get
			{
				return string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;
			}
		}

		/// <summary>
		/// Defaults to Int32. MessageFieldEnum.ByteSize gives 4 bytes only when this is int, and 8
		/// otherwise.
		/// </summary>
		public Type Type = typeof(Int32);

		internal EnumType() { }

		public EnumType(string name, string ns, EnumItem[] items, Type type, Metadata meta)
			: base(name, meta)
		{
			// Copies the array but not the items, so the EnumItem objects are shared with the
			// caller.
			this.Items = (EnumItem[])items.Clone();
			this.Type = type;
			Namespace = ns;
		}

		/// <summary>
		/// Returns only 0 or 1. It gives 0 when the base comparison matches, the item counts agree
		/// and every item pair compares equal position by position.
		/// </summary>
		public int CompareTo(EnumType enumType)
		{
			if (base.CompareTo(enumType) == 0 &&
					Items.Length == enumType.Items.Length)
			{
				for (int i = 0; i < Items.Length; ++i)
				{
					if (Items[i].CompareTo(enumType.Items[i]) != 0)
						return 1;
				}

				return 0;
			}

			return 1;
		}

		override public int CompareTo(object obj)
		{
			var other = obj as EnumType;

			if (other == null)
				throw new ArgumentException("Incompatible types to compare", "other");

			return CompareTo(other);
		}

		/// <summary>
		/// Reads the same order Serialize writes: name, type, item names, item values. Namespace
		/// and metadata are not in the stream, so after deserializing, FullName uses whatever
		/// Namespace the instance already had.
		/// </summary>
		public void Deserialize(byte[] stream)
		{
			int start = 0;

			Name = ISCContext.Serializer.DeserializeString(stream, ref start);
			Type = ISCContext.Serializer.DeserializeType(stream, ref start);

			var names = ISCContext.Serializer.DeserializeArray<String>(stream, "", ref start);
			var values = ISCContext.Serializer.DeserializeArray<long?>(stream, null, ref start);

			Items = new EnumItem[names.Length];

			for (int i = 0, length = names.Length; i < length; ++i)
				Items[i] = new EnumItem(names[i], values[i], null);
		}

		public byte[] Serialize()
		{
			var stream = new List<byte>();

			stream.AddRange(ISCContext.Serializer.Serialize(Name));
			stream.AddRange(ISCContext.Serializer.SerializeType(Type));
			stream.AddRange(ISCContext.Serializer.SerializeArray(Items.Select(i => i.Name).ToArray()));
			stream.AddRange(ISCContext.Serializer.SerializeArray(Items.Select(i => i.Value).ToArray()));

			return stream.ToArray();
		}

		#region ICloneable Members

		public object Clone()
		{
			// Shallow copy: the clone shares the Items array with this instance.
			return this.MemberwiseClone();
		}

		#endregion ICloneable Members
	}
}
