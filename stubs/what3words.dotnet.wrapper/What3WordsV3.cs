// Stand-in for the what3words.dotnet.wrapper package. The what3words service cannot be reached
// here, so ConvertTo3WA encodes the coordinates' grid cell (about 3 m x 3 m) into three words
// from the list shipped in words.txt: the first word comes from the cell's row, the second from
// its column (so neighbouring cells always differ), the third from a mix of both. The same cell
// always gives the same words. A blank api key fails with "InvalidKey", coordinates outside
// [-90, 90] x [-180, 180] with "BadCoordinates".
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using what3words.dotnet.wrapper.models;
using what3words.dotnet.wrapper.request;

namespace what3words.dotnet.wrapper
{
    public class What3WordsV3
    {
        private readonly string apiKey;

        public What3WordsV3(string apiKey)
        {
            this.apiKey = apiKey;
        }

        public ConvertTo3WARequest ConvertTo3WA(Coordinates coordinates)
        {
            return new ConvertTo3WARequest(apiKey, coordinates);
        }
    }

    /// <summary>The grid and the word list.</summary>
    internal static class ThreeWordGrid
    {
        private const double MetresPerDegree = 111320.0;
        private const double CellMetres = 3.0;
        private const double CellDegrees = CellMetres / MetresPerDegree;

        private static readonly Lazy<string[]> Words = new Lazy<string[]>(LoadWords);

        public static string Encode(double latitude, double longitude)
        {
            var words = Words.Value;
            var n = words.Length;

            // Rows are CellDegrees of latitude high; each row is cut into columns about
            // CellMetres wide at its centre latitude.
            var row = (long)Math.Floor((latitude + 90.0) / CellDegrees);
            var rowCentre = -90.0 + (row + 0.5) * CellDegrees;
            var columnDegrees = CellDegrees / Math.Max(Math.Cos(rowCentre * Math.PI / 180.0), 1e-4);
            var column = (long)Math.Floor((longitude + 180.0) / columnDegrees);

            // Multiplying by a number prime to n permutes the residues, so consecutive rows (and
            // columns) never share a word.
            var first = words[(int)(row * Step(389, n) % n)];
            var second = words[(int)(column * Step(523, n) % n)];
            var third = words[(int)(Mix(row, column) % (ulong)n)];
            return first + "." + second + "." + third;
        }

        private static long Step(long candidate, int n)
        {
            while (Gcd(candidate, n) != 1)
            {
                candidate++;
            }
            return candidate;
        }

        private static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);

        private static ulong Mix(long row, long column)
        {
            unchecked
            {
                var z = (ulong)row * 0x9E3779B97F4A7C15UL ^ (ulong)column * 0xC2B2AE3D27D4EB4FUL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        private static string[] LoadWords()
        {
            var list = new List<string>();
            using (var stream = typeof(ThreeWordGrid).Assembly.GetManifestResourceStream("what3words.dotnet.wrapper.words.txt"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length > 0)
                    {
                        list.Add(line);
                    }
                }
            }
            return list.ToArray();
        }
    }
}

namespace what3words.dotnet.wrapper.request
{
    using what3words.dotnet.wrapper.response;

    public class ConvertTo3WARequest
    {
        private readonly string apiKey;
        private readonly Coordinates coordinates;

        internal ConvertTo3WARequest(string apiKey, Coordinates coordinates)
        {
            this.apiKey = apiKey;
            this.coordinates = coordinates;
        }

        public Task<APIResponse<Address>> RequestAsync()
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return Task.FromResult(APIResponse<Address>.Failed("InvalidKey", "Invalid API key", "Authentication failed; the API key is missing or invalid."));
            }

            if (coordinates == null
                || double.IsNaN(coordinates.Lat) || coordinates.Lat < -90 || coordinates.Lat > 90
                || double.IsNaN(coordinates.Lng) || coordinates.Lng < -180 || coordinates.Lng > 180)
            {
                return Task.FromResult(APIResponse<Address>.Failed("BadCoordinates", "Invalid coordinates", "Latitude must be within [-90, 90] and longitude within [-180, 180]."));
            }

            // The eastern edge is the same meridian as the western one.
            var longitude = coordinates.Lng >= 180 ? -180 : coordinates.Lng;
            var address = new Address
            {
                Words = ThreeWordGrid.Encode(coordinates.Lat, longitude),
                Coordinates = coordinates,
            };
            return Task.FromResult(new APIResponse<Address>(address));
        }
    }
}

namespace what3words.dotnet.wrapper.models
{
    public class Coordinates
    {
        public Coordinates(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public double Lat { get; }

        public double Lng { get; }
    }

    public class Address
    {
        public string Words { get; set; }

        public Coordinates Coordinates { get; set; }
    }
}

namespace what3words.dotnet.wrapper.response
{
    public class APIResponse<T>
    {
        internal APIResponse(T data)
        {
            Data = data;
        }

        private APIResponse(APIError error)
        {
            Error = error;
        }

        internal static APIResponse<T> Failed(string code, string error, string message)
        {
            return new APIResponse<T>(new APIError { Code = code, Error = error, Message = message });
        }

        public bool IsSuccessful => Error == null;

        public T Data { get; }

        public APIError Error { get; }
    }

    public class APIError
    {
        public string Code { get; internal set; }

        public string Error { get; internal set; }

        public string Message { get; internal set; }
    }
}
