/*
 * Request context for service calls. It takes the user, device and token in its constructor and
 * has optional codes, fields and a password set afterwards. Platform, app version, database name
 * and user zone are read from the device and App when accessed, not stored.
 */
using System;
using Xamarin.Forms;

namespace FensaRex.DataContext.Models
{
    public class SearchContext
    {
        private string platform;

        /// <summary>
        /// Defaults to App's minimum at construction and can be overwritten afterwards.
        /// </summary>
        public int MinimumSupportedLocalDatabaseVersion { get; set; } = App.MinimumSupportedLocalDatabaseVersion;

        public SearchContext(string userName, string deviceId, Guid tokenId)
        {
            this.UserName = userName;
            this.DeviceId = deviceId;
            this.TokenId = tokenId;
        }

        public string UserName { get; set; }
        public string DeviceId { get; set; }
        public string Password { get; set; }
        public string ActivityCode { get; set; }
        public string[] ActivityCodes { get; set; }
        public string[] FieldsToUpdate { get; set; }
        public Guid TokenId { get; set; }

        /// <summary>
        /// Computed on first read and then cached in the field: Android gives "Android", and any
        /// other runtime platform gives "UWP"; there is no setter.
        /// </summary>
        public string Platform
        {
            get
            {
                if (string.IsNullOrEmpty(platform))
                {
                    if (Device.RuntimePlatform == Device.Android)
                    {
                        platform = "Android";
                    }
                    else
                        platform = "UWP";
                }
                return platform;
            }
        }

        public string StudyCode { get; set; }
        public string AppVersion 
        { 
            get
            {
                // Read from Xamarin.Essentials on every access, so it always reflects the
                // installed app.
                return Xamarin.Essentials.AppInfo.VersionString;
            }
        }

        public string MobileDatabaseName 
        { 
            get
            {
                // Asked of App on each read, so it follows whichever database is current at the
                // time.
                return App.GetCurrentDatabaseName();
            }
        }

        public string UserZone
        {
            get
            {
                return App.GetUserLoginZone();
            }
        }
    }
}
