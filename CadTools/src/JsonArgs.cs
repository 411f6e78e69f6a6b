using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    /// <summary>A point as the requests carry it: {"x","y"[,"z"]}.</summary>
    internal struct JsonPoint
    {
        public JsonPoint(double x, double y, double z = 0) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// Reads request arguments and writes replies. The handlers call the same readers by several
    /// names (GetString/TryGet/Str/AsString, ...); each name is kept as its callers use it.
    /// </summary>
    internal static class JsonArgs
    {
        // ----- replies ---------------------------------------------------------
        public static string Ok(object result) => JsonConvert.SerializeObject(result);
        public static string Error(string message, string action) => JsonConvert.SerializeObject(new { success = false, action, error = message });

        // ----- strings: null when absent or not a string -------------------------
        public static string GetString(JObject o, string key) => o?[key] is JToken t && t.Type == JTokenType.String ? (string)t : null;
        public static string TryGet(JObject o, string key) => GetString(o, key);
        public static string Str(JObject o, string key) => GetString(o, key);
        public static string AsString(JObject o, string key) => GetString(o, key);

        // ----- numbers: null when absent or not a number -------------------------
        public static double? GetDouble(JObject o, string key)
        {
            var t = o?[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return t.Value<double>();
            return double.TryParse(t.ToString(), out var d) ? d : (double?)null;
        }
        public static double? Num(JObject o, string key) => GetDouble(o, key);
        public static double? Dbl(JObject o, string key) => GetDouble(o, key);
        public static double? AsDouble(JObject o, string key) => GetDouble(o, key);

        public static int? GetInt(JObject o, string key) { var d = GetDouble(o, key); return d.HasValue ? (int)d.Value : (int?)null; }
        public static int? Int(JObject o, string key) => GetInt(o, key);

        // ----- booleans: the fallback unless a JSON true/false is given ----------
        public static bool GetBool(JObject o, string key, bool fallback)
        {
            var t = o?[key];
            return t != null && t.Type == JTokenType.Boolean ? t.Value<bool>() : fallback;
        }
        public static bool Bool(JObject o, string key, bool fallback) => GetBool(o, key, fallback);
        public static bool AsBool(JObject o, string key, bool fallback) => GetBool(o, key, fallback);

        // ----- points -------------------------------------------------------------
        public static JsonPoint? GetPoint(JObject o, string key) => ToPoint(o?[key]);
        public static JsonPoint? Pt(JObject o, string key) => GetPoint(o, key);
        public static JsonPoint? AsPoint(JObject o, string key) => GetPoint(o, key);

        /// <summary>The points of an array; entries that are not points are left out.</summary>
        public static JsonPoint[] GetPoints(JObject o, string key)
        {
            if (!(o?[key] is JArray arr)) return Array.Empty<JsonPoint>();
            var list = new System.Collections.Generic.List<JsonPoint>();
            foreach (var t in arr) { var p = ToPoint(t); if (p.HasValue) list.Add(p.Value); }
            return list.ToArray();
        }
        public static JsonPoint[] AsPointArray(JObject o, string key) => GetPoints(o, key);

        private static JsonPoint? ToPoint(JToken t)
        {
            if (!(t is JObject p)) return null;
            double? x = GetDouble(p, "x"), y = GetDouble(p, "y");
            if (!x.HasValue || !y.HasValue) return null;
            return new JsonPoint(x.Value, y.Value, GetDouble(p, "z") ?? 0);
        }

        // ----- string arrays: empty when absent ----------------------------------
        public static string[] GetStringArray(JObject o, string key)
        {
            if (!(o?[key] is JArray arr)) return Array.Empty<string>();
            var result = new string[arr.Count];
            for (int i = 0; i < arr.Count; i++) result[i] = arr[i]?.ToString() ?? string.Empty;
            return result;
        }
        public static string[] Arr(JObject o, string key) => GetStringArray(o, key);
        public static string[] AsStringArray(JObject o, string key) => GetStringArray(o, key);
    }
}
