/*
 * Turns incoming JSON request fields into typed values and outgoing results into JSON strings for
 * the service classes. Readers take a parsed request object and a key. They return null, an empty
 * array or a caller-supplied fallback when the field is absent or the wrong shape, so callers
 * validate the result instead of catching exceptions. Ok and Error are the two output paths. The
 * block of one-line members at the end is a set of alternate names that forward to these same
 * helpers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace RhinoBridge;

/// <summary>
/// Small JSON helpers.
/// </summary>
internal static class ResultFactory
{
    /// <summary>
    /// Serializes the payload exactly as given and adds no success flag, so callers include success
    /// = true in their anonymous objects themselves.
    /// </summary>
    public static string Ok(object payload)
    {
        return JsonConvert.SerializeObject(payload);
    }

    /// <summary>
    /// The action property is serialized even when null, so an error always carries the keys
    /// success, action and error.
    /// </summary>
    public static string Error(string message, string? action = null)
    {
        return JsonConvert.SerializeObject(new
        {
            success = false,
            action,
            error = message,
        });
    }

    /// <summary>
    /// Only a JSON string token counts. A number such as 5 or a boolean returns null rather than
    /// being converted to text.
    /// </summary>
    public static string? String(JObject root, string key)
    {
        return root[key]?.Type == JTokenType.String ? (string)root[key]! : null;
    }

    /// <summary>
    /// Accepts JSON numbers directly and falls back to parsing the token's text. So "2.5" sent as a
    /// string gives 2.5, while "abc" or a boolean gives null.
    /// </summary>
    public static double? Double(JObject root, string key)
    {
        var token = root[key];
        if (token is null || token.Type == JTokenType.Null)
        {
            return null;
        }

        if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
        {
            return (double)token;
        }

        // double.TryParse without a format provider uses the current culture's number format.
        return double.TryParse(token.ToString(), out var d) ? d : null;
    }

    /// <summary>
    /// Truncates toward zero through the cast, so 2.9 gives 2 and -2.9 gives -2. A missing or
    /// unparseable value stays null.
    /// </summary>
    public static int? Int(JObject root, string key)
    {
        var d = Double(root, key);
        return d.HasValue ? (int)d.Value : null;
    }

    /// <summary>
    /// Only a real JSON boolean is read. The string "true" or the number 1 yields the fallback.
    /// </summary>
    public static bool Bool(JObject root, string key, bool fallback = false)
    {
        return root[key]?.Type == JTokenType.Boolean ? (bool)root[key]! : fallback;
    }

    /// <summary>
    /// A missing key or a non-array value gives an empty array, which callers treat as "no ids
    /// given". Each element is converted with ToString, so nested objects become their JSON text.
    /// </summary>
    public static string[] StringArray(JObject root, string key)
    {
        if (root[key] is not JArray array)
        {
            return Array.Empty<string>();
        }

        var result = new string[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            result[i] = ((JToken?)array[i])?.ToString() ?? string.Empty;
        }

        return result;
    }

    /// <summary>
    /// A missing key or a non-object value returns the fallback, which is the origin by default.
    /// Absent coordinates become 0, so {"x":1} reads as (1,0,0). A coordinate that cannot convert
    /// to double makes Value&lt;double&gt; throw.
    /// </summary>
    public static Point3d Point(JObject root, string key, Point3d fallback = default)
    {
        if (root[key] is not JObject obj)
        {
            return fallback;
        }

        var x = obj["x"]?.Value<double>() ?? 0.0;
        var y = obj["y"]?.Value<double>() ?? 0.0;
        var z = obj["z"]?.Value<double>() ?? 0.0;
        return new Point3d(x, y, z);
    }

    public static Point3d[] PointArray(JObject root, string key)
    {
        if (root[key] is not JArray array)
        {
            return Array.Empty<Point3d>();
        }

        var points = new Point3d[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            // Non-object elements become the origin instead of being dropped, so each output index
            // matches its input index.
            var obj = ((JToken?)array[i]) as JObject;
            points[i] = obj is null
                ? Point3d.Origin
                : new Point3d(
                    obj["x"]?.Value<double>() ?? 0.0,
                    obj["y"]?.Value<double>() ?? 0.0,
                    obj["z"]?.Value<double>() ?? 0.0
                );
        }

        return points;
    }

    // The names the services call, each the helper above that does the job.
    public static string Err(string message, string? action = null) => Error(message, action);
    public static string Fail(string message, string? action = null) => Error(message, action);
    public static string ToJson(object payload) => Ok(payload);
    public static string Normalize(object payload) => Ok(payload);
    public static string Serialize(object payload) => Ok(payload);
    public static string? GetString(JObject root, string key) => String(root, key);
    public static string? Str(JObject root, string key) => String(root, key);
    public static string? Optional(JObject root, string key) => String(root, key);
    /// <summary>
    /// These Optional overloads differ only by the type of the third argument, which selects the
    /// bool, point or string reader.
    /// </summary>
    public static bool Optional(JObject root, string key, bool fallback) => Bool(root, key, fallback);
    public static Point3d Optional(JObject root, string key, Point3d fallback) => Point(root, key, fallback);
    public static double? GetDouble(JObject root, string key) => Double(root, key);
    public static int? GetInt(JObject root, string key) => Int(root, key);
    public static int? OptionalInt(JObject root, string key) => Int(root, key);
    public static bool GetBool(JObject root, string key, bool fallback = false) => Bool(root, key, fallback);
    public static string[] GetStringArray(JObject root, string key) => StringArray(root, key);
    public static string[] CollectStringArray(JObject root, string key) => StringArray(root, key);
    public static string[] ParseStringArray(JObject root, string key) => StringArray(root, key);
    public static string[] OptionalStringArray(JObject root, string key) => StringArray(root, key);
    public static Point3d GetPoint3d(JObject root, string key, Point3d fallback = default) => Point(root, key, fallback);
    public static Point3d Pt3(JObject root, string key) => Point(root, key);
    public static Point3d[] GetPoint3dArray(JObject root, string key) => PointArray(root, key);
    public static Point3d[] ParseArrayPts(JObject root, string key) => PointArray(root, key);
    /// <summary>
    /// Copies the array into a new list, so the caller can modify it.
    /// </summary>
    public static System.Collections.Generic.List<Point3d> GetPoint3dList(JObject root, string key) => new System.Collections.Generic.List<Point3d>(PointArray(root, key));
}
