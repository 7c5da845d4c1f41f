using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.Helpers;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// Base class for the deviations view models
    /// </summary>
    public abstract class DeviationsBaseViewModel : ViewModelBase
    {
        private Deviation selectedItem;
        private ObservableCollection<Deviation> deviations;

        /// <summary>
        /// Method which loads the deviations inside the page
        /// </summary>
        /// <returns></returns>
        public abstract Task LoadDeviationsAsync();

        /// <summary>
        /// The current selected item
        /// </summary>
        public Deviation SelectedItem
        {
            get { return selectedItem; }
            set { selectedItem = value; }
        }

        public ActivityModel Activity { get; set; }

        /// <summary>
        /// All the deviations
        /// </summary>
        public ObservableCollection<Deviation> Deviations
        {
            get { return deviations; }
            set
            {
                // Reference comparison, so only assigning a different collection instance raises
                // the notification.
                if (value != this.deviations)
                {
                    this.deviations = value;
                    NotifyPropertyChanged();
                }
            }
        }
    }
    /// <summary>
    /// Main class for management of the deviations data
    /// </summary>
    public class DeviationsViewModel : DeviationsBaseViewModel
    {
        public ICommand AddDeviationCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="activityModel">The ActivityModel to be -> setting the source data</param>
        public DeviationsViewModel(ActivityModel activityModel)
        {
            Activity = activityModel;
            AddDeviationCommand = new AddDeviationCommand();
            // Not awaited; Deviations is filled in later from a background thread and raises
            // PropertyChanged from that thread.
            LoadDeviationsAsync();
        }

        public override async Task LoadDeviationsAsync()
        {
            await Task.Run(() =>
            {
                // Assigns a new collection rather than changing items in place, so the setter's
                // change notification rebinds the list.
                Deviations = new ObservableCollection<Deviation>(App.Database.GetDeviations(Activity.PrimaryCode));
            });
        }
    }
}
