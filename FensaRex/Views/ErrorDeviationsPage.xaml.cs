/*
 * Code-behind for a compiled XAML page that builds its layout and hides the navigation back
 * button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ErrorDeviationsPage : CommonToolBarPage
    {
        public ErrorDeviationsPage()
        {
            InitializeComponent();
            // Hides the navigation bar's back arrow when this page is shown inside a
            // NavigationPage.
            NavigationPage.SetHasBackButton(this, false);
        }
    }
}
