/*
 * Keeps one JSON document per junction on disk and lets callers load it, merge drawn elements into
 * it, query it and prune it. Each element row is keyed by its role id, and DescribeElement turns
 * that id into a recipe: family, label, aliases, step, geometry kind, parameter names, and glob
 * patterns for dependsOn and invalidates. UpsertElements writes the recipe into each row and
 * resolves those patterns against the ids currently present. ResolveElements maps free text, ids
 * or handles to ids. CollectInvalidatedIds widens a seed set along the stored links, and
 * CollectHandles, MarkElementsRemoved and ResetElementsToPlanned then act on those ids. Callers
 * mutate the returned JObject in place and must call SaveJunction to persist it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

#nullable disable
namespace ProfileTools
{
    /// <summary>
    /// Persistent junction store.
    /// Files: %LocalAppData%/JalraRel/junctions/&lt;id&gt;.json
    /// </summary>
    public static class JunctionStore
    {
        /// <summary>
        /// Guards only the file read in LoadJunction and the file write in SaveJunction; the
        /// in-memory JObjects handed to callers are not guarded by it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Every path lookup goes through here, so the folder is created on demand; CreateDirectory
        /// does nothing when the folder already exists.
        /// </summary>
        public static string GetJunctionFolder()
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraRel", "junctions");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The id passes through Sanitize, so "Main St/1" maps to "Main_St_1.json"; ids that differ
        /// only in replaced characters share one file.
        /// </summary>
        public static string GetJunctionFilePath(string junctionId)
            => Path.Combine(GetJunctionFolder(), Sanitize(junctionId) + ".json");

        /// <summary>
        /// Spaces become underscores, null parts become "maj"/"min", and coordinates are written
        /// with one decimal in the current culture: ("Main St", null, 12.34, 6.78) gives
        /// "t_Main_St_min_12.3_6.8".
        /// </summary>
        public static string BuildTokenKey(string major, string minor, double originX, double originY)
            => $"t_{(major ?? "maj").Replace(' ', '_')}_{(minor ?? "min").Replace(' ', '_')}_{originX:F1}_{originY:F1}";

        public static JObject LoadJunction(string junctionId)
        {
            // Blank ids fall back to "unnamed", the same name SaveJunction uses when a document
            // carries no junctionId.
            if (string.IsNullOrWhiteSpace(junctionId)) junctionId = "unnamed";
            string p = GetJunctionFilePath(junctionId);
            lock (_lock)
            {
                if (File.Exists(p))
                {
                    try
                    {
                        string txt = File.ReadAllText(p, Encoding.UTF8);
                        // The BOM is stripped by hand before parsing; an unreadable or malformed
                        // file raises an error instead of being replaced by an empty document.
                        if (txt.Length > 0 && txt[0] == '\uFEFF') txt = txt.Substring(1);
                        return JObject.Parse(txt);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidDataException("Junction file could not be read: " + p, ex);
                    }
                }
            }
            // A missing file yields a fresh document that is not written to disk until
            // SaveJunction is called.
            return CreateJunctionDocument(junctionId);
        }

        /// <summary>
        /// This is the shape the rest of the class relies on: "elements" must be an array, and
        /// "alignments", "params" and "layerMap" must be objects. The "o" format gives a round-trip
        /// ISO 8601 UTC timestamp.
        /// </summary>
        public static JObject CreateJunctionDocument(string junctionId)
        {
            return new JObject
            {
                ["junctionId"] = junctionId,
                ["updatedAt"] = DateTime.UtcNow.ToString("o"),
                ["alignments"] = new JObject(),
                ["params"] = new JObject(),
                ["layerMap"] = new JObject(),
                ["elements"] = new JArray()
            };
        }

        /// <summary>
        /// A null document is ignored. The caller's object gets a new updatedAt before writing, and
        /// the target file follows junctionId, so changing that id writes to a different file.
        /// </summary>
        public static void SaveJunction(JObject doc)
        {
            if (doc == null) return;
            string id = doc["junctionId"]?.ToString() ?? "unnamed";
            doc["updatedAt"] = DateTime.UtcNow.ToString("o");
            string p = GetJunctionFilePath(id);
            lock (_lock)
            {
                // The whole file is rewritten as indented text; Encoding.UTF8 puts a byte order
                // mark at the start of the file.
                File.WriteAllText(p, doc.ToString(Formatting.Indented), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Merge drawn elements into the junction document, replacing rows by id.
        /// </summary>
        public static JObject UpsertElements(JObject session, string step, JArray claimed, JObject metaFromDraw = null)
        {
            // A null session is replaced by a new "unnamed" document, so callers must keep the
            // returned object rather than their argument.
            if (session == null) session = CreateJunctionDocument("unnamed");

            // alignments and layerMap replace the stored objects wholesale. params are merged key
            // by key, with incoming values winning. junction is copied whatever its token type.
            if (metaFromDraw != null)
            {
                if (metaFromDraw["alignments"] is JObject a) session["alignments"] = a;
                if (metaFromDraw["params"] is JObject p) session["params"] = MergeParams(session["params"] as JObject, p);
                if (metaFromDraw["layerMap"] is JObject lm) session["layerMap"] = lm;
                if (metaFromDraw["junction"] != null) session["junction"] = metaFromDraw["junction"];
            }

            // Restores a missing or non-array elements list so the loop below always has a target.
            JArray elements = session["elements"] as JArray ?? new JArray();
            session["elements"] = elements;

            // With no claimed rows, metadata is still applied, but links are not recomputed and
            // the _lastUpsert fields stay as they were.
            if (claimed == null) return session;

            int upserted = 0;
            foreach (JToken tok in claimed)
            {
                // Rows that are not objects are passed through FromObject; a token that doesn't
                // serialize to an object throws and is skipped.
                JObject row = tok as JObject;
                if (row == null && tok != null)
                {
                    try { row = JObject.FromObject(tok); } catch { continue; }
                }

                if (row == null) continue;

                // The role is the element id. Rows without one are dropped and not counted.
                string role = (string)row["role"] ?? (string)row["Role"];
                if (string.IsNullOrWhiteSpace(role)) continue;

                // Falls back to geom.handle when the row has no top-level handle.
                string handle = (string)row["handle"] ?? (string)row["Handle"];
                if (string.IsNullOrWhiteSpace(handle))
                    handle = (string)row["geom"]?["handle"];

                // The lookup ignores case, so role "Stop_Bar" updates an existing "stop_bar" row,
                // and the next assignment rewrites the stored id to the new casing.
                var reg = DescribeElement(role);
                JObject existing = FindElementById(elements, role);
                if (existing == null)
                {
                    existing = new JObject { ["id"] = role };
                    elements.Add(existing);
                }

                existing["id"] = role;
                existing["family"] = reg.Family;
                existing["label"] = reg.Label;
                existing["aliases"] = new JArray(reg.Aliases);
                // The recipe's step wins; the caller's step is used only when the recipe gives an
                // empty one.
                existing["step"] = String.IsNullOrEmpty(reg.Step) ? step : reg.Step;
                existing["paramsRef"] = new JArray(reg.Params);
                // Patterns resolve only against rows present at this moment, never the row itself;
                // rows added later in this loop are linked by the pass after the loop.
                existing["dependsOn"] = new JArray(ResolveGlobPatterns(reg.DependsOn, elements, role));
                existing["invalidates"] = new JArray(ResolveGlobPatterns(reg.Invalidates, elements, role));
                // Status follows only from whether this upsert brought a handle, so re-upserting
                // without a handle turns a drawn row back to planned.
                existing["status"] = string.IsNullOrEmpty(handle) ? "planned" : "drawn";

                // geom is rebuilt from this row alone; keys held by the previous geom but absent
                // from the row are dropped.
                JObject geom = NormalizeGeom(row, reg.GeometryType);
                existing["geom"] = geom;
                // Handles of one character are ignored. The new handle goes first, and earlier
                // handles are kept after it except for curb returns. For example, prior
                // ["A1","B2"] and new "B2" gives ["B2","A1"] for a band, but just ["B2"] for a
                // return.
                if (!string.IsNullOrEmpty(handle) && handle.Length > 1)
                {
                    JArray handles = new JArray { handle };
                    bool isReturn =
                        string.Equals(reg.Family, "return", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(step, "draw_curb_returns", StringComparison.OrdinalIgnoreCase);
                    if (!isReturn)
                    {
                        // Earlier handles that equal the new one, ignoring case, are skipped so it
                        // is not listed twice.
                        var prior = existing["handles"] as JArray;
                        if (prior != null)
                        {
                            foreach (JToken th in prior)
                            {
                                string hs = th?.ToString();
                                if (!string.IsNullOrEmpty(hs) &&
                                    !string.Equals(hs, handle, StringComparison.OrdinalIgnoreCase) &&
                                    hs.Length > 1)
                                    handles.Add(hs);
                            }
                        }
                    }
                    existing["handles"] = handles;
                    // NormalizeGeom already copies a top-level handle; this also covers a handle
                    // that came only from geom.handle.
                    if (geom is JObject go) go["handle"] = handle;
                }

                // layer and tag are copied only when present, so values from an earlier upsert
                // survive when a row omits them.
                if (row["layer"] != null)
                    existing["layer"] = row["layer"];
                if (row["tag"] != null)
                    existing["tag"] = row["tag"];

                // Counts both new and updated rows, but not skipped ones.
                upserted++;
            }

            session["_lastUpsertCount"] = upserted;
            session["_lastUpsertStep"] = step;

            // A second pass over all rows recomputes links, so ids added in this call show up in
            // the dependsOn and invalidates lists of rows that already existed.
            foreach (JObject el in elements.OfType<JObject>())
            {
                string id = (string)el["id"];
                if (string.IsNullOrEmpty(id)) continue;
                var reg = DescribeElement(id);
                el["dependsOn"] = new JArray(ResolveGlobPatterns(reg.DependsOn, elements, id));
                el["invalidates"] = new JArray(ResolveGlobPatterns(reg.Invalidates, elements, id));
            }

            return session;
        }

        /// <summary>
        /// Returns null for a null array or no match; the first match wins, ignoring case.
        /// </summary>
        public static JObject FindElementById(JArray elements, string id)
        {
            return elements?.OfType<JObject>()
                .FirstOrDefault(e => string.Equals((string)e["id"], id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolve natural language / partial names / id globs to persisted element ids.
        /// </summary>
        public static JObject ResolveElements(
            JObject j,
            string selector = null,
            IEnumerable<string> explicitIds = null,
            IEnumerable<string> explicitHandles = null)
        {
            // Explicit ids are kept only if a row exists, and they keep the caller's casing.
            // Explicit handles are matched only against each row's handles array, not geom.handle.
            JArray elms = j?["elements"] as JArray ?? new JArray();
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var candidates = new List<object>();

            if (explicitIds != null)
            {
                foreach (string id in explicitIds)
                    if (FindElementById(elms, id) != null) matched.Add(id);
            }

            if (explicitHandles != null)
            {
                foreach (string h in explicitHandles)
                {
                    if (string.IsNullOrWhiteSpace(h)) continue;
                    foreach (JObject el in elms.OfType<JObject>())
                    {
                        JArray handles = el["handles"] as JArray;
                        if (handles == null) continue;
                        if (handles.Any(t => string.Equals(t.ToString(), h, StringComparison.OrdinalIgnoreCase)))
                            matched.Add((string)el["id"]);
                    }
                }
            }

            // The query is scored once per row at the highest rule it meets: exact id 100, label
            // 90, alias 85, then containment in either direction for id 60, label 55, alias 50,
            // and family 40. For example, "stop bar" against a stop_bar row hits its alias and
            // scores 85. An empty id or label counts as contained in any query, so a row missing
            // one scores at least 60 or 55.
            if (!string.IsNullOrWhiteSpace(selector))
            {
                string q = selector.Trim().ToLowerInvariant();

                foreach (JObject el in elms.OfType<JObject>())
                {
                    string id = (string)el["id"] ?? "";
                    string label = (string)el["label"] ?? "";
                    string family = (string)el["family"] ?? "";
                    var aliases = (el["aliases"] as JArray)?.Select(t => t.ToString()).ToList() ?? new List<string>();
                    int score = 0;

                    if (string.Equals(id, q, StringComparison.OrdinalIgnoreCase)) score = 100;
                    else if (label.ToLowerInvariant() == q) score = 90;
                    else if (aliases.Any(a => a.ToLowerInvariant() == q)) score = 85;
                    else if (id.ToLowerInvariant().Contains(q) || q.Contains(id.ToLowerInvariant())) score = 60;
                    else if (label.ToLowerInvariant().Contains(q) || q.Contains(label.ToLowerInvariant())) score = 55;
                    else if (aliases.Any(a => a.ToLowerInvariant().Contains(q) || q.Contains(a.ToLowerInvariant()))) score = 50;
                    else if (family.ToLowerInvariant() == q || q.Contains(family.ToLowerInvariant())) score = 40;

                    if (score > 0)
                        candidates.Add(new { id, label, family, score, status = (string)el["status"] });
                }

                // OrderByDescending is stable, so rows with equal scores stay in their order in
                // the document.
                var ranked = candidates.Select(c => JObject.FromObject(c)).OrderByDescending(e => (int)e["score"]).ToList();
                if (ranked.Count > 0)
                {
                    int top = (int)ranked[0]["score"];
                    // Candidates within 5 points of the top and at 40 or above form the best set.
                    // Scores 85 and 60 leave one best row, while 60 and 55 leave two, which is
                    // ambiguous.
                    var best = ranked.Where(e => (int)e["score"] >= top - 5 && (int)e["score"] >= 40).ToList();
                    if (best.Count == 0 && ranked.Count == 1 && top >= 40)
                        best = ranked;

                    // A query that mentions island or median resolves directly to the island when
                    // exactly one non-removed island row exists, even if the ranking is ambiguous.
                    if (q.Contains("island") || q.Contains("median"))
                    {
                        var islands = elms.OfType<JObject>().Where(e =>
                            string.Equals((string)e["family"], "island", StringComparison.OrdinalIgnoreCase) &&
                            (string)e["status"] != "removed").ToList();
                        if (islands.Count == 1) matched.Add((string)islands[0]["id"]);
                    }

                    // The single best candidate is used only when explicit ids, explicit handles
                    // and the island rule matched nothing.
                    if (matched.Count == 0 && best.Count == 1)
                        matched.Add((string)best[0]["id"]);

                    // ambiguous is set only when nothing matched and more than one candidate
                    // scored; at most 12 candidates are returned, highest first.
                    return new JObject
                    {
                        ["success"] = matched.Count > 0,
                        ["elementIds"] = new JArray(matched),
                        ["candidates"] = new JArray(ranked.Take(12)),
                        ["ambiguous"] = matched.Count == 0 && ranked.Count > 1,
                        ["message"] = matched.Count > 0
                            ? $"Resolved to {string.Join(", ", matched)}"
                            : (ranked.Count == 0
                                ? "No scene elements matched that phrase. Draw must register the piece first, or pass elementIds/handles."
                                : "Ambiguous — pick an elementId from candidates.")
                    };
                }
            }

            // Reached with no selector, or when no row scored, so candidates is empty here and the
            // result reflects only explicit ids and handles.
            return new JObject
            {
                ["success"] = matched.Count > 0,
                ["elementIds"] = new JArray(matched),
                ["candidates"] = new JArray(candidates),
                ["ambiguous"] = false,
                ["message"] = matched.Count > 0
                    ? $"Resolved {matched.Count} element(s)"
                    : "No matches"
            };
        }

        /// <summary>
        /// Logical closure under invalidates/dependsOn for incremental erase of dependents.
        /// </summary>
        public static HashSet<string> CollectInvalidatedIds(
            JObject j,
            IEnumerable<string> seedIds,
            bool followDependsOn = false)
        {
            // Runs a breadth-first walk from the seeds. Seeds are added to the result even when no
            // row has that id, and the found set stops revisits, so cyclic links end. For example,
            // a seed whose invalidates are stop_bar and crosswalk_n returns all three ids plus
            // whatever those two invalidate.
            JArray elms = j?["elements"] as JArray ?? new JArray();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>(seedIds ?? Array.Empty<string>());

            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                if (!found.Add(id)) continue;

                JObject el = FindElementById(elms, id);
                if (el == null) continue;

                foreach (JToken t in (el["invalidates"] as JArray) ?? new JArray())
                {
                    string pid = t.ToString();
                    if (!string.IsNullOrEmpty(pid)) queue.Enqueue(pid);
                }

                // With followDependsOn, any row whose dependsOn names the current id is also
                // queued, so the walk covers both the invalidates links and the reverse of the
                // dependsOn links.
                if (followDependsOn)
                {
                    foreach (JObject cand in elms.OfType<JObject>())
                    {
                        JArray deps = cand["dependsOn"] as JArray;
                        if (deps == null) continue;
                        if (deps.Any(d => string.Equals(d.ToString(), id, StringComparison.OrdinalIgnoreCase)))
                            queue.Enqueue((string)cand["id"]);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// elementIds must not be null. The result merges each row's handles array and its
        /// geom.handle, drops duplicates ignoring case, and keeps first-seen order.
        /// </summary>
        public static List<string> CollectHandles(JObject j, IEnumerable<string> elementIds)
        {
            JArray elms = j?["elements"] as JArray ?? new JArray();
            var list = new List<string>();
            foreach (string id in elementIds)
            {
                JObject el = FindElementById(elms, id);
                if (el == null) continue;
                if (el["handles"] is JArray arr)
                {
                    foreach (JToken t in arr)
                    {
                        string h = t.ToString();
                        if (!string.IsNullOrEmpty(h) && !list.Contains(h, StringComparer.OrdinalIgnoreCase))
                            list.Add(h);
                    }
                }
                if ((string)el["geom"]?["handle"] is string gh && !string.IsNullOrEmpty(gh))
                {
                    if (!list.Contains(gh, StringComparer.OrdinalIgnoreCase)) list.Add(gh);
                }
            }
            return list;
        }

        /// <summary>
        /// Unknown ids are skipped. The row stays in the document with its geom untouched, so it
        /// can still be found by id. A null session makes this a no-op.
        /// </summary>
        public static void MarkElementsRemoved(JObject session, IEnumerable<string> elementIds)
        {
            JArray elms = session?["elements"] as JArray ?? new JArray();
            foreach (string id in elementIds)
            {
                JObject el = FindElementById(elms, id);
                if (el == null) continue;
                el["status"] = "removed";
                el["handles"] = new JArray();
            }
        }

        /// <summary>
        /// Clears handles but keeps the row and its geom; a later upsert that brings a handle marks
        /// it drawn again.
        /// </summary>
        public static void ResetElementsToPlanned(JObject session, IEnumerable<string> elementIds)
        {
            JArray elms = session?["elements"] as JArray ?? new JArray();
            foreach (string id in elementIds)
            {
                JObject el = FindElementById(elms, id);
                if (el == null) continue;
                el["handles"] = new JArray();
                el["status"] = "planned";
            }
        }

        /// <summary>
        /// Removed rows are left out, at most four aliases are listed, and handleCount counts only
        /// the handles array.
        /// </summary>
        public static JObject SummarizeElements(JObject j)
        {
            JArray elms = j?["elements"] as JArray ?? new JArray();
            var rows = elms.OfType<JObject>()
                .Where(e => (string)e["status"] != "removed")
                .Select(e => new
                {
                    id = (string)e["id"],
                    family = (string)e["family"],
                    label = (string)e["label"],
                    aliases = (e["aliases"] as JArray)?.Select(t => t.ToString()).Take(4).ToArray(),
                    handleCount = (e["handles"] as JArray)?.Count ?? 0,
                    step = (string)e["step"],
                    dependsOn = (e["dependsOn"] as JArray)?.Select(t => t.ToString()).ToArray(),
                    invalidates = (e["invalidates"] as JArray)?.Select(t => t.ToString()).ToArray()
                }).ToList();

            return new JObject
            {
                ["junctionId"] = j?["junctionId"],
                ["elementCount"] = rows.Count,
                ["elements"] = JArray.FromObject(rows)
            };
        }

        /// <summary>
        /// The rules are tested in order and the first match wins, so order decides the family.
        /// "curb_return_face_pos" stops at the first rule before the general curb band rule,
        /// "major_1:ep_left" is an edge-of-pavement band, and "stop_bar_minor" is a marking drawn
        /// by draw_stop_bar.
        /// </summary>
        public static ElementRecipe DescribeElement(string id)
        {
            id = id ?? "";
            string low = id.ToLowerInvariant();

            if (low.StartsWith("curb_return_face"))
                return Meta("return", HumanizeId(id), BuildAliases(id, "curb face return", "curb return"), "draw_curb_returns", "fillet_arc",
                    new[] { "curbReturnRadiusM" }, ReturnDependsOn(id, "ep"), new[] { "stop_bar*", "crosswalk*", "ped_ramp*", "closure*" });
            if (low.StartsWith("curb_return_back"))
                return Meta("return", HumanizeId(id), BuildAliases(id, "curb back return"), "draw_curb_returns", "fillet_arc",
                    new[] { "curbReturnRadiusM", "curbFaceWidthM" }, ReturnDependsOn(id, "curb"), new[] { "ped_ramp*" });
            if (low.StartsWith("sidewalk_return"))
                return Meta("return", HumanizeId(id), BuildAliases(id, "sidewalk return"), "draw_curb_returns", "fillet_arc",
                    new[] { "curbReturnRadiusM", "sidewalkWidthM" }, ReturnDependsOn(id, "sw"), new[] { "ped_ramp*" });
            if (low.StartsWith("stop_bar"))
                return Meta("marking", "Stop bar (minor)", new[] { "stop bar", "stop line", "stopbar" }, "draw_stop_bar", "stop_bar",
                    new[] { "stopBarSetbackM" }, new[] { "curb_return_face*", "minor:*" }, Array.Empty<string>());
            if (low.StartsWith("crosswalk") || low.Contains("crosswalk"))
                return Meta("marking", HumanizeId(id), new[] { "crosswalk", "crossing", "pedestrian crossing", id.Replace('_', ' ') },
                    "draw_crosswalks", "crosswalk_stripe", new[] { "crosswalkWidthM" }, new[] { "curb_return_face*", "*:ep_*" }, Array.Empty<string>());
            if (low.StartsWith("ped_ramp"))
                return Meta("ramp", HumanizeId(id), new[] { "ped ramp", "curb ramp", "ada ramp", id.Replace('_', ' ') },
                    "draw_ped_ramps", "ped_ramp", new[] { "pedRamps" }, new[] { "curb_return_face*", "*:curb_face*" }, Array.Empty<string>());
            if (low.StartsWith("island") || low.Contains("median") || low.Contains("channeliz"))
                return Meta("island", HumanizeId(id), new[] { "central median", "median", "channelizing island", "island", "median island", id.Replace('_', ' ') },
                    "draw_channelizing_island", "island_polyline", new[] { "medianWidthM", "islandNoseRadiusM" },
                    new[] { "*:ep_*" }, new[] { "stop_bar*", "crosswalk*" });
            if (low.Contains(":cl") || low.EndsWith(":cl") || low == "cl")
                return Meta("band", HumanizeId(id), new[] { "centerline", "cl", id.Replace('_', ' ').Replace(':', ' ') },
                    "draw_approach_bands", "offset_polyline", new[] { "approachLengthM" }, Array.Empty<string>(),
                    new[] { "*:ep_*", "curb_return*", "sidewalk_return*", "stop_bar*", "crosswalk*", "ped_ramp*", "island*" });
            if (low.Contains(":ep_") || low.Contains("ep_near") || low.Contains("ep_far") || low.Contains("ep_left") || low.Contains("ep_right"))
                return Meta("band", HumanizeId(id), new[] { "edge of pavement", "ep", "lane edge", id.Replace('_', ' ').Replace(':', ' ') },
                    "draw_approach_bands", "offset_polyline", new[] { "laneWidthM", "lanesEachSide" },
                    new[] { "*:cl", "*:cl_*", "cl" },
                    new[] { "curb_return*", "sidewalk_return*", "*:curb*", "stop_bar*", "crosswalk*", "ped_ramp*", "closure*" });
            if (low.Contains("curb") || low.Contains(":sw") || low.Contains("sidewalk"))
                return Meta("band", HumanizeId(id), new[] { id.Replace('_', ' ').Replace(':', ' ') },
                    "draw_approach_bands", "offset_polyline", new[] { "curbFaceWidthM", "sidewalkWidthM" }, new[] { "*:ep_*" },
                    new[] { "curb_return*", "sidewalk_return*", "ped_ramp*" });
            if (low.StartsWith("closure") || low.Contains("closure"))
                return Meta("closure", HumanizeId(id), new[] { "closure", "throat closure", id.Replace('_', ' ') }, "draw_closures", "offset_polyline",
                    Array.Empty<string>(), new[] { "*:ep_*", "curb_return*" }, Array.Empty<string>());
            if (low.Contains("lane") || low.Contains("lt_") || low.Contains("left_turn") || low.Contains("turn_pocket"))
                return Meta("lane", HumanizeId(id), new[] { "left turn lane", "left-turn lane", "LT lane", "turn pocket", id.Replace('_', ' ') },
                    "draw_approach_bands", "offset_polyline", new[] { "laneWidthM", "lanesEachSide", "majorLanesAtIntersection" },
                    new[] { "*:cl" }, new[] { "*:ep_*", "curb_return*", "stop_bar*", "crosswalk*" });

            // Ids matching no rule get family "other", step execute_all, geometry "unknown" and no
            // links.
            return Meta("other", HumanizeId(id), new[] { id.Replace('_', ' ') }, "execute_all", "unknown",
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        }

        /// <summary>
        /// DependsOn and Invalidates hold glob patterns, not ids; UpsertElements resolves them into
        /// concrete id lists on each row.
        /// </summary>
        public sealed class ElementRecipe
        {
            public string Family;
            public string Label;
            public string[] Aliases;
            public string Step;
            public string GeometryType;
            public string[] Params;
            public string[] DependsOn;
            public string[] Invalidates;
        }

        /// <summary>
        /// kind is stored as GeometryType, which NormalizeGeom writes as geom.kind.
        /// </summary>
        private static ElementRecipe Meta(string family, string label, string[] aliases, string step, string kind,
            string[] paramsRef, string[] dependsOn, string[] invalidates)
            => new ElementRecipe
            {
                Family = family,
                Label = label,
                Aliases = aliases,
                Step = step,
                GeometryType = kind,
                Params = paramsRef,
                DependsOn = dependsOn,
                Invalidates = invalidates
            };

        /// <summary>
        /// A "_neg" or "_pos" id adds left/negative or right/positive variants of each base name.
        /// For example, "curb_return_face_neg_1" with "curb return" gives "curb return", "curb
        /// return left", "curb return negative", "left curb return" and "curb return face neg 1".
        /// Base names enter the list twice, and Distinct keeps one of each, ignoring case.
        /// </summary>
        private static string[] BuildAliases(string id, params string[] baseNames)
        {
            string side = id.Contains("_neg") ? "neg" : id.Contains("_pos") ? "pos" : "";
            var names = new List<string>(baseNames);
            foreach (string b in baseNames)
            {
                names.Add(b);
                if (side == "neg")
                {
                    names.Add(b + " left");
                    names.Add(b + " negative");
                    names.Add("left " + b);
                }
                if (side == "pos")
                {
                    names.Add(b + " right");
                    names.Add(b + " positive");
                    names.Add("right " + b);
                }
            }
            names.Add(id.Replace('_', ' '));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Every return depends on the edge, curb and sidewalk bands of any approach, plus any
        /// minor: or major_ ids.
        /// </summary>
        private static string[] ReturnDependsOn(string id, string side)
        {
            return new[] { "*:ep_*", "*:curb*", "*:sw*", "minor:*", "major_*:*" };
        }

        /// <summary>
        /// Patterns are matched against every other row's id. The set removes repeats across
        /// patterns, so "stop_bar*" and "*bar*" both matching "stop_bar_minor" yield it once.
        /// </summary>
        private static string[] ResolveGlobPatterns(string[] patterns, JArray elms, string selfId)
        {
            if (patterns == null || patterns.Length == 0) return Array.Empty<string>();
            var ids = (elms ?? new JArray()).OfType<JObject>().Select(e => (string)e["id"])
                .Where(s => !string.IsNullOrEmpty(s) && !string.Equals(s, selfId, StringComparison.OrdinalIgnoreCase)).ToList();
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pat in patterns)
            {
                foreach (string id in ids)
                {
                    if (GlobMatch(pat, id)) result.Add(id);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Matching ignores case. Patterns without inner stars are handled as exact, prefix, suffix
        /// or contains, so "*:ep_*" matches "major_1:ep_left" because it contains ":ep_".
        /// </summary>
        private static bool GlobMatch(string pattern, string text)
        {
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(text)) return false;
            pattern = pattern.ToLowerInvariant();
            text = text.ToLowerInvariant();
            if (pattern == text) return true;
            // Stars at either end are trimmed before this check, so only a pattern such as "a*b"
            // is sent to the segment scan below.
            bool innerStar = pattern.Trim('*').Contains("*");
            if (!innerStar && pattern.EndsWith("*") && pattern.StartsWith("*"))
                return text.Contains(pattern.Trim('*'));
            if (!innerStar && pattern.EndsWith("*")) return text.StartsWith(pattern.TrimEnd('*'));
            if (!innerStar && pattern.StartsWith("*")) return text.EndsWith(pattern.TrimStart('*'));
            if (pattern.Contains("*"))
            {
                // case-insensitive multi-segment glob (e.g. left_turn_lane:*_ls_cl)
                string[] parts = pattern.Split('*');
                // The first segment must be a prefix. Each later segment is then searched for
                // after the end of the previous match, so the segments must appear in order
                // without overlapping.
                if (!text.StartsWith(parts[0])) return false;
                int pos = parts[0].Length;
                for (int i = 1; i < parts.Length; i++)
                {
                    if (parts[i].Length == 0) continue;
                    pos = text.IndexOf(parts[i], pos, StringComparison.Ordinal);
                    if (pos < 0) return false;
                    pos += parts[i].Length;
                }
                return true;
            }
            // Only a pattern without stars that differs from the text reaches here.
            return false;
        }

        /// <summary>
        /// Only the listed keys are copied, and kind comes from the recipe rather than the row.
        /// Handles of one character are ignored, as in UpsertElements.
        /// </summary>
        private static JObject NormalizeGeom(JObject row, string kind)
        {
            JObject g = new JObject { ["kind"] = kind };
            foreach (string k in new[] { "radius", "offsetM", "station", "widthM", "center", "tangentMajor", "tangentMinor", "fillet", "tag" })
            {
                if (row[k] != null) g[k] = row[k];
            }
            string handle = (string)row["handle"] ?? (string)row["Handle"];
            if (!string.IsNullOrEmpty(handle) && handle.Length > 1)
                g["handle"] = handle;
            return g;
        }

        /// <summary>
        /// Upper-cases the first character and turns '_' and ':' into spaces, so "major_1:ep_left"
        /// becomes "Major 1 ep left".
        /// </summary>
        private static string HumanizeId(string id)
        {
            if (string.IsNullOrEmpty(id)) return "Element";
            return char.ToUpperInvariant(id[0]) + id.Substring(1).Replace('_', ' ').Replace(':', ' ');
        }

        /// <summary>
        /// Existing params are deep-cloned, so the stored object is not changed in place. Incoming
        /// keys overwrite and the rest are kept: {a:1,b:2} with {b:3,c:4} gives {a:1,b:3,c:4}.
        /// </summary>
        private static JObject MergeParams(JObject existing, JObject incoming)
        {
            var merged = existing != null ? (JObject)existing.DeepClone() : new JObject();
            if (incoming == null) return merged;
            foreach (JProperty p in incoming.Properties())
                merged[p.Name] = p.Value;
            return merged;
        }

        /// <summary>
        /// Null becomes "unnamed", and any character other than a letter, digit, '-', '_' or '.'
        /// becomes '_', so "A/B 2" becomes "A_B_2".
        /// </summary>
        private static string Sanitize(string s)
            => new string((s ?? "unnamed").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray());
    }
}
