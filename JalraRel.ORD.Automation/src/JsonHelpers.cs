/*
 * Serializes replies to JSON and reads typed values from a request object. A missing key or a
 * value of the wrong JSON type gives null, a default or an empty array, so callers never see an
 * exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.ORD.Automation;

internal static class JsonHelpers
{
    public static string Ok(object payload) => JsonConvert.SerializeObject(payload);

    /// <summary>
    /// The action argument is optional; when it is left out, it is still written as a null action
    /// field next to ok=false and the message.
    /// </summary>
    public static string Fail(string message, string action = null)
        => JsonConvert.SerializeObject(new { ok = false, action, message });

    /// <summary>
    /// Only string tokens are returned, so a numeric value such as 5 gives null rather than "5".
    /// </summary>
    public static string GetString(JObject req, string key)
        => req[key] is { Type: JTokenType.String } ? req[key].ToString() : null;

    public static double? GetDouble(JObject req, string key)
    {
        var token = req[key];
        if (token == null || token.Type == JTokenType.Null)
            return null;
        // Non-numeric tokens are parsed from their text, so "12.5" gives 12.5, while "abc" or a
        // boolean gives null.
        if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)
        {
            if (!double.TryParse(token.ToString(), out var parsed))
                return null;
            return parsed;
        }

        return token.Value<double>();
    }

    public static bool GetBool(JObject req, string key, bool defaultValue = false)
    {
        var token = req[key];
        if (token == null || token.Type == JTokenType.Null)
            return defaultValue;
        // A string such as "true" is not accepted and falls back to the default.
        if (token.Type != JTokenType.Boolean)
            return defaultValue;
        return token.Value<bool>();
    }

    public static string[] GetStringArray(JObject req, string key)
    {
        if (req[key] is not JArray arr)
            return Array.Empty<string>();

        var result = new string[arr.Count];
        for (var i = 0; i < arr.Count; i++)
            result[i] = arr[i]?.ToString() ?? string.Empty;
        return result;
    }
}
