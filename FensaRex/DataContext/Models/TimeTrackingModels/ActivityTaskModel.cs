/*
 * Time-tracking task with date, category, status, effort and type that is also a SQLite row with
 * an auto-incremented Id. The last three flags carry no DataMember names and mark local edits.
 */
using System;
using System.Runtime.Serialization;
using FensaRex.Helpers;
using SQLite;

namespace FensaRex.DataContext.Models.TimeTrackingModels
{
    public class ActivityTaskModel
    {
        [PrimaryKey]
        [AutoIncrement]
        [DataMember(Name = "Id")]
        public int Id { get; set; }
        [DataMember(Name = "AN")]
        public string ActivityName { get; set; }
        /// <summary>
        /// Nullable, so a task can exist without a date; DoneDate is likewise optional.
        /// </summary>
        [DataMember(Name = "DT")]
        public DateTime? Date { get; set; }
        [DataMember(Name = "MK")]
        public ModelKey Key { get; set; }
        [DataMember(Name = "CC")]
        public string CategoryCode { get; set; }
        [DataMember(Name = "SN")]
        public string ActivityStatusName { get; set; }
        /// <summary>
        /// Effort is a TimeSpan, so 90 minutes is held as 01:30:00.
        /// </summary>
        [DataMember(Name = "EF")]
        public TimeSpan Effort { get; set; }
        [DataMember(Name = "AT")]
        public string ActivityType { get; set; }
        [DataMember(Name = "DD")]
        public DateTime? DoneDate { get; set; }
        [DataMember(Name = "IEA")]
        public bool? IsEsmActivity { get; set; }
        /// <summary>
        /// These edit-state flags have no DataMember attribute, unlike the fields above.
        /// </summary>
        public bool IsModified { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsNew { get; set; }
    }
}
