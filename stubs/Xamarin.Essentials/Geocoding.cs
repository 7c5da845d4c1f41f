// Stand-in for Xamarin.Essentials Geocoding, Location and Placemark: reverse geocoding answers
// from a small list of real towns shipped here, the nearest (great-circle distance) first, at
// most five.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Geocoding
    {
        private const int MaximumResults = 5;

        // Locality, postal code, sub-admin area, admin area, country, latitude, longitude.
        private static readonly Town[] Towns =
        {
            new Town("Harpenden", "AL5", "Hertfordshire", "England", "United Kingdom", 51.8150, -0.3560),
            new Town("Cambridge", "CB2", "Cambridgeshire", "England", "United Kingdom", 52.2053, 0.1218),
            new Town("Norwich", "NR2", "Norfolk", "England", "United Kingdom", 52.6309, 1.2974),
            new Town("Bracknell", "RG12", "Bracknell Forest", "England", "United Kingdom", 51.4160, -0.7540),
            new Town("Basel", "4051", "Basel", "Basel-Stadt", "Switzerland", 47.5596, 7.5886),
            new Town("Wageningen", "6708", "Wageningen", "Gelderland", "Netherlands", 51.9692, 5.6654),
            new Town("Leuven", "3000", "Leuven", "Flemish Brabant", "Belgium", 50.8798, 4.7005),
            new Town("Monheim am Rhein", "40789", "Mettmann", "North Rhine-Westphalia", "Germany", 51.0917, 6.8873),
            new Town("Frankfurt am Main", "60311", "Frankfurt am Main", "Hesse", "Germany", 50.1109, 8.6821),
            new Town("Lyon", "69001", "Rhône", "Auvergne-Rhône-Alpes", "France", 45.7640, 4.8357),
            new Town("Toulouse", "31000", "Haute-Garonne", "Occitanie", "France", 43.6047, 1.4442),
            new Town("Bologna", "40121", "Bologna", "Emilia-Romagna", "Italy", 44.4949, 11.3426),
            new Town("Sevilla", "41001", "Sevilla", "Andalucía", "Spain", 37.3891, -5.9845),
            new Town("Aarhus", "8000", "Aarhus Municipality", "Central Denmark Region", "Denmark", 56.1629, 10.2039),
            new Town("Ames", "50010", "Story County", "Iowa", "United States", 42.0308, -93.6319),
            new Town("Davis", "95616", "Yolo County", "California", "United States", 38.5449, -121.7405),
            new Town("Raleigh", "27601", "Wake County", "North Carolina", "United States", 35.7796, -78.6382),
            new Town("Guelph", "N1G", "Wellington County", "Ontario", "Canada", 43.5448, -80.2482),
        };

        /// <summary>
        /// Results always come from the fixed Towns list, so any coordinate, even one far out at
        /// sea, yields five placemarks, while the platform geocoder answers from its own data and
        /// may return none.
        /// </summary>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            IEnumerable<Placemark> placemarks = Towns
                .OrderBy(t => DistanceKm(latitude, longitude, t.Latitude, t.Longitude))
                .Take(MaximumResults)
                .Select(t => t.ToPlacemark())
                .ToList();
            return Task.FromResult(placemarks);
        }

        private static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
        {
            const double EarthRadiusKm = 6371.0;
            double ToRadians(double degrees) => degrees * Math.PI / 180.0;
            var dLat = ToRadians(lat2 - lat1);
            var dLon = ToRadians(lon2 - lon1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * EarthRadiusKm * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));
        }

        private sealed class Town
        {
            public Town(string locality, string postalCode, string subAdminArea, string adminArea, string country, double latitude, double longitude)
            {
                Locality = locality;
                PostalCode = postalCode;
                SubAdminArea = subAdminArea;
                AdminArea = adminArea;
                Country = country;
                Latitude = latitude;
                Longitude = longitude;
            }

            public string Locality { get; }
            public string PostalCode { get; }
            public string SubAdminArea { get; }
            public string AdminArea { get; }
            public string Country { get; }
            public double Latitude { get; }
            public double Longitude { get; }

            public Placemark ToPlacemark() => new Placemark
            {
                Location = new Location(Latitude, Longitude),
                FeatureName = Locality,
                Locality = Locality,
                PostalCode = PostalCode,
                SubAdminArea = SubAdminArea,
                AdminArea = AdminArea,
                CountryName = Country,
            };
        }
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    /// <summary>
    /// Lacks the CountryCode, Thoroughfare and SubThoroughfare that the Xamarin.Essentials
    /// Placemark offers, and SubLocality is never filled in by this stub.
    /// </summary>
    public class Placemark
    {
        public Location Location { get; set; }

        public string FeatureName { get; set; }

        public string PostalCode { get; set; }

        public string SubLocality { get; set; }

        public string Locality { get; set; }

        public string SubAdminArea { get; set; }

        public string AdminArea { get; set; }

        public string CountryName { get; set; }
    }
}
