/*
 * Reads and writes key/value user strings on document objects. Setting applies one key and value
 * to every listed object that resolves. Getting returns either one key's value or all user strings
 * of a single object. Both paths find objects by GUID in the active document and return JSON built
 * by ResultFactory.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoBridge
{
    /// <summary>Object user-text metadata: set + get. Routes by "action".</summary>
    internal sealed class UserTextService
    {
        public string Execute(JObject p, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "set_user_text": return SetUserText(p);
                case "get_user_text": return GetUserText(p);
                default:
                    return ResultFactory.Err("AttributesService: unknown action '" + action + "'.");
            }
        }

        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        private static string SetUserText(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var ids = ResultFactory.GetStringArray(p, "objectIds");
            var key = ResultFactory.GetString(p, "key");
            var value = ResultFactory.GetString(p, "value");

            if (string.IsNullOrEmpty(key)) return ResultFactory.Err("'key' is required.");

            // Unparsable or unknown ids are skipped, so count covers only the objects actually
            // updated; an empty id list still returns ok with a count of 0.
            int count = 0;
            foreach (var s in ids)
            {
                if (!Guid.TryParse(s, out var g)) continue;
                var obj = doc.Objects.FindId(g);
                if (obj == null) continue;
                // A null value is stored as an empty string, and CommitChanges writes the changed
                // attributes back to the document object.
                obj.Attributes.SetUserString(key, value ?? string.Empty);
                obj.CommitChanges();
                count++;
            }
            return ResultFactory.ToJson(new { ok = true, count, key, message = string.Format("Set user text '{0}' on {1} object(s).", key, count) });
        }

        private static string GetUserText(JObject p)
        {
            var doc = Doc; if (doc == null) return ResultFactory.Err("No active Rhino document.");
            var objectId = ResultFactory.GetString(p, "objectId");
            var key = ResultFactory.GetString(p, "key");

            if (string.IsNullOrEmpty(objectId) || !Guid.TryParse(objectId, out var g))
                return ResultFactory.Err("'objectId' is required and must be a valid GUID.");

            var obj = doc.Objects.FindId(g);
            if (obj == null) return ResultFactory.Err("Object '" + objectId + "' not found.");

            if (!string.IsNullOrEmpty(key))
            {
                // With a key, the value is returned just as GetUserString gives it, which can be
                // null when the key is absent.
                var value = obj.Attributes.GetUserString(key);
                return ResultFactory.ToJson(new { ok = true, objectId, key, value });
            }

            // No key → return ALL user strings as a dictionary.
            var all = new Dictionary<string, string>();
            var allUserStrings = obj.Attributes.GetUserStrings();
            foreach (var key2 in allUserStrings.AllKeys)
            {
                // Null keys are skipped and null values are reported as empty strings, so every
                // entry in the returned dictionary has a string value.
                if (key2 != null) all[key2] = allUserStrings[key2] ?? string.Empty;
            }
            return ResultFactory.ToJson(new { ok = true, objectId, userStrings = all });
        }
    }
}
