/*
 * Gathers shared helpers for the app: lazily cached access to the platform environment, the
 * logged-in user and application settings; builders that turn activities, uploaded files and
 * edited fields into data models; storage of strings and dates in Xamarin.Forms application
 * properties; deviation validation and comparison; reflection over dotted property paths; and
 * user-specific database names. The user and settings caches are static and stay until
 * ResetUserDetails or ResetApplicationDataForMultiUserLogin clears them, so a new login must call
 * the latter before reading UserDetails or ApplicationSettingData. The page helpers push a page on
 * the main thread, wait for its view model's PageClosedTask and hand that bool back to the caller.
 */
using Rg.Plugins.Popup.Extensions;
using FensaRex.Contracts;
using FensaRex.DataContext;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.DataContext.ViewModels;
using FensaRex.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FensaRex.Helpers
{
    public static class CommonHelper
    {
        /// <summary>
        /// Cached user from Environment; filled on the first read of UserDetails and cleared by
        /// both reset methods.
        /// </summary>
        private static User _UserDetails;
        /// <summary>
        /// Cached application settings; null means not yet loaded, so the next read of
        /// ApplicationSettingData fetches them again.
        /// </summary>
        private static IEnumerable<ApplicationSettingModel> _ApplicationSettingData;

        /// <summary>
        /// Resolved from DependencyService by the Environment property; the reset methods do not
        /// clear it.
        /// </summary>
        private static IEnvironment environment;

        /// <summary>
        /// Upper limit in characters for Deviation.Timing, checked in IsValidDeviation; a value of
        /// exactly 500 characters passes.
        /// </summary>
        private const int MaxAllowableLengthOfTimingField = 500;
        /// <summary>
        /// Upper limit for Reference, DescriptionDetails and ReasonDetails in IsValidDeviation.
        /// </summary>
        private const int MaxAllowableLengthOfOtherFreeTextFields = 1000;

        /// <summary>
        /// Platform services behind IEnvironment; the other members here reach the environment
        /// through this property, so the DependencyService lookup repeats only while it returns
        /// null.
        /// </summary>
        public static IEnvironment Environment
        {
            get
            {
                if (environment == null)
                {
                    environment = DependencyService.Get<IEnvironment>();
                }

                return environment;
            }
        }

        /// <summary>
        /// Logged-in user, fetched from the environment on first access and then served from the
        /// cache until a reset sets it back to null.
        /// </summary>
        public static User UserDetails
        {
            get
            {
                if (_UserDetails == null)
                {
                    _UserDetails = Environment.GetLoggedInUserDetails();
                }

                return _UserDetails;
            }
        }

        /// <summary>
        /// Application settings, loaded lazily from the environment the same way as UserDetails.
        /// </summary>
        public static IEnumerable<ApplicationSettingModel> ApplicationSettingData
        {
            get
            {
                if (_ApplicationSettingData == null)
                {
                    _ApplicationSettingData = Environment.ApplicationSettingData;
                }

                return _ApplicationSettingData;
            }
        }

        private static User GetLoggedInUserDetails()
        {
            return Environment.GetLoggedInUserDetails();
        }

        /// <summary>
        /// Builds a new ElectronicDocument, flagged as pending sync, for a file attached to an
        /// activity; the creator comes from the "UserName" app property and is null when that key
        /// was never stored.
        /// </summary>
        public static ElectronicDocument CreateElectronicDocument(string fileName, string filePath, byte[] fileContents, ActivityModel activity, string checkInComments, bool showInExtranet, bool isActiveDirectoryUser)
        {
            var author = GetStringValueFromAppProperties("UserName");
            var electronicDocument = new ElectronicDocument();

            electronicDocument.CheckInComments = checkInComments;
            electronicDocument.CheckOutBy = string.Empty; //intentionally blanking this, as the document right after upload should show up as available for Checkout.
            electronicDocument.Creator = author;
            electronicDocument.IsFileCheckOut = false; //intentionally inserting false, as the document right after upload should show up as available for Checkout.
            electronicDocument.ShowInExtranet = showInExtranet;
            electronicDocument.NotifyExtranetUser = false;
            electronicDocument.IsSyncPending = true;
            electronicDocument.IsActiveDirectoryUser = isActiveDirectoryUser;
            // The document takes the activity's key, so IncId and SqlId tie it to the owning
            // activity.
            electronicDocument.ElectronicDocumentIncId = activity.Key.IncId;
            electronicDocument.ElectronicDocumentSqlId = activity.Key.SqlId;
            electronicDocument.ElectronicDocumentName = fileName;
            electronicDocument.Content = fileContents;
            electronicDocument.CreatedOn = DateTime.UtcNow;
            electronicDocument.ModifiedOn = DateTime.UtcNow;
            // For example "C:/docs/Report.PDF" gives "pdf"; a path with no dot gives an empty
            // extension.
            electronicDocument.Extension = GetExtensionFromPath(filePath);
            electronicDocument.OwnerCode = activity.PrimaryCode;
            // MimeTypeName is set only when an extension exists; otherwise it keeps its default.
            // When the platform lookup finds no type, Constants.FallbackMimeType is used.
            if (!string.IsNullOrEmpty(electronicDocument.Extension))
            {
                var mimeType = Environment.GetMimeTypeExtension(electronicDocument.Extension);
                electronicDocument.MimeTypeName = string.IsNullOrEmpty(mimeType) ? Constants.FallbackMimeType : mimeType;
            }
            return electronicDocument;
        }

        /// <summary>
        /// Copies an Activity into an ActivityModel field by field; null input gives null.
        /// </summary>
        public static ActivityModel CreateActivityModel(Activity activity)
        {
            if (activity == null)
            {
                return null;
            }

            // The key's SqlId goes through ToString and short.Parse, so an ActivitySqlId outside
            // -32768 to 32767 throws OverflowException here; IncId is copied as is.
            ActivityModel activityModel = new ActivityModel()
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
                IsAdhocEsmActivity = activity.IsAdhocEsmActivity,
                IsDoneInEsm = activity.IsDoneInEsm
            };

            return activityModel;
        }

        /// <summary>
        /// Stores the value in memory at once and starts SavePropertiesAsync without awaiting it,
        /// so the method returns before the properties are written to storage.
        /// </summary>
        public static void PutStringToAppProperties(string key, string value)
        {
            Xamarin.Forms.Application.Current.Properties[key] = value;
            Xamarin.Forms.Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// Returns the stored value via ToString, or null when the key is absent.
        /// </summary>
        public static string GetStringValueFromAppProperties(string key)
        {
            if (Xamarin.Forms.Application.Current.Properties.ContainsKey(key))
            {
                return Xamarin.Forms.Application.Current.Properties[key].ToString();
            }

            return null;
        }

        /// <summary>
        /// Builds the extra-field record for a field edited in a member context; values are
        /// compared as strings, so 5 and "5" count as unchanged, and since Convert.ToString turns
        /// null into an empty string, null against "" also counts as unchanged.
        /// </summary>
        public static ActivitiesAdditionalFields CreateAdditionalFields(
            MemberContextDto memberContext,
            ActivityModel activity)
        {
            var additionalFields = new ActivitiesAdditionalFields()
            {
                ActivityIncId = activity.Key.IncId,
                ActivitySqlId = activity.Key.SqlId,
                ExtractName = memberContext.DataSourceFieldCode,
                FieldValue = Convert.ToString(memberContext.Value),
                TypeOfValue = memberContext.TypeOfValue,
                OldValue = Convert.ToString(memberContext.OldValue),
                IsEdited = Convert.ToString(memberContext.Value) != Convert.ToString(memberContext.OldValue),
                DoNotUpdate = false,
            };

            return additionalFields;
        }

        /// <summary>
        /// Builds the record for a value taken from an application setting; there is no previous
        /// value, so OldValue is empty and IsEdited is always true.
        /// </summary>
        public static ActivitiesAdditionalFields CreateAdditionalFields(
            ApplicationSettingModel setting,
            object newValue,
            ActivityModel activity)
        {
            var additionalFields = new ActivitiesAdditionalFields()
            {
                ActivityIncId = activity.Key.IncId,
                ActivitySqlId = activity.Key.SqlId,
                ExtractName = setting.FieldCode,
                FieldValue = Convert.ToString(newValue),
                TypeOfValue = setting.TypeOfValue,
                IsEdited = true,
                OldValue = string.Empty,
                DoNotUpdate = false,
            };

            return additionalFields;
        }

        /// <summary>
        /// The last synchronization time goes to the user's database row when a database is open;
        /// any other key, or that key before App.Database exists, is saved as text in app
        /// properties.
        /// </summary>
        public static void PutDateTimeValueToAppProperties(string key, DateTime value)
        {
            if (key == Constants.LastSyncronizedTime && App.Database != null)
            {
                App.Database.UpdateLastSynchronizationTimeOfLoggedInUser(value);
            }
            else
            {
                // Written with DateTime.ToString in the current culture;
                // GetDateTimeValueFromAppProperties reads it back with DateTime.Parse, so both
                // must run under the same culture for the value to round-trip.
                Xamarin.Forms.Application.Current.Properties[key] = value.ToString();
                Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
        }

        /// <summary>
        /// Mirrors PutDateTimeValueToAppProperties: the synchronization key reads from the database
        /// when it exists; otherwise the stored text is parsed, and a missing key gives null.
        /// </summary>
        public static DateTime? GetDateTimeValueFromAppProperties(string key)
        {
            if (key == Constants.LastSyncronizedTime && App.Database != null)
            {
                return App.Database.GetLastSynchronizationTimeOfLoggedInUser();
            }

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey(key))
            {
                return DateTime.Parse(Xamarin.Forms.Application.Current.Properties[key].ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns the text after the last dot, without the dot and in lower case; "archive.tar.GZ"
        /// gives "gz", "name." gives an empty string, and null, blank or dotless input gives an
        /// empty string.
        /// </summary>
        public static string GetExtensionFromPath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !filePath.Contains("."))
            {
                return string.Empty;
            }

            return filePath.Substring(filePath.LastIndexOf(".")).Replace(".", string.Empty).ToLower();
        }
        /// <summary>
        /// Shows the upload comments popup bound to the given view model and returns the bool that
        /// the view model's PageClosedTask completes with.
        /// </summary>
        public static async Task<bool> ShowUploadCommentsView(UploadCommentsViewModel uploadCommentsViewModel)
        {
            var uploadCommentsView = new UploadCommentsPage();

            uploadCommentsView.BindingContext = uploadCommentsViewModel;

            var tcs = new TaskCompletionSource<bool>();

            // The popup is pushed on the main thread; from any other thread the work is posted
            // there and this thread waits on the completion source.
            if (ThreadHelper.IsOnMainThread)
            {
                await Application.Current.MainPage.Navigation.PushPopupAsync(uploadCommentsView);

                var isClosedWithSuccess = await uploadCommentsViewModel.PageClosedTask;
                tcs.SetResult(isClosedWithSuccess);
            }
            else
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.Navigation.PushPopupAsync(uploadCommentsView);

                    var isClosedWithSuccess = await uploadCommentsViewModel.PageClosedTask;
                    tcs.SetResult(isClosedWithSuccess);
                });
            }

            // Result waits until the main-thread work calls SetResult; on the main thread it was
            // already set by the awaits above.
            return tcs.Task.Result;
        }
        /// <summary>
        /// Checks the permission of type T and asks the user only when it is not yet granted; the
        /// returned status can still be a refusal, so callers must test it.
        /// </summary>
        public static async Task<PermissionStatus> CheckPermissions<T>() where T : Xamarin.Essentials.Permissions.BasePermission, new()
        {
            var status = await Permissions.CheckStatusAsync<T>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<T>();
            }
            return status;
        }

        /// <summary>
        /// User-facing validation texts; LengthValidationHint takes the field name as {0} and the
        /// limit as {1}.
        /// </summary>
        internal static class Message
        {
            public const string NoDeviation = "No deviation.";
            public const string PleaseFillMissingFields = "Please fill missing fields.";
            public const string LengthValidationHint = "{0} field cannot exceed {1} characters.";
        }

        /// <summary>
        /// Returns an empty string when the deviation passes, or the first failing message: null
        /// deviation, then any missing required field, then the length limits in the order Timing,
        /// Reference, Description details, Reason details.
        /// </summary>
        public static string IsValidDeviation(Deviation deviation)
        {
            if (deviation == null)
            {
                return Message.NoDeviation;
            }

            // Reference type codes for which Reference becomes a required field.
            var dependentReferenceTypeCodes = new List<string> { "EAS-02", "EAS-03" };

            var missingFieldExists = string.IsNullOrWhiteSpace(deviation.Timing) ||
                string.IsNullOrWhiteSpace(deviation.ReferenceTypeCode) ||
                string.IsNullOrWhiteSpace(deviation.CategoryCode) ||
                string.IsNullOrWhiteSpace(deviation.DescriptionCode) ||
                string.IsNullOrWhiteSpace(deviation.DescriptionDetails) ||
                string.IsNullOrWhiteSpace(deviation.ReasonCode) ||
                string.IsNullOrWhiteSpace(deviation.ReasonDetails);

            // For other reference types Reference may stay empty; it is then checked only for
            // length.
            if (!string.IsNullOrWhiteSpace(deviation.ReferenceTypeCode) && dependentReferenceTypeCodes.Contains(deviation.ReferenceTypeCode))
            {
                missingFieldExists = missingFieldExists || string.IsNullOrWhiteSpace(deviation.Reference);
            }

            if (missingFieldExists)
            {
                return Message.PleaseFillMissingFields;
            }

            // Reaching here means Timing, DescriptionDetails and ReasonDetails are non-blank, so
            // their Length is read without a null check. For example, a 501-character Timing
            // returns "Timing field cannot exceed 500 characters."
            if (deviation.Timing.Length > MaxAllowableLengthOfTimingField)
            {
                return string.Format(Message.LengthValidationHint, "Timing", MaxAllowableLengthOfTimingField);
            }

            // Reference may be null when it is not required, hence the explicit check.
            if (deviation.Reference != null && deviation.Reference.Length > MaxAllowableLengthOfOtherFreeTextFields)
            {
                return string.Format(Message.LengthValidationHint, "Reference", MaxAllowableLengthOfOtherFreeTextFields);
            }

            if (deviation.DescriptionDetails.Length > MaxAllowableLengthOfOtherFreeTextFields)
            {
                return string.Format(Message.LengthValidationHint, "Description details", MaxAllowableLengthOfOtherFreeTextFields);
            }

            if (deviation.ReasonDetails.Length > MaxAllowableLengthOfOtherFreeTextFields)
            {
                return string.Format(Message.LengthValidationHint, "Reason details", MaxAllowableLengthOfOtherFreeTextFields);
            }

            return string.Empty;
        }

        /// <summary>
        /// True when at least one text field holds non-whitespace text; Reference counts whatever
        /// the reference type, and EmailToAll is not considered. Null gives false.
        /// </summary>
        public static bool IsAnyDeviationFieldFilled(Deviation deviation)
        {
            if (deviation == null)
            {
                return false;
            }

            return
                !string.IsNullOrWhiteSpace(deviation.Timing) ||
                !string.IsNullOrWhiteSpace(deviation.ReferenceTypeCode) ||
                !string.IsNullOrWhiteSpace(deviation.Reference) ||
                !string.IsNullOrWhiteSpace(deviation.CategoryCode) ||
                !string.IsNullOrWhiteSpace(deviation.DescriptionCode) ||
                !string.IsNullOrWhiteSpace(deviation.DescriptionDetails) ||
                !string.IsNullOrWhiteSpace(deviation.ReasonCode) ||
                !string.IsNullOrWhiteSpace(deviation.ReasonDetails);
        }

        /// <summary>
        /// Compares every text field with ordinal string equality plus EmailToAll; two nulls in the
        /// same field are equal, but null and "" are not. If either deviation is null the result is
        /// false, even when both are null.
        /// </summary>
        public static bool AreDeviationsEqual(Deviation deviation1, Deviation deviation2)
        {
            if (deviation1 == null || deviation2 == null)
            {
                return false;
            }

            return
                string.Equals(deviation1.Timing, deviation2.Timing) &&
                string.Equals(deviation1.ReferenceTypeCode, deviation2.ReferenceTypeCode) &&
                string.Equals(deviation1.Reference, deviation2.Reference) &&
                string.Equals(deviation1.CategoryCode, deviation2.CategoryCode) &&
                string.Equals(deviation1.DescriptionCode, deviation2.DescriptionCode) &&
                string.Equals(deviation1.DescriptionDetails, deviation2.DescriptionDetails) &&
                string.Equals(deviation1.ReasonCode, deviation2.ReasonCode) &&
                string.Equals(deviation1.ReasonDetails, deviation2.ReasonDetails) &&
                deviation1.EmailToAll == deviation2.EmailToAll;
        }

        /// <summary>
        /// Returns true when the base file folder is set up; otherwise it tells the user which
        /// folder to pick, runs the platform folder setup and returns that outcome.
        /// </summary>
        public static async Task<bool> IsFolderAccessGranted()
        {
            const string uiCommunicationMessage = "If you have recently updated Mobile version please select the eSM Mobile folder to use on the next screen.If this is a 1st time installation then please create a folder called eSM Mobile and then select that folder.";
            IFileAccessService fileAccessService = DependencyService.Get<IFileAccessService>();
            var isAccessGranted = fileAccessService.IsBaseFolderSetup();

            if (!isAccessGranted)
            {
                await App.ShowAlert("File folder not configured", uiCommunicationMessage);

                isAccessGranted = await fileAccessService.SetupBaseFolder();
            }

            return isAccessGranted;
        }

        /// <summary>
        /// Builds the error view model on a thread-pool thread, then opens the error page on the
        /// main thread and returns the bool its view model reports on close.
        /// </summary>
        public static async Task<bool> ShowErrorDeviationsPage(IEnumerable<Deviation> faultedDeviations)
        {
            var tcs = new TaskCompletionSource<bool>();

            var deviationErrorLogViewModel = await Task.Run(() =>
                new ErrorDeviationsViewModel(faultedDeviations));

            if (ThreadHelper.IsOnMainThread)
            {
                await OpenDeviationErrorPage(deviationErrorLogViewModel, tcs);
            }
            else
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await OpenDeviationErrorPage(deviationErrorLogViewModel, tcs);
                });
            }

            // As in ShowUploadCommentsView, Result waits for OpenDeviationErrorPage to set the
            // completion source.
            return tcs.Task.Result;
        }
        /// <summary>
        /// Wraps each failed document in a DocumentWithStatus with only Document set, then shows
        /// the faulty files page the same way as ShowErrorDeviationsPage.
        /// </summary>
        public static async Task<bool> ShowFaultyFilesPage(IEnumerable<ElectronicDocument> faultedDocuments, SyncViewModel syncViewModel)
        {
            List<DocumentWithStatus> documents = new List<DocumentWithStatus>();
            DocumentWithStatus document;
            foreach (var faultedDocument in faultedDocuments)
            {
                document = new DocumentWithStatus();
                document.Document = faultedDocument;
                documents.Add(document);
            }
            var tcs = new TaskCompletionSource<bool>();

            var faultyFilesViewModel = await Task.Run(() => new FaultyFilesViewModel(documents, syncViewModel));

            if (ThreadHelper.IsOnMainThread)
            {
                await OpenFaultyFilesPage(faultyFilesViewModel, tcs);
            }
            else
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await OpenFaultyFilesPage(faultyFilesViewModel, tcs);
                });
            }

            return tcs.Task.Result;
        }

        /// <summary>
        /// Pushes the page onto the main navigation stack, waits until its view model completes
        /// PageClosedTask and passes that result to tcs; it runs on the main thread.
        /// </summary>
        private static async Task OpenFaultyFilesPage(FaultyFilesViewModel faultyFilesViewModel, TaskCompletionSource<bool> tcs)
        {
            var faultyFilesPage = new FaultyFilesPage();
            faultyFilesPage.BindingContext = faultyFilesViewModel;

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(faultyFilesPage);

            var isClosedWithSuccess = await faultyFilesViewModel.PageClosedTask;

            tcs.SetResult(isClosedWithSuccess);
        }

        /// <summary>
        /// Same sequence as OpenFaultyFilesPage, for the deviation error page.
        /// </summary>
        private static async Task OpenDeviationErrorPage(ErrorDeviationsViewModel deviationErrorLogViewModel, TaskCompletionSource<bool> tcs)
        {
            var deviationErrorLogPage = new ErrorDeviationsPage();

            deviationErrorLogPage.BindingContext = deviationErrorLogViewModel;

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushAsync(deviationErrorLogPage);

            var isClosedWithSuccess = await deviationErrorLogViewModel.PageClosedTask;

            tcs.SetResult(isClosedWithSuccess);
        }

        /// <summary>
        /// Reads a public property by name or by a dotted path; "Key.IncId" first reads Key from
        /// target and then IncId from that value.
        /// </summary>
        public static object GetPropertyValue(string propertyName, object target)
        {
            try
            {
                // With a single name, a missing property gives null instead of an exception.
                if (!propertyName.Contains("."))
                {
                    PropertyInfo propertyInfo = target.GetType().GetProperty(propertyName);
                    if (propertyInfo != null)
                    {
                        return propertyInfo.GetValue(target);
                    }

                    return null;
                }

                // With a path, each segment but the last is read in turn from the previous value;
                // a missing segment or a null intermediate value throws NullReferenceException.
                var splittedPaths = propertyName.Split('.');
                for (int i = 0; i < splittedPaths.Length - 1; i++)
                {
                    target = target.GetType().GetProperty(splittedPaths[i]).GetValue(target);
                }

                return target.GetType().GetProperty(splittedPaths.Last()).GetValue(target);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes a public property by name or dotted path, walking the path as GetPropertyValue
        /// does; with a single name a missing property is ignored.
        /// </summary>
        public static void SetPropertyValue(string propertyName, object target, object value)
        {
            try
            {
                if (!propertyName.Contains("."))
                {
                    PropertyInfo propertyInfo = target.GetType().GetProperty(propertyName);
                    if (propertyInfo != null)
                    {
                        // Waits 50 ms before setting; if that set throws, it is tried once more
                        // and a second failure propagates.
                        try
                        {
                            System.Threading.Thread.Sleep(50);
                            propertyInfo.SetValue(target, value);
                        }
                        catch (Exception)
                        {
                            propertyInfo.SetValue(target, value);
                        }
                    }

                    return;
                }

                var splittedPaths = propertyName.Split('.');
                for (int i = 0; i < splittedPaths.Length - 1; i++)
                {
                    target = target.GetType().GetProperty(splittedPaths[i]).GetValue(target);
                }

                // Sets the last segment on the object reached by the walk; value must fit the
                // property's type.
                target.GetType().GetProperty(splittedPaths.Last()).SetValue(target, value);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the PropertyInfo for a name or for the last segment of a dotted path, reading
        /// each intermediate value on the way; a missing property gives null.
        /// </summary>
        public static PropertyInfo GetProperty(string propertyName, object target)
        {
            try
            {
                if (!propertyName.Contains("."))
                {
                    return target.GetType().GetProperty(propertyName);
                }
                var splittedPaths = propertyName.Split('.');
                for (int i = 0; i < splittedPaths.Length - 1; i++)
                {
                    target = target.GetType().GetProperty(splittedPaths[i]).GetValue(target);
                }

                // Only the final owner is checked for null; a null earlier in the path throws
                // while reading the next segment.
                if (target != null)
                    return target.GetType().GetProperty(splittedPaths.Last());
            }
            catch (Exception)
            {
                throw;
            }
            return null;
        }

        /// <summary>
        /// True when effort, travel time, comments, category and deletion flag all match; other
        /// members are not compared.
        /// </summary>
        public static bool AreTimesheetTaskModelsEqual(TimesheetTaskModel_Droid timesheetTaskModelDroid1,
            TimesheetTaskModel_Droid timesheetTaskModelDroid2)
        {
            if (timesheetTaskModelDroid1.Effort == timesheetTaskModelDroid2.Effort
                && timesheetTaskModelDroid1.TravelTime == timesheetTaskModelDroid2.TravelTime
                && timesheetTaskModelDroid1.Comments == timesheetTaskModelDroid2.Comments
                && timesheetTaskModelDroid1.CategoryCode == timesheetTaskModelDroid2.CategoryCode
                && timesheetTaskModelDroid1.IsDeleted == timesheetTaskModelDroid2.IsDeleted)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extension form that compares working hours, travel time, comments and the mobile
        /// deletion flag of two tasks.
        /// </summary>
        public static bool AreTimesheetTasksEqual(this TimeSheetActivityTask task1,
         TimeSheetActivityTask task2)
        {
            if (task1.WorkingHours == task2.WorkingHours
                && task1.TravelTime == task2.TravelTime
                && task1.Comments == task2.Comments
                && task1.IsDeletedFromMobile == task2.IsDeletedFromMobile)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares only the category code and the IsCreatedFromMobile flag.
        /// </summary>
        public static bool AreTimesheetsEqual(TimeSheetActivity timesheet1, TimeSheetActivity timesheet2)
        {
            if(timesheet1.TimeSheetCategoryCode == timesheet2.TimeSheetCategoryCode
                && timesheet1.IsCreatedFromMobile == timesheet2.IsCreatedFromMobile)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears only the cached user, so the next UserDetails read fetches it again from the
        /// environment.
        /// </summary>
        public static void ResetUserDetails()
        {
            _UserDetails = null;
        }

        /// <summary>
        /// Clears both local caches and asks the environment and DataProvider to drop their data,
        /// so the next reads load the new user's details and settings.
        /// </summary>
        public static void ResetApplicationDataForMultiUserLogin()
        {
            _UserDetails = null;
            _ApplicationSettingData = null;
            Environment.ResetApplicationDataForMultiUserLogin();
            DataProvider.ResetApplicationSettings();
        }

        /// <summary>
        /// Returns an empty string for null input. A regular user's name goes into the
        /// Constants.UserSpecificDatabaseName format, while a temporary user gets only the cleaned
        /// part of the email before '@', not passed through that format.
        /// </summary>
        internal static string GetUserSpecificDatabaseName(LoginResultContext loginResultContext)
        {
            string databaseName = string.Empty;

            if (loginResultContext != null)
            {
                if (!loginResultContext.IsTempUser)
                {
                    databaseName = string.Format(Constants.UserSpecificDatabaseName, loginResultContext.UserName);
                }
                else
                {
                    // Removes characters outside a-z, in either case, and 0-9; for example
                    // "j.doe-1@host" gives "j.doe-1", then "jdoe1". An email without '@' is used
                    // whole.
                    var emailPrefix = loginResultContext.Email.Split('@').First();
                    Regex rgx = new Regex("[^a-z0-9]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    databaseName =  rgx.Replace(emailPrefix, string.Empty);
                }
            }

            return databaseName;
        }
        /// <summary>
        /// Same as GetUserSpecificDatabaseName but adds the zone code. For example, user "ab" in
        /// zone "Z1" gives "BELRAVELMobSQLite_ab_Z1.db3". Here temp users also get the full prefix
        /// and extension.
        /// </summary>
        internal static string GetUserZoneSpecificDatabaseName(LoginResultContext loginResultContext)
        {
            string databaseName = string.Empty;
            if (loginResultContext != null)
            {
                if (!loginResultContext.IsTempUser)
                {
                    databaseName = string.Format(Constants.UserZoneSpecificDatabaseName, loginResultContext.UserName, loginResultContext.LoggedInZoneCode);
                }
                else
                {
                    // Same cleaning of the email prefix as in GetUserSpecificDatabaseName, here
                    // placed into the zone format together with the zone code.
                    var emailPrefix = loginResultContext.Email.Split('@').First();
                    Regex rgex = new Regex("[^a-z0-9]",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    databaseName = string.Format(Constants.UserZoneSpecificDatabaseName,
                        rgex.Replace(emailPrefix, string.Empty), loginResultContext.LoggedInZoneCode);
                }
            }
            return databaseName;
        }

        /// <summary>
        /// Lists the names of the public properties of target's runtime type; null gives an empty
        /// list.
        /// </summary>
        public static List<string> GetPropertiesNameOfClass(object target)
        {
            var propertyList = new List<string>();
            if (target != null)
            {
                foreach (var property in target.GetType().GetProperties())
                {
                    propertyList.Add(property.Name);
                }
            }

            return propertyList;
        }
        /// <summary>
        /// Copies an object by serializing it to JSON with Newtonsoft.Json and deserializing into a
        /// new T, so only members Json.NET serializes are carried over; Guard rejects a null
        /// argument.
        /// </summary>
        internal static T DeepClone<T>(this T objectToClone)
        {
            Guard.ArgumentNotNull(objectToClone, nameof(objectToClone));

            return
              Newtonsoft.Json.JsonConvert.DeserializeObject<T>(
                 Newtonsoft.Json.JsonConvert.SerializeObject(objectToClone));
        }
    }
}
