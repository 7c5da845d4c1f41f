using System;
using Xamarin.Forms;
namespace FensaRex.Helpers
{
    public class BooleanInversionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a non-null bool. A null throws NullReferenceException and any
            // other type throws InvalidCastException.
            return !(bool)value; // cast value to bool and return opposite
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value; // the source gets the opposite of the view's value, as in Convert
        }
    }
}
