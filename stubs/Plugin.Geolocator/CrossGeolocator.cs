// Stand-in for the Xam.Plugin.Geolocator package: CrossGeolocator.Current answers from the
// environment variable FENSAREX_GPS ("lat,lon", invariant culture), read at each call. Unset or
// unreadable means location is off and no position is found.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        private static readonly IGeolocator Instance = new GeolocatorImplementation();

        public static IGeolocator Current => Instance;
    }

    internal sealed class GeolocatorImplementation : IGeolocator
    {
        public double DesiredAccuracy { get; set; } = 100;

        public bool IsGeolocationEnabled => ReadDevicePosition() != null;

        /// <summary>
        /// The timeout is ignored and the task is already complete, whereas the plugin waits for a
        /// fix up to the timeout; DesiredAccuracy also has no effect on what comes back.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null)
        {
            return Task.FromResult(ReadDevicePosition());
        }

        private static Position ReadDevicePosition()
        {
            var value = Environment.GetEnvironmentVariable("FENSAREX_GPS");
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var parts = value.Split(',');
            if (parts.Length != 2
                || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                return null;
            }

            return new Position(latitude, longitude);
        }
    }
}

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        /// <summary>Desired accuracy in metres.</summary>
        double DesiredAccuracy { get; set; }

        bool IsGeolocationEnabled { get; }

        Task<Position> GetPositionAsync(TimeSpan? timeout = null);
    }

    public class Position
    {
        public Position()
        {
        }

        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}
