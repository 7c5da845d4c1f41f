/*
 * Drives the app through a session that `AppSession` supplies, covering sync and its follow-up
 * pages. Each test sets up the server store, environment variables or the device's files, then
 * sends scripted taps. It asserts on the last rendered screen, on alerts in the output and on the
 * server store or local database afterwards. Environment variables are set in the middle of some
 * tests, after the app has started, and the assertions expect the app to read them when Sync or
 * Get GPS is tapped. `SyncAConflictOnTheDoneDate` is the shared setup for the three conflict
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>Sync and its pages (sync log, conflicts, faulty files), offline, an expired
    /// session, Help with the error log, and the stop watch guard on Sync, Help and back.</summary>
    public class SyncTests : AppSession
    {
        private const string Trial = "S16-02411-02";
        private const string Child = "S16-02411-02/002";
        /// <summary>
        /// Read once per class load, so a run that crosses midnight compares against the earlier
        /// day.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        /// <summary>The device dates the child done today, eSM meanwhile two days ago; the sync
        /// returns the conflict.</summary>
        private string SyncAConflictOnTheDoneDate()
        {
            // Syncing first gives the device the server's empty end date, so a later server-side
            // change makes the two copies differ.
            StartLoggedInAndSynced();
            // The server keeps dates as dd-MM-yyyy, while the device's date picker is driven with
            // yyyy-MM-dd on the next line.
            Server.Store.SetActivityField(Child, "activityenddate", Today.AddDays(-2).ToString("dd-MM-yyyy"));
            OpenTrial(Trial);
            // `#2` picks the second `ActivityEndDate` picker, the child /002. The scripted steps
            // run until the last screen is the conflict page.
            return UntilPage("ConflictPage", $"date ActivityEndDate #2 {Today:yyyy-MM-dd}", "tap Save", "wait", "tap Sync", "wait");
        }

        /// <summary>
        /// A page is matched only by the header line `== Page` that starts the last rendered
        /// screen, not by text anywhere in the output.
        /// </summary>
        private string UntilPage(string page, params string[] lines) => Until(o => LastScreen(o).StartsWith("== " + page), lines);

        private long Count(string table)
        {
            using (var db = OpenDatabase())
            {
                // Counts every row in the given table of the device's local database; the table
                // name comes only from the tests' own constants.
                return db.ExecuteScalar<long>($"select count(*) from {table}");
            }
        }

        [Fact]
        public void TheFirstSyncStoresTheServersDataAndHomeShowsItWithTheTime()
        {
            var home = LastScreen(StartLoggedInAndSynced());
            Assert.Contains("[Label] Trials (2)", home);
            Assert.Contains("[Tap] S16-02411", home);
            Assert.Contains($"[Label] Last synchronized on : {DateTime.Now:dd MMM yyyy}", home);
            // A count above zero in each table shows the first sync wrote it locally, not just
            // that Home rendered labels.
            Assert.All(new[] { "ElectronicDocument", "StudyElectronicDocument", "Deviation", "TimeSheetActivity" },
                table => Assert.True(Count(table) > 0, table));
        }

        [Fact]
        public void AFailingDeviationOrLookupCallKeepsTheStoredOnes()
        {
            StartLoggedInAndSynced();
            var deviations = Count("Deviation");
            Server.Store.FailEndpoint("api/dataSync/getDeviations");
            // With only the deviations call failing, the sync is still expected to finish and show
            // the sync time.
            Until(o => o.Contains("Last synchronized on : "), "tap Sync", "wait");
            Assert.Equal(deviations, Count("Deviation"));

            var categories = Count("DeviationCategory");
            Server.Store.FailEndpoint("api/dataSync/getDeviationMasterData");
            // A failing lookup call, unlike a failing deviations call, makes the whole sync report
            // failure.
            Assert.Contains("Sync failed. Please try again", Until("Sync failed.", "tap Sync", "wait"));
            // Three categories must already be stored, so the equality on the next line proves
            // they survived and were not merely absent.
            Assert.Equal(3, categories);
            Assert.Equal(categories, Count("DeviationCategory"));
        }

        [Fact]
        public void ASyncSendsTheLocalEditsAndShowsTheLogPerActivityFileAndWeek()
        {
            var image = Path.Combine(DeviceDir, "photo.jpg");
            // A small byte payload written to disk, which the app is pointed at as the camera's
            // image through the environment variable.
            File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            Environment.SetEnvironmentVariable("FENSAREX_CAMERA_IMAGE", image);
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            Send($"date ActivityEndDate #2 {Today:yyyy-MM-dd}", "type todayWorkingHoursEntry 02:00", "tap Save", "wait",
                "tap Files", "wait", "tap Take Photo", "wait", "tap Ok", "wait");

            // The sync log lists the child as Updated, the photo as Uploaded and the week's
            // timesheet as Updated. The steps repeat until Uploaded appears.
            var log = LastScreen(Until(o => LastScreen(o).Contains("Uploaded"), "tap Sync", "wait"));
            Assert.Contains("== SyncPage", log);
            Assert.Contains($"[Label] {Child}\n[Label] Updated", log);
            // The expected photo name is the trial code, then 8 and 6 digits, separated by
            // underscores.
            Assert.Matches(@"\[Label\] S16-02411-02_\d{8}_\d{6}\.jpg\n\[Label\] Uploaded", log);
            Assert.Contains("[Label] Week", log);
            Assert.Matches(@"\[Label\] \d\d \w{3} - \d\d \w{3}\n\[Label\] Updated", log);

            // The picker date typed as yyyy-MM-dd must reach the server reformatted as dd-MM-yyyy.
            Assert.Equal(Today.ToString("dd-MM-yyyy"), Server.Store.GetActivityField(Child, "activityenddate"));
            Assert.Contains(Server.Store.GetDocuments(), d => d.OwnerCode == Trial && d.Name.EndsWith(".jpg"));
            Assert.Contains(Server.Store.GetTimesheets(User).Where(t => t.ActivityCode == Trial).SelectMany(t => t.Tasks),
                task => task.Date == Today && task.WorkingHours == 2);
        }

        [Fact]
        public void SyncOnAPageWithUnsavedEditsThatTheUserDoesNotSaveSendsNothing()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            // The queued No answers the unsaved-changes prompt that Sync raises next, so Sync
            // neither saves nor goes on.
            Send($"date ActivityEndDate #2 {Today:yyyy-MM-dd}", "answer No");
            var output = Send("tap Sync", "wait");
            Assert.Contains("You have unsaved changes, do you want to save and continue?", output);
            Assert.DoesNotContain("Would you like to sync now?", output);
            Assert.Contains("== TrialDetailPage", LastScreen(output));
            // The server's end date stays empty, proving nothing was sent.
            Assert.Equal("", Server.Store.GetActivityField(Child, "activityenddate"));
        }

        [Fact]
        public void AConflictShowsBothValuesAndKeepingMobileSendsTheMobileValue()
        {
            var conflict = LastScreen(SyncAConflictOnTheDoneDate());
            Assert.Contains("== ConflictPage", conflict);
            // The conflict page shows the server value first, then the device value, then the
            // default choice "Do Not Change".
            Assert.Contains($"[Label] eSM: {Today.AddDays(-2):dd-MM-yyyy}\n[Label] Mobile: {Today:dd-MM-yyyy}\n[Label] Do Not Change", conflict);

            // Each tap on the second Done date cycles the choice: Do Not Change, then Keep eSM
            // Version, then Keep Mobile Version.
            Assert.Contains("[Label] Keep eSM Version", LastScreen(Send("tap Done date #2")));
            Assert.Contains("[Label] Keep Mobile Version", LastScreen(Send("tap Done date #2")));
            Assert.Contains("== SyncPage", LastScreen(UntilPage("SyncPage", "tap Save", "wait")));
            Assert.Equal(Today.ToString("dd-MM-yyyy"), Server.Store.GetActivityField(Child, "activityenddate"));
        }

        [Fact]
        public void KeepingTheESMValueOfAConflictMakesItTheLocalValue()
        {
            SyncAConflictOnTheDoneDate();
            // A single tap selects Keep eSM Version. Saving then ends on Home rather than on the
            // sync page.
            UntilPage("HomePage", "tap Done date #2", "tap Save", "wait");

            Assert.Equal(Today.AddDays(-2).ToString("dd-MM-yyyy"), Server.Store.GetActivityField(Child, "activityenddate"));
            // Reopening the trial shows the server's date, two days back, in the local picker.
            // This shows the server value replaced the local one.
            Assert.Contains($"[DatePicker ActivityEndDate] {Today.AddDays(-2):yyyy-MM-dd}", LastScreen(Send("tap Home", "wait", "tap expand.png", $"tap {Trial}", "wait")));
        }

        [Fact]
        public void CancellingTheConflictPageGoesHome()
        {
            SyncAConflictOnTheDoneDate();
            Assert.Contains("== HomePage", LastScreen(Send("tap Cancel", "wait")));
        }

        [Fact]
        public void AnUnreadablePendingFileOpensTheFaultyFilesPageWhereItIsRetriedLeftOrDeleted()
        {
            TakeAnUnreadablePhoto(Trial);

            var output = UntilPage("FaultyFilesPage", "tap Sync", "wait");
            Assert.Contains("no content.", output);
            Assert.Contains("== FaultyFilesPage", LastScreen(output));

            // Proceed retries the file, which fails again with the same message and returns to the
            // faulty files page.
            Assert.Contains("no content.", Until(o => o.Contains("no content."), "tap Proceed", "wait"));
            Assert.Contains("== FaultyFilesPage", LastScreen(UntilPage("FaultyFilesPage", "wait")));

            // Cancel leaves the file pending, and the sync log lists it as Failed.
            Assert.Matches(@"(?s)== SyncPage.*\.jpg\n\[Label\] Failed", LastScreen(Send("tap Cancel", "wait")));
            Assert.Contains("== FaultyFilesPage", LastScreen(UntilPage("FaultyFilesPage", "tap Sync", "wait")));
            // Only checked files are removed by Delete, so the file is checked first.
            Send("toggle Document.IsChecked");
            Assert.DoesNotContain(".jpg", LastScreen(Until(o => !LastScreen(o).Contains(".jpg"), "tap Delete", "wait")));
            Assert.Contains("== HomePage", LastScreen(UntilPage("HomePage", "tap Proceed", "wait")));
            // The deleted file must never have reached the server.
            Assert.DoesNotContain(Server.Store.GetDocuments(), d => d.Name.EndsWith(".jpg"));
        }

        [Fact]
        public void ASyncWhileOfflineAsksForTheNetwork()
        {
            StartLoggedInAndSynced();
            // Set after start, so going offline takes effect at the Sync tap.
            Environment.SetEnvironmentVariable("FENSAREX_OFFLINE", "1");
            var output = Send("tap Sync", "wait");
            Assert.Contains("Kindly connect to network and try again.", output);
            Assert.Contains("Sync failed. Please try again", output);
        }

        [Fact]
        public void HelpSendsTheErrorLogAndBackClosesIt()
        {
            Start();
            Login();
            Assert.Contains("== HelpPage", LastScreen(Send("tap Help")));

            // Sending the error log must create a server entry tagged with the logged-in user.
            Assert.Contains("Error log updated successfully.", Until(o => o.Contains("Error log updated"), "tap Send error log", "wait"));
            Assert.Contains(Server.Store.GetErrorLogs(), log => log.UserName == User);

            Assert.Contains("== HomePage", LastScreen(Send("tap Back", "wait")));
        }

        [Fact]
        public void TheTimesheetHelpsDotsTurnItsPages()
        {
            Start();
            Login(TempUser, TempPassword);
            Assert.Contains("[Label] Icon Glossary", LastScreen(Send("tap Help")));
            Assert.Contains("[Label] Time Tracking Module", LastScreen(Send("tap dot.png")));
            Assert.Contains("== TimeTrackingCalenderViewAndroidPage", LastScreen(Send("tap backarrow.png", "wait")));
        }

        [Fact]
        public void AnExpiredServerSessionLogsOutAtSyncAndANewLoginSyncs()
        {
            Start();
            Login();
            // The app is stopped before its properties file is edited, and started again
            // afterwards, so the edit is in place when it starts.
            Screen.Stop();
            var file = Path.Combine(DeviceDir, "app.properties");
            var properties = JObject.Parse(File.ReadAllText(file));
            // The expiry is written as a two-element array, type name then value, set one minute
            // in the past.
            properties["ServerTokenExpiryTime"] = new JArray("System.String", DateTime.Now.AddMinutes(-1).ToString());
            File.WriteAllText(file, properties.ToString());
            Start();

            var output = Send("tap Sync", "wait");
            Assert.Contains("Your session has expired. Please login again.", output);
            Assert.Contains("== LoginPage", LastScreen(output));
            Login();
            // After logging in again, Sync asks its usual question and no longer reports the
            // session as expired.
            output = Until(o => LastScreen(o).Contains("Trials (2)"), "tap Sync", "wait");
            Assert.Contains("Would you like to sync now?", output);
            Assert.DoesNotContain("Your session has expired.", output);
        }

        [Fact]
        public void TheRunningStopWatchHoldsSyncHelpAndBackUntilStopped()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            // Once the stopwatch runs, Sync, Help and the back key are each refused with the same
            // message, and the trial page stays open.
            Send("tap Start");
            const string stop = "Kindly stop the stop watch to proceed further.";
            Assert.Contains(stop, Send("tap Sync", "wait"));
            Assert.Contains(stop, Send("tap Help"));
            var output = Send("back", "wait");
            Assert.Contains(stop, output);
            Assert.Contains("== TrialDetailPage", LastScreen(output));

            // Stopping the watch releases the back key, which now returns Home.
            Assert.Contains("== HomePage", LastScreen(Send("tap Stop", "wait", "back", "wait")));
        }

        [Fact]
        public void ATemporaryUsersOfflineSyncOfATimesheetEndsWithoutAnError()
        {
            StartLoggedInAndSynced(TempUser, TempPassword);
            // The toggle switches to non-eSM activities, where 02:30 is saved before going
            // offline.
            Send("toggle IsToogled", "type Hours 02:30", "tap Save", "wait");
            Environment.SetEnvironmentVariable("FENSAREX_OFFLINE", "1");

            Assert.Contains("Kindly connect to network and try again.", Send("tap Sync", "wait"));
            var log = Path.Combine(DeviceDir, "files", "ErrorLog.txt");
            // A missing error log counts as empty. The check is that the offline timesheet sync
            // logged no null reference.
            Assert.DoesNotContain("NullReferenceException", File.Exists(log) ? File.ReadAllText(log) : "");
        }
    }
}
