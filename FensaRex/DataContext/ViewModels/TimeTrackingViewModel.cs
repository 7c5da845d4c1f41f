/*
 * Drives the time tracking calendar. The selected date determines the current week, the month
 * picker entry, the week's day columns with their hour totals, and the day's editable tasks.
 * ChangeSelectedDate is the single entry point for moving the date, and it refuses to leave a day
 * with unsaved edits. LoadWeek rebuilds everything from the database and takes copies of the
 * loaded tasks. HasUnsavedChanges compares each task with its copy by position, so tasks are only
 * appended or flagged as deleted, never removed. Tasks added from the search page arrive through
 * MessagingCenter, and Dispose must unsubscribe every message subscribed in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.TimeTrackingModels;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Views.TimeTracking;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// The time tracking calendar: the week of the selected day with each day's effort, and the
    /// selected day's tasks from the local timesheets, edited, added, removed and saved day-wise.
    /// </summary>
    public class TimeTrackingViewModel : ViewModelBase
    {
        private readonly ITimeTrackingDataService timeTrackingDataService;
        /// <summary>
        /// Ordered newest first, so index 0 holds today's week and Last() holds the oldest week of
        /// the period.
        /// </summary>
        private readonly List<TimesheetInterval> timesheetWeeks;
        /// <summary>
        /// Null when the selected date falls outside every week of the period.
        /// </summary>
        private TimesheetInterval currentWeek;
        private List<TimeSheetActivity> weekActivities = new List<TimeSheetActivity>();
        // Every task of the selected day, removed ones included (flagged), and their copies as
        // loaded, for the unsaved-changes check.
        private List<TimesheetTaskModel_Droid> dayTasks = new List<TimesheetTaskModel_Droid>();
        private List<TimesheetTaskModel_Droid> originalDayTasks = new List<TimesheetTaskModel_Droid>();
        private DateTime selectedWeekDay;
        private ObservableCollection<TimesheetWeekDay> weekDays;
        private TimesheetMonth selectedMonth;
        private string searchText;
        private bool isToogled;
        private ObservableCollection<TimesheetTaskModel_Droid> currentTasks;
        private IList<object> selectedTasks = new ObservableCollection<object>();
        private TimesheetTaskModel_Droid selectedTimesheetTaskModelDroidForComments;

        public TimeTrackingViewModel()
        {
            timeTrackingDataService = DependencyService.Resolve<ITimeTrackingDataService>();
            // Newest week first, as many weeks as the server sends.
            timesheetWeeks = TimesheetDateHelper.GetTimesheetWeeks(DateTime.Today, App.TimeTrackingPeriodInWeeks);
            // Every day of every week is mapped to the first day of its month, then reduced to
            // distinct months in ascending order. For example, weeks from 20 Feb to 10 Apr give
            // February, March and April.
            Months = timesheetWeeks.SelectMany(TimesheetDateHelper.GetAllDatesBetween)
                .Select(day => new DateTime(day.Year, day.Month, 1)).Distinct().OrderBy(month => month)
                .Select(month => new TimesheetMonth(month)).ToList();

            BackButtonCommand = new Command(OnBackButton);
            // The list is newest first, so moving to the next, newer week lowers the index.
            NextWeekCommand = new Command(() => MoveWeek(-1));
            PreviousWeekCommand = new Command(() => MoveWeek(1));
            SelectedDateChangeCommand = new Command<TimesheetWeekDay>(day => ChangeSelectedDate(day.Date));
            SearchActivitiesCommand = new Command(ApplyFilter);
            ToogleEsmNonEsmActivitiesCommand = new Command(ApplyFilter);
            SaveTimesheetActivities = new Command(() => Save());
            NavigateToAddActivityCommand = new Command(NavigateToAddActivity);
            RemoveActivityCommand = new Command(RemoveSelectedActivities);

            // Each subscription here has a matching Unsubscribe in Dispose, and the two must stay
            // in step.
            MessagingCenter.Subscribe<SearchTimeTrackingActivityViewModel, List<TimeSheetActivity>>(this, Constants.AddActivityTask, OnAddTask);
            MessagingCenter.Subscribe<Application, TimesheetTaskModel_Droid>(this, Constants.TimeSheetEffortChanged, OnEffortChanged);
            MessagingCenter.Subscribe<Application>(this, Constants.RefreshLastSynchronizedTime, app => NotifyPropertyChanged(nameof(LastSyncronizedTime)));

            ChangeSelectedDate(DateTime.Today);
        }

        #region Properties

        public ICommand BackButtonCommand { get; }

        public ICommand NextWeekCommand { get; }

        public ICommand PreviousWeekCommand { get; }

        public ICommand SelectedDateChangeCommand { get; }

        public ICommand SearchActivitiesCommand { get; }

        public ICommand ToogleEsmNonEsmActivitiesCommand { get; }

        public ICommand SaveTimesheetActivities { get; }

        public ICommand NavigateToAddActivityCommand { get; }

        public ICommand RemoveActivityCommand { get; }

        public DateTime SelectedWeekDay
        {
            get { return selectedWeekDay; }
            set { selectedWeekDay = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Monday to Sunday of the selected week; days of a week cut at the year's edge are hidden.
        /// </summary>
        public ObservableCollection<TimesheetWeekDay> WeekDays
        {
            get { return weekDays; }
            set { weekDays = value; NotifyPropertyChanged(); }
        }

        public List<TimesheetMonth> Months { get; }

        /// <summary>
        /// Picking another month selects its first day inside the time tracking period.
        /// </summary>
        public TimesheetMonth SelectedMonth
        {
            get { return selectedMonth; }
            set
            {
                // Null, or the entry already selected, changes nothing.
                if (value == null || value == selectedMonth)
                {
                    return;
                }

                // Inside the month already shown, only the picker value is recorded and the day is
                // kept.
                if (value.Month.Year == SelectedWeekDay.Year && value.Month.Month == SelectedWeekDay.Month)
                {
                    selectedMonth = value;
                    NotifyPropertyChanged();
                    return;
                }

                // The oldest week's start is where the period begins. With a period starting on 15
                // Mar, picking March selects 15 Mar rather than 1 Mar.
                var firstDay = timesheetWeeks.Last().StartDate;
                ChangeSelectedDate(value.Month > firstDay ? value.Month : firstDay);
            }
        }

        public string SearchText
        {
            get { return searchText; }
            set { searchText = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Off lists the day's eSM activities, on the non-eSM ones.
        /// </summary>
        public bool IsToogled
        {
            get { return isToogled; }
            set { isToogled = value; NotifyPropertyChanged(); }
        }

        public ObservableCollection<TimesheetTaskModel_Droid> CurrentTasks
        {
            get { return currentTasks; }
            set { currentTasks = value; NotifyPropertyChanged(); }
        }

        public IList<object> SelectedTasks
        {
            get { return selectedTasks; }
            set { selectedTasks = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// The task whose travel time and comments AddCommentsView edits.
        /// </summary>
        public TimesheetTaskModel_Droid SelectedTimesheetTaskModelDroidForComments
        {
            get { return selectedTimesheetTaskModelDroidForComments; }
            set { selectedTimesheetTaskModelDroidForComments = value; NotifyPropertyChanged(); }
        }

        public string LastSyncronizedTime
        {
            get
            {
                var lastSyncronizedTime = CommonHelper.GetDateTimeValueFromAppProperties(Constants.LastSyncronizedTime);
                if (!lastSyncronizedTime.HasValue)
                {
                    return string.Empty;
                }

                // Without the platform service the time is shown in 24-hour form.
                var is24HourFormat = DependencyService.Get<IFileAccessService>()?.IsDevice24HourFormat() ?? true;
                return lastSyncronizedTime.Value.ToString(is24HourFormat ? "dd MMM yyyy HH:mm" : "dd MMM yyyy hh:mm tt");
            }
        }

        public bool IsTempUser => CommonHelper.UserDetails.IsTempUser;

        #endregion

        public override bool HasUnsavedChanges()
        {
            // This uses the index overload of Where, so each task is paired with its position for
            // IsChanged.
            return dayTasks.Where(IsChanged).Any();
        }

        /// <summary>
        /// Saves the selected day; false when a day is over its hours, so the caller stays.
        /// </summary>
        public override bool ExecuteSave()
        {
            return Save();
        }

        public override void Dispose()
        {
            base.Dispose();
            MessagingCenter.Unsubscribe<SearchTimeTrackingActivityViewModel, List<TimeSheetActivity>>(this, Constants.AddActivityTask);
            MessagingCenter.Unsubscribe<Application, TimesheetTaskModel_Droid>(this, Constants.TimeSheetEffortChanged);
            MessagingCenter.Unsubscribe<Application>(this, Constants.RefreshLastSynchronizedTime);
        }

        #region Private

        /// <summary>
        /// Added tasks follow the loaded ones, so a task past the copies is new.
        /// </summary>
        private bool IsChanged(TimesheetTaskModel_Droid task, int index)
        {
            // Deleted tasks stay in dayTasks with a flag, which keeps positions aligned with
            // originalDayTasks.
            return index >= originalDayTasks.Count || !CommonHelper.AreTimesheetTaskModelsEqual(task, originalDayTasks[index]);
        }

        private bool CanLeaveSelectedDay()
        {
            if (HasUnsavedChanges())
            {
                // The alert is not awaited. The method returns false at once and the day stays
                // selected.
                App.ShowAlert(Messages.UnsavedChangesMessage);
                return false;
            }

            return true;
        }

        private void MoveWeek(int step)
        {
            // For example, at index 2 a step of -1 gives index 1, the newer week. Steps beyond
            // either end do nothing.
            var index = timesheetWeeks.IndexOf(currentWeek) + step;
            if (index < 0 || index >= timesheetWeeks.Count)
            {
                return;
            }

            var week = timesheetWeeks[index];
            // The date moves seven days against the index step. For example, Wed 10th with step -1
            // gives Wed 17th.
            var date = SelectedWeekDay.AddDays(-7 * step);
            // The date is clamped into the target week, because weeks cut at the year's edge can
            // be shorter than seven days.
            ChangeSelectedDate(date < week.StartDate ? week.StartDate : date > week.EndDate ? week.EndDate : date);
        }

        private void ChangeSelectedDate(DateTime date)
        {
            if (!CanLeaveSelectedDay())
            {
                // The month picker goes back to the month still shown.
                NotifyPropertyChanged(nameof(SelectedMonth));
                return;
            }

            // Only the date part is kept, so later comparisons with task dates are exact.
            SelectedWeekDay = date.Date;
            currentWeek = timesheetWeeks.FirstOrDefault(week => week.StartDate <= SelectedWeekDay && SelectedWeekDay <= week.EndDate);
            // Set through the field, because the SelectedMonth setter would call
            // ChangeSelectedDate again.
            selectedMonth = Months.FirstOrDefault(month => month.Month.Year == SelectedWeekDay.Year && month.Month.Month == SelectedWeekDay.Month);
            NotifyPropertyChanged(nameof(SelectedMonth));
            LoadWeek();
        }

        /// <summary>
        /// Reads the selected week's timesheets from the database, then the selected day's tasks.
        /// </summary>
        private void LoadWeek()
        {
            int maxTimeSheetId = 0;
            // Only timesheets spanning exactly this week's start and end dates are kept.
            weekActivities = (App.Database.GetTimesheetActivities(currentWeek, timeTrackingDataService, ref maxTimeSheetId) ?? new List<TimeSheetActivity>())
                .Where(activity => activity.FromDate.Date == currentWeek.StartDate.Date && activity.ToDate.Date == currentWeek.EndDate.Date).ToList();

            // Steps back to Monday: ((int)DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6. A
            // week starting Thursday 1 Jan gives Monday 29 Dec, and the days before StartDate are
            // hidden.
            var monday = currentWeek.StartDate.AddDays(-(((int)currentWeek.StartDate.DayOfWeek + 6) % 7));
            WeekDays = new ObservableCollection<TimesheetWeekDay>(Enumerable.Range(0, 7).Select(index =>
            {
                var day = monday.AddDays(index);
                return new TimesheetWeekDay
                {
                    Date = day,
                    DayOfWeek = day.ToString("ddd"),
                    DayOfMonth = day.Day.ToString(),
                    Isvisible = currentWeek.StartDate <= day && day <= currentWeek.EndDate,
                    EffortOfDay = FormatEffort(weekActivities.SelectMany(activity => activity.Tasks).Where(task => task.Date.HasValue && task.Date.Value.Date == day).Sum(task => task.WorkingHours ?? 0))
                };
            }));

            var dayActivities = new List<TimeSheetActivity>();
            foreach (var activity in weekActivities)
            {
                var tasksOfDay = activity.Tasks.Where(task => task.Date.HasValue && task.Date.Value.Date == SelectedWeekDay).ToList();
                if (tasksOfDay.Any())
                {
                    // The copy gets its own Tasks list, so the week's activity keeps all of its
                    // tasks.
                    var dayActivity = activity.ShallowCopy();
                    dayActivity.Tasks = tasksOfDay;
                    dayActivities.Add(dayActivity);
                }
            }

            dayTasks = timeTrackingDataService.GetTimeSheetTasks(dayActivities, false);
            // Copies are taken in the same order as dayTasks, so IsChanged can compare tasks by
            // index.
            originalDayTasks = dayTasks.Select(task => task.GetShallowCopy()).ToList();
            ApplyFilter();
        }

        /// <summary>
        /// Shows the day's tasks of the kind the toggle selects whose name or code holds the search
        /// text.
        /// </summary>
        private void ApplyFilter()
        {
            var text = SearchText?.Trim() ?? string.Empty;
            // With the toggle off, only eSM tasks pass, and with it on, only non-eSM tasks. The
            // search is a case-insensitive substring match.
            CurrentTasks = new ObservableCollection<TimesheetTaskModel_Droid>(dayTasks.Where(task => !task.IsDeleted
                && task.IsEsmActivity == !IsToogled
                && (text.Length == 0
                    || (task.ActivityName ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                    || (task.ActivityCode ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)));
            // The selection is reset, so removal never acts on tasks that are now hidden.
            SelectedTasks = new ObservableCollection<object>();
        }

        private void OnEffortChanged(Application application, TimesheetTaskModel_Droid task)
        {
            // Ignores tasks that are not part of the selected day, such as tasks from another
            // instance.
            if (dayTasks.Contains(task))
            {
                UpdateEffortOfSelectedDay();
            }
        }

        private void UpdateEffortOfSelectedDay()
        {
            var day = WeekDays.FirstOrDefault(weekDay => weekDay.Date == SelectedWeekDay);
            if (day != null)
            {
                // Recomputed from the in-memory Effort of tasks that are not deleted, without
                // travel time, so the column follows unsaved edits.
                day.EffortOfDay = FormatEffort(dayTasks.Where(task => !task.IsDeleted).Sum(task => task.Effort ?? 0));
            }
        }

        private static string FormatEffort(double hours)
        {
            // Zero or less gives empty text, so a day with no hours shows a blank cell.
            return hours > 0 ? TimesheetDateHelper.GetTimeStringFromDecimal(hours) : string.Empty;
        }

        private async void NavigateToAddActivity()
        {
            // The search page offers the same kind of activity the toggle shows. Its picks come
            // back through AddActivityTask to OnAddTask.
            var searchViewModel = new SearchTimeTrackingActivityViewModel($"Add Activity - {SelectedWeekDay:dd MMM yyyy}")
            {
                IsNonEsmActivities = IsToogled
            };
            var searchPage = new SearchTimeTrackingActivityPage { BindingContext = searchViewModel };
            await Application.Current.MainPage.Navigation.PushAsync(searchPage);
        }

        /// <summary>
        /// Each chosen activity gets a timesheet of the selected week with one task on the selected
        /// day; Save stores it.
        /// </summary>
        private void OnAddTask(SearchTimeTrackingActivityViewModel sender, List<TimeSheetActivity> activities)
        {
            if (activities == null || !activities.Any())
            {
                return;
            }

            var newActivities = activities.Select(activity =>
            {
                var newActivity = activity.ShallowCopy();
                newActivity.FromDate = currentWeek.StartDate;
                newActivity.ToDate = currentWeek.EndDate;
                // Each copy carries one empty task dated on the selected day, with no hours yet.
                newActivity.Tasks = new List<TimeSheetActivityTask> { new TimeSheetActivityTask { Date = SelectedWeekDay } };
                return newActivity;
            }).ToList();

            // Appended after the loaded tasks, so IsChanged sees them as new.
            dayTasks.AddRange(timeTrackingDataService.GetTimeSheetTasks(newActivities, false));
            // Switches the list to the kind of the first added activity, so the new tasks are
            // visible.
            IsToogled = !newActivities.First().IsEsmActivity;
            ApplyFilter();
        }

        private void RemoveSelectedActivities()
        {
            foreach (var task in SelectedTasks.OfType<TimesheetTaskModel_Droid>().ToList())
            {
                // Both the view model and the underlying task are flagged. The task stays in
                // dayTasks so that Save can delete it and the indexes stay aligned.
                task.IsDeleted = true;
                task.Task.IsDeletedFromMobile = true;
            }

            ApplyFilter();
            UpdateEffortOfSelectedDay();
        }

        private bool Save()
        {
            var message = GetDayOverItsHoursMessage();
            if (!string.IsNullOrEmpty(message))
            {
                App.ShowAlert(message);
                return false;
            }

            // Passes the tasks to keep, the full list including deleted ones, and the day they
            // belong to.
            App.Database.SaveTimesheetDayWise(new ObservableCollection<TimesheetTaskModel_Droid>(dayTasks.Where(task => !task.IsDeleted)), dayTasks, SelectedWeekDay);
            // The queued reload rebuilds originalDayTasks from the database, after which
            // HasUnsavedChanges is false.
            Device.BeginInvokeOnMainThread(LoadWeek);
            App.ShowPopup(Messages.SavedSuccessfully, 1000);
            return true;
        }

        /// <summary>
        /// A changed task may take what the day's other tasks leave of 24 hours, working hours and
        /// travel time together.
        /// </summary>
        private string GetDayOverItsHoursMessage()
        {
            var sb = new StringBuilder();
            var tasks = dayTasks.Where(task => !task.IsDeleted).ToList();
            // Only changed or new tasks are checked. Their index comes from dayTasks, not from the
            // filtered list, so it lines up with the copies.
            foreach (var task in tasks.Where(task => IsChanged(task, dayTasks.IndexOf(task))))
            {
                // For example, if the other tasks total 6h effort and 2h travel, 16h remain. A
                // task with 15h effort and 2h travel needs 17h and is reported.
                double availableHours = 24 - tasks.Where(other => other != task).Sum(other => (other.Effort ?? 0) + (other.TravelTime ?? 0));
                if ((task.Effort ?? 0) + (task.TravelTime ?? 0) > availableHours)
                {
                    // Math.Max shows 0 when the other tasks already exceed 24 hours.
                    sb.AppendLine(string.Format(Messages.EffortExceedsMessage, SelectedWeekDay.ToString("dd MMM, ddd"), TimesheetDateHelper.GetTimeStringFromDecimal(Math.Max(availableHours, 0))));
                }
            }

            // Trim drops the final line break. An empty result means every task fits and Save
            // proceeds.
            return sb.ToString().Trim();
        }

        private async void OnBackButton()
        {
            if (CanLeaveSelectedDay())
            {
                await Application.Current.MainPage.Navigation.PopAsync();
            }
        }

        #endregion
    }

    /// <summary>
    /// One day column of the calendar.
    /// </summary>
    public class TimesheetWeekDay : ModelBase
    {
        private string effortOfDay;

        public DateTime Date { get; set; }

        public string DayOfWeek { get; set; }

        public string DayOfMonth { get; set; }

        public bool Isvisible { get; set; }

        public string EffortOfDay
        {
            get { return effortOfDay; }
            set { effortOfDay = value; NotifyPropertyChanged(); }
        }
    }

    /// <summary>
    /// A month of the time tracking period, for the month picker.
    /// </summary>
    public class TimesheetMonth
    {
        public TimesheetMonth(DateTime month)
        {
            Month = month;
        }

        public DateTime Month { get; }

        public string MonthName => Month.ToString("MMMM yyyy");
    }
}
