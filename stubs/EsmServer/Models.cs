// Stand-in for the eSM web service: the wire shapes (short keys as the app's models name them)
// and the seed/server-side records the stand-in keeps in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsmServer
{
    /// <summary>Key pair used by activities, documents and lookups ({SqlId, IncId}).</summary>
    public sealed class KeyDto
    {
        public int SqlId { get; set; }
        public int IncId { get; set; }
    }

    /// <summary>One additional field of an activity (the app's MemberContextDto).</summary>
    public sealed class MemberDto
    {
        [JsonProperty("Va")] public object Value { get; set; }
        [JsonProperty("DSFC")] public string DataSourceFieldCode { get; set; }
        [JsonProperty("DNU")] public bool DoNotUpdate { get; set; }
        [JsonProperty("IC")] public bool IgnoreConflict { get; set; }
        [JsonProperty("TOF")] public string TypeOfValue { get; set; }
        [JsonProperty("OV")] public object OldValue { get; set; }
    }

    public sealed class ActivityDto
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("AS")] public string ActivityStatus { get; set; }
        [JsonProperty("ASSD")] public DateTime? ScheduledStart { get; set; }
        [JsonProperty("ASED")] public DateTime? ScheduledEnd { get; set; }
        [JsonProperty("ASD")] public DateTime? Start { get; set; }
        [JsonProperty("AED")] public DateTime? End { get; set; }
        [JsonProperty("IL")] public bool IsLocated { get; set; }
        [JsonProperty("IE")] public bool IsEdited { get; set; }
        [JsonProperty("AESD")] public DateTime? EarliestStart { get; set; }
        [JsonProperty("ALED")] public DateTime? LatestEnd { get; set; }
        [JsonProperty("PC")] public string PrimaryCode { get; set; }
        [JsonProperty("IPI")] public bool IsPrincipalInvestigator { get; set; }
        [JsonProperty("IOP")] public bool IsOperator { get; set; }
        [JsonProperty("DO")] public int DisplayOrder { get; set; }
        [JsonProperty("PAC")] public string ParentActivityCode { get; set; }
        [JsonProperty("PN")] public string PrimaryName { get; set; }
        [JsonProperty("CO")] public string Comments { get; set; }
        [JsonProperty("AIncId")] public int IncId { get; set; }
        [JsonProperty("ASqlId")] public int SqlId { get; set; }
        [JsonProperty("IMFU")] public bool IsMarkedForUpdate { get; set; }
        [JsonProperty("IRTGEP")] public bool IsTrialRelatedToGep { get; set; }
        [JsonProperty("CATC")] public string CoreActivityTypeCode { get; set; }
        [JsonProperty("CATN")] public string CoreActivityTypeName { get; set; }
        [JsonProperty("ACC")] public string ActivityCategoryCode { get; set; }
        [JsonProperty("ACN")] public string ActivityCategoryName { get; set; }
        [JsonProperty("IAA")] public bool IsAdhocEsmActivity { get; set; }
        [JsonProperty("AF")] public List<MemberDto> AvailableFields { get; set; }
        [JsonProperty("Key")] public KeyDto Key { get; set; }
    }

    public sealed class DocumentDto
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("EDIncId")] public int IncId { get; set; }
        [JsonProperty("EDSqlId")] public int SqlId { get; set; }
        [JsonProperty("EDN")] public string Name { get; set; }
        [JsonProperty("EDC")] public string Code { get; set; }
        [JsonProperty("CO")] public DateTime CreatedOn { get; set; }
        [JsonProperty("MO")] public DateTime ModifiedOn { get; set; }
        [JsonProperty("CR")] public string Creator { get; set; }
        [JsonProperty("EX")] public string Extension { get; set; }
        [JsonProperty("ETN")] public string MimeTypeName { get; set; }
        [JsonProperty("MTC")] public string MimeTypeCode { get; set; }
        [JsonProperty("SIE")] public bool ShowInExtranet { get; set; }
        [JsonProperty("NEU")] public bool NotifyExtranetUser { get; set; }
        [JsonProperty("IFCO")] public bool IsFileCheckOut { get; set; }
        [JsonProperty("UFE")] public bool UploadedFromExtranet { get; set; }
        [JsonProperty("IFS")] public bool IsSyncPending { get; set; }
        [JsonProperty("OK")] public KeyDto OwnerKey { get; set; }
        [JsonProperty("CIC")] public string CheckInComments { get; set; }
        [JsonProperty("COB")] public string CheckOutBy { get; set; }
        [JsonProperty("IADU")] public bool IsActiveDirectoryUser { get; set; }
        [JsonProperty("OC")] public string OwnerCode { get; set; }
        [JsonProperty("Content")] public byte[] Content { get; set; }
        [JsonProperty("FUS")] public int FileUploadStatus { get; set; }
        [JsonProperty("StudyCode", NullValueHandling = NullValueHandling.Ignore)] public string StudyCode { get; set; }
    }

    public sealed class DeviationDto
    {
        [JsonProperty("DC")] public string DeviationCode { get; set; }
        [JsonProperty("DRTC")] public string ReferenceTypeCode { get; set; }
        [JsonProperty("DR")] public string Reference { get; set; }
        [JsonProperty("DCD")] public DateTime CreatedDate { get; set; }
        [JsonProperty("DCBC")] public string ReportedByCode { get; set; }
        [JsonProperty("DCC")] public string CategoryCode { get; set; }
        [JsonProperty("DDC")] public string DescriptionCode { get; set; }
        [JsonProperty("DDD")] public string DescriptionDetails { get; set; }
        [JsonProperty("DRC")] public string ReasonCode { get; set; }
        [JsonProperty("DRD")] public string ReasonDetails { get; set; }
        [JsonProperty("DT")] public string Timing { get; set; }
        [JsonProperty("DAC")] public string ActivityCode { get; set; }
        [JsonProperty("DAK")] public KeyDto ActivityKey { get; set; }
        [JsonProperty("DCK")] public KeyDto CategoryKey { get; set; }
        [JsonProperty("DDK")] public KeyDto DescriptionKey { get; set; }
        [JsonProperty("DRK")] public KeyDto ReasonKey { get; set; }
        [JsonProperty("DRTK")] public KeyDto ReferenceTypeKey { get; set; }
        [JsonProperty("DSI")] public int SyncId { get; set; }
        [JsonProperty("DEM")] public bool EmailToAll { get; set; }
        [JsonProperty("ISP")] public bool IsSyncPending { get; set; }

        public DeviationDto Clone() => (DeviationDto)MemberwiseClone();
    }

    public sealed class TimesheetTaskDto
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("IncId")] public int IncId { get; set; }
        [JsonProperty("SqlId")] public int SqlId { get; set; }
        [JsonProperty("DT")] public DateTime? Date { get; set; }
        [JsonProperty("IDM")] public bool IsDeletedFromMobile { get; set; }
        [JsonProperty("WH")] public double? WorkingHours { get; set; }
        [JsonProperty("TT")] public double? TravelTime { get; set; }
        [JsonProperty("C")] public string Comments { get; set; }

        public TimesheetTaskDto Clone() => (TimesheetTaskDto)MemberwiseClone();
    }

    /// <summary>A timesheet row: one activity (or non-eSM category) for one week period.</summary>
    public sealed class TimesheetDto
    {
        /// <summary>Server side only: whose timesheet this is.</summary>
        [JsonIgnore] public string Owner { get; set; }
        [JsonProperty("IncID")] public int IncId { get; set; }
        [JsonProperty("SqlID")] public int SqlId { get; set; }
        [JsonProperty("FD")] public DateTime FromDate { get; set; }
        [JsonProperty("TD")] public DateTime ToDate { get; set; }
        [JsonProperty("AN")] public string ActivityName { get; set; }
        [JsonProperty("AC")] public string ActivityCode { get; set; }
        [JsonProperty("CATC")] public string CoreActivityTypeCode { get; set; }
        [JsonProperty("CATN")] public string CoreActivityTypeName { get; set; }
        [JsonProperty("ACC")] public string ActivityCategoryCode { get; set; }
        [JsonProperty("ACN")] public string ActivityCategoryName { get; set; }
        [JsonProperty("TCC")] public string TimeSheetCategoryCode { get; set; }
        [JsonProperty("TCN")] public string TimeSheetCategoryName { get; set; }
        [JsonProperty("CM")] public string Comments { get; set; }
        [JsonProperty("IEA")] public bool IsEsmActivity { get; set; }
        [JsonProperty("IAD")] public bool IsDeleted { get; set; }
        [JsonProperty("AS")] public string ActivityStatus { get; set; }
        [JsonProperty("TSK")] public List<TimesheetTaskDto> Tasks { get; set; }
        [JsonProperty("ICFM")] public bool IsCreatedFromMobile { get; set; }
        [JsonProperty("IAE")] public bool IsAddedExplicitly { get; set; }
        [JsonProperty("TMS")] public List<DateTime> MobileSpanDates { get; set; }

        public TimesheetDto Clone()
        {
            var copy = (TimesheetDto)MemberwiseClone();
            copy.Tasks = (Tasks ?? new List<TimesheetTaskDto>()).Select(t => t.Clone()).ToList();
            copy.MobileSpanDates = MobileSpanDates?.ToList();
            return copy;
        }
    }

    public sealed class LogDto
    {
        public int Id { get; set; }
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public string OwnerCode { get; set; }

        public static LogDto Ok(string owner, string message) => new LogDto { IsSuccess = true, OwnerCode = owner, Message = message };
        public static LogDto Fail(string owner, string message) => new LogDto { IsSuccess = false, OwnerCode = owner, Message = message };
    }

    /// <summary>The app's SyncResultModel / StudySyncResultModel (full property names).</summary>
    public sealed class SyncResult
    {
        public bool InvalidTokenId { get; set; }
        public List<LogDto> SyncLogs { get; set; }
        public Dictionary<string, List<MemberDto>> SyncConflicts { get; set; }
        public List<ActivityDto> ConflictActivities { get; set; }
        public bool SyncSuccess { get; set; }
        public string SyncMessage { get; set; }
        public List<ActivityDto> Activities { get; set; }
        public List<DocumentDto> Documents { get; set; }
        public List<DeviationDto> Deviations { get; set; }
        public List<TimesheetDto> TimeSheetActivities { get; set; }
    }

    /// <summary>The SearchContext every call carries (full property names).</summary>
    public sealed class SearchContext
    {
        public string UserName { get; set; }
        public string DeviceId { get; set; }
        public string Password { get; set; }
        public string TokenId { get; set; }
        public string ActivityCode { get; set; }
        public string[] ActivityCodes { get; set; }
        public string[] FieldsToUpdate { get; set; }
        public string StudyCode { get; set; }
    }

    public sealed class ActivityUpdate
    {
        [JsonProperty("AC")] public string ActivityCode { get; set; }
        [JsonProperty("UMCD")] public List<MemberDto> Fields { get; set; }
        [JsonProperty("UC")] public List<FileUpload> Files { get; set; }
        [JsonProperty("IAEA")] public bool IsAdhocEsmActivity { get; set; }
    }

    public sealed class FileUpload
    {
        [JsonProperty("DSOC")] public string ObjectCode { get; set; }
        [JsonProperty("DSOT")] public string ObjectType { get; set; }
        [JsonProperty("FC")] public byte[] Content { get; set; }
        [JsonProperty("FN")] public string FileName { get; set; }
        [JsonProperty("FD")] public string Description { get; set; }
        [JsonProperty("MTN")] public string MimeTypeName { get; set; }
        [JsonProperty("EX")] public string Extension { get; set; }
        [JsonProperty("AU")] public string Author { get; set; }
        [JsonProperty("IADU")] public bool IsActiveDirectoryUser { get; set; }
        [JsonProperty("SIE")] public bool ShowInExtranet { get; set; }
        [JsonProperty("IFCO")] public bool IsFileCheckOut { get; set; }
        [JsonProperty("CIC")] public string CheckInComments { get; set; }
    }

    public sealed class FileDownload
    {
        [JsonProperty("EDN")] public string Name { get; set; }
        [JsonProperty("EDC")] public string Code { get; set; }
        [JsonProperty("IFCO")] public bool IsFileCheckOut { get; set; }
    }

    public sealed class TimesheetSearch
    {
        [JsonProperty("KW")] public string Keyword { get; set; }
        [JsonProperty("AN")] public string ActivityName { get; set; }
        [JsonProperty("AT")] public List<string> ActivityTypes { get; set; }
        [JsonProperty("AC")] public List<string> ActivityCategories { get; set; }
    }

    public sealed class TimesheetRequest
    {
        [JsonProperty("NW")] public int NumberOfWeeks { get; set; }
        [JsonProperty("CD")] public DateTime? CurrentDate { get; set; }
    }

    // ---- server-side records (full names; also the seed file's shape) ----

    public sealed class EsmUser
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public bool IsTempUser { get; set; }
        public bool IsGPSSupported { get; set; }
    }

    public sealed class ApplicationSetting
    {
        public Guid ApplicationSettingId { get; set; }
        public string FieldCode { get; set; }
        public string Value { get; set; }
        public string TypeOfValue { get; set; }
        public string Description { get; set; }
        public bool IsEditable { get; set; }
    }

    public sealed class EsmActivity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Parent { get; set; }
        public int IncId { get; set; }
        public int SqlId { get; set; } = 1;
        public int DisplayOrder { get; set; }
        public string Comments { get; set; }
        public bool IsGep { get; set; }
        public string CoreActivityTypeCode { get; set; }
        public string CoreActivityTypeName { get; set; }
        public string ActivityCategoryCode { get; set; }
        public string ActivityCategoryName { get; set; }
        public DateTime? ScheduledStart { get; set; }
        public DateTime? ScheduledEnd { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? EarliestStart { get; set; }
        public DateTime? LatestEnd { get; set; }
        /// <summary>Users who see the activity; PI and operator users see it too.</summary>
        public List<string> Users { get; set; } = new List<string>();
        public List<string> PrincipalInvestigators { get; set; } = new List<string>();
        public List<string> Operators { get; set; } = new List<string>();
        /// <summary>Additional field values by field code (case-insensitive once loaded).</summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        [JsonIgnore] public string StudyCode => Code.Substring(0, Math.Max(0, Code.LastIndexOf('-')));
    }

    public sealed class EsmDocument
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>Owning activity code (activity documents) ...</summary>
        public string OwnerCode { get; set; }
        /// <summary>... or owning study code (study documents).</summary>
        public string StudyCode { get; set; }
        public string Creator { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string Extension { get; set; }
        public string MimeTypeName { get; set; }
        public string MimeTypeCode { get; set; }
        public bool ShowInExtranet { get; set; }
        public bool IsActiveDirectoryUser { get; set; }
        public string CheckOutBy { get; set; }
        public string CheckInComments { get; set; }
        /// <summary>Seed convenience: text content (UTF-8); Content (base64 in JSON) wins.</summary>
        public string Text { get; set; }
        public byte[] Content { get; set; }

        public EsmDocument Clone() => (EsmDocument)MemberwiseClone();
    }

    /// <summary>Seed timesheet row: an activity code (eSM) or timesheet category code (non-eSM),
    /// the week (0 = current, -1 = the one before, ...) and hours for Monday..Sunday (null = none).</summary>
    public sealed class TimesheetSeed
    {
        public string User { get; set; }
        public int Week { get; set; }
        public string ActivityCode { get; set; }
        public List<double?> Hours { get; set; }
        public List<double?> Travel { get; set; }
    }

    public sealed class Seed
    {
        public string Domain { get; set; }
        public List<EsmUser> Users { get; set; }
        public List<ApplicationSetting> ApplicationSettings { get; set; }
        public List<EsmActivity> Activities { get; set; }
        public List<EsmDocument> Documents { get; set; }
        /// <summary>DeviationLookupContext as sent (four lists).</summary>
        public JObject DeviationLookups { get; set; }
        public List<DeviationDto> Deviations { get; set; }
        /// <summary>TimeTrackingLookupContext as sent (TTC, AC, TOA).</summary>
        public JObject TimeTrackingLookups { get; set; }
        public List<TimesheetSeed> Timesheets { get; set; }
    }

    public sealed class ErrorLogEntry
    {
        public string UserName { get; set; }
        public DateTime ReceivedAt { get; set; }
        public string Content { get; set; }
    }
}
