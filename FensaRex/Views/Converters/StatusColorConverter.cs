/*
 * Colours an activity status by its first two characters, so a full status text and its bare code
 * get the same colour. In progress is orange, done green, on hold gray, abandoned or cancelled
 * red, and anything else light blue.
 */
using System;
using System.Globalization;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// The colour of an activity status, from its two-letter code (e.g. IP, DO).
    /// </summary>
    public class StatusColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (StatusCode(value))
            {
                case Constants.ActivitiesStatuses.InProgress:
                    return Color.Orange;
                case Constants.ActivitiesStatuses.Done:
                    return Color.Green;
                case Constants.ActivitiesStatuses.OnHold:
                    return Color.Gray;
                case Constants.ActivitiesStatuses.Abandoned:
                case Constants.ActivitiesStatuses.Cancelled:
                    return Color.Red;
                default:
                    return Color.LightBlue;
            }
        }

        internal static string StatusCode(object value)
        {
            // Null becomes an empty string, which matches no case and gives light blue.
            var status = System.Convert.ToString(value) ?? string.Empty;
            // Example: "DO Done" becomes "DO"; a value of two characters or fewer is used whole.
            return status.Length > 2 ? status.Substring(0, 2) : status;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
