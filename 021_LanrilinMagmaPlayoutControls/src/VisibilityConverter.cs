/*
 * Converts between bound values and WPF Visibility, or from Visibility to bool, with the rule
 * chosen per binding by the converter parameter. GetMode turns the parameter into a
 * VisibilityConverterMode and defaults to VisibleIfTrue when no parameter is given; Convert and
 * ConvertBack then switch on that mode. Every hiding result is Collapsed, never Hidden, so a
 * hidden element takes no layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanrilin.Magma.Playout.Controls {
    public class VisibilityConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            VisibilityConverterMode mode = GetMode(parameter);

            switch (mode) {
                case VisibilityConverterMode.VisibleIfTrue:
                    // The value is unboxed as bool, so a null or non-bool source throws instead of
                    // collapsing the element. Use VisibleIfNotNull for sources that may be null.
                    return (((bool)value)) ? Visibility.Visible : Visibility.Collapsed;

                case VisibilityConverterMode.VisibleIfNotTrue:
                    return (!((bool)value)) ? Visibility.Visible : Visibility.Collapsed;

                // These two modes run the other way, from Visibility to bool, for sources that are
                // themselves a Visibility.
                case VisibilityConverterMode.TrueIfVisible:
                    return ((Visibility)value) == Visibility.Visible;

                case VisibilityConverterMode.TrueIfNotVisible:
                    return ((Visibility)value) != Visibility.Visible;

                case VisibilityConverterMode.VisibleIfNull:
                    return (value == null) ? Visibility.Visible : Visibility.Collapsed;

                case VisibilityConverterMode.VisibleIfNotNull:
                    return (value != null) ? Visibility.Visible : Visibility.Collapsed;

                // Null is turned into an empty string first, so null and "" both count as empty.
                // Any other object is tested through its ToString result, so an object whose
                // ToString is empty also shows the element.
                case VisibilityConverterMode.VisibleIfEmptyString: {
                        var str = value?.ToString() ?? "";
                        return string.IsNullOrEmpty(str) ? Visibility.Visible : Visibility.Collapsed;
                    }

                case VisibilityConverterMode.VisibleIfNotEmptyString: {
                        var str = value?.ToString() ?? "";
                        return !string.IsNullOrEmpty(str) ? Visibility.Visible : Visibility.Collapsed;
                    }

                // Only Collapsed maps to Visible; Hidden and Visible both map to Collapsed. For
                // example, a source at Hidden makes this target Collapsed as well.
                case VisibilityConverterMode.VisibleIfNotVisible:
                    return ((Visibility)value) == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;

                default:
                    throw new Exception(string.Format("Invalid mode: {0}", mode));
            }

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            VisibilityConverterMode mode = GetMode(parameter);

            // ConvertBack reverses the bool and Visibility modes. The null modes and
            // VisibleIfNotVisible have no case here, so a two-way binding that uses them throws
            // from the default branch when it writes back.
            switch (mode) {
                case VisibilityConverterMode.VisibleIfTrue:
                    return ((Visibility)value) == Visibility.Visible;

                case VisibilityConverterMode.VisibleIfNotTrue:
                    return ((Visibility)value) != Visibility.Visible;

                case VisibilityConverterMode.TrueIfVisible:
                    return (((bool)value)) ? Visibility.Visible : Visibility.Collapsed;

                case VisibilityConverterMode.TrueIfNotVisible:
                    return (!((bool)value)) ? Visibility.Visible : Visibility.Collapsed;

                case VisibilityConverterMode.VisibleIfEmptyString: {
                    var str = value?.ToString() ?? "";
                    return string.IsNullOrEmpty(str) ? Visibility.Visible : Visibility.Collapsed;
                }

                case VisibilityConverterMode.VisibleIfNotEmptyString: {
                    var str = value?.ToString() ?? "";
                    return !string.IsNullOrEmpty(str) ? Visibility.Visible : Visibility.Collapsed;
                }

                default:
                    throw new Exception(string.Format("Invalid mode: {0}", mode));
            }
        }

        /// <summary>
        /// Accepts either a VisibilityConverterMode value or its name as a string;
        /// ConverterParameter=VisibleIfNotNull in XAML arrives as a string. The parse is
        /// case-sensitive, so "visibleifnotnull" throws ArgumentException. A parameter of any other
        /// type throws InvalidCastException at the string cast.
        /// </summary>
        private static VisibilityConverterMode GetMode(object parameter) {
            if (parameter == null) {
                return VisibilityConverterMode.VisibleIfTrue;
            }

            if (parameter is VisibilityConverterMode) {
                return (VisibilityConverterMode)parameter;
            }

            return (VisibilityConverterMode)Enum.Parse(typeof(VisibilityConverterMode), (string)parameter, false);
        }
    }
}
