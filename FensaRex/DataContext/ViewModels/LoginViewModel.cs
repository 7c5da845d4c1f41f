/*
 * Holds the login form state: user name, password, error message and the chosen application zone,
 * plus the login and forgot-password commands. The zone list comes from App, and the zone used
 * last time is restored from app properties when the view model is created. Choosing a zone saves
 * its code and applies it to the app straight away. Each setter raises a change notification only
 * when the value actually changes.
 */
using FensaRex.Commands;
using FensaRex.DataContext.Models;
using FensaRex.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;

namespace FensaRex.DataContext.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        string userName;
        string password;
        string errorMessage;
        List<ApplicationZone> applicationZones;
        ApplicationZone loginZone;
        string version;

        public LoginViewModel()
        {
            LoginCommand = new LoginCommand();
            ForgetPasswordCommand = new ForgetPasswordCommand();

            applicationZones = App.ApplicationZones;

            // LoginZone is set through its property, so the restored zone is saved and applied to
            // App again. If the stored code matches no zone, the lookup returns null, which equals
            // the unset field, so the setter does nothing.
            var lastLoggedInZone = CommonHelper.GetStringValueFromAppProperties(Constants.LastSelectedZone);
            if (!string.IsNullOrWhiteSpace(lastLoggedInZone))
            {
                // SingleOrDefault throws if two zones share the stored code.
                LoginZone = applicationZones.SingleOrDefault(x => x.ApplicationZoneCode == lastLoggedInZone);
            }
        }

        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                if (userName != value)
                {
                    userName = value;
                    NotifyPropertyChanged("UserName");
                }
            }
        }

        public string Password
        {
            get
            {
                return password;
            }

            set
            {
                if (password != value)
                {
                    password = value;
                    NotifyPropertyChanged("Password");
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                return errorMessage;
            }
            set
            {
                if (errorMessage != value)
                {
                    errorMessage = value;
                    NotifyPropertyChanged("ErrorMessage");
                }
            }
        }

        /// <summary>
        /// Built lazily on first read as Version followed by the app version, with
        /// App.CurrentEnvironment added in parentheses when it is not blank. A value assigned
        /// through the setter is returned as is, unless it is blank, in which case the text is
        /// rebuilt on the next read.
        /// </summary>
        public string Version
        {
            get
            {
                if (string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(App.CurrentEnvironment))
                {
                    version = $"Version {AppInfo.VersionString} ({App.CurrentEnvironment})";
                }
                else if (string.IsNullOrWhiteSpace(version))
                {
                    version = $"Version {AppInfo.VersionString}";
                }
                return version;
            }
            set { version = value; }
        }

        public ICommand LoginCommand { get; private set; }

        public ICommand ForgetPasswordCommand { get; private set; }

        public List<ApplicationZone> ApplicationZones
        {
            get
            {
                return applicationZones;
            }
        }

        public ApplicationZone LoginZone
        {
            get
            {
                return loginZone;
            }
            set
            {
                if (loginZone != value)
                {
                    loginZone = value;
                    // The code is stored under LastSelectedZone so the next LoginViewModel
                    // restores it. It is then passed to App.SetUserLoginZone.
                    CommonHelper.PutStringToAppProperties(Constants.LastSelectedZone, loginZone.ApplicationZoneCode);
                    App.SetUserLoginZone(loginZone.ApplicationZoneCode);
                    NotifyPropertyChanged(nameof(LoginZone));
                }
            }
        }
    }
}
