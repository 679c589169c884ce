/*
 * Binding converter that passes values through unchanged toward the view. On the way back it turns
 * a GraphicGroup into its Name and returns Binding.DoNothing for anything else, leaving the source
 * unchanged.
 */
using System;
using Lanrilin.Magma.Playout.Core;
using System.Windows.Data;
using System.Globalization;
namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    public class ExpandableGroupNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {            
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var group = value as GraphicGroup;
            if (group != null)
                return group.Name;
            return Binding.DoNothing;      
        }
    }
}
