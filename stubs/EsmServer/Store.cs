// Stand-in for the eSM web service: the server state, loaded from seed.json and kept in memory,
// and the work each endpoint does on it (sessions, activities, documents, deviations, timesheets).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace EsmServer
{
    public sealed class Store
    {
        private static readonly StringComparer IC = StringComparer.OrdinalIgnoreCase;

        private static readonly string[] StatusCodes = { "IP", "TD", "DO", "OH", "DR", "AB", "CA" };

        private const string StatusField = "activitystatusname";

        private const string EndDateField = "activityenddate";

        private const string LocatedField = "islocated";

        private const string DateFormat = "dd-MM-yyyy";

        private readonly object sync = new object();

        private readonly string domain;

        private readonly List<EsmUser> users;

        private readonly List<ApplicationSetting> settings;

        private readonly List<EsmActivity> activities;

        private readonly List<EsmDocument> documents;

        private readonly JObject deviationLookups;

        private readonly List<DeviationDto> deviations;

        private readonly JObject timeTrackingLookups;

        private readonly List<TimesheetDto> timesheets = new List<TimesheetDto>();

        private readonly List<ErrorLogEntry> errorLogs = new List<ErrorLogEntry>();

        private readonly Dictionary<string, (Guid Token, string DeviceId)> sessions = new Dictionary<string, (Guid, string)>(IC);

        private readonly HashSet<string> failing = new HashSet<string>(IC);

        private readonly Dictionary<string, HashSet<string>> adhoc = new Dictionary<string, HashSet<string>>(IC);

        private int lastDocumentId;

        private int lastTaskId;

        public Store(Seed seed)
        {
            domain = seed.Domain ?? "ESM";
            users = seed.Users ?? new List<EsmUser>();
            settings = seed.ApplicationSettings ?? new List<ApplicationSetting>();
            foreach (var setting in settings.Where(s => s.ApplicationSettingId == Guid.Empty))
            {
                setting.ApplicationSettingId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(setting.FieldCode)));
            }

            activities = seed.Activities ?? new List<EsmActivity>();
            foreach (var a in activities)
            {
                a.Fields = new Dictionary<string, string>(a.Fields ?? new Dictionary<string, string>(), IC);
                a.Users ??= new List<string>();
                a.PrincipalInvestigators ??= new List<string>();
                a.Operators ??= new List<string>();
            }

            documents = seed.Documents ?? new List<EsmDocument>();
            foreach (var d in documents)
            {
                d.Id = ++lastDocumentId;
                d.Code ??= $"ED-{d.Id:00000}";
                d.Content ??= Encoding.UTF8.GetBytes(d.Text ?? string.Empty);
                d.Text = null;
                if (d.CreatedOn == default) d.CreatedOn = Today().AddDays(-7);
                if (d.ModifiedOn == default) d.ModifiedOn = d.CreatedOn;
            }

            deviationLookups = seed.DeviationLookups ?? new JObject();
            deviations = seed.Deviations ?? new List<DeviationDto>();
            timeTrackingLookups = seed.TimeTrackingLookups ?? new JObject();
            foreach (var t in seed.Timesheets ?? new List<TimesheetSeed>()) timesheets.Add(FromSeed(t));
        }

        /// <summary>Reads a seed file; "{today}", "{today+N}", "{today-N}" (ISO date) and
        /// "{today-N:format}" inside it are replaced by dates relative to today.</summary>
        public static Store Load(string seedPath)
        {
            var text = File.ReadAllText(seedPath);
            text = Regex.Replace(text, @"\{today(?<off>[+-]\d+)?(?::(?<fmt>[^}]+))?\}", m =>
            {
                var date = Today().AddDays(m.Groups["off"].Success ? int.Parse(m.Groups["off"].Value, CultureInfo.InvariantCulture) : 0);
                return date.ToString(m.Groups["fmt"].Success ? m.Groups["fmt"].Value : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            });
            return new Store(Wire.Deserialize<Seed>(text));
        }

        /// <summary>Changes an additional field of an activity on the server side (as an eSM user would).</summary>
        public void SetActivityField(string activityCode, string fieldCode, string value)
        {
            lock (sync)
            {
                var a = Find(activityCode) ?? throw new KeyNotFoundException("No activity " + activityCode);
                a.Fields[Setting(fieldCode)?.FieldCode ?? fieldCode] = value;
            }
        }

        public string GetActivityField(string activityCode, string fieldCode)
        {
            lock (sync)
            {
                var a = Find(activityCode) ?? throw new KeyNotFoundException("No activity " + activityCode);
                return a.Fields.TryGetValue(fieldCode, out var value) ? value : null;
            }
        }

        /// <summary>Copies of all documents (activity and study), with content and checkout state.</summary>
        public IReadOnlyList<EsmDocument> GetDocuments()
        {
            lock (sync) return documents.Select(d => d.Clone()).ToList();
        }

        /// <summary>Checks a document out to userName on the server side (null checks it in).</summary>
        public void CheckOutDocument(string documentCode, string userName)
        {
            lock (sync)
            {
                var d = documents.FirstOrDefault(x => IC.Equals(x.Code, documentCode)) ?? throw new KeyNotFoundException("No document " + documentCode);
                d.CheckOutBy = userName;
            }
        }

        /// <summary>Makes an endpoint (e.g. "api/dataSync/getDeviations") answer 500, as a failing server would.</summary>
        public void FailEndpoint(string path)
        {
            lock (sync) failing.Add(path);
        }

        internal bool Fails(string path)
        {
            lock (sync) return failing.Contains(path);
        }

        /// <summary>Takes an activity away from a user (as an eSM planner would).</summary>
        public void Unassign(string activityCode, string userName)
        {
            lock (sync)
            {
                var a = Find(activityCode) ?? throw new KeyNotFoundException("No activity " + activityCode);
                foreach (var list in new[] { a.Users, a.PrincipalInvestigators, a.Operators }) list.RemoveAll(u => IC.Equals(u, userName));
            }
        }

        /// <summary>Withdraws an item from a deviation master list (as an eSM administrator would).</summary>
        public void RemoveDeviationLookup(string list, string code)
        {
            lock (sync)
            {
                foreach (var item in ((JArray)deviationLookups[list]).Where(i => IC.Equals((string)i["Code"], code)).ToList()) item.Remove();
            }
        }

        public IReadOnlyList<DeviationDto> GetDeviations()
        {
            lock (sync) return deviations.Select(d => d.Clone()).ToList();
        }

        public IReadOnlyList<TimesheetDto> GetTimesheets(string userName = null)
        {
            lock (sync) return timesheets.Where(t => userName == null || IC.Equals(t.Owner, userName)).Select(t => t.Clone()).ToList();
        }

        public IReadOnlyList<ErrorLogEntry> GetErrorLogs()
        {
            lock (sync) return errorLogs.ToList();
        }

        /// <summary>Makes the user's current token stale, as a login on another device would.</summary>
        public void EndSession(string userName)
        {
            lock (sync) sessions.Remove(userName);
        }

        // ---- what the endpoints do ----

        internal object Login(SearchContext context)
        {
            lock (sync)
            {
                var user = FindUser(context?.UserName);
                if (user == null || user.Password != context.Password)
                {
                    var message = user == null ? "Unknown user name." : "The password is not correct.";
                    return new { ApplicationSettings = (object)null, Successmessage = message };
                }

                var token = Guid.NewGuid();
                sessions[user.UserName] = (token, context.DeviceId);
                return new
                {
                    Token = token, user.UserName, user.FirstName, user.LastName, user.Email, user.IsGPSSupported, user.IsTempUser,
                    Successmessage = "Login successful.", ApplicationSettings = settings,
                };
            }
        }

        /// <summary>The caller's user when its token is the one issued by its latest login, else null.</summary>
        internal EsmUser Authenticate(SearchContext context)
        {
            lock (sync)
            {
                var user = FindUser(context?.UserName);
                return user != null && sessions.TryGetValue(user.UserName, out var session) &&
                       Guid.TryParse(context.TokenId, out var token) && token == session.Token ? user : null;
            }
        }

        internal string GetSharepointUserName(EsmUser user) => $"{domain}\\{user.UserName},{user.UserName}";

        internal void AddErrorLog(EsmUser user, string content)
        {
            lock (sync) errorLogs.Add(new ErrorLogEntry { UserName = user.UserName, ReceivedAt = DateTime.Now, Content = content });
        }

        internal List<ActivityDto> GetActivities(EsmUser user, string[] fields)
        {
            lock (sync) return VisibleActivities(user).Select(a => ToDto(a, user, fields)).ToList();
        }

        /// <summary>eSM activities the user does not have yet (for "Add Activity"), by code prefix or name;
        /// a found trial brings its children and a found child its trial.</summary>
        internal object SearchEsmActivities(EsmUser user, string keyword)
        {
            lock (sync)
            {
                keyword = (keyword ?? string.Empty).Trim();
                var hits = keyword.Length == 0 ? new List<EsmActivity>() : activities.Where(a => Matches(a, keyword)).ToList();
                hits = hits.Concat(hits.Select(a => Find(a.Parent)).Where(p => p != null))
                           .Concat(activities.Where(c => hits.Any(h => IC.Equals(c.Parent, h.Code))))
                           .Where(a => !Visible(user, a)).Distinct().OrderBy(a => a.Code, IC).ToList();
                var found = hits.Select(a => ToDto(a, user, null)).ToList();
                found.ForEach(dto => dto.IsAdhocEsmActivity = true);
                return new { ACTS = found };
            }
        }

        internal SyncResult SyncActivities(EsmUser user, List<ActivityUpdate> updates)
        {
            lock (sync)
            {
                var logs = new List<LogDto>();
                var conflicts = new Dictionary<string, List<MemberDto>>(IC);
                foreach (var update in updates ?? new List<ActivityUpdate>())
                {
                    var a = Find(update.ActivityCode);
                    if (a == null)
                    {
                        logs.Add(LogDto.Fail(update.ActivityCode, $"Activity {update.ActivityCode} was not found in eSM."));
                        continue;
                    }

                    if (!Visible(user, a))
                    {
                        if (!update.IsAdhocEsmActivity)
                        {
                            logs.Add(LogDto.Fail(a.Code, $"Activity {a.Code} is not assigned to {user.UserName}."));
                            continue;
                        }

                        // An ad hoc eSM activity joins the user's list (with its trial, so the study tree shows it).
                        Adhoc(user).Add(a.Code);
                        if (Find(a.Parent) is EsmActivity trial) Adhoc(user).Add(trial.Code);
                    }

                    var fields = (update.Fields ?? new List<MemberDto>()).Where(f => !f.DoNotUpdate && !string.IsNullOrEmpty(f.DataSourceFieldCode)).ToList();
                    var invalid = fields.Select(f => ValidateField(f.DataSourceFieldCode, Text(f.Value))).FirstOrDefault(e => e != null);
                    if (invalid != null)
                    {
                        var nl = Environment.NewLine;
                        logs.Add(LogDto.Fail(a.Code, $"Validation error{nl}Object code: {a.Code}{nl}Validation error: {invalid}"));
                        continue;
                    }

                    var clashes = new List<MemberDto>();
                    var applied = 0;
                    foreach (var field in fields)
                    {
                        var setting = Setting(field.DataSourceFieldCode);
                        var code = setting?.FieldCode ?? field.DataSourceFieldCode;
                        a.Fields.TryGetValue(code, out var current);
                        var sent = Text(field.Value);
                        // Changed in eSM since the device last saw it (OV), and not to the same value: a conflict.
                        // Va = the device's value, OV = eSM's current value (what the conflict page keeps for "eSM").
                        if (!field.IgnoreConflict && !Same(code, current, Text(field.OldValue)) && !Same(code, current, sent))
                        {
                            clashes.Add(new MemberDto { DataSourceFieldCode = code, Value = sent, OldValue = current ?? string.Empty, TypeOfValue = setting?.TypeOfValue ?? field.TypeOfValue });
                            continue;
                        }

                        a.Fields[code] = IC.Equals(code, StatusField) ? Norm(code, sent) : sent;
                        applied++;
                    }

                    logs.AddRange(AddFiles(user, update.Files));
                    if (clashes.Count > 0) conflicts[a.Code] = clashes;

                    logs.Add(LogDto.Ok(a.Code, clashes.Count == 0
                        ? $"{applied} field(s) updated."
                        : $"{applied} field(s) updated, {clashes.Count} changed in eSM meanwhile (conflict)."));
                }

                var success = logs.All(l => l.IsSuccess);
                var visible = VisibleActivities(user);
                return new SyncResult
                {
                    SyncSuccess = success,
                    SyncMessage = success ? "Synchronisation completed." : "Some activities were not updated.",
                    SyncLogs = logs,
                    SyncConflicts = conflicts.ToDictionary(c => c.Key, c => c.Value),
                    // The app replaces its table with Activities and then inserts ConflictActivities
                    // without clearing, so the two lists are disjoint and together the full list.
                    Activities = visible.Where(a => !conflicts.ContainsKey(a.Code)).Select(a => ToDto(a, user, null)).ToList(),
                    ConflictActivities = visible.Where(a => conflicts.ContainsKey(a.Code)).Select(a => ToDto(a, user, null)).ToList(),
                };
            }
        }

        private ActivityDto ToDto(EsmActivity a, EsmUser user, string[] fields)
        {
            var available = new List<MemberDto>();
            foreach (var s in settings)
            {
                var always = IC.Equals(s.FieldCode, StatusField) || IC.Equals(s.FieldCode, EndDateField);
                if ((!a.Fields.TryGetValue(s.FieldCode, out var value) && !always) ||
                    (fields != null && fields.Length > 0 && !fields.Contains(s.FieldCode, IC)))
                {
                    continue;
                }

                available.Add(new MemberDto { DataSourceFieldCode = s.FieldCode, Value = value ?? string.Empty, OldValue = value ?? string.Empty, TypeOfValue = s.TypeOfValue });
            }

            var parent = Find(a.Parent);
            return new ActivityDto
            {
                ActivityStatus = Status(a),
                ScheduledStart = a.ScheduledStart,
                ScheduledEnd = a.ScheduledEnd,
                Start = a.Start,
                End = EndDate(a),
                IsLocated = IC.Equals(Field(a, LocatedField), "true"),
                EarliestStart = a.EarliestStart,
                LatestEnd = a.LatestEnd,
                PrimaryCode = a.Code,
                IsPrincipalInvestigator = a.PrincipalInvestigators.Contains(user.UserName, IC),
                IsOperator = a.Operators.Contains(user.UserName, IC),
                DisplayOrder = a.DisplayOrder,
                ParentActivityCode = a.Parent,
                PrimaryName = a.Name,
                Comments = a.Comments,
                IncId = a.IncId,
                SqlId = a.SqlId,
                IsTrialRelatedToGep = a.IsGep || (parent?.IsGep ?? false),
                CoreActivityTypeCode = a.CoreActivityTypeCode ?? parent?.CoreActivityTypeCode,
                CoreActivityTypeName = a.CoreActivityTypeName ?? parent?.CoreActivityTypeName,
                ActivityCategoryCode = a.ActivityCategoryCode ?? parent?.ActivityCategoryCode,
                ActivityCategoryName = a.ActivityCategoryName ?? parent?.ActivityCategoryName,
                IsAdhocEsmActivity = Adhoc(user).Contains(a.Code),
                AvailableFields = available,
                Key = Key(a),
            };
        }

        private static string ValidateField(string code, string value)
        {
            if (IC.Equals(code, StatusField) && !StatusCodes.Contains(Norm(code, value)))
                return $"'{value}' is not an activity status ({string.Join("/", StatusCodes)}).";
            var isDate = DateTime.TryParseExact(value.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
            return IC.Equals(code, EndDateField) && value.Trim().Length > 0 && !isDate ? $"'{value}' is not a date ({DateFormat})." : null;
        }

        internal List<DocumentDto> GetActivityDocuments(EsmUser user)
        {
            lock (sync)
            {
                return documents.Where(d => d.OwnerCode != null && Find(d.OwnerCode) is EsmActivity a && Visible(user, a))
                                .Select(d => ToDto(d, Key(Find(d.OwnerCode)))).ToList();
            }
        }

        internal List<DocumentDto> GetStudyDocuments(EsmUser user)
        {
            lock (sync)
            {
                var studies = VisibleActivities(user).Select(a => a.StudyCode).ToHashSet(IC);
                return documents.Where(d => d.StudyCode != null && studies.Contains(d.StudyCode))
                                .Select(d => ToDto(d, new KeyDto { SqlId = 1, IncId = d.Id })).ToList();
            }
        }

        /// <summary>The file's bytes, or null (403) when there is no such file or a checkout is asked
        /// for a file checked out by someone else. A checkout sets CheckOutBy to the user.</summary>
        internal byte[] Download(EsmUser user, FileDownload request, SearchContext context, bool study)
        {
            lock (sync)
            {
                var owner = study ? context.StudyCode : context.ActivityCode;
                var doc = documents.FirstOrDefault(d =>
                {
                    var docOwner = study ? d.StudyCode : d.OwnerCode;
                    return docOwner != null && (string.IsNullOrEmpty(request?.Code)
                        ? IC.Equals(d.Name, request?.Name) && IC.Equals(docOwner, owner)
                        : IC.Equals(d.Code, request.Code));
                });
                var visible = doc != null && (study
                    ? VisibleActivities(user).Any(a => IC.Equals(a.StudyCode, doc.StudyCode))
                    : Find(doc.OwnerCode) is EsmActivity a && Visible(user, a));
                if (!visible) return null;

                if (request.IsFileCheckOut)
                {
                    if (!string.IsNullOrEmpty(doc.CheckOutBy) && !IC.Equals(doc.CheckOutBy, user.UserName)) return null;

                    doc.CheckOutBy = user.UserName;
                    doc.ModifiedOn = Now();
                }

                return doc.Content ?? Array.Empty<byte>();
            }
        }

        internal SyncResult UploadFiles(EsmUser user, List<FileUpload> files)
        {
            lock (sync)
            {
                var logs = AddFiles(user, files);
                return new SyncResult
                {
                    SyncSuccess = logs.All(l => l.IsSuccess),
                    SyncMessage = logs.All(l => l.IsSuccess) ? "Files uploaded." : "Some files were not uploaded.",
                    SyncLogs = logs,
                    Documents = GetActivityDocuments(user),
                };
            }
        }

        /// <summary>Adds each file to its activity's documents; a file with the name of an existing
        /// document replaces it (checks it in), unless someone else has it checked out.</summary>
        private List<LogDto> AddFiles(EsmUser user, IEnumerable<FileUpload> files)
        {
            var logs = new List<LogDto>();
            foreach (var file in files ?? Enumerable.Empty<FileUpload>())
            {
                var a = Find(file.ObjectCode);
                var doc = a == null ? null : documents.FirstOrDefault(d => IC.Equals(d.OwnerCode, a.Code) && IC.Equals(d.Name, file.FileName));
                var error = a == null || !Visible(user, a) ? $"activity {file.ObjectCode} not found"
                    : file.Content == null || file.Content.Length == 0 || string.IsNullOrWhiteSpace(file.FileName) ? "no content"
                    : doc != null && !string.IsNullOrEmpty(doc.CheckOutBy) && !IC.Equals(doc.CheckOutBy, user.UserName) ? $"checked out by {doc.CheckOutBy}"
                    : null;
                if (error != null)
                {
                    logs.Add(LogDto.Fail(a?.Code ?? file.ObjectCode, $"File {file.FileName}: {error}."));
                    continue;
                }

                if (doc == null)
                {
                    doc = new EsmDocument { Id = ++lastDocumentId, Name = file.FileName, OwnerCode = a.Code, CreatedOn = Now(), Creator = file.Author ?? user.UserName };
                    doc.Code = $"ED-{doc.Id:00000}";
                    documents.Add(doc);
                }

                var extension = string.IsNullOrEmpty(file.Extension) ? Path.GetExtension(file.FileName).TrimStart('.').ToLowerInvariant() : file.Extension;
                doc.Content = file.Content;
                doc.ModifiedOn = Now();
                doc.Extension = extension;
                doc.MimeTypeName = file.MimeTypeName ?? "application/octet-stream";
                doc.MimeTypeCode = extension.ToUpperInvariant();
                doc.ShowInExtranet = file.ShowInExtranet;
                doc.IsActiveDirectoryUser = file.IsActiveDirectoryUser;
                doc.CheckInComments = file.CheckInComments;
                doc.CheckOutBy = file.IsFileCheckOut ? user.UserName : null;
                logs.Add(LogDto.Ok(a.Code, $"File {file.FileName} uploaded."));
            }

            return logs;
        }

        private static DocumentDto ToDto(EsmDocument d, KeyDto owner) => new DocumentDto
        {
            Id = d.Id,
            IncId = owner.IncId,
            SqlId = owner.SqlId,
            Name = d.Name,
            Code = d.Code,
            CreatedOn = d.CreatedOn,
            ModifiedOn = d.ModifiedOn,
            Creator = d.Creator,
            Extension = d.Extension,
            MimeTypeName = d.MimeTypeName,
            MimeTypeCode = d.MimeTypeCode,
            ShowInExtranet = d.ShowInExtranet,
            IsFileCheckOut = !string.IsNullOrEmpty(d.CheckOutBy),
            OwnerKey = owner,
            CheckInComments = d.CheckInComments,
            CheckOutBy = d.CheckOutBy,
            IsActiveDirectoryUser = d.IsActiveDirectoryUser,
            OwnerCode = d.OwnerCode ?? d.StudyCode,
            StudyCode = d.StudyCode,
        };

        internal JObject GetDeviationLookups()
        {
            lock (sync) return (JObject)deviationLookups.DeepClone();
        }

        internal List<DeviationDto> GetDeviations(EsmUser user)
        {
            lock (sync) return DeviationsOf(user);
        }

        /// <summary>Stores valid deviations (new ones get a code ending in a two-digit number);
        /// each log's OwnerCode is the sent DSI.</summary>
        internal SyncResult SyncDeviations(EsmUser user, List<DeviationDto> sent)
        {
            lock (sync)
            {
                var logs = new List<LogDto>();
                foreach (var d in sent ?? new List<DeviationDto>())
                {
                    var owner = d.SyncId.ToString(CultureInfo.InvariantCulture);
                    var a = Find(d.ActivityCode);
                    var error = a == null || !Visible(user, a) ? $"Deviation refers to an unknown activity {d.ActivityCode}." : ValidateDeviation(d);
                    if (error != null)
                    {
                        logs.Add(LogDto.Fail(owner, error));
                        continue;
                    }

                    var copy = d.Clone();
                    copy.ActivityCode = a.Code;
                    copy.ActivityKey = Key(a);
                    copy.IsSyncPending = false;
                    copy.SyncId = 0;
                    copy.ReportedByCode = string.IsNullOrWhiteSpace(copy.ReportedByCode) ? user.UserName.ToUpperInvariant() : copy.ReportedByCode;
                    copy.CreatedDate = copy.CreatedDate == default ? Now() : copy.CreatedDate;
                    var index = string.IsNullOrEmpty(copy.DeviationCode) ? -1 : deviations.FindIndex(x => IC.Equals(x.DeviationCode, copy.DeviationCode));
                    if (index >= 0) deviations[index] = copy;
                    else
                    {
                        if (string.IsNullOrEmpty(copy.DeviationCode))
                        {
                            var last = deviations.Where(x => IC.Equals(x.ActivityCode, a.Code))
                                                 .Select(x => int.TryParse(x.DeviationCode?.Substring(Math.Max(0, x.DeviationCode.Length - 2)), out var n) ? n : 0)
                                                 .DefaultIfEmpty(0).Max();
                            copy.DeviationCode = $"{a.Code}-D{last + 1:00}";
                        }

                        deviations.Add(copy);
                    }

                    logs.Add(LogDto.Ok(owner, $"Deviation {copy.DeviationCode} saved."));
                }

                var success = logs.All(l => l.IsSuccess);
                return new SyncResult
                {
                    SyncSuccess = success,
                    // Must not contain "error": the app then ignores the per-deviation logs.
                    SyncMessage = success ? string.Empty : "Some deviations were rejected.",
                    SyncLogs = logs,
                    Deviations = DeviationsOf(user),
                };
            }
        }

        private List<DeviationDto> DeviationsOf(EsmUser user) =>
            deviations.Where(d => Find(d.ActivityCode) is EsmActivity a && Visible(user, a)).Select(d => d.Clone()).ToList();

        private string ValidateDeviation(DeviationDto d)
        {
            if (new[] { d.Timing, d.ReferenceTypeCode, d.CategoryCode, d.DescriptionCode, d.DescriptionDetails, d.ReasonCode, d.ReasonDetails }.Any(string.IsNullOrWhiteSpace))
            {
                return "Deviation is missing mandatory fields.";
            }

            if ((d.ReferenceTypeCode == "EAS-02" || d.ReferenceTypeCode == "EAS-03") && string.IsNullOrWhiteSpace(d.Reference))
            {
                return $"Deviation needs a reference for reference type {d.ReferenceTypeCode}.";
            }

            if (d.Timing.Length > 500 || new[] { d.Reference, d.DescriptionDetails, d.ReasonDetails }.Any(s => s != null && s.Length > 1000))
            {
                return "Deviation text is too long (timing 500, other texts 1000 characters).";
            }

            if (!InLookup("DeviationCategoryLookupList", d.CategoryCode, null) ||
                !InLookup("DeviationDescriptionLookupList", d.DescriptionCode, d.CategoryCode) ||
                !InLookup("DeviationReasonLookupList", d.ReasonCode, null) ||
                !InLookup("DeviationReferenceTypeLookupList", d.ReferenceTypeCode, null))
            {
                return "Deviation uses an unknown category, description, reason or reference type.";
            }

            return null;
        }

        private bool InLookup(string list, string code, string linkedCode) =>
            deviationLookups[list] is JArray items && items.Any(i =>
                IC.Equals((string)i["Code"], code) && (linkedCode == null || IC.Equals((string)i["LinkedItemCode"], linkedCode)));

        internal JObject GetTimeTrackingLookups()
        {
            lock (sync) return (JObject)timeTrackingLookups.DeepClone();
        }

        /// <summary>The user's timesheets of NW weeks up to the week holding CD.</summary>
        internal object GetTimesheets(EsmUser user, TimesheetRequest request)
        {
            lock (sync)
            {
                var current = Day(request?.CurrentDate ?? DateTime.Today);
                var weeks = Math.Max(1, request?.NumberOfWeeks ?? 1);
                var (from, to) = WeekOf(current);
                for (var i = 1; i < weeks; i++) from = WeekOf(from.AddDays(-1)).From;

                return new
                {
                    EI = user.Email,
                    NW = weeks,
                    CD = current,
                    TSA = TimesheetsOf(user).Where(t => t.ToDate >= from && t.FromDate <= to).ToList(),
                };
            }
        }

        /// <summary>eSM trials for the timesheet search: code prefix or name, plus the name, type and category filters.</summary>
        internal object SearchTimesheetActivities(EsmUser user, TimesheetSearch search)
        {
            lock (sync)
            {
                var keyword = (search?.Keyword ?? string.Empty).Trim();
                var (from, to) = WeekOf(Today());
                var found = activities
                    .Where(a => !a.Code.Contains('/') && (keyword.Length == 0 || Matches(a, keyword)))
                    .Where(a => string.IsNullOrWhiteSpace(search?.ActivityName) || (a.Name ?? string.Empty).Contains(search.ActivityName.Trim(), StringComparison.OrdinalIgnoreCase))
                    .Where(a => search?.ActivityTypes == null || search.ActivityTypes.Count == 0 || search.ActivityTypes.Contains(a.CoreActivityTypeCode, IC))
                    .Where(a => search?.ActivityCategories == null || search.ActivityCategories.Count == 0 || search.ActivityCategories.Contains(a.ActivityCategoryCode, IC))
                    .OrderBy(a => a.Code, IC)
                    .Select(a =>
                    {
                        var row = Row(a.Code, from, to);
                        row.IsAddedExplicitly = true;
                        row.MobileSpanDates = Days(from, to);
                        return row;
                    }).ToList();
                return new { TSA = found, MSG = found.Count == 0 ? "No activities found for the search criteria." : $"{found.Count} activities found." };
            }
        }

        /// <summary>Adds/replaces the sent periods (per FD, TD, activity and category), merges tasks by
        /// date; one log per sent period, OwnerCode {"FromDate":..,"ToDate":..}.</summary>
        internal SyncResult SyncTimesheets(EsmUser user, List<TimesheetDto> sent)
        {
            lock (sync)
            {
                sent ??= new List<TimesheetDto>();
                var failed = new Dictionary<(DateTime, DateTime), string>();
                foreach (var t in sent)
                {
                    var error = ValidateTimesheet(t);
                    if (error != null)
                    {
                        failed[(t.FromDate, t.ToDate)] = error;
                        continue;
                    }

                    var from = Day(t.FromDate);
                    var to = Day(t.ToDate);
                    var mine = timesheets.FirstOrDefault(x => IC.Equals(x.Owner, user.UserName) && x.FromDate == from && x.ToDate == to &&
                        IC.Equals(x.ActivityCode, t.ActivityCode) && IC.Equals(x.TimeSheetCategoryCode ?? string.Empty, t.TimeSheetCategoryCode ?? string.Empty));
                    if (t.IsDeleted)
                    {
                        timesheets.Remove(mine);
                        continue;
                    }

                    // The row takes the sent header and keeps the stored tasks, merged below.
                    var tasks = mine?.Tasks ?? new List<TimesheetTaskDto>();
                    timesheets.Remove(mine);
                    mine = t.Clone();
                    (mine.Owner, mine.FromDate, mine.ToDate, mine.Tasks, mine.MobileSpanDates) = (user.UserName, from, to, tasks, null);
                    timesheets.Add(mine);
                    foreach (var task in (t.Tasks ?? new List<TimesheetTaskDto>()).Where(x => x.Date.HasValue))
                    {
                        var day = Day(task.Date.Value);
                        var stored = mine.Tasks.FirstOrDefault(x => x.Date == day);
                        if (task.IsDeletedFromMobile)
                        {
                            mine.Tasks.Remove(stored);
                            continue;
                        }

                        if (stored == null)
                        {
                            stored = new TimesheetTaskDto { IncId = ++lastTaskId, SqlId = 1, Date = day };
                            mine.Tasks.Add(stored);
                        }

                        stored.WorkingHours = task.WorkingHours;
                        stored.TravelTime = task.TravelTime;
                        stored.Comments = task.Comments;
                    }

                    // A row left without any task is dropped unless it was added explicitly.
                    if (mine.Tasks.Count == 0 && !mine.IsAddedExplicitly) timesheets.Remove(mine);

                    // Marking the activity done on the timesheet marks it done in eSM.
                    if (t.IsEsmActivity && Norm(StatusField, t.ActivityStatus) == "DO" && Find(t.ActivityCode) is EsmActivity a && Status(a) != "DO")
                    {
                        a.Fields[StatusField] = "DO";
                        if (string.IsNullOrEmpty(Field(a, EndDateField)))
                        {
                            a.Fields[EndDateField] = Today().ToString(DateFormat, CultureInfo.InvariantCulture);
                        }
                    }
                }

                var logs = sent.Select(t => (t.FromDate, t.ToDate)).Distinct().Select(p =>
                {
                    var owner = Wire.Serialize(new { FromDate = p.FromDate, ToDate = p.ToDate });
                    return failed.TryGetValue(p, out var error)
                        ? LogDto.Fail(owner, $"Timesheet activity rejected: {error}")
                        : LogDto.Ok(owner, "Timesheet saved.");
                }).ToList();
                return new SyncResult
                {
                    SyncSuccess = failed.Count == 0,
                    SyncMessage = failed.Count == 0 ? "Timesheets saved." : "Some timesheets were rejected.",
                    SyncLogs = logs,
                    TimeSheetActivities = TimesheetsOf(user),
                };
            }
        }

        private string ValidateTimesheet(TimesheetDto t)
        {
            if (string.IsNullOrWhiteSpace(t.ActivityCode) || (t.IsEsmActivity && Find(t.ActivityCode) == null))
            {
                return $"activity {t.ActivityCode} is not known in eSM.";
            }

            foreach (var task in (t.Tasks ?? new List<TimesheetTaskDto>()).Where(x => x.Date.HasValue && !x.IsDeletedFromMobile))
            {
                var day = Day(task.Date.Value);
                double hours = task.WorkingHours ?? 0, travel = task.TravelTime ?? 0;
                if (day < Day(t.FromDate) || day > Day(t.ToDate)) return $"activity {t.ActivityCode}: {day:dd-MM-yyyy} is outside the period.";

                if (hours < 0 || travel < 0 || hours + travel > 24)
                {
                    return $"activity {t.ActivityCode}: {hours + travel} hours on {day:dd-MM-yyyy} is not between 0 and 24.";
                }
            }

            return null;
        }

        private List<TimesheetDto> TimesheetsOf(EsmUser user) => timesheets
            .Where(t => IC.Equals(t.Owner, user.UserName))
            .OrderBy(t => t.FromDate).ThenBy(t => t.ActivityCode, IC)
            .Select(t =>
            {
                // Served as the server's rows: the app builds a task for each TMS date.
                var copy = t.Clone();
                copy.IsCreatedFromMobile = false;
                copy.MobileSpanDates = Days(t.FromDate, t.ToDate);
                copy.Tasks = copy.Tasks.OrderBy(x => x.Date).ToList();
                return copy;
            }).ToList();

        /// <summary>A timesheet row for an eSM activity or, by its code, a timesheet category (non-eSM).</summary>
        private TimesheetDto Row(string code, DateTime from, DateTime to)
        {
            var a = Find(code);
            var category = (timeTrackingLookups["TTC"] as JArray)?.FirstOrDefault(c => IC.Equals((string)c["Code"], code));
            return new TimesheetDto
            {
                IncId = a?.IncId ?? 0,
                SqlId = a?.SqlId ?? 0,
                FromDate = from,
                ToDate = to,
                ActivityCode = a?.Code ?? code,
                ActivityName = a?.Name ?? (string)category?["TATN"],
                CoreActivityTypeCode = a?.CoreActivityTypeCode ?? (string)category?["TATC"],
                CoreActivityTypeName = a?.CoreActivityTypeName ?? (string)category?["TATN"],
                ActivityCategoryCode = a?.ActivityCategoryCode,
                ActivityCategoryName = a?.ActivityCategoryName,
                TimeSheetCategoryCode = a == null ? code : null,
                TimeSheetCategoryName = a == null ? (string)category?["TCN"] : null,
                IsEsmActivity = a != null,
                ActivityStatus = a == null ? string.Empty : Status(a),
                Tasks = new List<TimesheetTaskDto>(),
            };
        }

        private TimesheetDto FromSeed(TimesheetSeed s)
        {
            var (from, to) = WeekOf(Today());
            for (var i = 0; i > s.Week; i--) (from, to) = WeekOf(from.AddDays(-1));
            var sheet = Row(s.ActivityCode, from, to);
            sheet.Owner = s.User;
            foreach (var day in Days(from, to))
            {
                var index = ((int)day.DayOfWeek + 6) % 7;
                var hours = s.Hours != null && index < s.Hours.Count ? s.Hours[index] : null;
                var travel = s.Travel != null && index < s.Travel.Count ? s.Travel[index] : null;
                if (hours.HasValue || travel.HasValue) sheet.Tasks.Add(new TimesheetTaskDto { IncId = ++lastTaskId, SqlId = 1, Date = day, WorkingHours = hours, TravelTime = travel });
            }

            return sheet;
        }

        private EsmUser FindUser(string userName) =>
            string.IsNullOrWhiteSpace(userName) ? null : users.FirstOrDefault(u => IC.Equals(u.UserName, userName.Trim()));

        private EsmActivity Find(string code) =>
            string.IsNullOrWhiteSpace(code) ? null : activities.FirstOrDefault(a => IC.Equals(a.Code, code.Trim()));

        private ApplicationSetting Setting(string fieldCode) => settings.FirstOrDefault(s => IC.Equals(s.FieldCode, fieldCode));

        private HashSet<string> Adhoc(EsmUser user)
        {
            if (!adhoc.TryGetValue(user.UserName, out var set)) adhoc[user.UserName] = set = new HashSet<string>(IC);

            return set;
        }

        private bool Visible(EsmUser user, EsmActivity a) =>
            a.Users.Contains(user.UserName, IC) || a.PrincipalInvestigators.Contains(user.UserName, IC) ||
            a.Operators.Contains(user.UserName, IC) || Adhoc(user).Contains(a.Code);

        private List<EsmActivity> VisibleActivities(EsmUser user) =>
            activities.Where(a => Visible(user, a)).OrderBy(a => a.Code, IC).ToList();

        private static bool Matches(EsmActivity a, string keyword) =>
            a.Code.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) || (a.Name ?? string.Empty).Contains(keyword, StringComparison.OrdinalIgnoreCase);

        private static KeyDto Key(EsmActivity a) => new KeyDto { SqlId = a.SqlId, IncId = a.IncId };

        private static string Field(EsmActivity a, string code) => a.Fields.TryGetValue(code, out var value) ? value : null;

        private static string Status(EsmActivity a)
        {
            var status = Norm(StatusField, Field(a, StatusField));
            return status.Length == 0 ? "TD" : status;
        }

        private static DateTime? EndDate(EsmActivity a) =>
            DateTime.TryParseExact(Field(a, EndDateField)?.Trim(), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end) ? end : (DateTime?)null;

        /// <summary>Field value as text the way the app's Convert.ToString writes it (true -> "True").</summary>
        private static string Text(object value) => value switch
        {
            null => string.Empty,
            JValue j => Text(j.Value),
            bool b => b ? "True" : "False",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };

        /// <summary>Comparable form of a field value: trimmed, statuses by their two-letter code.</summary>
        private static string Norm(string code, string value)
        {
            value = (value ?? string.Empty).Trim();
            return IC.Equals(code, StatusField) && value.Length >= 2 ? value.Substring(0, 2).ToUpperInvariant() : value;
        }

        private static bool Same(string code, string x, string y) => IC.Equals(Norm(code, x), Norm(code, y));

        private static DateTime Day(DateTime value) => new DateTime(value.Year, value.Month, value.Day);

        private static DateTime Today() => Day(DateTime.Today);

        private static DateTime Now() => new DateTime(DateTime.Now.Ticks, DateTimeKind.Unspecified);

        private static List<DateTime> Days(DateTime from, DateTime to)
        {
            var days = new List<DateTime>();
            for (var day = Day(from); day <= Day(to); day = day.AddDays(1)) days.Add(day);
            return days;
        }

        /// <summary>The app's timesheet week: Monday to Sunday, cut at 1 January and 31 December.</summary>
        private static (DateTime From, DateTime To) WeekOf(DateTime date)
        {
            var from = Day(date);
            while (from.DayOfWeek != DayOfWeek.Monday && !(from.Month == 1 && from.Day == 1)) from = from.AddDays(-1);
            var to = Day(date);
            while (to.DayOfWeek != DayOfWeek.Sunday && !(to.Month == 12 && to.Day == 31)) to = to.AddDays(1);
            return (from, to);
        }
    }
}
