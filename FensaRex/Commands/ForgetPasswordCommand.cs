/*
 * Opens the forgot-password address in the browser only once a zone has been stored; without one
 * it alerts and stops.
 */
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class ForgetPasswordCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            // A missing or whitespace-only zone counts as not selected.
            if (string.IsNullOrWhiteSpace(CommonHelper.GetStringValueFromAppProperties(Constants.LastSelectedZone)))
            {
                await App.ShowAlert("Please select a zone.");
                return;
            }           
            Device.OpenUri(new System.Uri(App.ForgotPasswordUrl));
        }
    }
}
