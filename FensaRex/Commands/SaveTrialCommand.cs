/*
 * Saves the edits on a trial screen. Execute checks the session, the running activity-time stop
 * clock and CanSaveTrialDetailTimesheet, then shows a busy indicator and awaits SaveTrialTask on a
 * thread-pool thread. SaveTrialTask writes location-related additional fields through
 * SaveAdditionalField, resets the view model and updates the activity record. It then saves child
 * end dates and statuses through SaveActivityDoneDates, and the weekly timesheet, only when those
 * parts changed. SaveAdditionalField compares the string forms of the old and new values and
 * writes only a changed field or a new non-blank one; for islocated it calls ApplyTransition to
 * copy the value into each child activity's additional fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    public class SaveTrialCommand : CommandBase
    {
        /// <summary>
        /// Texts shown when SaveTrialTask finishes: the success text in a popup, the failure text
        /// in an alert.
        /// </summary>
        internal static class Messages
        {
            public const string SavedSuccessfully = "Saved successfully.";
            public const string SavedFailed = "Save failed.";
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it; failures after the parameter check are
        /// caught below, and IsBusy is cleared in finally whatever the outcome.
        /// </summary>
        public override async void Execute(object parameter)
        {
            // When RenewSessionOnExpired returns true, the command ends here and nothing is saved
            // on this call.
            if (await App.RenewSessionOnExpired())
                return;

            // A null parameter casts to null and ends the command before the try block, so the
            // finally never touches a missing view model.
            var trialViewModel = (TrialViewModel)parameter;
            if (trialViewModel == null)
                return;
            
            try
            {
                // Saving is refused while the activity-time stop clock is running, but only for
                // view models whose CanCheckForStopClockRunning is set.
                if (trialViewModel.CanCheckForStopClockRunning && App.IsActivityTimeStopClockRunning)
                {
                    await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                    return;
                }

                // On false the command returns with no message from this method, and the busy
                // indicator is never shown.
                if (!await trialViewModel.CanSaveTrialDetailTimesheet())
                {
                    return;
                }

                // Both the global indicator and the view model's IsBusy are raised before the
                // save; the indicator is lowered in the continuation, and IsBusy in finally.
                await App.ShowBusyIndicator();
                trialViewModel.IsBusy = true;

                // The busy indicator is hidden in the continuation, so it closes whether the save
                // task succeeds or faults; a fault is then rethrown into the catch below.
                await SaveTrialTask(trialViewModel).ContinueWith((task) => { App.HideBusyIndicator(); task.GetAwaiter().GetResult(); });
            }
            catch (Exception ex)
            {
                // ex?.ToString() puts the full exception with its stack trace in the log, while
                // the alert shows only ex.Message.
                Logger.AddRecordToLog("Error occurred while saving trial details. Error: " + ex?.ToString());
                // The error is logged and shown; it is not rethrown, since an async void method
                // would send it to the synchronization context and end the app.
                await App.ShowAlert("Error", ex.Message);
            }
            finally
            {
                // Reached after every return inside try, including the stop-clock and
                // CanSaveTrialDetailTimesheet exits, so IsBusy is reset even when it was never
                // set.
                trialViewModel.IsBusy = false;
            }
        }

        /// <summary>
        /// Save Trial task
        /// </summary>
        /// <param name="trialViewModel">Trial view model</param>
        /// <returns></returns>
        public Task SaveTrialTask(TrialViewModel trialViewModel)
        {
            // The whole save runs on a thread-pool thread; any exception thrown inside faults the
            // returned task, and Execute's continuation rethrows it via GetResult as the original
            // exception.
            return Task.Run(async () =>
            {
                var activityDto = trialViewModel.TrialActivity;
                // With no unsaved changes the task completes with no write and no message.
                if (trialViewModel.HasUnsavedChanges())
                {

                    // Each call writes only if the value differs from the stored field, or if the
                    // field is absent and the new value is non-blank.
                    SaveAdditionalField(activityDto, trialViewModel.TrialLocationTown,
                        "TrialLocationTown");
                    SaveAdditionalField(activityDto, trialViewModel.GPSCoordinates, "gpscoordinates");
                    SaveAdditionalField(activityDto, trialViewModel.Located, "islocated");
                    SaveAdditionalField(activityDto, trialViewModel.ThreeWordsLocation, "What3Words");

                    //Reset trial with update status values
                    trialViewModel.InitTrialViewModel();

                    // Uses the activityDto captured before InitTrialViewModel, not a value re-read
                    // from the view model after the reset.
                    bool resultUpdateStatus = App.Database.UpdateActivityModel(activityDto);

                    // Each part starts as true, so a part with no changes counts as saved and only
                    // a failed write turns the result false.
                    var resultUpdateActivityDoneDates = true;
                    if (trialViewModel.HasTrialActivitiesDoneDateChangesPresent())
                    {
                        // ToList takes a snapshot of ChildActivities to pass in;
                        // SaveActivityDoneDates stops at the first failed update.
                        resultUpdateActivityDoneDates =
                            SaveActivityDoneDates(trialViewModel.ChildActivities.ToList());
                    }

                    var resultUpdateWeeklyTimeSheetActivities = true;

                    if (trialViewModel.HasTimeSheetChangesPresent())
                    {
                        resultUpdateWeeklyTimeSheetActivities =
                            App.Database.SaveWeeklyTrialActivityTimeSheet(
                                trialViewModel.TrialTimeSheetActivity);

                    }

                    // All three writes must succeed for the success path; writes that already
                    // succeeded stay in the database when another fails.
                    if (resultUpdateActivityDoneDates && resultUpdateStatus &&
                        resultUpdateWeeklyTimeSheetActivities)
                    {
                        // Update the timesheet for current week.As the reset the View Model
                        // call will reinitialize the Time sheet activity to empty
                        trialViewModel.GenerateTimesheetForTheTrial();

                        await App.ShowPopup(Messages.SavedSuccessfully, 1000);
                    }
                    else
                    {
                        await App.ShowAlert(Messages.SavedFailed);
                    }
                }
            });
        }

        /// <summary>
        /// Save activity done dates
        /// </summary>
        /// <param name="activities">Activities</param>
        private bool SaveActivityDoneDates(List<ActivityModel> activities)
        {
            // Returns true for an empty list. Otherwise it writes each child's end-date and status
            // fields and then updates that activity, returning false at the first failed update;
            // earlier activities stay saved and later ones are left untouched.
            foreach (var activityDto in activities)
            {
                if (activityDto.ActivityEndDate != null)
                {
                    // Stored as day-month-year text: day 5 of month 3 becomes 05-03 followed by
                    // the four-digit year.
                    var endDate = activityDto.ActivityEndDate.Value.ToString("dd-MM-yyyy");
                    SaveAdditionalField(activityDto, endDate, "activityenddate");
                }
                else
                {
                    // Passing null clears an existing non-empty end-date field; when the field is
                    // absent nothing is created, since new fields need a non-blank value.
                    SaveAdditionalField(activityDto, null, "activityenddate");
                }

                SaveAdditionalField(activityDto, activityDto.ActivityStatus, "activitystatusname");
                var result = App.Database.UpdateActivityModel(activityDto);
                if (result)
                {
                    // Each successfully updated activity is sent with the Constants.ActivitySaved
                    // message, using a new SaveActivityDetailCommand as the sender, to subscribers
                    // of that message and sender type.
                    MessagingCenter.Send(new SaveActivityDetailCommand(), Constants.ActivitySaved,
                        activityDto);
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Save the existing field value changes
        /// </summary>
        /// <param name="activity">Activity data object</param>
        /// <param name="newValue">Member context value</param>
        /// <param name="extractName">Extract name</param>
        private void SaveAdditionalField(ActivityModel activity, object newValue, string extractName)
        {
            // Stays null unless a change or a new field is found; only then is the database
            // written.
            ActivitiesAdditionalFields fieldToUpdate = null;
            // Check if the additional field is available in the record list
            var memberContext = activity.AvailableFields.SingleOrDefault(a =>
                 a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase(extractName));
            if (memberContext != null)
            {
                var currentValue = Convert.ToString(memberContext.Value);
                // Both sides go through Convert.ToString, which turns null into an empty string.
                // So a stored null and new empty text count as equal, and a new bool true matches
                // a stored "True".
                if (currentValue != (Convert.ToString(newValue)))
                {
                    // Check if the additional field value exists and has changed
                    // If the values has changed
                    memberContext.Value = newValue;
                    // Only the islocated field is pushed down to child activities; other fields
                    // stay on the trial alone.
                    if (memberContext.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("islocated"))
                    {
                        ApplyTransition("islocated", memberContext, activity);
                    }

                    fieldToUpdate = CommonHelper.CreateAdditionalFields(memberContext, activity);
                }
            }
            else if (memberContext == null && newValue != null && !string.IsNullOrWhiteSpace(newValue.ToString()))
            {
                //for location, we need additional fields only when true
                if (extractName.Equals_InvariantCultureIgnoreCase("islocated") && !(bool)newValue)
                    return;

                //create new additional field
                fieldToUpdate = CommonHelper.CreateAdditionalFields(CommonHelper.ApplicationSettingData.Single(a =>
                        a.FieldCode.Equals_InvariantCultureIgnoreCase(extractName)), newValue, activity);
            }

            // A single database write happens here for the built field. An unchanged existing
            // field, a blank or null new value, or a false islocated with no existing field leads
            // to no write.
            if (fieldToUpdate != null)
            {
                App.Database.UpdateActivityAdditionalField(fieldToUpdate);
            }
        }

        /// <summary>
        /// Loads every activity whose ParentActivityCode equals the trial's PrimaryCode. For each
        /// child whose additional-field list is not null, it inserts the field or overwrites its
        /// value; a child with a null list is skipped.
        /// </summary>
        private void ApplyTransition(string fieldCode, MemberContextDto memberContext, ActivityModel trial)
        {
            var childActivities = App.Database.GetDataActivities()
                .Where(a => a.ParentActivityCode == trial.PrimaryCode);
            foreach (var childActivity in childActivities)
            {
                var additionalFieldsOfChildActivity =
                    App.Database.GetDataActivityAdditionalFields(childActivity.ActivityIncId,
                        childActivity.ActivitySqlId);
                if (additionalFieldsOfChildActivity != null)
                {
                    var existingFieldInAdditionalFieldOfChild = additionalFieldsOfChildActivity.FirstOrDefault(a =>
                        a.ExtractName.Equals_InvariantCultureIgnoreCase(fieldCode));
                    if (existingFieldInAdditionalFieldOfChild == null)
                    {
                        // A new child field starts with OldValue equal to the current value and
                        // IsEdited false.
                        var additionalField = new ActivitiesAdditionalFields()
                        {
                            ActivityIncId = childActivity.ActivityIncId,
                            ActivitySqlId = childActivity.ActivitySqlId,
                            ExtractName = memberContext.DataSourceFieldCode,
                            FieldValue = Convert.ToString(memberContext.Value),
                            TypeOfValue = memberContext.TypeOfValue,
                            IsEdited = false,
                            OldValue = Convert.ToString(memberContext.Value),
                            DoNotUpdate = false
                        };
                        App.Database.InsertDataActivitiesAdditionalFields(additionalField);
                    }
                    else
                    {
                        existingFieldInAdditionalFieldOfChild.FieldValue = Convert.ToString(memberContext.Value);
                        // An existing child field instead takes its OldValue from the trial
                        // field's OldValue.
                        existingFieldInAdditionalFieldOfChild.OldValue = Convert.ToString(memberContext.OldValue);
                        App.Database.UpdateActivityAdditionalField(existingFieldInAdditionalFieldOfChild);
                    }
                }
            }
        }
    }
}
