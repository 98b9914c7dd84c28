/*
 * Thin wrappers over Newtonsoft.Json's JsonConvert. ToDictionary reads a flat JSON object into
 * string pairs.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace KDKTCourseLiving.Utils
{
    public static class JsonConverter
    {
        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize<T>(T value, JsonSerializerSettings settings)
        {
            return JsonConvert.SerializeObject(value, settings);
        }

        public static Dictionary<string, string> ToDictionary(string json)
        {
            return Deserialize<Dictionary<string, string>>(json);
        }
    }
}
