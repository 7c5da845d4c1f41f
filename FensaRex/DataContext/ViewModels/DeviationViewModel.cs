/*
 * Lists and edits deviations recorded against activities. DeviationsBaseViewModel holds the list,
 * the selected item and the activity, and DeviationsViewModel fills the list from the local
 * database on a background task. DeviationViewModel edits one deviation: LoadDeviationData fills
 * the lookup lists and either creates a new deviation or takes a shallow copy of the selected one.
 * Picker selections reach the Deviation through the view model's own PropertyChanged handler,
 * which writes codes, details and keys. LoadDeviationData must run before any selection is set,
 * because that handler writes into Deviation.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.DeviationModels;
using FensaRex.Helpers;
using Xamarin.Forms;

namespace FensaRex.DataContext.ViewModels
{
    /// <summary>
    /// Base class for the deviations view models
    /// </summary>
    public abstract class DeviationsBaseViewModel : ViewModelBase
    {
        /// <summary>
        /// The SelectedItem setter raises no notification, so the UI is not told when it changes
        /// from code.
        /// </summary>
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
                // The comparison is by reference, so a new collection with the same items still
                // raises a notification.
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
            // The load is not awaited, so the constructor returns before Deviations is filled.
            LoadDeviationsAsync();
        }

        public override async Task LoadDeviationsAsync()
        {
            await Task.Run(() =>
            {
                // Deviations is assigned inside Task.Run, so its PropertyChanged event is raised
                // off the UI thread.
                Deviations = new ObservableCollection<Deviation>(App.Database.GetDeviations(Activity.PrimaryCode));
            });
        }
    }

    public class DeviationViewModel : ViewModelBase
    {
        #region Variables

        // Declare variables
        private bool isNewDeviation;
        /// <summary>
        /// For an existing deviation this is a shallow copy of the parent's SelectedItem, so scalar
        /// edits do not touch the list item, but references are shared.
        /// </summary>
        private Models.DeviationModels.Deviation deviation;
        private DeviationsBaseViewModel deviationsBaseViewModel;
        private bool isEditable;
        private string errorMessage;
        private string activityCode;
        private ObservableCollection<Models.DeviationModels.DeviationReferenceType> referenceTypes;
        private ObservableCollection<Models.DeviationModels.DeviationCategory> categories;
        private ObservableCollection<Models.DeviationModels.DeviationDescription> descriptions;
        private ObservableCollection<Models.DeviationModels.DeviationReason> reasons;
        private DeviationCategory selectedDeviationCategory;
        private DeviationDescription selectedDeviationDescription;
        private DeviationReason selectedDeviationReason;
        private DeviationReferenceType selectedDeviationReferenceType;

        #endregion Variables

        #region Properties

        public Models.DeviationModels.Deviation Deviation
        { 
            get => deviation;
            set
            {
                if (value != deviation)
                {
                    deviation = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool IsEditable
        {
            get => isEditable;
            set
            {
                if (isEditable != value)
                {
                    isEditable = value;
                    NotifyPropertyChanged(nameof(IsEditable));
                }
            }
        }
        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                if (errorMessage != value)
                {
                    errorMessage = value;
                    NotifyPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public string ActivityCode
        {
            get => activityCode;
            set
            {
                if (activityCode != value)
                {
                    activityCode = value;
                    NotifyPropertyChanged(nameof(ActivityCode));
                }
            }
        }

        public ObservableCollection<Models.DeviationModels.DeviationReferenceType> ReferenceTypes
        {
            get => referenceTypes;
            set
            {
                if (value != referenceTypes)
                {
                    referenceTypes = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<Models.DeviationModels.DeviationCategory> Categories
        {
            get => categories;
            set
            {
                if (value != categories)
                {
                    categories = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<Models.DeviationModels.DeviationDescription> Descriptions
        {
            get => descriptions;
            set
            {
                if (value != descriptions)
                {
                    descriptions = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public ObservableCollection<Models.DeviationModels.DeviationReason> Reasons
        {
            get => reasons;
            set
            {
                if (value != reasons)
                {
                    reasons = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The Selected* setters notify even when the value is unchanged, so the handler runs again
        /// and rewrites the Deviation fields each time.
        /// </summary>
        public DeviationCategory SelectedDeviationCategory
        {
            get => selectedDeviationCategory;
            set
            {
                selectedDeviationCategory = value;
                NotifyPropertyChanged(nameof(SelectedDeviationCategory));
            }
        }

        public DeviationDescription SelectedDeviationDescription
        {
            get => selectedDeviationDescription;
            set
            {
                selectedDeviationDescription = value;
                NotifyPropertyChanged(nameof(SelectedDeviationDescription));
            }
        }

        public DeviationReason SelectedDeviationReason
        {
            get => selectedDeviationReason;
            set
            {
                selectedDeviationReason = value;
                NotifyPropertyChanged(nameof(SelectedDeviationReason));
            }
        }

        public DeviationReferenceType SelectedDeviationReferenceType
        {
            get => selectedDeviationReferenceType;
            set
            {
                selectedDeviationReferenceType = value;
                NotifyPropertyChanged(nameof(SelectedDeviationReferenceType));
            }
        }
        #endregion Properties

        #region Commands
        public ICommand SaveCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ICommand PickerFocusComamnd { get; private set; }
        #endregion Commands

        #region Constructor

        /// <summary>
        /// Primary constructor.
        /// </summary>
        /// <param name="deviationsBaseViewModel">
        /// Parent context.
        /// </param>
        public DeviationViewModel(DeviationsBaseViewModel deviationsBaseViewModel, bool isNewDeviation)
        {
            this.isNewDeviation = isNewDeviation;
            this.deviationsBaseViewModel = deviationsBaseViewModel;

            // Subscribe to PropertyChanged so we can attach behaviors.
            PropertyChanged += DeviationViewModel_PropertyChanged;
            SaveCommand = new SaveDeviationCommand();
            PickerFocusComamnd = new FilterPickerFocusCommand();
            CancelCommand = new CustomCommand(Cancel_Execute);
        }
        #endregion Constructor

        /// <summary>
        /// Validates the deviation and saves it when valid.
        /// </summary>
        /// <returns>Whether the save was successful.</returns>
        public override bool ExecuteSave()
        {
            // An empty or null message means the deviation is valid.
            var validationErrorMessage = CommonHelper.IsValidDeviation(deviation);

            if (!string.IsNullOrEmpty(validationErrorMessage))
            {
                ErrorMessage = validationErrorMessage;
                return false;
            }
            // Returns true once validation passes, whatever the save command does.
            SaveCommand.Execute(this);
            return true;
        }

        public override bool HasUnsavedChanges()
        {
            // For an existing deviation, changes are reported only when both the original and the
            // copy are pending sync and Equals says they differ. In that case the answer comes
            // from AreDeviationsEqual. A new deviation counts as changed as soon as any field is
            // filled.
            if (deviationsBaseViewModel != null && !isNewDeviation)
            {
                var deviationModel = deviationsBaseViewModel.SelectedItem;

                if (deviationModel is not null 
                    && deviation is not null 
                    && !deviationModel.Equals(deviation) 
                    && (deviationModel.IsSyncPending && deviation.IsSyncPending))
                {
                    return !CommonHelper.AreDeviationsEqual(deviationModel, deviation);
                }
            }
            else if(isNewDeviation)
            {
                return CommonHelper.IsAnyDeviationFieldFilled(deviation);
            }

            return false;
        }

        /// <summary>
        /// Event handler for the <see cref="Views.DeviationDetailPage"/>'s Cancel Command.
        /// </summary>
        /// <param name="obj">
        /// Parameter not used.
        /// </param>
        private void Cancel_Execute(object obj)
        {
            Application.Current.MainPage.Navigation.PopAsync();
        }

        /// <summary>
        /// Load deviation specified in constructor from DB.
        /// </summary>
        /// <returns>
        /// <see cref="Task"/> object, to allow waiting for the task to complete.
        /// </returns>
        public async Task LoadDeviationData()
        {
            // dont load data if its aleady loaded
            if (Deviation != null)
            {
                return;
            }

            // SelectedItem is needed when the parent has no Activity, and when an existing
            // deviation is loaded.
            Deviation selectedDeviation = null;
            if (deviationsBaseViewModel != null && deviationsBaseViewModel.SelectedItem != null)
            {
                selectedDeviation = deviationsBaseViewModel.SelectedItem;
            }

            ReferenceTypes = new ObservableCollection<Models.DeviationModels.DeviationReferenceType>(App.Database.GetDeviationReferenceTypes());
            Reasons = new ObservableCollection<Models.DeviationModels.DeviationReason>(App.Database.GetDeviationReasons());
            
            ActivityModel activity = null;
            // The parent view model must not be null here. Without an Activity on it, the activity
            // is loaded from the database by the selected deviation's ActivityCode.
            if( deviationsBaseViewModel.Activity is not null)
            {
                activity = deviationsBaseViewModel.Activity;
            }
            else
            {
                var dataActivity = App.Database.GetDataActivity(selectedDeviation.ActivityCode);
                activity = CommonHelper.CreateActivityModel(dataActivity);
            }
            // The GEP flag filters which categories and descriptions are offered.
            var isTrialRelatedToGEP = activity.IsTrialRelatedToGEP;

            if (isNewDeviation)
            {
                Deviation = new Models.DeviationModels.Deviation();
                Deviation.ActivityCode = activity.PrimaryCode;
                Deviation.ActivitySqlId = activity.Key.SqlId;
                Deviation.ActivityIncId = activity.Key.IncId;
                ActivityCode = Deviation.ActivityCode;

                Deviation.CreatedDate = DateTime.Now;
                // The reporter is the stored user name in upper case.
                Deviation.ReportedByCode = CommonHelper.GetStringValueFromAppProperties("UserName").ToUpper();

                IsEditable = true;

                // A new deviation gets only categories here; descriptions are loaded by the
                // handler once a category is picked.
                Categories = new ObservableCollection<Models.DeviationModels.DeviationCategory>(App.Database.GetDeviationCategoriesWithDescriptions(isTrialRelatedToGEP));
                return;
            }

            // The copy lets the user edit freely while the list item keeps its values for
            // HasUnsavedChanges to compare.
            Deviation = selectedDeviation.ShallowCopy();
            
            // Capture un synced deviation which doesn't have a number.
            if (Deviation == null || (!Deviation.Number.HasValue && Deviation.IsSyncPending))
            {
                // An unsynced deviation without a number gets GEP-filtered lists because it stays
                // editable; a numbered deviation gets the unfiltered lists.
                Categories = new ObservableCollection<Models.DeviationModels.DeviationCategory>(App.Database.GetDeviationCategoriesWithDescriptions(isTrialRelatedToGEP));

                Descriptions = new ObservableCollection<Models.DeviationModels.DeviationDescription>(App.Database.GetDeviationCategoryDescriptions(Deviation.CategoryCode, isTrialRelatedToGEP));
            }
            else
            {
                Categories = new ObservableCollection<Models.DeviationModels.DeviationCategory>(App.Database.GetDeviationCategories());

                Descriptions = new ObservableCollection<Models.DeviationModels.DeviationDescription>(App.Database.GetDeviationCategoryDescriptions(Deviation.CategoryCode));
            }

            ActivityCode = Deviation.ActivityCode;
            // Each of these assignments runs the handler, which overwrites the matching codes,
            // keys and details on Deviation.
            SelectedDeviationReferenceType = App.Database.GetDeviationReferenceType(Deviation.ReferenceTypeCode);
            SelectedDeviationCategory = App.Database.GetDeviationCategory(Deviation.CategoryCode);
            SelectedDeviationReason = App.Database.GetDeviationReason(Deviation.ReasonCode);
            
            // The reason handler replaced ReasonDetails with the lookup's default detail; after a
            // 25 ms pause, the text saved on the selected deviation is put back.
            await Task.Delay(25);
            Deviation.ReasonDetails = selectedDeviation.ReasonDetails;

            if (Deviation.CategoryCode is not null)
            {
                // Looked up without the GEP filter. If no description matches, the result is null
                // and the handler clears the description fields.
                SelectedDeviationDescription = App.Database.GetDeviationCategoryDescriptions(Deviation.CategoryCode)
                    .Where(x => x.DescriptionCode == Deviation.DescriptionCode).FirstOrDefault();
                await Task.Delay(25);
            }
            
            // Restores the saved description text, which the description handler overwrote.
            Deviation.DescriptionDetails = selectedDeviation.DescriptionDetails;

            // A deviation that has a number is read-only.
            IsEditable = !Deviation.Number.HasValue;

            if (!IsEditable)
            {
                ErrorMessage = "Data cannot be modified.";
            }
        }

        /// <summary>
        /// Triggered when propert values are changed in the <see cref="Deviation"/> model.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviationViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each pick writes its code, detail and key into Deviation; clearing a pick sets the
            // code to null and the key to ModelKey.NewFrom(0, 0).
            if (e.PropertyName == "SelectedDeviationCategory")
            {
                if (SelectedDeviationCategory != null)
                {
                    Deviation.CategoryCode = SelectedDeviationCategory.CategoryCode;
                    Deviation.CategoryKey = ModelKey.NewFrom(SelectedDeviationCategory.CategorySqlId, SelectedDeviationCategory.CategoryIncId);

                    // The activity is reloaded so its GEP flag can filter the descriptions for the
                    // new category.
                    var dataActivity = App.Database.GetDataActivity(Deviation.ActivityCode);
                    var isTrialRelatedToGEP = dataActivity.IsTrialRelatedToGEP;

                    var descriptionsToVerify = new ObservableCollection<Models.DeviationModels.DeviationDescription>(App.Database.GetDeviationCategoryDescriptions(Deviation.CategoryCode, isTrialRelatedToGEP));

                    // The list is replaced only if it is null or lacks one of the new category's
                    // descriptions. If it already holds them all, the list and the current
                    // description stay.
                    if (Descriptions == null || !descriptionsToVerify.All(Descriptions.Contains))
                    {
                        Descriptions = new ObservableCollection<DeviationDescription>(
                        App.Database.GetDeviationCategoryDescriptions(SelectedDeviationCategory.CategoryCode, isTrialRelatedToGEP));

                        // Clearing the description runs the handler again, which clears the
                        // description code, detail and key.
                        SelectedDeviationDescription = null;
                    }
                }
                else
                {
                    Deviation.CategoryCode = null;
                    Deviation.CategoryKey = ModelKey.NewFrom(0, 0);
                    Descriptions = null;
                    SelectedDeviationDescription = null;
                }
            }
            else if (e.PropertyName == "SelectedDeviationDescription")
            {
                if (SelectedDeviationDescription != null)
                {
                    Deviation.DescriptionCode = SelectedDeviationDescription.DescriptionCode;
                    Deviation.DescriptionDetails = SelectedDeviationDescription.DescriptionDetail;
                    Deviation.DescriptionKey = ModelKey.NewFrom(SelectedDeviationDescription.DescriptionSqlId, SelectedDeviationDescription.DescriptionIncId);
                }
                else
                {
                    Deviation.DescriptionCode = null;
                    Deviation.DescriptionDetails = null;
                    Deviation.DescriptionKey = ModelKey.NewFrom(0, 0);
                }
            }
            else if (e.PropertyName == "SelectedDeviationReason")
            {
                if (SelectedDeviationReason != null)
                {
                    Deviation.ReasonCode = SelectedDeviationReason.ReasonCode;
                    Deviation.ReasonDetails = SelectedDeviationReason.ReasonDetail;
                    Deviation.ReasonKey = ModelKey.NewFrom(SelectedDeviationReason.ReasonSqlId, SelectedDeviationReason.ReasonIncId);
                }
                else
                {
                    Deviation.ReasonCode = null;
                    Deviation.ReasonDetails = null;
                    Deviation.ReasonKey = ModelKey.NewFrom(0, 0);
                }
            }
            else if (e.PropertyName == "SelectedDeviationReferenceType")
            {
                if (SelectedDeviationReferenceType != null)
                {
                    // Picking a reference type clears any error message shown.
                    ErrorMessage = string.Empty;
                    Deviation.ReferenceTypeCode = SelectedDeviationReferenceType.ReferenceTypeCode;
                    Deviation.ReferenceTypeKey = ModelKey.NewFrom(SelectedDeviationReferenceType.ReferenceTypeSqlId, SelectedDeviationReferenceType.ReferenceTypeIncId);
                }
                else
                {
                    Deviation.ReferenceTypeCode = null;
                    Deviation.ReferenceTypeKey = ModelKey.NewFrom(0, 0);
                }
            }
        }


        /// <summary>
        /// Reloads the parent's list from the database; this does nothing when there is no parent.
        /// </summary>
        public async Task RefreshDeviationsCollection()
        {
            if (deviationsBaseViewModel != null)
            {
                await deviationsBaseViewModel.LoadDeviationsAsync();
            }
        }
    }
}
