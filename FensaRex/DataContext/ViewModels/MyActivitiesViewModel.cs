/*
 * Lists activities whose PrimaryCode contains '/' and filters them by role (All, PI or Operator)
 * and by a start date. It can match that date exactly or include everything up to it. Activities
 * holds the full loaded list and FilteredActivities the shown subset; changing the role, the date
 * or ShowAll rebuilds the subset from Activities. A saved activity is reloaded from the database
 * and swapped into both lists at the same positions.
 */
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class MyActivitiesViewModel : ViewModelBase
    {
        List<ActivityModel> activities = new List<ActivityModel>();
        ObservableCollection<ActivityModel> filteredActivities;
        DateTime filterDate;
        string selectedFilterOption;
        bool showAll;
        bool isInitializingFilter;
        /// <summary>
        /// The single quotes make these literal text in a .NET custom date format, so a control
        /// using the format shows Today or Tomorrow instead of a date.
        /// </summary>
        string today = "'Today'";
        string tomorrow = "'Tomorrow'";
        string filterDateFormat = "MMM dd yyyy";

        public MyActivitiesViewModel()
        {
            InitFilters();
            CalendarFocusComamnd = new FilterCalendarFocusCommand();
            PickerFocusComamnd = new FilterPickerFocusCommand();
            ActivityTappedCommand = new ActivityTappedCommand();
            GetActivities();
            MessagingCenter.Subscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved, OnActivitySaved);
        }

        public List<string> FilterOptions { get; private set; }

        public string SelectedFilterOption
        {
            get { return selectedFilterOption; }
            set
            {
                if (selectedFilterOption != value)
                {
                    selectedFilterOption = value;
                    ApplyFilter();
                }
            }
        }

        public DateTime FilterDate
        {
            get { return filterDate; }
            set
            {
                if (filterDate != value)
                {
                    filterDate = value;
                    NotifyPropertyChanged(nameof(DateFormat));
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// On UWP this always returns the plain pattern. On other platforms it returns the quoted
        /// Today or Tomorrow literal when FilterDate is the current date or the next day.
        /// </summary>
        public string DateFormat
        {
            get
            {
                if (Device.RuntimePlatform == Device.UWP)
                {
                    return filterDateFormat;
                }

                var currentDate = DateTime.Now.Date;
                if (FilterDate == currentDate)
                {
                    return today;
                }
                else if (FilterDate == currentDate.AddDays(1))
                {
                    return tomorrow;
                }

                return filterDateFormat;
            }
        }

        /// <summary>
        /// The latest selectable date is 29 days from now.
        /// </summary>
        public DateTime FilterMaxDate => DateTime.Now.AddDays(29);

        public ICommand CalendarFocusComamnd { get; private set; }

        public ICommand PickerFocusComamnd { get; private set; }

        public ICommand ActivityTappedCommand { get; private set; }

        public bool ShowAll
        {
            get { return showAll; }
            set
            {
                if (showAll != value)
                {
                    showAll = value;
                    ApplyFilter();
                }
            }
        }

        public List<ActivityModel> Activities
        {
            get
            {
                return activities;
            }
            set
            {
                if (activities != value)
                {
                    activities = value; NotifyPropertyChanged(nameof(Activities));
                }
            }
        }

        public ObservableCollection<ActivityModel> FilteredActivities
        {
            get
            {
                return filteredActivities;
            }
            set
            {
                if (filteredActivities != value)
                {
                    filteredActivities = value; NotifyPropertyChanged(nameof(FilteredActivities));
                }
            }
        }

        /// <summary>
        /// While the flag is set, ApplyFilter returns early, so the two setters below store their
        /// defaults without filtering. The first filtered list is built by GetActivities.
        /// </summary>
        void InitFilters()
        {
            isInitializingFilter = true;
            FilterOptions = new List<string>() { "All", "PI", "Operator" };
            SelectedFilterOption = FilterOptions[0];
            FilterDate = DateTime.Today;
            isInitializingFilter = false;
        }

        /// <summary>
        /// Runs on a worker thread. It keeps only activities whose code contains '/', then builds
        /// FilteredActivities with the same role, date and sort steps as ApplyFilter.
        /// </summary>
        private void GetActivities()
        {
            Task.Run(() =>
            {
                Activities = DataProvider.GetActivitiesDataOffline().Where(a => a.PrimaryCode.Contains("/")).ToList();

                // The load applies the role and date chosen while it ran.
                var activitiesOnFilterDate = GetActivitiesFilteredByRole().Where(a => IsFallsOnFilteredDate(a));

                FilteredActivities = new ObservableCollection<ActivityModel>(SortActivities(activitiesOnFilterDate));
            });
        }

        private void ApplyFilter()
        {
            if (isInitializingFilter)
                return;

            var activitiesFilteredOnRole = GetActivitiesFilteredByRole();
            var activitiesOnFilterDate = activitiesFilteredOnRole.Where(a => IsFallsOnFilteredDate(a));
            FilteredActivities = new ObservableCollection<ActivityModel>(SortActivities(activitiesOnFilterDate));
        }

        /// <summary>
        /// LINQ's OrderBy is stable, so the last sort is the primary key: start date descending,
        /// using the scheduled date and falling back to the earliest date. Ties keep
        /// ParentActivityCode order, and ties within that keep DisplayOrder.
        /// </summary>
        private IEnumerable<ActivityModel> SortActivities(IEnumerable<ActivityModel> filteredList)
        {
            return filteredList.OrderBy(activity => activity.DisplayOrder).OrderBy(activity => activity.ParentActivityCode).OrderByDescending(a => a.ActivityScheduledStartDate ?? a.ActivityEarliestStartDate);
        }

        /// <summary>
        /// All returns the Activities list itself. Operator selects IsOperator, and any other
        /// option, here PI, selects IsPrincipalInvestigator.
        /// </summary>
        private List<ActivityModel> GetActivitiesFilteredByRole()
        {
            if (SelectedFilterOption == "All")
                return Activities;
            return Activities.Where(a => SelectedFilterOption == "Operator" ? a.IsOperator : a.IsPrincipalInvestigator).ToList();
        }

        /// <summary>
        /// The start date is the scheduled date, or the earliest date when none is scheduled. An
        /// activity with neither date never matches.
        /// </summary>
        bool IsFallsOnFilteredDate(ActivityModel activity)
        {
            var startDate = activity.ActivityScheduledStartDate ?? activity.ActivityEarliestStartDate;

            if (startDate != null)
            {
                if (!ShowAll)
                {
                    // Equality compares the whole DateTime, time of day included.
                    return startDate == FilterDate;
                }
                else
                {
                    // With ShowAll set, every activity starting on or before FilterDate is kept.
                    return startDate <= FilterDate;
                }
            }
            return false;
        }

        /// <summary>
        /// Only saves sent by SaveActivityDetailCommand reach this handler. The saved activity is
        /// looked up only among the shown activities, so a save for a hidden one changes neither
        /// list.
        /// </summary>
        private void OnActivitySaved(object sender, ActivityModel savedActivity)
        {
            var childActivity = FilteredActivities.SingleOrDefault(a => a.PrimaryCode == savedActivity.PrimaryCode);
            if (childActivity != null)
            {
                var activity = App.Database.GetDataActivity(childActivity.PrimaryCode);
                if (activity != null)
                {
                    var newActivityModel = CommonHelper.CreateActivityModel(activity);

                    var currentIndex = FilteredActivities.IndexOf(childActivity);
                    // Removing and inserting at the same index lets the observable collection
                    // announce the swap while the row keeps its position.
                    FilteredActivities.RemoveAt(currentIndex);
                    FilteredActivities.Insert(currentIndex, newActivityModel);

                    var currentActivity = Activities.SingleOrDefault(a => a.PrimaryCode == savedActivity.PrimaryCode);
                    var currentActivityIndex = Activities.IndexOf(currentActivity);
                    // Activities is updated as well, so the next filter change starts from the
                    // reloaded model and not the stale one.
                    Activities.RemoveAt(currentActivityIndex);
                    Activities.Insert(currentActivityIndex, newActivityModel);
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            MessagingCenter.Unsubscribe<SaveActivityDetailCommand, ActivityModel>(this, Constants.ActivitySaved);
        }

    }
}
