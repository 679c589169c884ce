/*
 * Helpers for reading XElement attributes as strings or as converted values. The Try methods
 * report a null element, empty name, missing attribute or failed conversion through their bool
 * result, the OrDefault methods wrap them to return a fallback instead, and the plain Read methods
 * access the attribute directly.
 */
using System;
using System.Xml.Linq;

namespace Lanrilin.Magma.Playout.Core.Extensions
{
    static class XmlExtensions
    {
        #region TryRead methods

        public static bool TryReadAttribute(this XElement element, string name, out string value)
        {
            // value is set before the first return, so a false result always comes with null.
            value = null;

            if (element == null || string.IsNullOrEmpty(name))
                return false;

            var attr = element.Attribute(name);
            if (attr == null)
                return false;

            value = attr.Value;
            return true;
        }

        #endregion TryRead methods

        #region strongly typed read methods

        public static string ReadAttribute(this XElement element, string name)
        {
            // Requires the attribute to exist: a missing one makes Attribute return null and the
            // Value access throw.
            return element.Attribute(name).Value;
        }

        public static string ReadAttributeOrDefault(this XElement element, string name, string defaultValue = null)
        {
            if (element == null || string.IsNullOrEmpty(name))
                return defaultValue;

            if (!element.TryReadAttribute(name, out string result))
                return defaultValue;
            
            return result;
        }

        public static T ReadAttribute<T>(this XElement element, string name)
        {
            // Convert.ChangeType uses the current culture, so reading "1.5" as double depends on
            // the decimal separator.
            return (T)Convert.ChangeType(element.Attribute(name).Value, typeof(T));
        }

        public static bool TryReadAttribute<T>(this XElement element, string name, out T value)
        {
            value = default(T);

            if (element == null || string.IsNullOrEmpty(name))
                return false;

            var attr = element.Attribute(name);
            if (attr == null)
                return false;

            try
            {
                // Format and cast errors, such as "abc" read as int, become a false result with
                // default(T).
                value = (T)Convert.ChangeType(attr.Value, typeof(T));
            }
            catch (Exception)
            {
                 value  = default(T);
                 return false;
            }

            return true;
        }

        public static T ReadAttributeOrDefault<T>(this XElement element, string name, T defaultValue = default)
        {
            if (element == null || string.IsNullOrEmpty(name))
                return defaultValue;

            // An attribute that exists but fails to convert also gives defaultValue.
            if (!element.TryReadAttribute(name, out T result))
                return defaultValue;

            return result;
        }

        #endregion strongly typed read methods
    }
}
