/*
 * Exposes a running Tekla Structures model to JSON callers. Each public method takes a parsed
 * JObject, or nothing, and opens a connection through Open. It then reads or changes model objects
 * and returns a serialized JSON string whose "success" field is set. Reads go through the model's
 * object selector or the UI selection. Writes set properties, then call Insert or Modify, then
 * CommitChanges. Parts are linked to external geometry by a GUID kept in a user-defined attribute,
 * which FindPartByRhinoGuid scans for so that GetBeamByGuid, PushBeam, CreateContourPlate,
 * DeleteObject and ValidateGeometry can find, update, replace or remove the matching part. Bad
 * input and failed lookups throw exceptions, while ValidateGeometry also collects rule problems
 * into its response.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Geometry3d;

namespace TeklaBridge;

/// <summary>
/// Static methods whose inputs and outputs are JSON strings.
///
/// Convention:
///   - Each method accepts a JSON payload and returns a JSON response.
///   - Response always has at least a "success" boolean field.
/// </summary>
internal static class ModelBridge
{
    /// <summary>
    /// Name of the attribute holding the external GUID. CreateBeam and CreateContourPlate write it
    /// and FindPartByRhinoGuid matches on it, so renaming it stops lookups of parts stamped under
    /// the old name.
    /// </summary>
    private const string RHINO_GUID_UDA = "ENAI_RHINO_GUID";

    /// <summary>
    /// Builds a fresh Model handle per call and checks the connection before any read or write. A
    /// closed model throws here, so the caller gets an exception instead of a JSON response.
    /// </summary>
    private static Tekla.Structures.Model.Model Open()
    {
        var model = new Tekla.Structures.Model.Model();
        if (!model.GetConnectionStatus())
            throw new InvalidOperationException("Tekla Structures is not running or the model is not open.");
        return model;
    }

    /// <summary>
    /// The numeric Tekla identifier as text; the identifier-taking methods parse it back with
    /// int.TryParse.
    /// </summary>
    private static string Id(ModelObject o) => o.Identifier.ID.ToString();
    /// <summary>
    /// Runtime class name, such as "Beam" or "ContourPlate", reported as objectType.
    /// </summary>
    private static string Kind(ModelObject o) => o.GetType().Name;

    private static object Brief(Part m) => new
    {
        identifier = Id(m),
        objectType = Kind(m),
        name = m.Name,
        profile = m.Profile.ProfileString,
        material = m.Material.MaterialString,
        @class = m.Class,
        finish = m.Finish,
    };

    /// <summary>
    /// Parts get the full summary; other objects, such as welds or bolt groups, get only identifier
    /// and kind.
    /// </summary>
    private static object BriefAny(ModelObject o) => o is Part p
        ? Brief(p)
        : new { identifier = Id(o), objectType = Kind(o) };

    /// <summary>
    /// Requires a JSON object but tolerates missing coordinates, so {"x":1000} becomes (1000, 0,
    /// 0). A null, array or number throws ArgumentException naming the field.
    /// </summary>
    private static Point ParsePoint(JToken? tok, string name)
    {
        if (tok == null || tok.Type != JTokenType.Object)
            throw new ArgumentException($"'{name}' is required and must be {{x,y,z}}.");
        var x = tok["x"]?.Value<double>() ?? 0;
        var y = tok["y"]?.Value<double>() ?? 0;
        var z = tok["z"]?.Value<double>() ?? 0;
        return new Point(x, y, z);
    }

    /// <summary>
    /// Plain x/y/z shape, which PushBeam round-trips through JObject.FromObject back into
    /// ParsePoint.
    /// </summary>
    private static object BriefPoint(Point p) => new { x = p.X, y = p.Y, z = p.Z };

    /// <summary>Find a Tekla part whose "ENAI_RHINO_GUID" UDA matches the given GUID (case-insensitive).</summary>
    private static Part? FindPartByRhinoGuid(Tekla.Structures.Model.Model model, string rhinoGuid)
    {
        // Linear scan of every beam, then every contour plate, reading the attribute until the
        // first match. Cost grows with model size, the first match wins when several parts share a
        // GUID, and other part kinds are never found.
        var selector = model.GetModelObjectSelector();
        foreach (var type in new[] { ModelObject.ModelObjectEnum.BEAM, ModelObject.ModelObjectEnum.CONTOURPLATE })
        {
            var iter = selector.GetAllObjectsWithType(type);
            while (iter.MoveNext())
            {
                if (iter.Current is Part p)
                {
                    // GetUserProperty fills value by ref and returns false when the attribute is
                    // absent. Both that result and the case-insensitive comparison must pass.
                    string value = "";
                    if (p.GetUserProperty(RHINO_GUID_UDA, ref value)
                        && string.Equals(value, rhinoGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        return p;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Find a Tekla beam whose "ENAI_RHINO_GUID" UDA matches the given GUID (case-insensitive).</summary>
    private static Beam? FindBeamByRhinoGuid(Tekla.Structures.Model.Model model, string rhinoGuid)
    {
        // A contour plate carrying the GUID yields null here, because the as cast rejects
        // non-beams.
        return FindPartByRhinoGuid(model, rhinoGuid) as Beam;
    }

    // ── GetModelInfo ──────────────────────────────────────────────────────
    // {} -> {"success":true,"modelName":"...","modelPath":"..."}

    public static string GetModelInfo()
    {
        // Open throws when no model is open, so a returned response means the connection was live.
        var model = Open();
        var info = model.GetInfo();
        return JsonConvert.SerializeObject(new
        {
            success = true,
            modelName = info.ModelName,
            modelPath = info.ModelPath,
        });
    }

    // ── GetSelectedObjects ────────────────────────────────────────────────
    // {} -> {"success":true,"count":N,"objects":[ {identifier, name, profile, material, class, objectType, ...} ]}

    public static string GetSelectedObjects()
    {
        // The handle is discarded; Open runs only for its connection check.
        var _ = Open();
        // The UI selector returns what the user currently has picked in Tekla, not the whole
        // model.
        var sel = new Tekla.Structures.Model.UI.ModelObjectSelector();
        ModelObjectEnumerator it = sel.GetSelectedObjects();
        var objs = new List<object>();
        while (it.MoveNext())
        {
            var o = it.Current;
            if (o == null) continue;
            objs.Add(BriefAny(o));
        }
        return JsonConvert.SerializeObject(new
        {
            success = true,
            count = objs.Count,
            objects = objs,
        });
    }

    // ── ListObjects ───────────────────────────────────────────────────────
    // { optional filter: objectType (string), name (substr), profile (substr), material (substr),
    //   class (string), phase (int), maxResults (int, default 100) }
    // -> {"success":true,"count":N,"objects":[...]}

    public static string ListObjects(JObject payload)
    {
        var model = Open();
        string? objectType = payload["objectType"]?.ToString();
        string? name = payload["name"]?.ToString();
        string? profile = payload["profile"]?.ToString();
        string? material = payload["material"]?.ToString();
        string? @class = payload["class"]?.ToString();
        // Phase filtering applies only to a JSON integer, so "2" or 2.0 leave phase null and the
        // filter off.
        int? phase = payload["phase"]?.Type == JTokenType.Integer
            ? payload["phase"]!.Value<int>()
            : (int?)null;
        // With a maxResults of 0 or below, the loop condition fails at once and the list stays
        // empty.
        int maxResults = payload["maxResults"]?.Value<int>() ?? 100;

        var sel = model.GetModelObjectSelector();
        // Matching is case-insensitive, and "boltgroup" maps to BOLT_ARRAY. Any other non-empty
        // string selects BEAM.
        ModelObject.ModelObjectEnum filter = objectType?.ToLowerInvariant() switch
        {
            "beam" => ModelObject.ModelObjectEnum.BEAM,
            "polybeam" => ModelObject.ModelObjectEnum.POLYBEAM,
            "contourplate" => ModelObject.ModelObjectEnum.CONTOURPLATE,
            "singlerebar" => ModelObject.ModelObjectEnum.SINGLEREBAR,
            "rebargroup" => ModelObject.ModelObjectEnum.REBARGROUP,
            "rebarmesh" => ModelObject.ModelObjectEnum.REBARMESH,
            "weld" => ModelObject.ModelObjectEnum.WELD,
            "boltgroup" => ModelObject.ModelObjectEnum.BOLT_ARRAY,
            _ => ModelObject.ModelObjectEnum.BEAM,
        };
        // The type filter is used only when objectType is non-empty; null or "" enumerates every
        // object.
        var it = string.IsNullOrEmpty(objectType) ? sel.GetAllObjects() : sel.GetAllObjectsWithType(filter);

        var results = new List<object>();
        // The limit counts kept items only, so filtered-out objects do not use up maxResults.
        while (it.MoveNext() && results.Count < maxResults)
        {
            var o = it.Current;
            if (o == null) continue;

            // Apply filters. Empty objectType returns everything; non-Part kinds (welds,
            // bolts) only carry an identifier/kind summary.
            if (o is Part p)
            {
                // Name, profile and material are case-insensitive substring tests, so "col"
                // matches "COLUMN".
                if (name != null && p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase).Equals(-1)) continue;
                if (profile != null && p.Profile.ProfileString.IndexOf(profile, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (material != null && p.Material.MaterialString.IndexOf(material, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Class is an exact, case-sensitive match, unlike the substring filters above.
                if (@class != null && !string.Equals(p.Class, @class, StringComparison.Ordinal)) continue;

                // The phase is read through an out parameter, and only when a phase filter was
                // given.
                if (phase.HasValue)
                {
                    var ph = new Phase();
                    p.GetPhase(out ph);
                    if (ph.PhaseNumber != phase.Value) continue;
                }

                results.Add(Brief(p));
            }
            else
            {
                // Non-part objects bypass every filter, so when no objectType is given they are
                // listed whatever name, profile or phase was asked for.
                results.Add(BriefAny(o));
            }
        }

        return JsonConvert.SerializeObject(new
        {
            success = true,
            count = results.Count,
            objects = results,
        });
    }

    // ── GetObjectDetails ──────────────────────────────────────────────────
    // { identifier (required), udaFilter (optional substring to limit returned UDAs) }
    // -> variable shape; see below.

    public static string GetObjectDetails(JObject payload)
    {
        var model = Open();
        // ToString accepts the identifier as a JSON string or number, so "12345" and 12345 both
        // work.
        string idStr = payload["identifier"]?.ToString() ?? throw new ArgumentException("'identifier' is required.");
        string? udaFilter = payload["udaFilter"]?.ToString();

        // A non-numeric identifier fails here, before any model lookup.
        if (!int.TryParse(idStr, out int raw))
            throw new ArgumentException($"Invalid identifier: '{idStr}'");
        // A null lookup result becomes a "not found" exception.
        var obj = model.SelectModelObject(new Tekla.Structures.Identifier(raw))
                  ?? throw new InvalidOperationException($"Object {raw} not found.");

        // Common denominators
        var outObj = new Dictionary<string, object?>
        {
            ["success"] = true,
            ["identifier"] = idStr,
            ["objectType"] = Kind(obj),
        };

        // For Parts (Beam, ContourPlate, etc.)
        if (obj is Part part)
        {
            outObj["name"] = part.Name;
            outObj["profile"] = part.Profile.ProfileString;
            outObj["material"] = part.Material.MaterialString;
            outObj["class"] = part.Class;
            outObj["finish"] = part.Finish;

            // GetPhase fills the Phase through its out parameter; both number and name are
            // reported.
            var phase = new Phase();
            part.GetPhase(out phase);
            outObj["phase"] = new { number = phase.PhaseNumber, name = phase.PhaseName };

            // Beam-specific extras
            if (part is Beam beam)
            {
                // Same x/y/z shape that BriefPoint produces elsewhere.
                outObj["startPoint"] = new { x = beam.StartPoint.X, y = beam.StartPoint.Y, z = beam.StartPoint.Z };
                outObj["endPoint"] = new { x = beam.EndPoint.X, y = beam.EndPoint.Y, z = beam.EndPoint.Z };
            }
        }

        // Integer UDAs.
        var ints = new Hashtable();
        // Only integer attributes are read, so string and double attributes, the GUID attribute
        // among them, never appear in "udas".
        obj.GetIntegerUserProperties(ref ints);

        var filtered = new Dictionary<string, object?>();
        foreach (DictionaryEntry kv in ints)
        {
            // A null key becomes "", which an empty or absent filter still keeps.
            string k = kv.Key?.ToString() ?? "";
            // Case-insensitive substring on the attribute name. A null filter keeps all, and so
            // does "", because IndexOf of "" returns 0.
            if (udaFilter != null && k.IndexOf(udaFilter, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            filtered[k] = kv.Value;
        }
        // Always present, possibly as an empty object.
        outObj["udas"] = filtered;

        return JsonConvert.SerializeObject(outObj);
    }

    // ── SetUda ────────────────────────────────────────────────────────────
    // { identifier, udaName, value } -> { success: true }
    //
    // value type is inferred from JToken.Type — Integer, Float; anything else is written as a string.

    public static string SetUda(JObject payload)
    {
        var model = Open();
        string idStr = payload["identifier"]?.ToString() ?? throw new ArgumentException("'identifier' is required.");
        string udaName = payload["udaName"]?.ToString() ?? throw new ArgumentException("'udaName' is required.");
        // A JSON null is a token rather than C# null, so it passes this check and reaches the
        // switch's default branch.
        JToken valueToken = payload["value"] ?? throw new ArgumentException("'value' is required.");

        if (!int.TryParse(idStr, out int raw))
            throw new ArgumentException($"Invalid identifier: '{idStr}'");

        var obj = model.SelectModelObject(new Tekla.Structures.Identifier(raw))
                  ?? throw new InvalidOperationException($"Object {raw} not found.");

        // The JSON token type picks the overload: 5 is written as int, 5.0 as double, and "5" or
        // true as their string form.
        switch (valueToken.Type)
        {
            case JTokenType.Integer:
                // An integer outside Int32 range fails on conversion before anything is written.
                obj.SetUserProperty(udaName, valueToken.Value<int>());
                break;
            case JTokenType.Float:
                obj.SetUserProperty(udaName, valueToken.Value<double>());
                break;
            default:
                obj.SetUserProperty(udaName, valueToken.ToString());
                break;
        }
        // Modify stores the attribute on the object, and CommitChanges then pushes it to the
        // model, in that order.
        obj.Modify();
        model.CommitChanges();

        return JsonConvert.SerializeObject(new
        {
            success = true,
            identifier = idStr,
            propertyName = udaName,
            value = valueToken.ToString(),
        });
    }

    // ── SetPartProperty ───────────────────────────────────────────────────
    // { identifier, propertyName, value } -> { success: true }
    //
    // First-class part properties, unlike SetUda (which writes UDAs).
    // Supported propertyName values (case-insensitive): name, class, finish, profile, material.
    // The setters call Modify() + CommitChanges() so the change persists.

    public static string SetPartProperty(JObject payload)
    {
        var model = Open();
        string idStr = payload["identifier"]?.ToString() ?? throw new ArgumentException("'identifier' is required.");
        string propName = payload["propertyName"]?.ToString() ?? throw new ArgumentException("'propertyName' is required.");
        // Numbers are accepted and written as their text.
        string value = payload["value"]?.ToString() ?? throw new ArgumentException("'value' is required.");

        if (!int.TryParse(idStr, out int raw))
            throw new ArgumentException($"Invalid identifier: '{idStr}'");

        var obj = model.SelectModelObject(new Tekla.Structures.Identifier(raw))
                  ?? throw new InvalidOperationException($"Object {raw} not found.");

        // Welds, bolts and other non-parts are rejected before any property is touched.
        if (obj is not Part part)
            throw new InvalidOperationException($"Object {raw} is not a Part — cannot set property '{propName}'.");

        // Property names are case-insensitive. Profile and material are nested objects whose
        // strings are only validated when Modify runs.
        switch (propName.ToLowerInvariant())
        {
            case "name":
                part.Name = value;
                break;
            case "class":
                part.Class = value;
                break;
            case "finish":
                part.Finish = value;
                break;
            case "profile":
                part.Profile.ProfileString = value;
                break;
            case "material":
                part.Material.MaterialString = value;
                break;
            default:
                throw new ArgumentException($"Unknown property '{propName}'. Supported: name, class, finish, profile, material.");
        }

        // A false result throws before CommitChanges, so the rejected change is not committed.
        if (!part.Modify())
            throw new InvalidOperationException($"Part.Modify() failed for object {raw} — check the '{propName}' value.");
        model.CommitChanges();

        return JsonConvert.SerializeObject(new
        {
            success = true,
            identifier = idStr,
            propertyName = propName,
            value,
        });
    }

    // ── CreateBeam ────────────────────────────────────────────────────────
    // { startPoint: {x,y,z}, endPoint: {x,y,z}, profile?: string,
    //   material?: string, name?: string, rhinoGuid?: string }
    // -> { success: true, identifier: "...", profile, material, startPoint, endPoint }
    //
    // Creates a beam in Tekla at the given 3D line. Required catalog entries (profile/material)
    // must already exist in Tekla's Catalog. Defaults are 310UC158 / S355.
    //
    // rhinoGuid (optional) is the linking key written into the "ENAI_RHINO_GUID" UDA.

    public static string CreateBeam(JObject payload)
    {
        var model = Open();
        var start = ParsePoint(payload["startPoint"], "startPoint");
        var end = ParsePoint(payload["endPoint"], "endPoint");
        // Defaults apply only when the key is absent from the payload.
        string profile = payload["profile"]?.ToString() ?? "310UC158";
        string material = payload["material"]?.ToString() ?? "S355";
        string name = payload["name"]?.ToString() ?? "BEAM";
        string? rhinoGuid = payload["rhinoGuid"]?.ToString();

        // The beam exists only in memory until Insert adds it to the model and gives it an
        // identifier.
        var beam = new Beam { StartPoint = start, EndPoint = end, Name = name };
        beam.Profile.ProfileString = profile;
        beam.Material.MaterialString = material;

        // On failure nothing is committed and no GUID is written.
        if (!beam.Insert())
            throw new InvalidOperationException("Beam.Insert() failed — check profile/material in the Tekla catalog.");

        // A blank or whitespace GUID leaves the beam unlinked. Otherwise the attribute is stamped
        // after Insert and persisted by the Modify and CommitChanges that follow.
        if (!string.IsNullOrWhiteSpace(rhinoGuid))
            beam.SetUserProperty(RHINO_GUID_UDA, rhinoGuid);

        beam.Modify();
        model.CommitChanges();

        // Id(beam) is read after Insert. The other fields echo the requested values rather than
        // values read back.
        return JsonConvert.SerializeObject(new
        {
            success = true,
            linked = true,
            identifier = Id(beam),
            rhinoGuid,
            name,
            profile,
            material,
            startPoint = BriefPoint(start),
            endPoint = BriefPoint(end),
        });
    }

    // ── UpdateBeam ────────────────────────────────────────────────────────
    // { identifier (required),
    //   startPoint?: {x,y,z}, endPoint?: {x,y,z}, profile?: string,
    //   material?: string, name?: string }
    // -> { success: true, ...current values }
    //
    // Modifies a single beam by Tekla identifier. All non-identifier params optional;
    // missing ones leave the existing value untouched.

    public static string UpdateBeam(JObject payload)
    {
        var model = Open();
        string idStr = payload["identifier"]?.ToString() ?? throw new ArgumentException("'identifier' is required.");
        if (!int.TryParse(idStr, out int raw))
            throw new ArgumentException($"Invalid identifier: '{idStr}'");

        var obj = model.SelectModelObject(new Tekla.Structures.Identifier(raw))
                  ?? throw new InvalidOperationException($"Object {raw} not found.");
        // Plates and other part kinds are rejected here.
        var beam = obj as Beam ?? throw new InvalidOperationException($"Object {raw} is not a Beam.");

        // Presence is tested on the key, so a key holding JSON null counts as given, and a null
        // point then throws in ParsePoint.
        if (payload["startPoint"] != null)
            beam.StartPoint = ParsePoint(payload["startPoint"], "startPoint");
        if (payload["endPoint"] != null)
            beam.EndPoint = ParsePoint(payload["endPoint"], "endPoint");
        if (payload["profile"] != null)
            beam.Profile.ProfileString = payload["profile"]!.ToString();
        if (payload["material"] != null)
            beam.Material.MaterialString = payload["material"]!.ToString();
        if (payload["name"] != null)
            beam.Name = payload["name"]!.ToString();

        // All changes go through one Modify; on failure the method throws before CommitChanges.
        if (!beam.Modify())
            throw new InvalidOperationException("Beam.Modify() failed — check profile/material in the Tekla catalog.");
        model.CommitChanges();

        // Values are read back from the beam after Modify, so the response reflects its current
        // state.
        return JsonConvert.SerializeObject(new
        {
            success = true,
            linked = true,
            identifier = idStr,
            name = beam.Name,
            profile = beam.Profile.ProfileString,
            material = beam.Material.MaterialString,
            startPoint = BriefPoint(beam.StartPoint),
            endPoint = BriefPoint(beam.EndPoint),
        });
    }

    // ── GetBeamByGuid ─────────────────────────────────────────────────────
    // { rhinoGuid (required) } -> { success: true, exists: true, rhinoGuid, beam, startPoint, endPoint }
    // Returns { success: true, exists: false } when no Tekla beam carries the GUID.

    public static string GetBeamByGuid(JObject payload)
    {
        var model = Open();
        string rhinoGuid = payload["rhinoGuid"]?.ToString() ?? throw new ArgumentException("'rhinoGuid' is required.");

        // Because the lookup casts to Beam, a plate holding the GUID reports exists false.
        var beam = FindBeamByRhinoGuid(model, rhinoGuid);
        // A missing beam is not an error: the response has success true and exists false.
        if (beam == null)
            return JsonConvert.SerializeObject(new { success = true, exists = false, rhinoGuid });

        return JsonConvert.SerializeObject(new
        {
            success = true,
            exists = true,
            rhinoGuid,
            beam = Brief(beam),
            startPoint = BriefPoint(beam.StartPoint),
            endPoint = BriefPoint(beam.EndPoint),
        });
    }

    // ── PushBeam ──────────────────────────────────────────────────────────
    // Looks up an existing Tekla beam whose ENAI_RHINO_GUID UDA matches `rhinoGuid`.
    // If found, updates the Beam in-place; otherwise delegates to CreateBeam which
    // creates a new beam and stamps the GUID.
    //
    // { rhinoGuid (required), startPoint (required), endPoint (required),
    //   profile?, material?, name? }
    // -> { success: true, created: false, updated: true, identifier, rhinoGuid, ... }

    public static string PushBeam(JObject payload)
    {
        var model = Open();
        // The GUID and both points are required even when an existing beam will be updated.
        string rhinoGuid = payload["rhinoGuid"]?.ToString() ?? throw new ArgumentException("'rhinoGuid' is required.");
        var start = ParsePoint(payload["startPoint"], "startPoint");
        var end = ParsePoint(payload["endPoint"], "endPoint");
        string profile = payload["profile"]?.ToString() ?? "310UC158";
        string material = payload["material"]?.ToString() ?? "S355";
        string name = payload["name"]?.ToString() ?? "BEAM";

        // Decides between the update path below and the creation path at the end.
        var existing = FindBeamByRhinoGuid(model, rhinoGuid);
        if (existing != null)
        {
            // The update path sets the points and each given field; an omitted profile, material
            // or name keeps the beam's own value, and the defaults read above serve creation only.
            existing.StartPoint = start;
            existing.EndPoint = end;
            // The tests read the payload key, not the defaulted local, so an absent name, profile
            // or material leaves the beam's value alone.
            if (payload["name"] != null)
                existing.Name = name;
            if (payload["profile"] != null)
                existing.Profile.ProfileString = profile;
            if (payload["material"] != null)
                existing.Material.MaterialString = material;
            // On failure the method throws before CommitChanges.
            if (!existing.Modify())
                throw new InvalidOperationException("Beam.Modify() failed — check profile/material in the Tekla catalog.");
            model.CommitChanges();

            // Points echo the requested values; the strings are read back from the beam.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                created = false,
                updated = true,
                identifier = Id(existing),
                rhinoGuid,
                name = existing.Name,
                profile = existing.Profile.ProfileString,
                material = existing.Material.MaterialString,
                startPoint = BriefPoint(start),
                endPoint = BriefPoint(end),
            });
        }

        // Build a new beam by re-using the CreateBeam path (it sets the GUID UDA + Modify + CommitChanges).
        payload["rhinoGuid"] = rhinoGuid;
        // The payload is rewritten in place with the resolved defaults and normalized points, so
        // CreateBeam sees what this method parsed. For example, a payload without a profile gets
        // "310UC158" written into the caller's JObject.
        payload["profile"] = profile;
        payload["material"] = material;
        payload["name"] = name;
        payload["startPoint"] = JObject.FromObject(BriefPoint(start));
        payload["endPoint"] = JObject.FromObject(BriefPoint(end));
        // This path returns CreateBeam's response shape, which lacks the created and updated
        // fields of the update path.
        return CreateBeam(payload);
    }

    // ── ListPartsByName ───────────────────────────────────────────────────
    // Lists parts whose name is in 'names' (default COLUMN, BEAM_X, BEAM_Y, SLAB), with
    // end points for beams and contour points for plates.

    public static string ListPartsByName(JObject payload)
    {
        var model = Open();
        // A null "names" uses the four defaults. The set compares case-insensitively and matches
        // whole names, so "column" matches a part named "COLUMN" but not "COLUMN_A".
        var names = new HashSet<string>(payload["names"]?.ToObject<string[]>()
                    ?? new[] { "COLUMN", "BEAM_X", "BEAM_Y", "SLAB" },
                StringComparer.OrdinalIgnoreCase);
        // Scans every object, with no result limit, unlike ListObjects.
        var it = model.GetModelObjectSelector().GetAllObjects();
        var results = new List<object>();
        while (it.MoveNext())
        {
            // Non-parts, and parts whose name is not in the set, are skipped.
            if (it.Current is not Part p || !names.Contains(p.Name)) continue;
            var rec = new Dictionary<string, object?>{
                ["identifier"] = Id(p),
                ["name"] = p.Name,
                ["objectType"] = Kind(p),
                ["profile"] = p.Profile.ProfileString,
                ["material"] = p.Material.MaterialString,
            };
            // Beams get their end points and plates their contour vertices in order; other parts
            // get only the base fields.
            if (p is Beam b) { rec["startPoint"] = BriefPoint(b.StartPoint); rec["endPoint"] = BriefPoint(b.EndPoint); }
            else if (p is ContourPlate plate)
            {
                var pts = new List<object?>();
                foreach (ContourPoint cp in plate.Contour.ContourPoints) pts.Add(new { x = cp.X, y = cp.Y, z = cp.Z });
                rec["contourPoints"] = pts;
            }
            results.Add(rec);
        }
        return JsonConvert.SerializeObject(new { success = true, count = results.Count, objects = results });
    }

    // CreateContourPlate: create the plate, then, if a part with the GUID exists, delete it
    // (so the publish replaces wholesale).

    public static string CreateContourPlate(JObject payload)
    {
        var model = Open();
        string rhinoGuid = payload["rhinoGuid"]?.ToString()
            ?? throw new ArgumentException("'rhinoGuid' is required.");
        string profile = payload["profile"]?.ToString() ?? "PL250";
        string material = payload["material"]?.ToString() ?? "S355";
        string name = payload["name"]?.ToString() ?? "PLATE";
        // contourPoints must be a JSON array; any other value fails the cast and throws.
        var pts = payload["contourPoints"] as JArray
            ?? throw new ArgumentException("'contourPoints' is required.");

        // The lookup runs before the new plate exists, so it can only find an older part. That may
        // be a beam or a plate, and either is replaced by a plate.
        var existing = FindPartByRhinoGuid(model, rhinoGuid);

        var plate = new ContourPlate();
        var contour = plate.Contour;
        // Entries that are not JSON objects are skipped, and missing coordinates become 0.
        foreach (var token in pts)
        {
            if (token is not JObject jo) continue;
            contour.AddContourPoint(new ContourPoint {
                X = jo["x"]?.Value<double>() ?? 0,
                Y = jo["y"]?.Value<double>() ?? 0,
                Z = jo["z"]?.Value<double>() ?? 0,
            });
        }
        plate.Profile.ProfileString = profile;
        plate.Material.MaterialString = material;
        plate.Name = name;

        // A failed Insert throws before any deletion or commit.
        if (!plate.Insert())
            throw new InvalidOperationException("ContourPlate.Insert() failed — check profile/material.");

        if (existing != null)
        {
            // The old part is deleted only after the new plate is inserted, so a failed Insert
            // leaves it in place. The new plate always gets a new identifier.
            existing.Delete();
        }

        // The GUID is stamped after the old part is deleted, so once committed only the new plate
        // carries it.
        plate.SetUserProperty(RHINO_GUID_UDA, rhinoGuid);
        plate.Modify();
        model.CommitChanges();

        // created and updated come from whether an older part was found, and exactly one of them
        // is true.
        return JsonConvert.SerializeObject(new
        {
            success = true,
            created = existing == null,
            updated = existing != null,
            identifier = Id(plate),
            rhinoGuid = rhinoGuid,
            name = name,
            profile = profile,
            material = material,
            objectType = "ContourPlate",
        });
    }

    // DeleteObject: removes the linked Tekla part (beam OR plate) by GUID.

    public static string DeleteObject(JObject payload)
    {
        var model = Open();
        string rhinoGuid = payload["rhinoGuid"]?.ToString()
            ?? throw new ArgumentException("'rhinoGuid' is required.");

        // Finds beams or contour plates.
        var part = FindPartByRhinoGuid(model, rhinoGuid);
        // A missing GUID is not an error, so repeating a delete returns found false with success
        // true.
        if (part == null)
            return JsonConvert.SerializeObject(new { success = true, found = false, deleted = false, rhinoGuid = rhinoGuid });

        // Identifier and kind are read before Delete so the response can report them.
        string id = Id(part);
        string kind = Kind(part);
        part.Delete();
        model.CommitChanges();

        return JsonConvert.SerializeObject(new
        {
            success = true,
            found = true,
            deleted = true,
            rhinoGuid = rhinoGuid,
            identifier = id,
            objectType = kind,
        });
    }

    // ValidateGeometry: cheap pre-flight checks before pushing a beam. Returns
    // warnings AND errors — caller decides whether to proceed.

    public static string ValidateGeometry(JObject payload)
    {
        // Issues decide success; warnings are reported but never fail the check.
        var issues = new List<string>();
        var warnings = new List<string>();
        // kind is compared case-sensitively, so "Beam" matches neither branch and only the common
        // checks run.
        string kind = payload["kind"]?.ToString() ?? "beam";
        string profile = payload["profile"]?.ToString() ?? "";
        string material = payload["material"]?.ToString() ?? "";
        string rhinoGuid = payload["rhinoGuid"]?.ToString() ?? "";
        // Grid spacing defaults to 6000, in the same units as the point coordinates.
        double gridMm = payload["gridMm"]?.Value<double>() ?? 6000;

        if (string.IsNullOrWhiteSpace(rhinoGuid))
            issues.Add("Missing rhinoGuid — cannot link Rhino and Tekla.");
        if (string.IsNullOrWhiteSpace(profile))
            issues.Add("Missing profile string.");
        if (string.IsNullOrWhiteSpace(material))
            warnings.Add("No material specified — Tekla default may apply.");

        // A column is checked the same way as a beam.
        if (kind == "beam" || kind == "column")
        {
            // A missing or malformed point throws rather than adding an issue.
            var start = ParsePoint(payload["startPoint"], "startPoint");
            var end   = ParsePoint(payload["endPoint"], "endPoint");
            // Straight-line distance; for example (0,0,0) to (3000,4000,0) gives 5000, which
            // passes both length checks.
            double length = System.Math.Sqrt(
                (end.X - start.X) * (end.X - start.X) +
                (end.Y - start.Y) * (end.Y - start.Y) +
                (end.Z - start.Z) * (end.Z - start.Z));

            // Under 100 is an issue; over 50000 is only a warning.
            if (length < 100)  issues.Add("Member length is under 100 mm.");
            if (length > 50000) warnings.Add("Member length exceeds 50 m — verify units.");

            // Grid alignment check (within 50 mm of any grid line).
            foreach (var pt in new[] { start, end })
            {
                // % gives the offset past the last grid line, with Abs removing the sign, and Min
                // picks the nearer of the lower and upper lines. For example, on a 6000 grid
                // X=5980 gives dx=min(5980,20)=20, which is aligned, while X=-3050 gives dx=2950,
                // which warns. Z is not checked.
                double gx = System.Math.Abs(pt.X % gridMm);
                double gy = System.Math.Abs(pt.Y % gridMm);
                double dx = System.Math.Min(gx, gridMm - gx);
                double dy = System.Math.Min(gy, gridMm - gy);
                if (dx > 50 || dy > 50)
                    warnings.Add($"Point ({pt.X:F0},{pt.Y:F0}) is more than 50 mm off a {gridMm:F0} mm grid.");
            }

            // The only model access in this method: without a GUID the validation runs without
            // Tekla, but with one Open throws if no model is open.
            var existing = string.IsNullOrWhiteSpace(rhinoGuid)
                ? null
                : FindPartByRhinoGuid(Open(), rhinoGuid);
            // An existing link is only a warning, since a push would update it.
            if (existing != null)
                warnings.Add($"GUID already linked to Tekla {Kind(existing)} {Id(existing)} — push will update.");
        }
        else if (kind == "plate")
        {
            // Only the point count is checked for plates. Any other kind gets the common checks
            // alone.
            var pts = payload["contourPoints"] as JArray;
            if (pts == null || pts.Count < 3)
                issues.Add("Plate needs at least 3 contour points.");
        }

        // success is false exactly when at least one issue was recorded.
        return JsonConvert.SerializeObject(new
        {
            success = issues.Count == 0,
            kind,
            rhinoGuid,
            warnings,
            issues,
        });
    }
}
