/*
 * These UI-driven tests cover a trial's deviations. Each test starts a logged-in, synced app
 * session from AppSession, drives it with text commands, and reads the last rendered screen, the
 * whole command output, or the server store that a sync writes to. OpenDeviations and AddDeviation
 * give the shared path: open trial S16-02411-02, open its deviation list, then fill and save the
 * detail page, with extra commands slotted in before Save. AddAnInvalidDeviation adds a deviation
 * and then withdraws its description code on the stub server, so the next sync sends the app to
 * ErrorDeviationsPage.
 */
using System.Linq;
using FensaRex.DataContext.ViewModels;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>A trial's deviations: list, add, edit, sync and the error deviations page.</summary>
    public class DeviationTests : AppSession
    {
        /// <summary>
        /// Every test here works on this trial. Its seeded deviation S16-02411-02-D01 is what the
        /// list shows before anything is added.
        /// </summary>
        private const string Trial = "S16-02411-02";

        /// <summary>
        /// The returned output ends on the screen that lists D01, so callers can pass it straight
        /// to LastScreen.
        /// </summary>
        private string OpenDeviations()
        {
            OpenTrial(Trial);
            return Until("[Tap] S16-02411-02-D01", "tap Deviations");
        }

        /// <summary>Fills a new deviation (Application / Wrong application rate) and saves it.</summary>
        private string AddDeviation(string referenceType = "Protocol", string timing = "Before spraying", string category = "Application",
            string description = "Wrong application rate", params string[] more)
        {
            // The default reference type, Protocol, saves without a reference. SOP also needs
            // referenceEntry, as the pending-listing test shows.
            Until("== DeviationDetailPage", "tap Add");
            // The extra commands go after the fixed picks and before Save, so they can complete or
            // change the form. The reason is always Equipment failure.
            return Send(new[] { "pick referenceTypePicker " + referenceType, "type timingEditor " + timing,
                "pick categoryPicker " + category, "pick descriptionPicker " + description, "pick reasonPicker Equipment failure" }
                .Concat(more).Concat(new[] { "tap Save", "wait" }).ToArray());
        }

        /// <summary>Logs in, syncs and adds a deviation whose description the server then
        /// withdraws, so the next sync finds it invalid.</summary>
        private void AddAnInvalidDeviation()
        {
            StartLoggedInAndSynced();
            OpenDeviations();
            AddDeviation();
            // The removal happens after the save, so the deviation is stored locally as valid and
            // only the later sync judges it.
            Server.Store.RemoveDeviationLookup("DeviationDescriptionLookupList", "APP-01");
        }

        [Fact]
        public void ATrialsDeviationsListShowsTheSeededOnes()
        {
            StartLoggedInAndSynced();
            var screen = LastScreen(OpenDeviations());
            Assert.Contains("== DeviationsPage", screen);
            Assert.Contains("[Tap] S16-02411-02-D01", screen);
            // A deviation of the sibling trial must not appear in this trial's list.
            Assert.DoesNotContain("S16-02411-01-D01", screen);
        }

        [Fact]
        public void ANewDeviationIsListedAsPendingOnlyOnceEveryMandatoryFieldIsFilled()
        {
            StartLoggedInAndSynced();
            OpenDeviations();

            // SOP with no referenceEntry misses a mandatory field, so Save keeps the detail page
            // open with the warning.
            var screen = LastScreen(AddDeviation("SOP"));
            Assert.Contains("== DeviationDetailPage", screen);
            Assert.Contains("[Label] Please fill missing fields.", screen);
            // Cancelling the incomplete form must leave nothing pending in the list.
            Assert.DoesNotContain("[Tap] Pending", LastScreen(Send("tap Cancel", "wait")));

            screen = LastScreen(AddDeviation("SOP", more: "type referenceEntry SOP-7"));
            Assert.Contains("== DeviationsPage", screen);
            Assert.Contains("[Tap] Pending", screen);
            Assert.Contains("[Label] APP", screen);
        }

        [Fact]
        public void APendingDeviationCanBeEditedAndASyncedOneIsReadOnly()
        {
            StartLoggedInAndSynced();
            OpenDeviations();
            AddDeviation();

            // Tapping Pending reopens the unsynced deviation with its saved values.
            var screen = LastScreen(Until("== DeviationDetailPage", "tap Pending"));
            Assert.Contains("[Editor timingEditor] Before spraying", screen);
            Send("type timingEditor After spraying", "tap Save", "wait");
            screen = LastScreen(Until("== DeviationDetailPage", "tap Pending"));
            Assert.Contains("[Editor timingEditor] After spraying", screen);
            // The reason details text is expected to be filled in for the Equipment failure reason
            // without being typed.
            Assert.Contains("[Editor reasonDetailsEditor] Equipment broke down or was unavailable.", screen);

            Send("tap Cancel", "wait");
            // D01 came from the server, so its page is read-only and Save is disabled.
            screen = LastScreen(Until("== DeviationDetailPage", "tap S16-02411-02-D01"));
            Assert.Contains("[Label] Data cannot be modified.", screen);
            Assert.Contains("!! DISABLED: [Button] Save", Send("tap Save"));
        }

        [Fact]
        public void ASyncGivesANewDeviationItsNumberFromTheServer()
        {
            StartLoggedInAndSynced();
            OpenDeviations();
            AddDeviation(timing: "Found late");

            var log = LastScreen(Until("== SyncPage", "tap Sync", "wait"));
            // The regex lets any number of lines follow the log heading before the trial code and
            // its Updated line.
            Assert.Matches(@"Deviation Sync Log\n(.*\n)*\[Label\] S16-02411-02\n\[Label\] Updated", log);
            Until("== HomePage", "tap Home");
            var screen = LastScreen(OpenDeviations());
            // The server numbers the new deviation after the seeded D01, so it comes back as D02
            // and no Pending entry remains.
            Assert.Contains("[Tap] S16-02411-02-D02", screen);
            Assert.DoesNotContain("Pending", screen);
            Assert.Equal("Found late", Server.Store.GetDeviations().Single(d => d.DeviationCode == "S16-02411-02-D02").Timing);
        }

        [Fact]
        public void AnInvalidPendingDeviationStopsTheSyncUntilItIsDeleted()
        {
            AddAnInvalidDeviation();

            var screen = LastScreen(Until("== ErrorDeviationsPage", "tap Sync", "wait"));
            Assert.Contains("== ErrorDeviationsPage", screen);
            Assert.Contains("[Label] Application", screen);
            // Invalid deviations start unselected.
            Assert.Contains("[CheckBox IsChecked] off", screen);
            // Cancel on the error page leaves the deviation in place as Pending.
            Assert.Contains("[Tap] Pending", LastScreen(Send("tap Cancel", "wait")));

            Until("== ErrorDeviationsPage", "tap Sync", "wait");
            // Delete with nothing checked only warns; the checkbox must be toggled first.
            Assert.Contains("Please select deviations for deleting.", Send("tap trash.png", "wait"));
            var output = Send("toggle IsChecked", "tap trash.png", "wait");
            Assert.Contains("Are you sure you want to delete selected deviations permanently?", output);
            Assert.DoesNotContain("[CheckBox", LastScreen(output));

            Until("== HomePage", "tap Skip and Proceed", "wait");
            Assert.DoesNotContain("Pending", LastScreen(OpenDeviations()));
            // The deleted deviation never reaches the server, which ends with three deviations.
            Assert.Equal(3, Server.Store.GetDeviations().Count);
        }

        [Fact]
        public void SkipAndProceedSyncsTheValidDeviationsAndKeepsTheInvalidOnesPending()
        {
            StartLoggedInAndSynced();
            OpenDeviations();
            AddDeviation();
            // This second deviation uses the Trial site category and Plots damaged, so withdrawing
            // APP-01 leaves it valid.
            AddDeviation(timing: "At site visit", category: "Trial site", description: "Plots damaged");
            Server.Store.RemoveDeviationLookup("DeviationDescriptionLookupList", "APP-01");

            Assert.Contains("== ErrorDeviationsPage", LastScreen(Until("== ErrorDeviationsPage", "tap Sync", "wait")));
            Until("== SyncPage", "tap Skip and Proceed", "wait");
            Until("== HomePage", "tap Home");

            var screen = LastScreen(OpenDeviations());
            // The valid deviation is synced as D02, while the invalid one is still Pending.
            Assert.Contains("[Tap] S16-02411-02-D02", screen);
            Assert.Contains("[Tap] Pending", screen);
            Assert.Equal("At site visit", Server.Store.GetDeviations().Single(d => d.DeviationCode == "S16-02411-02-D02").Timing);
        }

        [Fact]
        public void APendingDeviationWhoseActivityIsGoneIsListedAsInvalid()
        {
            AddAnInvalidDeviation();
            // The trial is also unassigned from the user. The second sync must still list the
            // deviation instead of failing on a null reference.
            Server.Store.Unassign(Trial, User);
            Until("== ErrorDeviationsPage", "tap Sync", "wait");
            Until("== HomePage", "tap Skip and Proceed", "wait");

            var output = Until("== ErrorDeviationsPage", "tap Sync", "wait");
            Assert.Contains("== ErrorDeviationsPage", LastScreen(output));
            Assert.Contains("[Label] Application", LastScreen(output));
            Assert.DoesNotContain("Object reference", output);
        }

        [Fact]
        public void AnInvalidDeviationCorrectedFromTheErrorPageIsSynced()
        {
            AddAnInvalidDeviation();
            Until("== ErrorDeviationsPage", "tap Sync", "wait");

            var screen = LastScreen(Until("== DeviationDetailPage", "tap Application"));
            // The withdrawn description is no longer offered, so the picker shows empty.
            Assert.Contains("[Picker descriptionPicker] \n", screen);
            screen = LastScreen(Send("pick descriptionPicker Sprayer not calibrated", "tap Save", "wait"));
            Assert.Contains("== ErrorDeviationsPage", screen);
            // Once corrected, the deviation is no longer listed with a checkbox as invalid.
            Assert.DoesNotContain("[CheckBox", screen);

            Until("== SyncPage", "tap Skip and Proceed", "wait");
            // Skip and Proceed syncs the corrected deviation, which the server numbers D02 with
            // the newly picked description code.
            Assert.Equal("APP-03", Server.Store.GetDeviations().Single(d => d.DeviationCode == "S16-02411-02-D02").DescriptionCode);
        }

        [Fact]
        public void ADoubleTapOnCancelOfTheErrorDeviationsPageClosesOnlyThatPage()
        {
            AddAnInvalidDeviation();
            Until("== ErrorDeviationsPage", "tap Sync", "wait");

            // Two taps on CancelCommand must close only the error page, landing on DeviationsPage
            // with the deviation still Pending.
            var output = DoubleTap<ErrorDeviationsViewModel>(m => m.CancelCommand);
            Assert.DoesNotContain("UNHANDLED EXCEPTION", output);
            Assert.Matches(@"^== DeviationsPage(?s).*\[Tap\] Pending", LastScreen(output));
        }
    }
}
