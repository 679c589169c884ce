/*
 * Reports whether two bound values are the same object, for a multi-binding. It returns the string
 * "true" or "false", and it returns neither of these when the array is null or either of the first
 * two entries is null or unset. It converts one way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanrilin.Magma.Playout.Controls.Player
{
	public class ChannelSelectedValueConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			var valueToCheckFor = "";

			if (values != null && values != DependencyProperty.UnsetValue && values[0] != null && values[0] != DependencyProperty.UnsetValue && values[1] != null && values[1] != DependencyProperty.UnsetValue)
			{
				// The two entries are typed object here, so == compares references and does not
				// call any Equals override.
				if (values[0] == values[1])
				{
					valueToCheckFor = "true";
				}
				else 
				{
					valueToCheckFor = "false";
				}
			}
			return valueToCheckFor;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
