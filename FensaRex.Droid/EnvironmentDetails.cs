/*
 * Supplies the Android side of IEnvironment: the logged-in user and the application settings, both
 * loaded lazily from App.Database and cached, plus the default shared preferences, the platform
 * file separator, MIME lookup and a device identifier. The caches are static fields, so every
 * instance shares them until ResetApplicationDataForMultiUserLogin clears them; the next read then
 * reloads from the database.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Telephony;
using Android.Webkit;
using Java.IO;
using FensaRex.Contracts;
using FensaRex.DataContext.Models;

namespace FensaRex.Droid
{
    public class EnvironmentDetails : IEnvironment
    {
        /// <summary>
        /// Static, so the cached user is shared by all instances and survives until reset.
        /// </summary>
        private static User _userDetails;
        private static ISharedPreferences _preferences;
        private static IEnumerable<ApplicationSettingModel> _applicationSettingData;
        private static LoginResultContext _loginResultContext;

        public User UserDetails
        {
            get
            {
                // The user is resolved in two steps: the login context is fetched once (only while
                // App.Database exists), then the user is looked up from it; with no context the
                // property returns null and tries again on the next read.
                if (_userDetails == null)
                {
                    if (App.Database != null && _loginResultContext == null)
                    {
                        _loginResultContext = App.Database.GetLogInContext();
                    }

                    if (_loginResultContext != null)
                    {
                        _userDetails = App.Database.GetDataUserByLoginContext(_loginResultContext);
                    }
                }

                return _userDetails;
            }
        }
        public ISharedPreferences Preferences
        {
            get
            {
                // Fetched anew on every read, so the static field only keeps the last value
                // returned.
                _preferences = PreferenceManager.GetDefaultSharedPreferences(global::Android.App.Application.Context);
                return _preferences;
            }
        }

        public IEnumerable<ApplicationSettingModel> ApplicationSettingData
        {
            get
            {
                // Loaded on first access only; later reads return the cached sequence until a
                // reset.
                if (_applicationSettingData == null)
                {
                    _applicationSettingData = App.Database.GetDataApplicationSettingModels();
                }

                return _applicationSettingData;
            }
        }

        public string FileSeparator
        {
            get
            {
                return File.Separator;
            }
        }

        public User GetLoggedInUserDetails()
        {
            return this.UserDetails;
        }

        public string GetMimeTypeExtension(string extension)
        {
            return MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
        }

        public string GetUniqueId()
        {
            // On Android 10 (Q) and later this returns the lower-cased Android ID; on earlier
            // versions it returns the IMEI from TelephonyManager.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
            {
                return Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId).ToLower();
            }
            else
            {
                var telephonyManager = (TelephonyManager)(Android.App.Application.Context.ApplicationContext.GetSystemService(Context.TelephonyService));
                return telephonyManager.Imei;
            }
        }

        /// <summary>
        /// Clears every static cache so the next reads load the newly logged-in user's data.
        /// </summary>
        public void ResetApplicationDataForMultiUserLogin()
        {
            _applicationSettingData = null;
            _userDetails = null;
            _preferences = null;
            _loginResultContext = null;
        }
    }
}
