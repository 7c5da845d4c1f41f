/*
 * Exercises the trial detail page against two synced trials, one with a stored location and one
 * without. The tests check how details, child activities and saved edits appear, and what reaches
 * the server on sync. They also cover the stopwatch, the daily effort limit, and GPS, town and
 * three-word lookups under denied permission or no network. Further tests cover the
 * unsaved-changes prompt and a save that fails. `StopWatch` reads the displayed time so that runs
 * can be compared before and after.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>The trial page: details, child activities, stopwatch, effort and location.</summary>
    public class TrialTests : AppSession
    {
        private const string Trial = "S16-02411-01";
        private const string TrialWithoutLocation = "S16-02411-02";
        private const string StopTheStopWatch = "Kindly stop the stop watch to proceed further.";

        private static TimeSpan StopWatch(string screen)
        {
            // Takes the hh:mm:ss label that directly precedes the Start or Stop button and parses
            // it with the invariant culture. Any other layout yields an empty match and a parse
            // failure.
            return TimeSpan.Parse(Regex.Match(screen, @"\[Label\] (\d\d:\d\d:\d\d)\n\[Button\] St").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void OpeningATrialShowsItsDetailsAndChildActivities()
        {
            StartLoggedInAndSynced();

            var screen = LastScreen(OpenTrial(Trial));
            Assert.Contains("== TrialDetailPage", screen);
            // The labels must appear in exactly this order, with newlines between them, including
            // the town entry and the three words.
            Assert.Contains("[Label] S16-02411-01\n[Label] Efficacy trial winter wheat, site A\n[Label] Farmer: J. Miller\n[Label] Crop: Winter wheat\n[Label] Target: Septoria leaf blotch\n[Entry townEntry] Cambridge\n[Label] GPS: 52.2053,0.1218\n[Label] 3 words: index.home.raft", screen);
            Assert.Contains("[Switch locatedSwitch] on", screen);
            // An empty end date renders as the picker name followed by a trailing space.
            Assert.Contains("[Label] S16-02411-01/001\n[Label] Application A1\n[DatePicker ActivityEndDate] \n", screen);
            Assert.Contains("[Label] S16-02411-01/002\n[Label] Assessment 7 days after application", screen);
        }

        [Fact]
        public void SavedEditsStayOnTheDeviceAndReachTheServerOnSync()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            var today = DateTime.Today;

            var output = Send("type townEntry Ely", $"date ActivityEndDate {today:yyyy-MM-dd}", "tap Save", "wait");
            Assert.Contains("!! TOAST Saved successfully.", output);

            Send("tap Home", "wait");
            var screen = LastScreen(OpenTrial(Trial));
            Assert.Contains("[Entry townEntry] Ely", screen);
            Assert.Contains($"[Label] Application A1\n[DatePicker ActivityEndDate] {today:yyyy-MM-dd}\n", screen);

            Send("tap Sync", "wait");
            Assert.Equal("Ely", Server.Store.GetActivityField(Trial, "TrialLocationTown"));
            // Both children carry a status on the server after sync. The edited /001 is compared
            // with "DO" and /002 with "TD".
            Assert.Equal("DO", Server.Store.GetActivityField("S16-02411-01/001", "activitystatusname"));
            Assert.Equal(today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), Server.Store.GetActivityField("S16-02411-01/001", "activityenddate"));
            Assert.Equal("TD", Server.Store.GetActivityField("S16-02411-01/002", "activitystatusname"));
        }

        [Fact]
        public void TheStopwatchAddsToTodaysHoursAndHoldsThePageWhileItRuns()
        {
            StartLoggedInAndSynced();
            var before = StopWatch(LastScreen(OpenTrial(Trial)));

            Send("tap Start");
            // The running stopwatch blocks both the Home button and the back key, leaving the
            // trial page open.
            Assert.Contains(StopTheStopWatch, Send("tap Home", "wait"));
            var output = Send("back", "wait");
            Assert.Contains(StopTheStopWatch, output);
            Assert.Contains("== TrialDetailPage", LastScreen(output));

            // Sleeping 2.5 s but requiring only 1 s more leaves slack for rounding and timing.
            Thread.Sleep(2500);
            Assert.Contains("!! TOAST Saved successfully.", Send("tap Stop", "tap Save", "wait"));

            Send("tap Home", "wait");
            Assert.True(StopWatch(LastScreen(OpenTrial(Trial))) >= before.Add(TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void EffortForTodayAndAPastDayIsSavedAndSynced()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            // Monday (or 1 January) starts the week: then there is no past day in it.
            var hasPastDay = LastScreen(Send("tap Past days")).Contains("[Entry HH:MM]");

            // Hours are typed as h:mm. The server expects decimal hours: 2:15 is 2.25 and 0:45 is
            // 0.75, and later 4:00 is 4.0 and 1:30 is 1.5.
            Send("type todayWorkingHoursEntry 2:15", "type todayTravelTimeEntry 0:45");
            if (hasPastDay)
            {
                Send("type HH:MM #1 4:00", "type HH:MM #2 1:30");
            }
            Assert.Contains("!! TOAST Saved successfully.", Send("tap Save", "wait"));
            Send("tap Sync", "wait");

            var tasks = Server.Store.GetTimesheets(User).Where(t => t.ActivityCode == Trial).SelectMany(t => t.Tasks).ToList();
            var todays = tasks.Single(t => t.Date == DateTime.Today);
            Assert.Equal((2.25, 0.75), (todays.WorkingHours, todays.TravelTime));
            if (hasPastDay)
            {
                // The past-day entries are expected to be dated the day before today.
                var yesterdays = tasks.Single(t => t.Date == DateTime.Today.AddDays(-1));
                Assert.Equal((4.0, 1.5), (yesterdays.WorkingHours, yesterdays.TravelTime));
            }
        }

        [Fact]
        public void ADayOverItsAvailableHoursIsRefusedAndNothingIsSaved()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);

            var output = Send("type todayWorkingHoursEntry 20:00", "type todayTravelTimeEntry 5:00", "tap Save", "wait");
            // 20:00 of work plus 5:00 of travel makes 25 hours, over the 24 available when no
            // other effort is recorded that day.
            Assert.Contains($"!! ALERT Alert | Effort for {DateTime.Today:dd MMM, ddd} exceeds 24 hours. Available effort is 24:00.", output);
            Assert.DoesNotContain("TOAST", output);

            Send("tap Cancel", "wait");
            var screen = LastScreen(OpenTrial(Trial));
            Assert.DoesNotContain("[Entry todayWorkingHoursEntry] 20:00", screen);
            // The travel entry reopens empty, so Cancel discarded both values.
            Assert.Contains("[Entry todayTravelTimeEntry] \n", screen);
        }

        [Fact]
        public void GetGpsFillsCoordinatesThreeWordsAndTown()
        {
            Environment.SetEnvironmentVariable("FENSAREX_GPS", "51.5074,-0.1278");
            StartLoggedInAndSynced();
            OpenTrial(TrialWithoutLocation);

            var screen = LastScreen(Send("tap Get GPS", "wait"));
            Assert.Contains("[Label] GPS: 51.5074,-0.1278\n", screen);
            // The three words are letters separated by two dots, and the town must be non-blank.
            Assert.Matches(@"\[Label\] 3 words: \p{L}+\.\p{L}+\.\p{L}+\n", screen);
            Assert.Matches(@"\[Entry townEntry\] \S.*\n", screen);
        }

        [Fact]
        public void GetGpsWithoutPermissionPositionOrNetworkShowsTheCodesMessages()
        {
            Environment.SetEnvironmentVariable("FENSAREX_GPS", "51.5074,-0.1278");
            Environment.SetEnvironmentVariable("FENSAREX_DENY_PERMISSIONS", "LocationWhenInUse");
            StartLoggedInAndSynced();
            OpenTrial(TrialWithoutLocation);
            const string TurnOnLocation = "!! ALERT Alert | Please enable Location services in mobile settings to proceed further.";

            var output = Send("tap Get GPS", "wait");
            Assert.Contains(TurnOnLocation, output);
            Assert.DoesNotContain("[Label] GPS: 51.5074", output);

            // With permission restored but no position, the same location alert is still expected.
            Environment.SetEnvironmentVariable("FENSAREX_DENY_PERMISSIONS", null);
            Environment.SetEnvironmentVariable("FENSAREX_GPS", null);
            Assert.Contains(TurnOnLocation, Send("tap Get GPS", "wait"));

            // Offline: the coordinates and three words are kept, the town needs the network.
            Environment.SetEnvironmentVariable("FENSAREX_GPS", "51.5074,-0.1278");
            Environment.SetEnvironmentVariable("FENSAREX_OFFLINE", "1");
            output = Send("tap Get GPS", "wait");
            Assert.Contains("!! ALERT Alert | Internet is required to get Trial Location Town.", output);
            // Offline, only the town is missing: the coordinates are shown and the town entry
            // stays empty.
            Assert.Contains("[Label] GPS: 51.5074,-0.1278\n", LastScreen(output));
            Assert.Contains("[Entry townEntry] \n", LastScreen(output));
        }

        [Fact]
        public void NavigateOpensTheThreeWordsAddressOrSaysItIsInvalid()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            // The regex accepts the URI with or without a slash after "show".
            Assert.Matches(@"!! OPEN w3w://show/?\?threewords=index\.home\.raft\n", Send("tap Navigate", "wait"));

            Send("tap Home", "wait");
            OpenTrial(TrialWithoutLocation);
            Assert.Contains("!! ALERT Alert | Cannot navigate as 3Words location is invalid.", Send("tap Navigate", "wait"));
        }

        [Fact]
        public void ATrialWhoseLocatedFlagIsLowercaseOrEmptyLeavesWithoutAskingToSave()
        {
            // A lowercase "true" must show the switch on, and an empty value must show it off.
            // Neither reading counts as an unsaved change.
            Server.Store.SetActivityField(Trial, "islocated", "true");
            Server.Store.SetActivityField(TrialWithoutLocation, "islocated", "");
            StartLoggedInAndSynced();

            Assert.Contains("[Switch locatedSwitch] on", LastScreen(OpenTrial(Trial)));
            var output = Send("tap Home", "wait");
            Assert.DoesNotContain("unsaved changes", output);
            Assert.Contains("== HomePage", LastScreen(output));

            Assert.Contains("[Switch locatedSwitch] off", LastScreen(OpenTrial(TrialWithoutLocation)));
            output = Send("tap Home", "wait");
            Assert.DoesNotContain("unsaved changes", output);
            Assert.Contains("== HomePage", LastScreen(output));
        }

        [Fact]
        public void LeavingWithUnsavedChangesAsksToSave()
        {
            StartLoggedInAndSynced();
            OpenTrial(Trial);
            Send("type townEntry Ely");
            const string Prompt = "!! ALERT Alert | You have unsaved changes, do you want to save and continue? | Yes, No";

            var output = Send("answer No", "tap Home", "wait");
            Assert.Contains(Prompt + " => No", output);
            Assert.Contains("== TrialDetailPage", LastScreen(output));

            output = Send("answer Yes", "tap Home", "wait");
            Assert.Contains(Prompt + " => Yes", output);
            Assert.Contains("!! TOAST Saved successfully.", output);
            Assert.Contains("== HomePage", LastScreen(output));
            Assert.Contains("[Entry townEntry] Ely", LastScreen(OpenTrial(Trial)));
        }

        [Fact]
        public void ASaveThatFailsIsShownAndTheAppGoesOn()
        {
            StartLoggedInAndSynced();
            AddASecondEndDateFieldToTheChild();
            OpenTrial(Trial);

            var output = Send($"date ActivityEndDate {DateTime.Today:yyyy-MM-dd}", "tap Save", "wait");
            // The failing save must surface as an Error alert, with no crash and no success toast,
            // while the trial page stays open.
            Assert.Contains("!! ALERT Error | ", output);
            Assert.DoesNotContain("UNHANDLED EXCEPTION", output);
            Assert.DoesNotContain("TOAST", output);
            Assert.Contains("== TrialDetailPage", LastScreen(output));
        }
    }
}
