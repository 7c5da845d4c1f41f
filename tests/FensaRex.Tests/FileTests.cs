/*
 * These UI-driven tests cover study and trial documents against the stub server's document store.
 * WriteFile writes real files under DeviceDir, which are handed to the app through
 * FENSAREX_PICK_FILE and FENSAREX_CAMERA_IMAGE as picked uploads and camera images. Downloads are
 * checked by comparing the bytes on disk with the server's content. Uploads are checked by reading
 * the server store after a sync, since a new file waits locally until then. Check-out state on the
 * server decides which files may be downloaded for editing or uploaded.
 */
using System;
using System.IO;
using System.Linq;
using FensaRex.DataContext.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>Study and trial files: download, check out, upload, photo and delete.</summary>
    public class FileTests : AppSession
    {
        /// <summary>
        /// All trial-file tests open this trial. Its documents include protocol.txt (ED-00001) and
        /// plot plan.csv (ED-00002).
        /// </summary>
        private const string Trial = "S16-02411-01";

        /// <summary>
        /// This is the protocol's name label followed by its CheckedOut status label. It serves
        /// both as the text to wait for and as an assertion.
        /// </summary>
        private const string CheckedOut = "[Label] S16-02411-01 protocol.txt\n[Label] CheckedOut";

        /// <summary>
        /// Study downloads land under storage/eSM Mobile/ plus the study code on the device. Trial
        /// files go one level down, in a folder named after the trial.
        /// </summary>
        private string StudyFolder => Path.Combine(DeviceDir, "storage", "eSM Mobile", "S16-02411");

        private string TrialFolder => Path.Combine(StudyFolder, Trial);

        /// <summary>
        /// Single throws unless exactly one server document has the code, so a missing or
        /// duplicated seed fails the test here.
        /// </summary>
        private byte[] ServerBytes(string code) => Server.Store.GetDocuments().Single(d => d.Code == code).Content;

        private string OpenFiles()
        {
            OpenTrial(Trial);
            return Until("== FilesPage", "tap Files");
        }

        /// <summary>
        /// The content cycles through a to z, so size 30 gives the alphabet followed by a to d.
        /// Only the length matters to the assertions.
        /// </summary>
        private string WriteFile(string name, int size)
        {
            var path = Path.Combine(DeviceDir, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)('a' + i % 26)).ToArray());
            return path;
        }

        [Fact]
        public void AStudyFileIsDownloadedIntoTheStudyFolder()
        {
            StartLoggedInAndSynced();
            Assert.Contains("== StudyFilesPage", LastScreen(Until("== StudyFilesPage", "tap S16-02411 #2")));

            // Tapping the study plan asks before downloading, and the file must match the server
            // copy byte for byte.
            var output = Until("File downloaded", "tap S16-02411 study plan.txt");
            Assert.Contains("Do you want to download this file?", output);
            Assert.Contains("File downloaded successfully", output);
            Assert.Equal(ServerBytes("ED-00004"), File.ReadAllBytes(Path.Combine(StudyFolder, "S16-02411 study plan.txt")));
        }

        [Fact]
        public void TrialFilesAreDownloadedReadOnlyOrCheckedOutIntoTheTrialFolder()
        {
            StartLoggedInAndSynced();
            OpenFiles();

            var output = Until("File downloaded", "tap S16-02411-01 plot plan.csv");
            // The plot plan is already checked out to labuser, so it can only be downloaded
            // read-only, and the server keeps labuser as holder.
            Assert.Contains("File is already checked out to labuser. You're not allowed to modify it | Download as Read Only", output);
            Assert.Equal(ServerBytes("ED-00002"), File.ReadAllBytes(Path.Combine(TrialFolder, "S16-02411-01 plot plan.csv")));
            Assert.Equal("labuser", Server.Store.GetDocuments().Single(d => d.Code == "ED-00002").CheckOutBy);

            // Check out is given as the answer before the tap that asks the question. The protocol
            // then belongs to fielduser on the server.
            output = Until(CheckedOut, "answer Check out", "tap S16-02411-01 protocol.txt");
            Assert.Contains("File checked out successfully", output);
            Assert.Contains(CheckedOut, LastScreen(output));
            Assert.Equal(ServerBytes("ED-00001"), File.ReadAllBytes(Path.Combine(TrialFolder, "S16-02411-01 protocol.txt")));
            Assert.Equal("fielduser", Server.Store.GetDocuments().Single(d => d.Code == "ED-00001").CheckOutBy);
        }

        [Fact]
        public void ACheckoutTheServerRefusesWritesNothing()
        {
            StartLoggedInAndSynced();
            OpenFiles();
            // The protocol is checked out to another user on the server after the page is open, so
            // the app's check-out is refused.
            Server.Store.CheckOutDocument("ED-00001", "labuser");

            var output = Until("Forbidden!", "answer Check out", "tap S16-02411-01 protocol.txt");
            Assert.Contains("Forbidden! As the file might already be checked-out by other user. Please sync and retry.", output);
            // Nothing is written to the trial folder when the server refuses.
            Assert.False(File.Exists(Path.Combine(TrialFolder, "S16-02411-01 protocol.txt")));
        }

        [Fact]
        public void AnUploadedFileWaitsForTheSyncThatSendsItToTheServer()
        {
            // The variable names the file the app picks on Upload.
            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 notes.csv", 300));
            StartLoggedInAndSynced();
            OpenFiles();

            Until("== UploadCommentsPage", "tap Upload");
            var output = Until("notes.csv\n[Label] Waiting", "type Comments Field notes", "type PlotNo 3", "type TrtNo 2", "tap Ok");
            Assert.Contains("File uploaded successfully.", output);
            // Upload only queues the file as Waiting; the server is not touched until the sync.
            Assert.Contains("[Label] S16-02411-01 notes.csv\n[Label] Waiting", LastScreen(output));

            Until("== SyncPage", "tap Sync", "wait");
            var uploaded = Server.Store.GetDocuments().Single(d => d.Name == "S16-02411-01 notes.csv");
            Assert.Equal(Trial, uploaded.OwnerCode);
            // PlotNo 3, TrtNo 2 and the comment are joined as P3; T2; C followed by the comment
            // text.
            Assert.Equal("P3; T2; CField notes", uploaded.CheckInComments);
            Assert.Equal(300, uploaded.Content.Length);
        }

        [Fact]
        public void AServerFileIsUploadedOnlyWhenCheckedOutByTheUserAndTheSyncChecksItIn()
        {
            StartLoggedInAndSynced();
            OpenFiles();

            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 plot plan.csv", 20));
            // A file matching a server document checked out to someone else is refused.
            Assert.Contains("This file is already checked out to labuser", Until("checked out to labuser", "tap Upload", "wait", "tap Ok"));

            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 protocol.txt", 40));
            // The protocol is not checked out yet, so its upload is refused too.
            Assert.Contains("You must check out the file before proceeding file upload.", Until("You must check out", "tap Upload", "wait", "tap Ok"));

            Until(CheckedOut, "answer Check out", "tap S16-02411-01 protocol.txt");
            Assert.Contains("File uploaded successfully.", Until("File uploaded", "tap Upload", "wait", "tap Ok"));
            Until("== SyncPage", "tap Sync", "wait");
            var document = Server.Store.GetDocuments().Single(d => d.Code == "ED-00001");
            // The sync checks the document back in, clearing CheckOutBy, and replaces its content
            // with the 40 bytes uploaded.
            Assert.Null(document.CheckOutBy);
            Assert.Equal(40, document.Content.Length);
        }

        [Fact]
        public void AFileOverFiveMegabytesOrWithoutAnExtensionOrWithoutCommentsIsNotQueued()
        {
            StartLoggedInAndSynced();
            OpenFiles();

            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 notes.csv", 10));
            // Cancel on the comments page drops the upload.
            Assert.Contains("Upload Cancelled.", Send("tap Upload", "wait", "tap Cancel", "wait"));

            // This size is 5 MiB plus 60 KiB, just over the five-megabyte limit.
            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 scan.pdf", 5 * 1024 * 1024 + 60 * 1024));
            Assert.Contains("Maximum file size exceeded.", Send("tap Upload", "wait"));

            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 notes", 10));
            Assert.Contains("Invalid file name.", Send("tap Upload", "wait"));
            // None of the three refused files is left Waiting.
            Assert.DoesNotContain("Waiting", LastScreen(Send("wait")));
        }

        [Fact]
        public void APhotoIsSavedInTheTrialFolderAndUploadedAtTheNextSync()
        {
            Environment.SetEnvironmentVariable("FENSAREX_CAMERA_IMAGE", WriteFile("camera.jpg", 120));
            StartLoggedInAndSynced();
            OpenFiles();

            Until("== UploadCommentsPage", "tap Take Photo");
            var output = Until(".jpg\n[Label] Waiting", "type Comments Plot photo", "type PlotNo 3", "type TrtNo 2", "tap Ok");
            Assert.Contains("File added successfully", output);
            // Single fails unless the photo is the only file in the trial folder.
            var photo = Path.GetFileName(Directory.GetFiles(TrialFolder).Single());
            // The name is the trial code, P plus the plot number, T plus the treatment, then eight
            // date digits and six time digits.
            Assert.Matches(@"^S16-02411-01_P3_T2_\d{8}_\d{6}\.jpg$", photo);
            Assert.Contains($"[Label] {photo}\n[Label] Waiting", LastScreen(output));

            Until("== SyncPage", "tap Sync", "wait");
            Assert.Equal(120, Server.Store.GetDocuments().Single(d => d.Name == photo).Content.Length);
        }

        [Fact]
        public void TheFilesPageShowsASyncedFileAsCheckedInAndAWaitingOneAsNotSynced()
        {
            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 notes.csv", 30));
            StartLoggedInAndSynced();
            Assert.Contains("[Label] S16-02411-01 protocol.txt\n[Label] CheckedIn", LastScreen(OpenFiles()));

            var screen = LastScreen(Until("[Label] Waiting", "tap Upload", "wait", "tap Ok"));
            // A waiting file shows a NotSynced status under Waiting, while the synced protocol
            // shows CheckedIn.
            Assert.Contains("[Label] S16-02411-01 notes.csv\n[Label] Waiting\n[Label] NotSynced", screen);
        }

        [Fact]
        public void ADoubleTapOnCancelOfTheFaultyFilesPageClosesOnlyThatPage()
        {
            // The unreadable photo is taken in the other trial, and the sync stops on
            // FaultyFilesPage.
            TakeAnUnreadablePhoto("S16-02411-02");
            Until(o => LastScreen(o).StartsWith("== FaultyFilesPage"), "tap Sync", "wait");

            var output = DoubleTap<FaultyFilesViewModel>(m => m.CancelCommand);
            Assert.DoesNotContain("UNHANDLED EXCEPTION", output);
            // The double tap must return to SyncPage, where the photo is shown as Failed.
            Assert.Matches(@"^== SyncPage(?s).*\.jpg\n\[Label\] Failed", LastScreen(output));
        }

        [Fact]
        public void ALocalFileNotYetSyncedCanBeDeleted()
        {
            Environment.SetEnvironmentVariable("FENSAREX_PICK_FILE", WriteFile("S16-02411-01 notes.csv", 30));
            StartLoggedInAndSynced();
            OpenFiles();
            Until("[Label] Waiting", "tap Upload", "wait", "tap Ok");

            var output = Send("tap Delete", "wait");
            Assert.Contains("Do you want to delete the file?", output);
            // Delete removes only the waiting local file; the server's protocol is still listed.
            Assert.DoesNotContain("S16-02411-01 notes.csv", LastScreen(output));
            Assert.Contains("[Tap] S16-02411-01 protocol.txt", LastScreen(output));
        }

        [Fact]
        public void ACheckoutWhoseDownloadFailsEndsWithTheBusyIndicatorHidden()
        {
            StartLoggedInAndSynced();
            // The app is stopped before app.properties is edited, then started again so it reads
            // the edited file.
            Screen.Stop();
            var file = Path.Combine(DeviceDir, "app.properties");
            var properties = JObject.Parse(File.ReadAllText(file));
            // TokenId is overwritten so that the later check-out's download fails, as the test
            // name describes.
            properties["TokenId"] = new JArray("System.String", "");
            File.WriteAllText(file, properties.ToString());
            Start();
            OpenFiles();

            // Ten seconds gives the app time to hide the busy indicator; STILL BUSY in the output
            // would mean it stayed shown.
            Screen.MaximumWait = TimeSpan.FromSeconds(10);
            var output = Send("answer Check out", "tap S16-02411-01 protocol.txt", "wait");
            Assert.DoesNotContain("STILL BUSY", output);
            Assert.DoesNotContain("File checked out successfully", output);
            Assert.Contains("== FilesPage", LastScreen(output));
        }
    }
}
