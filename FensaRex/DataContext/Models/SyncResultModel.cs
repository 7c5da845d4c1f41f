using FensaRex.DataContext.Models.DeviationModels;
using System.Collections.Generic;

namespace FensaRex.DataContext.Models
{
    /// <summary>
    /// Result of a sync call carrying logs, conflicts, activities, documents, deviations, timesheet
    /// entries and status. It inherits the invalid-token flag.
    /// </summary>
    public class SyncResultModel : BELRAVELWebResultBase
    {
        public IEnumerable<Log> SyncLogs { get; set; }
        /// <summary>
        /// Conflicting field values grouped under a string key, one sequence of fields per key.
        /// </summary>
        public Dictionary<string, IEnumerable<MemberContextDto>> SyncConflicts { get; set; }
        public IEnumerable<ActivityModel> ConflictActivities { get; set; }
        public bool SyncSuccess { get; set; }
        public string SyncMessage { get; set; }
        public IEnumerable<ActivityModel> Activities { get; set; }
        public IEnumerable<ElectronicDocument> Documents { get; set; }
        public IEnumerable<Deviation> Deviations { get; set; }
        public IEnumerable<TimeSheetActivity> TimeSheetActivities { get; set; }
    }
}
