using System;
using System.Linq;
using System.Windows.Input;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FensaRex.AndroidHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FensaRex.Tests
{
    /// <summary>
    /// One app run per test: a fresh stub server on the settings file's address, a fresh device
    /// folder, and the app started on the text screen as the Android host starts it.
    /// </summary>
    public abstract class AppSession : IAsyncLifetime
    {
        protected const string User = "fielduser";
        protected const string Password = "Passw0rd!";
        protected const string TempUser = "tempuser";
        protected const string TempPassword = "Temp0rary!";

        private static readonly string[] DeviceVariables =
        {
            "FENSAREX_OFFLINE", "FENSAREX_GPS", "FENSAREX_CAMERA_IMAGE", "FENSAREX_PICK_FILE", "FENSAREX_DENY_PERMISSIONS"
        };

        protected TextScreen Screen { get; } = new TextScreen();

        protected EsmServer.StubServerHandle Server { get; private set; }

        protected string DeviceDir { get; private set; }

        public async Task InitializeAsync()
        {
            foreach (var variable in DeviceVariables)
            {
                Environment.SetEnvironmentVariable(variable, null);
            }
            DeviceDir = NewDeviceDir();
            Server = await EsmServer.StubServer.StartAsync();
        }

        public async Task DisposeAsync()
        {
            Screen.Stop();
            await Server.DisposeAsync();
        }

        protected static string NewDeviceDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fensarex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("FENSAREX_DEVICE_DIR", dir);
            return dir;
        }

        /// <summary>Starts the app on the current device folder and returns the first screen.</summary>
        protected string Start()
        {
            return Screen.Start();
        }

        /// <summary>Ends the app and starts it again, as a new process would.</summary>
        protected string Restart()
        {
            Screen.Stop();
            return Screen.Start();
        }

        /// <summary>Sends each line in turn and returns everything they printed.</summary>
        protected string Send(params string[] lines)
        {
            var output = new StringBuilder();
            foreach (var line in lines)
            {
                output.Append(Screen.Send(line));
            }
            return output.ToString();
        }

        protected string Login(string user = User, string password = Password, string zone = "EU")
        {
            return Send($"type userNameEntry {user}", $"type passwordEntry {password}", $"pick zonePicker {zone}", "tap Login", "wait");
        }

        /// <summary>Starts the app, logs in online and runs the first sync to its end (the sync
        /// hides the busy indicator between its steps, so a plain wait can end early).</summary>
        protected string StartLoggedInAndSynced(string user = User, string password = Password)
        {
            return Start() + Login(user, password) + Until(output => Regex.IsMatch(output, @"Last synchronized on : \d"), "tap Sync", "wait");
        }

        /// <summary>Sends the lines, then waits until the output is done: commands that finish
        /// off the main thread (a sync, an upload, a download) can outlast a plain wait.</summary>
        protected string Until(Func<string, bool> done, params string[] lines)
        {
            var output = Send(lines);
            for (var i = 0; i < 50 && !done(output); i++)
            {
                output += Send("wait");
            }
            return output;
        }

        protected string Until(string text, params string[] lines)
        {
            return Until(output => output.Contains(text), lines);
        }

        /// <summary>From Home (study expanded or not) opens the trial's page; returns what it printed.</summary>
        protected string OpenTrial(string code)
        {
            if (!Send("wait").Contains($"[Tap] {code}\n"))
            {
                Until($"[Tap] {code}\n", "tap expand.png");
            }
            return Until("== TrialDetailPage", $"tap {code}", "wait");
        }

        /// <summary>The logged-in field user's database on the device.</summary>
        protected SQLite.SQLiteConnection OpenDatabase() => new SQLite.SQLiteConnection(Path.Combine(DeviceDir, "databases", "BELRAVELMobSQLite_fielduser_EU.db3"));

        /// <summary>Makes the save of the child's end date fail: a second end-date field, its code
        /// differing only in case.</summary>
        protected void AddASecondEndDateFieldToTheChild()
        {
            using (var db = OpenDatabase())
            {
                db.Execute("insert into ActivitiesAdditionalFields (ActivityIncId, ActivitySqlId, ExtractName, FieldValue, TypeOfValue) values (?, ?, ?, ?, ?)", 1002, 1, "ActivityEndDate", "", "Date");
            }
        }

        /// <summary>Logs in, syncs and takes a photo on the trial whose file the camera leaves
        /// empty, so the next sync finds it unreadable.</summary>
        protected void TakeAnUnreadablePhoto(string trial)
        {
            var image = Path.Combine(DeviceDir, "empty.jpg");
            File.WriteAllBytes(image, new byte[0]);
            Environment.SetEnvironmentVariable("FENSAREX_CAMERA_IMAGE", image);
            StartLoggedInAndSynced();
            OpenTrial(trial);
            Send("tap Files", "wait", "tap Take Photo", "wait", "tap Ok", "wait");
        }

        /// <summary>Taps the page's button twice on the main thread before the first tap's close
        /// has finished, as a quick double tap does.</summary>
        protected string DoubleTap<T>(Func<T, ICommand> command)
        {
            Android.OS.MainThread.Current.Post(() =>
            {
                var viewModel = (T)Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Last().BindingContext;
                command(viewModel).Execute(null);
                command(viewModel).Execute(null);
            });
            return Send("wait");
        }

        /// <summary>The last screen in an output: from its last "== Page" line on.</summary>
        protected static string LastScreen(string output)
        {
            var start = output.LastIndexOf("== ", StringComparison.Ordinal);
            return start < 0 ? output : output.Substring(start);
        }
    }
}
