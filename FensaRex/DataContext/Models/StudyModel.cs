/*
 * Expandable study node that holds its trials and notifies bindings when the trial collection or
 * the expanded flag changes.
 */
using System.Collections.ObjectModel;

namespace FensaRex.DataContext.Models
{
    public class StudyModel : ModelBase
    {
        bool isStudyExpanded = false;
        ObservableCollection<Trial> childTrials;

        public string StudyCode { get; set; }

        public ObservableCollection<Trial> ChildTrials 
        { 
            get
            {
                return childTrials;
            }
            set
            {
                // Compares references, so assigning the same collection does nothing, while a new
                // collection with equal items still notifies.
                if (childTrials != value)
                {
                    childTrials = value;
                    NotifyPropertyChanged(nameof(ChildTrials));
                }
            }
        }

        public bool IsStudyExpanded
        {
            get
            {
                return isStudyExpanded;
            }
            set
            {
                // Assigning the current value raises nothing, so toggling true to true leaves the
                // view untouched.
                if (isStudyExpanded != value)
                {
                    isStudyExpanded = value;
                    NotifyPropertyChanged(nameof(IsStudyExpanded));
                }
            }
        }

        /// <summary>
        /// Plain property with no notification, so a change after binding is not shown.
        /// </summary>
        public bool IsAdhocEsmActivity { get; set; }
    }
}
