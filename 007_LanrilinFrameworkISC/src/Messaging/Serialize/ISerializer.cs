/*
 * Binary serializer contract. Each primitive, string, DateTime, Type, class, array and nullable
 * struct has a Serialize overload that returns bytes, and each is paired with a Deserialize method
 * that reads from a byte array. Readers take the read position by ref, so one buffer can hold many
 * values that are read in sequence. Zip and Unzip transform whole byte arrays, and SerializedSize
 * reports sizes from field definitions.
 */
using System;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Messaging.Serialize
{
	public interface ISerializer
	{
		byte[] Serialize(bool value);
		byte[] Serialize(byte value);
		byte[] Serialize(short value);
		byte[] Serialize(int value);
		byte[] Serialize(long value);
		byte[] Serialize(float value);
		byte[] Serialize(double value);
		byte[] Serialize(char value);
		byte[] Serialize(DateTime value);
		byte[] Serialize(string value);

		byte[] SerializeType(Type value);
		byte[] Serialize<T>(T value) where T : class;
		byte[] SerializeArray<T>(T[] value);
		byte[] Serialize(object value, Type objectType);

		byte[] Serialize<T>(T? value) where T : struct;
	
		/// <summary>
		/// Every reader starts at startIndex and, through the ref, can leave it past the bytes it
		/// consumed. DeserializeDate and DeserializeTime return int rather than DateTime.
		/// </summary>
		bool DeserializeBoolean(byte[] stream, ref int startIndex);
		byte DeserializeByte(byte[] stream, ref int startIndex);
		short DeserializeShort(byte[] stream, ref int startIndex);
		int DeserializeInt(byte[] stream, ref int startIndex);
		long DeserializeLong(byte[] stream, ref int startIndex);
		float DeserializeFloat(byte[] stream, ref int startIndex);
		double DeserializeDouble(byte[] stream, ref int startIndex);
		char DeserializeChar(byte[] stream, ref int startIndex);
		DateTime DeserializeDatetime(byte[] stream, ref int startIndex);
		int DeserializeDate(byte[] stream, ref int startIndex);
		int DeserializeTime(byte[] stream, ref int startIndex);
		string DeserializeString(byte[] stream, ref int startIndex);

		Type DeserializeType(byte[] stream, ref int startIndex);
		T Deserialize<T>(byte[] stream, T obj, ref int startIndex) where T : class;
		T[] DeserializeArray<T>(byte[] stream, T obj, ref int startIndex);
		object Deserialize(byte[] stream, Type objectType, ref int startIndex);

		T? DeserializeNullable<T>(byte[] stream, ref int startIndex) where T : struct;

		byte[] Zip(byte[] stream);
		byte[] Unzip(byte[] stream);

		int SerializedSize(FieldDefinition definition);
		int SerializedSize(FieldsDefinition definition);
	}
}
