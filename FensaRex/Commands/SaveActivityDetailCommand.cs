/*
 * Saves the end date and status edited on an activity view model into the activity's additional
 * fields and its record, behind the busy indicator, and can close the page afterwards. Only fields
 * whose value changed are written. A successful save sends ActivitySaved with the activity through
 * MessagingCenter.
 */
using System;
using System.Threading.Tasks;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using Xamarin.Forms;
using System.Linq;
using FensaRex.Helpers;

namespace FensaRex.Commands
{
    public class SaveActivityDetailCommand : CommandBase
    {
        private ActivityViewModel activityViewModel;
        /// <summary>
        /// This constructor leaves the view model unset. Execute always uses the field, never its
        /// parameter, for the data.
        /// </summary>
        public SaveActivityDetailCommand() : base()
        {

        }

        public SaveActivityDetailCommand(ActivityViewModel activityViewModel)
        {
            this.activityViewModel = activityViewModel;
        }

        public async override void Execute(object parameter)
        {
            // When the session renewal check returns true, nothing is saved.
            if (await App.RenewSessionOnExpired())
            {
                return;
            }

            await App.ShowBusyIndicator();
            // The busy indicator is hidden in the continuation, which runs even if the save
            // faulted; a fault is logged and shown as a failed save and keeps the page, otherwise
            // a true parameter also pops the page afterwards.
            await SaveActivityTask(this.activityViewModel).ContinueWith(task =>
            {
                App.HideBusyIndicator();
                if (task.IsFaulted)
                {
                    Logger.AddRecordToLog("Error occurred while saving activity details. Error: " + task.Exception);
                    App.ShowAlert(Messages.SavedFailed);
                }
                else if (parameter is bool && (bool)parameter)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.Navigation.PopAsync();
                    });
                }
            });
        }

        Task SaveActivityTask(ActivityViewModel activityViewModel)
        {
            return Task.Run(async () =>
            {
                ActivityModel activity = activityViewModel.Activity;
                // An unchanged view model leaves the task with nothing to do, but the continuation
                // still runs and may pop the page.
                if (activityViewModel.HasUnsavedChanges())
                {
                    // The additional fields are updated before UpdateViewStatus runs and before
                    // the activity record is written.
                    UpdateActivityData(activityViewModel.ActivityEndDate, activityViewModel.ActivityStatus, activity);
                    activityViewModel.UpdateViewStatus();

                    var result = App.Database.UpdateActivityModel(activity);

                    if (result)
                    {
                        await App.ShowAlert(Messages.SavedSuccessfully);
                        // The alert is awaited before the ActivitySaved message is sent.
                        MessagingCenter.Send(this, Constants.ActivitySaved, activity);

                    }
                    else
                    {
                        await App.ShowAlert(Messages.SavedFailed);
                    }
                }
            });
        }

        /// <summary>
        /// The end date is stored as day-month-year text, so day 5 of month 3 becomes "05-03-"
        /// followed by the four-digit year. A missing date passes null, which replaces a stored
        /// date.
        /// </summary>
        private static void UpdateActivityData(DateTime? activityEndDate, string activityStatus, ActivityModel activity)
        {
            if (activityEndDate.HasValue)
            {
                var formattedDate = activityEndDate.Value.ToString("dd-MM-yyyy");
                SaveAdditionalField(activity, formattedDate, "activityenddate");
            }
            else
            {
                SaveAdditionalField(activity, null, "activityenddate");
            }
            SaveAdditionalField(activity, activityStatus, "activitystatusname");
        }

        private static void SaveAdditionalField(ActivityModel activity, object newValue, string fieldCode)
        {
            // Field codes match without regard to case. SingleOrDefault throws if two fields share
            // the code, and no match means nothing is written.
            var originalField = activity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase(fieldCode));
            // Values are compared as strings, so a new value whose string form equals the stored
            // one, such as the same date text, writes nothing.
            if (originalField != null && Convert.ToString(originalField.Value) != Convert.ToString(newValue))
            {
                originalField.Value = newValue;
                // Only the changed field is persisted, as an ActivitiesAdditionalFields row built
                // from it.
                ActivitiesAdditionalFields additionalField = CommonHelper.CreateAdditionalFields(originalField, activity);
                App.Database.UpdateActivityAdditionalField(additionalField);
            }
        }

        internal static class Messages
        {
            public const string SavedSuccessfully = "Changes saved successfully.";
            public const string SavedFailed = "Save failed.";
        }
    }
}
