/*
 * Json.NET wrappers: serialize replies, build {ok:false, action, text} errors, and read string
 * fields.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hosting
{
    internal static class JsonHelper
    {
        public static string Serialize(object o) => JsonConvert.SerializeObject(o);

        public static string SerializeError(string text, string? action = null)
            => JsonConvert.SerializeObject(new { ok = false, action, text });

        public static string? GetStringField(JObject o, string field)
        {
            var t = o[field];
            // Returns null for a missing field or a non-string value such as a number.
            return t != null && t.Type == JTokenType.String ? o[field]!.ToString() : null;
        }
    }
}
