/*
 * Shows a double of hours as time text through TimesheetDateHelper and parses typed text back to a
 * number.
 */
using System;
using System.Globalization;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// Timesheet hours as HH:MM text: 1.75 shows as 01:45, and 01:45 or 1.75 typed back gives 1.75.
    /// </summary>
    public class TimesheetHoursToDoubleValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything but a double, null included, shows as an empty entry.
            return value is double hours ? TimesheetDateHelper.GetTimeStringFromDecimal(hours) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            // Blank or whitespace text writes null back rather than a number.
            return string.IsNullOrWhiteSpace(text) ? null : TimesheetDateHelper.GetDecimalFromTimeString(text);
        }
    }
}
