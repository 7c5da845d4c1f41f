/*
 * Holds the app-wide state that every page reaches through static members: the open
 * DatabaseRepository and its name, the login zone that supplies the service URLs, values read once
 * from the embedded AppSettings.json, and the foreground flag. The constructor registers the time
 * tracking service, shows the login page, restores the last zone from app properties and runs the
 * offline login. Session expiry is a timestamp kept in app properties. UpdateTokenExpiryTime
 * pushes it forward, ExpireToken moves it into the past, and RenewSessionOnExpired compares it
 * with now before logging out. The dialog helpers all run on the main thread, so callers on any
 * thread can use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FensaRex.Commands;
using FensaRex.Database;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using FensaRex.Services;
using FensaRex.Views;
using Newtonsoft.Json.Linq;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace FensaRex
{
    /// <summary>
    /// The application: its start page, the logged-in database and zone, the settings shipped in
    /// AppSettings.json, session expiry, and the dialogs the rest of the app shows from any thread.
    /// </summary>
    public partial class App : Application
    {
        private const string AlertTitle = "Alert";
        private const string SessionExpiredMessage = "Your session has expired. Please login again.";

        /// <summary>
        /// Static field initializers run in textual order, so this must stay above
        /// ApplicationZones, whose initializer reads it. The settings are parsed once, when App is
        /// first used.
        /// </summary>
        private static readonly JObject settings = LoadSettings();
        /// <summary>
        /// Stays null until SetUserLoginZone finds a matching zone, and ServiceUrl and
        /// ForgotPasswordUrl are null while it is.
        /// </summary>
        private static ApplicationZone loginZone;
        private static string currentDatabaseName;

        public App()
        {
            InitializeComponent();
            // The app is created on the main thread, so its id is the one dialogs compare with.
            ThreadHelper.Initialize(Environment.CurrentManagedThreadId);
            // Registered before any page is created, because TimeTrackingViewModel resolves this
            // interface in its constructor.
            DependencyService.Register<ITimeTrackingDataService, TimeTrackingDataService>();

            // The alert, toast and busy helpers all act on Current.MainPage, so a page must be in
            // place before the login steps below.
            MainPage = new NavigationPage(new LoginPage());
            var lastLoggedInZone = CommonHelper.GetStringValueFromAppProperties(Constants.LastSelectedZone);
            if (!string.IsNullOrWhiteSpace(lastLoggedInZone))
            {
                // Restores the zone so ServiceUrl is known before login. A stored code that
                // matches no zone leaves loginZone null.
                SetUserLoginZone(lastLoggedInZone);
            }
            LoginCommand.OfflineLogin();
        }

        public static DatabaseRepository Database { get; private set; }

        public static List<ApplicationZone> ApplicationZones { get; } = settings["ApplicationZones"].ToObject<List<ApplicationZone>>();

        public static int MinimumSupportedLocalDatabaseVersion => (int)settings["MinimumSupportedLocalDatabaseVersion"];

        public static int TimeTrackingPeriodInWeeks => (int)settings["TimeTrackingPeriodInWeeks"];

        public static string CurrentEnvironment => (string)settings["CurrentEnvironment"];

        public static string What3WordsApiKey => (string)settings["What3WordsApiKey"];

        public static string What3WordsMobileAppBaseUrl => (string)settings["What3WordsMobileAppBaseUrl"];

        public static string What3WordsWebBaseUrl => (string)settings["What3WordsWebBaseUrl"];

        /// <summary>
        /// Null until a zone is set, so callers must be ready for a missing URL.
        /// </summary>
        public static string ServiceUrl => loginZone?.ServiceUrl;

        public static string ForgotPasswordUrl => loginZone?.ForgotPasswordUrl;

        public static string DeviceId => CommonHelper.Environment.GetUniqueId();

        public static bool IsActivityTimeStopClockRunning { get; set; }

        public static bool IsGPSSupported { get; set; }

        public static bool IsAppInForeGround { get; private set; } = true;

        /// <summary>
        /// Opens the named database as the app's database. resetApplicationData clears the cached
        /// user and settings, for a login that may bring another user.
        /// </summary>
        public static void SetDatabase(string databaseName, bool resetApplicationData)
        {
            // Later reads of App.Database use the new repository, while anything still holding the
            // previous reference keeps it.
            Database = new DatabaseRepository(databaseName);
            currentDatabaseName = databaseName;
            if (resetApplicationData)
            {
                CommonHelper.ResetApplicationDataForMultiUserLogin();
            }
        }

        public static void SetUserSpecificDatabase(LoginResultContext loginResultContext)
        {
            SetDatabase(CommonHelper.GetUserSpecificDatabaseName(loginResultContext), true);
        }

        public static string GetCurrentDatabaseName()
        {
            return currentDatabaseName;
        }

        public static bool IsExistingLocalDbVersionMatchesMinimumDbVersion()
        {
            // A missing login context gives null, which never equals the int, so the result is
            // false. Versions must match exactly.
            return Database.GetLogInContext()?.CurrentLocalMobileDbVersion == MinimumSupportedLocalDatabaseVersion;
        }

        public static void SetUserLoginZone(string zoneCode)
        {
            // No match gives null. SingleOrDefault throws if two zones share the code.
            loginZone = ApplicationZones.SingleOrDefault(zone => zone.ApplicationZoneCode == zoneCode);
        }

        public static string GetUserLoginZone()
        {
            return loginZone?.ApplicationZoneCode;
        }

        public static void UpdateTokenExpiryTime()
        {
            // The value is in local time. With TokenExpiryInMinutes at 30, the stored expiry
            // becomes now plus 30 minutes.
            CommonHelper.PutDateTimeValueToAppProperties(Constants.TokenExpiryTime, DateTime.Now.AddMinutes((int)settings["TokenExpiryInMinutes"]));
        }

        public static void UpdateServerTokenExpiryTime()
        {
            CommonHelper.PutDateTimeValueToAppProperties(Constants.ServerTokenExpiryTime, DateTime.Now.AddMinutes((int)settings["ServerTokenExpiryInMinutes"]));
        }

        public static void ExpireToken()
        {
            // One minute in the past, so the next RenewSessionOnExpired call treats the session as
            // expired.
            CommonHelper.PutDateTimeValueToAppProperties(Constants.TokenExpiryTime, DateTime.Now.AddMinutes(-1));
        }

        /// <summary>
        /// True when the session has expired: the user is told and sent to the login page, and the
        /// caller stops.
        /// </summary>
        public static async Task<bool> RenewSessionOnExpired()
        {
            var tokenExpiryTime = CommonHelper.GetDateTimeValueFromAppProperties(Constants.TokenExpiryTime);
            // No stored time counts as not expired. The session expires only once now is past the
            // stored time.
            if (tokenExpiryTime == null || tokenExpiryTime >= DateTime.Now)
            {
                return false;
            }

            await HideBusyIndicator();
            // Awaited, so the logout below runs only after the user dismisses the alert.
            await ShowAlert(SessionExpiredMessage);
            await Device.InvokeOnMainThreadAsync(() => CommonToolbarCommands.Instance.LogoutCommand.Execute(null));
            return true;
        }

        public static void UpdateLastSynchronizedTime()
        {
            CommonHelper.PutDateTimeValueToAppProperties(Constants.LastSyncronizedTime, DateTime.Now);
            // Subscribers such as TimeTrackingViewModel re-read the stored time when they get this
            // message.
            MessagingCenter.Send(Current, Constants.RefreshLastSynchronizedTime);
        }

        public static Task<bool> ShowAlert(string message)
        {
            return ShowAlert(AlertTitle, message);
        }

        public static Task<bool> ShowAlert(string title, string message)
        {
            // Always resolves to true once the alert is dismissed, so callers can await it.
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                await Current.MainPage.DisplayAlert(title, message, Constants.Ok);
                return true;
            });
        }

        public static Task<bool> GetConfirmation(string message)
        {
            return GetConfirmation(AlertTitle, message);
        }

        public static Task<bool> GetConfirmation(string title, string message)
        {
            // True when the user picks Yes, false for No.
            return Device.InvokeOnMainThreadAsync(() => Current.MainPage.DisplayAlert(title, message, Constants.Yes, Constants.No));
        }

        public static Task ShowBusyIndicator()
        {
            // Sets IsBusy on the root page, the NavigationPage, not on the page currently shown.
            return Device.InvokeOnMainThreadAsync(() => Current.MainPage.IsBusy = true);
        }

        public static Task HideBusyIndicator()
        {
            return Device.InvokeOnMainThreadAsync(() => Current.MainPage.IsBusy = false);
        }

        /// <summary>
        /// A short message that closes by itself after the given milliseconds.
        /// </summary>
        public static Task ShowPopup(string message, int durationInMilliseconds)
        {
            return Device.InvokeOnMainThreadAsync(() => Current.MainPage.DisplayToastAsync(message, durationInMilliseconds));
        }

        protected override void OnStart()
        {
            IsAppInForeGround = true;
        }

        protected override void OnSleep()
        {
            IsAppInForeGround = false;
        }

        protected override void OnResume()
        {
            IsAppInForeGround = true;
        }

        private static JObject LoadSettings()
        {
            // The resource name is the default namespace plus the file name. If the resource is
            // missing, the stream is null and the StreamReader constructor throws.
            using (var reader = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("FensaRex.AppSettings.json")))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }
    }
}
