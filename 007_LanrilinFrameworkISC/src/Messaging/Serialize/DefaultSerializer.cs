using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Messaging.Serialize
{
	/// <summary>
	/// The framework's binary serializer (ISCContext.Serializer). Numbers are little-endian, a
	/// DateTime is its 8-byte binary form, a string is an int count of UTF-16 bytes (-1 for null)
	/// and the bytes. A nullable is a FieldProperty byte (IsBorn or IsNull) and the value, written
	/// even when null, so it keeps the fixed size SerializationHelper.Sizes gives. An object
	/// (ISerializable) is an int count of bytes (-1 for null) and its own bytes; an array is an int
	/// count of items (-1 for null) and the items.
	/// </summary>
	public class DefaultSerializer : ISerializer
	{
		public byte[] Serialize(bool value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(byte value) { return new[] { value }; }
		public byte[] Serialize(short value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(int value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(long value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(float value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(double value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(char value) { return BitConverter.GetBytes(value); }
		public byte[] Serialize(DateTime value) { return BitConverter.GetBytes(value.ToBinary()); }

		public byte[] Serialize(string value)
		{
			return value == null ? Serialize(-1) : Counted(Encoding.Unicode.GetBytes(value));
		}

		public byte[] SerializeType(Type value)
		{
			return Serialize(SerializationHelper.TypeToShort(value));
		}

		/// <summary>
		/// An object is counted bytes; an array of a handled type (string[] and the like) is
		/// written as SerializeArray writes it, and any other value (a query predicate's value,
		/// held as an object) as its own type.
		/// </summary>
		public byte[] Serialize<T>(T value) where T : class
		{
			if (value == null)
				return Serialize(-1);
			var serializable = value as ISerializable;
			return serializable != null ? Counted(serializable.Serialize()) : Serialize(value, value.GetType());
		}

		public byte[] SerializeArray<T>(T[] value)
		{
			if (value == null)
				return Serialize(-1);
			var buffer = new List<byte>(Serialize(value.Length));
			foreach (var item in value)
				buffer.AddRange(Serialize(item, typeof(T)));
			return buffer.ToArray();
		}

		public byte[] Serialize(object value, Type objectType)
		{
			SerializationHelper.Serializer serializer;
			if (SerializationHelper.Serializations.TryGetValue(objectType, out serializer))
				return serializer(value);
			if (typeof(ISerializable).IsAssignableFrom(objectType))
				return Serialize((ISerializable)value);
			throw new ISCException("Unhandled type {0}", objectType.FullName);
		}

		public byte[] Serialize<T>(T? value) where T : struct
		{
			var buffer = new List<byte>();
			buffer.Add((byte)(value.HasValue ? FieldProperty.IsBorn : FieldProperty.IsNull));
			buffer.AddRange(Serialize(value.GetValueOrDefault(), typeof(T)));
			return buffer.ToArray();
		}

		public bool DeserializeBoolean(byte[] stream, ref int startIndex) { startIndex += 1; return BitConverter.ToBoolean(stream, startIndex - 1); }
		public byte DeserializeByte(byte[] stream, ref int startIndex) { return stream[startIndex++]; }
		public short DeserializeShort(byte[] stream, ref int startIndex) { startIndex += 2; return BitConverter.ToInt16(stream, startIndex - 2); }
		public int DeserializeInt(byte[] stream, ref int startIndex) { startIndex += 4; return BitConverter.ToInt32(stream, startIndex - 4); }
		public long DeserializeLong(byte[] stream, ref int startIndex) { startIndex += 8; return BitConverter.ToInt64(stream, startIndex - 8); }
		public float DeserializeFloat(byte[] stream, ref int startIndex) { startIndex += 4; return BitConverter.ToSingle(stream, startIndex - 4); }
		public double DeserializeDouble(byte[] stream, ref int startIndex) { startIndex += 8; return BitConverter.ToDouble(stream, startIndex - 8); }
		public char DeserializeChar(byte[] stream, ref int startIndex) { startIndex += 2; return BitConverter.ToChar(stream, startIndex - 2); }
		public DateTime DeserializeDatetime(byte[] stream, ref int startIndex) { return DateTime.FromBinary(DeserializeLong(stream, ref startIndex)); }
		public int DeserializeDate(byte[] stream, ref int startIndex) { return DeserializeInt(stream, ref startIndex); }
		public int DeserializeTime(byte[] stream, ref int startIndex) { return DeserializeInt(stream, ref startIndex); }

		public string DeserializeString(byte[] stream, ref int startIndex)
		{
			var bytes = ReadCounted(stream, ref startIndex);
			return bytes == null ? null : Encoding.Unicode.GetString(bytes);
		}

		public Type DeserializeType(byte[] stream, ref int startIndex)
		{
			return SerializationHelper.ShortToType(DeserializeShort(stream, ref startIndex));
		}

		/// <summary>
		/// Reads into obj (a new instance of T when obj is null); null when null was written.
		/// </summary>
		public T Deserialize<T>(byte[] stream, T obj, ref int startIndex) where T : class
		{
			return (T)DeserializeObject(stream, obj, typeof(T), ref startIndex);
		}

		/// <summary>
		/// Objects are read into clones of obj, the prototype.
		/// </summary>
		public T[] DeserializeArray<T>(byte[] stream, T obj, ref int startIndex)
		{
			var length = DeserializeInt(stream, ref startIndex);
			if (length < 0)
				return null;
			var array = new T[length];
			var isObject = !SerializationHelper.Deserializations.ContainsKey(typeof(T));
			for (var i = 0; i < length; i++)
				array[i] = isObject ?
					(T)DeserializeObject(stream, obj == null ? null : ((ICloneable)obj).Clone(), typeof(T), ref startIndex) :
					(T)Deserialize(stream, typeof(T), ref startIndex);
			return array;
		}

		public object Deserialize(byte[] stream, Type objectType, ref int startIndex)
		{
			SerializationHelper.Deserializer deserializer;
			if (SerializationHelper.Deserializations.TryGetValue(objectType, out deserializer))
				return deserializer(stream, ref startIndex);
			if (typeof(ISerializable).IsAssignableFrom(objectType))
				return DeserializeObject(stream, null, objectType, ref startIndex);
			throw new ISCException("Unhandled type {0}", objectType.FullName);
		}

		public T? DeserializeNullable<T>(byte[] stream, ref int startIndex) where T : struct
		{
			var property = (FieldProperty)DeserializeByte(stream, ref startIndex);
			var value = (T)Deserialize(stream, typeof(T), ref startIndex);
			return (property & FieldProperty.IsNull) == FieldProperty.IsNull ? (T?)null : value;
		}

		/// <summary>
		/// The bytes of the stream from startIndex to its end.
		/// </summary>
		public byte[] Slice(byte[] stream, int startIndex)
		{
			var slice = new byte[stream.Length - startIndex];
			Array.Copy(stream, startIndex, slice, 0, slice.Length);
			return slice;
		}

		public byte[] Zip(byte[] stream)
		{
			using (var output = new MemoryStream())
			{
				using (var zip = new GZipStream(output, CompressionMode.Compress))
					zip.Write(stream, 0, stream.Length);
				return output.ToArray();
			}
		}

		public byte[] Unzip(byte[] stream)
		{
			using (var output = new MemoryStream())
			using (var zip = new GZipStream(new MemoryStream(stream), CompressionMode.Decompress))
			{
				zip.CopyTo(output);
				return output.ToArray();
			}
		}

		/// <summary>
		/// Bytes a field takes; a string or array field counts at its maximum length, and -1 is
		/// given when a field has no such limit.
		/// </summary>
		public int SerializedSize(FieldDefinition definition)
		{
			return SizeOf(definition.Type, definition);
		}

		public int SerializedSize(FieldsDefinition definition)
		{
			var size = 0;
			foreach (var field in definition.Fields)
			{
				var one = SerializedSize(field);
				if (one < 0)
					return -1;
				size += one;
			}
			return size;
		}

		private int SizeOf(Type type, FieldDefinition definition)
		{
			int size;
			string limit;
			if (SerializationHelper.Sizes.TryGetValue(type, out size))
				return size;
			if (type == typeof(string))
				return definition.Properties.TryGetValue(FieldDefinition.PropertyNames.StringMaximumLength, out limit) ? 4 + 2 * int.Parse(limit) : -1;
			if (type == typeof(IMessage))
				return Sum(1, SerializedSize(definition.InnerFieldsDefiner.GetFieldsDefinition()), 1);
			if (type.IsArray && definition.Properties.TryGetValue(FieldDefinition.PropertyNames.ArrayMaximumSize, out limit))
				return Sum(type == typeof(IMessage[]) ? 5 : 4, SizeOf(type.GetElementType(), definition), int.Parse(limit));
			return -1;
		}

		private static int Sum(int fixedPart, int itemSize, int count)
		{
			return itemSize < 0 ? -1 : fixedPart + itemSize * count;
		}

		private byte[] Counted(byte[] bytes)
		{
			var buffer = new byte[4 + bytes.Length];
			Serialize(bytes.Length).CopyTo(buffer, 0);
			bytes.CopyTo(buffer, 4);
			return buffer;
		}

		private byte[] ReadCounted(byte[] stream, ref int startIndex)
		{
			var length = DeserializeInt(stream, ref startIndex);
			if (length < 0)
				return null;
			var bytes = new byte[length];
			Array.Copy(stream, startIndex, bytes, 0, length);
			startIndex += length;
			return bytes;
		}

		private object DeserializeObject(byte[] stream, object obj, Type type, ref int startIndex)
		{
			var bytes = ReadCounted(stream, ref startIndex);
			if (bytes == null)
				return null;
			var target = (ISerializable)(obj ?? Activator.CreateInstance(type, true));
			target.Deserialize(bytes);
			return target;
		}
	}
}
