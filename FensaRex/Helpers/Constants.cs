/*
 * Holds the string constants the app shares: settings and storage keys, message keys, display
 * texts, database file name patterns, relative web API paths, status codes and error values.
 * Nested static classes group related values, and callers use qualified names such as
 * Constants.UriPath.UploadActivityFiles, which the file upload helper posts to, or
 * Constants.ErrorMessages, which the photo command compares with a returned path. Only constant
 * strings are declared, so there is no shared state and no order of calls to keep.
 */
namespace FensaRex.Helpers
{
    /// <summary>
    /// Shared keys, texts and server paths. Many of the string values act as storage or message
    /// keys, so changing them breaks stored data or subscribers.
    /// </summary>
    public static class Constants
    {
        public const string AppName = "BELRAVELMobile";
        /// <summary>
        /// The values of TokenId, UserName and ServerTokenExpiryTime equal their member names and
        /// the matching AppProperty enum members, so AppProperty.TokenId.ToString() gives the same
        /// text as this constant.
        /// </summary>
        public const string TokenId = "TokenId";
        public const string UserName = "UserName";
        public const string TokenExpiryTime = "TokenExpiryTime";
        public const string ServerTokenExpiryTime = "ServerTokenExpiryTime";
        public const string LastSyncronizedTime = "LastSyncronizedTime";
        /// <summary>
        /// Unlike the keys above, these values are lower case and differ from their member names,
        /// so a case-sensitive lookup must use the constant and not the member name.
        /// </summary>
        public const string IsLocated = "islocated";
        public const string GpsCoordinates = "gpscoordinates";
        public const string ThreeWordsLocation = "What3Words";
        public const string TrialLocationTown = "TrialLocationTown";

        public const string Farmer = "farmer";
        public const string Crop = "crop";

        public const string Target = "target";
        /// <summary>
        /// Display texts for conflict choices, which may be compared against the selected option.
        /// </summary>
        public const string KeepServerVersion = "Keep eSM Version";
        public const string KeepLocalVersion = "Keep Mobile Version";
        public const string DoNotChange = "Do Not Change";
        public const string ActivityEndDate = "activityenddate";
        public const string ActivityStatusName = "activitystatusname";
        public const string Activity = "Activity";
        public const string eSMAgent = "esmagent";

        public const string Yes = "Yes";
        public const string No = "No";
        public const string Ok = "Ok";
        public const string All = "All";
        public const string PI = "PI";
        public const string Operator = "Operator";

        public const string RefreshHome = "RefreshHome";
        public const string RefreshLastSynchronizedTime = "RefreshLastSynchronizedTime";
        public const string ActivitySaved = "ActivitySaved";
        public const string HomeIconClicked = "HomeIconClicked";
        public const string Cancel = "Cancel";

        /// <summary>
        /// Day first, then month, each as two digits, then a four-digit year, so day 5 of month 3
        /// is written as "05-03-" followed by the year.
        /// </summary>
        public const string DateFormat = "dd-MM-yyyy";

        public const string DownloadAsReadOnly = "Download as Read Only";
        public const string Download = "Download";

        public const string FallbackMimeType = "application/octet-stream";
        /// <summary>
        /// A fixed database name with no user part, unlike the pattern below, where a user value u1
        /// gives "BELRAVELMobSQLite_u1.db3".
        /// </summary>
        public const string oldDatabaseName = "FensaRexSQLite.db3";
        /// <summary>
        /// {0} is filled per user, so each user gets a separate database file.
        /// </summary>
        public const string UserSpecificDatabaseName = "BELRAVELMobSQLite_{0}.db3";

        /// <summary>
        /// {0} and {1} make the database file specific to both the user and the zone.
        /// </summary>
        public const string UserZoneSpecificDatabaseName = "BELRAVELMobSQLite_{0}_{1}.db3";

        /// <summary>
        /// The value matches the member name, so this key reads and writes the stored text
        /// "LastLoggedInDbName".
        /// </summary>
        public const string lastLoggedInDbName = "LastLoggedInDbName";

        public const string AddActivityTask = "AddTask";

        public const string TimeSheetEffortChanged = "TimeSheetEffortChanged";
        public const string TimeSheetTravelTimeChanged = "TimeSheetTravelTimeChanged";
        public const string TimeSheetCategoryChanged = "TimeSheetCategoryChanged";
        /// <summary>
        /// The stored key text is "LastLoggedInZone", not the member name, so any code that reads
        /// this setting must use this constant to find the same entry.
        /// </summary>
        public const string LastSelectedZone = "LastLoggedInZone";

        internal static class TimeTrackingMessages
        {
            public const string Category = "Select Categories";
            public const string ActivityType = "Select Activity Type";
            public const string TimeSheetCategories = "Select TimeSheet Categories";
        }
        public static class MapToken
        {
            public const string BingMap = "<BING_MAPS_KEY>";
        }
        internal static class ActivityKeyString
        {
            public const string ActivityIncId = "activityIncId";
            public const string ActivitySqlId = "activitySqlId";
        }
        /// <summary>
        /// Relative paths, combined with the server base address by the web client.
        /// </summary>
        internal static class UriPath
        {
            public const string SyncActivitiesUri = "api/dataSync/syncActivities";
            public const string LogInUser = "api/user/loginUser";
            /// <summary>
            /// SyncCommandHelper posts here once per file, with a two-element JSON array body (the
            /// one-file list and the search context), and reads the reply as a SyncResultModel.
            /// </summary>
            public const string UploadActivityFiles = "api/dataSync/uploadActivityFiles";
            public const string GetSharePointName = "api/study/getSharepointUserName";
            public const string DownloadDocument = "api/study/downloadDocument";
            public const string DownloadStudyDocument = "api/study/downloadStudyDocument";
            public const string IsConnected = "api/user/isConnected";
            public const string GetActivitiesUrl = "api/study/getActivitiesWithSelectedFields";
            public const string GetElectronicDocumentsUrl = "api/study/getElectronicDocuments";
            public const string GetStudyElectronicDocumentsUrl = "api/study/getStudiesElectronicDocuments";
            public const string UploadMobErrorLog = "api/dataSync/uploadMobErrorLog";
            public const string GetDeviationMasterData = "api/dataSync/getDeviationMasterData";
            public const string GetDeviations = "api/dataSync/getDeviations";
            public const string SyncDeviations = "api/dataSync/syncDeviations";
            public const string SyncTimesheets = "api/dataSync/syncTimesheetActivities";
            public const string GetTimeSheetLookup = "api/dataSync/getTimeTrackingLookup";
            public const string GetTimeSheetsData = "api/dataSync/getTimeTrackingTimeSheets";
            public const string GetTimeSheetsSearchActivities = "api/dataSync/getTimeTrackingSearchActivities";

            public const string GetEsmActivitySearchResults = "api/study/getEsmActivitySearchResults";

        }
        /// <summary>
        /// Two-letter status codes as stored in activity data.
        /// </summary>
        internal static class ActivitiesStatuses
        {
            public const string InProgress = "IP";
            public const string ToDo = "TD";
            public const string Done = "DO";
            public const string OnHold = "OH";
            public const string Draft = "DR";
            public const string Abandoned = "AB";
            public const string Cancelled = "CA";
        }
        /// <summary>
        /// Status labels paired with FileUploadStatus values.
        /// </summary>
        internal static class FileUploadStatusText
        {
            /// <summary>
            /// Each text equals the name of the matching FileUploadStatus member, so
            /// FileUploadStatus.Failed.ToString() gives "Failed". NotStarted has no text here.
            /// </summary>
            public const string Uploading = "Uploading";
            public const string Uploaded = "Uploaded";
            public const string Failed = "Failed";
            public const string Waiting = "Waiting";
        }

        /// <summary>
        /// The first two values are sentinels returned in place of a file path, so they must never
        /// look like a real path.
        /// </summary>
        public static class ErrorMessages
        {
            /// <summary>
            /// TakePhotoCommand compares the returned path with these using a case-insensitive
            /// equality check, so a returned value of "notenoughspace" is treated the same as this
            /// sentinel.
            /// </summary>
            public const string NotEnoughSpace = "NotEnoughSpace";
            public const string WriteFailed = "WriteFailed";
            /// <summary>
            /// Unlike the two sentinels above, this is a full sentence meant to be shown to the
            /// user, not a value returned in place of a path.
            /// </summary>
            public const string StopWatchRunning = "Kindly stop the stop watch to proceed further.";
        }
    }
}
