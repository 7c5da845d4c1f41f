/*
 * Logs the user out: it clears the stop clock flag, writes the last sync time back to app
 * properties, makes LoginPage the only page and saves properties. It also clears
 * LastLoggedInDbName, so OfflineLogin has no database to reopen.
 */
using Xamarin.Forms;
using System;

namespace FensaRex.Commands
{
    public class LogoutCommand : CommandBase
    {
        public override void Execute(object parameter)
        {
            App.IsActivityTimeStopClockRunning = false;
            // isExecuting stays true only while this synchronous body runs.
            isExecuting = true;
            var lastSyncTime = FensaRex.Helpers.CommonHelper.GetDateTimeValueFromAppProperties(FensaRex.Helpers.Constants.LastSyncronizedTime);
            if (lastSyncTime != null)
            {
                FensaRex.Helpers.CommonHelper.PutDateTimeValueToAppProperties(FensaRex.Helpers.Constants.LastSyncronizedTime,  (DateTime)lastSyncTime);
            }
            Application.Current.MainPage.Navigation.InsertPageBefore(new Views.LoginPage(), Application.Current.MainPage.Navigation.NavigationStack[0]);
            Application.Current.MainPage.Navigation.PopToRootAsync();
            Application.Current.SavePropertiesAsync();

            FensaRex.Helpers.CommonHelper.PutStringToAppProperties("LastLoggedInDbName", string.Empty);

            isExecuting = false;
        }
    }
}
