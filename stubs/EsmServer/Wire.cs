// Stand-in for the eSM web service: JSON reading/writing as the app's client expects it
// (bodies are a bare object or a JSON array whose elements are JSON strings; dates carry no zone).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EsmServer
{
    internal static class Wire
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
            DateParseHandling = DateParseHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        private static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        public static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader);
            }
        }

        /// <summary>
        /// Splits a request body into its parts: a JSON array gives one part per element (string
        /// elements hold serialized JSON and are parsed again); any other body is one part.
        /// </summary>
        public static List<JToken> Parts(string body)
        {
            var parts = new List<JToken>();
            if (string.IsNullOrWhiteSpace(body))
            {
                return parts;
            }

            var root = Parse(body);
            foreach (var item in root is JArray array ? (IEnumerable<JToken>)array : new[] { root })
            {
                parts.Add(item.Type == JTokenType.String ? Parse((string)item) : item);
            }

            return parts;
        }

        public static T To<T>(JToken token) =>
            token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>(Serializer);

        public static T Deserialize<T>(string text) => To<T>(Parse(text));

        public static string Serialize(object value) => JsonConvert.SerializeObject(value, Settings);
    }
}
