using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// A deviation with a server number is synced; one without is pending.
    /// </summary>
    public class DeviationSyncStatusImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? "bluesyncicon.png" : "ok.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
