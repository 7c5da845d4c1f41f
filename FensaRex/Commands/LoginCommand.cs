/*
 * Logs a user in against the server, sets up the user's local database and navigates to the start
 * page; it can also resume a previous session without contacting the server. Execute checks the
 * form and the phone permission, then runs ValidateUserCredentials on a worker thread. That method
 * posts the credentials and, when the response carries application settings, switches to the
 * zone-specific database and stores settings, user name and token. LoginTaskComplete then stores
 * the login context and the user, and navigates. The LastLoggedInDbName written here is what
 * OfflineLogin reopens later.
 */
using FensaRex.DataContext.Models;
using FensaRex.DataContext.ViewModels;
using FensaRex.Helpers;
using FensaRex.Services;
using Xamarin.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FensaRex.Commands
{
    public class LoginCommand : CommandBase
    {
        public override async void Execute(object parameter)
        {
            var loginViewModel = (LoginViewModel)parameter;

            // Each failed check below sets a message or shows an alert, and returns before the
            // busy indicator is shown.
            if (string.IsNullOrWhiteSpace(loginViewModel.UserName) || string.IsNullOrWhiteSpace(loginViewModel.Password))
            {
                loginViewModel.ErrorMessage = Messages.LogInMessage;
                return;
            }

            if(loginViewModel.LoginZone == null)
            {
                loginViewModel.ErrorMessage = Messages.SelectZone;
                return;
            }

            var permission = await CommonHelper.CheckPermissions<Permissions.Phone>();
            if (permission != PermissionStatus.Granted)
            {
                await App.ShowAlert(Messages.PermissionError);
                return;
            }
            await App.ShowBusyIndicator();

            // Task.Run unwraps the async validation into a Task<LoginResultContext>. The
            // continuation is not awaited, so Execute returns while the login proceeds, and
            // LoginTaskComplete runs whether the validation succeeded or threw.
            Task.Run(() =>
            {
                return ValidateUserCredentials(loginViewModel);
            }).ContinueWith((task) =>
            {
                LoginTaskComplete(task, loginViewModel);
            });
        }

        /// <summary>
        /// A validation that threw counts as a failed login, so the busy indicator is hidden on
        /// that path too.
        /// </summary>
        void LoginTaskComplete(Task<LoginResultContext> loginTask, LoginViewModel loginViewModel)
        {
            // Result is read only from a task that did not fault, because reading it from a
            // faulted task would throw again.
            LoginResultContext validatedUser = loginTask.IsFaulted ? null : loginTask.Result;
            // A faulted validation set no message of its own, so the generic failure text is used
            // here. Other failures already set their message in ValidateUserCredentials.
            if (loginTask.IsFaulted)
            {
                loginViewModel.ErrorMessage = Messages.LogInFailedMessage;
            }
            // This is the same test ValidateUserCredentials used before setting up the database,
            // so a non-null result without settings counts as a failed login.
            var isValidUser = validatedUser != null && validatedUser.ApplicationSettings != null;
            if (isValidUser)
            {
                try
                {
                    // ValidateUserCredentials stored TokenId in app properties just before this
                    // runs. The zone code here is the one it copied from the selected zone.
                    User user = new User
                    {
                        UserId = default(Guid).ToString(),
                        UserName = loginViewModel.UserName,
                        Email = validatedUser.Email,
                        FirstName = validatedUser.FirstName,
                        LastName = validatedUser.LastName,
                        DeviceId = App.DeviceId,
                        TokenExpiryDateOnUTC = DateTime.Now,
                        TokenId = CommonHelper.GetStringValueFromAppProperties("TokenId"),
                        IsTempUser = validatedUser.IsTempUser,
                        LoggedInZoneCode = validatedUser.LoggedInZoneCode
                    };

                    // Only one login context is kept: earlier rows are deleted before the new one
                    // is inserted, stamped with the minimum supported local database version.
                    App.Database.DeleteAllData<LoginResultContext>();
                    validatedUser.CurrentLocalMobileDbVersion = App.MinimumSupportedLocalDatabaseVersion;
                    App.Database.InsertLogInContext(validatedUser);
                    App.UpdateTokenExpiryTime();
                    App.UpdateServerTokenExpiryTime();
                    App.Database.InsertDataUser(user);
                    CommonHelper.ResetUserDetails();
                    App.IsGPSSupported = validatedUser.IsGPSSupported.HasValue && validatedUser.IsGPSSupported.Value;

                    // Navigation is queued onto the main thread because this method runs on a
                    // worker thread.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        var navigation = Application.Current.MainPage.Navigation;
                        if (CommonHelper.UserDetails.IsTempUser)
                        {
                            ValidateTempUser(navigation);
                        }
                        else
                        {
                            navigation.InsertPageBefore(new Views.HomePage(), navigation.NavigationStack[0]);
                            navigation.PopToRootAsync();
                        }
                    });
                }
                catch (Exception exception)
                {
                    Logger.AddRecordToLog($"Error occurred in {nameof(LoginTaskComplete)}. Error: {exception}");
                    isValidUser = false;
                    loginViewModel.ErrorMessage = Messages.LogInFailedMessage;
                }
            }
            else
            {
                // Resetting credentials on failure so that it requires user to re-enter data before attempting for another retry.
                loginViewModel.Password = string.Empty;
                loginViewModel.UserName = string.Empty;
            }
            App.HideBusyIndicator();

            if (isValidUser)
            {
                // Folder access is checked only after a successful login by a user who is not
                // temporary.
                if(!CommonHelper.UserDetails.IsTempUser)
                {
                    CommonHelper.IsFolderAccessGranted();
                }                
            }
        }

        /// <summary>
        /// Resumes the last session offline. It returns without navigating if no database name is
        /// stored (Logout stores an empty one), if the name contains none of the known zone codes,
        /// or if the stored login context is missing or has no zone code.
        /// </summary>
        public static void OfflineLogin()
        {
            try
            {
                var dbName = CommonHelper.GetStringValueFromAppProperties("LastLoggedInDbName");
                if(string.IsNullOrWhiteSpace(dbName))
                {
                    return;
                }

                var availableZones = App.ApplicationZones.Select(x => x.ApplicationZoneCode).ToList();
                // This is a substring test: a stored name belongs to a zone if any zone code
                // appears anywhere in it.
                if (!availableZones.Any(s => dbName.Contains(s)))
                {
                    return;
                }
                App.SetDatabase(dbName, false);
                // A database whose version does not match the minimum supported version is deleted
                // instead of opened.
                if(!App.IsExistingLocalDbVersionMatchesMinimumDbVersion())
                {
                    DependencyService.Get<ISQLite>().DeleteFileIfExists(dbName);
                    return;
                }

                var login = App.Database.GetLogInContext();
                if (login == null || string.IsNullOrWhiteSpace(login.LoggedInZoneCode))
                {
                    return;
                }

                App.IsGPSSupported = login.IsGPSSupported.HasValue && login.IsGPSSupported.Value;
                Device.BeginInvokeOnMainThread(() =>
                {
                    var navigation = Application.Current.MainPage.Navigation;
                    if (CommonHelper.UserDetails.IsTempUser)
                    {
                        ValidateTempUser(navigation);
                    }
                    else
                    {
                        navigation.InsertPageBefore(new Views.HomePage(), navigation.NavigationStack[0]);
                        // On UWP the stack is emptied one pop at a time until only the inserted
                        // home page remains. Other platforms pop to root in a single call.
                        if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.UWP)
                        {
                            while (navigation.NavigationStack.Count > 1)
                            {
                                navigation.PopAsync();
                            }
                        }
                        else
                        {
                            navigation.PopToRootAsync();
                        }
                    }

                });
                // Unlike the online path, this check also runs for temporary users. It is called
                // on this thread right after the navigation is queued.
                CommonHelper.IsFolderAccessGranted();
            }
            catch (Exception exception)
            {
                Logger.AddRecordToLog($"Error occurred in {nameof(OfflineLogin)}. Error: {exception}");
                throw;
            }
        }

        /// <summary>
        /// Only Android temporary users get in: the time tracking calendar page becomes the root
        /// and true is returned. Elsewhere an alert is started without being awaited and false is
        /// returned. Both paths hide the busy indicator.
        /// </summary>
        private static bool ValidateTempUser(INavigation currentNavigation)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                var viewModel = new TimeTrackingViewModel();
                var page = new Views.TimeTracking.TimeTrackingCalenderViewAndroidPage();
                page.BindingContext = viewModel;

                currentNavigation.InsertPageBefore(page, currentNavigation.NavigationStack[0]);
                currentNavigation.PopToRootAsync();

                App.HideBusyIndicator();
                return true;
            }
            else
            {
                App.HideBusyIndicator();
                App.ShowAlert(Messages.UwpTempUserLoginErrorMessage);
                return false;
            }
        }

        /// <summary>
        /// A response without application settings is a failed login. The message is then the
        /// generic failure for no response, the server's Successmessage prefixed with an asterisk,
        /// or InvalidUser. The response is always returned so that LoginTaskComplete can repeat the
        /// check.
        /// </summary>
        private async Task<LoginResultContext> ValidateUserCredentials(LoginViewModel loginViewModel)
        {
            var result = await InternalValidateCredentials(loginViewModel.UserName, loginViewModel.Password);
            if(result?.ApplicationSettings != null)
            {
                try
                {
                    // The zone comes from the login form, not from the server, and is set before
                    // the database names are derived from result.
                    result.LoggedInZoneCode = loginViewModel.LoginZone.ApplicationZoneCode;
                    // A database file with a fixed name and the user-specific one are both deleted
                    // before the zone-specific database is set up and opened.
                    DependencyService.Get<ISQLite>().DeleteFileIfExists("FensaRexSQLite.db3");
                    var dbName = CommonHelper.GetUserSpecificDatabaseName(result);
                    DependencyService.Get<ISQLite>().DeleteFileIfExists(dbName);

                    App.SetUserSpecificDatabase(result);
                    var newDbName = CommonHelper.GetUserZoneSpecificDatabaseName(result);

                    App.SetDatabase(newDbName, true);

                    App.SetUserLoginZone(result.LoggedInZoneCode);
                    // OfflineLogin reads this name to reopen the database, and LogoutCommand
                    // clears it.
                    CommonHelper.PutStringToAppProperties("LastLoggedInDbName", newDbName);

                    // The settings table is always emptied, but it is refilled from the response
                    // only when CommonHelper.ApplicationSettingData holds no entries; null counts
                    // as empty.
                    App.Database.DeleteAllData<ApplicationSettingModel>();
                    if (!(CommonHelper.ApplicationSettingData?.Any() == true))
                    {
                        foreach (var setting in result.ApplicationSettings)
                        {
                            ApplicationSettingModel model = new ApplicationSettingModel
                            {
                                ApplicationSettingId = setting.ApplicationSettingId,
                                FieldCode = setting.FieldCode,
                                IsEditable = setting.IsEditable,
                                Description = setting.Description,
                                TypeOfValue = setting.TypeOfValue,
                                Value = setting.Value
                            };
                            App.Database.InsertDataApplicationSettingModel(model);
                        }
                    }

                    CommonHelper.PutStringToAppProperties("UserName", loginViewModel.UserName);
                    // LoginTaskComplete reads TokenId back when it builds the user record.
                    // SavePropertiesAsync persists both values.
                    CommonHelper.PutStringToAppProperties("TokenId", result.Token.ToString());
                    await Application.Current.SavePropertiesAsync();
                }
                catch (Exception exception)
                {
                    // Rethrowing faults the task, and LoginTaskComplete then reports a failed
                    // login.
                    Logger.AddRecordToLog($"Error occurred in {nameof(ValidateUserCredentials)}. Error: {exception}");
                    throw;
                }
            }
            else
            {
                var errorMessage = Messages.LogInFailedMessage;
                if (result != null)
                {
                    errorMessage = !string.IsNullOrEmpty(result.Successmessage) ? $"* {result.Successmessage}" : Messages.InvalidUser;
                }

                loginViewModel.ErrorMessage = errorMessage;
            }

            return result;
        }

        /// <summary>
        /// The credentials go into a SearchContext together with the device id and an empty Guid.
        /// It is serialised to a JSON string and sent as the single element of a JSON array, and
        /// the parsed response is returned.
        /// </summary>
        async Task<LoginResultContext> InternalValidateCredentials(string userName, string password)
        {
            var search = new SearchContext(userName, App.DeviceId, Guid.Empty)
            {
                Password = password,
            };

            var jsonDataArray = new JArray
            {
                JsonConvert.SerializeObject(search),
            };

            var url = Constants.UriPath.LogInUser;
            var webClient = new BELRAVELWebClient();
            return await webClient.PostDetails<LoginResultContext>(url, jsonDataArray);
        }

        internal static class Messages
        {
            public const string LogInFailedMessage = "Login failed, Please try again.";
            public const string LogInMessage = "Please enter username and password";
            public const string InvalidUser = "You do not belong to the correct user group. Please contact app_admins@support.example";
            public const string PermissionError = "Phone Permission is not granted.";
            public const string UwpTempUserLoginErrorMessage = "You do not have access to this App. Please login to eSM Mobile Application";
            public const string SelectZone = "Please select zone to login.";
        }
    }
}
