using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// A picker with a hint shown while nothing is selected; CanUpdateFontSize lets the platform
    /// scale its text.
    /// </summary>
    public class CustomPicker : Picker
    {
        public static readonly BindableProperty HintProperty =
            BindableProperty.Create(nameof(Hint), typeof(string), typeof(CustomPicker), string.Empty);

        public static readonly BindableProperty CanUpdateFontSizeProperty =
            BindableProperty.Create(nameof(CanUpdateFontSize), typeof(bool), typeof(CustomPicker), false);

        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        public bool CanUpdateFontSize
        {
            get { return (bool)GetValue(CanUpdateFontSizeProperty); }
            set { SetValue(CanUpdateFontSizeProperty, value); }
        }
    }
}
