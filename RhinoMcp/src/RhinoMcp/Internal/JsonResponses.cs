using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// JSON envelope shared by the handler and the plug-in.
    /// </summary>
    internal static class JsonResponses
    {
        /// <summary>
        /// Serialize any object graph directly to JSON.
        /// </summary>
        public static String Serialize(Object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Failure envelope with optional action echo.
        /// </summary>
        public static String ErrorResponse(String message, String action = null)
        {
            return JsonConvert.SerializeObject(new FailureReply<Boolean, String, String>(false, action, message));
        }

        /// <summary>
        /// Extracts a string property from a JObject, or null.
        /// </summary>
        public static String GetStringValue(JObject json, String propertyName)
        {
            // Non-string tokens such as numbers or objects return null rather than being converted
            // to text.
            JToken token = json[propertyName];
            Boolean isString;
            if (token == null)
            {
                isString = false;
            }
            else
            {
                isString = token.Type == JTokenType.String;
            }
            if (!isString)
            {
                return null;
            }
            return json[propertyName].ToString();
        }
    }
}
