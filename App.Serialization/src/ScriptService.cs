using System;
using System.Drawing;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;

namespace App.Serialization
{
    /// <summary>
    /// Service for working with Script components (Python / C#).
    /// </summary>
    internal sealed class ScriptService
    {
        /// <summary>Processes a script request.</summary>
        public string Execute(JObject parameters, string action)
        {
            // "run_script" is the only action, matched case-insensitively.
            if (action.ToLowerInvariant() == "run_script") return RunScript(parameters);
            return JsonArgs.Failure($"ScriptService: unknown action '{action}'.", null);
        }

        /// <summary>Gets the active document.</summary>
        private GH_Document? GetActiveDocument() => Instances.ActiveCanvas?.Document;

        /// <summary>Adds (or updates) a Script component and runs its solution.
        ///
        /// Parameters:
        ///   id        — optional GUID of an existing Script component; if missing a new one is created
        ///   language  — "python" (default) or "csharp"
        ///   code      — the script source as a single string
        ///   x, y      — canvas position for newly created components (ignored if id supplied)
        ///
        /// Why we set code BEFORE running: the Python script source is stored on the component,
        /// not read from variables at run time.</summary>
        private string RunScript(JObject parameters)
        {
            var doc = GetActiveDocument();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.", null);

            string? code       = JsonArgs.GetString(parameters, "code");
            string? existingId = JsonArgs.GetString(parameters, "id");
            // The language is lower-cased. Any value other than "python" takes the C# path, both
            // for the proxy search and for the SetCode language tag.
            string  lang       = (JsonArgs.GetString(parameters, "language") ?? "python").ToLowerInvariant();
            // Defaults place new components at (200, 200). These coordinates are not used when an
            // id is supplied.
            double  x          = JsonArgs.GetDouble(parameters, "x") ?? 200.0;
            double  y          = JsonArgs.GetDouble(parameters, "y") ?? 200.0;

            if (string.IsNullOrEmpty(code)) return JsonArgs.Failure("'code' is required.", null);

            // ── Reuse existing component, if id supplied ──
            if (!string.IsNullOrEmpty(existingId))
            {
                if (!Guid.TryParse(existingId, out Guid gid))
                    return JsonArgs.Failure($"Invalid GUID: '{existingId}'.", null);
                var existing = doc.FindObject(gid, true);
                if (existing == null) return JsonArgs.Failure($"Component '{existingId}' not found.", null);

                // An existing object counts as a script only if one of the reflection routes
                // accepts the code; otherwise nothing is changed and the call fails.
                if (!TrySetScriptCode(existing, code, lang))
                    return JsonArgs.Failure(
                        $"Component '{existingId}' ({existing.GetType().Name}) does not appear to be a Script component.", null);

                doc.NewSolution(false);
                return JsonArgs.Serialize(new
                {
                    ok = true,
                    id = existingId,
                    message = $"Script updated on '{existing.NickName}'.",
                });
            }

            // ── Create new Python / C# Script component ──
            // GH registers them as different proxies depending on flavour. We pick the first
            // proxy whose Name contains one of the candidate names for the requested language.
            string[] candidates = lang == "python"
                ? new[] { "Python 3 Script", "GhPython Script", "Python Script" }
                : new[] { "C# Script", "CSharpScript", "C Sharp Script" };

            IGH_ObjectProxy? proxy = null;
            // Keywords are the outer loop, so an earlier keyword takes priority over proxy
            // registration order. Matching is by substring, ignoring case, so any proxy whose name
            // contains the keyword qualifies.
            foreach (var keyword in candidates)
            {
                foreach (var p in Instances.ComponentServer.ObjectProxies)
                {
                    if (p.Desc.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        proxy = p;
                        break;
                    }
                }
                if (proxy != null) break;
            }

            if (proxy == null) return JsonArgs.Failure(
                $"No {lang} Script component found. Install GhPython or the C# Script component.", null);

            var newObj = proxy.CreateInstance();
            if (newObj == null) return JsonArgs.Failure("Failed to create Script component instance.", null);

            // Attributes must be created before Pivot is set, because Attributes is not available
            // until then.
            newObj.CreateAttributes();
            newObj.Attributes.Pivot = new PointF((float)x, (float)y);
            // The object is added before its code is set. If no code member is found, the
            // component is removed from the document again and the call fails.
            doc.AddObject(newObj, false, int.MaxValue);
            if (!TrySetScriptCode(newObj, code, lang))
            {
                doc.RemoveObject(newObj, false);
                return JsonArgs.Failure(
                    $"Created component ({newObj.GetType().Name}) does not appear to be a Script component.", null);
            }
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                ok = true,
                id = newObj.InstanceGuid.ToString(),
                componentType = newObj.GetType().Name,
                message = $"Added {lang} Script component and executed.",
            });
        }

        /// <summary>Sets the source code on a Python or C# Script component via reflection.
        /// Tries a writable Script / Code property, then a SetCode(code, language) method,
        /// then a writable ScriptSource property. Returns true if the code was set.</summary>
        private static bool TrySetScriptCode(IGH_DocumentObject script, string? code, string lang)
        {
            var t = script.GetType();

            // Look for a writable `Script` or `Code` string property
            var scriptProp = t.GetProperty("Script") ?? t.GetProperty("Code");
            if (scriptProp != null && scriptProp.CanWrite)
            {
                // SetValue throws if the property found is not of a type that accepts a string.
                scriptProp.SetValue(script, code);
                return true;
            }

            // Fall back to a SetCode(code, language) method
            var setCode = t.GetMethod("SetCode", new[] { typeof(string), typeof(string) });
            if (setCode != null)
            {
                // Tags are "py3" for Python and "cs" for everything else, matching the lower-cased
                // language chosen in RunScript.
                string langTag = lang == "python" ? "py3" : "cs";
                setCode.Invoke(script, new object?[] { code, langTag });
                return true;
            }

            // Finally try a ScriptSource (string) property
            var sp = t.GetProperty("ScriptSource");
            if (sp != null && sp.CanWrite)
            {
                sp.SetValue(script, code);
                return true;
            }

            // Returns false when none of the three routes exist or are writable; nothing has been
            // changed on the object at that point.
            return false;
        }
    }
}
