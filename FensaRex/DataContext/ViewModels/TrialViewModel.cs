/*
 * Backs a trial's detail page. It loads the trial's activity record, its child activities and its
 * location fields, and it finds or builds this week's timesheet entry with one task per day up to
 * today. A stopwatch driven by a one-second timer counts time for today's task: starting seeds it
 * from the stored working hours, and stopping writes the total back. HasUnsavedChanges compares
 * child end dates, the timesheet tasks against a deep-cloned snapshot, and the location fields
 * against their stored values; ExecuteSave checks each day's total before running the save
 * command. When a child activity is saved, a messaging-center notice reloads the children and
 * re-hooks their handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// View model for one trial. The stopwatch timer and its start time are static, so every
    /// instance shares one timer.
    /// </summary>
    public class TrialViewModel : ViewModelBase
    {
        private Trial trial;

        public TrialViewModel(Trial trial)
        {
            this.trial = trial;
            // Children must be loaded before SubscribeToEvents, because that method attaches
            // handlers only to the items present at that moment.
            ChildActivities = new ObservableCollection<ActivityModel>(this.GetTrialActivities());
            this.SubscribeToEvents();
            this.InitTrialViewModel();
            // Must run before CreateActivityTimer: assigning TrialActivityTimeSheetTasks sets
            // today's task, which the timer setup reads to seed the display.
            GenerateTimesheetForTheTrial();
            CreateActivityTimer();
            ShowDeviationsCommand = new ShowDeviationsCommand();
            ShowFilesCommand = new ShowFilesCommand();
            SaveCommand = new SaveTrialCommand();
            GetGPSCommand = new GetGPSCoordinatesCommand();
            CancelCommand = new CustomCommand(Cancel_Execute);
            ActivityTappedCommand = new ActivityTappedCommand(this);
            ActivityTimeStartCommand = new ActivityTimeStartCommand(this);
            ActivityTimeStopCommand = new ActivityTimeStopCommand(this);
            NavigateToTrialLocationCommand = new NavigateToTrialLocationCommand(this);
        }

        #region Variables

        private ActivityModel trialActivity;
        private string trialLocationTown, gpsCoordinates, threeWordsLocation;
        private bool located, isStopClockRunning;
        /// <summary>
        /// Shared across instances. Creating another view model replaces it through
        /// CreateActivityTimer, and disposing any instance stops and disposes whatever timer is
        /// current.
        /// </summary>
        private static Timer activityTimer;
        /// <summary>
        /// Total seconds shown on the stopwatch, including hours already recorded for today before
        /// the current run.
        /// </summary>
        private double elapsedSeconds;
        /// <summary>
        /// Wall-clock time of the latest start. Each tick measures from this value, so a late or
        /// skipped tick loses no time.
        /// </summary>
        private static DateTime lastStopWatchStartTime;
        private string activityStopWatchTime;
        public bool CanCheckForStopClockRunning = false;
        /// <summary>
        /// Resets the display to zero, then seeds it from today's recorded hours when there are
        /// any. Example: WorkingHours 1.5 becomes a span of 5400 seconds, so the display reads
        /// 01:30:00 and elapsedSeconds is 5400. The new timer is created stopped;
        /// StartActivityTimer starts it.
        /// </summary>
        internal void CreateActivityTimer()
        {
            this.elapsedSeconds = 0;
            ActivityStopWatchTime = "00:00:00";

            if (TrialActivityTimeSheetTaskForToday != null)
            {
                if (this.trialActivityTimeSheetTaskForToday.WorkingHours.HasValue)
                {
                    TimeSpan totalHours = TimeSpan.FromHours(this.trialActivityTimeSheetTaskForToday.WorkingHours.Value);
                    ActivityStopWatchTime = String.Format("{0:00}:{1:00}:{2:00}", totalHours.Hours, totalHours.Minutes, totalHours.Seconds);
                    this.elapsedSeconds = totalHours.TotalSeconds;
                }
            }

            // Unhooks and disposes the previous shared timer first, so its Elapsed handler cannot
            // keep firing against an older view model.
            if (activityTimer != null)
            {
                activityTimer.Elapsed -= ActivityTimerOnElapsed;
                activityTimer.Dispose();
            }

            activityTimer = new Timer(1000);
            activityTimer.Elapsed += ActivityTimerOnElapsed;
        }

        /// <summary>
        /// Deep-cloned snapshot of the tasks, taken when the timesheet is generated.
        /// HasTimeSheetChangesPresent compares the current tasks against it by position.
        /// </summary>
        private List<TimeSheetActivityTask> originalActivityTasks;

        #endregion

        #region Public Properties

        public ICommand SaveCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand ShowFilesCommand { get; private set; }

        public ICommand GetGPSCommand { get; private set; }

        public ICommand ShowDeviationsCommand { get; private set; }
        public ICommand ActivityTappedCommand { get; private set; }
        public ICommand ActivityTimeStartCommand { get; private set; }
        public ICommand ActivityTimeStopCommand { get; private set; }
        public ICommand NavigateToTrialLocationCommand { get; private set; }

        public ActivityModel TrialActivity
        {

            get { return trialActivity; }

            set
            {
                if (trialActivity != value)
                {
                    trialActivity = value;
                    NotifyPropertyChanged("TrialActivity");
                }
            }
        }

        /// <summary>
        /// Text of the field coded "farmer", matched ignoring case. It is null when the field is
        /// missing or has no value. SingleOrDefault throws if more than one field carries that
        /// code.
        /// </summary>
        public string Farmer
        {
            get
            {
                return this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("farmer"))?.Value?.ToString();
            }
        }

        /// <summary>
        /// Same lookup as Farmer, for the field coded "crop".
        /// </summary>
        public string Crop
        {
            get
            {
                return this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("crop"))?.Value?.ToString();
            }
        }

        /// <summary>
        /// Same lookup as Farmer, for the field coded "target".
        /// </summary>
        public string Target
        {
            get
            {
                return this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("target"))?.Value?.ToString();
            }
        }

        public string TrialLocationTown
        {
            get
            {
                return this.trialLocationTown;
            }

            set
            {
                this.trialLocationTown = value;
                NotifyPropertyChanged("TrialLocationTown");
            }
        }

        public string GPSCoordinates
        {
            get
            {
                return this.gpsCoordinates;
            }

            set
            {
                this.gpsCoordinates = value;
                NotifyPropertyChanged("GPSCoordinates");
            }
        }

        public string ThreeWordsLocation
        {
            get
            {
                return this.threeWordsLocation;
            }
            set
            {
                if (this.threeWordsLocation != value)
                {
                    this.threeWordsLocation = value;
                    NotifyPropertyChanged("ThreeWordsLocation");
                }
            }
        }

        public bool Located
        {
            get
            {
                return this.located;
            }

            set
            {
                this.located = value;
                NotifyPropertyChanged("Located");
            }
        }

        /// <summary>
        /// Mirrors the value into the app-wide flag, which Cancel_Execute checks before allowing
        /// navigation away.
        /// </summary>
        public bool IsStopClockRunning
        {
            get { return isStopClockRunning; }
            set
            {
                if (isStopClockRunning != value)
                {
                    isStopClockRunning = value;
                    App.IsActivityTimeStopClockRunning = value;
                    NotifyPropertyChanged("IsStopClockRunning");
                }
            }
        }

        public string ActivityStopWatchTime
        {
            get { return activityStopWatchTime; }
            set
            {
                if (activityStopWatchTime != value)
                {
                    activityStopWatchTime = value;
                    NotifyPropertyChanged("ActivityStopWatchTime");
                }
            }
        }

        private ObservableCollection<ActivityModel> childActivities;
        public ObservableCollection<ActivityModel> ChildActivities
        {
            get
            {
                return childActivities;
            }
            set
            {
                if (childActivities != value)
                {
                    childActivities = value;
                    NotifyPropertyChanged("ChildActivities");
                }
            }
        }

        private ObservableCollection<TimeSheetActivityTask> trialActivityTimeSheetTasks;
        public bool IsBusy;
        /// <summary>
        /// A new collection is split into today's task and all other days. Null clears all three
        /// values. Only this property's own change is raised here; the two derived properties raise
        /// theirs through their setters.
        /// </summary>
        public ObservableCollection<TimeSheetActivityTask> TrialActivityTimeSheetTasks
        {
            get { return trialActivityTimeSheetTasks; }
            set
            {
                if (value == null)
                {
                    TrialActivityTimeSheetTaskForToday = null;
                    TrialActivityTimeSheetTasksForPastDays = null;
                    trialActivityTimeSheetTasks = null;
                }
                else
                {
                    // Compares the whole DateTime with midnight today, so a task whose Date has a
                    // time part is not treated as today. A task with a null Date fails this test
                    // and goes to the past days.
                    TrialActivityTimeSheetTaskForToday = value.FirstOrDefault(x => x.Date == DateTime.Today);

                    TrialActivityTimeSheetTasksForPastDays = new ObservableCollection<TimeSheetActivityTask>(value.Where(x => x.Date != DateTime.Today));
                    trialActivityTimeSheetTasks = value;
                }

                NotifyPropertyChanged("TrialActivityTimeSheetTasks");
            }
        }

        private TimeSheetActivityTask trialActivityTimeSheetTaskForToday;
        public TimeSheetActivityTask TrialActivityTimeSheetTaskForToday
        {
            get { return trialActivityTimeSheetTaskForToday; }
            set
            {
                if (trialActivityTimeSheetTaskForToday != value)
                {
                    trialActivityTimeSheetTaskForToday = value;
                    NotifyPropertyChanged("TrialActivityTimeSheetTaskForToday");
                }
            }
        }

        private ObservableCollection<TimeSheetActivityTask> trialActivityTimeSheetTasksForPastDays;
        public ObservableCollection<TimeSheetActivityTask> TrialActivityTimeSheetTasksForPastDays
        {
            get { return trialActivityTimeSheetTasksForPastDays; }
            set
            {
                if (trialActivityTimeSheetTasksForPastDays != value)
                {
                    trialActivityTimeSheetTasksForPastDays = value;
                    NotifyPropertyChanged("TrialActivityTimeSheetTasksForPastDays");
                }
            }
        }

        private TimeSheetActivity trialTimeSheetActivity;
        /// <summary>
        /// Read-only; GenerateTimesheetForTheTrial assigns it and ReCalculateStopWatchTimeForToday
        /// reads it.
        /// </summary>
        public TimeSheetActivity TrialTimeSheetActivity
        {
            get { return trialTimeSheetActivity; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Finds the timesheet activity for the week containing today whose code matches the
        /// trial's primary code and that is flagged IsEsmActivity. If there is none, it builds one
        /// from the trial's activity data, spanning that week and flagged as created on mobile and
        /// pending sync. In both cases the tasks are filled in, exposed to the view and
        /// snapshotted. The new activity is not written to the database here.
        /// </summary>
        internal TimeSheetActivity GenerateTimesheetForTheTrial()
        {
            // Asks for one week starting from today; First throws if the helper returns no
            // interval.
            TimesheetInterval timesheetInterval = TimesheetDateHelper.GetTimesheetWeeks(DateTime.Today, 1).First();

            TimeSheetActivity timesheetActivity = App.Database.GetTimesheetsActivitiesWithTasks(timesheetInterval)
                .FirstOrDefault(x => x.ActivityCode == this.trial.TrialActivity.PrimaryCode && x.IsEsmActivity);

            if (timesheetActivity != null)
            {
                this.GenerateTimesheetTasks(timesheetActivity);
                this.TrialActivityTimeSheetTasks = new ObservableCollection<TimeSheetActivityTask>(timesheetActivity.Tasks);
                // The snapshot is taken after GenerateTimesheetTasks, so blank placeholder days
                // added there do not count as unsaved changes.
                this.originalActivityTasks = timesheetActivity.Tasks.DeepClone();
                this.trialTimeSheetActivity = timesheetActivity;
                return timesheetActivity;
            }
            else
            {
                TimeSheetActivity timesheetActivityToBeAdded = new TimeSheetActivity();
                timesheetActivityToBeAdded.ActivityCode = this.trial.TrialActivity.PrimaryCode;
                timesheetActivityToBeAdded.ActivityName = this.trial.TrialActivity.PrimaryName;
                timesheetActivityToBeAdded.SqlID = this.trial.TrialActivity.Key.SqlId;
                timesheetActivityToBeAdded.IncID = this.trial.TrialActivity.Key.IncId;
                timesheetActivityToBeAdded.ActivityStatus = this.trial.TrialActivity.ActivityStatus;
                timesheetActivityToBeAdded.IsAddedExplicitly = true;
                timesheetActivityToBeAdded.IsPendingForSync = true;
                timesheetActivityToBeAdded.IsCreatedFromMobile = true;
                timesheetActivityToBeAdded.IsEsmActivity = true;
                timesheetActivityToBeAdded.CoreActivityTypeCode = this.trial.TrialActivity.CoreActivityTypeCode;
                timesheetActivityToBeAdded.CoreActivityTypeName = this.trial.TrialActivity.CoreActivityTypeName;
                timesheetActivityToBeAdded.ActivityCategoryCode = this.trial.TrialActivity.ActivityCategoryCode;
                timesheetActivityToBeAdded.ActivityCategoryName = this.trial.TrialActivity.ActivityCategoryName;
                timesheetActivityToBeAdded.FromDate = timesheetInterval.StartDate;
                timesheetActivityToBeAdded.ToDate = timesheetInterval.EndDate;
                this.GenerateTimesheetTasks(timesheetActivityToBeAdded);
                this.TrialActivityTimeSheetTasks = new ObservableCollection<TimeSheetActivityTask>(timesheetActivityToBeAdded.Tasks);
                this.originalActivityTasks = timesheetActivityToBeAdded.Tasks.DeepClone();
                this.trialTimeSheetActivity = timesheetActivityToBeAdded;
                return timesheetActivityToBeAdded;
            }
        }

        /// <summary>
        /// Re-reads today's stored hours, because they may have been edited since
        /// CreateActivityTimer ran. It then records the base seconds and the start time and starts
        /// the shared timer. Today's task must not be null. The display text is set on the main
        /// thread.
        /// </summary>
        internal void StartActivityTimer()
        {
            if (TrialActivityTimeSheetTaskForToday.WorkingHours.HasValue)
            {
                elapsedSeconds = TimeSpan.FromHours(TrialActivityTimeSheetTaskForToday.WorkingHours.Value).TotalSeconds;
                TimeSpan elapsedTimeSpan = TimeSpan.FromSeconds(elapsedSeconds);
                Device.BeginInvokeOnMainThread(() =>
                {
                    ActivityStopWatchTime = String.Format("{0:00}:{1:00}:{2:00}", elapsedTimeSpan.Hours, elapsedTimeSpan.Minutes, elapsedTimeSpan.Seconds);
                });
            }
            else
            {
                elapsedSeconds = 0;
            }

            // Base for every tick: total = base + wall-clock time since start. Example: base 3600,
            // started 30 minutes ago, total 5400.
            workedSecondsOnStopWatchStart = elapsedSeconds;
            lastStopWatchStartTime = DateTime.Now;
            IsStopClockRunning = true;
            activityTimer.Start();
        }

        private double workedSecondsOnStopWatchStart;

        /// <summary>
        /// Stops the timer and stores the total as hours on today's task. Example: 7200 elapsed
        /// seconds are stored as 2.0 hours.
        /// </summary>
        internal void StopActivityTimer()
        {
            IsStopClockRunning = false;
            activityTimer.Stop();
            TimeSpan totalWorkingHours = TimeSpan.FromSeconds(elapsedSeconds);
            TrialActivityTimeSheetTaskForToday.SetWorkingHoursWithSeconds(totalWorkingHours.TotalHours);
        }

        /// <summary>
        /// Loads the full details of the trial's activity by primary code, then copies four fields
        /// into the bindable properties. If no details are found, all four keep their current
        /// values.
        /// </summary>
        public void InitTrialViewModel()
        {
            this.TrialActivity = DataProvider.GetActivityDetails(trial.TrialActivity.PrimaryCode);
            
            if (this.TrialActivity != null)
            {
                // The lookup runs twice: once to test for the field and once to read it. A missing
                // field gives null.
                this.TrialLocationTown = this.TrialActivity.AvailableFields
                   .SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("TrialLocationTown")) != null ? this.TrialActivity
                   .AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("TrialLocationTown"))?.Value?.ToString() : null;

                this.GPSCoordinates = this.TrialActivity.AvailableFields
                   .SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("gpscoordinates")) != null ? this.TrialActivity
                   .AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("gpscoordinates"))?.Value?.ToString() : null;

                this.ThreeWordsLocation = this.TrialActivity.AvailableFields
                   .SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("What3Words")) != null ? this.TrialActivity
                   .AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("What3Words"))?.Value?.ToString() : null;

                // Located is true only when the field's text equals "true" ignoring case. A
                // missing field or a null value gives false.
                this.Located = this.TrialActivity.AvailableFields
                   .SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("islocated")) != null ? this.TrialActivity
                   .AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("islocated"))?.Value?.ToString().Equals_InvariantCultureIgnoreCase(Boolean.TrueString.ToLower()) == true : false;
            }
        }
        #endregion

        /// <summary>
        /// Checks child end dates first, then the timesheet tasks, then the four location fields.
        /// It returns true at the first difference it finds.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            if (this.HasTrialActivitiesDoneDateChangesPresent())
                return true;

            if (this.HasTimeSheetChangesPresent())
            {
                return true;
            }

            // When a field is missing, a change counts only if the local value is non-blank. When
            // the field is present, its text must equal the local value, a null local value
            // counting as empty; the located flag compares as a boolean, ignoring case.
            if (this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("TrialLocationTown")) != null ?
                 Convert.ToString(this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("TrialLocationTown")).Value) != (this.TrialLocationTown ?? string.Empty) : string.IsNullOrWhiteSpace(this.TrialLocationTown) == false)
            {
                return true;
            }

            if (this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("gpscoordinates")) != null ?
                Convert.ToString(this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("gpscoordinates")).Value) != (this.GPSCoordinates ?? string.Empty) : string.IsNullOrWhiteSpace(this.GPSCoordinates) == false)
            {
                return true;
            }
            if (this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("What3Words")) != null ?
                Convert.ToString(this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("What3Words")).Value) != (this.ThreeWordsLocation ?? string.Empty) : string.IsNullOrWhiteSpace(this.ThreeWordsLocation) == false)
            {
                return true;
            }
            // A missing field counts as a change only while Located is true.
            if (this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("islocated")) != null ?
                Convert.ToString(this.TrialActivity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode.Equals_InvariantCultureIgnoreCase("islocated")).Value).Equals_InvariantCultureIgnoreCase(Boolean.TrueString) != this.Located : (this.Located != false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reloads the children from the store and reports a change when any child with a matching
        /// Id has a different end date. Children that are missing from the reloaded list are
        /// ignored.
        /// </summary>
        internal bool HasTrialActivitiesDoneDateChangesPresent()
        {
            List<ActivityModel> trialActivitiesFromDb = this.GetTrialActivities();

            return this.ChildActivities.ToList().Any(x => trialActivitiesFromDb.Any(y => x.Id == y.Id && x.ActivityEndDate != y.ActivityEndDate));
        }

        internal bool HasTimeSheetChangesPresent()
        {
            // Pairs items by index, so the current collection must hold at least as many tasks, in
            // the same order, as the snapshot. Both come from the same task list in
            // GenerateTimesheetForTheTrial.
            for (int i = 0; i <= this.originalActivityTasks.Count - 1; i++)
            {      
                if (!this.originalActivityTasks[i].AreTimesheetTasksEqual(this.trialActivityTimeSheetTasks[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads today's task back from the database and copies its working hours onto the
        /// in-memory task after a 50 ms delay. Nothing happens if the database has no task for
        /// today.
        /// </summary>
        internal async void ReCalculateStopWatchTimeForToday()
        {
            TimeSheetActivityTask timesheetTaskOfToday = App.Database.GetTimesheetTasks(this.TrialTimeSheetActivity).ToList().FirstOrDefault(x => x.Date.Value.Date == DateTime.Today.Date);

            if (timesheetTaskOfToday != null)
            {
                await Task.Delay(50);
                TrialActivityTimeSheetTaskForToday.SetWorkingHoursWithSeconds(timesheetTaskOfToday.WorkingHours);
            }
        }

        /// <summary>
        /// Returns false, without saving, when any day's total is over its limit. Otherwise it
        /// executes the save command and returns true once IsBusy reads false.
        /// </summary>
        public override bool ExecuteSave()
        {
            bool checkCanSave = Task.Run(async () => await this.CanSaveTrialDetailTimesheet()).Result;

            if (!checkCanSave)
                return false;
            
            SaveCommand.Execute(this);

            do
            {
            } while (IsBusy);

            return true;
        }

        /// <summary>
        /// Checks the limits only when the timesheet tasks have changed. For each task it adds
        /// working and travel time and compares the sum with the hours available that day. Example:
        /// available 8, working 6, travel 3 gives 9 &gt; 8, so a line is added. All offending days
        /// are collected into one alert.
        /// </summary>
        internal async Task<bool> CanSaveTrialDetailTimesheet()
        {
            StringBuilder sb = new StringBuilder();

            if (this.HasTimeSheetChangesPresent())
            {
                foreach (var timeSheetTask in this.TrialActivityTimeSheetTasks.ToList())
                {
                    double totalWorkingHoursForTimeSheetTask = 0;
                    double availableWorkingHoursForDate = timeSheetTask.GetAvailableHoursForTheDay();

                    if (timeSheetTask.WorkingHours != null)
                    {
                        totalWorkingHoursForTimeSheetTask += timeSheetTask.WorkingHours.Value;
                    }

                    if (timeSheetTask.TravelTime != null)
                    {
                        totalWorkingHoursForTimeSheetTask += timeSheetTask.TravelTime.Value;
                    }

                    if (totalWorkingHoursForTimeSheetTask > availableWorkingHoursForDate)
                    {
                        TimeSpan ts = TimeSpan.FromHours(availableWorkingHoursForDate);
                        // The available time is formatted as whole total hours plus the span's
                        // minutes. Example: 7.5 hours gives "07:30".
                        sb.AppendLine(string.Format("Effort for {0} exceeds 24 hours. Available effort is {1}.", timeSheetTask.Date.Value.ToString("dd MMM, ddd"), string.Format("{0:00}:{1:mm}", (int)ts.TotalHours, ts)));
                    }
                }

                // The alert is not awaited: ExecuteSave blocks its thread, which may be the main
                // thread the alert needs, on this result.
                if (!string.IsNullOrWhiteSpace(sb.ToString()))
                {
                    _ = App.ShowAlert(sb.ToString());
                    return false;
                }
            }
            return true;
        }

        #region Private

        /// <summary>
        /// Blocks leaving the page while the app-wide stopwatch flag is set; otherwise pops the
        /// current page.
        /// </summary>
        private async void Cancel_Execute(object obj)
        {
            if (App.IsActivityTimeStopClockRunning)
            {
                await App.ShowAlert(Constants.ErrorMessages.StopWatchRunning);
                return;
            }
            Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync();
        }

        /// <summary>
        /// Two paths. If Tasks is null, the data provider fills the whole week. Otherwise a blank
        /// task carrying the timesheet's Id is added for each day of this week up to today that has
        /// no task yet. Both paths then keep only tasks dated today or earlier, newest first; a
        /// null date fails the filter. Example: if the week starts Monday and today is Wednesday,
        /// the tasks end up ordered Wednesday, Tuesday, Monday.
        /// </summary>
        private void GenerateTimesheetTasks(TimeSheetActivity timeSheetActivity)
        {
            Guard.ArgumentNotNull(timeSheetActivity, "timeSheetActivity");

            if (timeSheetActivity.Tasks == null)
            {
                timeSheetActivity.Tasks = new List<TimeSheetActivityTask>();
                DataProvider.AssignActivityTaskForEntireWeek(timeSheetActivity, true);

                List<TimeSheetActivityTask> tasksToBeAddedForSaving = timeSheetActivity.Tasks
                .Where(x => x.Date <= DateTime.Today).OrderByDescending(x => x.Date).ToList();

                timeSheetActivity.Tasks = tasksToBeAddedForSaving.ToList();
                return;
            }
            TimesheetInterval timesheetInterval = TimesheetDateHelper.GetTimesheetWeeks(DateTime.Today, 1).First();

            foreach (var date in TimesheetDateHelper.GetAllDatesBetween(timesheetInterval).Where(x => x.Date <= DateTime.Today).ToList())
            {
                TimeSheetActivityTask existingTimeSheetActivityTask = timeSheetActivity.Tasks.FirstOrDefault(x => x.Date.HasValue && x.Date.Value.Date == date.Date);
                if (existingTimeSheetActivityTask == null)
                {
                    var timesheetActivityTask = new TimeSheetActivityTask
                    {
                        Date = date,
                        TimesheetId = timeSheetActivity.Id,
                    };
                    timeSheetActivity.Tasks.Add(timesheetActivityTask);
                }
            }

            List<TimeSheetActivityTask> tasksToBeAdded = timeSheetActivity.Tasks
                .Where(x => x.Date <= DateTime.Today).OrderByDescending(x => x.Date).ToList();
            timeSheetActivity.Tasks = tasksToBeAdded.ToList();
        }

        /// <summary>
        /// Setting a child's end date sets its status to "DO". Clearing it restores the status from
        /// the OldValue of the "activitystatusname" field. That code is matched exactly here, not
        /// ignoring case.
        /// </summary>
        private void ChildActivity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActivityEndDate" && sender is ActivityModel)
            {
                ActivityModel activityModel = sender as ActivityModel;
                if (activityModel.ActivityEndDate != null)
                {
                    activityModel.ActivityStatus = "DO";
                }
                else
                {
                    MemberContextDto activityStatusNameContextDto = activityModel.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode == "activitystatusname");
                    if (activityStatusNameContextDto != null)
                    {
                        activityModel.ActivityStatus = activityStatusNameContextDto.OldValue.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Old items are unhooked before the collection is replaced, so the discarded objects no
        /// longer call back into this view model. The new items are then hooked.
        /// </summary>
        private void OnActivityDoneDateUpdated(object sender, ActivityModel savedActivity)
        {
            UnSubscribeToActivityModelPropertyChanges();
            this.ChildActivities = new ObservableCollection<ActivityModel>(this.GetTrialActivities());
            SubscribeToActivityModelPropertyChanges();
        }

        /// <summary>
        /// Selects activities whose parent code is the trial's primary code, leaving out the trial
        /// itself by IncId. It orders them by DisplayOrder, then replaces each with its full
        /// details looked up by primary code.
        /// </summary>
        private List<ActivityModel> GetTrialActivities()
        {
            return DataProvider.GetActivitiesDataOffline().ToList().Where(a => a.ParentActivityCode == trial.TrialActivity.PrimaryCode && trial.TrialActivity.Key.IncId != a.Key.IncId).ToList()
                .OrderBy(a => a.DisplayOrder).ToList().Select(x => DataProvider.GetActivityDetails(x.PrimaryCode)).ToList();
        }

        /// <summary>
        /// Runs on the timer's thread. After more than 10 hours, or once the date differs from the
        /// start date, it stops the run. The display then falls back to today's stored hours, and
        /// nothing from that run is written to today's task.
        /// </summary>
        private void ActivityTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            var span = DateTime.Now - lastStopWatchStartTime;
            elapsedSeconds = workedSecondsOnStopWatchStart + span.TotalSeconds;
            TimeSpan elapsedTimeSpan = TimeSpan.FromSeconds(elapsedSeconds);
            // Same interval as span, measured again for the auto-stop test.
            TimeSpan currentlyElapsedTime = DateTime.Now.Subtract(lastStopWatchStartTime);
            if (currentlyElapsedTime.TotalHours > 10 || DateTime.Now.Date != lastStopWatchStartTime.Date)
            {
                if (TrialActivityTimeSheetTaskForToday.WorkingHours.HasValue)
                {
                    elapsedSeconds = TimeSpan.FromHours(TrialActivityTimeSheetTaskForToday.WorkingHours.Value).TotalSeconds;
                }
                else
                {
                    elapsedSeconds = 0;
                }
                elapsedTimeSpan = TimeSpan.FromSeconds(elapsedSeconds);
                IsStopClockRunning = false;
                activityTimer.Stop();
            }
            // The display property is bound to the UI, so it is updated on the main thread rather
            // than the timer's thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                ActivityStopWatchTime = String.Format("{0:00}:{1:00}:{2:00}", elapsedTimeSpan.Hours, elapsedTimeSpan.Minutes, elapsedTimeSpan.Seconds);
            });
        }

        /// <summary>
        /// Listens for saved-activity messages sent by SaveActivityDetailCommand, and hooks every
        /// current child.
        /// </summary>
        private void SubscribeToEvents()
        {
            MessagingCenter.Subscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved, this.OnActivityDoneDateUpdated);
            SubscribeToActivityModelPropertyChanges();
        }

        private void UnSubscribeToEvents()
        {
            MessagingCenter.Unsubscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved);
            UnSubscribeToActivityModelPropertyChanges();
        }
        private void SubscribeToActivityModelPropertyChanges()
        {
            if (ChildActivities == null)
            {
                return;
            }
            foreach (ActivityModel childActivity in ChildActivities)
            {
                childActivity.PropertyChanged += ChildActivity_PropertyChanged;
            }
        }
        private void UnSubscribeToActivityModelPropertyChanges()
        {
            if (ChildActivities == null)
            {
                return;
            }
            foreach (ActivityModel childActivity in ChildActivities)
            {
                childActivity.PropertyChanged -= ChildActivity_PropertyChanged;
            }
        }
        /// <summary>
        /// Stops and disposes the shared timer and removes every subscription. Clearing
        /// IsStopClockRunning also clears the app-wide flag, but only if it was set, because the
        /// setter acts only on a change.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            IsStopClockRunning = false;
            activityTimer.Stop();
            activityTimer.Dispose();
            UnSubscribeToEvents();
        }
        #endregion
    }
}
