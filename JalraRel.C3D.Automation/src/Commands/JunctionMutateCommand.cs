/*
 * Carries out an agent's junction request against a junction scene graph kept by
 * JunctionSceneStore. It can read a saved scene, resolve a query or ids to scene elements, or
 * change the scene and the drawing. A mutate request is first turned into a list of ops. Each op
 * runs under one document lock and one transaction: it erases drawing entities by their stored hex
 * handles, updates scene elements or params, and queues draw steps. The queued steps are then
 * rerun in a fixed order through DrawDetailedTIntersectionCommand.RunStepInTransaction, and the
 * entities they return are written back into the scene before the commit and the save. Results are
 * returned as JSON strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Exception = System.Exception;

#pragma warning disable CS0618

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// One public agent op: <c>junction_mutate</c> with inner <c>op</c>
    /// get | resolve | mutate.
    /// </summary>
    public static class JunctionMutateCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            var raw = req.RawJson != null ? JObject.Parse(req.RawJson) : new JObject();
            // A null Action counts as empty, so with no op in the JSON it falls through to "get".
            var actionLower = (req.Action ?? "").ToLowerInvariant();
            // Prefer rawJson.op (mutate|resolve|get), then rawJson.operation. Otherwise the
            // top-level action name decides: junction_mutate | junction_resolve, else get.
            var op = raw["op"]?.ToString();
            // Examples: an empty JSON object with action "junction_resolve" gives "resolve". The
            // JSON {"op":" Mutate "} gives "mutate" whatever the action is, because of the trim
            // and lowercase below.
            if (op == null)
            {
                op = raw["operation"]?.ToString() ??
                     (actionLower == "junction_mutate" ? "mutate"
                         : actionLower == "junction_resolve" ? "resolve"
                         : "get");
            }
            op = op.Trim().ToLowerInvariant();

            try
            {
                switch (op)
                {
                    case "get":
                    // "get_scene" is accepted as another name for "get".
                    case "get_scene":
                        return GetScene(raw);
                    case "resolve":
                        return ResolveOnly(raw);
                    case "mutate":
                        return Mutate(doc, db, raw);
                    default:
                        // The message lists the accepted names so the agent can retry.
                        return Fail("Unknown op '" + op + "'. Use get|resolve|mutate.");
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by an op comes back as a failure carrying only its message.
                // Inside Mutate, a throw leaves the using block without a commit, so the
                // transaction's drawing changes are rolled back and the scene is not saved.
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// op="get": load the scene graph for <c>raw["junctionId"]</c> (newest saved
        /// scene in JunctionSceneStore when the caller omits the id). Read-only.
        /// Returns scene + summary(scene); fails when no id is given and no scene is saved.
        /// </summary>
        private static string GetScene(JObject raw)
        {
            var id = raw["junctionId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
            {
                var dir = JunctionSceneStore.StoreDir;
                // Picks the most recently written *.json file in the store directory and takes its
                // file name, minus the extension, as the junction id.
                var newest = Directory.Exists(dir)
                    ? new DirectoryInfo(dir).GetFiles("*.json")
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .FirstOrDefault()
                    : null;
                if (newest == null)
                {
                    return Fail("No junctionId and no saved scenes. Draw an intersection first.");
                }
                id = Path.GetFileNameWithoutExtension(newest.Name);
            }

            var scene = JunctionSceneStore.LoadOrCreate(id);
            // The junctionId and storePath in the reply come from the loaded scene's own
            // junctionId field, not from the id used to load it.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                op = "get",
                junctionId = scene["junctionId"]?.ToString(),
                storePath = JunctionSceneStore.ScenePath(scene["junctionId"]?.ToString()),
                scene,
                summary = JunctionSceneStore.Summary(scene),
            }, Formatting.Indented);
        }

        /// <summary>
        /// Needs a junctionId. It passes the query (or "text" when there is no query) and any
        /// elementIds and handles arrays to JunctionSceneStore.Resolve, then stamps junctionId and
        /// op onto that result. A non-array elementIds or handles value becomes null through the
        /// "as" casts. This method never calls Save.
        /// </summary>
        private static string ResolveOnly(JObject raw)
        {
            var id = raw["junctionId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id)) return Fail("junctionId required for resolve.");
            var scene = JunctionSceneStore.LoadOrCreate(id);
            var elementIds = raw["elementIds"] as JArray;
            var handles = raw["handles"] as JArray;
            var text = raw["query"]?.ToString() ?? raw["text"]?.ToString();
            var ids = elementIds?.Select(t => t.ToString()).ToList();
            var hs = handles?.Select(t => t.ToString()).ToList();
            var r = JunctionSceneStore.Resolve(scene, text, ids, hs);
            r["junctionId"] = id;
            r["op"] = "resolve";
            return r.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Needs a junctionId. Every op shares the one scene object and the one transaction. Steps
        /// from all ops are gathered and run once each at the end, so two ops that touch the same
        /// step cause a single redraw. Scene writes are saved only after a commit.
        /// </summary>
        private static string Mutate(Document doc, Database db, JObject raw)
        {
            var id = raw["junctionId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id)) return Fail("junctionId required for mutate.");

            var scene = JunctionSceneStore.LoadOrCreate(id);
            JArray ops;
            // Agents often send a single mutate op (remove|redraw form or patch_params style
            // with targeting at top-level). Fold that into ops[] so the mutate branch still runs.
            if (raw["ops"] is JArray opsArr && opsArr.Count > 0)
                ops = opsArr;
            else
            {
                // This branch runs when ops is missing, is not an array, or is empty. One request
                // can produce both a targeting op and a patch_params op, and the targeting op goes
                // first.
                ops = new JArray();
                // Targeting (remove|redraw|mutateOp) from wrapper args
                if (raw["elementIds"] != null || raw["query"] != null
                    || raw["handles"] != null || raw["failedChecklistIds"] != null)
                {
                    // mutateOp defaults to "redraw". The targeting fields are copied as they are,
                    // nulls included; ResolveRoots falls back to the wrapper fields anyway.
                    ops.Add(new JObject
                    {
                        ["op"] = raw["mutateOp"]?.ToString() ?? "redraw",
                        ["elementIds"] = raw["elementIds"],
                        ["query"] = raw["query"],
                        ["handles"] = raw["handles"],
                        ["failedChecklistIds"] = raw["failedChecklistIds"],
                    });
                }

                // Param targeting from wrapper paramPatch
                if (raw["paramPatch"] is JObject wrapperPatch)
                {
                    ops.Add(new JObject
                    {
                        ["op"] = "patch_params",
                        ["patch"] = wrapperPatch,
                    });
                }
            }

            // For example, a request carrying only a junctionId ends here.
            if (ops.Count == 0) return Fail("ops[] required (patch_params|remove|add|redraw).");

            // "erased" collects erased handle strings across all ops and may hold repeats; they
            // are removed only in the final reply. stepsToRedraw ignores case, so each step is
            // queued once.
            var applied = new List<object>();
            var erased = new List<string>();
            var unsupported = new List<object>();
            var stepsToRedraw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The document lock lets the database be written from outside a command. The single
            // transaction covers every op and every redraw, so they commit together.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Entries of ops that are not JSON objects are skipped without a record. Each
                // handled op ends with continue; anything else reaches the "Unknown op" record.
                foreach (var opTok in ops.OfType<JObject>())
                {
                    var opName = (opTok["op"]?.ToString() ?? "").Trim().ToLowerInvariant();

                    if (opName == "patch_params")
                    {
                        // The op's own patch wins; the wrapper's paramPatch is the fallback.
                        var patch = opTok["patch"] as JObject ?? raw["paramPatch"] as JObject;
                        if (patch == null) { applied.Add(new { op = opName, ok = false, message = "patch required" }); continue; }

                        var @params = scene["params"] as JObject ?? new JObject();
                        // This is a shallow merge. Each patch key replaces that top-level key in
                        // the scene params, so a nested object is replaced whole and not merged.
                        foreach (var p in patch.Properties()) @params[p.Name] = p.Value;
                        scene["params"] = @params;

                        // Roots are the elements whose paramsRef lists a patched key, compared
                        // without regard to case. For example, the patch {"laneWidthM":3.5} makes
                        // a root of every element whose paramsRef contains "laneWidthM". Elements
                        // without paramsRef are never roots.
                        var keys = patch.Properties().Select(x => x.Name).ToArray();
                        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var el in (scene["elements"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            var paramsRef = el["paramsRef"] as JArray;
                            if (paramsRef == null) continue;
                            foreach (var key in keys)
                            {
                                if (paramsRef.Any(pr => string.Equals(pr.ToString(), key, StringComparison.OrdinalIgnoreCase)))
                                    roots.Add(el["id"].ToString());
                            }
                        }

                        // The roots are expanded without following dependsOn. The dependents are
                        // erased from the drawing and their handles are cleared, but they are not
                        // marked removed, and each one's step is queued. The island step gets no
                        // special case here.
                        var dependents = JunctionSceneStore.ExpandInvalidates(scene, roots, followDependsOn: false);
                        erased.AddRange(EraseIds(tr, db, scene, dependents));
                        foreach (var did in dependents)
                        {
                            var step = JunctionSceneStore.FindElement(scene["elements"] as JArray, did)?["step"]?.ToString();
                            if (!string.IsNullOrEmpty(step)) stepsToRedraw.Add(step);
                        }

                        // This record has no "ok" field, so it counts as applied in the success
                        // check.
                        applied.Add(new { op = opName, roots = roots.ToArray(), invalidated = dependents.ToArray(), patch });
                        continue;
                    }

                    if (opName == "remove")
                    {
                        // The message from ResolveRoots is reported only when nothing matched.
                        var roots = ResolveRoots(scene, opTok, raw, out var removeMsg);
                        if (roots.Count == 0)
                        {
                            applied.Add(new { op = opName, ok = false, message = removeMsg });
                            continue;
                        }
                        // Remove also follows dependsOn, so it can reach more elements than a
                        // redraw of the same roots. The elements are marked removed and stay in
                        // the array, and no step is queued, so nothing is redrawn.
                        var kill = JunctionSceneStore.ExpandInvalidates(scene, roots, followDependsOn: true);
                        erased.AddRange(EraseIds(tr, db, scene, kill));
                        JunctionSceneStore.MarkRemoved(scene, kill);
                        // erased.Count is the running total across all ops so far, not just this
                        // op.
                        applied.Add(new { op = opName, roots = roots.ToArray(), invalidated = kill.ToArray(), erased = erased.Count });
                        continue;
                    }

                    if (opName == "redraw")
                    {
                        var roots = ResolveRoots(scene, opTok, raw, out var redrawMsg);
                        if (roots.Count == 0)
                        {
                            applied.Add(new { op = opName, ok = false, message = redrawMsg });
                            continue;
                        }
                        // The elements are erased, their handles are cleared, and their steps are
                        // queued. An element without a step is skipped without any note.
                        var invalidated = JunctionSceneStore.ExpandInvalidates(scene, roots, followDependsOn: false);
                        erased.AddRange(EraseIds(tr, db, scene, invalidated));
                        JunctionSceneStore.ClearHandles(scene, invalidated);
                        foreach (var eid in invalidated)
                        {
                            var step = JunctionSceneStore.FindElement(scene["elements"] as JArray, eid)?["step"]?.ToString();
                            // Island elements are not queued. They stay erased with their handles
                            // cleared and are reported as unsupported.
                            if (!string.IsNullOrEmpty(step) && step != "draw_channelizing_island")
                                stepsToRedraw.Add(step);
                            else if (step == "draw_channelizing_island")
                                unsupported.Add(new { elementId = eid, family = "island",
                                    message = "island redraw handler not wired; element erased — re-add via island tool" });
                        }
                        applied.Add(new { op = opName, roots = roots.ToArray(), invalidated = invalidated.ToArray() });
                        continue;
                    }

                    if (opName == "add")
                    {
                        var intent = opTok["intent"] as JObject ?? new JObject();
                        // The family comes from intent.family, or else from the op-level family.
                        var family = intent["family"]?.ToString() ?? opTok["family"]?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(family))
                        {
                            unsupported.Add(new { family = "(missing)", message = "intent.family required" });
                            applied.Add(new { op = opName, ok = false, message = "intent.family required" });
                            continue;
                        }

                        // Without intent.id, the id is the family plus the first 6 hex characters
                        // of a new GUID, for example "crosswalk_3fa85f".
                        var newId = intent["id"]?.ToString() ?? $"{family}_{Guid.NewGuid().ToString("N").Substring(0, 6)}";
                        // DescribeRole receives the id with the family in front. For example, id
                        // "north" with family "crosswalk" becomes "crosswalk_north"; an id that
                        // already starts with the family is passed unchanged.
                        var role = JunctionSceneStore.DescribeRole(newId.StartsWith(family) ? newId : family + "_" + newId);
                        var elements = scene["elements"] as JArray;
                        if (elements == null) scene["elements"] = elements = new JArray();
                        // An existing element with the same id is left untouched, but its role's
                        // step is still checked below.
                        if (JunctionSceneStore.FindElement(elements, newId) == null)
                        {
                            elements.Add(new JObject
                            {
                                ["id"] = newId,
                                ["family"] = string.IsNullOrEmpty(family) ? role.Family : family,
                                ["label"] = intent["label"]?.ToString() ?? role.Label,
                                ["aliases"] = intent["aliases"] as JArray ?? new JArray(role.Aliases),
                                ["handles"] = new JArray(),
                                ["geom"] = intent["geom"] as JObject ?? new JObject { ["kind"] = role.Kind },
                                ["paramsRef"] = new JArray(role.ParamsRef),
                                ["dependsOn"] = new JArray(),
                                ["invalidates"] = new JArray(),
                                ["step"] = role.Step,
                                ["status"] = "planned",
                            });
                        }

                        var step = role.Step;
                        // Only these seven steps can be redrawn here. The step comes from the
                        // role, not from the intent.
                        if (step == "draw_approach_bands" || step == "draw_curb_returns"
                            || step == "draw_stop_bar" || step == "draw_crosswalks"
                            || step == "draw_ped_ramps" || step == "draw_curb_ramps"
                            || step == "draw_closures")
                        {
                            stepsToRedraw.Add(step);
                            applied.Add(new { op = opName, elementId = newId, family, redraw = true, step });
                        }
                        else
                        {
                            // Any other step stays in the scene with status "planned", and no
                            // drawing changes are made for it.
                            unsupported.Add(new
                            {
                                elementId = newId,
                                family,
                                message = $"No draw handler for step '{step}' yet. Element recorded as planned — will not wipe junction.",
                            });
                            applied.Add(new { op = opName, elementId = newId, family, recordedPlanned = true, unsupported = true });
                        }
                        continue;
                    }

                    // Any other op name is recorded as failed and changes nothing.
                    applied.Add(new { op = opName, ok = false, message = "Unknown op" });
                }

                // The run order is fixed whatever order the ops came in. For example, if
                // crosswalks and approach bands are both queued, bands run first, so their fresh
                // entities reach the later steps.
                var redrawOrder = new[]
                {
                    "draw_approach_bands", "draw_curb_returns", "draw_closures", "draw_stop_bar",
                    "draw_crosswalks", "draw_ped_ramps", "draw_curb_ramps",
                };
                var redrawResults = new List<object>();
                if (stepsToRedraw.Count > 0)
                {
                    // BuildDrawRaw merges the scene params, the layer map, the alignments and the
                    // agent's knob keys into the input for the draw steps.
                    var drawRaw = BuildDrawRaw(scene, raw);
                    // Re-seed layerMap from scene so add-path redraws use the same explicit map.
                    Dictionary<string, string> sceneLayerMap = null;
                    // A layerMap on the mutate request wins over the scene's. Values are turned
                    // into strings and keys ignore case.
                    if (drawRaw["layerMap"] is JObject lm0)
                        sceneLayerMap = lm0.Properties().ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
                    else if (scene["layerMap"] is JObject lm1)
                        sceneLayerMap = lm1.Properties().ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
                    if (sceneLayerMap == null || sceneLayerMap.Count == 0)
                    {
                        // This early exit still commits the erasures already made and saves the
                        // scene, so the erased entities stay erased with no redraw.
                        tr.Commit(); // keep scene writes from above
                        JunctionSceneStore.Save(scene);
                        return Fail("mutate needs layerMap on the scene (from prior draw). Pass layerMap on mutate.");
                    }

                    // The scene's junction point and alignments override what BuildDrawRaw set;
                    // BuildDrawRaw takes the junction point only from the scene.
                    if (scene["junction"] != null) drawRaw["junctionPoint"] = scene["junction"];
                    if (scene["alignments"] is JObject als)
                    {
                        if (als["major"] != null) drawRaw["alignmentMajor"] = als["major"];
                        if (als["minor"] != null) drawRaw["alignmentMinor"] = als["minor"];
                    }

                    // Carry known band entities across steps
                    if (drawRaw["_approachEntities"] == null)
                        drawRaw["_approachEntities"] = ApproachEntitiesFromScene(scene);

                    // Queued steps that are not in redrawOrder never run. They still appear in
                    // redrawSteps and count toward success.
                    foreach (var step in redrawOrder.Where(s => stepsToRedraw.Contains(s)))
                    {
                        drawRaw["step"] = step;
                        // Each step writes through the same transaction. Its reply is parsed as
                        // JSON, and a missing "success" counts as false.
                        var resp = DrawDetailedTIntersectionCommand.RunStepInTransaction(
                            tr, db, drawRaw, sceneLayerMap, step);
                        var parsed = JObject.Parse(resp);
                        redrawResults.Add(new { step, success = (bool?)parsed["success"] ?? false, message = parsed["message"]?.ToString() });
                        // The first failing step stops the loop. What the ops and earlier steps
                        // did is committed and saved, the results so far are returned, and the
                        // later steps are skipped.
                        if ((bool?)parsed["success"] != true)
                        {
                            tr.Commit();
                            JunctionSceneStore.Save(scene);
                            return JsonConvert.SerializeObject(new
                            {
                                success = false,
                                op = "mutate",
                                junctionId = id,
                                message = $"Redraw step '{step}' failed: {parsed["message"]}",
                                applied,
                                erased,
                                unsupported,
                                redraw = redrawResults,
                                summary = JunctionSceneStore.Summary(scene),
                            }, Formatting.Indented);
                        }

                        // Entities come from CollectDrawEntities, or else from the reply's
                        // "entities" array, and are upserted under this step. The approach-band
                        // result replaces _approachEntities so the later steps in this loop use
                        // the new bands.
                        var stepEntities = DrawDetailedTIntersectionCommand.CollectDrawEntities(parsed)
                            ?? parsed["entities"] as JArray;
                        if (stepEntities != null && stepEntities.Count > 0)
                        {
                            JunctionSceneStore.UpsertFromDraw(scene, step, stepEntities, null);
                            if (step == "draw_approach_bands")
                                drawRaw["_approachEntities"] = stepEntities;
                        }
                    }
                }

                tr.Commit();
            }

            // Saving after the commit means the scene on disk only reflects drawing changes that
            // were committed.
            JunctionSceneStore.Save(scene);

            // Partial success: full stepsToRedraw ran, but some ops hit unsupported families. When
            // every op failed (ok false), nothing was changed and there is no success.
            bool anyApplied = applied.Any(a => (bool?)JObject.FromObject(a)["ok"] != false);
            // Example: one add of a family that has no handler leaves anyApplied true, one
            // unsupported item, no steps and nothing erased, so success is false. The same add
            // next to a redraw that erased something gives success true.
            bool success = anyApplied && (unsupported.Count == 0 || stepsToRedraw.Count > 0 || erased.Count > 0);

            return JsonConvert.SerializeObject(new
            {
                success,
                op = "mutate",
                junctionId = id,
                storePath = JunctionSceneStore.ScenePath(id),
                applied,
                erased = erased.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                redrawSteps = stepsToRedraw.ToArray(),
                unsupported = unsupported.Count > 0 ? unsupported : null,
                summary = JunctionSceneStore.Summary(scene),
                message = !anyApplied ? "Nothing changed: every op failed."
                    : unsupported.Count > 0
                    ? "Mutate applied with unsupportedFamily items — junction was NOT fully wiped."
                    : "Mutate applied to subgraph only.",
            }, Formatting.Indented);
        }

        /// <summary>
        /// Builds the union of the ids mapped from failed checklist items and the ids Resolve
        /// returns. Each field is read from the op first and from the wrapper second. Resolve is
        /// called even when checklist ids already matched.
        /// </summary>
        private static List<string> ResolveRoots(JObject scene, JObject opTok, JObject raw, out string message)
        {
            var elementIds = opTok["elementIds"] as JArray ?? raw["elementIds"] as JArray;
            var handles = opTok["handles"] as JArray ?? raw["handles"] as JArray;
            var text = opTok["query"]?.ToString() ?? raw["query"]?.ToString();
            var failed = opTok["failedChecklistIds"] as JArray ?? raw["failedChecklistIds"] as JArray;

            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (failed != null)
            {
                foreach (var fid in failed.Select(t => t.ToString()))
                {
                    foreach (var mapped in ChecklistToElementIds(scene, fid))
                        roots.Add(mapped);
                }
            }

            var r = JunctionSceneStore.Resolve(scene, text,
                elementIds?.Select(t => t.ToString()).ToList(),
                handles?.Select(t => t.ToString()).ToList());
            foreach (var eid in (r["elementIds"] as JArray) ?? new JArray())
                roots.Add(eid.ToString());
            message = r["message"]?.ToString() ?? "";
            if (roots.Count == 0 && (r["ambiguous"] as JToken)?.Value<bool>() == true)
                message = r["message"]?.ToString() ?? "Ambiguous";
            return roots.ToList();
        }

        /// <summary>Maps a QA failed checklist item id to element ids in the scene graph.</summary>
        private static IEnumerable<string> ChecklistToElementIds(JObject scene, string checklistId)
        {
            var elements = scene["elements"] as JArray ?? new JArray();
            var id = (checklistId ?? "").ToLowerInvariant();
            string[] patterns;
            // The checklist id is lowercased first. An unknown id gets no patterns and so maps to
            // no elements.
            switch (id)
            {
                case "throat_opening":
                    patterns = new[] { "*:ep_near", "*:ep_*", "closure*" };
                    break;
                case "concentric_returns":
                    patterns = new[] { "curb_return*", "sidewalk_return*" };
                    break;
                case "band_continuity":
                    patterns = new[] { "*:cl", "*:ep_*", "*:curb*", "*:sw*" };
                    break;
                case "far_side_closure":
                    patterns = new[] { "*:ep_far", "closure*", "major_far:*" };
                    break;
                case "stop_bar":
                    patterns = new[] { "stop_bar*" };
                    break;
                case "crosswalks":
                    patterns = new[] { "crosswalk*" };
                    break;
                case "asymmetry":
                    patterns = new[] { "curb_return*" };
                    break;
                default:
                    patterns = Array.Empty<string>();
                    break;
            }

            // This is a lazy iterator. An element that matches several patterns is yielded several
            // times; callers add the results to a HashSet, so the repeats collapse.
            foreach (var el in elements.OfType<JObject>())
            {
                var eid = el["id"]?.ToString() ?? "";
                foreach (var p in patterns)
                {
                    if (Glob(p, eid)) yield return eid;
                }
            }
        }

        /// <summary>
        /// Case-insensitive match that only handles a leading or trailing "*". "*:ep_*" means
        /// "contains ':ep_'" and "major_far:*" means "starts with 'major_far:'". A "*" in the
        /// middle is compared literally, and "*" alone matches everything.
        /// </summary>
        private static bool Glob(string pattern, string value)
        {
            pattern = (pattern ?? "").ToLowerInvariant();
            value = (value ?? "").ToLowerInvariant();
            if (pattern.EndsWith("*") && pattern.StartsWith("*"))
                return value.Contains(pattern.Trim('*'));
            if (pattern.EndsWith("*"))
                return value.StartsWith(pattern.TrimEnd('*'));
            if (pattern.StartsWith("*"))
                return value.EndsWith(pattern.TrimStart('*')) || value.Contains(pattern.Trim('*'));
            return pattern == value;
        }

        /// <summary>
        /// Returns only the handles that were really erased. Handles for every given id are cleared
        /// from the scene, including those that failed to erase.
        /// </summary>
        private static List<string> EraseIds(Transaction tr, Database db, JObject scene, IEnumerable<string> ids)
        {
            var handles = JunctionSceneStore.CollectHandles(scene, ids);
            var erased = new List<string>();
            foreach (var h in handles)
            {
                if (TryErase(tr, db, h)) erased.Add(h);
            }
            JunctionSceneStore.ClearHandles(scene, ids);
            return erased;
        }

        /// <summary>
        /// The handle string is read as hexadecimal, so "2A3" is handle 675. It returns false for
        /// an invalid id, a non-DBObject, an object already erased, or any exception, such as bad
        /// hex or an unknown handle.
        /// </summary>
        private static bool TryErase(Transaction tr, Database db, string handle)
        {
            try
            {
                var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                if (!id.IsValid) return false;
                var ent = tr.GetObject(id, OpenMode.ForWrite) as DBObject;
                if (ent == null || ent.IsErased) return false;
                ent.Erase();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one record for each band element (by family or by the approach-band step) that is
        /// not removed and has at least one handle. Only the first handle is used, and the element
        /// id is the role.
        /// </summary>
        private static JArray ApproachEntitiesFromScene(JObject scene)
        {
            var arr = new JArray();
            foreach (var el in scene["elements"] as JArray ?? new JArray())
            {
                if (!(el is JObject o)) continue;
                if (o["status"]?.ToString() == "removed") continue;
                var fam = o["family"]?.ToString();
                if (!string.Equals(fam, "band", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(o["step"]?.ToString(), "draw_approach_bands", StringComparison.OrdinalIgnoreCase))
                    continue;
                var handles = o["handles"] as JArray;
                if (handles == null || handles.Count == 0) continue;
                arr.Add(new JObject
                {
                    ["role"] = o["id"],
                    ["handle"] = handles[0],
                    ["layer"] = o["layer"],
                    ["tag"] = o["tag"],
                    ["offsetM"] = o["geom"]?["offsetM"],
                });
            }
            return arr;
        }

        /// <summary>
        /// Starts from a copy of the scene params. The request's layerMap wins over the scene's,
        /// and each alignment comes from the scene first and the request second. The listed knobs
        /// on the request then override params of the same name. These overrides affect only this
        /// draw and are not written back into the scene params.
        /// </summary>
        private static JObject BuildDrawRaw(JObject scene, JObject mutateRaw)
        {
            var raw = new JObject();
            if (scene["params"] is JObject p)
                foreach (var sp in p.Properties()) raw[sp.Name] = sp.Value;
            if (mutateRaw["layerMap"] != null) raw["layerMap"] = mutateRaw["layerMap"];
            else if (scene["layerMap"] != null) raw["layerMap"] = scene["layerMap"];
            if (scene["alignments"] is JObject al)
            {
                raw["alignmentMajor"] = al["major"] ?? mutateRaw["alignmentMajor"];
                raw["alignmentMinor"] = al["minor"] ?? mutateRaw["alignmentMinor"];
            }
            else
            {
                raw["alignmentMajor"] = mutateRaw["alignmentMajor"];
                raw["alignmentMinor"] = mutateRaw["alignmentMinor"];
            }

            // Agent knobs pass through on mutate.
            foreach (var key in new[]
            {
                "laneWidthM", "lanesEachSide", "curbFaceWidthM", "sidewalkWidthM",
                "curbReturnRadiusM", "approachLengthM", "pedRamps", "markings", "crossings",
                "drawCurbFace", "drawCurbBack", "drawSidewalk", "epOffsetM", "curbBackOffsetM",
                "sidewalkOuterOffsetM", "approachEntities", "allowGeometricReturnFallback",
                "forceGeometricReturns",
            })
            {
                if (mutateRaw[key] != null) raw[key] = mutateRaw[key];
            }
            return raw;
        }

        private static string Fail(string message)
        {
            // The reply is compact JSON, and op is always "junction_mutate" whatever the inner op
            // was.
            return JsonConvert.SerializeObject(new { success = false, op = "junction_mutate", message });
        }
    }
}
