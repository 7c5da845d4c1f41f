/*
 * Opens help as a modal page but refuses while the activity stop clock runs. Temporary users get
 * the timesheet help page, and all other users get the general help page.
 */
using FensaRex.Helpers;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class HelpCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            if (App.IsActivityTimeStopClockRunning)
            {
                await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                return;
            }
            if (!CommonHelper.UserDetails.IsTempUser)
            {
                Application.Current.MainPage.Navigation.PushModalAsync(new HelpPage());
            }
            else
            {
                Application.Current.MainPage.Navigation.PushModalAsync(new TimeSheet_HelpPage());
            }
        }
    }
}
