/*
 * Holds one task entry of a time sheet: a SQLite row with auto-increment Id that also serializes
 * as a data contract under short member names such as "WH" and "TT". Only WorkingHours raises
 * change notification, through ModelBase's NotifyPropertyChanged. The second constructor records
 * the parent timesheet and the calling member's name as DayOfWeek. SetWorkingHoursWithSeconds
 * writes the hours without the equality check, and ShallowCopy clones the entry.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using FensaRex.DataContext.Models;
using FensaRex.DataContext.Models.TimeTrackingModels;
using SQLite;

namespace FensaRex.DataContext
{
    [DataContract]
    public class TimeSheetActivityTask : ModelBase
    {
        #region PROPERTIES

        private double? workingHours;
        private int id;

        public DateTime? SubmittedDate
        {
            get;
            set;
        }

        [PrimaryKey, AutoIncrement]
        [DataMember(Name = "Id")]
        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public int TimesheetId
        {
            get;
            set;
        }

        [DataMember(Name = "IncId")]
        public int IncId
        {
            get;
            set;
        }

        [DataMember(Name = "SqlId")]
        public int SqlId
        {
            get;
            set;
        }

        [DataMember(Name = "DT")]
        public DateTime? Date
        {
            get;
            set;
        }

        [DataMember(Name = "IDM")]
        public bool IsDeletedFromMobile
        {
            get;
            set;
        }

        [DataMember(Name = "WH")]
        public double? WorkingHours
        {
            get { return workingHours; }
            set
            {
                // Nullable Equals treats two nulls as equal, so setting null over null, or 1.5
                // over 1.5, raises no notification.
                if(!workingHours.Equals(value))
                {
                    workingHours = value;
                    NotifyPropertyChanged();
                }
            }
        }

        [DataMember(Name = "TT")]
        public double? TravelTime
        {
            get; set;
        }

        [DataMember(Name = "C")]
        public string Comments
        {
            get;
            set;
        }

        public bool IsModified
        {
            get;
            set;
        }

        /// <summary>
        /// DayOfWeek can be set from outside but is only readable inside this class.
        /// </summary>
        public string DayOfWeek
        {
            private get;
            set;
        }


        /// <summary>
        /// ParentTimesheet is left out of serialization, so a serialized task carries no link back
        /// to its timesheet.
        /// </summary>
        [IgnoreDataMember]
        public TimesheetActivityModel ParentTimesheet
        {
            private get;
            set;
        }

        #endregion

        #region CONSTRUCTOR

        public TimeSheetActivityTask()
        {

        }
        /// <summary>
        /// With no argument, CallerMemberName supplies the caller's member name, so a call from
        /// inside a property named Monday sets DayOfWeek to "Monday".
        /// </summary>
        public TimeSheetActivityTask(TimesheetActivityModel parentTimesheet, [CallerMemberName] string propertyName = null)
        {
            ParentTimesheet = parentTimesheet;
            DayOfWeek = propertyName;
        }

        #endregion

        /// <summary>
        /// MemberwiseClone copies field values only, so ParentTimesheet and other references are
        /// shared with the original.
        /// </summary>
        public TimeSheetActivityTask ShallowCopy()
        {
            return (TimeSheetActivityTask)this.MemberwiseClone();
        }

        /// <summary>
        /// Writes the backing field directly, skipping the Equals check in the setter, so a
        /// WorkingHours notification is raised even when the value has not changed.
        /// </summary>
        internal void SetWorkingHoursWithSeconds(double? workingHours)
        {
            this.workingHours = workingHours;
            this.NotifyPropertyChanged("WorkingHours");
            this.workingHours = workingHours;
        }
    }
}
