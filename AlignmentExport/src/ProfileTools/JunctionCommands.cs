/*
 * Handles JSON requests that read, look up or change a saved junction scene, which JunctionStore
 * loads and saves. Run parses the request body, picks the operation from "op", then "operation",
 * then the action name, and sends it to Get, Resolve or Mutate; thrown errors come back as a JSON
 * failure string. Mutate holds the document lock and one transaction for all its ops. Each op
 * edits the scene JObject in place and erases drawing entities by handle, and the draw steps it
 * touches are collected. Those steps are then re-run through ApproachFillets.DispatchStep in a
 * fixed order, their new entities are written back onto the scene, and the scene is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using AlignmentExport;
using DocumentEx = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ProfileTools
{
    /// <summary>
    /// junction get / resolve / mutate operations on saved junction scenes.
    /// </summary>
    public static class JunctionCommands
    {
        /// <summary>
        /// Entry point for the junction actions. It returns a JSON string in every case, with
        /// success false on bad JSON, an unknown op or any exception raised by a handler.
        /// </summary>
        public static string Run(DocumentEx doc, Database db, PipeRequest head)
        {
            JObject body;
            // A null raw body becomes an empty object, so the op falls back to the action name and
            // each handler sees no fields.
            try { body = head.GetRawJson() != null ? JObject.Parse(head.GetRawJson()) : new JObject(); }
            catch (Exception ex) { return Fail(ex.Message); }
            string tool = (head.Action ?? "").ToLowerInvariant();
            // An explicit "op" wins over "operation", which wins over the action. For example,
            // action "junction_resolve" with no op field gives "resolve", and any other action,
            // including an empty one, gives "get".
            string op = body["op"]?.ToString() ?? body["operation"]?.ToString()
                ?? (tool == "junction_mutate" ? "mutate" : tool == "junction_resolve" ? "resolve" : "get");
            // Trimming and lowercasing let " Mutate " or "GET" match the cases below.
            op = op.Trim().ToLowerInvariant();

            try
            {
                switch (op)
                {
                    case "get":
                    case "get_scene":
                        return Get(body);
                    case "resolve":
                        return Resolve(body);
                    case "mutate":
                        return Mutate(doc, db, body);
                    default:
                        return Fail("Unknown op '" + op + "'. Use get|resolve|mutate.");
                }
            }
            catch (Exception ex)
            {
                // Failures from JunctionStore loading or from the drawing calls inside Mutate end
                // up here as a failure string.
                return Fail(ex.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // get
        // ─────────────────────────────────────────────────────────────

        private static string Get(JObject body)
        {
            // With no junctionId, the scene whose JSON file in the junction folder was written
            // most recently is used.
            string idRaw = body["junctionId"]?.ToString();
            string id;
            if (string.IsNullOrWhiteSpace(idRaw))
            {
                string dir = JunctionStore.GetJunctionFolder();
                var latest = Directory.Exists(dir)
                    ? new DirectoryInfo(dir).GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                    : null;
                if (latest == null)
                    return Fail("No junctionId and no saved scenes. Draw an intersection first.");
                // The scene id is the file name without its extension, so "j42.json" loads scene
                // "j42".
                id = Path.GetFileNameWithoutExtension(latest.Name);
            }
            else
            {
                id = idRaw;
            }

            var scene = JunctionStore.LoadJunction(id);
            // junctionId and sceneVersion in the reply come from the loaded scene's own junctionId
            // field, not from the requested id.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                op = "get",
                junctionId = scene["junctionId"]?.ToString(),
                sceneVersion = JunctionStore.GetJunctionFilePath(scene["junctionId"]?.ToString()),
                scene,
                view = JunctionStore.SummarizeElements(scene)
            }, Formatting.Indented);
        }

        // ─────────────────────────────────────────────────────────────
        // resolve
        // ─────────────────────────────────────────────────────────────

        private static string Resolve(JObject body)
        {
            // Unlike get, resolve does not fall back to the latest scene, so the id is required.
            string id = body["junctionId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
                return Fail("junctionId required for resolve.");

            var scene = JunctionStore.LoadJunction(id);
            var ids = body["elementIds"] as JArray;
            var handles = body["handles"] as JArray;
            // "text" is accepted as an alias for "query" when query is absent.
            string q = body["query"]?.ToString() ?? body["text"]?.ToString();

            // Absent elementIds or handles arrays are passed as null sequences, not empty ones, so
            // the resolver can tell "not given" from "given but empty".
            var payload = JunctionStore.ResolveElements(
                scene,
                q,
                ids?.Select(t => t.ToString()),
                handles?.Select(t => t.ToString()));

            // The resolver's payload is extended in place with the id and op before it is
            // returned.
            payload["junctionId"] = id;
            payload["op"] = "resolve";
            return payload.ToString(Formatting.Indented);
        }

        // ─────────────────────────────────────────────────────────────
        // mutate
        // ─────────────────────────────────────────────────────────────

        private static string Mutate(DocumentEx doc, Database db, JObject body)
        {
            string id = body["junctionId"]?.ToString();
            if (string.IsNullOrWhiteSpace(id))
                return Fail("junctionId required for mutate.");

            var scene = JunctionStore.LoadJunction(id);
            // A non-empty ops array is used as is. Otherwise the top-level shorthand fields below
            // build the op list.
            var ops = body["ops"] as JArray;
            // Shorthand: patch_params + elementIds/query fold into one mutate.
            if (ops == null || ops.Count == 0)
            {
                ops = new JArray();
                // Any targeting field yields one op whose kind is mutateOp, defaulting to redraw.
                // A paramPatch then adds a patch_params op after it. For example, {query:"stop
                // bar", paramPatch:{laneWidthM:3.5}} becomes [redraw by query, patch_params].
                if (body["elementIds"] != null || body["query"] != null || body["handles"] != null
                    || body["failedChecklistIds"] != null)
                {
                    ops.Add(new JObject
                    {
                        ["op"] = body["mutateOp"]?.ToString() ?? "redraw",
                        ["elementIds"] = body["elementIds"],
                        ["query"] = body["query"],
                        ["handles"] = body["handles"],
                        ["failedChecklistIds"] = body["failedChecklistIds"]
                    });
                }
                var shPatch = body["paramPatch"] as JObject;
                if (shPatch != null)
                    ops.Add(new JObject { ["op"] = "patch_params", ["patch"] = shPatch });
            }

            // This check runs before the document is locked or a transaction starts, so an empty
            // request touches nothing.
            if (ops.Count == 0)
                return Fail("ops[] required (patch_params|remove|add|redraw).");

            // results holds one entry per op. erased collects the entity handles that were
            // actually erased. unsupportedFamily collects notes for elements that cannot be drawn
            // here. mutatedSteps is the case-insensitive set of draw steps to re-run after the
            // loop.
            var results = new List<object>();
            var erased = new List<string>();
            var unsupportedFamily = new List<object>();
            var mutatedSteps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // LockDocument for the whole mutating region.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Entries that are not JSON objects are skipped without a result entry.
                foreach (var jo in ops.OfType<JObject>())
                {
                    string opName = (jo["op"]?.ToString() ?? "").Trim().ToLowerInvariant();
                    switch (opName)
                    {
                        case "patch_params":
                        {
                            // An op without its own patch falls back to the top-level paramPatch.
                            var patch = jo["patch"] as JObject ?? body["paramPatch"] as JObject;
                            if (patch == null)
                            {
                                results.Add(new { op = opName, success = false, message = "patch required" });
                                break;
                            }

                            // This is a shallow merge: each patched key replaces the whole value
                            // in scene params, and keys not in the patch are kept.
                            var ps = scene["params"] as JObject;
                            if (ps == null) ps = new JObject();
                            foreach (var p in patch.Properties())
                                ps[p.Name] = p.Value;
                            scene["params"] = ps;

                            // An element counts as impacted when its paramsRef lists any patched
                            // key, compared case-insensitively; the set keeps each id only once.
                            var impacted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var el in (scene["elements"] as JArray ?? new JArray()).OfType<JObject>())
                            {
                                var pr = el["paramsRef"] as JArray;
                                if (pr == null) continue;
                                foreach (string key in patch.Properties().Select(p => p.Name))
                                {
                                    if (pr.Any(t => string.Equals(t.ToString(), key, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        impacted.Add(el["id"].ToString());
                                    }
                                }
                            }

                            // The impacted ids are expanded through
                            // JunctionStore.CollectInvalidatedIds, and that expanded set is what
                            // gets erased and queued for redraw.
                            var patched = JunctionStore.CollectInvalidatedIds(scene, impacted, false);
                            erased.AddRange(EraseIds(tr, db, scene, patched));
                            // Each invalidated element's step is queued so its geometry is
                            // regenerated later with the new params. Elements without a step are
                            // erased but not redrawn.
                            foreach (string id0 in patched)
                            {
                                string step = JunctionStore.FindElementById(scene["elements"] as JArray, id0)?["step"]?.ToString();
                                if (!string.IsNullOrEmpty(step)) mutatedSteps.Add(step);
                            }

                            // This result has no success field, so it counts as applied in the
                            // final anyApplied check.
                            results.Add(new
                            {
                                op = opName,
                                impacted = impacted.ToArray(),
                                invalidated = patched.ToArray(),
                                patch
                            });
                            break;
                        }

                        case "remove":
                        {
                            // If no targets resolve, the op records a failure with the resolver's
                            // message and nothing is erased.
                            List<string> plan = ResolveTargets(scene, jo, body, out string removeMsg);
                            if (plan.Count == 0) { results.Add(new { op = opName, success = false, message = removeMsg }); break; }
                            // Remove passes true to CollectInvalidatedIds, while patch_params and
                            // redraw pass false.
                            var cascade = JunctionStore.CollectInvalidatedIds(scene, plan, true);
                            erased.AddRange(EraseIds(tr, db, scene, cascade));
                            // EraseIds has already reset these elements to planned; they are now
                            // marked removed. Their steps are not queued, so removed elements are
                            // not redrawn.
                            JunctionStore.MarkElementsRemoved(scene, cascade);
                            // erasedTotal is the running count across all ops in this request, not
                            // just this one.
                            results.Add(new { op = opName, erasedIds = plan.ToArray(), cascade = cascade.ToArray(), erasedTotal = erased.Count });
                            break;
                        }

                        case "redraw":
                        {
                            // Regenerate the affected subgraph from its own stamps: erase + step re-draw.
                            List<string> plan = ResolveTargets(scene, jo, body, out string redrawMsg);
                            if (plan.Count == 0) { results.Add(new { op = opName, success = false, message = redrawMsg }); break; }
                            var affected = JunctionStore.CollectInvalidatedIds(scene, plan, false);
                            erased.AddRange(EraseIds(tr, db, scene, affected));
                            // Resets the affected elements to planned again after EraseIds, so the
                            // step re-run can redraw them.
                            JunctionStore.ResetElementsToPlanned(scene, affected);
                            // Channelizing-island elements are erased but not queued, because no
                            // handler below draws them; they are reported in unsupportedFamily
                            // instead.
                            foreach (string rid in affected)
                            {
                                string rstep = JunctionStore.FindElementById(scene["elements"] as JArray, rid)?["step"]?.ToString();
                                if (!string.IsNullOrEmpty(rstep) && rstep != "draw_channelizing_island")
                                    mutatedSteps.Add(rstep);
                                else if (rstep == "draw_channelizing_island")
                                    unsupportedFamily.Add(new { scope = rid, family = "island", note = "island redraw handler not wired; element erased — re-add via island tool" });
                            }
                            results.Add(new { op = opName, planned = plan.ToArray(), redrawn = affected.ToArray() });
                            break;
                        }

                        case "add":
                        {
                            // family is read from intent first, then from the op itself. A blank
                            // family stops the add before any element is created.
                            var intent = jo["intent"] as JObject ?? new JObject();
                            string family = intent["family"]?.ToString() ?? jo["family"]?.ToString() ?? "";
                            if (string.IsNullOrWhiteSpace(family))
                            {
                                unsupportedFamily.Add(new { scope = "(missing)", reason = "intent.family required" });
                                results.Add(new { op = opName, success = false, message = "intent.family required" });
                                break;
                            }

                            // Without intent.id, the id is the family plus six hex characters from
                            // a new Guid, such as "crosswalk_1a2b3c".
                            string newId = intent["id"]?.ToString()
                                ?? $"{family}_{Guid.NewGuid().ToString("N").Substring(0, 6)}";

                            // The template lookup id always begins with the family. For example,
                            // id "north" with family "crosswalk" looks up "crosswalk_north".
                            var tmplAdd = JunctionStore.DescribeElement(newId.StartsWith(family) ? newId : family + "_" + newId);
                            JArray elements = scene["elements"] as JArray;
                            if (elements == null) { elements = new JArray(); scene["elements"] = elements; }
                            // An element that already has this id is left unchanged, but its
                            // template step is still queued or reported below.
                            if (JunctionStore.FindElementById(elements, newId) == null)
                            {
                                // The new element takes label, aliases and geom from intent when
                                // given, and otherwise from the template. It starts with no
                                // handles and status planned until a step draws it.
                                elements.Add(new JObject
                                {
                                    ["id"] = newId,
                                    ["family"] = string.IsNullOrEmpty(family) ? tmplAdd.Family : family,
                                    ["label"] = intent["label"]?.ToString() ?? tmplAdd.Label,
                                    ["aliases"] = intent["aliases"] as JArray ?? new JArray(tmplAdd.Aliases),
                                    ["handles"] = new JArray(),
                                    ["geom"] = intent["geom"] as JObject ?? new JObject { ["kind"] = tmplAdd.GeometryType },
                                    ["paramsRef"] = new JArray(tmplAdd.Params),
                                    ["dependsOn"] = new JArray(),
                                    ["invalidates"] = new JArray(),
                                    ["step"] = tmplAdd.Step,
                                    ["status"] = "planned"
                                });
                            }

                            // Only these seven steps have draw handlers in the redraw pass below.
                            // Other families are kept in the scene as planned and reported as
                            // unsupported.
                            string tstep = tmplAdd.Step;
                            if (tstep == "draw_approach_bands" || tstep == "draw_curb_returns" || tstep == "draw_stop_bar"
                                || tstep == "draw_crosswalks" || tstep == "draw_ped_ramps" || tstep == "draw_curb_ramps"
                                || tstep == "draw_closures")
                            {
                                mutatedSteps.Add(tstep);
                                results.Add(new { op = opName, id = newId, family, materialized = true, step = tstep });
                            }
                            else
                            {
                                unsupportedFamily.Add(new { scope = newId, family, note = "No draw handler for step '" + tstep + "' yet. Element recorded as planned — will not wipe junction." });
                                results.Add(new { op = opName, id = newId, family, materialized = true, recordedOnly = true });
                            }
                            break;
                        }

                        default:
                            results.Add(new { op = opName, success = false, message = "Unknown op" });
                            break;
                    }
                }

                // Redraw exactly the touched steps, once each, in a fixed order.
                // The written entity handles are recorded back on the scene.
                string[] order = new[]
                {
                    "draw_approach_bands", "draw_curb_returns", "draw_closures", "draw_stop_bar",
                    "draw_crosswalks", "draw_ped_ramps", "draw_curb_ramps"
                };
                // applied records each step run as its step name, its success flag and its
                // message, in run order.
                var applied = new List<object>();
                // When no step was touched, the layerMap check and the redraw pass are skipped, so
                // remove-only requests need no layerMap.
                if (mutatedSteps.Count > 0)
                {
                    var bag = InvokeBag(scene, body);
                    Dictionary<string, string> layerMap = null;
                    // The bag's layerMap comes from the request body, or from the scene through
                    // InvokeBag. The scene's own layerMap is the last fallback.
                    var lm = bag["layerMap"] as JObject ?? scene["layerMap"] as JObject;
                    if (lm != null)
                        layerMap = lm.Properties().ToDictionary(p => p.Name, p => p.Value.ToString(), StringComparer.OrdinalIgnoreCase);
                    // Without a layer map, the erasures so far are still committed and the scene
                    // saved before the failure is returned. Erased entities stay gone, and their
                    // elements stay reset.
                    if (layerMap == null || layerMap.Count == 0)
                    {
                        tr.Commit();
                        JunctionStore.SaveJunction(scene);
                        return Fail("mutate needs layerMap on the scene (from prior draw). Pass layerMap on mutate.");
                    }

                    // The scene's junction point and alignments override any values the request
                    // supplied in the bag.
                    if (scene["junction"] != null) bag["junctionPoint"] = scene["junction"];
                    var sal = scene["alignments"] as JObject;
                    if (sal != null)
                    {
                        if (sal["major"] != null) bag["alignmentMajor"] = sal["major"];
                        if (sal["minor"] != null) bag["alignmentMinor"] = sal["minor"];
                    }
                    // Band entities already stored on the scene are given to the steps unless the
                    // bag already carries them from the scene params.
                    if (bag["_approachEntities"] == null)
                        bag["_approachEntities"] = BandLegEntities(scene);

                    // Each touched step runs once, in the order of the array, whatever order the
                    // ops came in.
                    foreach (string step in order.Where(mutatedSteps.Contains))
                    {
                        bag["step"] = step;
                        // DispatchStep returns JSON text. The shared bag has its step field
                        // overwritten before each call.
                        var r = JObject.Parse(ApproachFillets.DispatchStep(tr, db, bag, layerMap, step));
                        applied.Add(new { step, success = r["success"]?.Value<bool>() ?? false, message = r["message"]?.ToString() });
                        // The first failing step ends the pass. Erasures and any steps already
                        // upserted are committed and saved, and a failure reply with the partial
                        // results is returned.
                        if (r["success"]?.Value<bool>() != true)
                        {
                            tr.Commit();
                            JunctionStore.SaveJunction(scene);// save the erasures regardless
                            return JsonConvert.SerializeObject(new
                            {
                                success = false,
                                op = "mutate",
                                junctionId = id,
                                message = $"Redraw step '{step}' failed: {r["message"]}",
                                results,
                                erased,
                                unsupportedFamily,
                                applied,
                                scene = JunctionStore.SummarizeElements(scene)
                            }, Formatting.Indented);
                        }

                        // The step's new entities are upserted into the scene under that step's
                        // name, which records their handles for later mutates.
                        var ents = ApproachFillets.CollectEntities(r) ?? r["entities"] as JArray;
                        if (ents != null && ents.Count > 0)
                        {
                            JunctionStore.UpsertElements(scene, step, ents, null);
                            // Freshly drawn band entities replace the stored ones, so later steps
                            // in this pass, such as curb returns, build on the new bands.
                            if (step == "draw_approach_bands") bag["_approachEntities"] = ents;
                        }
                    }
                }

                tr.Commit();
            }

            JunctionStore.SaveJunction(scene);
            // When every op failed (success false), nothing was changed and there is no success.
            bool anyApplied = results.Any(r => (bool?)JObject.FromObject(r)["success"] != false);
            // success also needs either no unsupported items, or at least one queued step or one
            // erased entity. For example, a single add for a family with no handler gives applied
            // true, one unsupported item, no steps and no erasures, so success is false.
            return JsonConvert.SerializeObject(new
            {
                success = anyApplied && (unsupportedFamily.Count == 0 || mutatedSteps.Count > 0 || erased.Count > 0),
                op = "mutate",
                junctionId = id,
                sceneVersion = JunctionStore.GetJunctionFilePath(id),
                results,
                erased = erased.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                redrawn = mutatedSteps.ToArray(),
                unsupportedFamily = unsupportedFamily.Count > 0 ? unsupportedFamily : null,
                scene = JunctionStore.SummarizeElements(scene),
                message = !anyApplied ? "Nothing changed: every op failed."
                    : unsupportedFamily.Count > 0
                    ? "Mutate applied with unsupportedFamily items — junction was NOT fully wiped."
                    : "Mutate applied to subgraph only."
            }, Formatting.Indented);
        }

        /// <summary>
        /// Builds the target element ids for remove and redraw. Fields on the op override the same
        /// top-level fields, and checklist matches are merged with resolver matches in one
        /// case-insensitive set.
        /// </summary>
        private static List<string> ResolveTargets(JObject scene, JObject jo, JObject body, out string msg)
        {
            var ids = jo["elementIds"] as JArray ?? body["elementIds"] as JArray;
            var handles = jo["handles"] as JArray ?? body["handles"] as JArray;
            string q = jo["query"]?.ToString() ?? body["query"]?.ToString();
            var failed = jo["failedChecklistIds"] as JArray ?? body["failedChecklistIds"] as JArray;

            var merged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (failed != null)
            {
                // Each failed checklist id is expanded to the element ids whose ids match that
                // check's patterns; unknown checklist ids add nothing.
                foreach (string cid in failed.Select(t => t.ToString()))
                {
                    foreach (string tid in ChecklistToElements(scene, cid))
                        merged.Add(tid);
                }
            }

            // Query, ids and handles are resolved together by JunctionStore.ResolveElements, which
            // returns elementIds and possibly ambiguous and message.
            var r = JunctionStore.ResolveElements(scene, q,
                ids?.Select(t => t.ToString()),
                handles?.Select(t => t.ToString()));
            foreach (var t in r["elementIds"] as JArray ?? new JArray()) merged.Add(t.ToString());
            msg = r["message"]?.ToString() ?? "";
            // When nothing matched and the resolver reports ambiguity, the message falls back to
            // "Ambiguous" if the resolver gave none.
            if (merged.Count == 0 && r["ambiguous"]?.Value<bool>() == true)
                msg = r["message"]?.ToString() ?? "Ambiguous";
            return merged.ToList();
        }

        /// <summary>
        /// Maps a checklist slug, compared case-insensitively, to id glob patterns. It lazily
        /// yields each scene element whose id matches any pattern, at most once per element, in
        /// scene order.
        /// </summary>
        private static IEnumerable<string> ChecklistToElements(JObject scene, string checklistId)
        {
            string slug = (checklistId ?? "").ToLowerInvariant();

            string[] patterns;
            switch (slug)
            {
                case "concentric_returns": patterns = new[] { "curb_return*", "sidewalk_return*" }; break;
                case "band_continuity": patterns = new[] { "*:cl", "*:ep_*", "*:curb*", "*:sw*" }; break;
                case "far_side_closure": patterns = new[] { "*:ep_far", "closure*", "major_far:*" }; break;
                case "asymmetry": patterns = new[] { "curb_return*" }; break;
                case "stop_bar": patterns = new[] { "stop_bar*" }; break;
                case "throat_opening": patterns = new[] { "*:ep_near", "*:ep_*", "closure*" }; break;
                case "crosswalks": patterns = new[] { "crosswalk*" }; break;
                default: patterns = Array.Empty<string>(); break;
            }

            foreach (var el in (scene["elements"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string id = el["id"]?.ToString() ?? "";
                foreach (string p in patterns)
                    if (Glob(p, id))
                    {
                        yield return id;
                        break;
                    }
            }
        }

        /// <summary>
        /// Case-insensitive matching where only a leading or trailing star is special; stars in the
        /// middle are matched literally. For example, "*:ep_*" matches any id containing ":ep_",
        /// and "curb_return*" matches "curb_return_ne".
        /// </summary>
        private static bool Glob(string pattern, string id)
        {
            pattern = (pattern ?? "").ToLowerInvariant();
            id = (id ?? "").ToLowerInvariant();
            if (pattern.EndsWith("*") && pattern.StartsWith("*"))
                return id.Contains(pattern.Trim('*'));
            if (pattern.EndsWith("*"))
                return id.StartsWith(pattern.TrimEnd('*'));
            // A leading-star pattern also matches anywhere inside the id, so "*:cl" matches
            // "major_near:cl" and also "x:clx".
            if (pattern.StartsWith("*"))
                return id.EndsWith(pattern.TrimStart('*')) || id.Contains(pattern.Trim('*'));
            return pattern == id;
        }

        /// <summary>
        /// Looks up the stored handles for the given ids and erases each one. It returns only the
        /// handles that were actually erased, and resets all the given elements to planned even
        /// when nothing was erased.
        /// </summary>
        private static List<string> EraseIds(Transaction tr, Database db, JObject scene, IEnumerable<string> ids)
        {
            var list = JunctionStore.CollectHandles(scene, ids);
            var cascade = new List<string>();
            foreach (var h in list)
                if (EraseHandle(tr, db, h)) cascade.Add(h);
            JunctionStore.ResetElementsToPlanned(scene, ids);
            return cascade;
        }

        /// <summary>
        /// Handles are hex strings. Bad hex, an unknown or invalid id, an entity that is already
        /// erased, or any exception returns false, and no error is raised.
        /// </summary>
        private static bool EraseHandle(Transaction tr, Database db, string handleHex)
        {
            try
            {
                var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handleHex, 16)), 0);
                if (!id.IsValid) return false;
                var obj = tr.GetObject(id, OpenMode.ForWrite);
                if (obj == null || obj.IsErased) return false;
                obj.Erase();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the approach-band entity list from the scene for the step handlers. It includes
        /// each element that is not removed and has band family or the approach-band step, but only
        /// if it has at least one handle, and uses that first handle.
        /// </summary>
        private static JArray BandLegEntities(JObject scene)
        {
            var arr = new JArray();
            foreach (var el in (scene["elements"] as JArray ?? new JArray()).OfType<JObject>())
            {
                if (el["status"]?.ToString() == "removed") continue;
                if (!string.Equals(el["family"]?.ToString(), "band", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(el["step"]?.ToString(), "draw_approach_bands", StringComparison.OrdinalIgnoreCase))
                    continue;
                var handles = el["handles"] as JArray;
                if (handles == null || handles.Count == 0) continue;
                arr.Add(new JObject
                {
                    ["role"] = el["id"],
                    ["handle"] = handles[0],
                    ["layer"] = el["layer"],
                    ["tag"] = el["tag"],
                    ["offsetM"] = el["geom"]?["offsetM"]
                });
            }
            return arr;
        }

        /// <summary>
        /// Builds the argument bag for DispatchStep. Scene params are copied first, then layerMap
        /// from the body or the scene, then the alignments. Finally, the listed body keys override,
        /// so a scene laneWidthM of 3.3 with a body laneWidthM of 3.6 gives 3.6.
        /// </summary>
        private static JObject InvokeBag(JObject scene, JObject body)
        {
            var p = new JObject();
            var spp = scene["params"] as JObject;
            if (spp != null)
                foreach (var prop in spp.Properties())
                    p[prop.Name] = prop.Value;
            if (body["layerMap"] != null)
                p["layerMap"] = body["layerMap"];
            else if (scene["layerMap"] != null)
                p["layerMap"] = scene["layerMap"];
            var bA = scene["alignments"] as JObject;
            if (bA != null)
            {
                // Scene alignments are preferred, and the body value is used only when the scene
                // lacks that leg.
                p["alignmentMajor"] = bA["major"] ?? body["alignmentMajor"];
                p["alignmentMinor"] = bA["minor"] ?? body["alignmentMinor"];
            }
            else
            {
                p["alignmentMajor"] = body["alignmentMajor"];
                p["alignmentMinor"] = body["alignmentMinor"];
            }
            foreach (string k in new[] { "laneWidthM", "lanesEachSide", "curbFaceWidthM", "sidewalkWidthM",
                "curbReturnRadiusM", "approachLengthM", "pedRamps", "markings", "crossings",
                "drawCurbFace", "drawCurbBack", "drawSidewalk", "epOffsetM", "curbBackOffsetM",
                "sidewalkOuterOffsetM", "approachEntities", "allowGeometricReturnFallback", "forceGeometricReturns" })
            {
                if (body[k] != null)
                    p[k] = body[k];
            }
            return p;
        }

        /// <summary>
        /// Every failure carries op "junction_mutate", including failures from get and resolve.
        /// </summary>
        private static string Fail(string msg)
        {
            return JsonConvert.SerializeObject(new { success = false, op = "junction_mutate", message = msg });
        }
    }
}
