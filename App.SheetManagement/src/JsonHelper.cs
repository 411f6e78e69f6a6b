/*
 * Thin Newtonsoft.Json wrappers that serialize responses and read top-level fields from a parsed
 * request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.SheetManagement;

internal static class JsonHelper
{
    public static string SerializeObject(object? value)
    {
        return JsonConvert.SerializeObject(value);
    }

    public static string SerializeResult(string? error)
    {
        // The result always has success false, e.g. {"success":false,"error":"x"}.
        return JsonConvert.SerializeObject(new { success = false, error = error });
    }

    public static string? GetJsonValue(JObject json, string key)
    {
        // A missing key yields null, and any present token is returned as its ToString text.
        return json.TryGetValue(key, out var token) ? token.ToString() : null;
    }
}
