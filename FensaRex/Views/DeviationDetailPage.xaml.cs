/*
 * Loads the XAML and toolbar, then awaits LoadDeviationData on the DeviationViewModel each time
 * the page appears. That view model must already be the BindingContext, and returning to the page
 * reloads the deviation.
 */
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms.Xaml;

namespace FensaRex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviationDetailPage : CommonToolBarPage
    {
        public DeviationDetailPage()
        {
            InitializeComponent();
            AddToolBar(contentGrid, false, true);
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await ((DeviationViewModel)BindingContext).LoadDeviationData();
        }
    }
}
