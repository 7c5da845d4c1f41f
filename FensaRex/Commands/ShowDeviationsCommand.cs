using System.Threading.Tasks;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    /// <summary>
    /// Trail page navigation command for deviations
    /// </summary>
    public class ShowDeviationsCommand : TrialPageNavigationCommand
    {
        /// <summary>
        /// Navigate to the trail activity deviations page
        /// </summary>
        /// <param name="parameter">Parameter - View model</param>
        public override async void Navigate(object parameter)
        {
            // Any parameter that is not a TrialViewModel is ignored.
            if (parameter is TrialViewModel trialViewModel)
            {
                // The view model is built off the UI thread because its constructor may do
                // database work, then the page is pushed back on the calling context.
                var deviationsViewModel =
                    await Task.Run(() => new DeviationsViewModel(trialViewModel.TrialActivity));
                var deviationsPage = new DeviationsPage() { BindingContext = deviationsViewModel };
                await Application.Current.MainPage.Navigation.PushAsync(deviationsPage);
            }
        }
    }
}
