/*
 * Turns a BucketBoxView into a visibility for a rundown button. It reads the view model's
 * RundownButtonState, a set of key/bool pairs, and the converter parameter, a list of keys
 * separated by "|". The button counts as visible if any listed key is present with a true value.
 * That flag is then handed to a VisibilityConverter for the final value. A missing parameter, view
 * or view model gives Collapsed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace Lanrilin.Magma.Playout.Controls.BucketBox
{
    /// <summary>
    /// Class for converting visiblity of rundown buttons 
    /// </summary>
    public class RundownButtonVisibilityConverter : IValueConverter
    {

        /// <summary>
        /// Maps the combined bool result; it is always called with a null parameter, so only its
        /// own settings apply.
        /// </summary>
        VisibilityConverter converter = new VisibilityConverter();
        
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // These early exits return Collapsed directly, without going through the inner
            // converter.
            if (parameter == null || value == null) return Visibility.Collapsed;
            BucketBoxView bucketBox = (value) as BucketBoxView;
            if (bucketBox == null) return Visibility.Collapsed;

            BucketBoxViewModel bucketBoxModel = bucketBox.DataContext as BucketBoxViewModel;
            if (bucketBoxModel == null) return Visibility.Collapsed;

            // Stays false when RundownButtonState is null or no listed key matches, and that false
            // still goes through the inner converter.
            bool visible = false;
            // Rundown button state may not be there
            if (bucketBoxModel.RundownButtonState != null)
            {
                // parameter may contain a range of allowed states. Syntax: "key1 | key2 | key3"
                var sParams = ((String)parameter).Split('|');

                // The flags are ORed together. Example: "Play | Stop" with Play=false and
                // Stop=true gives true. Keys that are not present are skipped.
                foreach (string sParameter in sParams)
                {
                    // get rid of eventual spaces
                    string sTrimmedParameter = sParameter.Trim();

                    // if key exists
                    if (bucketBoxModel.RundownButtonState.Count(x => (x.Key == sTrimmedParameter)) > 0)
                        visible |= (bucketBoxModel.RundownButtonState.FirstOrDefault(x => (x.Key == sTrimmedParameter)).Value);

                }
            }

            return converter.Convert(visible, targetType, null, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Delegates to the inner converter and ignores this converter's parameter.
            return converter.ConvertBack(value, targetType, null, culture);
        }
    }
}
