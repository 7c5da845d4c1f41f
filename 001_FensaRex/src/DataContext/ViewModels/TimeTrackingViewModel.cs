using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using FensaRex.DataContext.Models.TimeTrackingModels;

namespace FensaRex.DataContext.ViewModels
{
    // Skeleton: filled in by the time-tracking work.
    public class TimeTrackingViewModel : ViewModelBase
    {
        public ICommand BackButtonCommand { get; }
        public DateTime SelectedWeekDay { get; set; }
        public ICommand NextWeekCommand { get; }
        public ICommand PreviousWeekCommand { get; }
        public string SearchText { get; set; }
        public ICommand SearchActivitiesCommand { get; }
        public bool IsToogled { get; set; }
        public ICommand ToogleEsmNonEsmActivitiesCommand { get; }
        public ObservableCollection<TimesheetTaskModel_Droid> CurrentTasks { get; set; }
        public IList<object> SelectedTasks { get; set; }
        public ICommand SaveTimesheetActivities { get; }
        public ICommand NavigateToAddActivityCommand { get; }
        public ICommand RemoveActivityCommand { get; }
        public string LastSyncronizedTime { get; }
        public bool IsTempUser { get; }
        public ICommand SelectedDateChangeCommand { get; }
        public TimesheetTaskModel_Droid SelectedTimesheetTaskModelDroidForComments { get; set; }
    }
}
