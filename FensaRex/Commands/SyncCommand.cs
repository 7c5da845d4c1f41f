/*
 * Pushes locally edited activities, pending file uploads, deviations and timesheet entries from
 * the SQLite store to the server, then reloads server data and shows the outcome on a sync,
 * conflict or home page. Execute checks the stopwatch and token expiry, then hands the rest to a
 * thread-pool task. On that task ExecuteSync asks for confirmation, and StartDataSync gathers the
 * pending data into an UpdateContext for SyncSqliteData. Timesheets and deviations are posted
 * concurrently and activities after them; files are uploaded in repeated rounds only when no
 * conflicts came back. The fields isSyncOperationInProgress, syncPageInstance and
 * syncPageInstanceSyncViewModel carry state between these methods and from one run to the next.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity;
using FensaRex.DataContext;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using FensaRex.Views;
using FensaRex.Views.TimeTracking;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FensaRex.Commands
{
    /// <summary>
    /// One instance holds the running-state flags and the last sync page, so a second Execute
    /// during an active run brings that page back instead of starting again.
    /// </summary>
    public class SyncCommand : CommandBase
    {
        /// <summary>
        /// Set at the start of StartDataSync and cleared on every exit of SyncSqliteData, on the
        /// empty-data path and in StartDataSync's catch. SyncDeviations and SyncTimesheet also
        /// clear it on an invalid token. While it is set, ExecuteSync calls ShowSyncPage instead of
        /// syncing.
        /// </summary>
        bool isSyncOperationInProgress;
        /// <summary>
        /// The last SyncPage built by GetServerDataForSyncLogsTaskComplete; ShowSyncPage puts it
        /// back as root when a run is still busy.
        /// </summary>
        ContentPage syncPageInstance;
        /// <summary>
        /// Reset to null at the start of each SyncSqliteData call and created by either
        /// GetServerDataForSyncLogsTaskComplete or TryStartFileUploadProcess. The activity,
        /// deviation, timesheet and file results of the run are attached to it, and
        /// ValidateAndNavigateToHomeScreen reads it to decide whether anything is left to show.
        /// </summary>
        private SyncViewModel syncPageInstanceSyncViewModel;
        /// <summary>
        /// User-facing texts for confirmations and alerts; only UnsavedChangesMessage is a
        /// constant, and the others are static fields that can be reassigned.
        /// </summary>
        internal static class Messages
        {
            public const string UnsavedChangesMessage = "You have unsaved changes, do you want to save and continue?";
            public static string SyncFailureMsg = "Sync not successful, Please try again.";
            public static string SyncSuccessMsg = "Activities synchronized successfully, Please click on synemex icon to view updated data.";
            public static string PendingSyncConfirmation = "Would you like to sync the pending changes? Before they are discarded.";
            public static string SyncConfirmation = "Would you like to sync now?";
            public static string NoActivitiesMsg = "There are no Activities to display.";
        }

        /// <summary>
        /// Set true in StartDataSync's finally block. SyncSqliteData clears it before the file
        /// phase and sets it again only when no edited activities remain after the uploads, and it
        /// is read only to decide on the final GetServerData reload.
        /// </summary>
        bool isUpdateCycleCompleted;

        /// <summary>
        /// When the activity stopwatch is running the command only shows an alert, and isExecuting
        /// is left unchanged.
        /// </summary>
        public override async void Execute(object parameter)
        {
            if (App.IsActivityTimeStopClockRunning)
            {
                await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                return;
            }

            isExecuting = true;

            // Compares the stored server token expiry with the local clock; an expired token ends
            // the command after renewal, so the user has to run it again to sync.
            if (CommonHelper.GetDateTimeValueFromAppProperties(Enum.GetName(typeof(AppProperty), AppProperty.ServerTokenExpiryTime)) < DateTime.Now)
            {
                App.ExpireToken();
                await App.RenewSessionOnExpired();
                isExecuting = false;
                return;
            }
            // A valid token has its expiry moved forward before the background work starts.
            App.UpdateTokenExpiryTime();

            // The sync runs on a thread-pool task that is not awaited, so Execute returns at once;
            // exceptions in ExecuteSync are only handled by its own catch.
            _ = Task.Run(() =>
            {
                ExecuteSync(parameter);
            });
        }

        /// <summary>
        /// async void worker started by Execute. Nothing awaits it, so its catch is the only place
        /// its exceptions are handled.
        /// </summary>
        private async void ExecuteSync(object parameter)
        {
            try
            {
                if (parameter is ViewModelBase)
                {
                    var viewModel = (ViewModelBase)parameter;
                    // With unsaved edits the user chooses between saving first and cancelling; a
                    // failed save or a refusal ends the command without syncing.
                    if (viewModel.HasUnsavedChanges())
                    {
                        // isExecuting is cleared before the dialog is awaited, so it is already
                        // false on every path that returns from this branch.
                        isExecuting = false;
                        if (await App.GetConfirmation(Messages.UnsavedChangesMessage))
                        {
                            var result = viewModel.ExecuteSave();
                            if (!result)
                                return;
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                isExecuting = false;
                // A run already in progress is not restarted; the last sync page is shown instead.
                if (!isSyncOperationInProgress)
                {
                    if (await App.GetConfirmation(SyncCommand.Messages.SyncConfirmation))
                    {
                        // Temp users skip both checks below, and SyncSqliteData syncs only
                        // timesheets for them.
                        if (!CommonHelper.UserDetails.IsTempUser)
                        {
                            // Deviation lookup items are refreshed from the server first; a false
                            // result stops the run with an alert.
                            var proceedSync = await GetDeviationLookupItems();
                            if (!proceedSync)
                            {
                                await App.ShowAlert("Sync failed. Please try again");
                                return;
                            }

                            // Deviations in error state must first be handled on the error page; a
                            // false answer from it ends the command without a message.
                            if (!await ValidateErrorDeviations())
                            {
                                return;
                            }
                        }

                        // Not awaited: StartDataSync is async void, so ExecuteSync returns while
                        // the sync continues.
                        StartDataSync();
                    }
                }
                else
                {
                    ShowSyncPage();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the log; the user sees no message from here.
                Helpers.Logger.AddRecordToLog(ex.ToString());
            }
        }

        /// <summary>
        /// The optional log lists are fallbacks that SyncSqliteData attaches to the sync view model
        /// when this run produces no fresh deviation or timesheet result of its own.
        /// </summary>
        public async void StartDataSync(IEnumerable<Log> deviationSyncLogs = null, IEnumerable<Log> timesheetSyncLogs = null)
        {
            try
            {
                isSyncOperationInProgress = true;
                await App.ShowBusyIndicator();
                // Snapshots all pending local changes. When all four kinds are empty, the upload
                // is skipped and only server data is reloaded.
                var updateContext = GetSqliteDataToSync();

                if (!updateContext.UpdatedActivityContexts.Any() && !updateContext.FileUploadContexts.Any() &&
                    !updateContext.DeviationContexts.Any() && !updateContext.TimesheetActivitiesContexts.Any())
                {
                    // With nothing to push, the reload is followed by
                    // GetDataAndInsertIntoSqliteTaskComplete, which picks the page to show. The
                    // flag is cleared here because SyncSqliteData, which clears it otherwise, is
                    // not called.
                    var data = await DataProvider.GetDataAndInsertIntoSqlite(false);
                    GetDataAndInsertIntoSqliteTaskComplete(data);

                    isSyncOperationInProgress = false;
                    return;
                }

                // SyncSqliteData clears isSyncOperationInProgress itself on each path, so its
                // boolean result is not needed here.
                _ = await SyncSqliteData(updateContext, deviationSyncLogs, timesheetSyncLogs);
            }
            catch (Exception ex)
            {
                // A failure before SyncSqliteData ends this run too, so later commands sync again.
                isSyncOperationInProgress = false;
                Logger.AddRecordToLog(ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return above. The last-synchronized time
                // is stamped, the busy indicator hidden and isUpdateCycleCompleted set even after
                // a failure.
                App.UpdateLastSynchronizedTime();
                await App.HideBusyIndicator();
                isUpdateCycleCompleted = true;
            }
        }

        /// <summary>
        /// Used while a sync is already running: logged results in SQLite are deleted and the page
        /// from the previous GetServerDataForSyncLogsTaskComplete call is brought back.
        /// </summary>
        private void ShowSyncPage()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Database.DeleteAllData<Log>();
                App.HideBusyIndicator();

                var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;

                // Inserting the page below the current root and popping to root leaves it as the
                // only page on the stack. Navigation is left as it is when the page is already on
                // the stack or no page has been built yet.
                if (syncPageInstance != null && !currentNavigation.NavigationStack.Contains(syncPageInstance))
                {
                    currentNavigation.InsertPageBefore(syncPageInstance, currentNavigation.NavigationStack[0]);
                    currentNavigation.PopToRootAsync();
                }
            });
        }

        /// <summary>
        /// Posts pending changes and routes the results to pages. It returns false on an invalid
        /// token from the activity post, a failed activity post, a failed file upload, conflicts or
        /// an exception, and true otherwise. Every return path clears isSyncOperationInProgress.
        /// </summary>
        async private Task<bool> SyncSqliteData(UpdateContext updateContext, IEnumerable<Log> deviationSyncLogs = null, IEnumerable<Log> timesheetSyncLogs = null)
        {
            var webclient = new BELRAVELWebClient();
            SyncResultModel result = null;
            SyncResultModel deviationSyncResult = null;
            SyncResultModel timesheetSyncResult = null;
            // Cleared so that a view model from an earlier run is not reused; the pages built
            // later in this run create a new one.
            syncPageInstanceSyncViewModel = null;

            var tokenId = CommonHelper.GetStringValueFromAppProperties(Enum.GetName(typeof(AppProperty), AppProperty.TokenId));
            var userName = CommonHelper.GetStringValueFromAppProperties(Enum.GetName(typeof(AppProperty), AppProperty.UserName));
            try
            {
                // Guid.Parse throws when the stored token is not a GUID; the catch below then
                // shows the error and ends the run.
                var searchContext = new SearchContext(userName, App.DeviceId, Guid.Parse(tokenId));
                // Temp users post only timesheets. The sync page is shown with no activity logs,
                // and the timesheet period results are attached to its view model.
                if (CommonHelper.UserDetails.IsTempUser)
                {
                    var timeSheetSync = SyncTimesheet(updateContext, searchContext, webclient);
                    // Task.WaitAll blocks the current thread until the timesheet post finishes, so
                    // Result below does not wait.
                    Task.WaitAll(timeSheetSync);
                    timesheetSyncResult = timeSheetSync.Result;

                    // Passing null gives the page an empty SyncLogs list and creates
                    // syncPageInstanceSyncViewModel, which the timesheet logs are then attached
                    // to.
                    await GetServerDataForSyncLogsTaskComplete(null);

                    if (syncPageInstanceSyncViewModel != null && timesheetSyncResult != null && updateContext.TimesheetActivitiesContexts != null)
                    {
                        syncPageInstanceSyncViewModel.TimesheetSyncLogs = GetTimesheetSyncLogsForGui(updateContext.TimesheetActivitiesContexts, timesheetSyncResult);
                    }

                    // With no pending timesheets, or a failed post, SyncTimesheet returns null and
                    // the reload is skipped.
                    if (timesheetSyncResult != null && timesheetSyncResult.SyncSuccess)
                    {
                        await App.ShowBusyIndicator();
                        _ = await DataProvider.GetTimeSheetDataFromEsmToLocal(App.TimeTrackingPeriodInWeeks);
                    }
                    App.UpdateLastSynchronizedTime();
                    isSyncOperationInProgress = false;
                    // The temp-user path ends here with true whatever the timesheet outcome, after
                    // asking the home page to refresh.
                    MessagingCenter.Send(Application.Current, Constants.RefreshHome);
                    return true;
                }

                // Timesheets and deviations are posted concurrently with the same web client and
                // search context. Both must finish before the activity post, because their results
                // feed the GUI logs built below.
                var timesheetSyncTask = SyncTimesheet(updateContext, searchContext, webclient);
                var deviationSyncTask = SyncDeviations(updateContext, searchContext, webclient);

                Task.WaitAll(timesheetSyncTask, deviationSyncTask);

                timesheetSyncResult = timesheetSyncTask.Result;
                deviationSyncResult = deviationSyncTask.Result;

                // GetSqliteDataToSync keeps only update models with at least one edited field, so
                // this is true whenever any edited activity is pending.
                var activityContextsExist = updateContext.UpdatedActivityContexts.Any(item => item.UpdateMemberContextDtos.Any());

                if (activityContextsExist)
                {
                    // The payload is a two-element JSON array whose elements are JSON strings: the
                    // serialized update models and the serialized search context.
                    var jsonDataArray = new JArray();
                    jsonDataArray.Add(JsonConvert.SerializeObject(updateContext.UpdatedActivityContexts));
                    jsonDataArray.Add(JsonConvert.SerializeObject(searchContext));
                    result = await webclient.PostDetails<SyncResultModel>(Constants.UriPath.SyncActivitiesUri, jsonDataArray);

                    // An invalid token ends the run with no message or navigation; only the flag
                    // is cleared.
                    if (result != null && result.InvalidTokenId)
                    {
                        isSyncOperationInProgress = false;

                        return false;
                    }

                    if (result != null)
                    {
                        // Full success requires SyncSuccess and every returned log to succeed. The
                        // returned activities and conflicted records are then written locally, and
                        // SyncSqliteDataTaskComplete shows the conflict page or the sync page.
                        if (result.SyncSuccess && result.SyncLogs != null && result.SyncLogs.All(a => a.IsSuccess))
                        {
                            DataProvider.GetActivitiesAndInsertIntoSqlite(TableName.Activity, result.Activities);
                            App.UpdateLastSynchronizedTime();
                            await DataProvider.InsertConflictedRecords(result.ConflictActivities);
                            await SyncSqliteDataTaskComplete(result, GetDeviationSyncLogsForGui(updateContext.DeviationContexts, deviationSyncResult), GetTimesheetSyncLogsForGui(updateContext.TimesheetActivitiesContexts, timesheetSyncResult));
                        }
                        else
                        {
                            // Any other result builds one error text from the server logs and ends
                            // the run; the deviation and timesheet results of this run are not
                            // shown in that case.
                            var syncLogMessage = new StringBuilder();
                            string activitySyncMessage = String.Empty;

                            // A result without SyncLogs gives only a generic error and ends the
                            // run.
                            if (result == null || result.SyncLogs == null)
                            {
                                ErrorMessageDialog.ShowError("Sync failed.Please try again");
                                isSyncOperationInProgress = false;
                                MessagingCenter.Send(Application.Current, Constants.RefreshHome);
                                return false;
                            }

                            foreach (var synclog in result.SyncLogs)
                            {
                                Logger.AddRecordToLog(string.Format("{0}-{1}", synclog.OwnerCode, synclog.Message));
                                var validationErrorString = "Validation error";
                                // A failed validation log is condensed from its marked lines. For
                                // a message whose lines are "Object code: A1" and "Validation
                                // error: Date missing", both markers are removed and the text
                                // becomes "A1 Date missing " followed by a line break. A failed
                                // validation message lacking either marker adds nothing.
                                if (synclog.IsSuccess == false && synclog.Message.Contains_InvariantCultureIgnoreCase(validationErrorString))
                                {
                                    var objectCode = string.Empty;
                                    string[] validationErrorArray = { "Object code:", "Validation error:" };
                                    if (synclog.Message.Contains(validationErrorArray[0]) && synclog.Message.Contains(validationErrorArray[1]))
                                    {
                                        foreach (var line in synclog.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            if (line.Contains(validationErrorArray[0]) || line.Contains(validationErrorArray[1]))
                                            {
                                                objectCode = line.Trim().Replace(validationErrorArray[0], string.Empty).Replace(validationErrorArray[1], string.Empty);
                                                // Tabs and any carriage returns or line feeds left
                                                // inside a line are removed before the text is
                                                // appended.
                                                objectCode = Regex.Replace(objectCode, @"\t|\n|\r", "");
                                                syncLogMessage.Append(objectCode.Trim() + " ");
                                            }
                                            if (line.Contains(validationErrorArray[1]))
                                            {
                                                syncLogMessage.Append(Environment.NewLine);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Logs that are not validation errors are shown when their
                                    // message mentions "activity", whether they succeeded or not,
                                    // or when they failed. Successful logs without that word add
                                    // nothing.
                                    if (synclog.Message.Contains_InvariantCultureIgnoreCase("activity"))
                                    {
                                        syncLogMessage.Append(synclog.OwnerCode + " - " + synclog.Message);

                                        syncLogMessage.Append(Environment.NewLine);
                                    }
                                    else if (synclog.IsSuccess == false)
                                    {
                                        if (!string.IsNullOrWhiteSpace(synclog.OwnerCode))
                                        {
                                            syncLogMessage.Append(synclog.OwnerCode + " - " + synclog.Message);
                                        }
                                        else
                                        {
                                            syncLogMessage.Append(synclog.Message);
                                        }
                                        syncLogMessage.Append(Environment.NewLine);
                                    }
                                }
                            }

                            // Trimming drops the trailing line break. An empty text means no
                            // dialog, but the run still ends with false.
                            activitySyncMessage = syncLogMessage.ToString().Trim();
                            if (activitySyncMessage.Length > 0)
                            {
                                activitySyncMessage = activitySyncMessage + Environment.NewLine + Environment.NewLine + "Please correct and sync again.";
                                ErrorMessageDialog.ShowError(activitySyncMessage);
                            }

                            isSyncOperationInProgress = false;
                            MessagingCenter.Send(Application.Current, Constants.RefreshHome);
                            return false;
                        }

                    }
                }
                else
                {
                    await GetServerDataForSyncLogsTaskComplete(result);
                }
                // With no conflicts and no sync page built yet in this run, the sync page is shown
                // whenever anything was pending; on the shown paths this happens when the activity
                // post returned null.
                if (result == null || result.SyncConflicts == null || !result.SyncConflicts.Any())
                    if (syncPageInstanceSyncViewModel == null)
                        if (updateContext.UpdatedActivityContexts.Any() || updateContext.FileUploadContexts.Any() ||
                            updateContext.DeviationContexts.Any() || updateContext.TimesheetActivitiesContexts.Any())
                            await GetServerDataForSyncLogsTaskComplete(result);
                // Deviation results from this run take precedence; the lists passed into
                // StartDataSync by its caller are used only when this run has no deviation result.
                if (syncPageInstanceSyncViewModel != null && deviationSyncResult != null && updateContext.DeviationContexts != null)
                {
                    syncPageInstanceSyncViewModel.DeviationSyncLogs = GetDeviationSyncLogsForGui(updateContext.DeviationContexts, deviationSyncResult);
                }
                else if (deviationSyncLogs != null && syncPageInstanceSyncViewModel != null)
                {
                    syncPageInstanceSyncViewModel.DeviationSyncLogs = deviationSyncLogs;
                }

                // Timesheet period results follow the same precedence over the list passed into
                // StartDataSync.
                if (syncPageInstanceSyncViewModel != null && timesheetSyncResult != null && updateContext.TimesheetActivitiesContexts != null)
                {
                    syncPageInstanceSyncViewModel.TimesheetSyncLogs = GetTimesheetSyncLogsForGui(updateContext.TimesheetActivitiesContexts, timesheetSyncResult);
                }
                else if (timesheetSyncLogs != null && syncPageInstanceSyncViewModel != null)
                {
                    syncPageInstanceSyncViewModel.TimesheetSyncLogs = timesheetSyncLogs;
                }

                // The file phase and the reloads run only without conflicts. With conflicts, the
                // conflict page opened by SyncSqliteDataTaskComplete stays on top and the method
                // returns false.
                if (result == null || result.SyncConflicts == null || !result.SyncConflicts.Any())
                {
                    isUpdateCycleCompleted = false;
                    // Files are uploaded only after the activity changes were accepted, or when no
                    // activity post was made.
                    if (updateContext.FileUploadContexts.Any() && (result == null || result.SyncSuccess))
                    {
                        var fileUploadStatus = await TryUploadingFileRepeatedly(updateContext, searchContext);

                        // A failed upload round discards this run's file list and ends the run.
                        if (!fileUploadStatus)
                        {
                            updateContext.FileUploadContexts.Clear();
                            isSyncOperationInProgress = false;
                            MessagingCenter.Send(Application.Current, Constants.RefreshHome);
                            return false;
                        }
                        else if (GetSqliteDataToSync().UpdatedActivityContexts.Any())
                        {
                            isUpdateCycleCompleted = false;
                            // Result blocks the current thread until the confirmation task
                            // completes.
                            var confirmation = App.GetConfirmation(Messages.PendingSyncConfirmation).Result;
                            if (confirmation)
                            {
                                StartDataSync();
                            }
                        }
                        else
                        {
                            isUpdateCycleCompleted = true;
                        }

                        // Only a run with no remaining edits reloads all server data here.
                        if (isUpdateCycleCompleted)
                        {
                            await GetServerData(result);
                        }
                    }
                    else
                    {
                        // Without files to upload, the activities returned by the post are stored
                        // with their logs. When no activity post was made but deviations or
                        // timesheets were synced, activities are fetched and stored instead.
                        // Timesheet data is refreshed after either case.
                        if (App.IsAppInForeGround)
                        {
                            await App.ShowBusyIndicator();
                        }
                        if (result != null)
                        {
                            await DataProvider.InsertActivitiesIntoSqlite(result.Activities, true, TableName.ElectronicDocument, result.SyncLogs);
                        }

                        if (result == null)
                        {
                            if (deviationSyncResult != null || timesheetSyncResult != null)
                            {
                                var activities = await DataProvider.GetActivities(false);
                                await DataProvider.InsertActivitiesIntoSqlite(activities, false, TableName.Activity);
                            }
                        }

                        // Loads timesheet data for App.TimeTrackingPeriodInWeeks weeks; the
                        // returned value is discarded.
                        _ = await DataProvider.GetTimeSheetDataFromEsmToLocal(App.TimeTrackingPeriodInWeeks);
                        App.UpdateLastSynchronizedTime();

                        await App.HideBusyIndicator();
                    }
                }
                isSyncOperationInProgress = false;
                MessagingCenter.Send(Application.Current, Constants.RefreshHome);

                // Conflicts make the result false even though the activity post itself succeeded.
                if (result != null && result.SyncConflicts != null && result.SyncConflicts.Any())
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the run: the flag is cleared, the busy indicator hidden and
                // the exception shown to the user.
                isSyncOperationInProgress = false;
                await App.HideBusyIndicator();
                ErrorMessageDialog.ShowError(ex);

                return false;
            }
        }

        /// <summary>
        /// Uploads in rounds until SQLite reports no more uploadable files. After each successful
        /// round the context is rebuilt from GetFileUploadContexts, so files still NotStarted or
        /// Failed are tried again, and any failed round returns false at once. The shown caller
        /// enters only with pending files, so the loop runs at least once.
        /// </summary>
        private async Task<bool> TryUploadingFileRepeatedly(UpdateContext updateContext, SearchContext searchContext)
        {
            while (updateContext.FileUploadContexts.Any())
            {
                var fileUploadStatus = await TryStartFileUploadProcess(updateContext.FileUploadContexts, searchContext);
                if (!fileUploadStatus)
                {
                    // After a failed round the home screen is shown only when the view model holds
                    // no results.
                    ValidateAndNavigateToHomeScreen();
                    return false;
                }

                // The list is replaced rather than cleared. It stays empty, which ends the loop,
                // when no file passes the filter in GetFileUploadContexts.
                updateContext.FileUploadContexts = new List<IEnumerable<FileUploadContext>>();
                var files = GetFileUploadContexts();

                if (files.Any())
                {
                    updateContext.FileUploadContexts.Add(files.ToList());
                }
            }

            ValidateAndNavigateToHomeScreen();
            return true;
        }

        /// <summary>
        /// Navigates home only when the sync view model holds no files and no activity, deviation
        /// or timesheet logs, so this method never replaces a page that has results. The view model
        /// is non-null here because TryStartFileUploadProcess creates it before this is reached.
        /// </summary>
        private void ValidateAndNavigateToHomeScreen()
        {
            if ((syncPageInstanceSyncViewModel.SyncFiles == null || !syncPageInstanceSyncViewModel.SyncFiles.Any()) &&
                (syncPageInstanceSyncViewModel.DeviationSyncLogs == null || !syncPageInstanceSyncViewModel.DeviationSyncLogs.Any()) &&
                (syncPageInstanceSyncViewModel.SyncLogs == null || !syncPageInstanceSyncViewModel.SyncLogs.Any()) &&
                (syncPageInstanceSyncViewModel.TimesheetSyncLogs == null || !syncPageInstanceSyncViewModel.TimesheetSyncLogs.Any()))
            {
                // Nothing happens when the main page is not a NavigationPage or HomePage is
                // already on top; otherwise a new HomePage becomes the only page on the stack.
                if (Application.Current.MainPage is NavigationPage currentNavigationPage && currentNavigationPage.CurrentPage.GetType() != typeof(HomePage))
                {
                    var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
                    Device.BeginInvokeOnMainThread(() =>
                        {

                            var homepage = new HomePage();
                            currentNavigation.InsertPageBefore(homepage, currentNavigation.NavigationStack[0]);
                            currentNavigation.PopToRootAsync();
                        });
                }
            }
        }

        /// <summary>
        /// Returns null when no deviations are pending or the post returned nothing, and otherwise
        /// the server result. On success or partial success the returned deviations are written
        /// back to SQLite.
        /// </summary>
        private async Task<SyncResultModel> SyncDeviations(UpdateContext updateContext, SearchContext searchContext, BELRAVELWebClient belravelWebClient)
        {
            SyncResultModel deviationSyncResult = null;
            if (updateContext.DeviationContexts != null && updateContext.DeviationContexts.Any())
            {
                var deviationJsonDataArray = new JArray();
                deviationJsonDataArray.Add(JsonConvert.SerializeObject(updateContext.DeviationContexts));
                deviationJsonDataArray.Add(JsonConvert.SerializeObject(searchContext));

                deviationSyncResult = await belravelWebClient.PostDetails<SyncResultModel>(Constants.UriPath.SyncDeviations, deviationJsonDataArray);

                // An invalid token clears the flag and returns the result unprocessed;
                // SyncSqliteData still continues with the other posts.
                if (deviationSyncResult != null && deviationSyncResult.InvalidTokenId)
                {
                    isSyncOperationInProgress = false;
                    return deviationSyncResult;
                }

                if (deviationSyncResult != null)
                {
                    // Success needs SyncSuccess and a log list; unlike timesheets and activities,
                    // individual failed logs do not count against it.
                    if (deviationSyncResult.SyncSuccess && deviationSyncResult.SyncLogs != null)
                    {
                        await DataProvider.SyncActivityDeviations(deviationSyncResult.Deviations);
                        App.UpdateLastSynchronizedTime();
                    }
                    else
                    {
                        // Because && binds tighter than ||, this is true when SyncLogs is present
                        // and SyncMessage is blank or lacks "error" in any case. The partial
                        // result is then applied, and the failed deviations are stored through
                        // InsertUploadFailedDeviationsIntoSql.
                        if (string.IsNullOrWhiteSpace(deviationSyncResult.SyncMessage) && deviationSyncResult.SyncLogs != null ||
                            !string.IsNullOrWhiteSpace(deviationSyncResult.SyncMessage) && !deviationSyncResult.SyncMessage.Contains_InvariantCultureIgnoreCase("error") && deviationSyncResult.SyncLogs != null)
                        {
                            await DataProvider.SyncActivityDeviations(deviationSyncResult.Deviations);
                            // Not awaited. Its matching of logs to deviations by SyncId runs
                            // before its first await, so it completes before
                            // GetDeviationSyncLogsForGui later rewrites the same logs' OwnerCode
                            // to activity codes.
                            InsertUploadFailedDeviationsIntoSql(updateContext.DeviationContexts, deviationSyncResult);
                        }

                        // Builds one text from the server logs that mention "deviation", each as
                        // message then owner code, plus the overall SyncMessage when it reports an
                        // error. The text is only written to the app log, not shown.
                        var syncLogMessage = new StringBuilder();
                        string deviationSyncMessage = string.Empty;
                        if (deviationSyncResult.SyncLogs != null)
                        {
                            foreach (var synclog in deviationSyncResult.SyncLogs)
                            {
                                if (synclog.Message.Contains_InvariantCultureIgnoreCase("deviation"))
                                {
                                    syncLogMessage.Append(synclog.Message + " - " + synclog.OwnerCode);
                                }
                                else
                                {
                                    // deviationSyncMessage is still empty here, so lines that do
                                    // not mention "deviation" add nothing.
                                    syncLogMessage.Append(deviationSyncMessage);
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(deviationSyncResult.SyncMessage) && deviationSyncResult.SyncMessage.Contains_InvariantCultureIgnoreCase("error"))
                        {
                            syncLogMessage.Append(deviationSyncResult.SyncMessage);
                        }

                        deviationSyncMessage = syncLogMessage.ToString().Trim();
                        if (deviationSyncMessage.Length > 0)
                        {
                            Logger.AddRecordToLog(deviationSyncMessage);
                        }
                    }
                }
            }

            return deviationSyncResult;
        }

        /// <summary>
        /// Returns null when nothing is pending or the post returned nothing. Success requires
        /// every log to succeed, and only then is the sync time stamped and the conflicted records
        /// stored; failure texts are only written to the app log.
        /// </summary>
        private async Task<SyncResultModel> SyncTimesheet(UpdateContext updateContext, SearchContext searchContext, BELRAVELWebClient belravelWebClient)
        {
            SyncResultModel timesheetSyncResultModel = null;
            if (updateContext.TimesheetActivitiesContexts != null && updateContext.TimesheetActivitiesContexts.Any())
            {
                var timesheetJsonDataArray = new JArray();
                timesheetJsonDataArray.Add(JsonConvert.SerializeObject(updateContext.TimesheetActivitiesContexts));
                timesheetJsonDataArray.Add(JsonConvert.SerializeObject(searchContext));

                timesheetSyncResultModel = await belravelWebClient.PostDetails<SyncResultModel>(Constants.UriPath.SyncTimesheets, timesheetJsonDataArray);

                if (timesheetSyncResultModel != null && timesheetSyncResultModel.InvalidTokenId)
                {
                    isSyncOperationInProgress = false;
                    return timesheetSyncResultModel;
                }

                if (timesheetSyncResultModel != null)
                {
                    if (timesheetSyncResultModel.SyncSuccess && timesheetSyncResultModel.SyncLogs != null && timesheetSyncResultModel.SyncLogs.All(a => a.IsSuccess))
                    {
                        App.UpdateLastSynchronizedTime();

                        await DataProvider.InsertConflictedRecords(timesheetSyncResultModel.ConflictActivities);
                    }
                    else
                    {
                        var syncLogMessage = new StringBuilder();
                        string timesheetSyncMessage = string.Empty;
                        if (timesheetSyncResultModel.SyncLogs != null)
                        {
                            foreach (var synclog in timesheetSyncResultModel.SyncLogs)
                            {
                                if (synclog.Message.Contains_InvariantCultureIgnoreCase("activity"))
                                {
                                    syncLogMessage.Append(synclog.Message + " - " + synclog.OwnerCode);
                                }
                                else
                                {
                                    // timesheetSyncMessage is still empty here, so lines that do
                                    // not mention "activity" add nothing.
                                    syncLogMessage.Append(timesheetSyncMessage);
                                }
                            }
                        }

                        timesheetSyncMessage = syncLogMessage.ToString().Trim();
                        if (timesheetSyncMessage.Length > 0)
                        {
                            Logger.AddRecordToLog(timesheetSyncMessage);
                        }
                    }
                }
            }

            return timesheetSyncResultModel;
        }

        /// <summary>
        /// async void; collects the sent deviations whose SyncId matches the OwnerCode of a failed
        /// log. SyncIds are numbered from 1 in GetDeviationContextsList, so a failed log with
        /// OwnerCode "2" selects the second pending deviation. Successful logs and logs with blank
        /// owner codes select nothing, and the shown caller passes a result with a non-null
        /// SyncLogs.
        /// </summary>
        async private void InsertUploadFailedDeviationsIntoSql(IEnumerable<Deviation> deviationsSentForSync, SyncResultModel deviationSyncResult)
        {
            if (deviationSyncResult == null || deviationsSentForSync == null || !deviationsSentForSync.Any())
                return;

            var unsyncedDeviations = new List<Deviation>();
            foreach (var deviationSyncLog in deviationSyncResult.SyncLogs)
            {
                // FirstOrDefault picks at most one deviation per log, so two failed logs with the
                // same SyncId add that deviation twice.
                var deviation = deviationsSentForSync.Where(x =>
                {
                    if (!string.IsNullOrWhiteSpace(deviationSyncLog.OwnerCode))
                    {
                        return x.SyncId.ToString() == deviationSyncLog.OwnerCode && !deviationSyncLog.IsSuccess;
                    }
                    else
                    {
                        return false;
                    }
                }).FirstOrDefault();

                if (deviation != null)
                {
                    unsyncedDeviations.Add(deviation);
                }
            }

            await DataProvider.InsertActivityDeviationsIntoSqlite(unsyncedDeviations);
        }

        /// <summary>
        /// Builds one GUI log per distinct timesheet period, ordered by start date and labelled
        /// with FromDate and ToDate. It returns null when there is no result or no activities.
        /// </summary>
        IEnumerable<Log> GetTimesheetSyncLogsForGui(List<TimeSheetActivity> timeSheetActivities, SyncResultModel timesheetSyncResult)
        {
            List<Log> timeSheetActivitySyncLogs = null;

            if (timesheetSyncResult == null || timeSheetActivities == null || !timeSheetActivities.Any())
                return timeSheetActivitySyncLogs;

            try
            {
                timeSheetActivitySyncLogs = new List<Log>();

                var dates = new List<TimeSheetDates>();
                foreach (var timeSheetActivity in timeSheetActivities)
                {
                    // Activities sharing both FromDate and ToDate collapse into one period; five
                    // entries spread over two periods give two GUI logs.
                    var existingPeriod = dates.Find(x => x.FromDate == timeSheetActivity.FromDate && x.ToDate == timeSheetActivity.ToDate);
                    if (existingPeriod == null)
                    {
                        dates.Add(new TimeSheetDates
                        {
                            FromDate = timeSheetActivity.FromDate,
                            ToDate = timeSheetActivity.ToDate
                        });
                    }
                }
                // Periods start as passed. Only a result with SyncSuccess false can mark them
                // failed, so with SyncSuccess true every period is reported as passed.
                dates = dates.OrderBy(x => x.FromDate).ToList();

                //fail
                if (!timesheetSyncResult.SyncSuccess && timesheetSyncResult.SyncLogs != null)
                {
                    foreach (var log in timesheetSyncResult.SyncLogs)
                    {
                        if (!log.IsSuccess)
                        {
                            if (log.OwnerCode != null)
                            {
                                // A failed log's OwnerCode holds a JSON object whose FromDate and
                                // ToDate name the failed period. First throws when no period
                                // matches, and the catch below then returns the list created
                                // above, which is still empty at that point.
                                var ownerCodeToken = JsonConvert.DeserializeObject<JToken>(log.OwnerCode);
                                var fromDate = ownerCodeToken["FromDate"].Value<DateTime>();
                                var toDate = ownerCodeToken["ToDate"].Value<DateTime>();
                                var failedPeriod = dates.Where(x => x.FromDate == fromDate && x.ToDate == toDate).First();

                                failedPeriod.IsPassed = false;
                                Logger.AddRecordToLog(log.Message + log.OwnerCode);
                            }
                            else
                            {
                                // A failed log without an owner code marks every period as failed.
                                Logger.AddRecordToLog(log.Message);
                                dates.ForEach(x => x.IsPassed = false);
                            }
                        }
                    }
                }

                foreach (var item in dates)
                {
                    Log syncLog = new Log();
                    // "dd MMM" gives the two-digit day and the abbreviated month name in the
                    // current culture.
                    syncLog.OwnerCode = item.FromDate.ToString("dd MMM") + " - " + item.ToDate.ToString("dd MMM");
                    syncLog.IsSuccess = item.IsPassed;
                    timeSheetActivitySyncLogs.Add(syncLog);
                }
                return timeSheetActivitySyncLogs;
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.ToString());
            }

            return timeSheetActivitySyncLogs;
        }

        /// <summary>
        /// Key and outcome of one timesheet period; IsPassed starts true and is cleared only by a
        /// failed server log.
        /// </summary>
        internal class TimeSheetDates
        {
            public DateTime FromDate;
            public DateTime ToDate;
            public bool IsPassed = true;
        }

        /// <summary>
        /// Turns deviation server logs into one GUI entry per activity code. It returns null when
        /// nothing was sent or the result is null, and also when SyncLogs is missing and
        /// SyncMessage has no "error".
        /// </summary>
        private IEnumerable<Log> GetDeviationSyncLogsForGui(IEnumerable<Deviation> deviationsSentForSync, SyncResultModel deviationSyncResult)
        {
            List<Log> deviationSyncLogs = null;

            if (deviationSyncResult == null || deviationsSentForSync == null || !deviationsSentForSync.Any())
                return deviationSyncLogs;

            // Same partial-success test as in SyncDeviations: logs present, and SyncMessage blank
            // or without "error".
            if (string.IsNullOrWhiteSpace(deviationSyncResult.SyncMessage) && deviationSyncResult.SyncLogs != null ||
                !string.IsNullOrWhiteSpace(deviationSyncResult.SyncMessage) && !deviationSyncResult.SyncMessage.Contains_InvariantCultureIgnoreCase("error") && deviationSyncResult.SyncLogs != null)
            {
                #region change sync log OwnerCodes

                deviationSyncLogs = new List<Log>();

                // Rewrites each log's OwnerCode in place, from the SyncId sent to the server to
                // the deviation's ActivityCode; logs with no matching SyncId keep their code.
                // After this the server result's logs no longer carry SyncIds.
                foreach (var deviationSyncLog in deviationSyncResult.SyncLogs)
                {
                    var deviation = deviationsSentForSync.Where(x => x.SyncId.ToString() == deviationSyncLog.OwnerCode).FirstOrDefault();

                    if (deviation != null)
                    {
                        deviationSyncLog.OwnerCode = deviation.ActivityCode;
                    }
                }

                #endregion

                // Merges logs by activity code: the first log for each code is added as is, and a
                // later failed log overwrites its outcome and message. Logs in the order A
                // success, A failed, B success give A failed and B success.
                foreach (var deviationSyncLog in deviationSyncResult.SyncLogs)
                {
                    Log preExistingLog = null;

                    if (deviationSyncLogs.Any())
                    {
                        preExistingLog = deviationSyncLogs.Where(x => x.OwnerCode == deviationSyncLog.OwnerCode).FirstOrDefault();
                    }

                    if (preExistingLog == null)
                    {
                        deviationSyncLogs.Add(deviationSyncLog);
                    }
                    else if (!deviationSyncLog.IsSuccess)
                    {
                        preExistingLog.IsSuccess = deviationSyncLog.IsSuccess;
                        preExistingLog.Message = deviationSyncLog.Message;
                    }

                }
            }
            else if (deviationSyncResult.SyncMessage.Contains_InvariantCultureIgnoreCase("error"))
            {
                // A SyncMessage reporting an error yields one entry per sent deviation carrying
                // only its ActivityCode, so two deviations of one activity give two entries.
                deviationSyncLogs = new List<Log>();

                foreach (var deviation in deviationsSentForSync)
                {
                    var deviationLog = new Log();
                    deviationLog.OwnerCode = deviation.ActivityCode;
                    deviationSyncLogs.Add(deviationLog);
                }
            }

            return deviationSyncLogs;
        }

        /// <summary>
        /// Chooses the page after a successful activity post. SyncSuccess false shows an alert and
        /// an empty sync page, and conflicts open the conflict page as a modal. When every log
        /// succeeded the sync page with those logs comes from GetServerDataForSyncLogsTaskComplete,
        /// and otherwise an empty sync page is shown. Only the GetServerDataForSyncLogsTaskComplete
        /// path sets syncPageInstance and syncPageInstanceSyncViewModel.
        /// </summary>
        private async Task SyncSqliteDataTaskComplete(SyncResultModel syncResultModel, IEnumerable<Log> deviationSyncLogs = null, IEnumerable<Log> timesheetSyncLogs = null)
        {
            if (!syncResultModel.SyncSuccess)
            {
                await App.HideBusyIndicator();
                Device.BeginInvokeOnMainThread(() =>
                {
                    var syncPage = new SyncPage();
                    var syncViewModel = new SyncViewModel();

                    // The alert task is discarded, so building the page does not wait for the user
                    // to close the alert.
                    _ = App.ShowAlert(Messages.SyncFailureMsg);

                    syncPage.BindingContext = syncViewModel;

                    var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;

                    // The new page is inserted below the current root and the stack is popped to
                    // root, which leaves it alone on the stack.
                    currentNavigation.InsertPageBefore(syncPage, currentNavigation.NavigationStack[0]);
                    currentNavigation.PopToRootAsync();
                });
            }
            else
            {
                if (syncResultModel.SyncConflicts != null && syncResultModel.SyncConflicts.Any())
                {
                    await GetServerDataForConflictsTaskComplete(syncResultModel.SyncConflicts, syncResultModel.ConflictActivities, deviationSyncLogs, timesheetSyncLogs);
                }
                else
                {
                    if (syncResultModel.SyncLogs != null && syncResultModel.SyncLogs.All(a => a.IsSuccess))
                    {
                        await GetServerDataForSyncLogsTaskComplete(syncResultModel);
                    }
                    else
                    {
                        await App.HideBusyIndicator();
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var syncViewModel = new SyncViewModel();

                            var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
                            currentNavigation.InsertPageBefore(new SyncPage { BindingContext = syncViewModel }, currentNavigation.NavigationStack[0]);
                            currentNavigation.PopToRootAsync();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Ensures a sync view model exists, then sends all files through SyncCommandHelper with
        /// it. When some files were not sent and the device is online, the pending files from
        /// SQLite go to the faulty-files page, whose answer is returned; offline, false is returned
        /// directly.
        /// </summary>
        private async Task<bool> TryStartFileUploadProcess(List<IEnumerable<FileUploadContext>> fileUploadContexts, SearchContext searchContext)
        {
            if (syncPageInstanceSyncViewModel == null)
            {
                syncPageInstanceSyncViewModel = new SyncViewModel();
            }

            var syncCommandHelper = new SyncCommandHelper(fileUploadContexts, searchContext, syncPageInstanceSyncViewModel);
            var allFilesSent = syncCommandHelper.TrySendFilesToServer();

            if (!allFilesSent && CrossConnectivity.Current.IsConnected)
            {
                var faultyFilesFromSqlite = App.Database.GetFilesPendingToSync();
                return await CommonHelper.ShowFaultyFilesPage(faultyFilesFromSqlite, syncPageInstanceSyncViewModel);
            }

            return allFilesSent;
        }

        /// <summary>
        /// Shows the busy indicator only while the app is in the foreground and reloads all server
        /// data into SQLite; it returns true in every case.
        /// </summary>
        async private Task<bool> GetServerData(SyncResultModel result)
        {
            if (App.IsAppInForeGround)
            {
                await App.ShowBusyIndicator();
            }

            /* inserting Activities into sqlite */
            await DataProvider.GetDataAndInsertIntoSqlite(true);
            App.HideBusyIndicator();
            return true;
        }

        /// <summary>
        /// For each activity key and each conflicting field found locally, sets DoNotUpdate so the
        /// next upload carries that flag. ExtractName is set to the server field code, and an
        /// activityenddate field also gets IgnoreConflict and IsEdited. A null dictionary or a
        /// field not found locally is skipped.
        /// </summary>
        void UpdateConflicts(Dictionary<string, IEnumerable<MemberContextDto>> fieldConflicts)
        {
            if (fieldConflicts != null)
            {
                foreach (var activityConflicts in fieldConflicts)
                {
                    foreach (var conflictItem in activityConflicts.Value)
                    {
                        var fieldToUpdate = DataProvider.GetOfflineAdditionalField(activityConflicts.Key, conflictItem.DataSourceFieldCode);
                        if (fieldToUpdate != null)
                        {
                            fieldToUpdate.DoNotUpdate = true;
                            fieldToUpdate.ExtractName = conflictItem.DataSourceFieldCode;

                            if (fieldToUpdate.ExtractName.Equals_InvariantCultureIgnoreCase("activityenddate"))
                            {
                                fieldToUpdate.IgnoreConflict = true;
                                fieldToUpdate.IsEdited = true;
                            }

                            App.Database.UpdateActivityAdditionalField(fieldToUpdate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates the sync view model before dispatching to the UI thread, so callers can attach
        /// deviation and timesheet logs to syncPageInstanceSyncViewModel right after awaiting this.
        /// The page built on the UI thread is kept in syncPageInstance for ShowSyncPage.
        /// </summary>
        private async Task GetServerDataForSyncLogsTaskComplete(SyncResultModel syncResultModel)
        {
            await App.HideBusyIndicator();

            // A null result gives an empty log list rather than null.
            syncPageInstanceSyncViewModel = new SyncViewModel
            {
                SyncLogs = (syncResultModel != null) ? syncResultModel.SyncLogs : Enumerable.Empty<Log>()
            };

            /* Deleting logs from sqlite */
            App.Database.DeleteAllData<Log>();

            Device.BeginInvokeOnMainThread(() =>
            {
                syncPageInstance = new SyncPage();

                syncPageInstance.BindingContext = syncPageInstanceSyncViewModel;
                var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;

                currentNavigation.InsertPageBefore(syncPageInstance, currentNavigation.NavigationStack[0]);
                currentNavigation.PopToRootAsync();
            });
        }

        /// <summary>
        /// The conflict page is pushed as a modal above the current stack instead of replacing the
        /// root. Its view model carries the field conflicts, the conflicting activities and the
        /// deviation and timesheet logs.
        /// </summary>
        private async Task GetServerDataForConflictsTaskComplete(Dictionary<string, IEnumerable<MemberContextDto>> fieldConflicts, IEnumerable<ActivityModel> conflictActivities, IEnumerable<Log> deviationSyncLogs = null, IEnumerable<Log> timesheetSyncLogs = null)
        {
            await App.HideBusyIndicator();

            Device.BeginInvokeOnMainThread(() =>
            {
                var conflictViewModel = new ConflictViewModel(fieldConflicts, conflictActivities, deviationSyncLogs, timesheetSyncLogs);

                var conflictPage = new ConflictPage();
                conflictPage.BindingContext = conflictViewModel;

                Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(conflictPage);
            });
        }

        /// <summary>
        /// Picks the page after a reload with nothing pushed. Temp users get a fresh time tracking
        /// calendar page as the only page, and the current page is disposed first if it is a
        /// calendar page. Other users get a new HomePage unless one is already on top, in which
        /// case a refresh message is sent.
        /// </summary>
        private void GetDataAndInsertIntoSqliteTaskComplete(IEnumerable<ActivityModel> activities)
        {
            App.HideBusyIndicator();
            var currentNavigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
            // The last entry of NavigationStack is the page on top.
            var currentPage = currentNavigation.NavigationStack[currentNavigation.NavigationStack.Count - 1];
            if (CommonHelper.UserDetails.IsTempUser)
            {
                if (currentPage.GetType() == typeof(TimeTrackingCalenderViewAndroidPage))
                {
                    (currentPage as TimeTrackingCalenderViewAndroidPage).Dispose();
                }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    var timeTrackingCalenderViewAndroidPage = new TimeTrackingCalenderViewAndroidPage();
                    currentNavigation.InsertPageBefore(timeTrackingCalenderViewAndroidPage, currentNavigation.NavigationStack[0]);
                    await currentNavigation.PopToRootAsync();

                    // The binding context is set only after PopToRootAsync completes.
                    var timeTrackingViewModel = new TimeTrackingViewModel();
                    timeTrackingCalenderViewAndroidPage.BindingContext = timeTrackingViewModel;
                });
            }
            else if (Application.Current.MainPage is NavigationPage mainPage && mainPage.CurrentPage.GetType() != typeof(HomePage))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    var homepage = new HomePage();
                    Xamarin.Forms.Application.Current.MainPage.Navigation.InsertPageBefore(homepage, currentNavigation.NavigationStack[0]);
                    Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync();
                });
            }
            else
            {
                MessagingCenter.Send(Application.Current, Constants.RefreshHome);
            }
        }

        /// <summary>
        /// Snapshots all pending local changes into one UpdateContext: edited activities with their
        /// edited fields, uploadable files as one inner list, deviations numbered with SyncIds, and
        /// pending timesheet activities. The activity and file lists are created here even when
        /// empty, so callers can call Any on them.
        /// </summary>
        UpdateContext GetSqliteDataToSync()
        {
            var updatedActivityContexts = new List<ActivityUpdateModel>();
            var imageContexts = new List<IEnumerable<FileUploadContext>>();
            var deviationContexts = new List<Deviation>();

            var editedActivities = App.Database.GetDataActivities().Where(a => a.IsEdited);

            #region create update models from sqlite

            foreach (var activity in editedActivities)
            {
                var updateModel = new ActivityUpdateModel
                {
                    ActivityCode = activity.PrimaryCode,
                    UpdateMemberContextDtos = GetUpdatedFields(activity),
                    FileUploadContexts = new List<FileUploadContext>(),
                    IsAdhocEsmActivity = activity.IsAdhocEsmActivity
                };

                // An activity flagged as edited but with no edited additional fields is not sent.
                if (updateModel.UpdateMemberContextDtos.Any())
                {
                    updatedActivityContexts.Add(updateModel);
                }
            }
            #endregion

            #region create upload contexts from sqlite

            var imageUploadContexts = GetFileUploadContexts();
            if (imageUploadContexts.Any())
            {
                // All files go into one inner list, so FileUploadContexts holds zero or one
                // element.
                imageContexts.Add(imageUploadContexts.ToList());
            }
            #endregion

            #region PendingDeviations Sync Implementation

            deviationContexts = GetDeviationContextsList();
            #endregion

            var timeSheetDatas = GetTimesheetContexts();

            return new UpdateContext(imageContexts, updatedActivityContexts, deviationContexts, timeSheetDatas);
        }

        /// <summary>
        /// Reads pending deviations with argument false (ValidateErrorDeviations calls the same
        /// method with true) and numbers them 1, 2, 3 in SyncId. Server logs refer back to them
        /// through these numbers in OwnerCode, and the numbering restarts at 1 on every call.
        /// </summary>
        private List<Deviation> GetDeviationContextsList()
        {
            var deviationContextsList = new List<Deviation>();

            var deviationContexts = App.Database.GetPendingDeviationsToSync(false);
            if (deviationContexts != null && deviationContexts.Any())
            {
                var syncId = 1;
                foreach (var deviation in deviationContexts)
                {
                    deviation.SyncId = syncId;
                    syncId++;
                }

                deviationContextsList = deviationContexts.ToList();
            }

            return deviationContextsList;
        }

        /// <summary>
        /// Pending timesheet activities carry their own FromDate and ToDate, which
        /// GetTimesheetSyncLogsForGui later uses to group results by period.
        /// </summary>
        List<TimeSheetActivity> GetTimesheetContexts()
        {
            return App.Database.GetPendingTimesheetActivitiesToSync().ToList();
        }

        /// <summary>
        /// Converts an activity's edited additional fields into update entries carrying the new
        /// value, old value, type and conflict flags. A non-empty status name is cut to its first
        /// two characters; an empty or null status is sent unchanged.
        /// </summary>
        IEnumerable<MemberContextDto> GetUpdatedFields(DataContext.Models.Activity activity)
        {
            var updatedFields = new List<MemberContextDto>();
            var updatedAdditionalFields =
                App.Database.GetDataActivityAdditionalFields(activity.ActivityIncId, activity.ActivitySqlId)
                    .Where(a => a.IsEdited);

            if (updatedAdditionalFields != null)
            {
                foreach (var editedField in updatedAdditionalFields)
                {
                    object value;
                    if (editedField.ExtractName.Equals_InvariantCultureIgnoreCase("activitystatusname") && !string.IsNullOrEmpty(editedField.FieldValue))
                    {
                        value = editedField.FieldValue.Substring(0, 2);
                    }
                    else
                    {
                        value = editedField.FieldValue;
                    }

                    updatedFields.Add(new MemberContextDto
                    {
                        DataSourceFieldCode = editedField.ExtractName,
                        Value = value,
                        OldValue = editedField.OldValue,
                        TypeOfValue = editedField.TypeOfValue,
                        IgnoreConflict = editedField.IgnoreConflict,
                        DoNotUpdate = editedField.DoNotUpdate
                    });
                }
            }

            return updatedFields;
        }

        /// <summary>
        /// Builds upload contexts for pending files. The owner is the related activity's
        /// PrimaryCode when that activity is found and the document's own OwnerCode otherwise, and
        /// a null list from the database gives an empty result.
        /// </summary>
        IEnumerable<FileUploadContext> GetFileUploadContexts()
        {
            var fileUploadContexts = new List<FileUploadContext>();

            var electronicDocuments = App.Database.GetFilesPendingToSync();

            if (electronicDocuments != null)
            {
                // Only files with content that are marked pending and have status NotStarted or
                // Failed are uploaded.
                var filteredElectronicDocuments =
                    electronicDocuments.Where(a => a.Content != null && a.IsSyncPending && (a.FileUploadStatus == (int)FileUploadStatus.NotStarted || a.FileUploadStatus == (int)FileUploadStatus.Failed));

                foreach (var electronicDocument in filteredElectronicDocuments)
                {
                    var relatedActivity = App.Database.GetActivityByIncIdAndSqlId(electronicDocument.ElectronicDocumentIncId, electronicDocument.ElectronicDocumentSqlId);

                    // The file title is the name up to its first dot, so "report.v2.pdf" gives
                    // "report"; the full name is passed as well.
                    fileUploadContexts.Add(new FileUploadContext(
                        "Activity",
                        Guid.Empty,
                        relatedActivity != null ? relatedActivity.PrimaryCode : electronicDocument.OwnerCode,
                        electronicDocument.Creator,
                        electronicDocument.IsActiveDirectoryUser,
                        electronicDocument.Extension,
                        electronicDocument.ElectronicDocumentName.Split('.')[0],
                        electronicDocument.ElectronicDocumentName,
                        electronicDocument.Content,
                        electronicDocument.MimeTypeName,
                        electronicDocument.IsFileCheckOut,
                        electronicDocument.ShowInExtranet,
                        electronicDocument.CheckInComments,
                        electronicDocument.Id));
                }
            }

            return fileUploadContexts;
        }

        /// <summary>
        /// Holder for one run's pending data. SyncSqliteData reads all four lists, and
        /// TryUploadingFileRepeatedly replaces FileUploadContexts between upload rounds.
        /// </summary>
        class UpdateContext
        {
            public UpdateContext(List<IEnumerable<FileUploadContext>> fileUploadContexts, List<ActivityUpdateModel> activityUpdateContexts, List<Deviation> deviationContexts, List<TimeSheetActivity> timesheetActivitiesContexts)
            {
                FileUploadContexts = fileUploadContexts;
                UpdatedActivityContexts = activityUpdateContexts;
                DeviationContexts = deviationContexts;
                TimesheetActivitiesContexts = timesheetActivitiesContexts;
            }

            public List<IEnumerable<FileUploadContext>> FileUploadContexts { get; set; }
            public List<ActivityUpdateModel> UpdatedActivityContexts { get; set; }
            public List<Deviation> DeviationContexts { get; set; }
            public List<TimeSheetActivity> TimesheetActivitiesContexts { get; set; }
        }

        /// <summary>
        /// Pending deviations in error state go to the error deviations page. When there are none
        /// the sync proceeds; otherwise the page's answer decides.
        /// </summary>
        private async Task<bool> ValidateErrorDeviations()
        {
            var errorDeviations = App.Database.GetPendingDeviationsToSync(true);
            if (errorDeviations == null || !errorDeviations.Any())
                return true;
            else
            {
                return await CommonHelper.ShowErrorDeviationsPage(errorDeviations);
            }
        }

        /// <summary>
        /// Refreshes the deviation lookup items while the busy indicator is shown; a false result
        /// stops ExecuteSync before any data is sent.
        /// </summary>
        private async Task<bool> GetDeviationLookupItems()
        {
            await App.ShowBusyIndicator();
            var canProceed = await DataProvider.GetDeviationSelectionItemsFromEsmToLocal();
            await App.HideBusyIndicator();

            return canProceed;
        }
    }
}
