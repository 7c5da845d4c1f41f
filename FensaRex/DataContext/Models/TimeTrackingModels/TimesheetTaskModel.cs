/*
 * Wraps one day's TimeSheetActivityTask and its parent TimeSheetActivity as a bindable row: the
 * constructor copies values out through UpdateFromModel, the UI edits this object's properties,
 * and UpdateActivity writes them back into the task and activity. The class listens to its own
 * PropertyChanged and forwards category, effort and travel-time changes through MessagingCenter on
 * Application.Current. Category is resolved lazily from CategoryLookup by CategoryCode, so the
 * lookup list must be set before Category is first read. GetShallowCopy and UpdateFromCopy allow
 * edits on a detached copy, and the Set methods change backing fields without going through
 * SetValue.
 */
using FensaRex.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class TimesheetTaskModel_Droid : BindingModelBase
    {
        #region model
        public int Id { get; set; }
        /// <summary>
        /// Task and Model are the objects UpdateActivity writes into; replacing them raises no
        /// notification.
        /// </summary>
        public TimeSheetActivityTask Task { get => _task; set => _task = value; }
        public TimeSheetActivity Model { get => _model; set => _model = value; }
        #endregion

        #region properties

        public string ActivityCode
        {
            get { return activityCode; }
            set { SetValue(ref activityCode, value); }
        }
        private string activityCode;



        public string ActivityName
        {
            get { return activityName; }
            set { SetValue(ref activityName, value); }
        }
        private string activityName;



        public DateTime? Date
        {
            get { return date; }
            set { SetValue(ref date, value); }
        }
        private DateTime? date;



        public ModelKey Key { get; set; }



        public string CategoryCode
        {
            get { return categoryCode; }
            set { SetValue(ref categoryCode, value); }
        }
        private string categoryCode;




        public string ActivityStatusName
        {
            get { return statusName; }
            set { SetValue(ref statusName, value); }
        }
        private string statusName;




        public double? Effort
        {
            get { return effort; }
            set { SetValue(ref effort, value); }
        }
        private double? effort;




        public double? TravelTime
        {
            get { return travelTime; }
            set
            {
                SetValue(ref travelTime, value);
                // Setting TravelTime or Comments also recomputes IsValuePresent.
                EvaluateCommentsAndTravelTime();
            }
        }
        private double? travelTime;




        public string Comments
        {
            get { return comments; }
            set
            {
                SetValue(ref comments, value);
                EvaluateCommentsAndTravelTime();
            }
        }
        private string comments;




        public bool IsValuePresent
        {
            get { return isValuePresent; }
            set { SetValue(ref isValuePresent, value); }
        }
        private bool isValuePresent;




        public bool IsModified { get; set; }


        public bool IsDeleted { get; set; }




        public string ActivityType
        {
            get; set;
        }


        private TimeSheetActivityTask _task;
        private TimeSheetActivity _model;
        private bool isLocalCreated;

        /// <summary>
        /// While the cached category is null, each read searches CategoryLookup again until a match
        /// is found; a null CategoryLookup makes FirstOrDefault throw ArgumentNullException.
        /// Setting it raises Category, which the handler turns into SetCategory.
        /// </summary>
        public LookupItem Category
        {
            get
            {
                if (category == null)
                {
                    category = GetActivityCategory();
                }
                return category;
            }
            set { SetValue(ref category, value); }
        }

        private LookupItem category;

        LookupItem GetActivityCategory()
        {
            // Codes are compared with string ==, so case matters; the first match wins, which lets
            // an item that UpdateFromModel inserts at index 0 take precedence over a later item
            // with the same code.
            return CategoryLookup.FirstOrDefault(item => item.Code == CategoryCode);
        }


        public bool? IsEsmActivity
        {
            get
            {
                // When unset, EsmActivity supplies false, so the getter never returns null even
                // though the type is nullable.
                if (isEsmActivity == null)
                    isEsmActivity = EsmActivity();
                return isEsmActivity.Value;
            }
            set { SetValue(ref isEsmActivity, value); }
        }
        private bool? isEsmActivity;


        public bool IsLocalCreated
        {
            get { return isLocalCreated; }
            set { SetValue(ref isLocalCreated, value); }
        }



        public bool IsFromEsm
        {
            get { return isFromEsm; }
            set { SetValue(ref isFromEsm, value); }
        }
        private bool isFromEsm;


        private bool EsmActivity()
        {
            return false;
        }

        #endregion


        public TimesheetTaskModel_Droid()
        {
            // This overload leaves Task, Model and CategoryLookup null; reading Category or
            // raising a Category change before they are set throws.
            PropertyChanged += ActivityTask_PropertyChanged;
        }

        public TimesheetTaskModel_Droid(TimeSheetActivityTask task, TimeSheetActivity model, IEnumerable<LookupItem> categories, bool addActivityCategory = true, bool isCopied = false)
        {
            _task = task;
            _model = model;
            // UpdateFromModel runs before the handler is attached, so its property assignments
            // send no MessagingCenter messages.
            UpdateFromModel(task, model, categories, addActivityCategory, isCopied);
            PropertyChanged += ActivityTask_PropertyChanged;
        }

        private void ActivityTask_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case ("Category"):
                    SetCategory(sender);
                    break;
                case ("Effort"):
                    // The changed row itself travels as the message argument.
                    MessagingCenter.Send(Application.Current, Constants.TimeSheetEffortChanged, (TimesheetTaskModel_Droid)sender);
                    break;
                case ("TravelTime"):
                    MessagingCenter.Send(Application.Current, Constants.TimeSheetTravelTimeChanged, (TimesheetTaskModel_Droid)sender);
                    break;
            }
        }

        /// <summary>
        /// Copies a non-empty category code onto the sender and this object, which are normally the
        /// same instance; for an activity whose IncID and SqlID are both 0, the category's display
        /// name and code also replace the activity name and code. The TimeSheetCategoryChanged
        /// message is sent even when the category is null or has no code.
        /// </summary>
        private void SetCategory(object sender)
        {
            var source = (TimesheetTaskModel_Droid)sender;
            if (source.Category != null && !string.IsNullOrWhiteSpace(source.Category.Code))
            {
                category = source.Category;
                source.CategoryCode = source.Category.Code;

                this.CategoryCode = source.Category.Code;
            }
            // Model must be non-null here, or this throws NullReferenceException.
            if (source.Model.IncID == 0 && source.Model.SqlID == 0 && Category != null)
            {
                source.ActivityName = source.Category.DisplayName;
                source.ActivityCode = source.Category.Code;
                this.ActivityName = source.Category.DisplayName;
                this.ActivityCode = source.Category.Code;
            }

            MessagingCenter.Send(Application.Current, Constants.TimeSheetCategoryChanged, source);
        }

        #region Internal Methods
        public List<LookupItem> CategoryLookup { get; set; }
        void EvaluateCommentsAndTravelTime()
        {
            // Example: Comments made of spaces with TravelTime null gives false; TravelTime 0
            // gives true, because only null counts as absent.
            if (!string.IsNullOrWhiteSpace(Comments) || TravelTime != null)
            {
                IsValuePresent = true;
                return;
            }
            IsValuePresent = false;
        }
        /// <summary>
        /// Order matters: CategoryLookup must be built before Category is read near the end, since
        /// that read performs the lazy lookup.
        /// </summary>
        void UpdateFromModel(TimeSheetActivityTask task, TimeSheetActivity model, IEnumerable<LookupItem> categories, bool addActivityCategory, bool isCopied)
        {
            Effort = task.WorkingHours;
            Comments = task.Comments;
            TravelTime = task.TravelTime;
            Id = task.Id;
            ActivityStatusName = model.ActivityStatus;

            // date and activityName are written to their fields, so neither raises change
            // notification.
            date = task.Date;

            // Yields code-name, e.g. "A12-Design"; it is overwritten below for an activity whose
            // IncID and SqlID are both 0.
            activityName = $"{ model.ActivityCode }-{ model.ActivityName}";
            ActivityCode = model.ActivityCode;

            isEsmActivity = model.IsEsmActivity;
            IsDeleted = model.IsDeleted;
            // A stored timesheet category takes precedence over the activity's own category code.
            categoryCode = !string.IsNullOrEmpty(model.TimeSheetCategoryCode) ? model.TimeSheetCategoryCode : model.ActivityCategoryCode;

            IsFromEsm = model.IncID > 0;

            // IsLocalCreated follows the pending-sync flag, but only when a timesheet category
            // exists; a copied row is forced to true through the field and starts with no
            // category.
            IsLocalCreated = model.IsPendingForSync;

            if (string.IsNullOrWhiteSpace(model.TimeSheetCategoryCode))
                IsLocalCreated = false;
            if (isCopied)
            {
                isLocalCreated = true;
                categoryCode = string.Empty;
            }

            // ToList creates a new list, so the insert below leaves the caller's categories
            // untouched; a null categories throws.
            CategoryLookup = categories.OrderBy(c => c.Name).ToList();

            if (!string.IsNullOrEmpty(model.ActivityCategoryCode)
                & addActivityCategory && !isCopied && string.IsNullOrWhiteSpace(model.TimeSheetCategoryCode))
            {
                // The activity's own category goes first only when it exists, the row is not a
                // copy, addActivityCategory is set and no timesheet category overrides it; when
                // TimeSheetCategoryCode is null or empty, categoryCode equals this code, so
                // Category resolves to the inserted item.
                CategoryLookup.Insert(0, new LookupItem(model.ActivityCategoryCode, model.ActivityCategoryName));
            }


            if (model.IncID == 0 && model.SqlID == 0 && Category != null)
            {
                activityName = Category.DisplayName;
                ActivityCode = Category.Code;
            }
            else if (model.IncID == 0 && model.SqlID == 0 && Category == null)
            {
                // With no matching category, the row shows a prompt text and an empty code.
                activityName = "Select Activity Category";
                ActivityCode = string.Empty;
            }
        }

        public void UpdateActivity()
        {
            if (this.Model != null)
            {
                // The category is written back only when it differs from the activity's own
                // category, or, where the activity has none, from the stored timesheet category.
                // Picking the activity's own category again clears a stored timesheet category,
                // which would otherwise take precedence on reload.
                // Category must be non-null when this runs.
                if (!string.IsNullOrWhiteSpace(this.Model.ActivityCategoryCode) && this.Model.ActivityCategoryCode != CategoryCode ||
                    string.IsNullOrWhiteSpace(this.Model.ActivityCategoryCode) && this.Model.TimeSheetCategoryCode != CategoryCode)
                {
                    this.Model.TimeSheetCategoryCode = CategoryCode;
                    this.Model.TimeSheetCategoryName = Category.Name;
                }
                else if (!string.IsNullOrWhiteSpace(this.Model.ActivityCategoryCode) && !string.IsNullOrEmpty(this.Model.TimeSheetCategoryCode))
                {
                    this.Model.TimeSheetCategoryCode = string.Empty;
                    this.Model.TimeSheetCategoryName = string.Empty;
                }

                this.Model.ActivityStatus = ActivityStatusName;
            }
            // Task fields are written whether or not Model is null, and the task's date is
            // overwritten from Date.
            if (this.Task != null)
            {
                _task.Date = this.Date;
                _task.WorkingHours = this.Effort;
                _task.Comments = this.Comments;
                _task.TravelTime = this.TravelTime;
                _task.IsDeletedFromMobile = this.IsDeleted;
            }
        }

        /// <summary>
        /// The Task and Model copies are shallow, and the lookup list is copied so that inserts do
        /// not affect the original. The clone also shares this object's other PropertyChanged
        /// subscribers; its own change handler replaces this instance's one, so edits to the copy
        /// stay in the copy.
        /// </summary>
        public TimesheetTaskModel_Droid GetShallowCopy()
        {
            var copy = (TimesheetTaskModel_Droid)this.MemberwiseClone();
            copy.PropertyChanged -= ActivityTask_PropertyChanged;
            copy.PropertyChanged += copy.ActivityTask_PropertyChanged;
            copy.Task = this.Task.ShallowCopy();
            copy.Model = this.Model.ShallowCopy();
            copy.CategoryLookup = this.CategoryLookup.ToList();
            return copy;
        }
        public bool UpdateFromCopy(TimesheetTaskModel_Droid copy)
        {
            // Only effort and categoryCode are taken from the copy, written to fields without
            // notification; the method returns true in every case.
            this.effort = copy.Effort;
            this.categoryCode = copy.CategoryCode;
            return true;
        }

        /// <summary>
        /// The Set methods write fields directly, so no PropertyChanged or MessagingCenter message
        /// follows and, for travel time and comments, IsValuePresent is not updated.
        /// </summary>
        public void SetEffort(double? updatedEffort)
        {
            if (this.effort != updatedEffort)
            {
                this.effort = updatedEffort;
            }
        }

        public void SetTravelTime(double? updatedTravelTime)
        {
            if (this.travelTime != updatedTravelTime)
            {
                this.travelTime = updatedTravelTime;
            }
        }

        public void SetComments(string updatedComments)
        {
            if (comments != updatedComments)
            {
                comments = updatedComments;
            }
        }

        public void SetCategory(LookupItem categoryItem)
        {
            // Passing null clears categoryCode to empty, so the next Category read searches
            // CategoryLookup for an empty code.
            if (category != categoryItem)
            {
                category = categoryItem;
                categoryCode = categoryItem != null ? categoryItem.Code : string.Empty;
            }
        }
        #endregion Internal Methods
    }


    /// <summary>
    /// A plain name and code pair that implements ILookupItem.
    /// </summary>
    public class TypeOfActivity : ILookupItem
    {
        public string Name { get; set; }

        public string Code { get; set; }
    }
}
