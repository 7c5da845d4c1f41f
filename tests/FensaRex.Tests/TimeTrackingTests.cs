/*
 * Tests the time tracking calendar for the permanent user, who reaches it from Home, and for the
 * temporary user, who lands on it after login. The tests check week and month navigation, the
 * search for activities, and the per-day limit of 24 hours shared by all rows and travel time.
 * They also check that unsaved changes block leaving, and what reaches the server or is kept when
 * sending fails. `Monday` gives the week start that is used both for moving the calendar and for
 * matching server timesheet periods.
 */
using System;
using System.Linq;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>The time tracking calendar: weeks, days and months, adding, editing, removing and
    /// saving the day's tasks, and their sync.</summary>
    public class TimeTrackingTests : AppSession
    {
        /// <summary>
        /// Steps back to that week's Monday, counting Sunday as the week's last day. For example,
        /// Sunday (0) gives (0+6)%7 = 6 days back, Wednesday (3) gives 2, and Monday gives 0.
        /// </summary>
        private static DateTime Monday(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

        private string TempUserOnNonEsmActivities()
        {
            StartLoggedInAndSynced(TempUser, TempPassword);
            // The temporary user is synced first, then the calendar is switched to non-eSM
            // activities. This is where the synced TT-ADM-01 row lives.
            return Send("toggle IsToogled");
        }

        [Fact]
        public void ATemporaryUsersCalendarShowsThisWeeksTimesheetsOnceSynced()
        {
            Start();
            var screen = LastScreen(Login(TempUser, TempPassword));
            Assert.Contains("== TimeTrackingCalenderViewAndroidPage", screen);
            Assert.Contains($"[Picker monthPicker] {DateTime.Today:MMMM yyyy}", screen);
            // Before any sync, the week shows none of the server's hours.
            Assert.DoesNotContain("[Label] 04:00", screen);

            screen = LastScreen(Send("tap Sync", "wait"));
            Assert.Contains("[Label] 04:00", screen);
            Assert.DoesNotContain("TT-ADM-01", screen);
            Assert.Contains("[Label] TT-ADM-01", LastScreen(Send("toggle IsToogled")));
        }

        [Fact]
        public void WeeksMoveWithinThePeriodAndADayOrMonthCanBePicked()
        {
            TempUserOnNonEsmActivities();
            // On the current week, `>` is expected to stay on this week, so its 04:00 remains.
            Assert.Contains("[Label] 04:00", LastScreen(Send("tap >")));

            var lastMonday = Monday(DateTime.Today).AddDays(-7);
            // The previous week, then its Monday, shows 06:00 that week and 08:00 on that day.
            var screen = LastScreen(Send("tap <", $"tap {lastMonday.Day}"));
            Assert.Contains("[Label] 06:00", screen);
            Assert.Contains("[Entry Hours] 08:00", screen);

            screen = LastScreen(Send("tap >"));
            Assert.Contains("[Label] 04:00", screen);
            Assert.DoesNotContain("06:00", screen);

            var periodStart = Monday(DateTime.Today).AddDays(-21);
            var month = new DateTime(periodStart.Year, periodStart.Month, 1);
            // The calendar is expected to land on this week's Monday if the picked month is the
            // current one. Otherwise it lands on the later of the period start and the month's
            // 1st. For example, if this Monday is day 10, the period start is 21 days earlier in
            // the previous month, after its 1st, so it is chosen.
            var picked = month.Month == Monday(DateTime.Today).Month ? Monday(DateTime.Today) : periodStart > month ? periodStart : month;
            screen = LastScreen(Send($"pick monthPicker {month:MMMM yyyy}"));
            Assert.Contains($"[Picker monthPicker] {month:MMMM yyyy}", screen);
            Assert.Contains($"[Button] {Monday(picked).Day}\n", screen);
        }

        [Fact]
        public void EsmActivitiesAreFoundByStudyCodeAndNonEsmOnesByCategory()
        {
            StartLoggedInAndSynced();
            Send("tap Time Tracking", "tap Add");
            Assert.Contains("!! ALERT Alert! | Please provide a valid study/phase code to search.", Send("type txtPhaseCode 2411", "tap Search"));

            Send("type txtPhaseCode S16-02411", "tap Search", "wait");
            var screen = LastScreen(Send("tap S16-02411-02 - Residue trial spring barley, site B", "tap ok.png"));
            Assert.Contains("== TimeTrackingCalenderViewAndroidPage", screen);
            Assert.Contains("[Label] S16-02411-02-Residue trial spring barley, site B", screen);

            // `#2` taps the second "Team meeting" match.
            Send("tap Add", "toggle nonEsmActivityToggle", "tap Activity Category", "tap Team meeting #2", "tap Done", "tap Search", "wait");
            screen = LastScreen(Send("tap TT-ADM-02 - Administration", "tap ok.png"));
            Assert.Contains("[Switch IsToogled] on", screen);
            Assert.Contains("[Label] TT-ADM-02", screen);
            Assert.DoesNotContain("S16-02411-02", screen);
        }

        [Fact]
        public void HoursTravelTimeAndCommentsAreSavedAndADayOverItsHoursIsRefused()
        {
            TempUserOnNonEsmActivities();
            Send("type Hours 02:30", "tap Comments", "type #1 0:45", "type #2 Site visit", "tap Ok & Close");
            Assert.Contains("!! TOAST Saved successfully.", Send("tap Save", "wait"));

            Restart();
            Assert.Contains("[Entry Hours] 02:30", LastScreen(Send("toggle IsToogled")));
            var screen = LastScreen(Send("tap Comments"));
            Assert.Contains("[Entry HH:MM] 00:45", screen);
            Assert.Contains("Site visit", screen);

            var output = Send("tap Ok & Close", "type Hours 23:30", "tap Save");
            // The 23:30 of hours plus the 00:45 kept from the Comments popup exceeds 24 hours, so
            // nothing is saved and no toast appears.
            Assert.Contains($"!! ALERT Alert | Effort for {DateTime.Today:dd MMM, ddd} exceeds 24 hours. Available effort is 24:00.", output);
            Assert.DoesNotContain("TOAST", output);
        }

        [Fact]
        public void TheDaysOtherActivitiesCountTowardsItsHours()
        {
            TempUserOnNonEsmActivities();
            Send("tap Add", "tap Search", "wait", "tap TT-ADM-02 - Administration", "tap ok.png");

            var output = Send("type Hours 20:00", "type Hours #2 05:00", "tap Save");
            Assert.Contains("Available effort is 19:00.", output);
            Assert.Contains("Available effort is 04:00.", output);

            Assert.Contains("!! TOAST Saved successfully.", Send("type Hours #2 04:00", "tap Save", "wait"));
        }

        [Fact]
        public void ARemovedTaskIsSyncedAndUnsavedChangesKeepThePageOpen()
        {
            TempUserOnNonEsmActivities();
            Assert.Contains("You have unsaved changes, do you want to save and continue?", Send("type Hours 03:00", "tap Sync", "wait"));
            // No answer is queued for the prompt, yet the 03:00 still reaches the server through
            // that sync.
            Assert.Equal(3, Server.Store.GetTimesheets(TempUser).SelectMany(t => t.Tasks).Single(task => task.Date == DateTime.Today).WorkingHours);

            Restart();
            var screen = LastScreen(Send("toggle IsToogled", "tap TT-ADM-01", "tap Remove"));
            Assert.DoesNotContain("TT-ADM-01", screen);
            Assert.DoesNotContain("03:00", screen);

            // Both the back key and the previous-week arrow are refused while the removal is
            // unsaved, and the non-eSM view stays open.
            foreach (var leave in new[] { "back", "tap <" })
            {
                var output = Send(leave);
                Assert.Contains("!! ALERT Alert | You have unsaved changes, please save and continue.", output);
                Assert.Contains("[Switch IsToogled] on", LastScreen(output));
            }

            Send("tap Save", "wait", "tap Sync", "wait");
            Assert.DoesNotContain(Server.Store.GetTimesheets(TempUser).SelectMany(t => t.Tasks), task => task.Date == DateTime.Today);
        }

        [Fact]
        public void AFailingServerKeepsTheSavedHoursThatWereNotSent()
        {
            StartLoggedInAndSynced();
            Send("tap Time Tracking", "type Hours 05:00", "tap Save", "wait");
            // Both the upload and the download of timesheets fail. The saved 05:00 must therefore
            // survive on the device rather than be replaced.
            Server.Store.FailEndpoint("api/dataSync/syncTimesheetActivities");
            Server.Store.FailEndpoint("api/dataSync/getTimeTrackingTimeSheets");
            Until("== SyncPage", "tap Sync", "wait");
            Until("== HomePage", "tap Home");

            Assert.Contains("[Entry Hours] 05:00", LastScreen(Send("tap Time Tracking", "wait")));
        }

        [Fact]
        public void SyncSendsTheSavedPeriodsToTheServer()
        {
            StartLoggedInAndSynced();
            Send("tap Time Tracking", "type Hours 05:00", "tap Save", "wait", "tap Sync", "wait");

            // A server period is matched by activity code and by this week's Monday as its start
            // date.
            var period = Server.Store.GetTimesheets(User).Single(t => t.ActivityCode == "S16-02411-01" && t.FromDate == Monday(DateTime.Today));
            Assert.Equal(5, period.Tasks.Single(task => task.Date == DateTime.Today).WorkingHours);
        }
    }
}
