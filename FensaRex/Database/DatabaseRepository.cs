/*
 * Keeps an app's local SQLite store behind one connection held in a static field, so every
 * instance and the static helpers share it. The constructor opens that connection through the
 * ISQLite dependency service, creates each missing table and stamps the schema version. The rest
 * of the class wraps single-table reads, inserts, updates and deletes, matching rows on natural
 * keys such as names, codes or IncId/SqlId pairs. It also sorts pending deviations and timesheets
 * into the sets to be synchronized. Most failures are shown in a dialog and logged; write methods
 * then rethrow, while read methods return null or false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FensaRex.DataContext;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Services.Contexts;
using Xamarin.Forms;

namespace FensaRex.Database
{
    public class DatabaseRepository
    {
        private const int databaseVersion = 0;
        /// <summary>
        /// Shared by all instances. Only DeleteAllData, DeleteFile, DeleteFiles and DeleteActivity
        /// take it; every other method uses the connection without locking.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Static, so it is shared by every repository instance. Constructing a second repository
        /// with another database name replaces the connection for all of them, and Dispose on any
        /// instance clears it for all.
        /// </summary>
        private static SQLite.SQLiteConnection database;

        /// <summary>
        /// Resolved in the constructor. GetTimesheetActivities takes a parameter with the same
        /// name, which hides this field inside that method.
        /// </summary>
        private ITimeTrackingDataService timeTrackingDataService;

        /// <summary>
        /// Must complete before any instance method is used. The order is fixed: connection first,
        /// then the service, then the tables, then the version stamp, because every later step goes
        /// through the static connection.
        /// </summary>
        public DatabaseRepository(string databaseName)
        {
            try
            {
                // The return value is ignored here. With a blank name and no earlier connection,
                // the field stays null, the first TableExists call throws, and the catch below
                // shows, logs and rethrows that error.
                SetDatabase(databaseName);

                timeTrackingDataService = DependencyService.Resolve<ITimeTrackingDataService>();

                // Each table is looked up by its type's name and created only when absent. Because
                // CreateTable is skipped for tables that already exist, a column added later to a
                // model class is not created here and has to be added separately, for example with
                // AddColumnToTable.
                if (!TableExists<User>(database))
                {
                    database.CreateTable<User>();
                }
                
                if (!TableExists<ApplicationSetting>(database))
                {
                    database.CreateTable<ApplicationSetting>();
                }
                
                if (!TableExists<ElectronicDocument>(database))
                {
                    database.CreateTable<ElectronicDocument>();
                }

                if (!TableExists<StudyElectronicDocument>(database))
                {
                    database.CreateTable<StudyElectronicDocument>();
                }

                if (!TableExists<Log>(database))
                {
                    database.CreateTable<Log>();
                }

                if (!TableExists<Activity>(database))
                {
                    database.CreateTable<Activity>();
                }

                if (!TableExists<ApplicationSettingModel>(database))
                {
                    database.CreateTable<ApplicationSettingModel>();
                }

                if (!TableExists<ActivitiesAdditionalFields>(database))
                {
                    database.CreateTable<ActivitiesAdditionalFields>();
                }

                if (!TableExists<DeviationCategory>(database))
                {
                    database.CreateTable<DeviationCategory>();

                }
                if (!TableExists<DeviationDescription>(database))
                {
                    database.CreateTable<DeviationDescription>();

                }
                if (!TableExists<DeviationReason>(database))
                {
                    database.CreateTable<DeviationReason>();

                }
                if (!TableExists<DeviationReferenceType>(database))
                {
                    database.CreateTable<DeviationReferenceType>();

                }
                if (!TableExists<Deviation>(database))
                {
                    database.CreateTable<Deviation>();
                }

                if (!TableExists<TimeTrackingCategory>(database))
                {
                    database.CreateTable<TimeTrackingCategory>();
                }

                if (!TableExists<TimeSheetActivity>(database))
                {
                    database.CreateTable<TimeSheetActivity>();
                }

                if (!TableExists<TimesheetActivityModel>(database))
                {
                    database.CreateTable<TimesheetActivityModel>();
                }

                if (!TableExists<TimeSheetActivityTask>(database))
                {
                    database.CreateTable<TimeSheetActivityTask>();
                }

                if (!TableExists<TypeOfActivity>(database))
                {
                    database.CreateTable<TypeOfActivity>();
                }

                if (!TableExists<ActivityCategory>(database))
                {
                    database.CreateTable<ActivityCategory>();
                }

                if (!TableExists<LoginResultContext>(database))
                {
                    database.CreateTable<LoginResultContext>();
                }

                // Runs last, so the version is only written once every table exists.
                UpgradeDatabaseIfNecessary();
            }
            catch (Exception ex)
            {
                // Any failure while building the store is shown, logged and rethrown, so
                // construction fails and no half-ready repository is handed out.
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns true when no connection is held after the call and false when one is. It is
        /// static, so it swaps the connection seen by every instance.
        /// </summary>
        public static bool SetDatabase(string databaseName)
        {
            Guard.ArgumentNotNull(databaseName, nameof(databaseName));

            // A name that is empty or only white space skips the connect step. The connection held
            // before is kept, and the returned flag then describes that earlier connection.
            if (!string.IsNullOrWhiteSpace(databaseName))
            {
                database = DependencyService.Get<ISQLite>().GetConnection(databaseName);
            }

            return (database == null);
        }

        /// <summary>
        /// Closes the shared connection and clears the field, so other instances lose it too. The
        /// null check makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (database != null)
            {
                database.Dispose();
                database = null;
            }
        }

        /// <summary>
        /// Plain insert with no duplicate check. A failure is logged and rethrown without a dialog.
        /// </summary>
        public void InsertDataApplicationSettingModel(ApplicationSettingModel applicationSettingModel)
        {
            try
            {
                database.Insert(applicationSettingModel);
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Adds a row without removing earlier ones. GetLogInContext reads back only the first row
        /// the table query yields, so when several rows are stored, only one of them is ever
        /// returned.
        /// </summary>
        public void InsertLogInContext(LoginResultContext loginResultContext)
        {
            try
            {
                database.Insert(loginResultContext);
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Any failure, including a missing table, gives null with no dialog or log.
        /// CurrentMobileDbVersion turns that null into version 0.
        /// </summary>
        public LoginResultContext GetLogInContext()
        {
            try
            {
                return database.Table<LoginResultContext>().FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Skips the insert when a user with the same UserName is already stored; that existing row
        /// is not updated. The whole table is loaded into memory and compared with ==, so the match
        /// is ordinal and case-sensitive.
        /// </summary>
        public void InsertDataUser(User user)
        {
            try
            {
                User userRow = database.Table<User>().ToList().Where(x => x.UserName == user.UserName).FirstOrDefault();

                if (userRow != null)
                {
                    return;
                }

                database.Insert(user);
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Upserts keyed by OwnerCode. If the batch holds two logs with the same owner, the first
        /// is inserted and the second updates it. UpdateLog catches its own errors, so a failed
        /// update neither stops the loop nor reaches the catch here.
        /// </summary>
        public void InsertDataLogs(IEnumerable<Log> logs)
        {
            try
            {

                foreach (Log log in logs)
                {
                    if (database.Table<Log>().Any(a => a.OwnerCode == log.OwnerCode))
                    {
                        UpdateLog(log);
                        continue;
                    }
                    database.Insert(log);
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        public void InsertDataElectronicDocument(ElectronicDocument electronicDocument)
        {
            try
            {
                // A stored document counts as the same one only when its name, IncId and SqlId all
                // match.
                var electronicDocumentExisting = database.Table<ElectronicDocument>()
                    .FirstOrDefault(a => a.ElectronicDocumentName == electronicDocument.ElectronicDocumentName
                                         && a.ElectronicDocumentIncId == electronicDocument.ElectronicDocumentIncId
                                         && a.ElectronicDocumentSqlId == electronicDocument.ElectronicDocumentSqlId);
                // A new document is inserted, and the method stops there.
                if (electronicDocumentExisting == null)
                {
                    database.Insert(electronicDocument);
                    return;
                }

                // Copies the fields listed below onto the stored row. ElectronicDocumentCode and
                // MimeTypeCode, which UpdateElectronicDocument does copy, are not among them, so
                // their stored values remain. The three key fields are written back unchanged,
                // since the row was found by them.
                electronicDocumentExisting.CheckInComments = electronicDocument.CheckInComments;
                electronicDocumentExisting.CheckOutBy = electronicDocument.CheckOutBy;
                electronicDocumentExisting.Creator = electronicDocument.Creator;
                electronicDocumentExisting.IsFileCheckOut = electronicDocument.IsFileCheckOut;
                electronicDocumentExisting.ShowInExtranet = electronicDocument.ShowInExtranet;
                electronicDocumentExisting.NotifyExtranetUser = electronicDocument.NotifyExtranetUser;
                electronicDocumentExisting.IsSyncPending = electronicDocument.IsSyncPending;
                electronicDocumentExisting.IsActiveDirectoryUser = electronicDocument.IsActiveDirectoryUser;
                electronicDocumentExisting.Extension = electronicDocument.Extension;
                electronicDocumentExisting.MimeTypeName = electronicDocument.MimeTypeName;
                electronicDocumentExisting.ElectronicDocumentIncId = electronicDocument.ElectronicDocumentIncId;
                electronicDocumentExisting.ElectronicDocumentSqlId = electronicDocument.ElectronicDocumentSqlId;
                electronicDocumentExisting.ElectronicDocumentName = electronicDocument.ElectronicDocumentName;
                electronicDocumentExisting.Content = electronicDocument.Content;
                electronicDocumentExisting.CreatedOn = electronicDocument.CreatedOn;
                electronicDocumentExisting.ModifiedOn = electronicDocument.ModifiedOn;
                database.Update(electronicDocumentExisting);
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Single insert with no duplicate check. A failure is shown, logged and rethrown.
        /// </summary>
        public void InsertDataActivitiesAdditionalFields(ActivitiesAdditionalFields activitiesAdditionalFields)
        {
            try
            {
                database.Insert(activitiesAdditionalFields);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Bulk insert with no duplicate check; rows already stored with the same content are added
        /// again.
        /// </summary>
        public void InsertAllActivities(IEnumerable<Activity> activities)
        {
            try
            {
                database.InsertAll(activities);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Bulk insert with no duplicate check, shown, logged and rethrown on failure.
        /// </summary>
        public void InsertAllDataActivitiesAdditionalFields(IEnumerable<ActivitiesAdditionalFields> activitiesAdditionalFieldsList)
        {
            try
            {
                database.InsertAll(activitiesAdditionalFieldsList);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Bulk insert with no matching on name or ids, unlike InsertDataElectronicDocument, which
        /// upserts.
        /// </summary>
        public void InsertAllElectronicDocuments(IEnumerable<ElectronicDocument> electronicDocuments)
        {
            try
            {
                database.InsertAll(electronicDocuments);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Bulk insert of study documents with no duplicate check.
        /// </summary>
        public void InsertAllStudyElectronicDocuments(IEnumerable<StudyElectronicDocument> studyElectronicDocuments)
        {
            try
            {
                database.InsertAll(studyElectronicDocuments);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Inserts nothing, and raises no error, when the collection is empty or no table named
        /// after T exists. A List argument binds to the single-item overload below, with T as the
        /// list type, because that is an identity conversion. To reach this overload, the argument
        /// must be typed as IEnumerable&lt;T&gt;.
        /// </summary>
        public void InsertDataIntoTable<T>(IEnumerable<T> tableData)
        {
            try
            {
                Guard.ArgumentNotNull(tableData, nameof(tableData));

                // The table is looked up on every call, by the simple name of T.
                bool tableExists = TableExists<T>(database);

                if (tableData != null && tableData.Any() && tableExists == true)
                {
                    database.InsertAll(tableData);
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Does nothing when no table is named after T. SaveWeeklyTrialActivityTimeSheet reads the
        /// object's Id right after this call, so whatever key the insert leaves on the object is
        /// what its tasks point at.
        /// </summary>
        public void InsertDataIntoTable<T>(T tableData)
        {
            try
            {
                Guard.ArgumentNotNull(tableData, nameof(tableData));

                bool tableExists = TableExists<T>(database);

                if (tableData != null && tableExists == true)
                {
                    database.Insert(tableData);
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Inserts the TimeSheetActivity items with Ids numbered by this method, followed by each
        /// item's tasks. A failure partway leaves the earlier items stored and is then shown,
        /// logged and rethrown.
        /// </summary>
        public void InsertTimesheetData(IEnumerable<TimeSheetActivity> timesheetActivityModels)
        {
            try
            {
                Guard.ArgumentNotNull(timesheetActivityModels, nameof(timesheetActivityModels));

                // The seed comes from the last row read from the TimesheetActivityModel table, not
                // from the TimeSheetActivity table that the items are inserted into. It is the
                // last row in read order, not the largest Id.
                var existingTimesheetActivityModel = database.Table<TimesheetActivityModel>().ToList().LastOrDefault();

                var id = 1;

                if (existingTimesheetActivityModel != null)
                {
                    // For example, if the last row has Id 7, three incoming items get 8, 9 and 10.
                    // With that table empty, numbering starts at 1.
                    id = existingTimesheetActivityModel.Id + 1;
                }

                foreach (var timesheetActivityModel in timesheetActivityModels)
                {
                    // Any Id already carried by the item is overwritten.
                    timesheetActivityModel.Id = id;

                    database.Insert(timesheetActivityModel);

                    // Runs after the parent insert so the tasks point at the Id written above.
                    timesheetActivityModel.Tasks.ForEach(x => x.TimesheetId = timesheetActivityModel.Id);

                    database.InsertAll(timesheetActivityModel.Tasks);

                    id++;
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Returns 0 when no login context is stored or reading it fails; otherwise it returns the
        /// version saved in that context.
        /// </summary>
        internal int CurrentMobileDbVersion()
        {
            var mobileDbVersion = 0;

            try
            {
                var loginResultContext = GetLogInContext();
                if (loginResultContext != null)
                {
                    mobileDbVersion = loginResultContext.CurrentLocalMobileDbVersion;
                }
            }
            catch (Exception)
            {
                mobileDbVersion = 0;
            }

            return mobileDbVersion;
        }

        /// <summary>
        /// Looks up a document by IncId, SqlId and name together, taken from the download context.
        /// Returns null when no row matches, and also on error after the dialog and log.
        /// </summary>
        public ElectronicDocument GetDataElectronicDocument(FileDownloadContext downloadContext)
        {
            try
            {
                Guard.ArgumentNotNull(downloadContext, nameof(downloadContext));

                return database.Table<ElectronicDocument>().FirstOrDefault(x => x.ElectronicDocumentIncId == downloadContext.ElectronicDocumentIncId && x.ElectronicDocumentSqlId == downloadContext.ElectronicDocumentSqlId && x.ElectronicDocumentName == downloadContext.ElectronicDocumentName);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the first study document matching both the study code and the document name, or
        /// null when none matches or the lookup fails.
        /// </summary>
        public StudyElectronicDocument GetStudyDataElectronicDocument(string studyCode, string studyElectronicDocumentName)
        {
            try
            {
                Guard.ArgumentNotNull(studyCode, nameof(studyCode));
                Guard.ArgumentNotNull(studyElectronicDocumentName, nameof(studyElectronicDocumentName));

                return database.Table<StudyElectronicDocument>().FirstOrDefault(x => x.StudyCode == studyCode && x.ElectronicDocumentName == studyElectronicDocumentName);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The code guard sits outside the try, so a null or empty code throws to the caller
        /// instead of returning null.
        /// </summary>
        public Activity GetDataActivity(string activityCode, int? primaryKey = null)
        {
            Guard.ArgumentNotNullOrEmpty(activityCode, nameof(activityCode));

            try
            {
                Activity dataRow;
                // A positive key wins and the code is ignored. For example, ("A1", 5) looks up Id
                // 5, while ("A1", null) or ("A1", 0) looks up PrimaryCode "A1".
                if (primaryKey != null && primaryKey > 0)
                {
                    dataRow = database.Table<Activity>().FirstOrDefault(x => x.Id == primaryKey);
                }
                else
                {
                    dataRow = database.Table<Activity>().FirstOrDefault(x => x.PrimaryCode == activityCode);
                }

                return dataRow;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Finds an activity by its IncId/SqlId pair; null when no row matches or on error.
        /// </summary>
        public Activity GetActivityByIncIdAndSqlId(int incId, int sqlId)
        {
            try
            {
                return database.Table<Activity>().FirstOrDefault(x => x.ActivityIncId == incId && x.ActivitySqlId == sqlId);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the first user with that device id, or null when none matches or on error.
        /// </summary>
        public User GetDataUserByDeviceId(string deviceId)
        {
            try
            {
                return database.Table<User>().Where(x => x.DeviceId == deviceId).FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Matches the user on the context's Email. A null context fails while the query is built,
        /// which ends as null after the dialog and log.
        /// </summary>
        public User GetDataUserByLoginContext(LoginResultContext loginResultContext)
        {
            try
            {
                return database.Table<User>().Where(x => x.Email == loginResultContext.Email).FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Loads the whole table and filters in memory. This lets ExtractName be compared through
        /// Equals_InvariantCultureIgnoreCase, which could not run as SQL.
        /// </summary>
        public ActivitiesAdditionalFields GetDataActivitiesAdditionalField(string additionalFieldCode, int activityIncId, int activitySqlId)
        {
            try
            {
                return database.Table<ActivitiesAdditionalFields>().ToList().Where(a => a.ActivityIncId == activityIncId && a.ActivitySqlId == activitySqlId && a.ExtractName.Equals_InvariantCultureIgnoreCase(additionalFieldCode)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Scans every category through GetDeviationCategories and returns the first exact,
        /// case-sensitive code match, or null. If that helper returned null, the Where call throws
        /// and the error ends up in the catch here.
        /// </summary>
        public DeviationCategory GetDeviationCategory(string deviationCategoryCode)
        {
            try
            {
                Guard.ArgumentNotNull(deviationCategoryCode, nameof(deviationCategoryCode));

                var deviationCategory = GetDeviationCategories()
                    .Where(x => x.CategoryCode == deviationCategoryCode).FirstOrDefault();

                if (deviationCategory != null)
                {
                    return deviationCategory;
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as GetDeviationCategory, applied to reference types by ReferenceTypeCode.
        /// </summary>
        public DeviationReferenceType GetDeviationReferenceType(string deviationReferenceCode)
        {
            try
            {
                Guard.ArgumentNotNull(deviationReferenceCode, nameof(deviationReferenceCode));

                var deviationReferenceType = GetDeviationReferenceTypes()
                    .Where(x => x.ReferenceTypeCode == deviationReferenceCode).FirstOrDefault();

                if (deviationReferenceType != null)
                {
                    return deviationReferenceType;
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as GetDeviationCategory, applied to reasons by ReasonCode.
        /// </summary>
        public DeviationReason GetDeviationReason(string deviationReasonCode)
        {
            try
            {
                Guard.ArgumentNotNull(deviationReasonCode, nameof(deviationReasonCode));

                var deviationReason = GetDeviationReasons()
                    .Where(x => x.ReasonCode == deviationReasonCode).FirstOrDefault();

                if (deviationReason != null)
                {
                    return deviationReason;
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// There is no catch here, so any error reaches the caller. CommonHelper.UserDetails must
        /// be set before the call. A stored time equal to default(DateTime) is read as never
        /// synchronized and gives null.
        /// </summary>
        public DateTime? GetLastSynchronizationTimeOfLoggedInUser()
        {
            var loggedInUser = database.Table<User>().ToList().Where(x => x.UserName == CommonHelper.UserDetails.UserName).FirstOrDefault();

            if (loggedInUser == null || loggedInUser.LastSyncronizedTime == default(DateTime))
            {
                return null;
            }

            return loggedInUser.LastSyncronizedTime;
        }

        /// <summary>
        /// Returns an unexecuted table query. It runs when the caller enumerates it, after this
        /// method has returned, so errors at that point are not caught here.
        /// </summary>
        public IEnumerable<ElectronicDocument> GetOfflineDocumentsByActivityId(int activityIncId, int activitySqlId)
        {
            Guard.ArgumentNotNull(activityIncId, nameof(activityIncId));
            Guard.ArgumentNotNull(activitySqlId, nameof(activitySqlId));

            try
            {
                // The document's IncId/SqlId pair is compared with the activity's pair.
                return database.Table<ElectronicDocument>().Where(x => x.ElectronicDocumentIncId == activityIncId && x.ElectronicDocumentSqlId == activitySqlId);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy query, like GetOfflineDocumentsByActivityId; query errors surface when the caller
        /// enumerates the result.
        /// </summary>
        public IEnumerable<StudyElectronicDocument> GetOfflineStudyDocumentsByStudyCode(string studyCode)
        {
            Guard.ArgumentNotNull(studyCode, nameof(studyCode));

            try
            {
                return database.Table<StudyElectronicDocument>().Where(n => n.StudyCode == studyCode);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the whole table as a lazy query, so each enumeration reads the table again.
        /// </summary>
        public IEnumerable<Activity> GetDataActivities()
        {
            try
            {
                return database.Table<Activity>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Overload that reads every activity and filters in memory. For the same code, it finds
        /// the same row as the two-argument overload does without a key.
        /// </summary>
        public Activity GetDataActivity(string activityCode)
        {
            try
            {
                return database.Table<Activity>().AsEnumerable().Where(item => item.PrimaryCode == activityCode).FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy whole-table query; each enumeration runs it again.
        /// </summary>
        public IEnumerable<ApplicationSettingModel> GetDataApplicationSettingModels()
        {
            try
            {
                return database.Table<ApplicationSettingModel>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The catch only shows the dialog; nothing is logged. The result is a lazy query, so later
        /// query errors are not caught here at all.
        /// </summary>
        public IEnumerable<ActivitiesAdditionalFields> GetDataActivityAdditionalFields(int activityIncId, int activitySqlId)
        {
            Guard.ArgumentNotNull(activityIncId, nameof(activityIncId));
            Guard.ArgumentNotNull(activitySqlId, nameof(activitySqlId));

            try
            {
                return database.Table<ActivitiesAdditionalFields>().Where(a => a.ActivityIncId == activityIncId && a.ActivitySqlId == activitySqlId);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
            }

            return null;
        }

        /// <summary>
        /// ToList runs the query inside the try, so query errors are handled here and the caller
        /// gets a finished list.
        /// </summary>
        public IEnumerable<ElectronicDocument> GetFilesPendingToSync()
        {
            try
            {
                return database.Table<ElectronicDocument>().Where(x => x.IsSyncPending).ToList();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy whole-table query used by the category lookup, the category-with-descriptions
        /// filter and the pending-deviation check.
        /// </summary>
        public IEnumerable<DeviationCategory> GetDeviationCategories()
        {
            try
            {
                return database.Table<DeviationCategory>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Keeps the categories that have at least one description visible for the given trial
        /// type. The filter is lazy, and while the result is enumerated, every category triggers
        /// its own description query.
        /// </summary>
        public IEnumerable<DeviationCategory> GetDeviationCategoriesWithDescriptions(bool isTrialTypeGEP)
        {
            try
            {
                return GetDeviationCategories()
                    .Where(category => GetDeviationCategoryDescriptions(category.CategoryCode, isTrialTypeGEP).Count() > 0);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy query returning every description of one category, with no trial-type filter.
        /// </summary>
        public IEnumerable<DeviationDescription> GetDeviationCategoryDescriptions(string deviationCategoryCode)
        {
            try
            {
                Guard.ArgumentNotNull(deviationCategoryCode, nameof(deviationCategoryCode));

                return database.Table<DeviationDescription>().Where(deviationDescription => deviationDescription.CategoryCode == deviationCategoryCode);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// A true flag keeps descriptions marked IsDisplayedInGEP, and false keeps those marked
        /// IsDisplayedInGLP. A description with both flags appears in both views, and one with
        /// neither appears in none.
        /// </summary>
        public IEnumerable<DeviationDescription> GetDeviationCategoryDescriptions(string deviationCategoryCode, bool isActivityTrialTypeRelatedToGEP)
        {
            try
            {
                Guard.ArgumentNotNull(deviationCategoryCode, nameof(deviationCategoryCode));

                var deviationCategoryDescriptions = GetDeviationCategoryDescriptions(deviationCategoryCode);

                IEnumerable<DeviationDescription> deviationCategoryDescriptionsBasedOnTrialType = null;

                if (isActivityTrialTypeRelatedToGEP)
                {
                    deviationCategoryDescriptionsBasedOnTrialType = deviationCategoryDescriptions.Where(deviationDescription => deviationDescription.IsDisplayedInGEP);
                }
                else
                {
                    deviationCategoryDescriptionsBasedOnTrialType = deviationCategoryDescriptions.Where(deviationDescription => deviationDescription.IsDisplayedInGLP);
                }

                return deviationCategoryDescriptionsBasedOnTrialType;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        public IEnumerable<DeviationReason> GetDeviationReasons()
        {
            try
            {
                return database.Table<DeviationReason>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        public IEnumerable<DeviationReferenceType> GetDeviationReferenceTypes()
        {
            try
            {
                return database.Table<DeviationReferenceType>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        public IEnumerable<Deviation> GetDeviations(string activityCode)
        {
            try
            {
                Guard.ArgumentNotNull(activityCode, nameof(activityCode));

                return database.Table<Deviation>().Where(x => x.ActivityCode == activityCode);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Splits the deviations awaiting synchronization into valid and invalid ones and returns
        /// one of the two sets. A deviation is valid only when its reference type, category,
        /// activity, description and reason all resolve and its Timing, DescriptionDetails and
        /// ReasonDetails are not blank. The first failed check sends it to the invalid list.
        /// </summary>
        public IEnumerable<Deviation> GetPendingDeviationsToSync(bool isInvalidDeviationsRequired)
        {
            var enabledPendingDeviations = new List<Deviation>();
            var disabledPendingDeviations = new List<Deviation>();

            try
            {
                // If this private lookup fails it returns null, the Any call below throws, and the
                // catch turns that into a null result.
                var pendingDeviations = GetPendingDeviationsToSync();

                // When nothing is pending the result is null, not an empty list, so callers must
                // handle null.
                if (!pendingDeviations.Any())
                {
                    return null;
                }

                // The three lookup tables are loaded once per call and then searched in memory for
                // every deviation.
                var deviationReferenceTypes = GetDeviationReferenceTypes().ToList();
                var deviationCategories = GetDeviationCategories().ToList();
                var deviationReasons = GetDeviationReasons().ToList();

                foreach (var pendingDeviation in pendingDeviations)
                {
                    var deviationReferenceType = deviationReferenceTypes
                                               .Where(x => x.ReferenceTypeCode == pendingDeviation.ReferenceTypeCode).FirstOrDefault();

                    if (deviationReferenceType == null)
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    var deviationCategory = deviationCategories
                                          .Where(x => x.CategoryCode == pendingDeviation.CategoryCode).FirstOrDefault();

                    if (deviationCategory == null)
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    // Uses the one-argument lookup by ActivityCode. A deviation whose activity is
                    // not stored is marked invalid.
                    var deviationActivity = GetDataActivity(pendingDeviation.ActivityCode);

                    if (deviationActivity == null)
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    // The activity's trial type decides which descriptions count as valid. The
                    // same DescriptionCode can pass for an activity of one trial type and fail for
                    // another.
                    var isTrialTypeRelatedToGEP = deviationActivity.IsTrialRelatedToGEP;

                    var deviationCategoryDescriptions = GetDeviationCategoryDescriptions(deviationCategory.CategoryCode, isTrialTypeRelatedToGEP)
                                                        .ToList();

                    var deviationDescription = deviationCategoryDescriptions
                                             .Where(x => x.DescriptionCode == pendingDeviation.DescriptionCode).FirstOrDefault();

                    if (deviationDescription == null)
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    var deviationReason = deviationReasons
                                        .Where(x => x.ReasonCode == pendingDeviation.ReasonCode).FirstOrDefault();

                    if (deviationReason == null)
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    // Blank means null, empty or white space. Any one blank field makes the
                    // deviation invalid, even when all its lookups resolve.
                    if (string.IsNullOrWhiteSpace(pendingDeviation.Timing) ||
                       string.IsNullOrWhiteSpace(pendingDeviation.DescriptionDetails) ||
                       string.IsNullOrWhiteSpace(pendingDeviation.ReasonDetails))
                    {
                        disabledPendingDeviations.Add(pendingDeviation);
                        continue;
                    }

                    enabledPendingDeviations.Add(pendingDeviation);
                }

                // Only the returned list gets its keys filled in memory; nothing is written back
                // to the store, and the other list is dropped.
                if (isInvalidDeviationsRequired)
                {
                    UpdateDeviationKeys(disabledPendingDeviations);
                    return disabledPendingDeviations;
                }

                UpdateDeviationKeys(enabledPendingDeviations);
                return enabledPendingDeviations;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads all stored timesheet activities and tasks and hands them to the given service,
        /// which builds the result for the interval. The parameter hides the
        /// timeTrackingDataService field of the same name.
        /// </summary>
        public IEnumerable<TimeSheetActivity> GetTimesheetActivities(TimesheetInterval timesheetInterval,
                                                                     ITimeTrackingDataService timeTrackingDataService,
                                                                     ref int maxTimeSheetId,
                                                                     bool isDeletedActivitiesRequired = false)
        {
            try
            {
                List<TimeSheetActivity> timesheetActivities = database.Table<TimeSheetActivity>().ToList();

                if (timesheetActivities.Any())
                {
                    // maxTimeSheetId is written only when at least one row exists. With an empty
                    // table, the caller's value stays as it was.
                    maxTimeSheetId = timesheetActivities.Max(item => item.Id);

                    var timesheetActivityTasks = database.Table<TimeSheetActivityTask>().ToList();

                    return timeTrackingDataService.GetTimesheetActivities(timesheetActivities, isDeletedActivitiesRequired, timesheetInterval, timesheetActivityTasks);
                }

                // An empty table gives an empty list, not null; null is only returned after an
                // error.
                return new List<TimeSheetActivity>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// A null or blank code returns the whole table as a lazy query. Otherwise every row is
        /// loaded and filtered in memory by an exact, case-sensitive match on
        /// TimeSheetCoreActivityTypeCode.
        /// </summary>
        public IEnumerable<TimeTrackingCategory> GetTimeTrackingCategories(string coreActivityCode = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(coreActivityCode))
                {
                    return database.Table<TimeTrackingCategory>();
                }

                return database.Table<TimeTrackingCategory>()
                               .ToList()
                               .Where(x => x.TimeSheetCoreActivityTypeCode == coreActivityCode);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Collects the modified timesheet activities to synchronize, merging rows that share
        /// FromDate, ToDate, ActivityCode and TimeSheetCategoryCode into one entry, with the
        /// modified tasks attached. Task hours are then normalized, and the result is ordered by
        /// ModifiedOn.
        /// </summary>
        public IEnumerable<TimeSheetActivity> GetPendingTimesheetActivitiesToSync()
        {
            try
            {
                // Works on an in-memory copy of every row flagged IsModified; unmodified rows and
                // their tasks are never looked at.
                var modifiedTimeSheetActivities = new List<TimeSheetActivity>(database.Table<TimeSheetActivity>().ToList().Where(x => x.IsModified).ToList());

                var pendingTimesheetActivitiesToSync = new List<TimeSheetActivity>();

                foreach(var timeSheetActivity in modifiedTimeSheetActivities)
                {
                    // Skips a row whose key is already represented. The first row met with a given
                    // key stands for the whole group.
                    var activity = pendingTimesheetActivitiesToSync.Find(x => x.FromDate == timeSheetActivity.FromDate && 
                                                                              x.ToDate == timeSheetActivity.ToDate && 
                                                                              x.ActivityCode == timeSheetActivity.ActivityCode && 
                                                                              x.TimeSheetCategoryCode == timeSheetActivity.TimeSheetCategoryCode);

                    if(activity != null)
                    {
                        continue;
                    }

                    var repeatedActivities = modifiedTimeSheetActivities.Where(x => x.FromDate == timeSheetActivity.FromDate &&
                                                                                  x.ToDate == timeSheetActivity.ToDate &&
                                                                                  x.ActivityCode == timeSheetActivity.ActivityCode &&
                                                                                  x.TimeSheetCategoryCode == timeSheetActivity.TimeSheetCategoryCode).ToList();

                    // A row with a unique key carries all of its own modified tasks.
                    if(repeatedActivities.Any() && repeatedActivities.Count == 1)
                    {
                        var tasks = database.Table<TimeSheetActivityTask>().ToList().Where(x => x.TimesheetId == timeSheetActivity.Id && x.IsModified == true).ToList();
                        timeSheetActivity.Tasks = tasks;
                        pendingTimesheetActivitiesToSync.Add(timeSheetActivity);
                    }
                    else if(repeatedActivities.Any() && repeatedActivities.Count > 1)
                    {
                        // A row whose key is shared. For example, if rows 3 and 5 share a key and
                        // row 3 comes first, row 3 is returned carrying the first modified task of
                        // row 3 and the first of row 5, and row 5 is skipped later. Any further
                        // modified tasks of either row are not attached.
                        var existingTimeSheetActivityTasks = new List<TimeSheetActivityTask>();

                        foreach(var repeatedActivity in repeatedActivities)
                        {
                            // Takes at most one modified task per row. The whole task table is
                            // loaded again for every row in the group.
                            var task = database.Table<TimeSheetActivityTask>().ToList().Where(x => x.TimesheetId == repeatedActivity.Id && x.IsModified == true).FirstOrDefault();
                            if(task != null)
                            {
                                existingTimeSheetActivityTasks.Add(task);
                            }
                        }

                        timeSheetActivity.Tasks = existingTimeSheetActivityTasks;
                        pendingTimesheetActivitiesToSync.Add(timeSheetActivity);
                    }

                }

                // Converts each WorkingHours and TravelTime value to a time string and back. The
                // values sent are therefore those that survive that round trip through
                // TimesheetDateHelper, not the raw stored decimals. Null values are left null.
                foreach (var timeSheetActivity in pendingTimesheetActivitiesToSync)
                {
                    foreach (var task in timeSheetActivity.Tasks)
                    {
                        if (task.WorkingHours != null)
                        {
                            var workingHours = TimesheetDateHelper.GetTimeStringFromDecimal(task.WorkingHours.Value);
                            task.WorkingHours = TimesheetDateHelper.GetDecimalFromTimeString(workingHours);
                        }

                        if (task.TravelTime != null)
                        {
                            var travelTime = TimesheetDateHelper.GetTimeStringFromDecimal(task.TravelTime.Value);
                            task.TravelTime = TimesheetDateHelper.GetDecimalFromTimeString(travelTime);
                        }
                    }
                }

                // Oldest change first, by the representative row's ModifiedOn.
                return pendingTimesheetActivitiesToSync.OrderBy(x => x.ModifiedOn).ToList();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Finds the stored log by OwnerCode and copies Message and IsSuccess onto it. When no row
        /// matches, the dereference throws. That error, like any other here, is shown and logged
        /// but not rethrown, so callers see no failure.
        /// </summary>
        public void UpdateLog(Log existingLog)
        {
            try
            {
                var dataRow = database.Table<Log>().FirstOrDefault(x => x.OwnerCode == existingLog.OwnerCode);
                dataRow.OwnerCode = existingLog.OwnerCode;
                dataRow.Message = existingLog.Message;
                dataRow.IsSuccess = existingLog.IsSuccess;
                database.Update(dataRow);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }
        }

        /// <summary>
        /// Rewrites a stored document, found by IncId, SqlId and name, with every field listed
        /// below. A missing row throws here and the error is rethrown after the dialog and log.
        /// </summary>
        public void UpdateElectronicDocument(ElectronicDocument existingDocument)
        {
            try
            {
                var existingElectronicDocument = database.Table<ElectronicDocument>().FirstOrDefault(x => x.ElectronicDocumentIncId == existingDocument.ElectronicDocumentIncId && x.ElectronicDocumentSqlId == existingDocument.ElectronicDocumentSqlId && x.ElectronicDocumentName == existingDocument.ElectronicDocumentName);
                existingElectronicDocument.ElectronicDocumentCode = existingDocument.ElectronicDocumentCode;
                existingElectronicDocument.Creator = existingDocument.Creator;
                existingElectronicDocument.CreatedOn = existingDocument.CreatedOn;
                existingElectronicDocument.ModifiedOn = existingDocument.ModifiedOn;
                existingElectronicDocument.ElectronicDocumentName = existingDocument.ElectronicDocumentName;
                existingElectronicDocument.IsFileCheckOut = existingDocument.IsFileCheckOut;
                existingElectronicDocument.Extension = existingDocument.Extension;
                existingElectronicDocument.MimeTypeCode = existingDocument.MimeTypeCode;
                existingElectronicDocument.MimeTypeName = existingDocument.MimeTypeName;
                existingElectronicDocument.IsSyncPending = existingDocument.IsSyncPending;
                existingElectronicDocument.ShowInExtranet = existingDocument.ShowInExtranet;
                existingElectronicDocument.NotifyExtranetUser = existingDocument.NotifyExtranetUser;
                existingElectronicDocument.Content = existingDocument.Content;
                existingElectronicDocument.CheckOutBy = existingDocument.CheckOutBy;
                existingElectronicDocument.ElectronicDocumentIncId = existingDocument.ElectronicDocumentIncId;
                existingElectronicDocument.ElectronicDocumentSqlId = existingDocument.ElectronicDocumentSqlId;
                existingElectronicDocument.CheckInComments = existingDocument.CheckInComments;
                database.Update(existingElectronicDocument);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Only Content is replaced on the stored study document; every other column stays as it
        /// was. A missing row throws, and the error is rethrown.
        /// </summary>
        public void UpdateStudyElectronicDocument(StudyElectronicDocument existingDocument)
        {
            try
            {
                var existingElectronicDocument = database.Table<StudyElectronicDocument>().FirstOrDefault(x =>  x.StudyCode == existingDocument.StudyCode && x.ElectronicDocumentName == existingDocument.ElectronicDocumentName);
                existingElectronicDocument.Content = existingDocument.Content;
                database.Update(existingElectronicDocument);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Finds the stored activity by PrimaryCode, always marks it IsEdited, and copies the
        /// dates, status and update flag. Returns false on any error, including when no row
        /// matches.
        /// </summary>
        public bool UpdateActivity(Activity activity)
        {
            try
            {
                var existingActivity = database.Table<Activity>().FirstOrDefault(x => x.PrimaryCode == activity.PrimaryCode);

                existingActivity.IsEdited = true;
                existingActivity.ActivityEndDate = activity.ActivityEndDate;
                existingActivity.ActivityStartDate = activity.ActivityStartDate;
                existingActivity.ActivityLatestEndDate = activity.ActivityLatestEndDate;
                existingActivity.ActivityScheduledEndDate = activity.ActivityScheduledEndDate;
                existingActivity.IsMarkedForUpdate = activity.IsMarkedForUpdate;
                existingActivity.ActivityScheduledStartDate = activity.ActivityScheduledStartDate;
                existingActivity.ActivityStatus = activity.ActivityStatus;
                database.Update(existingActivity);
                return true;

            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Reads the end date and status from the model's AvailableFields by their field codes.
        /// Returns false when a field is missing, duplicated or unparsable, or when no stored
        /// activity has the model's PrimaryCode.
        /// </summary>
        public bool UpdateActivityModel(ActivityModel activityModel)
        {
            try
            {
                var existingActivity = database.Table<Activity>().FirstOrDefault(x => x.PrimaryCode == activityModel.PrimaryCode);

                existingActivity.IsEdited = true;

                // Single needs exactly one field with this code; zero or several make it throw,
                // and the method returns false.
                var activityEndDate = activityModel.AvailableFields.Single(a => a.DataSourceFieldCode == "activityenddate");
                if (!string.IsNullOrEmpty(Convert.ToString(activityEndDate.Value)))
                {
                    // Expects day, month and four-digit year separated by hyphens. Any other shape
                    // throws a FormatException, which ends as false. A null or empty value clears
                    // the end date instead.
                    existingActivity.ActivityEndDate = DateTime.ParseExact(activityEndDate.Value.ToString(), "dd-MM-yyyy", null);
                }
                else
                {
                    existingActivity.ActivityEndDate = null;
                }

                // Again exactly one field is required. A null value is stored as an empty status
                // string.
                var activityStatusName = activityModel.AvailableFields.Single(a => a.DataSourceFieldCode == "activitystatusname");
                existingActivity.ActivityStatus = Convert.ToString(activityStatusName.Value);
                database.Update(existingActivity);
                return true;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Updates each model in turn. The per-item results are ignored, so this returns true even
        /// when some items failed; each of those failures has already shown its own dialog.
        /// </summary>
        internal bool UpdateActivityModels(List<ActivityModel> trialActivities)
        {
            try
            {
                Guard.ArgumentNotNull(trialActivities, nameof(trialActivities));

                foreach (var trialActivity in trialActivities)
                {
                    UpdateActivityModel(trialActivity);
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Upserts one additional field keyed by activity IncId, SqlId and ExtractName ignoring
        /// case. A new field is inserted as given, and a failure is rethrown after the dialog and
        /// log.
        /// </summary>
        public void UpdateActivityAdditionalField(ActivitiesAdditionalFields activityAdditionalField)
        {
            try
            {
                // Lower-casing both sides of ExtractName lets the match run in SQL while ignoring
                // case, the same as in GetAdditionalField.
                var existingActivityAdditionalField = database.Table<ActivitiesAdditionalFields>()
                                                              .FirstOrDefault(a => a.ActivityIncId == activityAdditionalField.ActivityIncId && activityAdditionalField.ActivitySqlId == a.ActivitySqlId && a.ExtractName.ToLower() == activityAdditionalField.ExtractName.ToLower());

                if (existingActivityAdditionalField != null)
                {
                    existingActivityAdditionalField.ExtractName = activityAdditionalField.ExtractName;
                    existingActivityAdditionalField.FieldValue = activityAdditionalField.FieldValue;
                    existingActivityAdditionalField.DoNotUpdate = activityAdditionalField.DoNotUpdate;
                    existingActivityAdditionalField.TypeOfValue = activityAdditionalField.TypeOfValue;
                    existingActivityAdditionalField.IsEdited = activityAdditionalField.IsEdited;
                    existingActivityAdditionalField.IgnoreConflict = activityAdditionalField.IgnoreConflict;

                    // Only for the field named activityenddate, in any casing, the stored OldValue
                    // is cleared instead of copied.
                    if (activityAdditionalField.ExtractName.ToLower() == "activityenddate")
                    {
                        existingActivityAdditionalField.OldValue = string.Empty;
                    }
                    else
                    {
                        existingActivityAdditionalField.OldValue = activityAdditionalField.OldValue;
                    }

                    database.Update(existingActivityAdditionalField);
                }
                else
                {
                    database.Insert(activityAdditionalField);
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Records the upload status of the document with this row Id. No matching row means
        /// nothing is written.
        /// </summary>
        public void UpdateFileSyncStatus(int fileId, FileUploadStatus status)
        {
            try
            {
                var dataRow = database.Table<ElectronicDocument>().FirstOrDefault(x => x.Id == fileId);

                if (dataRow != null)
                {
                    dataRow.FileUploadStatus = (int)status;

                    // Only the Uploaded status clears IsSyncPending. Other statuses keep the flag
                    // as it was, so the file stays in GetFilesPendingToSync.
                    if (dataRow.FileUploadStatus == (int)FileUploadStatus.Uploaded)
                    {
                        dataRow.IsSyncPending = false;
                    }

                    database.Update(dataRow);
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        public ActivitiesAdditionalFields GetAdditionalField(string fieldCode, int activityIncId, int activitySqlId)
        {
            try
            {
                // Lower-cased on both sides, which SQL can run, so the code matches ignoring case.
                return database.Table<ActivitiesAdditionalFields>().FirstOrDefault(a => a.ActivityIncId == activityIncId && activitySqlId == a.ActivitySqlId && a.ExtractName.ToLower() == fieldCode.ToLower());
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
            }

            return null;
        }

        /// <summary>
        /// Overwrites a stored deviation, found by Id, with the caller's codes, details and keys.
        /// Returns false when no row has that Id or when anything fails.
        /// </summary>
        public bool UpdateDeviationFields(Deviation deviation)
        {
            try
            {
                Guard.ArgumentNotNull(deviation, nameof(deviation));

                var existingDeviation = database.Table<Deviation>().FirstOrDefault(x => x.Id == deviation.Id);

                if (existingDeviation == null)
                {
                    return false;
                }

                existingDeviation.CategoryCode = deviation.CategoryCode;
                existingDeviation.CreatedDate = deviation.CreatedDate;
                existingDeviation.DescriptionCode = deviation.DescriptionCode;
                existingDeviation.DescriptionDetails = deviation.DescriptionDetails;
                existingDeviation.EmailToAll = deviation.EmailToAll;
                existingDeviation.ReasonCode = deviation.ReasonCode;
                existingDeviation.ReasonDetails = deviation.ReasonDetails;
                existingDeviation.Reference = deviation.Reference;
                existingDeviation.ReportedByCode = deviation.ReportedByCode;
                existingDeviation.Timing = deviation.Timing;
                existingDeviation.ReferenceTypeCode = deviation.ReferenceTypeCode;

                // The keys are copied exactly as given; UpdateDeviationKeys is not run here, so
                // the caller has to supply them.
                existingDeviation.CategoryKey = deviation.CategoryKey;
                existingDeviation.DescriptionKey = deviation.DescriptionKey;
                existingDeviation.ReasonKey = deviation.ReasonKey;
                existingDeviation.ReferenceTypeKey = deviation.ReferenceTypeKey;

                database.Update(existingDeviation);

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Saves one day of timesheet edits in three passes. The first updates or inserts each
        /// current activity and its task. The second blanks or deletes tasks marked deleted in the
        /// original list. The third deletes pending-for-sync activities left without tasks. Errors
        /// are logged and rethrown without a dialog.
        /// </summary>
        public void SaveTimesheetDayWise(ObservableCollection<TimesheetTaskModel_Droid> currentTasks,
                                         List<TimesheetTaskModel_Droid> originalCurrentTasks,
                                         DateTime date)
        {
            try
            {
                foreach (var timesheetTaskModelDroid in currentTasks)
                {
                    // Called before the lookups below, which read the model's Model and Task.
                    timesheetTaskModelDroid.UpdateActivity();
                    var existingActivity = database.Table<TimeSheetActivity>().Where(x => x.Id == timesheetTaskModelDroid.Model.Id).FirstOrDefault();
                    // The task is matched on timesheet Id and an exact Date value, so a task
                    // stored with a different time of day on the same date is not found.
                    var existingTask = database.Table<TimeSheetActivityTask>().Where(x => x.TimesheetId == timesheetTaskModelDroid.Model.Id && x.Date == timesheetTaskModelDroid.Date).FirstOrDefault();

                    // A stored activity is rewritten only when CommonHelper.AreTimesheetsEqual
                    // reports a difference, and then only its category and mobile-created flag are
                    // copied.
                    if (existingActivity != null && !CommonHelper.AreTimesheetsEqual(existingActivity, timesheetTaskModelDroid.Model))
                    {
                        existingActivity.TimeSheetCategoryCode = timesheetTaskModelDroid.Model.TimeSheetCategoryCode;
                        existingActivity.IsCreatedFromMobile = timesheetTaskModelDroid.Model.IsCreatedFromMobile;
                        existingActivity.IsModified = true;
                        database.Update(existingActivity);
                    }

                    // existingActivity is dereferenced here. A task can only exist for a timesheet
                    // row found above.
                    if (existingTask != null && !CommonHelper.AreTimesheetTasksEqual(existingTask, timesheetTaskModelDroid.Task))
                    {
                        existingTask.WorkingHours = timesheetTaskModelDroid.Task.WorkingHours;
                        existingTask.TravelTime = timesheetTaskModelDroid.Task.TravelTime;
                        existingTask.Comments = timesheetTaskModelDroid.Task.Comments;
                        existingTask.IsDeletedFromMobile = timesheetTaskModelDroid.Task.IsDeletedFromMobile;
                        existingTask.IsModified = true;
                        existingActivity.IsModified = true;
                        existingActivity.ModifiedOn = DateTime.Now;
                        database.Update(existingActivity);
                        database.Update(existingTask);
                    }

                    // An activity not yet stored is inserted from the model. Its Id is reset to 0
                    // first, and it is flagged as created on mobile, modified and pending for
                    // sync.
                    if (existingActivity == null)
                    {
                        existingActivity = timesheetTaskModelDroid.Model;
                        existingActivity.Id = 0;
                        existingActivity.IsCreatedFromMobile = true;
                        existingActivity.IsModified = true;
                        existingActivity.IsPendingForSync = true;
                        database.Insert(existingActivity);
                    }

                    // A new task is linked to existingActivity.Id, which is either the stored
                    // row's Id or whatever the insert above left on the model. The activity is
                    // touched and saved before the task is inserted.
                    if (existingTask == null)
                    {
                        existingTask = timesheetTaskModelDroid.Task;
                        existingTask.TimesheetId = existingActivity.Id;
                        existingTask.IsModified = true;
                        existingActivity.IsModified = true;
                        existingActivity.ModifiedOn = DateTime.Now;
                        database.Update(existingActivity);
                        database.Insert(existingTask);
                    }
                }

                // Second pass, over the original tasks the user marked deleted.
                foreach (var timesheetTaskModelDroid in originalCurrentTasks.Where(x => x.Task.IsDeletedFromMobile).ToList())
                {
                    var existingActivity = database.Table<TimeSheetActivity>().Where(x => x.Id == timesheetTaskModelDroid.Model.Id).FirstOrDefault();
                    var existingTask = database.Table<TimeSheetActivityTask>().Where(x => x.TimesheetId == timesheetTaskModelDroid.Model.Id && x.Date == timesheetTaskModelDroid.Date).FirstOrDefault();

                    // For an activity not pending for sync, the task row is kept, blanked and
                    // flagged deleted, so the deletion can be sent. For a pending activity, the
                    // row is removed outright.
                    if (existingTask != null && !existingActivity.IsPendingForSync)
                    {
                        existingTask.WorkingHours = null;
                        existingTask.TravelTime = null;
                        existingTask.Comments = null;
                        existingTask.IsDeletedFromMobile = true;
                        existingTask.IsModified = true;
                        existingActivity.IsModified = true;
                        database.Update(existingTask);
                        database.Update(existingActivity);
                    }
                    else if (existingTask != null)
                    {
                        database.Delete(existingTask);
                    }
                }

                // Must run after the second pass, because it counts the tasks that remain once
                // those deletions have happened.
                foreach (var timesheetTaskModelDroid in originalCurrentTasks.Where(x => x.Task.IsDeletedFromMobile).ToList())
                {

                    var existingActivity = database.Table<TimeSheetActivity>().Where(x => x.Id == timesheetTaskModelDroid.Model.Id && x.IsPendingForSync).FirstOrDefault();

                    var existingTasks = database.Table<TimeSheetActivityTask>().Where(x => x.TimesheetId == timesheetTaskModelDroid.Model.Id).ToList();

                    // A pending-for-sync activity with no tasks left is deleted. Activities that
                    // are not pending keep their row.
                    if (existingActivity != null && existingTasks.Count == 0)
                    {
                        database.Delete(existingActivity);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Saves one weekly timesheet activity with its tasks. Id 0 means a new activity, and any
        /// other Id means an update of the stored one. Returns false on any error inside the try,
        /// after the dialog and log.
        /// </summary>
        internal bool SaveWeeklyTrialActivityTimeSheet(TimeSheetActivity timeSheetActivity)
        {
            // Both guards sit outside the try, so their failures reach the caller instead of
            // becoming false.
            Guard.ArgumentNotNull(timeSheetActivity, nameof(timeSheetActivity));
            Guard.ArgumentPropertyNotNull(timeSheetActivity.Tasks, $"{nameof(timeSheetActivity)}.{nameof(timeSheetActivity.Tasks)}");

            try
            {
                // Inserts the activity and its tasks through InsertDataIntoTable, which inserts
                // nothing when the table is missing.
                if (timeSheetActivity.Id == 0)
                {
                    timeSheetActivity.IsModified = true;
                    InsertDataIntoTable(timeSheetActivity);
                    // Every task, including those skipped by the filter below, gets the activity's
                    // Id read back after the insert.
                    timeSheetActivity.Tasks.ForEach(x => x.TimesheetId = timeSheetActivity.Id);
                    // Inserts only tasks that have working hours, travel time or comments
                    foreach (var task in timeSheetActivity.Tasks.Where(x => x.WorkingHours != null || (x.TravelTime != null || !String.IsNullOrWhiteSpace(x.Comments))).ToList())
                    {
                        task.IsModified = true;
                        InsertDataIntoTable(task);
                    }

                }
                else
                {
                    #region "Update TimesheetActivity"

                    // A non-zero Id that is not stored gives null here. The dereference of dataRow
                    // below then makes the method return false.
                    var dataRow = database.Table<TimeSheetActivity>().FirstOrDefault(x => x.Id == timeSheetActivity.Id);
                    // Reads the stored tasks of this activity so that incoming tasks can be
                    // matched to them by Id.
                    var existingTasks = database.Table<TimeSheetActivityTask>().Where(x => x.TimesheetId == timeSheetActivity.Id).ToList();

                    foreach (var existingTimeSheetActivityTask in existingTasks)
                    {
                        // SingleOrDefault throws when two incoming tasks share an Id, which ends
                        // the save with false.
                        var updateToTask = timeSheetActivity.Tasks.SingleOrDefault(x => x.Id == existingTimeSheetActivityTask.Id);
                        if (updateToTask != null)
                        {
                            existingTimeSheetActivityTask.WorkingHours = updateToTask.WorkingHours;
                            existingTimeSheetActivityTask.TravelTime = updateToTask.TravelTime;
                            existingTimeSheetActivityTask.IsModified = true;
                            existingTimeSheetActivityTask.IsDeletedFromMobile = false;
                        }

                        // Every stored task is saved again, whether it matched or not. For matched
                        // tasks only WorkingHours and TravelTime are copied; Comments are not.
                        database.Update(existingTimeSheetActivityTask);
                    }

                    // Ids of the stored tasks; an incoming task whose Id is not among them counts
                    // as new.
                    List<int> existingTaskIds = existingTasks.Select(x => x.Id).ToList();

                    // Inserts new tasks that have working hours, travel time or comments
                    var newTasks = timeSheetActivity.Tasks.ToList().Where(x => !existingTaskIds.Contains(x.Id)).ToList()
                    .Where(x => x.WorkingHours != null || (x.TravelTime != null || !String.IsNullOrWhiteSpace(x.Comments))).ToList();

                    // New tasks are linked to the existing activity before they are inserted.
                    newTasks.ForEach(x => x.TimesheetId = timeSheetActivity.Id);
                    foreach (var task in newTasks)
                    {
                        task.IsModified = true;
                        InsertDataIntoTable(task);
                    }

                    // Saving clears a deletion mark on the activity and flags it as modified at
                    // the current time.
                    dataRow.IsDeleted = false;
                    dataRow.IsModified = true;
                    dataRow.ModifiedOn = DateTime.Now;
                    database.Update(dataRow);

                    #endregion
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Sets the last synchronization time of the user whose UserName matches
        /// CommonHelper.UserDetails. When no user matches, nothing is written. Errors are logged
        /// and rethrown.
        /// </summary>
        public void UpdateLastSynchronizationTimeOfLoggedInUser(DateTime dateTime = default)
        {
            try
            {
                var loggedInUser = database.Table<User>().ToList().Where(x => x.UserName == CommonHelper.UserDetails.UserName).ToList().FirstOrDefault();

                // A default argument stands for now; for example, calling with no argument stamps
                // DateTime.Now.
                if (dateTime == default)
                {
                    dateTime = DateTime.Now;
                }

                if (loggedInUser != null)
                {
                    loggedInUser.LastSyncronizedTime = dateTime;
                    database.Update(loggedInUser);
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Clears the whole table for T under the shared lock and returns the deleted-row count
        /// that DeleteAll reports.
        /// </summary>
        public int DeleteAllData<T>()
        {
            try
            {
                lock (locker)
                {
                    return database.DeleteAll<T>();
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes one object by its primary key under the shared lock and returns the count that
        /// Delete reports.
        /// </summary>
        public int DeleteFile(object file)
        {
            try
            {
                lock (locker)
                {
                    return database.Delete(file);
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Holds the lock for the whole loop. DeleteFile takes it again on the same thread, which
        /// C# lock allows because the lock is re-entrant. A failure stops the loop, leaving earlier
        /// files deleted.
        /// </summary>
        public void DeleteFiles(IEnumerable<object> files)
        {
            try
            {
                lock (locker)
                {
                    foreach (var file in files)
                    {
                        DeleteFile(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Same as DeleteFile; deletes by primary key under the shared lock.
        /// </summary>
        public int DeleteActivity(object activity)
        {
            try
            {
                lock (locker)
                {
                    return database.Delete(activity);
                }
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Clears the User table without taking the shared lock. Errors are logged and rethrown.
        /// </summary>
        public void DeleteAllUsers()
        {
            try
            {
                database.DeleteAll<User>();
            }
            catch (Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// With the flag set, only rows whose DoNotUpdate column equals '0' are removed, so rows
        /// marked not to update survive. Without it, the whole table is cleared.
        /// </summary>
        public void DeleteAllActivityAdditionalFields(bool exceptDoNotUpdate)
        {
            try
            {
                if (exceptDoNotUpdate)
                {
                    database.BeginTransaction();
                    // Raw SQL using the literal table name ActivitiesAdditionalFields, so it
                    // depends on the table being named exactly after the type.
                    var command = database.CreateCommand("DELETE FROM ActivitiesAdditionalFields WHERE DoNotUpdate = '0'");
                    command.ExecuteNonQuery();
                    database.Commit();
                }
                else
                {
                    database.DeleteAll<ActivitiesAdditionalFields>();
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// A null or empty sequence does nothing. Each deviation is deleted by its primary key, and
        /// a failure is rethrown with the earlier ones already gone.
        /// </summary>
        public void DeleteDeviations(IEnumerable<Deviation> deviations)
        {
            try
            {
                if (deviations != null && deviations.Any())
                {
                    foreach (Deviation deviation in deviations)
                    {
                        database.Delete(deviation);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Looks in sqlite_master for a table whose name equals T's simple type name, passed as a
        /// bound parameter. No row gives a null scalar, which means false.
        /// </summary>
        static bool TableExists<T>(SQLite.SQLiteConnection connection)
        {
            const string cmdText = "SELECT name FROM sqlite_master WHERE type='table' AND name=?";
            SQLite.SQLiteCommand cmd = connection.CreateCommand(cmdText, typeof(T).Name);
            return (cmd.ExecuteScalar<string>() != null);
        }


        /// <summary>
        /// The column name is compared with a case-sensitive Equals against the names that
        /// GetTableInfo reports.
        /// </summary>
        static bool TableColumnExists<T>(SQLite.SQLiteConnection connection, string columnName)
        {
            return connection.GetTableInfo(typeof(T).Name)
                             .Any(x => x.Name.Equals(columnName));
        }

        /// <summary>
        /// Returns true when the column already exists or has just been added. Any failure is
        /// logged and gives false, so callers have to check the result.
        /// </summary>
        static bool AddColumnToTable<T>(SQLite.SQLiteConnection connection, string columnName, string columnType)
        {
            try
            {
                if (TableColumnExists<T>(connection, columnName))
                {
                    return true;
                }

                // The table, column name and type are inserted into the SQL text directly, not
                // bound as parameters, so they must be fixed identifiers and type names.
                var alterTableSql = $"ALTER TABLE {typeof(T).Name} ADD COLUMN {columnName} {columnType}";
                connection.Execute(alterTableSql);
                return true;
            }
            catch(Exception ex)
            {
                Logger.AddRecordToLog(ex.Message);
            }

            return false;
        }

        void SetDatabaseToVersion(int version)
        {
            database.ExecuteScalar<int>("PRAGMA user_version = " + version);
        }

        int GetDatabaseVersion()
        {
            return database.ExecuteScalar<int>("PRAGMA user_version");
        }

        /// <summary>
        /// Only raises the version and never lowers it. For example, a store at 2 with
        /// databaseVersion 3 is set to 3, while a store at 3 or above is left alone.
        /// </summary>
        void UpgradeDatabaseIfNecessary()
        {
            var currentVersion = GetDatabaseVersion();

            if (currentVersion < databaseVersion)
            {
                SetDatabaseToVersion(databaseVersion);
            }
        }

        /// <summary>
        /// Loads every deviation and filters on IsSyncPending in memory. Returns null after the
        /// dialog and log if reading fails.
        /// </summary>
        private IEnumerable<Deviation> GetPendingDeviationsToSync()
        {
            try
            {
                return database.Table<Deviation>().ToList().Where(deviation => deviation.IsSyncPending).ToList();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Fills the five key properties on the in-memory objects from their SqlId/IncId pairs.
        /// Nothing is saved to the store.
        /// </summary>
        private void UpdateDeviationKeys(IEnumerable<Deviation> deviations)
        {
            Guard.ArgumentNotNull(deviations, nameof(deviations));

            foreach (Deviation deviation in deviations)
            {
                deviation.DescriptionKey = ModelKey.NewFrom(deviation.DescriptionSqlId, deviation.DescriptionIncId);
                deviation.CategoryKey = ModelKey.NewFrom(deviation.CategorySqlId, deviation.CategoryIncId);
                deviation.ReferenceTypeKey = ModelKey.NewFrom(deviation.ReferenceTypeSqlId, deviation.ReferenceTypeIncId);
                deviation.ReasonKey = ModelKey.NewFrom(deviation.ReasonSqlId, deviation.ReasonIncId);
                deviation.ActivityKey = ModelKey.NewFrom(deviation.ActivitySqlId, deviation.ActivityIncId);
            }
        }

        /// <summary>
        /// Returns the tasks whose TimesheetId equals the activity's Id, after loading the whole
        /// task table. Null is returned on error.
        /// </summary>
        internal IEnumerable<TimeSheetActivityTask> GetTimesheetTasks(TimeSheetActivity timeSheetActivity)
        {
            try
            {
                Guard.ArgumentNotNull(timeSheetActivity, nameof(timeSheetActivity));
                return database.Table<TimeSheetActivityTask>().ToList().Where(x => x.TimesheetId == timeSheetActivity.Id).ToList();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns activities whose FromDate and ToDate exactly equal the interval's start and end,
        /// time of day included. The filter is applied lazily to a list loaded inside the try.
        /// </summary>
        public IEnumerable<TimeSheetActivity> GetTimesheetsActivities(TimesheetInterval timesheetInterval)
        {
            try
            {
                return database.Table<TimeSheetActivity>().ToList().Where(x => x.FromDate == timesheetInterval.StartDate && x.ToDate == timesheetInterval.EndDate);
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns tasks, not activities, whose Date falls on the given calendar day, ignoring the
        /// time of day. Tasks without a Date are left out.
        /// </summary>
        public IEnumerable<TimeSheetActivityTask> GetTimesheetActivities(DateTime date)
        {
            try
            {

                return database.Table<TimeSheetActivityTask>().ToList().Where(x => x.Date.HasValue && x.Date.Value.Date == date.Date).ToList();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Same interval match as GetTimesheetsActivities, with each activity's Tasks filled in.
        /// The task table is loaded once per activity, and a null from GetTimesheetTasks makes the
        /// whole call return null.
        /// </summary>
        internal IEnumerable<TimeSheetActivity> GetTimesheetsActivitiesWithTasks(TimesheetInterval timesheetInterval)
        {
            try
            {
                Guard.ArgumentNotNull(timesheetInterval, nameof(timesheetInterval));

                var timesheetActivities = database.Table<TimeSheetActivity>().ToList().Where(x => x.FromDate == timesheetInterval.StartDate && x.ToDate == timesheetInterval.EndDate).ToList();
                timesheetActivities.ForEach(x => x.Tasks = GetTimesheetTasks(x).ToList());
                return timesheetActivities;
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy whole-table query of activity types; query errors surface when the caller
        /// enumerates the result.
        /// </summary>
        public IEnumerable<TypeOfActivity> GetTypeOfActivities()
        {
            try
            {
                return database.Table<TypeOfActivity>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lazy whole-table query of activity categories, with the same error behavior as
        /// GetTypeOfActivities.
        /// </summary>
        public IEnumerable<ActivityCategory> GetActivityCategories()
        {
            try
            {
                return database.Table<ActivityCategory>();
            }
            catch (Exception ex)
            {
                ErrorMessageDialog.ShowError(ex);
                Logger.AddRecordToLog(ex.Message);
            }

            return null;
        }
    }
}
