/*
 * Holds one activity as a local SQLite row and as a data-contract object exchanged with the
 * server. Only ActivityStatus and ActivityEndDate have backing fields that raise change
 * notifications through the base class's NotifyPropertyChanged, and only when the new value
 * differs. Every other property is a plain auto-property, so bindings to those properties see no
 * change events. CanEditFields combines two stored flags and is not stored itself.
 */
using System;
using System.Runtime.Serialization;
using SQLite;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Short DataMember names are the wire keys; renaming one breaks exchange with the server.
    /// </summary>
    [DataContract]
    public class Activity : ModelBase
    {
        /// <summary>
        /// Starts as an empty string rather than null, so an activity built with new reads "" until
        /// a status is assigned.
        /// </summary>
        private string activityStatus = string.Empty;
        private DateTime? activityEndDate;

        /// <summary>
        /// A new object holds 0 here; with AutoIncrement, SQLite assigns the real key when the row
        /// is inserted.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement]
        [DataMember(Name = "Id")]
        public int Id { get; set; }

        [DataMember(Name = "AS")]
        public string ActivityStatus
        {
            get
            {
                return activityStatus;
            }
            set
            {
                // This uses string equality, so assigning the same text raises no event, while
                // changing null to "" does count as a change and notifies.
                if (activityStatus != value)
                {
                    activityStatus = value;
                    NotifyPropertyChanged(nameof(ActivityStatus));
                }
            }
        }

        [DataMember(Name = "ASSD")]
        public DateTime? ActivityScheduledStartDate { get; set; }

        [DataMember(Name = "ASED")]
        public DateTime? ActivityScheduledEndDate { get; set; }

        [DataMember(Name = "ASD")]
        public DateTime? ActivityStartDate { get; set; }

        [DataMember(Name = "AED")]
        public DateTime? ActivityEndDate
        {
            get
            {
                return activityEndDate;
            }
            set
            {
                // Lifted nullable comparison: null to null is equal and raises nothing, while null
                // to a date or a date to null notifies. Two values at the same instant but with a
                // different Kind still compare equal.
                if(activityEndDate != value)
                {
                    activityEndDate = value;
                    NotifyPropertyChanged(nameof(ActivityEndDate));
                }
            }
        }

        [DataMember(Name = "IL")]
        public bool IsLocated { get; set; }

        [DataMember(Name = "IE")]
        public bool IsEdited { get; set; }

        [DataMember(Name = "AESD")]
        public DateTime? ActivityEarliestStartDate { get; set; }

        [DataMember(Name = "ALED")]
        public DateTime? ActivityLatestEndDate { get; set; }

        [DataMember(Name = "PC")]
        public string PrimaryCode { get; set; }

        [DataMember(Name = "IPI")]
        public bool IsPrincipalInvestigator { get; set; }

        [DataMember(Name = "IOP")]
        public bool IsOperator { get; set; }

        [DataMember(Name = "DO")]
        public int DisplayOrder { get; set; }

        [DataMember(Name = "PAC")]
        public string ParentActivityCode { get; set; }

        [DataMember(Name = "PN")]
        public string PrimaryName { get; set; }

        [DataMember(Name = "CO")]
        public string Comments { get; set; }

        [DataMember(Name = "AIncId")]
        public int ActivityIncId { get; set; }

        [DataMember(Name = "ASqlId")]
        public int ActivitySqlId { get; set; }

        [DataMember(Name = "IMFU")]
        public bool IsMarkedForUpdate { get; set; }

        [DataMember(Name = "IRTGEP")]
        public bool IsTrialRelatedToGEP { get; set; }

        [DataMember(Name = "CATC")]
        public string CoreActivityTypeCode { get; set; }

        [DataMember(Name = "CATN")]
        public string CoreActivityTypeName { get; set; }

        [DataMember(Name = "ACC")]
        public string ActivityCategoryCode { get; set; }

        [DataMember(Name = "ACN")]
        public string ActivityCategoryName { get; set; }

        [DataMember(Name = "IAA")]
        public bool IsAdhocEsmActivity { get; set; }

        /// <summary>
        /// Not a DataMember, so this flag is never serialized.
        /// </summary>
        public bool IsDoneInEsm { get; set; }

        /// <summary>
        /// Ignored by SQLite because it is computed from two stored flags.
        /// </summary>
        [Ignore]
        public bool CanEditFields {
            get {
                // False only when the activity is both ad hoc in ESM and already done there; any
                // other combination allows editing.
                return !IsDoneInEsm || !IsAdhocEsmActivity;
            }
        }
    }
}
