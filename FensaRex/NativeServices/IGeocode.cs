/*
 * Platform location contract: placemarks for a latitude and longitude, a location lookup, and an
 * asynchronous permission check.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace FensaRex.NativeServices
{
    public interface IGeocode
    {
        Task<IEnumerable<Placemark>> PlatformGetPlacemarksAsync(double lat, double lon);
        Task<Location> PlatformGetLocationsAsync();
        Task<bool> CheckLocationPermission();
    }
}
