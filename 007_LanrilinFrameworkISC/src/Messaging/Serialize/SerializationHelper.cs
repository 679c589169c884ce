/*
 * Maps a fixed set of primitive, nullable and array types to the serializer and deserializer
 * routines in ISCContext.Serializer, so callers can encode or decode a value by looking up its
 * runtime Type. The static constructor builds four lookup tables once: short codes for ten
 * primitive types, serializer delegates, deserializer delegates, and fixed byte sizes. Serializing
 * a Type value writes its short code through TypeToShort, and deserializing reads a short and maps
 * it back through ShortToType. Because of this, only the ten coded types can travel as Type
 * values. Deserializers share a ref index into the byte stream, so successive calls read
 * consecutive values from one buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Framework.ISC.Core;

namespace Lanrilin.Framework.ISC.Messaging.Serialize {
	internal static class SerializationHelper {
		#region costruzione hashtable
		/// <summary>
		/// Codes 0 to 9 for the ten primitive types that can be sent as a Type value. Type itself,
		/// nullables and arrays have no code, so TypeToShort rejects them.
		/// </summary>
		private static Dictionary<Type, short> _types;

		/// <summary>
		/// Keyed by the exact runtime type. Each lambda casts its object argument back to that
		/// type, so passing a value of a different type throws InvalidCastException.
		/// </summary>
		public static Dictionary<Type, Serializer> Serializations { get; private set; }
		/// <summary>
		/// Each entry reads from the stream starting at the given index and returns the value boxed
		/// as object. Callers rely on the index being passed by ref so that several values can be
		/// read in sequence from one buffer.
		/// </summary>
		public static Dictionary<Type, Deserializer> Deserializations { get; private set; }
		/// <summary>
		/// Fixed encoded length in bytes, for single values only. string, Type and every array type
		/// are absent because their length is not fixed, so a lookup for them throws
		/// KeyNotFoundException.
		/// </summary>
		public static Dictionary<Type, int> Sizes { get; private set; }

		public delegate byte[] Serializer(object o);
		/// <summary>
		/// startIndex is by ref so the routine can move it past the bytes it consumed, leaving it
		/// at the start of the next value.
		/// </summary>
		public delegate object Deserializer(byte[] stream, ref int startIndex);

		private static object syncObj;

		/// <summary>
		/// Runs once, before any member of the class is first used, so all tables are filled before
		/// TypeToShort, ShortToType or any lookup can run.
		/// </summary>
		static SerializationHelper() {
			syncObj = new object();

			lock (syncObj) {
				if ( Serializations == null ) {
					//numerazione tipi
					_types = new Dictionary<Type, short>();
					_types[typeof( byte )] = 0;
					_types[typeof( bool )] = 1;
					_types[typeof( short )] = 2;
					_types[typeof( int )] = 3;
					_types[typeof( long )] = 4;
					_types[typeof( float )] = 5;
					_types[typeof( double )] = 6;
					_types[typeof( char )] = 7;
					_types[typeof( DateTime )] = 8;
					_types[typeof( string )] = 9;

					Serializations = new Dictionary<Type, Serializer>();

					#region SINGLE VALUE
					// A byte is its own encoding, so it is wrapped in a one-element array here
					// instead of going through ISCContext.Serializer.
					Serializations[typeof( byte )] = o => new[] { (byte)o };
					Serializations[typeof( bool )] = o => ISCContext.Serializer.Serialize( (bool)o );
					Serializations[typeof( short )] = o => ISCContext.Serializer.Serialize( (short)o );
					Serializations[typeof( int )] = o => ISCContext.Serializer.Serialize( (int)o );
					Serializations[typeof( long )] = o => ISCContext.Serializer.Serialize( (long)o );
					Serializations[typeof( float )] = o => ISCContext.Serializer.Serialize( (float)o );
					Serializations[typeof( double )] = o => ISCContext.Serializer.Serialize( (double)o );
					Serializations[typeof( char )] = o => ISCContext.Serializer.Serialize( (char)o );
					Serializations[typeof( DateTime )] = o => ISCContext.Serializer.Serialize( (DateTime)o );
					Serializations[typeof( string )] = o => ISCContext.Serializer.Serialize( (string)o );
					// A Type is sent as its short code, for example typeof(int) becomes 3. Any
					// type missing from _types makes this throw ISCException.
					Serializations[typeof( Type )] = o => ISCContext.Serializer.Serialize( TypeToShort( (Type)o ) );
					Serializations[typeof( byte? )] = o => ISCContext.Serializer.Serialize( (byte?)o );
					Serializations[typeof( bool? )] = o => ISCContext.Serializer.Serialize( (bool?)o );
					Serializations[typeof( short? )] = o => ISCContext.Serializer.Serialize( (short?)o );
					Serializations[typeof( int? )] = o => ISCContext.Serializer.Serialize( (int?)o );
					Serializations[typeof( long? )] = o => ISCContext.Serializer.Serialize( (long?)o );
					Serializations[typeof( float? )] = o => ISCContext.Serializer.Serialize( (float?)o );
					Serializations[typeof( double? )] = o => ISCContext.Serializer.Serialize( (double?)o );
					Serializations[typeof( char? )] = o => ISCContext.Serializer.Serialize( (char?)o );
					Serializations[typeof( DateTime? )] = o => ISCContext.Serializer.Serialize( (DateTime?)o );
					#endregion

					#region ARRAY
					Serializations[typeof( byte[] )] = o => ISCContext.Serializer.SerializeArray( (byte[])o );
					Serializations[typeof( bool[] )] = o => ISCContext.Serializer.SerializeArray( (bool[])o );
					Serializations[typeof( short[] )] = o => ISCContext.Serializer.SerializeArray( (short[])o );
					Serializations[typeof( int[] )] = o => ISCContext.Serializer.SerializeArray( (int[])o );
					Serializations[typeof( long[] )] = o => ISCContext.Serializer.SerializeArray( (long[])o );
					Serializations[typeof( float[] )] = o => ISCContext.Serializer.SerializeArray( (float[])o );
					Serializations[typeof( double[] )] = o => ISCContext.Serializer.SerializeArray( (double[])o );
					Serializations[typeof( char[] )] = o => ISCContext.Serializer.SerializeArray( (char[])o );
					Serializations[typeof( DateTime[] )] = o => ISCContext.Serializer.SerializeArray( (DateTime[])o );
					Serializations[typeof( string[] )] = o => ISCContext.Serializer.SerializeArray( (string[])o );
					Serializations[typeof( byte?[] )] = o => ISCContext.Serializer.SerializeArray( (byte?[])o );
					Serializations[typeof( bool?[] )] = o => ISCContext.Serializer.SerializeArray( (bool?[])o );
					Serializations[typeof( short?[] )] = o => ISCContext.Serializer.SerializeArray( (short?[])o );
					Serializations[typeof( int?[] )] = o => ISCContext.Serializer.SerializeArray( (int?[])o );
					Serializations[typeof( long?[] )] = o => ISCContext.Serializer.SerializeArray( (long?[])o );
					Serializations[typeof( float?[] )] = o => ISCContext.Serializer.SerializeArray( (float?[])o );
					Serializations[typeof( double?[] )] = o => ISCContext.Serializer.SerializeArray( (double?[])o );
					Serializations[typeof( char?[] )] = o => ISCContext.Serializer.SerializeArray( (char?[])o );
					Serializations[typeof( DateTime?[] )] = o => ISCContext.Serializer.SerializeArray( (DateTime?[])o );
					#endregion

					Deserializations = new Dictionary<Type, Deserializer>();

					#region SINGLE VALUE
					// The explicit object cast makes the boxed return type visible. The remaining
					// entries get the same conversion implicitly from the Deserializer delegate.
					Deserializations[typeof( byte )] = ( byte[] stream, ref int index ) => (object)ISCContext.Serializer.DeserializeByte( stream, ref index );
					Deserializations[typeof( bool )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeBoolean( stream, ref index );
					Deserializations[typeof( short )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeShort( stream, ref index );
					Deserializations[typeof( int )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeInt( stream, ref index );
					Deserializations[typeof( long )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeLong( stream, ref index );
					Deserializations[typeof( float )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeFloat( stream, ref index );
					Deserializations[typeof( double )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeDouble( stream, ref index );
					Deserializations[typeof( char )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeChar( stream, ref index );
					Deserializations[typeof( DateTime )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeDatetime( stream, ref index );
					Deserializations[typeof( string )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeString( stream, ref index );
					// Reverses the Type entry in Serializations: it reads a short and maps it
					// back, so code 9 yields typeof(string). An unknown code throws ISCException
					// from ShortToType.
					Deserializations[typeof( Type )] = ( byte[] stream, ref int index ) => ShortToType( ISCContext.Serializer.DeserializeShort( stream, ref index ) );
					// The generic argument is the underlying value type, and the result is that
					// type wrapped as nullable.
					Deserializations[typeof( byte? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<byte>( stream, ref index );
					Deserializations[typeof( bool? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<bool>( stream, ref index );
					Deserializations[typeof( short? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<short>( stream, ref index );
					Deserializations[typeof( int? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<int>( stream, ref index );
					Deserializations[typeof( long? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<long>( stream, ref index );
					Deserializations[typeof( float? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<float>( stream, ref index );
					Deserializations[typeof( double? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<double>( stream, ref index );
					Deserializations[typeof( char? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<char>( stream, ref index );
					Deserializations[typeof( DateTime? )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeNullable<DateTime>( stream, ref index );
					#endregion

					#region ARRAY
					// The second argument is a value of the element type, so the compiler infers
					// the generic parameter of DeserializeArray from it. Here (byte)0 selects byte
					// rather than int.
					Deserializations[typeof( byte[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (byte)0, ref index );
					Deserializations[typeof( bool[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, false, ref index );
					Deserializations[typeof( short[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (short)0, ref index );
					// A plain 0 literal is an int, so it needs no cast to select int.
					Deserializations[typeof( int[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, 0, ref index );
					Deserializations[typeof( long[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (long)0, ref index );
					Deserializations[typeof( float[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (float)0, ref index );
					Deserializations[typeof( double[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (double)0, ref index );
					Deserializations[typeof( char[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, (char)0, ref index );
					Deserializations[typeof( DateTime[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( DateTime ), ref index );
					// A bare null carries no type, so string is given explicitly as the generic
					// argument instead of being inferred.
					Deserializations[typeof( string[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray<string>( stream, null, ref index );
					// default(byte?) is typed as byte?, which selects the nullable element type
					// even though the value is null.
					Deserializations[typeof( byte?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( byte? ), ref index );
					Deserializations[typeof( bool?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( bool? ), ref index );
					Deserializations[typeof( short?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( short? ), ref index );
					Deserializations[typeof( int?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( int? ), ref index );
					Deserializations[typeof( long?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( long? ), ref index );
					Deserializations[typeof( float?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( float? ), ref index );
					Deserializations[typeof( double?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( double? ), ref index );
					Deserializations[typeof( char?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( char? ), ref index );
					Deserializations[typeof( DateTime?[] )] = ( byte[] stream, ref int index ) => ISCContext.Serializer.DeserializeArray( stream, default( DateTime? ), ref index );
					#endregion

					// Sizes only has entries for types whose encoding length does not depend on
					// the value.
					Sizes = new Dictionary<Type, int>();

					#region SINGLE VALUE
					Sizes[typeof( byte )] = 1;
					Sizes[typeof( bool )] = 1;
					Sizes[typeof( short )] = 2;
					Sizes[typeof( int )] = 4;
					Sizes[typeof( long )] = 8;
					Sizes[typeof( float )] = 4;
					Sizes[typeof( double )] = 8;
					Sizes[typeof( char )] = 2;
					Sizes[typeof( DateTime )] = 8;
					// Each nullable entry is one byte more than its underlying type. For example,
					// int? is 4 + 1 = 5 and DateTime? is 8 + 1 = 9.
					Sizes[typeof( byte? )] = 2;
					Sizes[typeof( bool? )] = 2;
					Sizes[typeof( short? )] = 3;
					Sizes[typeof( int? )] = 5;
					Sizes[typeof( long? )] = 9;
					Sizes[typeof( float? )] = 5;
					Sizes[typeof( double? )] = 9;
					Sizes[typeof( char? )] = 3;
					Sizes[typeof( DateTime? )] = 9;
					#endregion
				}
			}
		}
		#endregion

		/// <summary>
		/// Looks up the code with the dictionary indexer. An unregistered type makes the indexer
		/// throw KeyNotFoundException, which is rethrown as ISCException carrying the type's full
		/// name.
		/// </summary>
		public static short TypeToShort( Type t ) {
			try {
				return _types[t];
			} catch ( Exception ) {
				throw new ISCException( "Unhandled type {0}", t.FullName );
			}
		}

		/// <summary>
		/// Searches the code table linearly for the entry whose value equals t. With codes 0 to 9
		/// registered, a value of 9 returns typeof(string), while 10 makes First throw
		/// InvalidOperationException, which is turned into ISCException.
		/// </summary>
		public static Type ShortToType( short t ) {
			try {
				var kvp = _types.First( s => s.Value == t );
				return kvp.Key;
			} catch ( Exception ) {
				throw new ISCException( "Unhandled type mapped to {0}", t );
			}
		}
	}
}
