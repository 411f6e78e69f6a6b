/*
 * Merges connected polyline segments on target layers, within a station range of a named
 * alignment, into single polylines. Run resolves the alignment, the layers and the options, then
 * for each layer collects the segments in range and splits them into side work sets. Each set's
 * segments are chained by endpoint tolerance and flattened to a vertex list. Each chain is then
 * either previewed, reported as already single, or rebuilt as one new polyline, with the source
 * segments optionally erased. All work happens in the caller's transaction, which Run never
 * commits. A side that cannot be joined into one chain adds a fillet suggestion and makes the
 * response fail unless it is a preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    public static class JoinTargetPolylinesCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var data = TargetPolylineLayerHelper.ParseRequest(req);
            // A name on the request object wins over the alignmentName in the JSON data.
            var alignmentName = (req.AlignmentName ?? TargetPolylineLayerHelper.JsonString(data, "alignmentName", "")).Trim();
            if (alignmentName.Length == 0) return Fail("alignmentName is required.");

            var layers = TargetPolylineLayerHelper.ResolveLayers(req, data);
            if (layers.Count == 0) return Fail("Provide layerName or layerNames.");

            // The side filter defaults to "both" and is lower-cased before it is handed to
            // BuildWorkSets.
            var sideFilter = TargetPolylineLayerHelper.JsonString(data, "side", "both").Trim().ToLowerInvariant();
            // The defaults are a tolerance of 0.05 drawing units, erasing the sources, a real run
            // rather than a preview, no plain lines, and splitting by side.
            var tolerance = TargetPolylineLayerHelper.JsonDouble(data, "tolerance") ?? 0.05;
            var eraseSource = TargetPolylineLayerHelper.JsonBool(data, "eraseSource") ?? true;
            var preview = TargetPolylineLayerHelper.JsonBool(data, "preview") ?? false;
            var includeLines = TargetPolylineLayerHelper.JsonBool(data, "includeLines") ?? false;
            var splitBySide = TargetPolylineLayerHelper.JsonBool(data, "splitBySide") ?? true;

            var aligId = TargetPolylineLayerHelper.FindAlignmentByName(tr, alignmentName);
            if (!aligId.IsValid)
                return Fail("Alignment '" + alignmentName + "' not found.");

            var alig = tr.GetObject(aligId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
            if (alig == null)
                return Fail("Alignment '" + alignmentName + "' could not be opened.");

            // Each station bound is taken first from the JSON, then from the request, then from
            // the alignment's own start or end station.
            double stationStart = TargetPolylineLayerHelper.JsonDouble(data, "stationStart")
                ?? req.StationStart ?? alig.StartingStation;
            double stationEnd = TargetPolylineLayerHelper.JsonDouble(data, "stationEnd")
                ?? req.StationEnd ?? alig.EndingStation;
            // Reversed bounds are swapped rather than rejected, so 500 to 100 is processed as 100
            // to 500.
            if (stationStart > stationEnd)
            {
                var swap = stationEnd;
                stationEnd = stationStart;
                stationStart = swap;
            }

            var results = new List<object>();
            var discarded = new List<string>();
            var suggestions = new List<object>();
            // hintUsed is set once any side fails to form a single chain, and it later drives both
            // the success flag and the recommended tool.
            var hintUsed = false;

            foreach (var layer in layers)
            {
                // The discarded list is handed to the helper as well, and it is returned as-is in
                // the final response.
                var segs = TargetPolylineLayerHelper.CollectSegments(
                    tr, db, layer, alig, stationStart, stationEnd, includeLines, discarded);
                // A layer with nothing in range still appears in the results, with empty sets and
                // a message, and does not fail the request.
                if (segs.Count == 0)
                {
                    results.Add(new
                    {
                        layer,
                        sets = Array.Empty<object>(),
                        message = "No polylines found in station range.",
                    });
                    continue;
                }

                var workSets = TargetPolylineLayerHelper.BuildWorkSets(segs, sideFilter, splitBySide);
                var layerSets = new List<object>();
                // Each work set pairs a side key with its segments; empty sides are skipped
                // without a message.
                foreach (var (sideKey, sideSegs) in workSets)
                {
                    if (sideSegs.Count == 0)
                        continue;

                    var chains = TargetPolylineLayerHelper.BuildChains(sideSegs, tolerance);
                    // A side with several segments that end up in more than one chain cannot be
                    // merged by joining alone. For example, 3 segments forming 2 chains trigger
                    // the suggestion. The "center" side is exempt.
                    if (sideSegs.Count > 1 && chains.Count > 1 && sideKey != "center")
                    {
                        hintUsed = true;
                        suggestions.Add(TargetPolylineAdvice.FilletSuggestion(layer, sideKey, sideSegs.Count, chains.Count));
                    }

                    foreach (var chain in chains)
                    {
                        if (chain.Count == 0) continue;
                        var points = TargetPolylineLayerHelper.FlattenChain(chain, tolerance);
                        // A chain that flattens to fewer than two vertices cannot form a polyline,
                        // so it is noted in discarded and skipped.
                        if (points.Count < 2)
                        {
                            discarded.Add($"Layer '{layer}' ({sideKey}): skipped chain with < 2 vertices.");
                            continue;
                        }

                        var chainIds = chain.Select(s => s.Id).ToList();
                        var sourceHandles = chainIds.Select(id => id.Handle.ToString()).ToArray();

                        // Preview only reports what would be built and never touches the drawing;
                        // its length here is unrounded, unlike the other results.
                        if (preview)
                        {
                            layerSets.Add(new
                            {
                                side = sideKey,
                                chain = true,
                                sourceCount = chainIds.Count,
                                sourceHandles,
                                vertexCount = points.Count,
                                lengthMetres = TargetPolylineLayerHelper.PolylineLength(points),
                            });
                            continue;
                        }

                        // A chain made of one source segment is left as it is: its own handle is
                        // reported and eraseSource is shown as false whatever the option says.
                        if (chain.Count == 1 && chainIds.Count == 1)
                        {
                            layerSets.Add(new
                            {
                                side = sideKey,
                                handle = sourceHandles[0],
                                sourceCount = 1,
                                sourceHandles,
                                eraseSource = false,
                                vertexCount = points.Count,
                                lengthMetres = Math.Round(TargetPolylineLayerHelper.PolylineLength(points), 3),
                                message = "Already a single polyline.",
                            });
                            continue;
                        }

                        // The first segment of the chain is passed to CreatePolyline as a template
                        // entity for the new polyline.
                        var templateEnt = tr.GetObject(chainIds[0], OpenMode.ForRead) as Entity;
                        var outputId = TargetPolylineLayerHelper.CreatePolyline(
                            tr, db, points, layer, templateEnt);

                        if (eraseSource)
                        {
                            // Erasing happens right after each chain's polyline is created, so
                            // sources of earlier chains are already gone even if a later side
                            // triggers the fillet hint.
                            foreach (var id in chainIds)
                            {
                                // The new polyline's id is skipped, so the output is never erased
                                // even if it matches a source id.
                                if (id == outputId) continue;
                                var dbo = tr.GetObject(id, OpenMode.ForWrite, false);
                                if (dbo != null && !dbo.IsErased)
                                    dbo.Erase();
                            }
                        }

                        layerSets.Add(new
                        {
                            side = sideKey,
                            handle = outputId.Handle.ToString(),
                            sourceCount = chainIds.Count,
                            sourceHandles,
                            eraseSource,
                            vertexCount = points.Count,
                            lengthMetres = Math.Round(TargetPolylineLayerHelper.PolylineLength(points), 3),
                        });
                    }
                }

                results.Add(new { layer, sets = layerSets.ToArray() });
            }

            // The fillet advice goes into discarded once, however many sides needed it.
            if (hintUsed)
            {
                discarded.Add(
                    "Endpoints are not coincident — JOIN cannot merge all segments. " +
                    "Run fillet_target_polylines with radius 0 on the same layer (FILLET R=0 trims corners at transitions), " +
                    "then re-run join_target_polylines.");
            }

            // success is false whenever a hint was raised outside preview, even though the chains
            // that did join have already been created in the caller's transaction.
            return JsonConvert.SerializeObject(new
            {
                success = !hintUsed || preview,
                action = "join_target_polylines",
                alignment = alignmentName,
                stationStart = stationStart,
                stationEnd = stationEnd,
                tolerance = tolerance,
                preview = preview,
                eraseSource = eraseSource,
                hintUsed = hintUsed,
                recommendedNextTool = hintUsed ? "c3d.corridor.fillet_target_polylines" : null,
                layers = results.ToArray(),
                suggestions = suggestions.ToArray(),
                discarded = discarded.ToArray(),
            });
        }

        /// <summary>
        /// Every failure, including a missing alignment or missing layers, carries the same fillet
        /// hint and recommended tool.
        /// </summary>
        private static string Fail(string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                action = "join_target_polylines",
                errors = new[] { message },
                recommendedNextTool = "c3d.corridor.fillet_target_polylines",
                hint = "Endpoints are not coincident — JOIN cannot merge all segments. " +
                       "Run fillet_target_polylines with radius 0 on the same layer (FILLET R=0 trims corners at transitions), " +
                       "then re-run join_target_polylines."
            });
        }
    }
}
