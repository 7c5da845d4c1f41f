/*
 * Shows sync conflicts grouped by activity and lets the user choose, per field, which version to
 * keep. The constructor marks activities as out of business scope when they are null or start 29
 * or more days from now. It sets each conflicting field's default choice and flags, writes them to
 * the stored ActivitiesAdditionalFields row, and builds one ConflictModel group per activity.
 * Tapping a field cycles its choice through ConflictResolver; status and end date always cycle
 * together. Save closes the modal and starts a background sync with the logs passed in; Cancel
 * marks every field as "do not update" and resets navigation to the home page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using FensaRex.Views;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class ConflictViewModel : ViewModelBase
    {
        /// <summary>
        /// Keyed by activity primary code; each value holds that activity's conflicting fields and
        /// may be null, in which case the entry is skipped.
        /// </summary>
        private Dictionary<string, IEnumerable<MemberContextDto>> _fieldConflicts;
        /// <summary>
        /// Checked by ConflictResolver to stop out-of-scope activities from reaching "Do Not
        /// Change".
        /// </summary>
        private List<ActivityModel> activitiesOutOfBusinessScope;
        private IEnumerable<Log> deviationSyncLogs;
        private IEnumerable<Log> timesheetSyncLogs;

        public ConflictViewModel(Dictionary<string, IEnumerable<MemberContextDto>> fieldConflicts,
            IEnumerable<ActivityModel> conflictActivities, IEnumerable<Log> deviationSyncLogs = null, IEnumerable<Log> timesheetSyncLogs = null)
        {
            InitCommands();
            this.deviationSyncLogs = deviationSyncLogs;
            this.timesheetSyncLogs = timesheetSyncLogs;
            _fieldConflicts = fieldConflicts;
            ConflictedFields = new ObservableCollection<ConflictModel>();

            activitiesOutOfBusinessScope = new List<ActivityModel>();

            var applicationSettings = CommonHelper.ApplicationSettingData;
            foreach (var activity in conflictActivities)
            {
                // The comparison includes the time of day: with now at noon, a start 28 days ahead
                // is in scope and a start 29 days ahead at noon or later is out.
                if (activity == null || (activity.ActivityScheduledStartDate >= System.DateTime.Now.AddDays(29)) || (activity.ActivityEarliestStartDate >= System.DateTime.Now.AddDays(29)))
                    activitiesOutOfBusinessScope.Add(activity);
            }

            foreach (var fieldConflict in fieldConflicts)
            {
                // The flag is true for activities outside the window or missing from
                // conflictActivities, which then default to "Keep eSM Version"; in-window
                // activities default to "Do Not Change" and are marked edited.
                bool isActivityOutOfBusinessScope = false;
                var selectedActivity = conflictActivities.FirstOrDefault(item => item.PrimaryCode == fieldConflict.Key);
                if (selectedActivity == null || selectedActivity.ActivityScheduledStartDate >= System.DateTime.Now.AddDays(29) || selectedActivity.ActivityEarliestStartDate >= System.DateTime.Now.AddDays(29))
                    isActivityOutOfBusinessScope = true;
                if (fieldConflict.Value != null)
                {
                    Activity activity = null;
                    foreach (MemberContextDto memberContext in fieldConflict.Value)
                    {
                        // The display name comes from the application setting whose FieldCode
                        // matches the field code, ignoring case.
                        memberContext.Name = applicationSettings.FirstOrDefault(b => b.FieldCode.Equals_InvariantCultureIgnoreCase(memberContext.DataSourceFieldCode)).Description;
                        memberContext.PrimaryCode = fieldConflict.Key;
                        memberContext.IgnoreConflict = false;
                        memberContext.SelectionData = isActivityOutOfBusinessScope ? "Keep eSM Version" : "Do Not Change";
                        memberContext.IsEdited = !isActivityOutOfBusinessScope;
                        memberContext.DoNotUpdate = false;

                        // The activity is reloaded for each field, and the variable keeps the last
                        // result.
                        activity = App.Database.GetDataActivity(memberContext.PrimaryCode);
                        if (activity != null)
                        {
                            ActivitiesAdditionalFields activityAdditionalField = App.Database.GetDataActivitiesAdditionalField(memberContext.DataSourceFieldCode, activity.ActivityIncId, activity.ActivitySqlId);

                            if (activityAdditionalField != null)
                            {
                                activityAdditionalField.IgnoreConflict = memberContext.IgnoreConflict;
                                activityAdditionalField.IsEdited = memberContext.IsEdited;
                                activityAdditionalField.DoNotUpdate = memberContext.DoNotUpdate;
                                // OldValue and FieldValue are both set to the conflict's Value, so
                                // the stored row starts with the two equal.
                                activityAdditionalField.OldValue = Convert.ToString(memberContext.Value);
                                activityAdditionalField.FieldValue = Convert.ToString(memberContext.Value);


                                App.Database.UpdateActivity(activity);

                                //save ActivitiesAdditionalFields
                                App.Database.UpdateActivityAdditionalField(activityAdditionalField);
                            }
                        }
                    }
                    // The group is shown only if the activity was found for the last field in the
                    // list.
                    if (activity != null)
                        ConflictedFields.Add(new ConflictModel(activity, fieldConflict.Value));

                }
            }
        }

        private void InitCommands()
        {
            SaveCommand = new CustomCommand(Save_Execute);
            CancelCommand = new CustomCommand(Cancel_Execute);
            ItemTappedCommand = new CustomCommand(ItemTapped_Execute);
        }

        public ObservableCollection<ConflictModel> ConflictedFields { get; set; }

        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand ItemTappedCommand { get; private set; }

        private void Cancel_Execute(object obj)
        {
            // The modal is popped before the database writes, so the page closes at once.
            Application.Current.MainPage.Navigation.PopModalAsync();
            var memberContexts = _fieldConflicts.Where(a => a.Value != null).SelectMany(a => a.Value);
            if (memberContexts != null && memberContexts.Any())
            {
                foreach (var memberContext in memberContexts)
                {
                    var activity = App.Database.GetDataActivity(memberContext.PrimaryCode);
                    if (activity != null)
                    {
                        ActivitiesAdditionalFields activityAdditionalField = App.Database.GetDataActivitiesAdditionalField(memberContext.DataSourceFieldCode,
                                                                                                                                      activity.ActivityIncId, activity.ActivitySqlId);
                        if (activityAdditionalField != null)
                        {
                            // Every field ends as edited and DoNotUpdate, with Value stored as
                            // both old and current value.
                            activityAdditionalField.IgnoreConflict = false;
                            activityAdditionalField.IsEdited = true;
                            activityAdditionalField.DoNotUpdate = true;
                            activityAdditionalField.OldValue = Convert.ToString(memberContext.Value);
                            activityAdditionalField.FieldValue = Convert.ToString(memberContext.Value);
                            activityAdditionalField.ExtractName = memberContext.DataSourceFieldCode;
                            App.Database.UpdateActivityAdditionalField(activityAdditionalField);
                        }

                        // Status and end date are also columns on the activity itself, so they are
                        // copied there as well as into the field row.
                        if (memberContext.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activitystatusname"))
                        {
                            activity.ActivityStatus = Convert.ToString(memberContext.Value);
                        }

                        if (memberContext.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activityenddate"))
                        {
                            // ParseExact throws FormatException unless Value is written as
                            // two-digit day, two-digit month and four-digit year separated by
                            // dashes.
                            activity.ActivityEndDate = DateTime.ParseExact(memberContext.Value.ToString(), "dd-MM-yyyy", null);
                        }

                        App.Database.UpdateActivity(activity);
                    }
                }
            }

            NavigateToHome();
        }

        #region private methods  

        private void NavigateToHome()
        {
            var nav = Application.Current.MainPage.Navigation;
            // A new HomePage is inserted under the current root, and popping to root leaves it as
            // the only page.
            nav.InsertPageBefore(new HomePage(), nav.NavigationStack[0]);
            nav.PopToRootAsync();
        }

        #endregion

        private void Save_Execute(object obj)
        {
            Application.Current.MainPage.Navigation.PopModalAsync();
            // The sync runs on the thread pool and is not awaited, so the UI thread is not
            // blocked.
            _ = Task.Run(() =>
            {
                var syncCommand = CommonToolbarCommands.Instance.SyncCommand;
                // If no SyncCommand exists, nothing is synced.
                syncCommand?.StartDataSync(this.deviationSyncLogs, this.timesheetSyncLogs);
            });
        }

        private void ItemTapped_Execute(object obj)
        {
            var memberContextDto = obj as MemberContextDto;
            if (memberContextDto != null)
            {
                // Status and end date are tied: tapping either one cycles both.
                if (memberContextDto.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activitystatusname") || memberContextDto.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activityenddate"))
                {
                    UpdateBothStatusAndEndDate(memberContextDto);
                    return;
                }
                ConflictResolver(memberContextDto);
            }

        }

        /// <summary>
        /// Cycles one field's choice: "Keep eSM Version" goes to "Keep Mobile Version", which goes
        /// to "Do Not Change" for in-scope activities, and anything else goes back to "Keep eSM
        /// Version". An out-of-scope activity therefore alternates between the two keep options.
        /// The choice is matched with Contains, so "Do Not Change", having neither "eSM" nor
        /// "Mobile", takes the last branch.
        /// </summary>
        private void ConflictResolver(MemberContextDto memberContextDto)
        {
            var localActivity = App.Database.GetDataActivity(memberContextDto.PrimaryCode);
            if (localActivity != null)
            {
                var activityAdditionalField = App.Database.GetDataActivitiesAdditionalField(
                   memberContextDto.DataSourceFieldCode, localActivity.ActivityIncId, localActivity.ActivitySqlId);
                // A field without its stored row has nowhere to keep the choice, so it stays as is.
                if (activityAdditionalField == null)
                    return;
                if (memberContextDto.SelectionData.Contains("eSM"))
                {
                    memberContextDto.SelectionData = "Keep Mobile Version";
                    activityAdditionalField.FieldValue = Convert.ToString(memberContextDto.Value);
                    // In this branch FieldValue takes Value and OldValue takes the conflict's
                    // OldValue, leaving the two different.
                    activityAdditionalField.OldValue = Convert.ToString(memberContextDto.OldValue);
                    memberContextDto.IgnoreConflict = true;
                    memberContextDto.IsEdited = true;
                    memberContextDto.DoNotUpdate = false;
                }
                else if (memberContextDto.SelectionData.Contains("Mobile") && !this.activitiesOutOfBusinessScope.Any(x => x.PrimaryCode.Equals_InvariantCultureIgnoreCase(localActivity.PrimaryCode)))
                {
                    memberContextDto.SelectionData = "Do Not Change";
                    activityAdditionalField.FieldValue = Convert.ToString(memberContextDto.Value);
                    // Both stored values become Value, and DoNotUpdate is set; this is the only
                    // branch that sets it.
                    activityAdditionalField.OldValue = Convert.ToString(memberContextDto.Value);
                    memberContextDto.IgnoreConflict = false;
                    memberContextDto.IsEdited = true;
                    memberContextDto.DoNotUpdate = true;
                }
                else
                {
                    memberContextDto.SelectionData = "Keep eSM Version";
                    // FieldValue reverts to the conflict's OldValue; OldValue in the row is left
                    // as it was.
                    activityAdditionalField.FieldValue = Convert.ToString(memberContextDto.OldValue);
                    memberContextDto.IgnoreConflict = false;
                    memberContextDto.IsEdited = false;
                    memberContextDto.DoNotUpdate = false;
                }

                // The activity is marked for update only in the "Do Not Change" case.
                localActivity.IsMarkedForUpdate = memberContextDto.DoNotUpdate;
                // The field row's flags are saved only when the activity update reports success.
                if (App.Database.UpdateActivity(localActivity))
                {
                    activityAdditionalField.IgnoreConflict = memberContextDto.IgnoreConflict;
                    activityAdditionalField.IsEdited = memberContextDto.IsEdited;
                    activityAdditionalField.DoNotUpdate = memberContextDto.DoNotUpdate;

                    App.Database.UpdateActivityAdditionalField(activityAdditionalField);
                }
            }
        }

        private void UpdateBothStatusAndEndDate(MemberContextDto memberContextDto)
        {
            // The indexer cannot miss here, because the constructor set every field's PrimaryCode
            // to its dictionary key.
            var statusAndEndDates = _fieldConflicts[memberContextDto.PrimaryCode].Where(item => item.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activitystatusname") || item.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("activityenddate"));
            foreach (var item in statusAndEndDates)
            {
                // Each field cycles from its own current choice, so if status and end date hold
                // different choices they stay out of step.
                ConflictResolver(item);
            }
        }
    }

    /// <summary>
    /// One group in the conflict list: the items are the activity's conflicting fields, headed by
    /// "code : name".
    /// </summary>
    public class ConflictModel : ObservableCollection<MemberContextDto>
    {
        public ConflictModel(Activity activity, IEnumerable<MemberContextDto> memberContexts)
        {
            this.ActivityTitle = $"{activity.PrimaryCode} : {activity.PrimaryName}";
            foreach (var item in memberContexts)
            {
                // Adding to Items writes to the underlying list without raising CollectionChanged,
                // which is enough while the object is still being built.
                this.Items.Add(item);
            }
        }
        public string ActivityTitle { get; private set; }
    }
}
