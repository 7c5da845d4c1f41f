namespace FensaRex.DataContext
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Newtonsoft.Json;
    using SQLite;
    using FensaRex.Helpers;

    /// <summary>
    /// Activity rendered in Timesheet
    /// </summary>
    [DataContract]
    public class TimeSheetActivity
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        [PrimaryKey, AutoIncrement]
        [DataMember(Name = "Id")]
        [JsonIgnore]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the inc identifier.
        /// </summary>
        /// <value>The inc identifier.</value>
        [DataMember(Name = "IncID")]
        public int IncID { get; set; }

        /// <summary>
        /// Gets or sets the SQL identifier.
        /// </summary>
        /// <value>The SQL identifier.</value>
        [DataMember(Name = "SqlID")]
        public short SqlID { get; set; }

        /// <summary>
        /// Gets or sets from date.
        /// </summary>
        /// <value>From date.</value>
        [DataMember(Name = "FD")]
        public DateTime FromDate { get; set; }

        /// <summary>
        /// Gets or sets to date.
        /// </summary>
        /// <value>To date.</value>
        [DataMember(Name = "TD")]
        public DateTime ToDate { get; set; }

        /// <summary>
        /// Gets or sets the name of the activity.
        /// </summary>
        /// <value>The name of the activity.</value>
        [DataMember(Name = "AN")]
        public string ActivityName { get; set; }

        /// <summary>
        /// Gets or sets the activity code.
        /// </summary>
        /// <value>The activity code.</value>
        [DataMember(Name = "AC")]
        public string ActivityCode { get; set; }

        /// <summary>
        /// Gets or sets the core activity type code.
        /// </summary>
        /// <value>The core activity type code.</value>
        [DataMember(Name = "CATC")]
        public string CoreActivityTypeCode { get; set; }

        /// <summary>
        /// Gets or sets the name of the core activity type.
        /// </summary>
        /// <value>The name of the core activity type.</value>
        [DataMember(Name = "CATN")]
        public string CoreActivityTypeName { get; set; }

        /// <summary>
        /// Gets or sets the activity category code.
        /// </summary>
        /// <value>The activity category code.</value>
        [DataMember(Name = "ACC")]
        public string ActivityCategoryCode { get; set; }

        /// <summary>
        /// Gets or sets the name of the activity category.
        /// </summary>
        /// <value>The name of the activity category.</value>
        [DataMember(Name = "ACN")]
        public string ActivityCategoryName { get; set; }

        /// <summary>
        /// Gets or sets the time sheet category code.
        /// </summary>
        /// <value>The time sheet category code.</value>
        [DataMember(Name = "TCC")]
        public string TimeSheetCategoryCode { get; set; }

        /// <summary>
        /// Gets or sets the name of the time sheet category.
        /// </summary>
        /// <value>The name of the time sheet category.</value>
        [DataMember(Name = "TCN")]
        public string TimeSheetCategoryName { get; set; }

        /// <summary>
        /// Gets or sets the activity start date.
        /// </summary>
        /// <value>The activity start date.</value>
        [Ignore]
        public DateTime? ActivityStartDate { get; set; }

        /// <summary>
        /// Gets or sets the activity end date.
        /// </summary>
        /// <value>The activity end date.</value>
        [Ignore]
        public DateTime? ActivityEndDate { get; set; }

        /// <summary>
        /// Gets or sets the comments.
        /// </summary>
        /// <value>The comments.</value>
        [DataMember(Name = "CM")]
        public string Comments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is esm activity.
        /// </summary>
        /// <value><c>true</c> if this instance is esm activity; otherwise, <c>false</c>.</value>
        [DataMember(Name = "IEA")]
        public bool IsEsmActivity { get; set; }

        /// <summary>
        /// Internally used to check whether Activity is deleted or not
        /// </summary>
        /// <value><c>true</c> if this instance is deleted; otherwise, <c>false</c>.</value>
        [DataMember(Name = "IAD")]
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Gets or sets the activity status.
        /// </summary>
        /// <value>The activity status.</value>
        [DataMember(Name = "AS")]
        public string ActivityStatus { get; set; }

        /// <summary>
        /// Gets or sets the Original activity status.
        /// </summary>
        /// <value>The activity status.</value>
        public string OriginalActivityStatus { get; set; }

        /// <summary>
        /// Gets the display name made of the activity code and the activity name.
        /// </summary>
        /// <value>The display name.</value>
        [Ignore]
        public string DisplayName
        { 
            get
            {
                // For example "A1 - Travel"; the setter is empty, so assigned values are dropped.
                return string.Format("{0} - {1}", ActivityCode, ActivityName);
            }

            set { }
        }

        /// <summary>
        /// Gets the display activity category name.
        /// </summary>
        /// <value>The display name.</value>
        [Ignore]
        public string DisplayCategoryName
        { 
            get
            {
                // Uses the timesheet category name and falls back to the activity category name
                // when it is empty.
                return string.IsNullOrEmpty(this.TimeSheetCategoryName) ? ActivityCategoryName  : this.TimeSheetCategoryName;
            }

            set { }
        }

        /// <summary>
        /// Performs a shallow copy to duplicate current activity object without the copying the tasks
        /// We are not copying the tasks as we are implementing the concept of multiple copies in multiple days
        /// </summary>
        /// <returns>The copied activity without tasks.</returns>
        public TimeSheetActivity ShallowCopy()
        {
            // The copy shares every reference with the source except Tasks, which is set to null.
            TimeSheetActivity copiedActivity = (TimeSheetActivity)this.MemberwiseClone();
            copiedActivity.Tasks = null;

            return copiedActivity;
        }

        /// <summary>
        /// Gets or sets the tasks.
        /// </summary>
        /// <value>The Time Sheet tasks.</value>
        [DataMember(Name = "TSK")]
        [Ignore]
        public List<TimeSheetActivityTask> Tasks { get; set; }

        /// <summary>
        /// Sent to the server as ICFM.
        /// </summary>
        [DataMember(Name = "ICFM")]
        public bool IsCreatedFromMobile { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the activity was added explicitly.
        /// </summary>
        [DataMember(Name = "IAE")]
        public bool IsAddedExplicitly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the activity items have been modified after download.
        /// </summary>
        /// <value><c>true</c> the fields are modified, otherwise <c>false</c>.</value>
        public bool IsModified { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not the activity items have been modified for sync.
        /// </summary>
        /// <value><c>true</c> the fields are modified, otherwise <c>false</c>.</value>
        public bool IsPendingForSync { get; set; }

        /// <summary>
        /// Gets or sets the ModifiedOn .
        /// </summary>
        /// <value>The modification date.</value>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Sent as TMS but not stored in SQLite.
        /// </summary>
        [DataMember(Name = "TMS")]
        [Ignore]
        public IEnumerable<DateTime> TimeSheetMobileSpanDates { get; set; }
        
        /// <summary>
        /// Determines whether [is TimeSheet Activity Complete].
        /// </summary>
        /// <returns>There by indicating whether the activity is complete</returns>
        internal bool CanStatusChangeToDone()
        {
            // Only the original statuses TD, IP and OH allow a change to done; any other value, or
            // null, gives false.
            if (OriginalActivityStatus == Constants.ActivitiesStatuses.ToDo ||
                OriginalActivityStatus == Constants.ActivitiesStatuses.InProgress ||
                OriginalActivityStatus == Constants.ActivitiesStatuses.OnHold)
            {
                return true;
            }

            return false;
        }
    }
}
