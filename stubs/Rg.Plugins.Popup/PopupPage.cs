// Stand-in for the Rg.Plugins.Popup package: the popup page type (a ContentPage shown over the
// app's pages; the text-screen host draws the top one of PopupNavigation.PopupStack).
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
    }
}
