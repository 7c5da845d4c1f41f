using System.Threading.Tasks;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    /// <summary>
    /// Trail page navigation command for Files
    /// </summary>
    public class ShowFilesCommand : TrialPageNavigationCommand
    {
        /// <summary>
        /// Navigate to the trail activity file page
        /// </summary>
        /// <param name="parameter">Parameter - View model</param>
        public override async void Navigate(object parameter)
        {
            // A parameter that is not a TrialViewModel makes this cast throw; only null is
            // skipped.
            var trialViewModel = (TrialViewModel)parameter;
            if (trialViewModel != null)
            {
                // The constructor runs on a worker thread so the UI does not stall while the files
                // are gathered.
                var filesViewModel = await Task.Run(() => new FilesViewModel(trialViewModel.TrialActivity));
                var filesPage = new FilesPage() { BindingContext = filesViewModel };
                await Application.Current.MainPage.Navigation.PushAsync(filesPage);
            }
        }
    }
}
