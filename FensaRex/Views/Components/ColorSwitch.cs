/*
 * A Switch with three extra bindable colours, for the on track, the off track and the thumb, each
 * defaulting to Color.Default. The class only stores and exposes these colours and draws nothing
 * itself.
 */
using Xamarin.Forms;

namespace FensaRex.Views.Components
{
    /// <summary>
    /// A switch whose track and thumb colours are set by the page.
    /// </summary>
    public class ColorSwitch : Switch
    {
        /// <summary>
        /// Color.Default keeps the platform's own colour until a page or binding sets another.
        /// </summary>
        public static readonly BindableProperty SwitchOnColorProperty =
            BindableProperty.Create(nameof(SwitchOnColor), typeof(Color), typeof(ColorSwitch), Color.Default);

        public static readonly BindableProperty SwitchOffColorProperty =
            BindableProperty.Create(nameof(SwitchOffColor), typeof(Color), typeof(ColorSwitch), Color.Default);

        public static readonly BindableProperty SwitchThumbColorProperty =
            BindableProperty.Create(nameof(SwitchThumbColor), typeof(Color), typeof(ColorSwitch), Color.Default);

        /// <summary>
        /// Each property reads and writes its BindableProperty, so XAML, styles and bindings all
        /// see the same value.
        /// </summary>
        public Color SwitchOnColor
        {
            get { return (Color)GetValue(SwitchOnColorProperty); }
            set { SetValue(SwitchOnColorProperty, value); }
        }

        public Color SwitchOffColor
        {
            get { return (Color)GetValue(SwitchOffColorProperty); }
            set { SetValue(SwitchOffColorProperty, value); }
        }

        public Color SwitchThumbColor
        {
            get { return (Color)GetValue(SwitchThumbColorProperty); }
            set { SetValue(SwitchThumbColorProperty, value); }
        }
    }
}
