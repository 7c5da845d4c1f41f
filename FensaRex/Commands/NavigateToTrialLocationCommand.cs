/*
 * Opens a trial's three-word location in an installed app or in a browser after checking its
 * format. On Android the mobile app URL is tried first, with the web URL as the fallback.
 */
using FensaRex.DataContext.ViewModels;
using System.Text.RegularExpressions;
using Xamarin.Forms;
namespace FensaRex.Commands
{
    public class NavigateToTrialLocationCommand : CommandBase
    {
        private TrialViewModel trialViewModel;
        public NavigateToTrialLocationCommand(TrialViewModel trialViewModel)
        {
            this.trialViewModel = trialViewModel;
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public async override void Execute(object parameter)
        {
            var result = false;
            // The pattern is three runs of letters, each letter allowing combining marks, joined
            // by one of several dot characters and optionally preceded by slashes. For example,
            // "apple.table.lamp" matches and "apple.table" does not.
            var locationPattern = new Regex(@"^/*(?:\p{L}\p{M}*){1,}[.｡。･・︒។։။۔።।](?:\p{L}\p{M}*){1,}[.｡。･・︒។։။۔።।](?:\p{L}\p{M}*){1,}$");
            if (string.IsNullOrWhiteSpace(trialViewModel.ThreeWordsLocation) || !locationPattern.IsMatch(trialViewModel.ThreeWordsLocation))
            {
                await App.ShowAlert("Cannot navigate as 3Words location is invalid.");
                return;
            }
            if (Device.RuntimePlatform == Device.Android)
            {
                result = await FensaRex.Helpers.DataProvider.TryOpenUrlWithInstalledApp(App.What3WordsMobileAppBaseUrl + trialViewModel.ThreeWordsLocation);
            }

            // Every other platform also reaches this line, since result stays false there.
            if (!result)
            {
                await FensaRex.Helpers.DataProvider.TryOpenUrlWithInstalledApp(App.What3WordsWebBaseUrl + trialViewModel.ThreeWordsLocation);
            }
        }
    }
}
