using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// A succeeded sync log shows green, a failed one red.
    /// </summary>
    public class UploadStatusTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isSuccess && isSuccess ? Color.Green : Color.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
