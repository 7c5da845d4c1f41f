/*
 * These UI-driven tests cover starting the app and logging in against the stub server. Tests that
 * span several starts stop and start the app between steps, so a later start reads what an earlier
 * one stored under DeviceDir. Failures are checked on the login page's labels, alerts and the
 * absence of a lingering busy state.
 */
using System;
using System.IO;
using Xunit;

namespace FensaRex.Tests
{
    /// <summary>Start, login per zone, the password icon, offline login, logout and the session on two devices.</summary>
    public class LoginTests : AppSession
    {
        [Fact]
        public void OnlineLoginOpensHomeAndATemporaryUserGetsTheCalendar()
        {
            var screen = Start();
            Assert.Contains("== LoginPage", screen);

            Assert.Contains("== HomePage", LastScreen(Login()));

            Send("tap Logout");
            // A temporary user lands on the time-tracking calendar rather than home.
            Assert.Contains("== TimeTrackingCalenderViewAndroidPage", LastScreen(Login(TempUser, TempPassword)));
        }

        [Fact]
        public void RejectedLoginsShowTheirMessagesOnTheLoginPage()
        {
            Start();
            var output = Login(password: "wrong");
            Assert.Contains("== LoginPage", LastScreen(output));
            // A rejected password keeps the login page and shows the error label.
            Assert.Contains("[Label] * ", LastScreen(output));

            // With only the password typed, the test expects the prompt for both fields.
            output = Send("type passwordEntry Passw0rd!", "tap Login");
            Assert.Contains("[Label] Please enter username and password", LastScreen(output));
        }

        [Fact]
        public void TouchingThePasswordIconShowsThePasswordAndTouchingAgainMasksIt()
        {
            Start();
            // The nine characters of Passw0rd! show as nine asterisks.
            Assert.Contains("[Entry passwordEntry] *********", LastScreen(Send("type passwordEntry Passw0rd!")));

            // Each touch toggles the masking.
            Assert.Contains("[Entry passwordEntry] Passw0rd!", LastScreen(Send("touch passwordEntry")));
            Assert.Contains("[Entry passwordEntry] *********", LastScreen(Send("touch passwordEntry")));
        }

        [Fact]
        public void AStartAfterALoginGoesStraightToHomeUntilLogout()
        {
            Start();
            Login();

            // A restart with a stored login skips the login page; after logout it does not.
            Assert.Contains("== HomePage", LastScreen(Restart()));

            Assert.Contains("== LoginPage", LastScreen(Send("tap Logout")));
            Assert.Contains("== LoginPage", LastScreen(Restart()));
        }

        [Fact]
        public void ForgotPasswordOpensTheZonesAddressOnlyOnceAZoneIsChosen()
        {
            Start();
            // Without a zone, no address is opened and an alert asks for one.
            Assert.Contains("!! ALERT Alert | Please select a zone.", Send("tap Forgot password"));

            var output = Send("pick zonePicker NA", "tap Forgot password");
            // The opened address carries the chosen zone as a query parameter.
            Assert.Contains("!! OPEN http://127.0.0.1:5080/account/forgotpassword?zone=NA", output);
        }

        [Fact]
        public void ALoginOnAnotherDeviceEndsTheFirstDevicesSession()
        {
            Start();
            Login();
            Screen.Stop();

            // The second login comes from a separate device directory, taking over the same user's
            // session.
            NewDeviceDir();
            Start();
            Login();
            Screen.Stop();

            // The third start and its sync must find the session ended and return to the login
            // page.
            Environment.SetEnvironmentVariable("FENSAREX_DEVICE_DIR", DeviceDir);
            Start();
            var output = Send("tap Sync", "wait");
            Assert.Contains("You're logged-in to another device. You'll be logged out now.", output);
            Assert.Contains("== LoginPage", LastScreen(output));
        }

        [Fact]
        public void ALoginWhoseDatabaseSetupFailsEndsOnTheLoginPage()
        {
            Start();
            // A database left by an older app version, whose login table lacks today's columns.
            Directory.CreateDirectory(Path.Combine(DeviceDir, "databases"));
            using (var db = OpenDatabase())
            {
                db.Execute("create table LoginResultContext (Token varchar)");
            }
            // Ten seconds lets the failed setup finish; STILL BUSY would mean the busy indicator
            // was left on.
            Screen.MaximumWait = TimeSpan.FromSeconds(10);

            var output = Login();
            Assert.DoesNotContain("STILL BUSY", output);
            // The setup failure surfaces as a login failure message rather than a hang.
            Assert.Contains("[Label] Login failed, Please try again.", LastScreen(output));
        }
    }
}
