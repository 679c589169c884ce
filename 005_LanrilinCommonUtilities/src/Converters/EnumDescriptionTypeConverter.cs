/*
 * Type converter for enums that turns a value into the text of its Description attribute when the
 * target is string, falling back to the member name. Other target types go to the standard enum
 * conversion.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Lanrilin.Common.Utilities.Converters
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type) : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // The field is looked up by the ToString name. A combined flags value such as
                    // "A, B" or an undefined number such as "5" has no such field, so the result
                    // is an empty string.
                    var fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

                        if (attributes.Length > 0 && !string.IsNullOrEmpty(attributes[0].Description))
                            return attributes[0].Description;
                        else
                            return value.ToString();
                    }
                }

                return string.Empty;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
