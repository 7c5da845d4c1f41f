using Rg.Plugins.Popup.Services;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Platforms.Android;
using FensaRex.Views.Converters;
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : CommonToolBarPage
    {
        public HomePage()
        {
            // InitializeComponent must run before BindingContext is set so the XAML elements exist
            // to receive bindings.
            InitializeComponent();
            // The XAML bindings resolve against the shared Home view model from AppShell.Locator,
            // so every HomePage instance shares one view model.
            BindingContext = AppShell.Locator.Home;
        }
    }
}
