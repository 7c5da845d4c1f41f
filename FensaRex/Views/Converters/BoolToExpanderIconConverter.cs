using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// An expanded row shows the collapse arrow, a collapsed one the expand arrow.
    /// </summary>
    public class BoolToExpanderIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool isExpanded && isExpanded ? "collapse.png" : "expand.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
