/*
 * Builds a swipeable carousel page from compiled XAML and hides its navigation back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimeSheet_HelpPage : Xamarin.Forms.CarouselPage
    {
        public TimeSheet_HelpPage()
        {
            InitializeComponent();
            // This takes effect only when the page is shown inside a NavigationPage.
            NavigationPage.SetHasBackButton(this, false);
        }
    }
}
