// Stands in for the Xceed Extended WPF Toolkit's DateTimePicker (not served by the NuGet registry): a text box
// holding a date and time, shown and read in the custom format when Format is Custom, else in the full date and
// time pattern of the current culture.
using System;
using System.Globalization;

namespace Xceed.Wpf.Toolkit
{
    public enum DateTimeFormat
    {
        FullDateTime,
        Custom
    }

    public class DateTimePicker : UpDownBase<DateTime?>
    {
        public DateTimeFormat Format { get; set; }
        public string FormatString { get; set; }

        private string Pattern => Format == DateTimeFormat.Custom ? FormatString : "F";

        protected override string ConvertValueToText()
        {
            return Value.HasValue ? Value.Value.ToString(Pattern, CultureInfo.CurrentCulture) : string.Empty;
        }

        protected override DateTime? ConvertTextToValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            return DateTime.ParseExact(text.Trim(), Pattern, CultureInfo.CurrentCulture);
        }
    }
}
