/*
 * Pulls activities, electronic documents, deviations, deviation lookups and timesheet data from a
 * web API, replaces the matching local database tables with them, and maps stored rows back into
 * ActivityModel objects. Each fetch posts a SearchContext built from the stored user name, device
 * id and token through BELRAVELWebClient, and a response flagged InvalidTokenId becomes null.
 * GetDataAndInsertIntoSqlite runs the full sync in order: activities, their documents, timesheets,
 * then deviations. Old activity and document rows are cleared only after activities and both
 * document lists came back. The static applicationSettingsModels list decides which fields are
 * requested and stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using what3words.dotnet.wrapper;
using what3words.dotnet.wrapper.response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Geolocator.Abstractions;
using FensaRex.DataContext;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Services.Contexts;
using FensaRex.Services;

namespace FensaRex.Helpers
{
    /// <summary>
    /// Holds no instance state; the two static fields below are shared by every caller, and the
    /// class is used without creating it.
    /// </summary>
    public static class DataProvider
    {
        /// <summary>
        /// Snapshot of the selected field settings taken from CommonHelper.ApplicationSettingData.
        /// Each FieldCode is sent as FieldsToUpdate and also filters which incoming fields are
        /// stored as additional fields. When it holds no items, GetActivities,
        /// GetActivityDeviationsFromEsm, GetDeviationSelectionItems and GetSearchContext return
        /// early without calling the server.
        /// </summary>
        private static IEnumerable<ApplicationSettingModel> applicationSettingsModels;
        /// <summary>
        /// Created on the first ConvertPositionTo3WordsLocation call from App.What3WordsApiKey and
        /// reused by later calls; null until then.
        /// </summary>
        private static What3WordsV3 what3WordsApi;

        /// <summary>
        /// Runs once, before the first use of any member, so the settings snapshot exists before
        /// any fetch reads it. Later changes to CommonHelper.ApplicationSettingData are only picked
        /// up through ResetApplicationSettings.
        /// </summary>
        static DataProvider()
        {
            applicationSettingsModels = CommonHelper.ApplicationSettingData;
        }

        #region Activity
        /// <summary>
        /// Full sync. Temp users only refresh timesheets and get null. For others, activities and
        /// their documents are fetched on a pool thread, then timesheets, then deviations if
        /// activities arrived. Local activity and document tables are replaced only when the
        /// activity list and both document lists are non-null, and the fetched activities are then
        /// returned. Otherwise the result is null and those tables are left as they were.
        /// </summary>
        public static async Task<IEnumerable<ActivityModel>> GetDataAndInsertIntoSqlite(bool hasEditedActivities)
        {
            // Assigned inside the Task.Run lambda and read after it is awaited; all three stay
            // null when the activity fetch gives null, and the two document lists stay null when a
            // document endpoint rejects the token.
            IEnumerable<ActivityModel> activities = null;
            IEnumerable<ElectronicDocument> electronicDocuments = null;
            IEnumerable<StudyElectronicDocument> studyElectronicDocuments = null;

            // If temp user,
            // Then sync only Timesheet data
            if (CommonHelper.UserDetails.IsTempUser)
            {
                // sync timesheet data
                await GetTimeSheetDataFromEsmToLocal(App.TimeTrackingPeriodInWeeks);
                // Returns before any activity, document or deviation work, so callers see the same
                // null as a failed sync.
                return null;
            }

            // fetch activities and documents from server
            await Task.Run(() =>
            {
                // .Result blocks only the pool thread running this lambda. GetActivities gives
                // null for a rejected token and an empty list for a missing or failed response, so
                // an empty list still goes on to request documents, with no activity codes.
                activities = GetActivities(hasEditedActivities).Result;
                if (activities != null)
                {
                    // Fetch and insert electronic documents only if activities fetch is successful.
                    Tuple<IEnumerable<ElectronicDocument>, IEnumerable<StudyElectronicDocument>> edocs = GetElectronicDocuments(activities);

                    // GetElectronicDocuments returns null only when one of its two endpoints
                    // rejects the token; otherwise both lists are non-null, possibly empty.
                    if (edocs != null)
                    {
                        electronicDocuments = edocs.Item1;
                        studyElectronicDocuments = edocs.Item2;
                    }
                }
            });

            // sync timesheet data
            await GetTimeSheetDataFromEsmToLocal(App.TimeTrackingPeriodInWeeks);

            //Ge Activity Deviations 
            // only if activity fetch is successfull
            if (activities != null)
            {
                // The busy indicator is raised before the deviation sync, whose server call blocks
                // on .Result.
                await App.ShowBusyIndicator();
                // Called without an argument, so deviations are fetched from the server; a null
                // fetch keeps the local deviation table.
                await SyncActivityDeviations();
            }

            // insert into Sqlite DB only if activities and edocuments are successfully fetched.
            if (activities != null && electronicDocuments != null && studyElectronicDocuments != null)
            {
                // Clear old data
                DeleteActivityDataFromLocal();
                // Activities, electronic documents and study documents are cleared here;
                // additional fields are cleared later inside InsertActivityDataOffline, after it
                // has read the locked ones it must keep.
                DeleteStudyDataFromLocal();

                // Both document insert methods contain no await, so their tasks are already
                // complete when awaited and execution goes on without switching threads.
                await InsertElectronicDocsIntoSqlite(electronicDocuments).ConfigureAwait(false);
                await InsertStudyElectronicDocsIntoSqlite(studyElectronicDocuments).ConfigureAwait(false);
                // Inserts activity rows and their additional fields; canDeleteAllAdditionalFields
                // is true, so the additional-field table is cleared according to
                // hasEditedActivities before the new rows go in.
                await InsertActivityDataOffline(activities, hasEditedActivities, true);

                // The returned list is the one from the server, not rows read back from the
                // database.
                return activities;
            }

            return null;
        }

        /// <summary>
        /// Passes the activities on with hasEditedActivities true and the given tableName. The
        /// returned task is not awaited, so this method can return before the insert finishes; a
        /// null list does nothing.
        /// </summary>
        public static void GetActivitiesAndInsertIntoSqlite(TableName tableName, IEnumerable<ActivityModel> activities)
        {
            if (activities != null)
            {
                InsertActivitiesIntoSqlite(activities, true, tableName);
            }
        }

        /// <summary>
        /// Chooses what to refresh by tableName. Activity replaces all activity rows with the given
        /// list; ElectronicDocument refetches documents for the list and then removes activities
        /// whose sync log failed; ActivityAndDocument ignores the list and runs the full sync. Any
        /// other TableName value does nothing.
        /// </summary>
        public static async Task InsertActivitiesIntoSqlite(IEnumerable<ActivityModel> activities, bool hasEditedActivities, TableName tableName, IEnumerable<Log> syncLogs = null)
        {
            switch (tableName)
            {
                case TableName.Activity:
                    //Considering GetActivites always fetches all the activities, we are deleting all the records as a pre step.
                    App.Database.DeleteAllData<Activity>();
                    // Activity rows were all deleted just above; additional fields are cleared
                    // inside this call according to hasEditedActivities.
                    await InsertActivityDataOffline(activities, hasEditedActivities, true);
                    break;
                case TableName.ElectronicDocument:
                    // Each document table is replaced only when its list came back; a rejected
                    // token leaves both tables unchanged.
                    await GetEdocsAndInsertIntoSqlite(activities).ConfigureAwait(false);

                    // Remove the activities that failed to sync
                    if (syncLogs != null)
                    {
                        // Only failed entries matter; a successful log leaves its activity in
                        // place.
                        foreach (Log log in syncLogs)
                        {
                            if (!log.IsSuccess)
                            {
                                // OwnerCode is looked up as an activity code, so the failed
                                // activity's local row is removed after the documents were
                                // refreshed.
                                Activity activity = App.Database.GetDataActivity(log.OwnerCode);
                                App.Database.DeleteActivity(activity);
                            }
                        }
                    }
                    break;
                case TableName.ActivityAndDocument:
                    // The activities argument is not used on this path; the full sync fetches its
                    // own list and keeps locally locked field values.
                    await GetDataAndInsertIntoSqlite(true);
                    break;
            }
        }

        /// <summary>
        /// Adds rows without clearing any table first, unlike the Activity path of
        /// InsertActivitiesIntoSqlite; a null list does nothing.
        /// </summary>
        public static async Task InsertConflictedRecords(IEnumerable<ActivityModel> activities)
        {
            if (activities != null)
            {
                await InsertActivityDataForConflictedRecords(activities);
            }
        }

        /// <summary>
        /// Gets the activity details from local for a given activitycode.
        /// </summary>
        /// <param name="activityCode">activity code.</param>
        /// <returns>returns a activitymodel.</returns>
        public static ActivityModel GetActivityDetails(string activityCode)
        {
            // The lookup is by activity code; the additional fields are then read by the IncId and
            // SqlId pair stored on that row.
            Activity activity = App.Database.GetDataActivity(activityCode);
            if (activity == null)
            {
                return null;
            }

            var additionalFields = App.Database.GetDataActivityAdditionalFields(activity.ActivityIncId, activity.ActivitySqlId);

            // A null field list makes the whole result null, while an empty list gives a model
            // with no AvailableFields entries.
            if (additionalFields == null)
            {
                return null;
            }

            ObservableCollection<MemberContextDto> memberContextDtos = new ObservableCollection<MemberContextDto>();

            // Compared with GetActivityModel, this copy includes IsTrialRelatedToGEP and
            // AvailableFields but leaves out the core activity type and category fields. Key
            // passes ActivitySqlId through its string form to short.Parse, so a value outside
            // -32768 to 32767 throws OverflowException.
            ActivityModel activityModel = new ActivityModel
            {
                PrimaryCode = activity.PrimaryCode,
                PrimaryName = activity.PrimaryName,
                ParentActivityCode = activity.ParentActivityCode,
                ActivityStatus = activity.ActivityStatus,
                ActivityEarliestStartDate = activity.ActivityEarliestStartDate,
                ActivityEndDate = activity.ActivityEndDate,
                ActivityLatestEndDate = activity.ActivityLatestEndDate,
                ActivityScheduledEndDate = activity.ActivityScheduledEndDate,
                ActivityScheduledStartDate = activity.ActivityScheduledStartDate,
                ActivityStartDate = activity.ActivityStartDate,
                Comments = activity.Comments,
                IsOperator = activity.IsOperator,
                IsPrincipalInvestigator = activity.IsPrincipalInvestigator,
                IsTrialRelatedToGEP = activity.IsTrialRelatedToGEP,
                DisplayOrder = activity.DisplayOrder,
                Key = ModelKey.NewFrom(short.Parse(activity.ActivitySqlId.ToString()), activity.ActivityIncId),
                Id = activity.Id,
                IsAdhocEsmActivity = activity.IsAdhocEsmActivity,
                IsDoneInEsm=activity.IsDoneInEsm
            };

           
            // Stored ExtractName becomes DataSourceFieldCode again, reversing
            // BuildActivityAdditionalFields, which wrote the setting's FieldCode spelling into
            // ExtractName; values come back as the stored strings.
            foreach (var item in additionalFields)
            {
                memberContextDtos.Add(new MemberContextDto
                {
                    DataSourceFieldCode = item.ExtractName,
                    Value = item.FieldValue,
                    OldValue = item.OldValue,
                    TypeOfValue = item.TypeOfValue
                });
            }

            activityModel.AvailableFields = memberContextDtos;
            // Runs after the copy, so sentinel dates read from the database reach callers as null.
            NormalizeDateFields(activityModel);
            return activityModel;
        }

        /// <summary>
        /// Gets the offline additional field for a datasourcefieldcode and activity.
        /// </summary>
        /// <param name="activityCode">activitycode.</param>
        /// <param name="datasourceFieldCode">datsourcefieldcode.</param>
        /// <returns>returns additional field.</returns>
        public static ActivitiesAdditionalFields GetOfflineAdditionalField(string activityCode, string datasourceFieldCode)
        {
            // Returns null when no local activity has this code; otherwise the field lookup by
            // code, IncId and SqlId decides the result.
            Activity activity = App.Database.GetDataActivity(activityCode);
            if (activity != null)
            {
                return App.Database.GetDataActivitiesAdditionalField(datasourceFieldCode, activity.ActivityIncId, activity.ActivitySqlId);
            }

            return null;
        }

        /// <summary>
        /// Gets the offline activities for all activities available in local, unsynced edited activities will also be included.
        /// </summary>
        /// <returns>returns the offline activities.</returns>
        public static List<ActivityModel> GetActivitiesDataOffline()
        {
            // One model per local row, with no AvailableFields filled; an empty table gives an
            // empty list.
            List<ActivityModel> activityModels = new List<ActivityModel>();
            foreach (Activity activity in App.Database.GetDataActivities())
            {
                ActivityModel activityModel = GetActivityModel(activity);
                activityModels.Add(activityModel);
            }

            return activityModels;
        }

        /// <summary>
        /// Gets the activity model.
        /// </summary>
        /// <param name="activity">activity in the database.</param>
        /// <returns>returns the activitymodel.</returns>
        private static ActivityModel GetActivityModel(Activity activity)
        {
            // Builds the list form of an activity: core type and category fields are copied, while
            // IsTrialRelatedToGEP and additional fields are not. The same short.Parse range rule
            // as in GetActivityDetails applies to the key.
            ActivityModel activityModel = new ActivityModel
            {
                PrimaryCode = activity.PrimaryCode,
                PrimaryName = activity.PrimaryName,
                ParentActivityCode = activity.ParentActivityCode,
                ActivityStatus = activity.ActivityStatus,
                ActivityEarliestStartDate = activity.ActivityEarliestStartDate,
                ActivityEndDate = activity.ActivityEndDate,
                ActivityLatestEndDate = activity.ActivityLatestEndDate,
                ActivityScheduledEndDate = activity.ActivityScheduledEndDate,
                ActivityScheduledStartDate = activity.ActivityScheduledStartDate,
                ActivityStartDate = activity.ActivityStartDate,
                Comments = activity.Comments,
                Id = activity.Id,
                IsOperator = activity.IsOperator,
                IsPrincipalInvestigator = activity.IsPrincipalInvestigator,
                DisplayOrder = activity.DisplayOrder,
                Key = ModelKey.NewFrom(short.Parse(activity.ActivitySqlId.ToString()), activity.ActivityIncId),
                CoreActivityTypeCode = activity.CoreActivityTypeCode,
                CoreActivityTypeName = activity.CoreActivityTypeName,
                ActivityCategoryCode = activity.ActivityCategoryCode,
                ActivityCategoryName = activity.ActivityCategoryName,
                IsAdhocEsmActivity = activity.IsAdhocEsmActivity,
                IsDoneInEsm = activity.IsDoneInEsm
            };

            NormalizeDateFields(activityModel);
            return activityModel;
        }
        #endregion

        /// <summary>
        /// Gets the file to sync from local.
        /// </summary>
        /// <returns>returns the list of files to be synced.</returns>
        public static ObservableCollection<FileSyncStatusModel> GetFileToSyncOffline()
        {
            // Returns a new collection on each call, empty when the pending-file query gives null.
            // The Waiting label comes from the enum name, while the other three labels are literal
            // strings.
            ObservableCollection<FileSyncStatusModel> fileToBeSyncedModels = new ObservableCollection<FileSyncStatusModel>();

            IEnumerable<ElectronicDocument> filesToSync = App.Database.GetFilesPendingToSync();
            if (filesToSync != null)
            {
                foreach (var item in filesToSync)
                {
                    // FileUploadStatus is stored as an int on the document, so each case casts the
                    // enum member to compare.
                    switch (item.FileUploadStatus)
                    {
                        // NotStarted and Waiting are both shown as "Waiting". Any status value not
                        // listed in this switch is left out of the list entirely.
                        case (int)FileUploadStatus.NotStarted:
                        case (int)FileUploadStatus.Waiting:
                            fileToBeSyncedModels.Add(new FileSyncStatusModel
                            {
                                Id = item.Id,
                                FileName = item.ElectronicDocumentName,
                                FileUploadStatus = FileUploadStatus.Waiting.ToString()
                            });
                            break;
                        case (int)FileUploadStatus.Uploaded:
                            fileToBeSyncedModels.Add(new FileSyncStatusModel
                            {
                                Id = item.Id,
                                FileName = item.ElectronicDocumentName,
                                FileUploadStatus = "Uploaded"
                            });
                            break;
                        case (int)FileUploadStatus.Uploading:
                            fileToBeSyncedModels.Add(new FileSyncStatusModel
                            {
                                Id = item.Id,
                                FileName = item.ElectronicDocumentName,
                                FileUploadStatus = "Uploading"
                            });
                            break;
                        case (int)FileUploadStatus.Failed:
                            fileToBeSyncedModels.Add(new FileSyncStatusModel
                            {
                                Id = item.Id,
                                FileName = item.ElectronicDocumentName,
                                FileUploadStatus = "Failed"
                            });
                            break;
                    }
                }
            }

            return fileToBeSyncedModels;
        }

        /// <summary>
        /// Syncs the activity deviations by fecting them from esm and insert into local.
        /// In case of post deviation sync,Delete all deviations from sqlite and fetch from esm and insert local.
        /// </summary>
        /// <param name="esmSyncedDeviations">Optional, deviations already synced to ESM, if provided skip GetActivityDeviationsFromEsm().</param>
        public static async Task SyncActivityDeviations(IEnumerable<Deviation> esmSyncedDeviations = null)
        {
            // Deviations to write come either from the server or from the caller's already synced
            // list; the local table is cleared only when that list is non-null.
            IEnumerable<Deviation> deviations = null;

            //Get Invalid Deviations
            IEnumerable<Deviation> invalidDeviations = App.Database.GetPendingDeviationsToSync(true);

            // invalidDeviations was read just above, before the clear below, and is written back
            // after the server rows.
            if (esmSyncedDeviations == null)
            {
                // Blocks on the web call; a rejected token or a failed response yields null.
                deviations = GetActivityDeviationsFromEsm();
            }
            else
            {
                deviations = esmSyncedDeviations;
            }

            // A failed or rejected fetch gives null, and the local deviations are then kept.
            if (deviations == null)
            {
                return;
            }

            // Clears every Deviation row; only the server list and the invalid set read above are
            // written back.
            DeleteDeviationsFromLocal();

            // Server deviations are inserted before the preserved invalid ones. A null or empty
            // set of invalid ones is skipped without error.
            await InsertActivityDeviationsIntoSqlite(deviations);
            await InsertActivityDeviationsIntoSqlite(invalidDeviations);
        }

        /// <summary>
        /// Refreshes the four deviation lookup tables on a pool thread and returns true only when
        /// all four lists came back and were written. A missing or empty list, a rejected token,
        /// missing settings or an exception all give false.
        /// </summary>
        public static async Task<bool> GetDeviationSelectionItemsFromEsmToLocal()
        {
            bool isFetchingDeviationSelectionItemsSuccess = false;

            try
            { 
            // The lookup fetch blocks on .Result, so it runs on a pool thread rather than the
            // caller's.
            await Task.Run(async () =>
            {
                DeviationLookupItems deviationLookupValues = GetDeviationSelectionItems();
                if (deviationLookupValues != null && deviationLookupValues.DeviationCategories != null
                    && deviationLookupValues.DeviationDescriptions != null && deviationLookupValues.DeviationReasons != null
                    && deviationLookupValues.DeviationReferenceTypes != null)
                {
                    // The delete runs only when all four lists came back. A failed or empty server
                    // response maps to an item set without lists, and the tables are then kept.
                    App.Database.DeleteAllData<DeviationCategory>();
                    App.Database.DeleteAllData<DeviationDescription>();
                    App.Database.DeleteAllData<DeviationReason>();
                    App.Database.DeleteAllData<DeviationReferenceType>();

                    IEnumerable<DeviationCategory> deviationCategories = deviationLookupValues.DeviationCategories;
                    IEnumerable<DeviationDescription> deviationDescriptions = deviationLookupValues.DeviationDescriptions;
                    IEnumerable<DeviationReason> deviationReasons = deviationLookupValues.DeviationReasons;
                    IEnumerable<DeviationReferenceType> deviationReferenceTypes = deviationLookupValues.DeviationReferenceTypes;

                    App.Database.InsertDataIntoTable(deviationCategories);
                    App.Database.InsertDataIntoTable(deviationDescriptions);
                    App.Database.InsertDataIntoTable(deviationReasons);
                    App.Database.InsertDataIntoTable(deviationReferenceTypes);

                    // Set inside the lambda and read after the await, which completes only after
                    // the lambda finishes.
                    isFetchingDeviationSelectionItemsSuccess = true;
                }
            });

            return isFetchingDeviationSelectionItemsSuccess;
            }
            catch (Exception ex)
            {
                // Only exceptions reaching this level are logged here; those from the fetch itself
                // are logged in GetDeviationSelectionItems.
                Logger.AddRecordToLog(ex.ToString());
                return isFetchingDeviationSelectionItemsSuccess;
            }
        }
          
        /// <summary>
        /// Reloads the settings snapshot; call it after CommonHelper.ApplicationSettingData
        /// changes, since every fetch and field filter here reads the snapshot, not the source.
        /// </summary>
        public static void ResetApplicationSettings()
            {
                applicationSettingsModels = CommonHelper.ApplicationSettingData;
            }
        #region Private Methods

        /// <summary>
        /// Returns null for missing settings, a rejected token or any exception, which is logged. A
        /// null server response is not null here: it maps to an item set with all four lists null,
        /// which the caller also treats as failure.
        /// </summary>
        private static DeviationLookupItems GetDeviationSelectionItems()
        {
            try
            {
                if (!applicationSettingsModels.Any())
                {
                    return null;
                }
               string username = CommonHelper.GetStringValueFromAppProperties("UserName");
               string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");

                // new Guid(tokenId) throws when the stored token is missing or not a valid GUID;
                // the catch below turns that into null.
                SearchContext searchContext = new SearchContext(username, App.DeviceId, new Guid(tokenId));
                string dataToPost = JsonConvert.SerializeObject(searchContext);
                BELRAVELWebClient belravelClient = new BELRAVELWebClient();
                // The body is the serialized context string itself, not a JArray; .Result blocks
                // until the post finishes.
                DeviationLookupContext deviationLookupContext = belravelClient.PostDetails<DeviationLookupContext>("api/dataSync/getDeviationMasterData", dataToPost).Result;

                

                if (deviationLookupContext != null && deviationLookupContext.InvalidTokenId)
                {
                    return null;
                }
                return MapDeviationLookUpContextToSelectionItems(deviationLookupContext);
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Prepares server timesheet rows before they are stored. A row without
        /// TimeSheetCategoryCode keeps its status and copies it into OriginalActivityStatus; a row
        /// with one gets both status fields cleared. Every row then gets its day tasks through
        /// AssignActivityTasks. A null or empty list does nothing.
        /// </summary>
        private static void MapTimesheetActivities(List<TimeSheetActivity> timeTrackingActivities)
        {
            if (timeTrackingActivities != null && timeTrackingActivities.Any())
            {
                //Move activity status if there is no task assigned.
                foreach (TimeSheetActivity timesheetActivityModel in timeTrackingActivities)
                {
                    if (string.IsNullOrWhiteSpace(timesheetActivityModel.TimeSheetCategoryCode))
                    {
                        timesheetActivityModel.OriginalActivityStatus = timesheetActivityModel.ActivityStatus;
                    }
                    else
                    {
                        timesheetActivityModel.OriginalActivityStatus = string.Empty;
                        timesheetActivityModel.ActivityStatus = string.Empty;
                    }

                    AssignActivityTasks(timesheetActivityModel);
                }
            }
        }

        /// <summary>
        /// Makes sure Tasks exists, then picks the task rule by origin: rows not created on mobile
        /// may gain new tasks, rows created on mobile only have their existing tasks updated.
        /// </summary>
        private static void AssignActivityTasks(TimeSheetActivity timesheetActivityModel)
        {
            if (timesheetActivityModel.Tasks == null)
            {
                timesheetActivityModel.Tasks = new List<TimeSheetActivityTask>();
            }

            if (timesheetActivityModel.IsCreatedFromMobile == false)
            {
                AssignTimeSheetActivityTasks(timesheetActivityModel, true);
            }
            else
            {
                AssignTimeSheetActivityTasks(timesheetActivityModel, false);
            }
        }

        /// <summary>
        /// Aligns an activity's day tasks with the part of its timesheet period that the activity
        /// covers. Nothing happens unless both FromDate and ToDate are set. Each day in the span
        /// has its task's Date and TimesheetId set, and a missing task is added only when
        /// canCreateForEntireWeek is true. Example: if the period days are the 1st to the 7th, a
        /// start on the 3rd and an end on the 20th give start index 2 and end index -1, so the span
        /// is the 3rd to the 7th.
        /// </summary>
        internal static void AssignActivityTaskForEntireWeek(TimeSheetActivity timesheetActivityModel,bool canCreateForEntireWeek)
        {
            if (timesheetActivityModel.FromDate != default(DateTime) && timesheetActivityModel.ToDate != default(DateTime))
            {
                IEnumerable<DateTime> timesheetDates = TimesheetDateHelper.GetAllDatesBetween(new TimesheetInterval
                {
                    StartDate = timesheetActivityModel.FromDate,
                    EndDate = timesheetActivityModel.ToDate
                });


                List<DateTime> spanDates = new List<DateTime>();

                //Resetting Index
                int activityStartDateIndex = -1;
                // -1 means the date is null or falls outside the period; each index only serves as
                // a found flag for choosing a branch below.
                int activityEndDateIndex = -1;
                //Find activity start date within the timesheet dates
                if (timesheetActivityModel.ActivityStartDate.HasValue)
                {
                    // Contains matches the start's date, so a start date with a time part is still
                    // found in the period.
                    if (timesheetDates.Contains(timesheetActivityModel.ActivityStartDate.Value.Date))
                    {
                        var startDate = timesheetDates.Where(x => x.Date == timesheetActivityModel.ActivityStartDate.Value.Date).FirstOrDefault();
                        // The index is taken from a fresh array of the period days; later code
                        // only checks whether it is 0 or more.
                        activityStartDateIndex = Array.IndexOf(timesheetDates.ToArray(), startDate);
                    }
                }

                //Find activity end date within the timesheet dates
                if (timesheetActivityModel.ActivityEndDate.HasValue)
                {
                    if (timesheetDates.Contains(timesheetActivityModel.ActivityEndDate.Value.Date))
                    {
                        var endDate = timesheetDates.Where(x => x.Date == timesheetActivityModel.ActivityEndDate.Value.Date).FirstOrDefault();
                        activityEndDateIndex = Array.IndexOf(timesheetDates.ToArray(), endDate);
                    }
                }

                //Now span activity task dates from actual start date to end date
                if (activityStartDateIndex >= 0 && activityEndDateIndex >= 0)
                {
                    // Period days are compared by .Date against the start, but against the full
                    // end value, so a day equal to the end's date stays in the span even when the
                    // end has a time part.
                    spanDates = timesheetDates.Where(x => x.Date >= timesheetActivityModel.ActivityStartDate.Value.Date
                    && x.Date <= timesheetActivityModel.ActivityEndDate.Value).ToList();
                }
                else if (activityStartDateIndex >= 0 && activityEndDateIndex < 0)
                {
                    spanDates = timesheetDates.Where(x => x.Date >= timesheetActivityModel.ActivityStartDate.Value.Date).ToList();
                }
                else if (activityStartDateIndex < 0 && activityEndDateIndex >= 0)
                {
                    // Without a start inside the period, the span runs from the first period day
                    // up to the end.
                    spanDates = timesheetDates.Where(x => x.Date <= timesheetActivityModel.ActivityEndDate.Value).ToList();
                }
                else
                {
                    // Neither date lies inside the period, for example a start before it and an
                    // end after it or both dates null, so every period day is used.
                    spanDates = timesheetDates.ToList();
                }

                foreach (DateTime date in spanDates)
                {
                    // Matching uses exact DateTime equality with the period day, and .Value
                    // requires every existing task to have a Date.
                    TimeSheetActivityTask existingActivityTimesheetTask = timesheetActivityModel.Tasks.Where(x => x.Date.Value == date)
                      .FirstOrDefault();

                    // When tasks may not be created, a day without an existing task is skipped;
                    // otherwise a missing task is made and added to Tasks.
                    if (canCreateForEntireWeek || existingActivityTimesheetTask != null)
                    {
                        if (existingActivityTimesheetTask == null)
                        {
                            existingActivityTimesheetTask = new TimeSheetActivityTask();
                            timesheetActivityModel.Tasks.Add(existingActivityTimesheetTask);
                        }
                        existingActivityTimesheetTask.Date = date;
                        existingActivityTimesheetTask.TimesheetId = timesheetActivityModel.Id;
                    }
                }

                if (timesheetActivityModel.Tasks != null)
                {
                    // Tasks outside the span are kept; the list is replaced with a new list sorted
                    // by Date.
                    timesheetActivityModel.Tasks = timesheetActivityModel.Tasks.OrderBy(x => x.Date).ToList();
                }
            }
        }

        /// <summary>
        /// Turns a device position into a what3words address through the shared client. Returns the
        /// three words on success and an empty string when the API reports an error or any
        /// exception occurs, logging the details in both cases.
        /// </summary>
        internal static async Task<string> ConvertPositionTo3WordsLocation(Position position)
        {
            try
            {
                //initialise wrapper
                if (what3WordsApi == null)
                {
                    // Built once and kept in the static field, so the API key is read only on the
                    // first call.
                    what3WordsApi = new What3WordsV3(App.What3WordsApiKey);
                }
                //instantiate api call, supply coordinates from the location variable
                var threeWordAddressCall = what3WordsApi
                  .ConvertTo3WA(new what3words.dotnet.wrapper.models.Coordinates(position.Latitude, position.Longitude));

                //asynchronous call returns a 3 Word address
                APIResponse<what3words.dotnet.wrapper.models.Address> addressResponse = await threeWordAddressCall.RequestAsync();

                if (addressResponse.IsSuccessful)
                {
                    return addressResponse.Data.Words;
                }

                // The error code, name and message from the API response are logged, and the
                // method then falls through to the empty string.
                Logger.AddRecordToLog($"Error occurred from What3Word API, Error Code:{addressResponse.Error.Code}, Error: {addressResponse.Error.Error}, Error Message: {addressResponse.Error.Message}");
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog("Error occurred while fetching 3words from What3Word API, Error: " + ex.ToString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns false for a blank url, or when building the Uri or opening it throws, and logs
        /// the exception. True only means Device.OpenUri returned without throwing. The method
        /// contains no await, so the task it returns is already complete.
        /// </summary>
        internal static async Task<bool> TryOpenUrlWithInstalledApp(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                Xamarin.Forms.Device.OpenUri(new Uri(url));
                return true;
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog($"Error occurred while trying to open url {url} , Error: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Refreshes the timesheet lookups and timesheets for the given number of weeks. Each part
        /// is replaced only when its own fetch returned its lists. Returns true even when both
        /// fetches failed. Returns false only on an exception.
        /// </summary>
        public static async Task<bool> GetTimeSheetDataFromEsmToLocal(int numberOfWeeks)
        {
            try
            {
                //Get lookup and timesheet Data in parallel
                Task<TimeTrackingLookupContext> timeTrackingLookupContextTask = Task.Run(async () => await GetTimeTrackingLookupContext());
                // Both fetches start at once on pool threads; each catches and logs its own errors
                // and returns null on failure.
                Task<TimeTrackingDataContext> timeTrackingDataContextTask = Task.Run(async () => await GetTimeTrackingTimeSheets(numberOfWeeks));

                // Task.WaitAll blocks the calling thread until both fetches end, even though this
                // method is async.
                Task.WaitAll(timeTrackingLookupContextTask, timeTrackingDataContextTask);

                TimeTrackingLookupContext timeTrackingLookupContext = timeTrackingLookupContextTask.Result;
                TimeTrackingDataContext timeTrackingDataContext = timeTrackingDataContextTask.Result;

                //Insert Lookup
                // Each part is replaced only when its lists came back; a failed call keeps it.
                if (timeTrackingLookupContext != null && timeTrackingLookupContext.TimeTrackingCategories != null
                    && timeTrackingLookupContext.ActivityCategories != null && timeTrackingLookupContext.TypeOfActivities != null)
                {
                    // The three lookup tables are cleared and refilled together, only when all
                    // three lists came back.
                    App.Database.DeleteAllData<TimeTrackingCategory>();
                    App.Database.DeleteAllData<ActivityCategory>();
                    App.Database.DeleteAllData<TypeOfActivity>();

                    IEnumerable<TimeTrackingCategory> timeTrackingCategories = timeTrackingLookupContext.TimeTrackingCategories;
                    IEnumerable<ActivityCategory> activityCategories = timeTrackingLookupContext.ActivityCategories;
                    IEnumerable<TypeOfActivity> typeOfActivities = timeTrackingLookupContext.TypeOfActivities;

                    App.Database.InsertDataIntoTable(timeTrackingCategories);
                    App.Database.InsertDataIntoTable(activityCategories);
                    App.Database.InsertDataIntoTable(typeOfActivities);
                }
                //Insert Timesheet
                if (timeTrackingDataContext != null && timeTrackingDataContext.TimeSheetActivities != null)
                {
                    // All three timesheet tables are cleared together when TimeSheetActivities
                    // came back, even if it is empty.
                    App.Database.DeleteAllData<TimeSheetActivity>();
                    App.Database.DeleteAllData<TimesheetActivityModel>();
                    App.Database.DeleteAllData<TimeSheetActivityTask>();

                    // Must run before the insert: it sets the status fields and builds each row's
                    // Tasks on the objects passed to InsertTimesheetData.
                    MapTimesheetActivities(timeTrackingDataContext.TimeSheetActivities);


                    App.Database.InsertTimesheetData(timeTrackingDataContext.TimeSheetActivities);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, while the fetch methods log the full
                // ToString output.
                Logger.AddRecordToLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Posts a two-item JArray, the serialized request holding today's date and the week count,
        /// then the search context string, and returns the server's timesheets. A rejected token
        /// gives null. On an exception it is logged, and result is still null because it is only
        /// assigned after the post completes.
        /// </summary>
        private static async Task<TimeTrackingDataContext> GetTimeTrackingTimeSheets(int numberOfWeeks)
        {
            TimeTrackingDataContext result = null;

            try
            {
                //Search Context
                string searchObject = GetSearchContext();

                // Today's date at midnight; built from its parts, so its Kind is Unspecified
                // rather than Local as DateTime.Now.Date would be.
                DateTime currentDate = new DateTime(DateTime.Now.Date.Year, DateTime.Now.Date.Month, DateTime.Now.Date.Day);

                TimeTrackingDataContext timeTrackingData = new TimeTrackingDataContext
                {
                    CurrentDate = currentDate,
                    NumberOfWeeks = numberOfWeeks
                };

                var dataToPost = new JArray
                {
                    JsonConvert.SerializeObject(timeTrackingData),
                    searchObject
                };

                BELRAVELWebClient belravelClient = new BELRAVELWebClient();
                result = await belravelClient.PostDetails<TimeTrackingDataContext>("api/dataSync/getTimeTrackingTimeSheets", dataToPost);

               

                if (result != null && result.InvalidTokenId)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {

                Logger.AddRecordToLog(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Posts the search context string alone and returns the lookup lists; null for a rejected
        /// token or any logged exception.
        /// </summary>
        private static async Task<TimeTrackingLookupContext> GetTimeTrackingLookupContext()
        {
            TimeTrackingLookupContext result = null;
            try
            {
                //Search Context
                string searchObject = GetSearchContext();

                BELRAVELWebClient belravelClient = new BELRAVELWebClient();
                result = await belravelClient.PostDetails<TimeTrackingLookupContext>("api/dataSync/getTimeTrackingLookup", searchObject);

              

                if (result != null && result.InvalidTokenId)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {

                Logger.AddRecordToLog(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Posts the caller's search context together with the session search context as a two-item
        /// JArray; null for a rejected token or any logged exception.
        /// </summary>
        public static async Task<TimesheetActivitySearchResult> GetTimeTrackingSearchActivities(TimesheetActivitySearchContext timeSheetActivitySearchContext)
        {
            TimesheetActivitySearchResult result = null;
            try
            {
                //Search Context
                string searchObject = GetSearchContext();
                var dataToPost = new JArray
                {
                    JsonConvert.SerializeObject(timeSheetActivitySearchContext),
                    searchObject
                };

                BELRAVELWebClient belravelClient = new BELRAVELWebClient();
                result = await belravelClient.PostDetails<TimesheetActivitySearchResult>("api/dataSync/getTimeTrackingSearchActivities", dataToPost);

               

                if (result != null && result.InvalidTokenId)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {

                Logger.AddRecordToLog(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Same request shape as GetTimeTrackingSearchActivities, sent to the study activity search
        /// endpoint.
        /// </summary>
        public static async Task<EsmActivitySearchResult> SearchEsmActivities(EsmActivitySearchContext esmActivitySearchContext)
        {
            EsmActivitySearchResult result = null;
            try
            {
                //Search Context
                string searchObject = GetSearchContext();
                var dataToPost = new JArray
                {
                    JsonConvert.SerializeObject(esmActivitySearchContext),
                    searchObject
                };

                BELRAVELWebClient belravelClient = new BELRAVELWebClient();
                result = await belravelClient.PostDetails<EsmActivitySearchResult>("api/study/getEsmActivitySearchResults", dataToPost);

               

                if (result != null && result.InvalidTokenId)
                {
                    return null;
                }
            }
            catch (Exception ex)
            {

                Logger.AddRecordToLog(ex.ToString());
            }
            return result;
        }
        /// <summary>
        /// Serializes the session context shared by the timesheet and search calls. Returns null
        /// when no settings exist, and throws from new Guid when the stored token is missing or
        /// malformed; every caller here runs it inside its own try block.
        /// </summary>
        private static string GetSearchContext()
        {
            if (!applicationSettingsModels.Any())
            {
                return null;
            }

            string username = CommonHelper.GetStringValueFromAppProperties("UserName");
            string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");

            SearchContext searchContext = new SearchContext(username, App.DeviceId, new Guid(tokenId));

            return JsonConvert.SerializeObject(searchContext);
        }

        /// <summary>
        /// Converts the server lookup lists into table rows. A null context gives an item set with
        /// all four lists null. Each list is set only when the server list has items, so an empty
        /// server list also stays null. Categories, descriptions and reasons are sorted by Name;
        /// reference types keep the server order.
        /// </summary>
        private static DeviationLookupItems MapDeviationLookUpContextToSelectionItems(DeviationLookupContext deviationLookupContext)
        {
            DeviationLookupItems deviationLookupItems = new DeviationLookupItems();

            if (deviationLookupContext == null)
            {
                return deviationLookupItems;
            }

            // Map Deviation Context Categories
            if (deviationLookupContext.DeviationCategoryLookupList != null && deviationLookupContext.DeviationCategoryLookupList.Any())
            {
                List<DeviationCategory> deviationCategories = new List<DeviationCategory>();

                foreach (var lookupValue in deviationLookupContext.DeviationCategoryLookupList.OrderBy(x => x.Name).ToList())
                {

                    DeviationCategory deviationCategory = new DeviationCategory(lookupValue);
                    deviationCategories.Add(deviationCategory);
                }

                deviationLookupItems.DeviationCategories = deviationCategories;
            }

            //Map Deviations Descriptions
            if (deviationLookupContext.DeviationDescriptionLookupList != null && deviationLookupContext.DeviationDescriptionLookupList.Any())
            {
                List<DeviationDescription> deviationDescriptions = new List<DeviationDescription>();

                foreach (var lookupValue in deviationLookupContext.DeviationDescriptionLookupList.OrderBy(x => x.Name).ToList())
                {

                    DeviationDescription deviationDescription = new DeviationDescription(lookupValue);
                    deviationDescriptions.Add(deviationDescription);
                }

                deviationLookupItems.DeviationDescriptions = deviationDescriptions;
            }

            // Map Deviations Reasons
            if (deviationLookupContext.DeviationReasonLookupList != null && deviationLookupContext.DeviationReasonLookupList.Any())
            {
                List<DeviationReason> deviationReasons = new List<DeviationReason>();

                foreach (var lookupValue in deviationLookupContext.DeviationReasonLookupList.OrderBy(x => x.Name).ToList())
                {

                    DeviationReason deviationReason = new DeviationReason(lookupValue);
                    deviationReasons.Add(deviationReason);
                }

                deviationLookupItems.DeviationReasons = deviationReasons;
            }

            // Map Deviations Reference Type
            if (deviationLookupContext.DeviationReferenceTypeLookupList != null && deviationLookupContext.DeviationReferenceTypeLookupList.Any())
            {
                List<DeviationReferenceType> deviationReferenceTypes = new List<DeviationReferenceType>();
                // Reference types are not sorted, unlike the three lists above.
                foreach (var lookupValue in deviationLookupContext.DeviationReferenceTypeLookupList)
                {

                    DeviationReferenceType deviationReferenceType = new DeviationReferenceType(lookupValue);
                    deviationReferenceTypes.Add(deviationReferenceType);
                }

                deviationLookupItems.DeviationReferenceTypes = deviationReferenceTypes;
            }

            return deviationLookupItems;
        }

       

        /// <summary>
        /// Normalize the date fields i.e assiging null to min values for date columns in the Activity Model. 
        /// </summary>
        private static void NormalizeDateFields(ActivityModel activityModel)
        {
            // The first day of 1900 at midnight and DateTime's default value both mark an unset
            // date, and an exact match on either turns the field to null. A value on that 1900 day
            // with a nonzero time does not match and stays as it is.
            DateTime minDateLimitForSQLite = new DateTime(1900, 1, 1);
            DateTime defaultDateTime = new DateTime();

            // If Schedule End Date<1/1/1900> or Schedule End Date<01-01-0001>
            if (activityModel.ActivityScheduledEndDate == minDateLimitForSQLite || activityModel.ActivityScheduledEndDate == defaultDateTime)
            {
                activityModel.ActivityScheduledEndDate = null;
            }

            // If Schedule Start Date<1/1/1900> or Schedule Start Date<01-01-0001>
            if (activityModel.ActivityScheduledStartDate == minDateLimitForSQLite || activityModel.ActivityScheduledStartDate == defaultDateTime)
            {
                activityModel.ActivityScheduledStartDate = null;
            }

            // If End Date<1/1/1900> or End Date<01-01-0001>
            if (activityModel.ActivityEndDate == minDateLimitForSQLite || activityModel.ActivityEndDate == defaultDateTime)
            {
                activityModel.ActivityEndDate = null;
            }

            // If Earliest Start Date<1/1/1900> or Earliest Start Date<01-01-0001>
            if (activityModel.ActivityEarliestStartDate == minDateLimitForSQLite || activityModel.ActivityEarliestStartDate == defaultDateTime)
            {
                activityModel.ActivityEarliestStartDate = null;
            }

            // If Latest End Date<1/1/1900> or Latest End Date<01-01-0001>
            if (activityModel.ActivityLatestEndDate == minDateLimitForSQLite || activityModel.ActivityLatestEndDate == defaultDateTime)
            {
                activityModel.ActivityLatestEndDate = null;
            }

            // If Start Date<1/1/1900> or Start Date<01-01-0001>
            if (activityModel.ActivityStartDate == minDateLimitForSQLite || activityModel.ActivityStartDate == defaultDateTime)
            {
                activityModel.ActivityStartDate = null;
            }
        }
        #endregion

        #region API call
        /// <summary>
        /// Gets the activities for the selected application setting fields from ESM.
        /// </summary>
        /// <returns>returns the list of activities. If the token id is invalid, it returns null</returns>
        public static async Task<IEnumerable<ActivityModel>> GetActivities(bool hasEditedActivities)
        {
            // With no settings this returns an empty list rather than null, so
            // GetDataAndInsertIntoSqlite still continues. The web call blocks on .Result although
            // the method is async. A null response gives an empty list without a dialog.
            if (!applicationSettingsModels.Any())
            {
                return new List<ActivityModel>();
            }
            string username = CommonHelper.GetStringValueFromAppProperties("UserName");
            string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");

          
            // FieldsToUpdate lists every selected FieldCode for the server.
            SearchContext searchContext = new SearchContext(username, App.DeviceId, new Guid(tokenId))
            {
                FieldsToUpdate = applicationSettingsModels.Select(a => a.FieldCode).ToArray()
            };

            var dataToPost = new JArray
            {
                JsonConvert.SerializeObject(searchContext)
            };

            BELRAVELWebClient belravelClient = new BELRAVELWebClient();
            SyncResultModel syncResultModel = belravelClient.PostDetails<SyncResultModel>("api/study/getActivitiesWithSelectedFields", dataToPost).Result;

            if (syncResultModel != null && syncResultModel.InvalidTokenId)
            {
                return null;
            }

            // Only a response with an activity list updates the last synchronized time.
            if (syncResultModel != null && syncResultModel.Activities != null)
            {
                App.UpdateLastSynchronizedTime();
                return syncResultModel.Activities;
            }
            else if (syncResultModel != null)
            {
                // Log messages are joined with no separator and shown in one dialog; the method
                // then returns an empty list.
                StringBuilder errorMessage = new StringBuilder();

                foreach (Log item in syncResultModel.SyncLogs)
                {
                    errorMessage.Append(item.Message);
                }

                ErrorMessageDialog.ShowMessage(errorMessage.ToString());
            }

            return new List<ActivityModel>();
        }

            

        /// <summary>
        /// gets the electronic docs for the activities.
        /// </summary>
        /// <returns>returns Tuple: Item1: ElectronicDocument, Item2: StudyElectronicDocument</returns>
        private static Tuple<IEnumerable<ElectronicDocument>, IEnumerable<StudyElectronicDocument>> GetElectronicDocuments(IEnumerable<ActivityModel> activities)
        {
            // Fetches plain and study documents for the given activities by sending the same body
            // to two endpoints one after the other. A rejected token on either returns null for
            // both. Otherwise both lists are non-null: a null response gives an empty list, and a
            // response without documents gives an empty list plus its log messages, shown together
            // in one dialog.
            string username = CommonHelper.GetStringValueFromAppProperties("UserName");
            string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");

            SearchContext searchContext = new SearchContext(username, App.DeviceId, new Guid(tokenId));

            // Documents are requested by each activity's PrimaryCode; an empty activity list sends
            // an empty code array.
            searchContext.ActivityCodes = activities.Select(a => a.PrimaryCode).ToArray();
                  
            var dataToPost = new JArray
            {
                JsonConvert.SerializeObject(searchContext)
            };

            BELRAVELWebClient belravelClient = new BELRAVELWebClient();
            SyncResultModel syncResultModel = belravelClient.PostDetails<SyncResultModel>("api/study/getElectronicDocuments", dataToPost).Result;

            if (syncResultModel != null && syncResultModel.InvalidTokenId)
            {
                return null;
            }

            BELRAVELWebClient belravelClientStudy = new BELRAVELWebClient();
            // The study request is sent after the plain one, so a rejected token on the plain
            // endpoint returns before it is made.
            StudySyncResultModel studyDocsSyncResultModel = belravelClientStudy.PostDetails<StudySyncResultModel>("api/study/getStudiesElectronicDocuments", dataToPost).Result;

            if (studyDocsSyncResultModel != null && studyDocsSyncResultModel.InvalidTokenId)
            {
                return null;
            }

            IEnumerable<ElectronicDocument> electronicDocuments = null;
            IEnumerable<StudyElectronicDocument> studyElectronicDocuments = null;
            StringBuilder errorMessage = new StringBuilder();

            if (syncResultModel != null)
            {
                if (syncResultModel.Documents != null)
                {
                    electronicDocuments = syncResultModel.Documents;
                }
                else
                {
                    electronicDocuments = new List<ElectronicDocument>();
                    foreach (Log item in syncResultModel.SyncLogs)
                    {
                        errorMessage.Append(item.Message);
                    }
                }
            }
            else
            {
                 electronicDocuments = new List<ElectronicDocument>();
            }

            //Reading study documents.
            if (studyDocsSyncResultModel != null)
            {
                if (studyDocsSyncResultModel.Documents != null)
                {
                    studyElectronicDocuments = studyDocsSyncResultModel.Documents;
                }
                else
                {
                    studyElectronicDocuments = new List<StudyElectronicDocument>();
                    foreach (Log item in studyDocsSyncResultModel.SyncLogs)
                    {
                        errorMessage.Append(item.Message);
                    }
                }
            }
            else
            {
                studyElectronicDocuments = new List<StudyElectronicDocument>();
            }

            // One dialog covers failures from both endpoints.
            if (errorMessage.Length > 0)
            {
                ErrorMessageDialog.ShowMessage(errorMessage.ToString());
            }

            return new Tuple<IEnumerable<ElectronicDocument>, IEnumerable<StudyElectronicDocument>>
                (electronicDocuments, studyElectronicDocuments);
        }

        /// <summary>
        /// Returns null for a rejected token or any other failure; no settings gives an empty list.
        /// SyncActivityDeviations keeps the local deviations on a null result.
        /// </summary>
        public static IEnumerable<Deviation> GetActivityDeviationsFromEsm()
        {
            // With no settings the empty list counts as success in SyncActivityDeviations, which
            // then clears the local deviations and writes back only the invalid ones.
            if (!applicationSettingsModels.Any())
            {
                return new List<Deviation>();
            }
            string tokenId = CommonHelper.GetStringValueFromAppProperties("TokenId");
            string username = CommonHelper.GetStringValueFromAppProperties("UserName");

            SearchContext searchContext = new SearchContext(username, App.DeviceId, new Guid(tokenId));
            // The body is the serialized context itself; the web call blocks on .Result.
            string dataToPost = JsonConvert.SerializeObject(searchContext);

            BELRAVELWebClient belravelClient = new BELRAVELWebClient();
            SyncResultModel syncResultModel = belravelClient.PostDetails<SyncResultModel>("api/dataSync/getDeviations", dataToPost).Result;

           

            if (syncResultModel != null && syncResultModel.InvalidTokenId)
            {
                return null;
            }


            // A successful deviation fetch also updates the last synchronized time.
            if (syncResultModel != null && syncResultModel.Deviations != null)
            {
                App.UpdateLastSynchronizedTime();

                return syncResultModel.Deviations;
            }
            else if (syncResultModel != null)
            {
                StringBuilder errorMessage = new StringBuilder();

                foreach (Log item in syncResultModel.SyncLogs)
                {
                    errorMessage.Append(item.Message);
                }

                ErrorMessageDialog.ShowMessage(errorMessage.ToString());
            }

            // Reached for a null response or for one without deviations; the latter has already
            // shown its log messages.
            return null;
        }


        #endregion

        #region Delete Methods
        /// <summary>
        /// Clears activities and their electronic documents but not additional fields, which
        /// InsertActivityDataOffline clears after reading the locked ones.
        /// </summary>
        private static void DeleteActivityDataFromLocal()
        {
            App.Database.DeleteAllData<Activity>();
            App.Database.DeleteAllData<ElectronicDocument>();
        }

        private static void DeleteStudyDataFromLocal()
        {
            App.Database.DeleteAllData<StudyElectronicDocument>();
        }
        private static void DeleteDeviationsFromLocal()
        {
            App.Database.DeleteAllData<Deviation>();
        }

        #endregion

        #region Insert Methods

        /// <summary>
        /// Maps models to Activity rows and their additional fields, then writes them in two bulk
        /// inserts. Each row starts with IsEdited false. When hasEditedActivities is true, fields
        /// locked locally through DoNotUpdate are respected: the stored end date may replace the
        /// server's, and the row is marked edited. The method has no await and finishes
        /// synchronously.
        /// </summary>
        internal static async Task InsertActivityDataOffline(IEnumerable<ActivityModel> activitiesToInsert, bool hasEditedActivities, bool canDeleteAllAdditionalFields = true)
        {
            List<Activity> activityList = new List<Activity>();
            List<ActivitiesAdditionalFields> activitiesAdditionalFieldsList = new List<ActivitiesAdditionalFields>();

            foreach (ActivityModel activityViewModel in activitiesToInsert)
            {
                // An empty ParentActivityCode falls back to the PrimaryCode part before the first
                // '/': "A1/B2" gives "A1", and a code without '/' gives itself.
                Activity activity = new Activity
                {
                    IsAdhocEsmActivity = activityViewModel.IsAdhocEsmActivity,
                    IsDoneInEsm = activityViewModel.IsDoneInEsm,
                    ActivityIncId = activityViewModel.Key.IncId,
                    ActivitySqlId = activityViewModel.Key.SqlId,
                    PrimaryCode = activityViewModel.PrimaryCode,
                    PrimaryName = activityViewModel.PrimaryName,
                    ParentActivityCode = string.IsNullOrEmpty(activityViewModel.ParentActivityCode) ? activityViewModel.PrimaryCode.Split('/')[0] : activityViewModel.ParentActivityCode,
                    ActivityStatus = activityViewModel.ActivityStatus,
                    ActivityEarliestStartDate = activityViewModel.ActivityEarliestStartDate,
                    ActivityEndDate = activityViewModel.ActivityEndDate,
                    ActivityLatestEndDate = activityViewModel.ActivityLatestEndDate,
                    ActivityScheduledEndDate = activityViewModel.ActivityScheduledEndDate,
                    ActivityScheduledStartDate = activityViewModel.ActivityScheduledStartDate,
                    ActivityStartDate = activityViewModel.ActivityStartDate,
                    IsOperator = activityViewModel.IsOperator,
                    IsPrincipalInvestigator = activityViewModel.IsPrincipalInvestigator,
                    DisplayOrder = activityViewModel.DisplayOrder,
                    IsEdited = false,
                    IsTrialRelatedToGEP= activityViewModel.IsTrialRelatedToGEP,
                    CoreActivityTypeCode = activityViewModel.CoreActivityTypeCode,
                    CoreActivityTypeName = activityViewModel.CoreActivityTypeName,
                    ActivityCategoryCode = activityViewModel.ActivityCategoryCode,
                    ActivityCategoryName = activityViewModel.ActivityCategoryName
                };

                if (hasEditedActivities)
                {
                    var additionalFields = App.Database.GetDataActivityAdditionalFields(activityViewModel.ActivityIncId, activityViewModel.ActivitySqlId);

                    if (additionalFields != null)
                    {
                        // Only activities with at least one locked field are adjusted and marked
                        // edited.
                        if (additionalFields.Any(a => a.DoNotUpdate))
                        {
                           
                            // Checked if the Activity Status is already "Done"
                            var alreadyDoneStatus = additionalFields.FirstOrDefault(a => a.ExtractName.Equals("activitystatusname", StringComparison.OrdinalIgnoreCase) && a.DoNotUpdate);
                            // The end-date field is found whether or not it is locked; field names
                            // are matched ignoring case.
                            var doneDate = additionalFields.FirstOrDefault(a => a.ExtractName.Equals("activityenddate", StringComparison.OrdinalIgnoreCase));

                            // The stored end date wins only when the status field is locked and
                            // the end-date value parses exactly as a two-digit day, a two-digit
                            // month and a four-digit year separated by dashes.
                            if (alreadyDoneStatus!=null && doneDate != null && DateTime.TryParseExact(Convert.ToString(doneDate.FieldValue), "dd-MM-yyyy",CultureInfo.InvariantCulture,DateTimeStyles.None, out DateTime parsedEndDate))
                            {
                                // So the  Activity is Done Now
                                activity.ActivityEndDate = parsedEndDate;
                            }
                            else if (doneDate != null)
                            {
                                // Otherwise the lock flag on the end-date field object is cleared
                                // in memory; this object came from the lookup above.
                                doneDate.DoNotUpdate = false;
                            }

                            activity.IsEdited = true;
                        }
                    }
                }

                activityList.Add(activity);
                // Locked existing fields are filtered out of the new rows only when
                // hasEditedActivities is true.
                IEnumerable<ActivitiesAdditionalFields> activityAdditionalFields = BuildActivityAdditionalFields(activity, activityViewModel, applicationSettingsModels, hasEditedActivities);
                activitiesAdditionalFieldsList.AddRange(activityAdditionalFields);
            }

            // The clear runs after all rows are built, because BuildActivityAdditionalFields
            // reads existing locked fields from the table during the loop.
            if (canDeleteAllAdditionalFields)
            {
                // delete existing records based on boolean parameter "deleteAll" 
                // parameter value not equal true, means selectively delete BELRAVEL related activities
                App.Database.DeleteAllActivityAdditionalFields(hasEditedActivities);
            }

            // Activities go in before their additional fields, and each list is written in a
            // single call.
            App.Database.InsertAllActivities(activityList);
            App.Database.InsertAllDataActivitiesAdditionalFields(activitiesAdditionalFieldsList);
        }

        /// <summary>
        /// Writes server copies of conflicted activities without clearing any table. It copies
        /// fewer properties than InsertActivityDataOffline, with no IsDoneInEsm or type and
        /// category fields. It skips the end-date and edited-flag handling and always leaves out
        /// fields that are locked locally.
        /// </summary>
        private static async Task InsertActivityDataForConflictedRecords(IEnumerable<ActivityModel> activitiesToInsert)
        {
            List<Activity> activityList = new List<Activity>();

            List<ActivitiesAdditionalFields> activitiesAdditionalFieldsList = new List<ActivitiesAdditionalFields>();

            foreach (ActivityModel activityViewModel in activitiesToInsert)
            {
                Activity activity = new Activity
                {
                    IsAdhocEsmActivity = activityViewModel.IsAdhocEsmActivity,
                    ActivityIncId = activityViewModel.Key.IncId,
                    ActivitySqlId = activityViewModel.Key.SqlId,
                    PrimaryCode = activityViewModel.PrimaryCode,
                    PrimaryName = activityViewModel.PrimaryName,
                    ParentActivityCode = string.IsNullOrEmpty(activityViewModel.ParentActivityCode) ? activityViewModel.PrimaryCode.Split('/')[0] : activityViewModel.ParentActivityCode,
                    ActivityStatus = activityViewModel.ActivityStatus,
                    ActivityEarliestStartDate = activityViewModel.ActivityEarliestStartDate,
                    ActivityEndDate = activityViewModel.ActivityEndDate,
                    ActivityLatestEndDate = activityViewModel.ActivityLatestEndDate,
                    ActivityScheduledEndDate = activityViewModel.ActivityScheduledEndDate,
                    ActivityScheduledStartDate = activityViewModel.ActivityScheduledStartDate,
                    ActivityStartDate = activityViewModel.ActivityStartDate,
                    IsOperator = activityViewModel.IsOperator,
                    IsPrincipalInvestigator = activityViewModel.IsPrincipalInvestigator,
                    DisplayOrder = activityViewModel.DisplayOrder,
                    IsEdited = false,
                    IsTrialRelatedToGEP= activityViewModel.IsTrialRelatedToGEP
                };

                activityList.Add(activity);

                IEnumerable<ActivitiesAdditionalFields> activityAdditionalFields = BuildActivityAdditionalFields(activity, activityViewModel, applicationSettingsModels, true);
                activitiesAdditionalFieldsList.AddRange(activityAdditionalFields);
            }

            App.Database.InsertAllActivities(activityList);
            App.Database.InsertAllDataActivitiesAdditionalFields(activitiesAdditionalFieldsList);
        }

        /// <summary>
        /// Builds additional-field rows for one activity from its AvailableFields, keeping only
        /// fields that match a selected setting. With checkExisting, fields already locked in the
        /// database for the same IncId and SqlId are left out.
        /// </summary>
        private static IEnumerable<ActivitiesAdditionalFields> BuildActivityAdditionalFields(Activity activity, ActivityModel activityViewModel, IEnumerable<ApplicationSettingModel> applicationSettings, bool checkExisting)
        {
            // FieldCode and DataSourceFieldCode are compared ordinally, ignoring case.
            IEnumerable<MemberContextDto> fields = activityViewModel.AvailableFields.Where(a => applicationSettings.Any(b => b.FieldCode.Equals(a.DataSourceFieldCode, StringComparison.OrdinalIgnoreCase)));

            List<ActivitiesAdditionalFields> activitiesAdditionalFieldsList = new List<ActivitiesAdditionalFields>();
            if (checkExisting)
            {
                var existingAdditionalFields = App.Database.GetDataActivityAdditionalFields(activity.ActivityIncId, activity.ActivitySqlId).Where(a => a.DoNotUpdate);
                if (existingAdditionalFields != null && existingAdditionalFields.Any())
                {
                    // A field is dropped when its code matches the ExtractName of a locked row, so
                    // no new row is built from the server value for a locally locked field.
                    fields = fields.Where(a => !existingAdditionalFields.Any(b => b.ExtractName.Equals(a.DataSourceFieldCode, StringComparison.OrdinalIgnoreCase)));

                }
            }
            foreach (MemberContextDto availableField in fields)
            {
                // The setting is looked up again so the row takes its FieldCode spelling and
                // TypeOfValue: a server code "ActivityEndDate" matched by the setting
                // "activityenddate" is stored as "activityenddate".
                ApplicationSettingModel applicationSettingField = applicationSettings.FirstOrDefault(a => StringExtensions.Equals_InvariantCultureIgnoreCase(a.FieldCode, availableField.DataSourceFieldCode));
                if (applicationSettingField != null)
                {
                    // TypeOfValue comes from the setting, not from the server field.
                    ActivitiesAdditionalFields activitiesAdditionalFields = new ActivitiesAdditionalFields()
                    {
                        ActivityIncId = activityViewModel.Key.IncId,
                        ActivitySqlId = activityViewModel.Key.SqlId,
                        ExtractName = applicationSettingField.FieldCode,
                        FieldValue = Convert.ToString(availableField.Value),
                        OldValue = Convert.ToString(availableField.OldValue),
                        TypeOfValue = applicationSettingField.TypeOfValue
                    };
                    activitiesAdditionalFieldsList.Add(activitiesAdditionalFields);
                }
            }

            return activitiesAdditionalFieldsList;
        }
        /// <summary>
        /// Refetches documents for the given activities on a pool thread and replaces each document
        /// table whose list came back. Since GetElectronicDocuments returns either null or two
        /// non-null lists, both tables are replaced together or neither is. Null or empty input
        /// does nothing.
        /// </summary>
        private static async Task GetEdocsAndInsertIntoSqlite(IEnumerable<ActivityModel> activities)
        {
            if (activities == null || !activities.Any())
            {
                return;
            }

            IEnumerable<ElectronicDocument> electronicDocuments = null;
            IEnumerable<StudyElectronicDocument> studyElectronicDocuments = null;
                //fetch edocs from server
                await Task.Run(() =>
            {
                Tuple<IEnumerable<ElectronicDocument>, IEnumerable<StudyElectronicDocument>> edocs = GetElectronicDocuments(activities);

                if (edocs != null)
                {
                    electronicDocuments = edocs.Item1;
                    studyElectronicDocuments = edocs.Item2;
                }
            });

            if (electronicDocuments != null)
            {
                App.Database.DeleteAllData<ElectronicDocument>();
                await InsertElectronicDocsIntoSqlite(electronicDocuments).ConfigureAwait(false);
            }

            if (studyElectronicDocuments != null)
            {
                App.Database.DeleteAllData<StudyElectronicDocument>();
                await InsertStudyElectronicDocsIntoSqlite(studyElectronicDocuments).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Prepares server documents for storage and bulk-inserts them; an empty list does nothing.
        /// </summary>
        private static async Task InsertElectronicDocsIntoSqlite(IEnumerable<ElectronicDocument> electronicDocuments)
        {
            if (!electronicDocuments.Any())
            {
                return;
            }

            if (electronicDocuments != null && electronicDocuments.Any())
            {
                List<ElectronicDocument> electronicDocList = new List<ElectronicDocument>();

                foreach (ElectronicDocument electronicDocument in electronicDocuments)
                {
                    // Creator text is cut at the first '<', so "abc <x>" is stored as "abc " with
                    // its trailing space.
                    if (electronicDocument.Creator != null && electronicDocument.Creator.Contains("<"))
                    {
                        electronicDocument.Creator = electronicDocument.Creator.Split('<')[0];
                    }

                    // IsFileCheckOut is true whenever CheckOutBy has any text.
                    electronicDocument.IsFileCheckOut = !string.IsNullOrEmpty(electronicDocument.CheckOutBy);
                    electronicDocument.IsSyncPending = false;
                    // The owner key's IncId and SqlId are copied into the document's own id
                    // columns.
                    electronicDocument.ElectronicDocumentIncId = electronicDocument.OwnerKey.IncId;
                    electronicDocument.ElectronicDocumentSqlId = electronicDocument.OwnerKey.SqlId;
                    // Every server document starts as NotStarted and not pending, so
                    // GetFileToSyncOffline reports fresh documents as "Waiting".
                    electronicDocument.FileUploadStatus = (int)FileUploadStatus.NotStarted;

                    electronicDocList.Add(electronicDocument);
                }

                App.Database.InsertAllElectronicDocuments(electronicDocList);
            }
        }
        /// <summary>
        /// Study documents are stored as received; null or empty input does nothing.
        /// </summary>
        private static async Task InsertStudyElectronicDocsIntoSqlite(IEnumerable<StudyElectronicDocument> studyElectronicDocuments)
        {
            if (studyElectronicDocuments == null || !studyElectronicDocuments.Any())
            {
                return;
            }

            App.Database.InsertAllStudyElectronicDocuments(studyElectronicDocuments);
        }

        /// <summary>
        /// Adds rows without clearing the table, so a caller that replaces the deviations clears
        /// the table first, as SyncActivityDeviations does. Null or empty input does nothing.
        /// </summary>
        public static async Task InsertActivityDeviationsIntoSqlite(IEnumerable<Deviation> activityDeviations)
        {
            if (activityDeviations == null || !activityDeviations.Any())
            {
                return;
            }

            App.Database.InsertDataIntoTable(activityDeviations);
        }

        /// <summary>
        /// Assigns the activity tasks for the entire span i.e from timesheet start date till end date.
        /// </summary>
        /// <param name="timesheetActivityModel">timesheet activity model.</param>
        /// <param name="canCreateForEntireWeek">if set to <c>true</c> missing tasks are created.</param>
        private static void AssignTimeSheetActivityTasks(TimeSheetActivity timesheetActivityModel,bool canCreateForEntireWeek)
        {
            // The full period is used only when tasks may be created and the row
            // IsAddedExplicitly. Otherwise TimeSheetMobileSpanDates supplies the days and must not
            // be null, since ToList throws on null. A server row that was not added explicitly can
            // still gain new tasks, but only on its mobile days.
            List<DateTime> timesheetActivityDates = new List<DateTime>();

            if (canCreateForEntireWeek && timesheetActivityModel.IsAddedExplicitly)
            {
                //Create Entire Week Task Dates from FromDate to EndDate
                timesheetActivityDates = TimesheetDateHelper.GetAllDatesBetween(new TimesheetInterval
                {
                    StartDate = timesheetActivityModel.FromDate,
                    EndDate = timesheetActivityModel.ToDate
                }).ToList();
            }
            else
            {
                //Create tasks with mobile dates
                timesheetActivityDates = timesheetActivityModel.TimeSheetMobileSpanDates.ToList();
            }

            foreach (DateTime date in timesheetActivityDates)
            {
                // Exact DateTime equality with the day; .Value requires each existing task to have
                // a Date.
                TimeSheetActivityTask existingActivityTimesheetTask = timesheetActivityModel.Tasks.Where(x => x.Date.Value == date)
                    .FirstOrDefault();

                // Mobile-created rows only refresh tasks that already exist for a day; no task is
                // added.
                if (canCreateForEntireWeek || existingActivityTimesheetTask != null)
                {
                    if (existingActivityTimesheetTask == null)
                    {
                        existingActivityTimesheetTask = new TimeSheetActivityTask();
                        timesheetActivityModel.Tasks.Add(existingActivityTimesheetTask);
                    }

                    existingActivityTimesheetTask.Date = date;
                    existingActivityTimesheetTask.TimesheetId = timesheetActivityModel.Id;
                }
            }

            if (timesheetActivityModel.Tasks != null)
            {
                // Tasks not on any listed day are kept; the list is replaced by a copy sorted by
                // Date.
                timesheetActivityModel.Tasks = timesheetActivityModel.Tasks.OrderBy(x => x.Date).ToList();
            }
        }
        #endregion
    }
}
