/*
 * Reads typed values out of a JObject request payload and builds JSON reply strings. Each reader
 * returns null, a fallback or an empty array instead of throwing when a key is missing or holds
 * the wrong token type. Failure gives error replies one shape: success false, the optional action
 * and the error text.
 */
using Grasshopper.Kernel.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using System;

namespace App.Serialization
{
    /// <summary>
    /// Small JSON helpers shared by handler services.
    /// </summary>
    internal static class JsonArgs
    {
        public static string Serialize(object obj)
            => JsonConvert.SerializeObject(obj);

        public static string Failure(string message, string? action = null)
            => JsonConvert.SerializeObject(new { success = false, action, error = message });

        /// <summary>
        /// Only a JSON string token counts, so a numeric value such as 5 yields null here rather
        /// than "5".
        /// </summary>
        public static string? GetString(JObject p, string key)
            => (p[key] is JToken t && t.Type == JTokenType.String) ? p[key]!.ToString() : null;

        public static double? GetDouble(JObject p, string key)
        {
            var t = p[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
                return t.Value<double>();
            // A string token such as "2.5" still yields 2.5 through double.TryParse. A boolean or
            // other text that does not parse falls through to null.
            if (double.TryParse(t.ToString(), out var d)) return d;
            return null;
        }

        public static int? GetInt(JObject p, string key)
        {
            var d = GetDouble(p, key);
            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2. Numeric
            // strings are accepted because parsing goes through GetDouble.
            return d.HasValue ? (int)d.Value : null;
        }

        public static bool GetBool(JObject p, string key, bool fallback = false)
        {
            var t = p[key];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            // Only a real JSON boolean is read. The string "true" or the number 1 returns the
            // fallback.
            return t.Type switch
            {
                JTokenType.Boolean => t.Value<bool>(),
                _ => fallback,
            };
        }

        public static string[] GetStringArray(JObject p, string key)
        {
            // A missing key or a non-array value gives an empty array, never null.
            if (p[key] is not JArray arr) return Array.Empty<string>();
            var result = new string[arr.Count];
            for (int i = 0; i < arr.Count; i++)
                result[i] = arr[i]?.ToString() ?? string.Empty;
            return result;
        }
    }
}
