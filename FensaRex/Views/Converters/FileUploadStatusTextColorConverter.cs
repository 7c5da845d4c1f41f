/*
 * Maps an upload status string to a text colour by exact match with the Constants texts: Uploaded
 * is green, Failed red and Uploading orange. Every other string, a non-string or null gives gray,
 * Waiting included.
 */
using System;
using System.Globalization;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Views.Converters
{
    /// <summary>
    /// The colour of a file upload status text (Waiting, Uploading, Uploaded, Failed).
    /// </summary>
    public class FileUploadStatusTextColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value as string)
            {
                case Constants.FileUploadStatusText.Uploaded:
                    return Color.Green;
                case Constants.FileUploadStatusText.Failed:
                    return Color.Red;
                case Constants.FileUploadStatusText.Uploading:
                    return Color.Orange;
                default:
                    return Color.Gray;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: a binding that writes back gets NotSupportedException.
            throw new NotSupportedException();
        }
    }
}
