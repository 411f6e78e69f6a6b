/*
 * Shared JSON helpers over Newtonsoft.Json: plain serialization, a reply object shaped as an error
 * with success set to false, and a typed string lookup on a parsed object.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bridge
{
    /// <summary>统一序列化/读取 JSON 字段；Framed 传输由 MessageFraming 承担。</summary>
    internal static class JsonMessages
    {
        public static string SerializeJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string SerializeRequest(string message, string action = null)
        {
            return JsonConvert.SerializeObject(new { success = false, action, error = message });
        }

        public static string GetStringProperty(JObject jsonObj, string propertyName)
        {
            // Returns null both when the property is absent and when it holds a non-string token
            // such as a number or object.
            return jsonObj[propertyName]?.Type == JTokenType.String ? jsonObj[propertyName].ToString() : null;
        }
    }
}
