/*
 * Checks the activity page and the My Activities list end to end through the app's text screens.
 * Each test first calls StartLoggedInAndSynced, then drives the app with Send commands such as
 * tap, date, pick and toggle. It asserts on the text that LastScreen takes from the output, and on
 * alert lines that start with "!!". A status of TD, IP or DO shows as a label on the activity page
 * and as a status_xx.png image in lists.
 */
using System;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>The activity page (end date, status, Save, Cancel) and My Activities' filters.</summary>
    public class ActivityTests : AppSession
    {
        /// <summary>
        /// Dates are relative to today, so the tests do not depend on when they run. Day(-1) is
        /// yesterday and Day(2) is the day after tomorrow, both in the yyyy-MM-dd form that the
        /// date pickers show.
        /// </summary>
        private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        [Fact]
        public void AnActivityOpensFromHomeFromTheTrialPageAndFromMyActivities()
        {
            StartLoggedInAndSynced();
            Send("tap expand.png", "tap expand.png");

            var page = LastScreen(Send("tap S16-02411-01 #2", "wait"));
            Assert.Contains("== ActivityDetailPage \"Activity\" ==", page);
            Assert.Contains("[Label] S16-02411-01/001\n[Label] Application A1\n[Label] Status: TD", page);

            Send("tap Cancel", "wait", "tap S16-02411-01", "wait");
            page = LastScreen(Send("tap S16-02411-01/002", "wait"));
            Assert.Contains("[Label] S16-02411-01/002\n[Label] Assessment 7 days after application", page);

            Send("tap Cancel", "wait", "back", "wait", "tap My Activities", "wait");
            page = LastScreen(Send("tap S16-02411-02/002 #2", "wait"));
            Assert.Contains("[Label] S16-02411-02/002\n[Label] Sampling B1\n[Label] Status: IP", page);
        }

        [Fact]
        public void SavingAnEndDateMarksTheActivityDoneOnTheTrialPageAndHome()
        {
            StartLoggedInAndSynced();
            Send("tap expand.png", "tap expand.png", "tap S16-02411-01", "wait", "tap S16-02411-01/001", "wait");

            // Setting an end date in the past already turns the status label to DO before anything
            // is saved.
            Assert.Contains("[Label] Status: DO", LastScreen(Send($"date endDatePicker {Day(-1)}")));
            var output = Send("tap Save", "wait");
            Assert.Contains("!! ALERT Alert | Changes saved successfully.", output);
            var trial = LastScreen(output);
            Assert.Contains("== TrialDetailPage", trial);
            Assert.Contains($"[Image] status_do.png\n[Label] S16-02411-01/001\n[Label] Application A1\n[DatePicker ActivityEndDate] {Day(-1)}", trial);

            var home = LastScreen(Send("back", "wait"));
            Assert.Contains("[Image] status_do.png\n[Label] S16-02411-01\n[Label] Application A1", home);
            // Only the saved activity changes; the trial's assessment in the same list keeps
            // status_td.
            Assert.Contains("[Image] status_td.png\n[Label] S16-02411-01\n[Label] Assessment", home);
        }

        [Fact]
        public void CancelRestoresTheEndDateAndTheStatus()
        {
            StartLoggedInAndSynced();
            Send("tap expand.png", "tap expand.png", "tap S16-02411-01 #2", "wait", $"date endDatePicker {Day(-1)}");

            var home = LastScreen(Send("tap Cancel", "wait"));
            Assert.Contains("[Image] status_td.png\n[Label] S16-02411-01\n[Label] Application A1", home);
            var page = LastScreen(Send("tap S16-02411-01 #2", "wait"));
            Assert.Contains("[Label] Status: TD", page);
            // After Cancel the end date picker shows no value at all; the label is followed
            // directly by the line break.
            Assert.Contains("[DatePicker endDatePicker] \n", page);
        }

        [Fact]
        public void MyActivitiesFiltersByRoleAndDateAndShowsAll()
        {
            StartLoggedInAndSynced();
            var page = LastScreen(Send("tap My Activities", "wait"));
            Assert.Contains("[Label] Application A1", page);
            Assert.Contains("[Label] Sampling B1", page);
            // Splitting on the status label gives one piece more than there are activities, so 3
            // means two activities are listed.
            Assert.Equal(3, page.Split("[Label] Status:").Length);

            page = LastScreen(Send("pick filterPicker PI"));
            Assert.Equal(2, page.Split("[Label] Status:").Length);
            Assert.Contains("[Label] Application A1", page);

            // An Operator filter with no match must show an empty list and raise no alert.
            var output = Send("pick filterPicker Operator");
            Assert.DoesNotContain("!!", output);
            Assert.DoesNotContain("[Label] Status:", LastScreen(output));

            page = LastScreen(Send($"date filterDatePicker {Day(2)}"));
            Assert.Contains("[Label] Assessment 7 days after application", page);
            Assert.Equal(2, page.Split("[Label] Status:").Length);

            // Show all keeps the Day(2) date filter's assessment and adds Application B1, so there
            // are two activities.
            page = LastScreen(Send("toggle showAllSwitch"));
            Assert.Contains("[Label] Assessment 7 days after application", page);
            Assert.Contains("[Label] Application B1", page);
            Assert.Equal(3, page.Split("[Label] Status:").Length);

            page = LastScreen(Send("pick filterPicker All"));
            // The All filter then lists four activities, giving five pieces.
            Assert.Equal(5, page.Split("[Label] Status:").Length);
        }

        [Fact]
        public void ASaveThatFailsSaysSoAndKeepsThePage()
        {
            StartLoggedInAndSynced();
            // The extra end date field is set up before the page opens, and with it the save must
            // show the failure alert and stay on ActivityDetailPage.
            AddASecondEndDateFieldToTheChild();
            Send("tap expand.png", "tap expand.png", "tap S16-02411-01 #2", "wait", $"date endDatePicker {Day(-1)}");

            var output = Send("tap Save", "wait");
            Assert.Contains("!! ALERT Alert | Save failed.", output);
            Assert.Contains("== ActivityDetailPage", LastScreen(output));
        }
    }
}
