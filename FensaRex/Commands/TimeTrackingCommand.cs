/*
 * Opens the time tracking calendar page with a fresh view model as its binding context, pushing it
 * on the main page's navigation stack. The parameter is ignored.
 */
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class TimeTrackingCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            var model = new TimeTrackingViewModel();
            FensaRex.Views.TimeTracking.TimeTrackingCalenderViewAndroidPage timeTrackingPage = new FensaRex.Views.TimeTracking.TimeTrackingCalenderViewAndroidPage();
            timeTrackingPage.BindingContext = model;

            await Application.Current.MainPage.Navigation.PushAsync(timeTrackingPage);
        }
    }
}
