/*
 * Turns objects into JSON strings with Newtonsoft.Json and reads typed values out of a JObject by
 * key. The readers return null, or a caller-given default for booleans, when a key is missing or
 * holds the wrong kind of token, so they do not throw for those cases. GetInt builds on
 * GetDouble's parsing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Json
{
    internal static class JsonHelpers
    {
        /// <summary>
        /// Serialize object to a JSON data string
        /// </summary>
        /// <param name="debugData">Data to send to MCP</param>
        public static string Serialize(object debugData)
        {
            return JsonConvert.SerializeObject(debugData);
        }

        /// <summary>
        /// Serialize object to a JSON debug string
        /// </summary>
        /// <param name="debugLog">Debug String</param>
        /// <param name="action"></param>
        public static string SerializeAction(string debugLog, string? action = null)
        {
            // The anonymous object serializes its properties in declared order with isJson fixed
            // to false, so SerializeAction("hi") gives {"isJson":false,"action":null,"log":"hi"}
            // under default settings.
            return JsonConvert.SerializeObject(
                new
                {
                    isJson = false,
                    action,
                    log = debugLog
                }
            );
        }
        // Add input parameter check function
        public static string? GetString(JObject input, string key)
        {
            // Only a string token counts: a key holding the number 5 returns null rather than "5",
            // and a missing key returns null through the null-conditional.
            if (input[key]?.Type == JTokenType.String)
            {
                return input[key]!.ToString();
            }

            return null;
        }

        public static double? GetDouble(JObject input, string key)
        {
            var value = input[key];

            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
            {
                return value.Value<double>();
            }

            // Non-numeric tokens are parsed from their text with the current culture, so "3.5"
            // yields 3.5 while true or an object yields null.
            if (!double.TryParse(value.ToString(), out var numeric))
            {
                return null;
            }

            return numeric;
        }

        public static int? GetInt(JObject input, string key)
        {
            var numeric = GetDouble(input, key);
            if (!numeric.HasValue)
            {
                return null;
            }

            // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return (int)numeric!.Value;
        }

        public static bool GetBool(JObject input, string key, bool defaultValue = false)
        {
            var value = input[key];
            if (value == null || value.Type == JTokenType.Null)
            {
                return defaultValue;
            }

            if (value.Type == JTokenType.Boolean)
            {
                return value.Value<bool>();
            }

            // bool.TryParse ignores case, so "True" parses, but "1" or "yes" fall back to the
            // default.
            if (bool.TryParse(value.ToString(), out var parsed))
            {
                return parsed;
            }

            return defaultValue;
        }

        public static JToken? GetToken(JObject input, string key)
        {
            return input[key];
        }

        public static JObject? GetObject(JObject input, string key)
        {
            // Returns null both when the key is missing and when its value is not an object, such
            // as an array.
            return input[key] as JObject;
        }

        public static JArray? GetArray(JObject input, string key)
        {
            return input[key] as JArray;
        }
    }
}
