/*
 * Json.NET helpers for serializing responses, building failure objects and reading string-typed
 * properties from requests.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Support
{
    internal static class JsonHelper
    {
        public static string SerializeJson(object payload)
            => JsonConvert.SerializeObject(payload);

        public static string BuildFailureJson(string error, string action = null)
            => JsonConvert.SerializeObject(new { success = false, action, error });

        public static string GetStringProperty(JObject jo, string name)
        {
            var token = jo[name];
            // Non-string tokens, such as numbers or objects, give null rather than their text.
            return token != null && token.Type == JTokenType.String ? jo[name].ToString() : null;
        }
    }
}
