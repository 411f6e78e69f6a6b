/*
 * Stores one JSON scene per junction on local disk and keeps its element list in step with drawn
 * entities. Draw commands pass entity records to UpsertFromDraw, which classifies each role
 * through DescribeRole, records handles and geometry, and recomputes dependency links by
 * glob-matching role ids; Save then writes the scene back. Resolve turns a phrase, element ids or
 * handles into element ids, ExpandInvalidates grows that set through the invalidates and dependsOn
 * links, and CollectHandles, MarkRemoved and ClearHandles act on the result. LoadOrCreate and Save
 * both locate the file through ScenePath and share one process-wide lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands;

/// <summary>
/// Persists a per-junction scene graph JSON under %LOCALAPPDATA%\JalraRel\junctions\{junctionId}.json.
/// The agent speaks human intent (role aliases, dependencies); the plugin stores the truth (handles, geometry refs).
/// </summary>
public static class JunctionSceneStore
{
    /// <summary>
    /// Intent record that DescribeRole builds for a role id and that is copied onto the scene
    /// element; the two pattern arrays hold glob patterns, which ResolveDeps turns into concrete
    /// element ids.
    /// </summary>
    public sealed class RoleInfo
    {
        public string Family;
        public string Label;
        public string[] Aliases;
        public string Step;
        public string Kind;
        /// <summary>
        /// Names of keys in the scene's params object that size this kind of piece; they are copied
        /// onto the element as paramsRef.
        /// </summary>
        public string[] ParamsRef;
        public string[] DependsOnPatterns;
        public string[] InvalidatesPatterns;
    }

    /// <summary>
    /// Static, so it serializes loads and saves only among threads of this process; another process
    /// writing the same file is not coordinated.
    /// </summary>
    private static readonly object FileLock = new object();

    public static string StoreDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraRel", "junctions");
            // Runs on every access, so the folder exists before any read or write; CreateDirectory
            // does nothing when the folder is already there.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// The id is sanitized before it becomes a file name, so ids that differ only in replaced
    /// characters share one file, e.g. "a/b" and "a:b" both map to a_b.json.
    /// </summary>
    public static string ScenePath(string junctionId) =>
        Path.Combine(StoreDir, SanitizeId(junctionId) + ".json");

    /// <summary>
    /// Builds a readable id from the two road names and the point rounded to one decimal. For
    /// example, "Main St", null, 100.26, 5 gives t_Main_St_min_100.3_5.0 when the current culture
    /// uses a dot as the decimal separator. Points that round to the same tenth share an id.
    /// </summary>
    public static string MakeJunctionId(string major, string minor, double x, double y) =>
        $"t_{(major ?? "maj").Replace(' ', '_')}_{(minor ?? "min").Replace(' ', '_')}_{x:F1}_{y:F1}";

    public static JObject LoadOrCreate(string junctionId)
    {
        // A blank id is treated as "unnamed", which matches the fallback Save uses for a scene
        // without a junctionId.
        if (string.IsNullOrWhiteSpace(junctionId)) junctionId = "unnamed";
        var path = ScenePath(junctionId);
        lock (FileLock)
        {
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    // Save writes with Encoding.UTF8, which emits a byte-order mark; the leading
                    // U+FEFF is dropped here so the text starts with the JSON itself.
                    if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
                    return JObject.Parse(json);
                }
                catch (JsonReaderException) { /* corrupt file: fall through to fresh scene */ }
            }
        }
        // Reached when the file is missing or failed to parse. The fresh scene is not written, so
        // a corrupt file stays on disk until the next Save overwrites it; other read errors are
        // not caught here.
        return NewScene(junctionId);
    }

    /// <summary>
    /// Builds an in-memory empty scene with the containers the other methods expect; nothing is
    /// written until Save.
    /// </summary>
    public static JObject NewScene(string junctionId) => new JObject
    {
        ["junctionId"] = junctionId,
        ["updatedAt"] = DateTime.UtcNow.ToString("o"),
        ["alignments"] = new JObject(),
        ["params"] = new JObject(),
        ["layerMap"] = new JObject(),
        ["elements"] = new JArray()
    };

    public static void Save(JObject scene)
    {
        // A null scene is ignored; a scene without junctionId is written to unnamed.json.
        if (scene == null) return;
        var id = (scene["junctionId"])?.ToString() ?? "unnamed";
        // The timestamp goes into the caller's object, so the in-memory scene matches what is
        // stored.
        scene["updatedAt"] = DateTime.UtcNow.ToString("o");
        var path = ScenePath(id);
        lock (FileLock)
        {
            // Because the lock is held, saves from this process cannot interleave; when two saves
            // hit the same file, the last one wins.
            File.WriteAllText(path, scene.ToString(Formatting.Indented), System.Text.Encoding.UTF8);
        }
    }

    /// <summary>Merge draw-entity geometry (from XData or direct JSON) into the scene by role.</summary>
    public static JObject UpsertFromDraw(JObject scene, string step, JArray entities, JObject meta = null)
    {
        // With no scene given, the result starts from an unnamed empty scene; the caller must Save
        // the returned object.
        if (scene == null) scene = NewScene("unnamed");
        if (meta != null)
        {
            // alignments/params/layerMap/junction metadata merge when provided
            if (meta["alignments"] is JObject al) scene["alignments"] = al;
            // params are merged key by key with the incoming values winning, while alignments,
            // layerMap and junction replace the stored values outright.
            if (meta["params"] is JObject pr) scene["params"] = MergeObj(scene["params"] as JObject, pr);
            if (meta["layerMap"] is JObject lm) scene["layerMap"] = lm;
            if (meta["junction"] != null) scene["junction"] = meta["junction"];
        }

        // Set only when missing: assigning the array the scene already holds stores a copy.
        var elements = scene["elements"] as JArray;
        if (elements == null) scene["elements"] = elements = new JArray();

        // Meta is applied even when there are no entities, so a call can update metadata alone.
        if (entities == null) return scene;
        int touched = 0;
        foreach (var t in entities)
        {
            // Non-object tokens are converted with FromObject; a null entry or a token that cannot
            // be converted is skipped and not counted.
            var ent = t as JObject;
            if (ent == null && t != null)
            {
                try { ent = JObject.FromObject(t); } catch { continue; }
            }
            if (ent == null) continue;
            // The lowercase key is checked before the capitalized spelling; an entity without a
            // role cannot be placed and is skipped.
            var role = (ent["role"])?.ToString() ?? (ent["Role"])?.ToString();
            if (string.IsNullOrWhiteSpace(role)) continue;
            var handle = (ent["handle"])?.ToString()
                         ?? (ent["Handle"])?.ToString();
            // Falls back to a handle nested under geom when neither top-level spelling has one.
            if (string.IsNullOrWhiteSpace(handle)) handle = ent["geom"]?["handle"]?.ToString();

            var info = DescribeRole(role);
            // Elements are matched by role id without regard to case, so "Stop_Bar" updates an
            // existing "stop_bar", and the id is then rewritten to the incoming spelling.
            var el = FindElement(elements, role) ?? new JObject { ["id"] = role };
            if (!elements.Contains(el)) elements.Add(el);

            el["id"] = role;
            el["family"] = info.Family;
            el["label"] = info.Label;
            el["aliases"] = new JArray(info.Aliases);
            el["step"] = string.IsNullOrEmpty(info.Step) ? step : info.Step;
            el["paramsRef"] = new JArray(info.ParamsRef);
            // These links see only the elements present so far; the pass after the loop recomputes
            // them once every entity has been placed.
            el["dependsOn"] = new JArray(ResolveDeps(info.DependsOnPatterns, elements, role));
            el["invalidates"] = new JArray(ResolveDeps(info.InvalidatesPatterns, elements, role));
            // Status reflects only this entity: with no handle, the element is marked planned even
            // if earlier handles remain in its handles array.
            el["status"] = string.IsNullOrEmpty(handle) ? "planned" : "drawn";
            // geom is rebuilt from this entity alone, so geometry keys from earlier draws that
            // this entity lacks are dropped.
            el["geom"] = BuildGeom(ent, info.Kind);
            // A one-character handle counts as unusable and leaves the handles array unchanged.
            if (!string.IsNullOrEmpty(handle) && handle.Length > 1)
            {
                // Corner-return replay re-type must not append the same piece on every replay.
                // Other multi-handle pieces (e.g. island twins) accumulate by design.
                var handles = new JArray { handle };
                // For a return piece only the new handle is kept, e.g. replaying
                // curb_return_face_neg with 2B0 after 2A7 leaves ["2B0"]. Otherwise an element
                // holding ["1F0"] that receives 1F4 becomes ["1F4","1F0"], newest first, and a
                // repeated handle is not duplicated.
                bool replaceHistory =
                    string.Equals(info.Family, "return", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(step, "draw_curb_returns", StringComparison.OrdinalIgnoreCase);
                if (!replaceHistory && el["handles"] is JArray prev)
                {
                    foreach (var h in prev)
                    {
                        var hs = h?.ToString();
                        if (!string.IsNullOrEmpty(hs) && !string.Equals(hs, handle, StringComparison.OrdinalIgnoreCase) && hs.Length > 1)
                            handles.Add(hs);
                    }
                }
                el["handles"] = handles;
                // Keeps geom.handle in step even when the handle came only from the nested geom
                // value, which BuildGeom does not copy.
                if (el["geom"] is JObject g) g["handle"] = handle;
            }
            if (ent["layer"] != null) el["layer"] = ent["layer"];
            if (ent["tag"] != null) el["tag"] = ent["tag"];
            touched++;
        }

        // Diagnostics for this call; they are written into the scene and so are also saved with
        // it.
        scene["_lastUpsertCount"] = touched;
        scene["_lastUpsertStep"] = step;
        // Recomputes the links of every element, including ones this call did not touch, so a
        // piece drawn now gains links to and from pieces drawn in earlier steps, whatever the
        // entity order.
        foreach (var e in elements.OfType<JObject>())
        {
            var id = (e["id"])?.ToString();
            if (string.IsNullOrEmpty(id)) continue;
            var info = DescribeRole(id);
            e["dependsOn"] = new JArray(ResolveDeps(info.DependsOnPatterns, elements, id));
            e["invalidates"] = new JArray(ResolveDeps(info.InvalidatesPatterns, elements, id));
        }
        return scene;
    }

    /// <summary>
    /// Returns the first element whose id matches without regard to case, or null for a null array
    /// or an unknown id.
    /// </summary>
    public static JObject FindElement(JArray elements, string id)
    {
        if (elements == null) return null;
        return elements.OfType<JObject>()
            .FirstOrDefault(e => string.Equals((e["id"])?.ToString(), id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolve natural-language phrase → element ids (fuzzy alias / label / family match).</summary>
    public static JObject Resolve(JObject scene, string query = null, IEnumerable<string> elementIds = null,
                                  IEnumerable<string> handles = null)
    {
        // A null scene or a missing element list acts as empty, so every lookup below finds
        // nothing.
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<object>();

        if (elementIds != null)
        {
            // Explicit ids are kept only when the element exists, and they are kept in the
            // caller's spelling.
            foreach (var id in elementIds)
                if (FindElement(elements, id) != null) result.Add(id);
        }
        if (handles != null)
        {
            foreach (var h in handles)
            {
                // A handle matches every element that lists it, so one handle can yield several
                // ids.
                if (string.IsNullOrWhiteSpace(h)) continue;
                foreach (var e in elements.OfType<JObject>())
                {
                    if (e["handles"] is JArray ha && ha.Any(x => string.Equals(x.ToString(), h, StringComparison.OrdinalIgnoreCase)))
                        result.Add(e["id"].ToString());
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            // Matching ignores case, and each element takes only its best tier: exact id 100,
            // exact label 90, exact alias 85, then substring hits in either direction on id 60,
            // label 55, alias 50, and family 40. Removed elements are still scored and carry their
            // status into the candidates.
            var q = query.Trim().ToLowerInvariant();
            foreach (var e in elements.OfType<JObject>())
            {
                var id = (e["id"])?.ToString() ?? "";
                var label = (e["label"])?.ToString() ?? "";
                var family = (e["family"])?.ToString() ?? "";
                var aliases = (e["aliases"] as JArray)?.Select(a => a.ToString()).ToList() ?? new List<string>();
                int score = 0;
                if (string.Equals(id, q, StringComparison.OrdinalIgnoreCase)) score = 100;
                else if (label.ToLowerInvariant() == q) score = 90;
                else if (aliases.Any(a => a.ToLowerInvariant() == q)) score = 85;
                else if (id.ToLowerInvariant().Contains(q) || q.Contains(id.ToLowerInvariant())) score = 60;
                else if (label.ToLowerInvariant().Contains(q) || q.Contains(label.ToLowerInvariant())) score = 55;
                else if (aliases.Any(a => a.ToLowerInvariant().Contains(q) || q.Contains(a.ToLowerInvariant()))) score = 50;
                else if (family.ToLowerInvariant() == q || q.Contains(family.ToLowerInvariant())) score = 40;
                if (score > 0)
                    candidates.Add(new { id, label, family, score, status = (e["status"])?.ToString() });
            }

            var ranked = candidates.Select(c => JObject.FromObject(c)).OrderByDescending(c => c["score"].Value<int>()).ToList();
            if (ranked.Count > 0)
            {
                int best = ranked[0]["score"].Value<int>();
                // Anything within 5 points of the best counts as a sure hit. So an exact label at
                // 90 on one element and an exact alias at 85 on another both qualify, and with two
                // sure hits nothing resolves from the ranking.
                var sure = ranked.Where(c => c["score"].Value<int>() >= best - 5 && c["score"].Value<int>() >= 40).ToList();
                // Single strong lexical hit wins (e.g. "left turn lane" → lane:major_wb_lt). Ties stay ambiguous.
                if (sure.Count == 0 && ranked.Count == 1 && best >= 40) sure = ranked;
                // For island or median wording, a single non-removed island element is taken
                // directly, ahead of lane candidates that matched the same words.
                if (q.Contains("island") || q.Contains("median"))
                {
                    // island families win over "lane:*"
                    var isl = elements.OfType<JObject>().Where(e =>
                        string.Equals((e["family"])?.ToString(), "island", StringComparison.OrdinalIgnoreCase) &&
                        (e["status"])?.ToString() != "removed").ToList();
                    if (isl.Count == 1) result.Add(isl[0]["id"].ToString());
                }
                // Ids from elementIds, handles or the island rule take precedence; the ranked
                // candidates decide only when those produced nothing.
                if (result.Count == 0 && sure.Count == 1)
                    result.Add(sure[0]["id"].ToString());
                // At most 12 candidates are returned, and ambiguous is set only when nothing
                // resolved and more than one element scored.
                return new JObject
                {
                    ["success"] = result.Count > 0,
                    ["elementIds"] = new JArray(result),
                    ["candidates"] = new JArray(ranked.Take(12)),
                    ["ambiguous"] = result.Count == 0 && ranked.Count > 1,
                    ["message"] = result.Count > 0
                        ? $"Resolved to {string.Join(", ", result)}"
                        : (ranked.Count == 0
                            ? "No scene elements matched that phrase. Draw must register the piece first, or pass elementIds/handles."
                            : "Ambiguous — pick an elementId from candidates.")
                };
            }
        }
        // Reached when there is no query or no element scored; candidates is then empty and
        // ambiguous is false.
        return new JObject
        {
            ["success"] = result.Count > 0,
            ["elementIds"] = new JArray(result),
            ["candidates"] = new JArray(candidates),
            ["ambiguous"] = false,
            ["message"] = result.Count > 0 ? $"Resolved {result.Count} element(s)" : "No matches"
        };
    }

    /// <summary>Expand an element id into dependents/children that should move with it.</summary>
    public static HashSet<string> ExpandInvalidates(JObject scene, IEnumerable<string> roots, bool followDependsOn = false)
    {
        // Breadth-first walk from the roots along invalidates links; the returned set includes the
        // roots themselves, even ids that no element has.
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>(roots ?? Array.Empty<string>());
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // Add fails for an id already visited, which stops cycles such as two elements that
            // invalidate each other.
            if (!result.Add(id)) continue;
            var el = FindElement(elements, id);
            if (el == null) continue;
            var inv = (el["invalidates"] as JArray) ?? new JArray();
            // For example, if major_eb:cl invalidates major_eb:ep_left and that edge invalidates
            // curb_return_face_neg, expanding the centerline returns all three.
            foreach (var child in inv.Select(t => t.ToString()))
            {
                if (!string.IsNullOrEmpty(child)) queue.Enqueue(child);
            }
            // With followDependsOn, each element whose dependsOn lists the current id is also
            // queued, so the links are walked in reverse as well.
            if (followDependsOn)
            {
                // anything that depends on this id should also go
                foreach (var other in elements.OfType<JObject>())
                {
                    if (!(other["dependsOn"] is JArray dep)) continue;
                    if (dep.Any(d => string.Equals(d.ToString(), id, StringComparison.OrdinalIgnoreCase)))
                        queue.Enqueue(other["id"].ToString());
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Gathers handles from each element's handles array and its geom.handle, in first-seen order
    /// and without duplicates regardless of case; unknown ids are skipped.
    /// </summary>
    public static List<string> CollectHandles(JObject scene, IEnumerable<string> elementIds)
    {
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        var list = new List<string>();
        foreach (var id in elementIds)
        {
            var el = FindElement(elements, id);
            if (el == null) continue;
            if (el["handles"] is JArray ha)
            {
                foreach (var h in ha)
                {
                    var hs = h.ToString();
                    if (!string.IsNullOrEmpty(hs) && !list.Contains(hs, StringComparer.OrdinalIgnoreCase))
                        list.Add(hs);
                }
            }
            var gh = el["geom"]?["handle"]?.ToString();
            if (!string.IsNullOrEmpty(gh) && !list.Contains(gh, StringComparer.OrdinalIgnoreCase))
                list.Add(gh);
        }
        return list;
    }

    /// <summary>
    /// Leaves the element in the scene as a tombstone: Summary hides it and the island rule in
    /// Resolve skips it, but query scoring and FindElement still see it.
    /// </summary>
    public static void MarkRemoved(JObject scene, IEnumerable<string> elementIds)
    {
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        foreach (var id in elementIds)
        {
            var el = FindElement(elements, id);
            if (el == null) continue;
            el["status"] = "removed";
            el["handles"] = new JArray();
        }
    }

    /// <summary>
    /// Unlike MarkRemoved, this keeps the element active and returns it to planned, ready to be
    /// drawn again.
    /// </summary>
    public static void ClearHandles(JObject scene, IEnumerable<string> elementIds)
    {
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        foreach (var id in elementIds)
        {
            var el = FindElement(elements, id);
            if (el == null) continue;
            el["handles"] = new JArray();
            el["status"] = "planned";
        }
    }

    /// <summary>
    /// elementCount counts every element, including removed ones, while the list omits removed
    /// elements, shows at most four aliases and gives handles as a count.
    /// </summary>
    public static JObject Summary(JObject scene)
    {
        var elements = (scene?["elements"] as JArray) ?? new JArray();
        return new JObject
        {
            ["junctionId"] = scene?["junctionId"],
            ["elementCount"] = elements.Count,
            ["elements"] = JArray.FromObject(elements.OfType<JObject>()
                .Where(e => (e["status"])?.ToString() != "removed")
                .Select(e => new
                {
                    id = (e["id"])?.ToString(),
                    family = (e["family"])?.ToString(),
                    label = (e["label"])?.ToString(),
                    aliases = (e["aliases"] as JArray)?.Select(a => a.ToString()).Take(4).ToArray(),
                    handles = (e["handles"] as JArray)?.Count ?? 0,
                    status = (e["status"])?.ToString(),
                    dependsOn = (e["dependsOn"] as JArray)?.Select(a => a.ToString()).ToArray(),
                    invalidates = (e["invalidates"] as JArray)?.Select(a => a.ToString()).ToArray()
                }).ToList())
        };
    }

    // ── role → geometry / intent mapping ─────────────────────────────────

    public static RoleInfo DescribeRole(string role)
    {
        // Branches are tested in order and the first match wins, so specific prefixes come before
        // broad substring tests; e.g. curb_return_face_neg becomes a return here, not the curb
        // band that the later curb test would give.
        role = role ?? "";
        var lower = role.ToLowerInvariant();

        if (lower.StartsWith("curb_return_face"))
            return R("return", Humanize(role), AliasesForReturn(role, "curb face return", "curb return"),
                     "draw_curb_returns", "fillet_arc",
                     new[] { "curbReturnRadiusM" },
                     DepsForCornerReturn(role, "ep"),
                     new[] { "stop_bar*", "crosswalk*", "ped_ramp*", "closure*" });

        if (lower.StartsWith("curb_return_back"))
            return R("return", Humanize(role), AliasesForReturn(role, "curb back return"),
                     "draw_curb_returns", "fillet_arc",
                     new[] { "curbReturnRadiusM", "curbFaceWidthM" },
                     DepsForCornerReturn(role, "curb"),
                     new[] { "ped_ramp*" });

        if (lower.StartsWith("sidewalk_return"))
            return R("return", Humanize(role), AliasesForReturn(role, "sidewalk return"),
                     "draw_curb_returns", "fillet_arc",
                     new[] { "curbReturnRadiusM", "sidewalkWidthM" },
                     DepsForCornerReturn(role, "sw"),
                     new[] { "ped_ramp*" });

        // Every stop_bar role gets the same label and aliases, whatever follows the prefix.
        if (lower.StartsWith("stop_bar"))
            return R("marking", "Stop bar (minor)",
                     new[] { "stop bar", "stop line", "stopbar" },
                     "draw_stop_bar", "stop_bar",
                     new[] { "stopBarSetbackM" },
                     new[] { "curb_return_face*", "minor:*" },
                     Array.Empty<string>());

        if (lower.StartsWith("crosswalk") || lower.Contains("crosswalk"))
            return R("marking", Humanize(role),
                     new[] { "crosswalk", "crossing", "pedestrian crossing", role.Replace('_', ' ') },
                     "draw_crosswalks", "crosswalk_stripe",
                     new[] { "crosswalkWidthM" },
                     new[] { "curb_return_face*", "*:ep_*" },
                     Array.Empty<string>());

        if (lower.StartsWith("ped_ramp"))
            return R("ramp", Humanize(role),
                     new[] { "ped ramp", "curb ramp", "ada ramp", role.Replace('_', ' ') },
                     "draw_ped_ramps", "ped_ramp",
                     new[] { "pedRamps" },
                     new[] { "curb_return_face*", "*:curb_face*" },
                     Array.Empty<string>());

        if (lower.StartsWith("island") || lower.Contains("median") || lower.Contains("channeliz"))
            return R("island", Humanize(role),
                     new[] { "central median", "median", "channelizing island", "island", "median island", role.Replace('_', ' ') },
                     "draw_channelizing_island", "island_polyline",
                     new[] { "medianWidthM", "islandNoseRadiusM" },
                     new[] { "*:ep_*" },
                     new[] { "stop_bar*", "crosswalk*" });

        // A role containing ":cl" is a centerline band; e.g. "major_eb:cl" gets family band, label
        // "Major eb cl", and invalidates edges, returns, markings, ramps and islands.
        if (lower.Contains(":cl") || lower.EndsWith(":cl") || lower == "cl")
            return R("band", Humanize(role),
                     new[] { "centerline", "cl", role.Replace('_', ' ').Replace(':', ' ') },
                     "draw_approach_bands", "offset_polyline",
                     new[] { "approachLengthM" },
                     Array.Empty<string>(),
                     new[] { "*:ep_*", "curb_return*", "sidewalk_return*", "stop_bar*", "crosswalk*", "ped_ramp*", "island*" });

        if (lower.Contains(":ep_") || lower.Contains("ep_near") || lower.Contains("ep_far") || lower.Contains("ep_left") || lower.Contains("ep_right"))
            return R("band", Humanize(role),
                     new[] { "edge of pavement", "ep", "lane edge", role.Replace('_', ' ').Replace(':', ' ') },
                     "draw_approach_bands", "offset_polyline",
                     new[] { "laneWidthM", "lanesEachSide" },
                     new[] { "*:cl", "*:cl_*", "cl" },
                     new[] { "curb_return*", "sidewalk_return*", "*:curb*", "stop_bar*", "crosswalk*", "ped_ramp*", "closure*" });

        if (lower.Contains("curb") || lower.Contains(":sw") || lower.Contains("sidewalk"))
            return R("band", Humanize(role),
                     new[] { role.Replace('_', ' ').Replace(':', ' ') },
                     "draw_approach_bands", "offset_polyline",
                     new[] { "curbFaceWidthM", "sidewalkWidthM" },
                     new[] { "*:ep_*" },
                     new[] { "curb_return*", "sidewalk_return*", "ped_ramp*" });

        if (lower.StartsWith("closure") || lower.Contains("closure"))
            return R("closure", Humanize(role),
                     new[] { "closure", "throat closure", role.Replace('_', ' ') },
                     "draw_closures", "offset_polyline",
                     Array.Empty<string>(),
                     new[] { "*:ep_*", "curb_return*" },
                     Array.Empty<string>());

        if (lower.Contains("lane") || lower.Contains("lt_") || lower.Contains("left_turn") || lower.Contains("turn_pocket"))
            return R("lane", Humanize(role),
                     new[] { "left turn lane", "left-turn lane", "LT lane", "turn pocket", role.Replace('_', ' ') },
                     "draw_approach_bands", "offset_polyline",
                     new[] { "laneWidthM", "lanesEachSide", "majorLanesAtIntersection" },
                     new[] { "*:cl" },
                     new[] { "*:ep_*", "curb_return*", "stop_bar*", "crosswalk*" });

        // Fallback for unrecognized roles: no params, no links, and step execute_all.
        return R("other", Humanize(role),
                 new[] { role.Replace('_', ' ') },
                 "execute_all", "unknown",
                 Array.Empty<string>(),
                 Array.Empty<string>(),
                 Array.Empty<string>());
    }

    /// <summary>
    /// Positional factory: prefs becomes ParamsRef, deps becomes DependsOnPatterns and inv becomes
    /// InvalidatesPatterns.
    /// </summary>
    private static RoleInfo R(string family, string label, string[] aliases, string step,
        string kind, string[] prefs, string[] deps, string[] inv) => new RoleInfo
        {
            Family = family, Label = label, Aliases = aliases, Step = step, Kind = kind,
            ParamsRef = prefs, DependsOnPatterns = deps, InvalidatesPatterns = inv
        };

    /// <summary>
    /// Adds side words from an _neg or _pos marker. For example, curb_return_face_neg with "curb
    /// return" yields "curb return", "curb return left", "curb return negative", "left curb return"
    /// and finally "curb return face neg". The loop re-adds each base name, and Distinct removes
    /// those repeats regardless of case while keeping first order.
    /// </summary>
    private static string[] AliasesForReturn(string role, params string[] baseNames)
    {
        var side = role.Contains("_neg") ? "neg" : role.Contains("_pos") ? "pos" : "";
        var list = new List<string>(baseNames);
        foreach (var b in baseNames)
        {
            list.Add(b);
            if (side == "neg") { list.Add($"{b} left"); list.Add($"{b} negative"); list.Add($"left {b}"); }
            if (side == "pos") { list.Add($"{b} right"); list.Add($"{b} positive"); list.Add($"right {b}"); }
        }
        list.Add(role.Replace('_', ' '));
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns the same pattern set for every corner (edges, curbs, sidewalks, any minor:* id and
    /// any major_*:* id); role and bandHint do not change it.
    /// </summary>
    private static string[] DepsForCornerReturn(string role, string bandHint)
    {
        // curb return must stay glued to EP/curb bands at its corner
        return new[] { "*:ep_*", "*:curb*", "*:sw*", "minor:*", "major_*:*" };
    }

    /// <summary>Resolve dependency glob patterns to element ids present in scene.</summary>
    private static string[] ResolveDeps(string[] patterns, JArray elements, string selfId)
    {
        // Returns the existing element ids that match any pattern, excluding the element itself
        // and listing each id once; an id not yet in the scene appears only after a later
        // recompute.
        if (patterns == null || patterns.Length == 0) return Array.Empty<string>();
        // For corner/curb chains the dependency is by corner+side, not by exact pair string.
        // Heuristic: any other existing element whose id matches one of the patterns.
        var all = elements.OfType<JObject>().Select(e => (e["id"])?.ToString()).Where(id => !string.IsNullOrEmpty(id) &&
                   !string.Equals(id, selfId, StringComparison.OrdinalIgnoreCase)).ToList();
        var picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pat in patterns)
        {
            foreach (var id in all.Where(a => GlobMatch(pat, a)))
                picked.Add(id);
        }
        return picked.ToArray();
    }

    /// <summary>
    /// Glob match that ignores case, where * matches any run of characters; e.g. "*:ep_*" matches
    /// major_eb:ep_left by substring, "stop_bar*" is a prefix test and "*:cl" is a suffix test.
    /// </summary>
    private static bool GlobMatch(string pattern, string value)
    {
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(value)) return false;
        pattern = pattern.ToLowerInvariant();
        value = value.ToLowerInvariant();
        if (pattern == value) return true;
        // * = wildcard; :major_wb_lt: style is just structured text — more of contains logic
        bool simple = !pattern.Trim('*').Contains("*");
        if (simple && pattern.EndsWith("*") && pattern.StartsWith("*")) return value.Contains(pattern.Trim('*'));
        if (simple && pattern.EndsWith("*")) return value.StartsWith(pattern.TrimEnd('*'));
        if (simple && pattern.StartsWith("*")) return value.EndsWith(pattern.TrimStart('*'));
        // A pattern with an inner *, such as "major_*:*", is split on *; the first piece must be a
        // prefix and the rest are found left to right, so "major_eb:cl" matches through "major_"
        // and then ":".
        if (pattern.Contains("*"))
        {
            var parts = pattern.Split('*');
            if (!value.StartsWith(parts[0])) return false;
            int idx = parts[0].Length;
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Length == 0) continue;
                idx = value.IndexOf(parts[i], idx, StringComparison.Ordinal);
                if (idx < 0) return false;
                idx += parts[i].Length;
            }
            return true;
        }
        // Reached only when the pattern has no * and differs from the value.
        return false;
    }

    /// <summary>
    /// Copies only the listed geometry keys the entity carries, plus its top-level handle when it
    /// is longer than one character; kind comes from the role.
    /// </summary>
    private static JObject BuildGeom(JObject ent, string kind)
    {
        var geom = new JObject { ["kind"] = kind };
        foreach (var k in new[] { "radius", "offsetM", "station", "widthM", "center", "tangentMajor", "tangentMinor", "fillet", "tag" })
            if (ent[k] != null) geom[k] = ent[k];
        var h = (ent["handle"])?.ToString()
                ?? (ent["Handle"])?.ToString();
        if (!string.IsNullOrEmpty(h) && h.Length > 1) geom["handle"] = h;
        return geom;
    }

    /// <summary>
    /// Capitalizes the first character and turns _ and : into spaces, e.g. "major_eb:cl" becomes
    /// "Major eb cl"; an empty role gives "Element".
    /// </summary>
    private static string Humanize(string role)
    {
        if (string.IsNullOrEmpty(role)) return "Element";
        return char.ToUpperInvariant(role[0]) + role.Substring(1).Replace('_', ' ').Replace(':', ' ');
    }

    /// <summary>
    /// Shallow merge of top-level keys: a is deep-cloned so the stored object is not changed, and
    /// b's values replace same-named keys. For example, {laneWidthM:3.5, lanesEachSide:2} merged
    /// with {laneWidthM:3.6} gives {laneWidthM:3.6, lanesEachSide:2}.
    /// </summary>
    private static JObject MergeObj(JObject a, JObject b)
    {
        var result = (a != null) ? (JObject)a.DeepClone() : new JObject();
        if (b == null) return result;
        foreach (var p in b.Properties()) result[p.Name] = p.Value;
        return result;
    }

    /// <summary>
    /// Keeps letters, digits, -, _ and ., and turns every other character into _, so slashes,
    /// colons and spaces do not reach the file name; null becomes "unnamed".
    /// </summary>
    private static string SanitizeId(string id) =>
        new string((id ?? "unnamed").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());
}
