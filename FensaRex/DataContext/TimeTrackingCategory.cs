/*
 * Declares the serializable shapes for time tracking. TimeTrackingCategory is a SQLite row pairing
 * a category with core and detailed activity type codes and names. TimeTrackingDataContext carries
 * a user's email, a week count, a current date, and lists of activities and tasks.
 * TimeTrackingLookupContext carries the category, activity category and activity type lookup
 * lists. The short DataMember names are the keys used in the serialized form.
 */
using System;
using System.Runtime.Serialization;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.TimeTrackingModels;
using SQLite;

namespace FensaRex.DataContext
{
    /// <summary>
    /// One lookup row. Id is the auto-increment key in the local SQLite table.
    /// </summary>
    [DataContract]
    public class TimeTrackingCategory
    {
        [PrimaryKey, AutoIncrement]
        [DataMember(Name = "Id")]
        public int Id
        {
            get;
            set;
        }

        [DataMember(Name = "Code")]
        public string Code
        {
            get;
            set;
        }

        [DataMember(Name = "TCN")]
        public string TimeSheetCategoryName
        {
            get;
            set;
        }

        [DataMember(Name = "TATC")]
        public string TimeSheetCoreActivityTypeCode
        {
            get; set;
        }

        [DataMember(Name = "TATN")]
        public string TimeSheetCoreActivityTypeName
        {
            get; set;
        }

        [DataMember(Name = "TMATC")]
        public string TimeSheetActivityTypeCode
        {
            get; set;
        }

        [DataMember(Name = "TMAN")]
        public string TimeSheetActivityTypeName
        {
            get; set;
        }
    }

    /// <summary>
    /// Both this type and the lookup context extend BELRAVELWebResultBase, so they also carry
    /// whatever result members that base type serializes.
    /// </summary>
    [DataContract]
    public class TimeTrackingDataContext : BELRAVELWebResultBase
    {
        [DataMember(Name = "EI")]
        public string UserEmailID
        {
            get; set;
        }

        /// <summary>
        /// Serialized as "NW"; the property has no range check, so zero or a negative value passes
        /// through.
        /// </summary>
        [DataMember(Name = "NW")]
        public int NumberOfWeeks
        {
            get; set;
        }

        [DataMember(Name = "CD")]
        public DateTime CurrentDate
        {
            get; set;
        }


        [DataMember(Name = "TSA")]
        public System.Collections.Generic.List<TimeSheetActivity> TimeSheetActivities
        {
            get; set;
        }

        /// <summary>
        /// Elements are TimeSheetActivityTask rows, which serialize without their ParentTimesheet
        /// link.
        /// </summary>
        [DataMember(Name = "TSK")]
        public System.Collections.Generic.List<TimeSheetActivityTask> Tasks
        {
            get; set;
        }
    }

    /// <summary>
    /// Class used to store Human Time Tracking response
    /// </summary>
    [DataContract]
    public class TimeTrackingLookupContext : BELRAVELWebResultBase
    {
        [DataMember(Name = "TTC")]
        public System.Collections.Generic.List<TimeTrackingCategory> TimeTrackingCategories
        {
            get; set;
        }

        [DataMember(Name = "AC")]
        public System.Collections.Generic.List<ActivityCategory> ActivityCategories
        {
            get; set;
        }

        [DataMember(Name = "TOA")]
        public System.Collections.Generic.List<TypeOfActivity> TypeOfActivities
        {
            get; set;
        }

    }
}
