/*
 * Holds one typed value of a message field, checked against its FieldDefinition. Whole-value
 * writes go through SetValue, which rejects null for non-nullable types and rejects values whose
 * runtime type the declared type cannot accept. Reads of Value go through GetValue, which refuses
 * a field that was never assigned. The typed Get/Set pairs are thin casts over Value, the At
 * accessors index into the stored array in place, and the array getters first check that the
 * declared type is an array. Clone deep-copies a nested Message value, which Message relies on
 * when it copies its fields.
 */
using System;
using System.Linq;
using System.Text;

using Lanrilin.Framework.ISC.Core;
using Lanrilin.Framework.ISC.Data.Structure;

namespace Lanrilin.Framework.ISC.Data
{
	/// <summary>
	/// Outside this assembly, Field objects come from a Message or from Clone, since the only
	/// constructor is internal.
	/// </summary>
	public class Field : ICloneable
	{
		/// <summary>
		/// Raw storage; read it through Value so that the IsPresent and IsNull checks apply.
		/// </summary>
		object _value = null;

		internal Field(FieldDefinition fieldDefinition)
		{
			this.Definition = fieldDefinition;
			// A field is nullable when its declared type is a class or an interface (arrays and
			// strings included) or a Nullable<T>. Plain value types such as int are not nullable.
			this._isNullable = !(!Definition.Type.IsInterface && !Definition.Type.IsClass) || Definition.Type.IsGenericType && Definition.Type.GetGenericTypeDefinition() == typeof(Nullable<>);
			// The initial value goes through the setter, so it is type-checked and marks the field
			// present. A value type gets its default, e.g. 0 for int, while a reference type or a
			// Nullable<T> starts as null, because Activator returns null for an empty Nullable<T>.
			this.Value = Definition.Type.IsValueType ? Activator.CreateInstance(Definition.Type) : null;
		}

		public FieldDefinition Definition { get; private set; }
		/// <summary>
		/// Set by SetValue; GetValue throws while this is false.
		/// </summary>
		public Boolean IsPresent { get; private set; }
		/// <summary>
		/// True when the last value assigned was null.
		/// </summary>
		public Boolean IsNull { get; private set; }
		Boolean _isNullable;

		#region Value

		public Object Value
		{
			get { return GetValue(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Produces "Name = value": strings and numbers are quoted, e.g. Count = '5', and a null
		/// value prints as bare null.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(Definition.Name + " = ");
			// A null array falls through to the else branch and prints null.
			if (Definition.Type.IsArray && Value != null)
			{
				sb.Append("[");
				// The loop runs to the array's length, capped at the declared ArrayMaximumSize. A
				// null element makes this throw.
				Array array = (Array)Value;
				for (int i = 0, i_max = Math.Min(array.Length, int.Parse(Definition.Properties[FieldDefinition.PropertyNames.ArrayMaximumSize])); i < i_max; i++)
					sb.Append(((i == 0) ? "" : ",") + "'" + array.GetValue(i).ToString() + "'");
				sb.Append("]");
			}
			else
			{
				// Chars are printed unquoted, and the zero char is shown as the escaped text \0
				// instead of a raw zero character.
				if (Value is char)
					sb.Append(((char)Value == 0) ? "\\0" : Value.ToString());
				else
					sb.Append((Value == null) ? "null" : ("'" + Value.ToString() + "'"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// After a null assignment this returns null without reading _value.
		/// </summary>
		Object GetValue()
		{
			if (!IsPresent)
				throw new ISCException("Cannot access the undefined field {0}", Definition.Name);
			if (IsNull)
				return null;
			return _value;
		}

		void SetValue(Object value)
		{
			// An int field rejects null here, while an int? or string field accepts it.
			if (value == null && !_isNullable)
				throw new ISCException("Cannot assign a null to the field {0}", Definition.Name);
			// There is no numeric widening: assigning a boxed int to a long field throws, while a
			// derived class is accepted for a base-class field.
			if (value != null)
				if (!Definition.Type.IsAssignableFrom(value.GetType()))
					throw new ISCException("Cannot assign a value of type " + value.GetType().FullName + " to a field declared " + Definition.Type.FullName);
			
			// The value is stored as given, so an array passed in stays shared with the caller.
			_value = value;
			IsNull = (value == null);
			IsPresent = true;
		}

		#endregion

		#region Direct publication of the standard types

		/// <summary>
		/// Each getter unboxes or casts Value and must match the stored type exactly. GetLong on a
		/// field holding an int throws InvalidCastException, and a value-type getter throws when
		/// the value is null.
		/// </summary>
		public byte GetByte() { return (byte)Value; }
		/// <summary>
		/// Each setter boxes its argument and assigns it through Value, so the SetValue checks
		/// still apply.
		/// </summary>
		public void SetByte(byte value) { Value = value; }

		public Boolean GetBoolean() { return (Boolean)Value; }
		public void SetBoolean(Boolean value) { Value = value; }

		public short GetShort() { return (short)Value; }
		public void SetShort(short value) { Value = value; }

		public int GetInt() { return (int)Value; }
		public void SetInt(int value) { Value = value; }

		public long GetLong() { return (long)Value; }
		public void SetLong(long value) { Value = value; }

		public float GetFloat() { return (float)Value; }
		public void SetFloat(float value) { Value = value; }

		public double GetDouble() { return (double)Value; }
		public void SetDouble(double value) { Value = value; }

		public char GetChar() { return (char)Value; }
		public void SetChar(char value) { Value = value; }


		/// <summary>
		/// Time and date are carried as plain ints, so GetTime, GetDate and GetInt read the same
		/// stored values interchangeably.
		/// </summary>
		public int GetTime() { return (int)Value; }
		public void SetTime(int value) { Value = value; }

		public int GetDate() { return (int)Value; }
		public void SetDate(int value) { Value = value; }

		public DateTime GetDatetime() { return (DateTime)Value; }
		public void SetDatetime(DateTime value) { Value = value; }


		public String GetString() { return (String)Value; }
		public void SetString(String value) { Value = value; }

		/// <summary>
		/// A nested message is returned by reference, so changes made through it affect this
		/// field's message.
		/// </summary>
		public Message GetMessage() { return (Message)Value; }
		public void SetMessage(Message value) { Value = value; }



		/// <summary>
		/// A nullable argument is boxed either as null or as its underlying value:
		/// SetNullableInt(5) stores a boxed int, which an int? field accepts.
		/// </summary>
		public byte? GetNullableByte() { return (byte?)Value; }
		public void SetNullableByte(byte? value) { Value = value; }

		public Boolean? GetNullableBoolean() { return (Boolean?)Value; }
		public void SetNullableBoolean(Boolean? value) { Value = value; }

		public short? GetNullableShort() { return (short?)Value; }
		public void SetNullableShort(short? value) { Value = value; }

		public int? GetNullableInt() { return (int?)Value; }
		public void SetNullableInt(int? value) { Value = value; }

		public long? GetNullableLong() { return (long?)Value; }
		public void SetNullableLong(long? value) { Value = value; }

		public float? GetNullableFloat() { return (float?)Value; }
		public void SetNullableFloat(float? value) { Value = value; }

		public double? GetNullableDouble() { return (double?)Value; }
		public void SetNullableDouble(double? value) { Value = value; }

		public char? GetNullableChar() { return (char?)Value; }
		public void SetNullableChar(char? value) { Value = value; }


		public int? GetNullableTime() { return (int?)Value; }
		public void SetNullableTime(int? value) { Value = value; }

		public int? GetNullableDate() { return (int?)Value; }
		public void SetNullableDate(int? value) { Value = value; }

		public DateTime? GetNullableDatetime() { return (DateTime?)Value; }
		public void SetNullableDatetime(DateTime? value) { Value = value; }

		#endregion

		#region Array accessors

		/// <summary>
		/// Element accessors fetch the whole array through the typed array getter and then index
		/// it. A wrong index throws IndexOutOfRangeException, and a null array throws
		/// NullReferenceException.
		/// </summary>
		public byte GetByteAt(int index) { return GetByteArray()[index]; }
		/// <summary>
		/// Element setters write straight into the stored array and bypass SetValue. No null or
		/// type check runs on the element, and IsPresent and IsNull stay unchanged.
		/// </summary>
		public void SetByteAt(int index, byte value) { GetByteArray()[index] = value; }

		public Boolean GetBooleanAt(int index) { return GetBooleanArray()[index]; }
		public void SetBooleanAt(int index, Boolean value) { GetBooleanArray()[index] = value; }

		public short GetShortAt(int index) { return GetShortArray()[index]; }
		public void SetShortAt(int index, short value) { GetShortArray()[index] = value; }

		public int GetIntAt(int index) { return GetIntArray()[index]; }
		public void SetIntAt(int index, int value) { GetIntArray()[index] = value; }

		public long GetLongAt(int index) { return GetLongArray()[index]; }
		public void SetLongAt(int index, long value) { GetLongArray()[index] = value; }

		public float GetFloatAt(int index) { return GetFloatArray()[index]; }
		public void SetFloatAt(int index, float value) { GetFloatArray()[index] = value; }

		public double GetDoubleAt(int index) { return GetDoubleArray()[index]; }
		public void SetDoubleAt(int index, double value) { GetDoubleArray()[index] = value; }

		public char GetCharAt(int index) { return GetCharArray()[index]; }
		public void SetCharAt(int index, char value) { GetCharArray()[index] = value; }



		public int GetTimeAt(int index) { return GetTimeArray()[index]; }
		public void SetTimeAt(int index, int value) { GetTimeArray()[index] = value; }

		public int GetDateAt(int index) { return GetDateArray()[index]; }
		public void SetDateAt(int index, int value) { GetDateArray()[index] = value; }

		public DateTime GetDatetimeAt(int index) { return GetDatetimeArray()[index]; }
		public void SetDatetimeAt(int index, DateTime value) { GetDatetimeArray()[index] = value; }



		public String GetStringAt(int index) { return GetStringArray()[index]; }
		public void SetStringAt(int index, String value) { GetStringArray()[index] = value; }

		public Message GetMessageAt(int index) { return GetMessageArray()[index]; }
		public void SetMessageAt(int index, Message value) { GetMessageArray()[index] = value; }



		public byte? GetNullableByteAt(int index) { return GetNullableByteArray()[index]; }
		public void SetNullableByteAt(int index, byte? value) { GetNullableByteArray()[index] = value; }

		public Boolean? GetNullableBooleanAt(int index) { return GetNullableBooleanArray()[index]; }
		public void SetNullableBooleanAt(int index, Boolean? value) { GetNullableBooleanArray()[index] = value; }

		public short? GetNullableShortAt(int index) { return GetNullableShortArray()[index]; }
		public void SetNullableShortAt(int index, short? value) { GetNullableShortArray()[index] = value; }

		public int? GetNullableIntAt(int index) { return GetNullableIntArray()[index]; }
		public void SetNullableIntAt(int index, int? value) { GetNullableIntArray()[index] = value; }

		public long? GetNullableLongAt(int index) { return GetNullableLongArray()[index]; }
		public void SetNullableLongAt(int index, long? value) { GetNullableLongArray()[index] = value; }

		public float? GetNullableFloatAt(int index) { return GetNullableFloatArray()[index]; }
		public void SetNullableFloatAt(int index, float? value) { GetNullableFloatArray()[index] = value; }

		public double? GetNullableDoubleAt(int index) { return GetNullableDoubleArray()[index]; }
		public void SetNullableDoubleAt(int index, double? value) { GetNullableDoubleArray()[index] = value; }

		public char? GetNullableCharAt(int index) { return GetNullableCharArray()[index]; }
		public void SetNullableCharAt(int index, char? value) { GetNullableCharArray()[index] = value; }



		public int? GetNullableTimeAt(int index) { return GetNullableTimeArray()[index]; }
		public void SetNullableTimeAt(int index, int? value) { GetNullableTimeArray()[index] = value; }

		public int? GetNullableDateAt(int index) { return GetNullableDateArray()[index]; }
		public void SetNullableDateAt(int index, int? value) { GetNullableDateArray()[index] = value; }

		public DateTime? GetNullableDatetimeAt(int index) { return GetNullableDatetimeArray()[index]; }
		public void SetNullableDatetimeAt(int index, DateTime? value) { GetNullableDatetimeArray()[index] = value; }

		/// <summary>
		/// Checks the declared type, not the current value, so an array field that currently holds
		/// null passes.
		/// </summary>
		private void AssertIsArray()
		{
			if (!Definition.Type.IsArray)
				throw new ISCException("Field " + Definition.Name + " is not an array");
		}

		#endregion

		#region Array of direct publication of the standard types

		/// <summary>
		/// Array getters check the declared type first. The setters skip that check because
		/// SetValue's assignability test already rejects an array for a scalar declared type such
		/// as int.
		/// </summary>
		public byte[] GetByteArray() { AssertIsArray(); return (byte[])Value; }
		public void SetByteArray(byte[] values) { Value = values; }

		public Boolean[] GetBooleanArray() { AssertIsArray(); return (Boolean[])Value; }
		public void SetBooleanArray(Boolean[] values) { Value = values; }

		public short[] GetShortArray() { AssertIsArray(); return (short[])Value; }
		public void SetShortArray(short[] values) { Value = values; }

		public int[] GetIntArray() { AssertIsArray(); return (int[])Value; }
		public void SetIntArray(int[] values) { Value = values; }

		public long[] GetLongArray() { AssertIsArray(); return (long[])Value; }
		public void SetLongArray(long[] values) { Value = values; }

		public float[] GetFloatArray() { AssertIsArray(); return (float[])Value; }
		public void SetFloatArray(float[] values) { Value = values; }

		public double[] GetDoubleArray() { AssertIsArray(); return (double[])Value; }
		public void SetDoubleArray(double[] values) { Value = values; }

		public char[] GetCharArray() { AssertIsArray(); return (char[])Value; }
		public void SetCharArray(char[] values) { Value = values; }



		public int[] GetTimeArray() { AssertIsArray(); return (int[])Value; }
		public void SetTimeArray(int[] values) { Value = values; }

		public int[] GetDateArray() { AssertIsArray(); return (int[])Value; }
		public void SetDateArray(int[] values) { Value = values; }

		public DateTime[] GetDatetimeArray() { AssertIsArray(); return (DateTime[])Value; }
		public void SetDatetimeArray(DateTime[] values) { Value = values; }



		public String[] GetStringArray() { AssertIsArray(); return (String[])Value; }
		public void SetStringArray(String[] values) { Value = values; }

		public Message[] GetMessageArray() { AssertIsArray(); return (Message[])Value; }
		public void SetMessageArray(Message[] values) { Value = values; }



		public byte?[] GetNullableByteArray() { AssertIsArray(); return (byte?[])Value; }
		public void SetNullableByteArray(byte?[] values) { Value = values; }

		public Boolean?[] GetNullableBooleanArray() { AssertIsArray(); return (Boolean?[])Value; }
		public void SetNullableBooleanArray(Boolean?[] values) { Value = values; }

		public short?[] GetNullableShortArray() { AssertIsArray(); return (short?[])Value; }
		public void SetNullableShortArray(short?[] values) { Value = values; }

		public int?[] GetNullableIntArray() { AssertIsArray(); return (int?[])Value; }
		public void SetNullableIntArray(int?[] values) { Value = values; }

		public long?[] GetNullableLongArray() { AssertIsArray(); return (long?[])Value; }
		public void SetNullableLongArray(long?[] values) { Value = values; }

		public float?[] GetNullableFloatArray() { AssertIsArray(); return (float?[])Value; }
		public void SetNullableFloatArray(float?[] values) { Value = values; }

		public double?[] GetNullableDoubleArray() { AssertIsArray(); return (double?[])Value; }
		public void SetNullableDoubleArray(double?[] values) { Value = values; }

		public char?[] GetNullableCharArray() { AssertIsArray(); return (char?[])Value; }
		public void SetNullableCharArray(char?[] values) { Value = values; }



		public int?[] GetNullableTimeArray() { AssertIsArray(); return (int?[])Value; }
		public void SetNullableTimeArray(int?[] values) { Value = values; }

		public int?[] GetNullableDateArray() { AssertIsArray(); return (int?[])Value; }
		public void SetNullableDateArray(int?[] values) { Value = values; }

		public DateTime?[] GetNullableDatetimeArray() { AssertIsArray(); return (DateTime?[])Value; }
		public void SetNullableDatetimeArray(DateTime?[] values) { Value = values; }
		#endregion

		/// <summary>
		/// MemberwiseClone copies Definition, the flags and the value reference. Only a Message
		/// value is deep-cloned, so arrays, including Message arrays, stay shared between the
		/// original and the clone.
		/// </summary>
		public Object Clone()
		{
			Field field = (Field)MemberwiseClone();
			if (_value is Message)
				field._value = ((Message)_value).Clone();
			return field;
		}
	}
}
