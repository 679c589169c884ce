/*
 * Converts values to and from strings for a fixed set of primitive types, using the invariant
 * culture for numbers and DateTime so the text does not depend on the machine's locale.
 * ConvertToString picks a formatter from the object's exact runtime type, and ParseValue picks a
 * parser from the requested target type. IsTypeSupported lists the types ParseValue accepts.
 */
using System;
using System.Globalization;

namespace Lanrilin.Magma.Playout.Core.Helpers
{
    public static class StringConversions
    {
        /// <summary>
        /// Matches exact runtime types, so enums, bool and any other type fall through to their own
        /// ToString, and a null object returns nullvalue. Example: 1234.5 as a double gives 1234.5
        /// even where the current culture uses a comma separator.
        /// </summary>
        public static string ConvertToString(this object obj, string nullvalue)
        {
            if (obj == null)
                return nullvalue;

            var type = obj.GetType();

            if (type == typeof(ulong))
                return ((ulong)obj).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(long))
                return ((long)obj).ToString(CultureInfo.InvariantCulture);

            if (type == typeof(uint))
                return ((uint)obj).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(int))
                return ((int)obj).ToString(CultureInfo.InvariantCulture);

            if (type == typeof(ushort))
                return ((ushort)obj).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(short))
                return ((short)obj).ToString(CultureInfo.InvariantCulture);

            if (type == typeof(byte))
                return ((byte)obj).ToString(CultureInfo.InvariantCulture);

            if (type == typeof(double))
                return ((double)obj).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float))
                return ((float)obj).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(decimal))
                return ((decimal)obj).ToString(CultureInfo.InvariantCulture);

            if (type == typeof(DateTime))
                return ((DateTime)obj).ToString(CultureInfo.InvariantCulture);

            return obj.ToString();
        }

        public static object ParseValue(this string value, Type targetType)
        {
            // Enum names are matched ignoring case, and Enum.Parse also accepts numeric strings.
            if (targetType.IsEnum)
                return Enum.Parse(targetType, value, true);

            if (targetType == typeof(string))
                return value;

            // Parse failures throw: text outside the range, such as 300 for byte, raises
            // OverflowException, and malformed text raises FormatException.
            if (targetType == typeof(ulong))
                return ulong.Parse(value, CultureInfo.InvariantCulture);
            if (targetType == typeof(long))
                return long.Parse(value, CultureInfo.InvariantCulture);

            if (targetType == typeof(uint))
                return uint.Parse(value, CultureInfo.InvariantCulture);
            if (targetType == typeof(int))
                return int.Parse(value, CultureInfo.InvariantCulture);

            if (targetType == typeof(ushort))
                return ushort.Parse(value, CultureInfo.InvariantCulture);
            if (targetType == typeof(short))
                return short.Parse(value, CultureInfo.InvariantCulture);

            if (targetType == typeof(byte))
                return byte.Parse(value, CultureInfo.InvariantCulture);

            if (targetType == typeof(double))
                return double.Parse(value, CultureInfo.InvariantCulture);
            if (targetType == typeof(float))
                return float.Parse(value, CultureInfo.InvariantCulture);

            if (targetType == typeof(bool))
                return bool.Parse(value);

            if (targetType == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture);

            // TimeSpan.Parse is called without a culture, so it uses the current culture, unlike
            // the numeric branches.
            if (targetType == typeof(TimeSpan))
                return TimeSpan.Parse(value);

            // Nullable types such as int? match no branch and end here.
            throw new ArgumentException($"Unsupported type for conditional expression static value: {targetType}");
        }

        public static T ParseValue<T>(this string value)
        {
            // T is passed as the target type, so an unsupported T throws ArgumentException before
            // the cast.
            return (T)ParseValue(value, typeof(T));
        }

        public static bool IsTypeSupported<T>()
        {
            return IsTypeSupported(typeof(T));
        }

        public static bool IsTypeSupported(Type type)
        {
            // Lists exactly the types ParseValue handles, so a true result means ParseValue will
            // not raise ArgumentException for that type; format and range errors can still occur.
            return type.IsEnum ||
                   type == typeof(string) ||
                   type == typeof(ulong) ||
                   type == typeof(long) ||
                   type == typeof(uint) ||
                   type == typeof(int) ||
                   type == typeof(ushort) ||
                   type == typeof(short) ||
                   type == typeof(byte) ||
                   type == typeof(double) ||
                   type == typeof(float) ||
                   type == typeof(bool) ||
                   type == typeof(DateTime) ||
                   type == typeof(TimeSpan);
        }
    }
}
