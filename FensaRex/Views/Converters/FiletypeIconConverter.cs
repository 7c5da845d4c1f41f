/*
 * Chooses an icon image name for a file name or path from its extension: pdf, Word, Excel (csv
 * included) or image icons, otherwise the generic file.png.
 */
using System;
using System.Globalization;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// The icon of a file, from the extension of its name.
    /// </summary>
    public class FiletypeIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A case matches only when GetExtensionFromPath returns exactly that text, lowercase
            // and without a dot; any other result falls to file.png.
            switch (CommonHelper.GetExtensionFromPath(value as string))
            {
                case "pdf":
                    return "pdf.png";
                case "doc":
                case "docx":
                    return "word.png";
                case "xls":
                case "xlsx":
                case "csv":
                    return "excel.png";
                case "jpg":
                case "jpeg":
                case "png":
                    return "image.png";
                default:
                    return "file.png";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
