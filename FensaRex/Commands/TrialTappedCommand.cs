/*
 * Opens the detail page for a tapped Trial, but only when App.RenewSessionOnExpired returns false.
 * The view model is built on the thread pool. Today's stopwatch time is recalculated after binding
 * and before the page is pushed.
 */
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{

    public class TrialTappedCommand
     : CommandBase
    {
        public override async void Execute(object parameter)
        {
            isExecuting = true;
            var trial = (Trial)parameter;
            var result = await App.RenewSessionOnExpired();
            if (!result)
            {
                // Task.Run moves TrialViewModel construction off the calling thread, and the await
                // resumes here afterwards.
                var trialViewModel = await Task.Run(() => { return new TrialViewModel(trial); });
                var cropTrialDetailPage = new TrialDetailPage();
                cropTrialDetailPage.BindingContext = trialViewModel;
                trialViewModel.ReCalculateStopWatchTimeForToday();
                await Application.Current.MainPage.Navigation.PushAsync(cropTrialDetailPage);
            }
            isExecuting = false;
        }
    }
}
