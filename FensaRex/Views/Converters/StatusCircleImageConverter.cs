using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// The status circle image of an activity status: one image per two-letter code.
    /// </summary>
    public class StatusCircleImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var code = StatusColorConverter.StatusCode(value);
            return string.IsNullOrEmpty(code) ? null : $"status_{code.ToLowerInvariant()}.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
