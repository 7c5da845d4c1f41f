/*
 * Represents one activity row of a weekly timesheet: stored identity and flags, UI-bound fields
 * that raise change notification, and seven per-day task objects that SQLite skips. Assigning a
 * day, or calling NotifyTimesheetTaskPropertyChange, recomputes Total from the seven days' working
 * hours. ShallowCopy with its default argument stores a snapshot in OriginalValue, and IsModified
 * compares the current values with that snapshot by reflection, so the snapshot must be taken
 * before IsModified runs. CreateNewTimesheetTasks fills the days with tasks built from this model
 * and each day's name.
 */
using System;
using System.Collections.Generic;
using SQLite;
using System.Runtime.Serialization;

namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    /// <summary>
    /// Properties marked [Ignore] are left out of the sqlite-net table mapping, while the other
    /// public read-write properties, including the derived ActivityDisplayName, are mapped to
    /// columns.
    /// </summary>
    [Serializable]
    public class TimesheetActivityModel : ModelBase
    {

        #region Properties

        /// <summary>
        /// The getter joins ActivityCode and the activityName field with a space, e.g. code "A12"
        /// and name "Design" give "A12 Design"; a null part concatenates as empty, so a null code
        /// gives " Design".
        /// </summary>
        public string ActivityDisplayName
        {
            get
            {
                return ActivityCode + " " + this.activityName;
            }
            set
            {

                this.activityDisplayName = value;
                this.NotifyPropertyChanged("ActivityDisplayName");
            }
        }

        /// <summary>
        /// Set by ShallowCopy when isNewCopyRequired is false and read by IsModified, which leaves
        /// it out of its own comparison.
        /// </summary>
        [Ignore]
        public TimesheetActivityModel OriginalValue { get; set; }

        /// <summary>
        /// IsSelected is UI state: it is not stored by SQLite and not counted by IsModified.
        /// </summary>
        [Ignore]
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Within this class only CalculateTotal writes Total, and it stays null until the first
        /// recompute, which the first day assignment triggers.
        /// </summary>
        [Ignore]
        public double? Total
        {
            get { return total; }
            set
            {
                total = value;
                NotifyPropertyChanged("Total");
            }
        }

        [Ignore]
        public List<string> ActivityCategories
        {
            get { return activityCategories; }
            set
            {
                activityCategories = value;
                NotifyPropertyChanged("ActivityCategories");
            }
        }

        /// <summary>
        /// Marked PrimaryKey without AutoIncrement, so the Id assigned here is the one stored and
        /// must be unique in the table.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        /// <summary>
        /// IncId and SqlId are plain columns with no change notification, unlike the UI-facing
        /// properties below.
        /// </summary>
        public int IncId { get; set; }
        public int SqlId { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsCreatedByMobile { get; set; }


        #endregion


        #region Properties
        private string activityDisplayName;
        private bool isSelected;
        private double? total;
        private string activityCode;
        private string activityName;
        private string coreActivityCode;
        private string coreActivityName;
        private bool isEsmActivity;
        private bool isLeafActivity;
        /// <summary>
        /// doneDate is the only nullable date; the other four dates default to DateTime.MinValue.
        /// </summary>
        private DateTime? doneDate;
        private DateTime fromDate;
        private DateTime toDate;
        private DateTime startDate;
        private DateTime endDate;
        /// <summary>
        /// Starts as an empty list, so ActivityCategories is non-null until a caller assigns null.
        /// </summary>
        private List<string> activityCategories = new List<string>();
        /// <summary>
        /// The category name and code default to empty strings rather than null.
        /// </summary>
        private string activityCategoryName = string.Empty;
        private string activityCategoryCode = string.Empty;

        public string ActivityCode
        {
            get
            {
                return activityCode;
            }
            set
            {
                this.activityCode = value;
                this.NotifyPropertyChanged("ActivityCode");
            }
        }
        public string ActivityName
        {
            get
            {
                return activityName;
            }
            set
            {
                this.activityName = value;
                this.NotifyPropertyChanged("ActivityName");
            }
        }
        public string CoreActivityCode
        {
            get
            {
                return coreActivityCode;
            }
            set
            {
                this.coreActivityCode = value;
                this.NotifyPropertyChanged("CoreActivityCode");
            }
        }
        public string CoreActivityName
        {
            get
            {
                return coreActivityName;
            }
            set
            {
                this.coreActivityName = value;
                this.NotifyPropertyChanged("CoreActivityName");
            }
        }
        public bool IsEsmActivity
        {
            get
            {
                return isEsmActivity;
            }
            set
            {
                this.isEsmActivity = value;
                this.NotifyPropertyChanged("IsEsmActivity");
            }
        }
        public bool IsLeafActivity
        {
            get
            {
                return isLeafActivity;
            }
            set
            {
                this.isLeafActivity = value;
                this.NotifyPropertyChanged("IsLeafActivity");
            }
        }
        public string ActivityCategoryName
        {
            get
            {
                return activityCategoryName;
            }
            set
            {
                this.activityCategoryName = value;
                this.NotifyPropertyChanged("ActivityCategoryName");

            }
        }
        public string ActivityCategoryCode
        {
            get
            {
                return activityCategoryCode;
            }
            set
            {
                this.activityCategoryCode = value;
                this.NotifyPropertyChanged("ActivityCategoryCode");
            }
        }
        /// <summary>
        /// Comments is the only member in this class that carries a DataMember name.
        /// </summary>
        [DataMember(Name = "C")]
        public string Comments
        {
            get
            {
                return this.comments;
            }
            set
            {
                this.comments = value;
                NotifyPropertyChanged(nameof(Comments));
            }
        }
        public DateTime? DoneDate
        {
            get
            {
                return this.doneDate;
            }
            set
            {
                this.doneDate = value;
                NotifyPropertyChanged(nameof(DoneDate));
            }
        }
        public DateTime FromDate
        {
            get
            {
                return this.fromDate;
            }
            set
            {
                this.fromDate = value;
                NotifyPropertyChanged(nameof(FromDate));
            }
        }

        public DateTime ToDate
        {
            get
            {
                return this.toDate;
            }
            set
            {
                this.toDate = value;
                NotifyPropertyChanged(nameof(ToDate));
            }
        }


        public DateTime ActivityStartDate
        {
            get
            {
                return this.startDate;
            }
            set
            {
                this.startDate = value;
                NotifyPropertyChanged(nameof(ActivityStartDate));
            }
        }


        public DateTime ActivityEndDate
        {
            get
            {
                return this.endDate;
            }
            set
            {
                this.endDate = value;
                NotifyPropertyChanged(nameof(ActivityEndDate));
            }
        }

        /// <summary>
        /// A call written as new TimesheetActivityModel() with no argument binds to this
        /// parameterless overload rather than the optional-parameter one, so the day tasks stay
        /// null.
        /// </summary>
        public TimesheetActivityModel()
        {
        }
        /// <summary>
        /// Only an explicit true creates the seven day tasks, all as new instances.
        /// </summary>
        public TimesheetActivityModel(bool canCreateTimesheetTasks = false)
        {
            if (canCreateTimesheetTasks)
            {
                CreateNewTimesheetTasks();
            }
        }
        #endregion Properties
        #region sub property model

        /// <summary>
        /// Each day setter stores the task, recomputes Total (which raises its own Total
        /// notification first) and then notifies for the day.
        /// </summary>
        [Ignore]
        public TimeSheetActivityTask Monday
        {
            get
            {
                return monday;
            }
            set
            {
                this.monday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Monday));
            }
        }
        [Ignore]
        public TimeSheetActivityTask Tuesday
        {
            get
            {
                return tuesday;
            }
            set
            {
                this.tuesday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Tuesday));
            }
        }
        [Ignore]
        public TimeSheetActivityTask Wednesday
        {
            get
            {
                return wednesday;
            }
            set
            {
                this.wednesday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Wednesday));
            }
        }
        [Ignore]
        public TimeSheetActivityTask Thursday
        {
            get
            {
                return thursday;
            }
            set
            {
                // Unlike the other days, Thursday skips storing, recomputing and notifying when
                // the new value compares equal with !=.
                if (this.thursday != value)
                {
                    this.thursday = value;
                    CalculateTotal();
                    this.NotifyPropertyChanged(nameof(Thursday));
                }
            }
        }
        [Ignore]
        public TimeSheetActivityTask Friday
        {
            get
            {
                return friday;
            }
            set
            {
                this.friday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Friday));
            }
        }
        [Ignore]
        public TimeSheetActivityTask Saturday
        {
            get
            {
                return saturday;
            }
            set
            {
                this.saturday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Saturday));
            }
        }
        [Ignore]
        public TimeSheetActivityTask Sunday
        {
            get
            {
                return sunday;
            }
            set
            {
                this.sunday = value;
                CalculateTotal();
                this.NotifyPropertyChanged(nameof(Sunday));
            }
        }


        private TimeSheetActivityTask monday;
        private TimeSheetActivityTask tuesday;
        private TimeSheetActivityTask wednesday;
        private TimeSheetActivityTask thursday;
        private TimeSheetActivityTask friday;
        private TimeSheetActivityTask saturday;
        private TimeSheetActivityTask sunday;


        private string comments;
        #endregion
        /// <summary>
        /// CalculateTotal reads only the seven day fields, so tasks listed here do not count toward
        /// Total.
        /// </summary>
        [Ignore]
        public IEnumerable<TimeSheetActivityTask> Tasks { get; set; }
        public string TimeSheetCategoryCode { get; set; }

        #region Methods
        /// <summary>
        /// With the default false, all seven days are replaced and the existing tasks dropped; with
        /// true, only null days are filled. Every assignment goes through the day setter, so Total
        /// is recomputed once per assigned day.
        /// </summary>
        public void CreateNewTimesheetTasks(bool createOnlyIfTaskIsNull = false)
        {
            if (createOnlyIfTaskIsNull)
            {
                if (Monday == null)
                    Monday = new TimeSheetActivityTask(this, nameof(Monday));
                if (Tuesday == null)
                    Tuesday = new TimeSheetActivityTask(this, nameof(Tuesday));
                if (Wednesday == null)
                    Wednesday = new TimeSheetActivityTask(this, nameof(Wednesday));
                if (Thursday == null)
                    Thursday = new TimeSheetActivityTask(this, nameof(Thursday));
                if (Friday == null)
                    Friday = new TimeSheetActivityTask(this, nameof(Friday));
                if (Saturday == null)
                    Saturday = new TimeSheetActivityTask(this, nameof(Saturday));
                if (Sunday == null)
                    Sunday = new TimeSheetActivityTask(this, nameof(Sunday));
            }
            else
            {
                Monday = new TimeSheetActivityTask(this, nameof(Monday));
                Tuesday = new TimeSheetActivityTask(this, nameof(Tuesday));
                Wednesday = new TimeSheetActivityTask(this, nameof(Wednesday));
                Thursday = new TimeSheetActivityTask(this, nameof(Thursday));
                Friday = new TimeSheetActivityTask(this, nameof(Friday));
                Saturday = new TimeSheetActivityTask(this, nameof(Saturday));
                Sunday = new TimeSheetActivityTask(this, nameof(Sunday));
            }
        }
        /// <summary>
        /// returns TimesheetActivityModel
        /// Provides a memberwise copy of the current timesheet object.
        /// If isNewCopyRequired is false, the copy is also stored in the OriginalValue property.
        /// </summary>
        /// <param name="isNewCopyRequired">if true only the copy is returned/else the copy is also stored in OriginalValue</param>
        /// <returns></returns>
        public TimesheetActivityModel ShallowCopy(bool isNewCopyRequired = false)
        {
            // With true, OriginalValue is left unchanged, so IsModified keeps comparing against
            // the earlier snapshot.
            if (isNewCopyRequired)
                return (TimesheetActivityModel)this.MemberwiseClone();
            else
            {
                // The clone is made before OriginalValue is reassigned, so the clone's own
                // OriginalValue points at the previous snapshot, or is null on the first call. Day
                // tasks and lists are shared by reference between the copy and this object.
                var clonedObject = (TimesheetActivityModel)this.MemberwiseClone();
                OriginalValue = clonedObject;
                return clonedObject;
            }
        }
        /// <summary>
        /// Compares each public property, found by reflection, with the snapshot in OriginalValue,
        /// using Object.Equals. Reference-typed members such as day tasks only differ if they were
        /// swapped for another instance. OriginalValue must be set first, or GetValue on a null
        /// target throws.
        /// </summary>
        public bool IsModified()
        {
            // OriginalValue has to be skipped: this object's OriginalValue is the snapshot, while
            // the snapshot's is the one before it, so they would always differ and every row would
            // read as modified. IsSelected and Total are skipped so that selection and recomputed
            // totals do not count as edits.
            List<string> excludeProperties = new List<string>() { nameof(TimesheetActivityModel.OriginalValue), nameof(TimesheetActivityModel.IsSelected), nameof(TimesheetActivityModel.Total) };
            foreach (var prop in this.GetType().GetProperties())
            {
                if (excludeProperties.Contains(prop.Name))
                    continue;
                var newValue = prop.GetValue(this, null);
                var orgValue = prop.GetValue(this.OriginalValue, null);
                // Object.Equals treats two nulls as equal and compares boxed values such as
                // DateTime and double? by value; a null Comments against an empty one counts as a
                // change.
                if (!Object.Equals(newValue, orgValue))
                {
                    return true;
                }
            }
            return false;
        }

        public void NotifyTimesheetTaskPropertyChange(string propertyName)
        {
            // A null, empty or whitespace name is ignored, with no notification and no recompute;
            // otherwise the named property is notified before Total is recomputed.
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                NotifyPropertyChanged(propertyName);
                CalculateTotal();
            }
        }

        private void CalculateTotal()
        {
            double total = 0;
            // A missing day, or a day without WorkingHours, adds 0. Example: Monday 8, Tuesday
            // null, Wednesday WorkingHours null, Friday 4.5 and the rest 0 give 12.5.
            total += monday != null ? monday.WorkingHours.HasValue ? monday.WorkingHours.Value : 0 : 0;
            total += tuesday != null ? tuesday.WorkingHours.HasValue ? tuesday.WorkingHours.Value : 0 : 0;
            total += wednesday != null ? wednesday.WorkingHours.HasValue ? wednesday.WorkingHours.Value : 0 : 0;
            total += thursday != null ? thursday.WorkingHours.HasValue ? thursday.WorkingHours.Value : 0 : 0;
            total += friday != null ? friday.WorkingHours.HasValue ? friday.WorkingHours.Value : 0 : 0;
            total += saturday != null ? saturday.WorkingHours.HasValue ? saturday.WorkingHours.Value : 0 : 0;
            total += sunday != null ? sunday.WorkingHours.HasValue ? sunday.WorkingHours.Value : 0 : 0;

            // Assigning through the setter calls NotifyPropertyChanged for Total on every
            // recompute, whether or not the value changed.
            Total = total;
        }
        #endregion
    }
}
