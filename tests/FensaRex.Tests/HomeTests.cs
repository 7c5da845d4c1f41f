/*
 * These UI-driven tests cover the home page after login and sync, reading the rendered screen
 * text. Studies and trials are expanded and collapsed through the expand.png and collapse.png
 * taps, and taps on rows open the study, trial and activity pages. Add Activity searches the stub
 * server by phase code and adds the chosen activities with a download icon. The toolbar Home
 * rebuilds the page collapsed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>The home page: studies, trials and activities, their taps, Add Activity and Home.</summary>
    public class HomeTests : AppSession
    {
        [Fact]
        public void HomeListsTheSyncedStudyWithItsTrialCountAndSyncTime()
        {
            var home = LastScreen(StartLoggedInAndSynced());

            Assert.Contains("[Label] Trials (2)\n[Tap] S16-02411\n", home);
            // The sync time shows a two-digit day, a three-letter month, a four-digit year, then
            // hours and minutes.
            Assert.Matches(@"\[Label\] Last synchronized on : \d\d \w{3} \d{4} \d\d:\d\d", home);
        }

        [Fact]
        public async Task ATrialIsListedOnlyUnderItsOwnStudyWhenAnotherStudysCodeHoldsItsCode()
        {
            // The second trial becomes XS16-02411-02, of study XS16-02411, which holds "S16-02411".
            var seed = Path.Combine(DeviceDir, "seed.json");
            // The edited copy lives in DeviceDir, and only the trial code is changed in it.
            File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")).Replace("S16-02411-02", "XS16-02411-02"));
            // The default server is stopped so a stub seeded from the edited copy takes its place.
            // Await using stops the stub when the test ends.
            await Server.StopAsync();
            await using var server = await EsmServer.StubServer.StartAsync(seedPath: seed);

            var home = LastScreen(StartLoggedInAndSynced());
            Assert.Contains("[Label] Trials (2)\n[Tap] S16-02411\n", home);
            // The new study is listed separately, so S16-02411 must not claim the trial just
            // because its code is contained in XS16-02411-02.
            Assert.Contains("[Tap] XS16-02411\n", home);
        }

        [Fact]
        public void StudiesAndTrialsExpandAndCollapseShowingTheActivitiesStatus()
        {
            StartLoggedInAndSynced();

            // The first expand shows the trials but not their activities.
            var home = LastScreen(Send("tap expand.png"));
            Assert.Contains("[Label] S16-02411-02", home);
            Assert.DoesNotContain("Application", home);

            home = LastScreen(Send("tap expand.png #2"));
            // Each activity row carries a status image before its trial code and name. Application
            // A1 belongs to the other trial and stays hidden.
            Assert.Contains("[Image] status_do.png\n[Label] S16-02411-02\n[Label] Application B1", home);
            Assert.Contains("[Image] status_ip.png\n[Label] S16-02411-02\n[Label] Sampling B1", home);
            Assert.DoesNotContain("Application A1", home);

            Assert.DoesNotContain("Application B1", LastScreen(Send("tap collapse.png #2")));
            // Collapsing the study hides every trial code.
            Assert.DoesNotContain("S16-02411-0", LastScreen(Send("tap collapse.png")));
        }

        [Fact]
        public void TappingAStudyATrialAndAnActivityOpensTheirPages()
        {
            StartLoggedInAndSynced();

            // The second match for S16-02411 is the tap that opens the study's files page.
            Assert.Contains("[Label] Files : S16-02411", LastScreen(Send("tap S16-02411 #2", "wait")));
            Send("back", "tap expand.png", "tap expand.png");

            var trial = LastScreen(Send("tap S16-02411-01", "wait"));
            Assert.Contains("== TrialDetailPage", trial);
            Assert.Contains("[Label] Efficacy trial winter wheat, site A", trial);
            Send("back", "wait");

            // The activity row also begins with its trial code, so the second match opens the
            // activity.
            var activity = LastScreen(Send("tap S16-02411-01 #2", "wait"));
            Assert.Contains("== ActivityDetailPage", activity);
            Assert.Contains("[Label] S16-02411-01/001\n[Label] Application A1", activity);
        }

        [Fact]
        public void AddActivityAddsTheChosenSearchResultsToHomeWithTheDownloadIcon()
        {
            StartLoggedInAndSynced();
            Send("tap Add Activity");
            // A search with no phase code typed is refused.
            Assert.Contains("!! ALERT Alert! | Please provide a valid study/phase code to search.", Send("tap Search"));

            Send("type txtPhaseCode S17-00815", "tap Search", "wait",
                "tap S17-00815-01 : Variety screening oilseed rape", "tap S17-00815-01/001 : Sowing");
            var home = LastScreen(Send("tap ok.png", "wait", "tap expand.png #2", "tap expand.png #2"));

            Assert.Contains("[Label] Trials (3)", home);
            Assert.Contains("[Label] S17-00815\n[Image] DownloadIcon.png", home);
            Assert.Contains("[Label] S17-00815-01\n[Image] DownloadIcon.png", home);
            Assert.Contains("[Label] Sowing\n[Image] DownloadIcon.png", home);
            Assert.DoesNotContain("Emergence count", home);
            // Splitting on DownloadIcon gives four parts, so the icon appears exactly three times:
            // on the study, the trial and Sowing.
            Assert.Equal(4, home.Split("DownloadIcon").Length);
        }

        [Fact]
        public void AddActivityNeedsTheNetworkAndAChoice()
        {
            StartLoggedInAndSynced();
            // The variable makes the app act offline; it is cleared again before the search.
            Environment.SetEnvironmentVariable("FENSAREX_OFFLINE", "1");
            var output = Send("tap Add Activity", "wait");
            Assert.Contains("!! ALERT Alert! | Connect to the internet and try again.", output);
            Assert.Contains("== HomePage", LastScreen(output));

            Environment.SetEnvironmentVariable("FENSAREX_OFFLINE", null);
            output = Send("tap Add Activity", "type txtPhaseCode S99-00000", "tap Search", "wait");
            Assert.Contains("[Label] No activities to display", LastScreen(output));
            // Confirming with no activity chosen is refused.
            Assert.Contains("!! ALERT Alert | Please select an activity!", Send("tap ok.png"));
        }

        [Fact]
        public void HomeOnTheToolbarComesBackToAFreshHome()
        {
            StartLoggedInAndSynced();
            Send("tap expand.png", "tap My Activities", "wait");

            var home = LastScreen(Send("tap Home", "wait"));
            Assert.Contains("== HomePage", home);
            // The study is collapsed again, shown by the expand icon right after it.
            Assert.Contains("[Tap] S16-02411\n[Tap] expand.png", home);

            Send("tap expand.png");
            Assert.Contains("[Tap] S16-02411\n[Tap] expand.png", LastScreen(Send("tap Home", "wait")));
            // Back from Home ends the app, so Home did not leave earlier pages on the stack.
            Assert.Contains("!! APP ENDED", Send("back"));
        }
    }
}
