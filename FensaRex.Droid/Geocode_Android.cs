using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Geolocator;
using FensaRex.NativeServices;
using Xamarin.Essentials;

namespace FensaRex.Droid
{
    /// <summary>
    /// Position, reverse geocoding and the location permission on Android.
    /// </summary>
    public class Geocode_Android : IGeocode
    {
        public Task<IEnumerable<Placemark>> PlatformGetPlacemarksAsync(double lat, double lon)
        {
            return Geocoding.GetPlacemarksAsync(lat, lon);
        }

        /// <summary>
        /// The device position, or null when none could be had within 30 seconds.
        /// </summary>
        public async Task<Location> PlatformGetLocationsAsync()
        {
            var position = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(30));
            return position == null ? null : new Location(position.Latitude, position.Longitude);
        }

        /// <summary>
        /// Asks for the permission when it is not yet granted; true once granted.
        /// </summary>
        public async Task<bool> CheckLocationPermission()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            return status == PermissionStatus.Granted;
        }
    }
}
