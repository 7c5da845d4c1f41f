using System.Collections.ObjectModel;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Expandable trial node that holds its own activity and child activities and notifies on a new
    /// collection or a changed expanded state.
    /// </summary>
    public class Trial : ModelBase
    {
        bool isExpanded = false;
        ObservableCollection<ActivityModel> childActivities;

        /// <summary>
        /// Plain property, so replacing the trial activity raises no notification.
        /// </summary>
        public ActivityModel TrialActivity { get; set; }

        public ObservableCollection<ActivityModel> ChildActivities { 
            get
            {
                return childActivities;
            }
            set
            {
                // Reference comparison: the same collection instance does not notify, and changes
                // inside the collection are left to ObservableCollection.
                if (childActivities != value)
                {
                    childActivities = value;
                    NotifyPropertyChanged(nameof(ChildActivities));
                }
            }
        }

        public bool IsExpanded { 
            get
            {
                return isExpanded;
            }

            set
            {
                // Setting the current value does nothing, so a repeated expand raises no extra
                // change.
                if (isExpanded != value)
                {
                    isExpanded = value;
                    NotifyPropertyChanged(nameof(IsExpanded));
                }
            }
        }
    }
}
