/*
 * Reads a value through a dotted property path by reflection, such as "Address.City", and returns
 * null or default when any step is missing or null.
 */
using System;
using System.Reflection;

namespace Lanrilin.Common.Utilities.Extensions
{
    public static class PropertyExtension
    {
        public static object GetPropValue(this object obj, string name)
        {
            foreach (var part in name.Split('.'))
            {
                if (obj == null) return null;

                var prop = obj.GetType().GetProperty(part);
                if (prop == null) return null;

                obj = prop.GetValue(obj, null);
            }

            return obj;
        }
        public static T GetPropValue<T>(this object obj, string name)
        {
            var val = GetPropValue(obj, name);
            if (val == null)
            {
                return default(T);
            }
            // A non-null value of another type makes this cast throw an InvalidCastException.
            return (T)val;
        }
    }
}
