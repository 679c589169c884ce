/*
 * Typed reads from a GenericConfiguration: the string value at a path is converted to T through
 * the TypeDescriptor converter for T, and a fallback is used when the value is absent or cannot be
 * converted.
 */
using Lanrilin.Framework.Configuration;
using System.ComponentModel;

namespace Lanrilin.Magma.Playout.Core.Extensions
{
    public static class GenericConfigurationExtensions
    {
        /// <summary>
        /// Every failure path ends with defaultValue, even the exception path where TryGetValue
        /// itself produced default(T).
        /// </summary>
        public static T GetValue<T>(this GenericConfiguration config, string path, T defaultValue = default(T))
        {
            T toReturn;
            if(TryGetValue(config, path, defaultValue, out toReturn) == false)
                return defaultValue;

            return toReturn;
        }

        public static bool TryGetValue<T>(this GenericConfiguration config, string path, out T result)
        {
            // Failures report default(T) as the result.
            return TryGetValue(config, path, default(T), out result);
        }

        public static bool TryGetValue<T>(this GenericConfiguration config, string path, T defaultValue, out T result)
        {
            try
            {
                // Exceptions from Get or from conversion, such as "abc" for an int, fall into the
                // catch below.
                var value = config.Get(path).Value;
                if (value is null)
                {
                    result = defaultValue;
                    return false;
                }

                var converter = TypeDescriptor.GetConverter(typeof(T));
                if (converter.CanConvertFrom(typeof(string)) == false)
                {
                    result = defaultValue;
                    return false;
                }

                result = (T)converter.ConvertFromString(value);
                return true;
            }
            catch
            {
                // Unlike the other failure paths, the catch gives default(T), not defaultValue.
                result = default(T);
                return false;
            }
        }
    }
}
