using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        public LoginPage()
        {
            InitializeComponent();
            // The Android head exports the effect that shows and hides the password.
            passwordEntry.Effects.Add(Effect.Resolve("FensaRex.ShowHidePassEffect"));
        }
    }
}
