/*
 * Shows a deviation category code as the category name read from App.Database, falling back to the
 * code itself when the code is empty, the database is absent or no category matches; converting
 * back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// A deviation category code shown as its category name from the local lookup.
    /// </summary>
    public class DeviationCategoryCodeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var code = value as string;
            // A non-string value becomes null through the as-cast, so it is returned as null.
            if (string.IsNullOrEmpty(code) || App.Database == null)
            {
                return code;
            }
            return App.Database.GetDeviationCategory(code)?.CategoryName ?? code;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
