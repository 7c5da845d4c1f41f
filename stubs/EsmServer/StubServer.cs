// Stand-in for the eSM web service: starts the HTTP server on 127.0.0.1 and dispatches the 19
// endpoints the app calls to the in-memory Store (203 for a stale or unknown token).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EsmServer
{
    public static class StubServer
    {
        public const string DefaultUrl = "http://127.0.0.1:5080/";

        /// <summary>Starts the server on url (e.g. "http://127.0.0.1:5080/"; several separated by ';')
        /// with the given seed file (default: seed.json beside the assembly).</summary>
        public static async Task<StubServerHandle> StartAsync(string url = DefaultUrl, string seedPath = null)
        {
            var store = Store.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url ?? DefaultUrl);
            var app = builder.Build();
            app.Run(context => Handle(context, store));
            await app.StartAsync();
            return new StubServerHandle(app, store);
        }

        private static readonly HashSet<string> Paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "api/study/getActivitiesWithSelectedFields", "api/study/getElectronicDocuments", "api/study/getStudiesElectronicDocuments",
            "api/dataSync/getDeviationMasterData", "api/dataSync/getDeviations", "api/dataSync/getTimeTrackingLookup",
            "api/dataSync/getTimeTrackingTimeSheets", "api/dataSync/getTimeTrackingSearchActivities", "api/study/getEsmActivitySearchResults",
            "api/dataSync/syncActivities", "api/dataSync/syncDeviations", "api/dataSync/syncTimesheetActivities",
            "api/dataSync/uploadActivityFiles", "api/study/downloadDocument", "api/study/downloadStudyDocument",
            "api/study/getSharepointUserName", "api/dataSync/uploadMobErrorLog",
        };

        private static async Task Handle(HttpContext context, Store store)
        {
            var path = (context.Request.Path.Value ?? string.Empty).Trim('/');
            try
            {
                if (HttpMethods.IsGet(context.Request.Method) && path.Equals("api/user/isConnected", StringComparison.OrdinalIgnoreCase))
                {
                    await Json(context, true);
                    return;
                }

                var isLogin = path.Equals("api/user/loginUser", StringComparison.OrdinalIgnoreCase);
                if (!HttpMethods.IsPost(context.Request.Method) || !(isLogin || Paths.Contains(path)))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                // The search context is the last part; a two-part body carries its data first.
                var parts = Wire.Parts(body);
                var search = Wire.To<SearchContext>(parts.LastOrDefault());
                var data = parts.Count > 1 ? parts[0] : null;
                if (isLogin)
                {
                    await Json(context, store.Login(search));
                    return;
                }

                var user = store.Authenticate(search);
                if (user == null)
                {
                    context.Response.StatusCode = StatusCodes.Status203NonAuthoritative;
                    await Json(context, new { InvalidTokenId = true });
                    return;
                }

                if (store.Fails(path))
                {
                    throw new InvalidOperationException("the endpoint is down");
                }

                object result;
                switch (path.ToLowerInvariant())
                {
                    case "api/study/getactivitieswithselectedfields":
                        result = new SyncResult { SyncSuccess = true, SyncLogs = new List<LogDto>(), Activities = store.GetActivities(user, search.FieldsToUpdate) };
                        break;
                    case "api/study/getelectronicdocuments":
                        result = new SyncResult { SyncSuccess = true, SyncLogs = new List<LogDto>(), Documents = store.GetActivityDocuments(user) };
                        break;
                    case "api/study/getstudieselectronicdocuments":
                        result = new SyncResult { SyncSuccess = true, SyncLogs = new List<LogDto>(), Documents = store.GetStudyDocuments(user) };
                        break;
                    case "api/datasync/getdeviationmasterdata":
                        result = store.GetDeviationLookups();
                        break;
                    case "api/datasync/getdeviations":
                        result = new SyncResult { SyncSuccess = true, SyncLogs = new List<LogDto>(), Deviations = store.GetDeviations(user) };
                        break;
                    case "api/datasync/gettimetrackinglookup":
                        result = store.GetTimeTrackingLookups();
                        break;
                    case "api/datasync/gettimetrackingtimesheets":
                        result = store.GetTimesheets(user, Wire.To<TimesheetRequest>(data));
                        break;
                    case "api/datasync/gettimetrackingsearchactivities":
                        result = store.SearchTimesheetActivities(user, Wire.To<TimesheetSearch>(data));
                        break;
                    case "api/study/getesmactivitysearchresults":
                        result = store.SearchEsmActivities(user, (string)data?["SAK"]);
                        break;
                    case "api/datasync/syncactivities":
                        result = store.SyncActivities(user, Wire.To<List<ActivityUpdate>>(data));
                        break;
                    case "api/datasync/syncdeviations":
                        result = store.SyncDeviations(user, Wire.To<List<DeviationDto>>(data));
                        break;
                    case "api/datasync/synctimesheetactivities":
                        result = store.SyncTimesheets(user, Wire.To<List<TimesheetDto>>(data));
                        break;
                    case "api/datasync/uploadactivityfiles":
                        result = store.UploadFiles(user, Wire.To<List<FileUpload>>(data));
                        break;
                    case "api/study/downloaddocument":
                    case "api/study/downloadstudydocument":
                        var bytes = store.Download(user, Wire.To<FileDownload>(data), search, path.EndsWith("StudyDocument", StringComparison.OrdinalIgnoreCase));
                        if (bytes == null)
                        {
                            context.Response.StatusCode = StatusCodes.Status403Forbidden;
                            return;
                        }

                        context.Response.ContentType = "application/octet-stream";
                        context.Response.ContentLength = bytes.Length;
                        await context.Response.Body.WriteAsync(bytes);
                        return;
                    case "api/study/getsharepointusername":
                        context.Response.ContentType = "text/plain; charset=utf-8";
                        await context.Response.WriteAsync(store.GetSharepointUserName(user));
                        return;
                    default: // api/dataSync/uploadMobErrorLog
                        store.AddErrorLog(user, (string)data?["ErrorContent"]);
                        result = true;
                        break;
                }

                await Json(context, result);
            }
            catch (Exception ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await Json(context, new SyncResult { SyncMessage = "Server failure: " + ex.Message, SyncLogs = new List<LogDto> { LogDto.Fail(null, ex.Message) } });
            }
        }

        private static Task Json(HttpContext context, object value)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(Wire.Serialize(value));
        }
    }

    /// <summary>A running server: its Store (to change or read server state) and how to stop it.</summary>
    public sealed class StubServerHandle : IAsyncDisposable, IDisposable
    {
        private readonly WebApplication app;

        internal StubServerHandle(WebApplication app, Store store)
        {
            this.app = app;
            Store = store;
        }

        public Store Store { get; }

        /// <summary>The address(es) the server listens on.</summary>
        public IReadOnlyList<string> Urls => app.Urls.ToList();

        public Task StopAsync() => app.StopAsync();

        public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
