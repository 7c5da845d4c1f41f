/*
 * Edits the end date and status of one activity. The constructor reloads the full activity by
 * primary code, copies its end date and status, and only then subscribes to its own
 * PropertyChanged. Changing the end date sets the status to "DO", or, when cleared, restores the
 * old status stored among the activity's fields. Cancel puts the loaded end date back and pops the
 * page. UpdateViewStatus writes the edited status onto the model passed in.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    public class ActivityViewModel : ViewModelBase
    {
        /// <summary>
        /// The model given by the caller; Activity holds the copy reloaded from DataProvider, and
        /// the two are compared and updated separately.
        /// </summary>
        private ActivityModel _activity;

        public ActivityViewModel(ActivityModel activity)
        {
            _activity = activity;
            InitViewModel();
            SaveCommand = new SaveActivityDetailCommand(this);
            CancelCommand = new CustomCommand(Cancel_Execute);
            // Subscribed after InitViewModel, so copying the loaded end date does not rewrite the
            // loaded status.
            PropertyChanged += ActivityViewModel_PropertyChanged;
        }

        void ActivityViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ActivityEndDate))
            {
                if (ActivityEndDate != null)
                    ActivityStatus = "DO";
                else
                {
                    // SingleOrDefault throws if more than one field has the code
                    // "activitystatusname".
                    MemberContextDto memberContextDto = Activity.AvailableFields.SingleOrDefault(a => a.DataSourceFieldCode == "activitystatusname");
                    if (memberContextDto != null)
                        ActivityStatus = memberContextDto.OldValue.ToString();
                }
            }
        }

        public ActivityModel Activity
        {
            get; private set;
        }

        private DateTime? activityEndDate;
        public DateTime? ActivityEndDate
        {
            get { return this.activityEndDate; }
            set
            {
                if (this.activityEndDate != value)
                {
                    this.activityEndDate = value;
                    NotifyPropertyChanged();
                }
            }
        }

        private string activityStatus;
        public string ActivityStatus
        {
            get { return this.activityStatus; }
            set
            {
                if (this.activityStatus != value)
                {
                    this.activityStatus = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ICommand SaveCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        private void Cancel_Execute(object obj)
        {
            // Restoring the end date goes through the PropertyChanged handler, so the status is
            // recomputed along with it.
            if (this.ActivityEndDate != Activity?.ActivityEndDate)
            {
                this.ActivityEndDate = Activity?.ActivityEndDate;
            }

            Application.Current.MainPage.Navigation.PopAsync();
        }

        private void InitViewModel()
        {
            this.Activity = DataProvider.GetActivityDetails(_activity.PrimaryCode);
            if (this.Activity != null)
            {
                this.ActivityEndDate = this.Activity.ActivityEndDate;
                this.ActivityStatus = this.Activity.ActivityStatus;
            }
        }

        public override bool HasUnsavedChanges()
        {
            // Only the end date is compared; the status follows from it through the handler, so it
            // needs no separate check.
            return!(this.ActivityEndDate == this.Activity?.ActivityEndDate);
        }

        public override bool ExecuteSave()
        {
            // Returns true whatever the save command does.
            SaveCommand.Execute(this);
            return true;
        }

        internal void UpdateViewStatus()
        {
            // Updates the caller's model, not the reloaded Activity, and only when the status
            // differs.
            if (_activity != null && _activity.ActivityStatus != ActivityStatus)
            {
                _activity.ActivityStatus = ActivityStatus;
            }
        }
    }
}
