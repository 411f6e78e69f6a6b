/*
 * Closes small gaps between corridor target polylines on one or more layers, at radius 0 only. For
 * each layer it collects polyline segments inside an alignment station window, groups them by
 * side, asks the layer helper for gap candidates, and then either lists them (preview) or joins
 * each candidate's paired vertices at their intersection. Counts and the warnings list are shared
 * across all layers, and the JSON reply points to the join tool when anything was changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

using JalraRel.C3D.Automation.Pipes;
namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Fillet target pairs back EXACTLY to R=0 polyline endpoint/tangent junctions (pairs with
    /// join_target_polylines). Shared gap analysis with join preview; apply joins the paired vertices
    /// at their intersection.
    /// </summary>
    public static class FilletTargetPolylinesCommand
    {
        /// <summary>
        /// Every validation failure returns through Fail before the alignment is used or any
        /// polyline is opened for change, so a rejected request leaves the drawing untouched.
        /// </summary>
        public static string Run(Transaction aTr, Database aDb, PipeRequest aP)
        {
            var body = TargetPolylineLayerHelper.ParseRequest(aP);
            // The request-level AlignmentName wins over the body value, and trimming happens
            // afterwards, so a name of only spaces becomes "" and is rejected.
            string alignmentName = (aP.AlignmentName ?? TargetPolylineLayerHelper.JsonString(body, "alignmentName", "")).Trim();
            if (alignmentName.Length == 0)
            {
                return Fail("alignmentName is required.");
            }

            // An empty layer list stops the run here, before the alignment lookup.
            var layerNames = TargetPolylineLayerHelper.ResolveLayers(aP, body);
            if (layerNames.Count == 0)
            {
                return Fail("Provide layerName or layerNames.");
            }

            // The side is lowercased, so "Left" and "left" select the same group, and a missing
            // side defaults to "both".
            string side = TargetPolylineLayerHelper.JsonString(body, "side", "both").Trim().ToLowerInvariant();
            double? radius = TargetPolylineLayerHelper.JsonDouble(body, "radius");
            double tolerance = TargetPolylineLayerHelper.JsonDouble(body, "tolerance") ?? 0.05;
            double maxReach = TargetPolylineLayerHelper.JsonDouble(body, "maxReach") ?? 15;
            bool preview = TargetPolylineLayerHelper.JsonBool(body, "preview") ?? false;
            bool splitBySide = TargetPolylineLayerHelper.JsonBool(body, "splitBySide") ?? true;
            bool includeLines = TargetPolylineLayerHelper.JsonBool(body, "includeLines") ?? false;

            // Any radius other than 0, within 1e-06, is rejected; a missing radius counts as 0.
            if (Math.Abs(radius ?? 0) > 1e-06)
            {
                return Fail("Only radius 0 is supported for corridor target cleanup. Use radius: 0.");
            }

            // A missing alignment comes back as an invalid ObjectId. The next check covers a valid
            // id whose object does not open as an Alignment.
            ObjectId objectId = TargetPolylineLayerHelper.FindAlignmentByName(aTr, alignmentName);
            if (!objectId.IsValid)
            {
                return Fail("Alignment '" + alignmentName + "' not found.");
            }

            Alignment alignment = aTr.GetObject(objectId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                return Fail("Alignment '" + alignmentName + "' could not be opened.");
            }

            // The body's station values override the request's, which override the alignment's
            // full range; a reversed range is swapped.
            double cellStart = TargetPolylineLayerHelper.JsonDouble(body, "stationStart") ?? aP.StationStart ?? alignment.StartingStation;
            double cellEnd = TargetPolylineLayerHelper.JsonDouble(body, "stationEnd") ?? aP.StationEnd ?? alignment.EndingStation;
            if (cellStart > cellEnd)
            {
                (cellStart, cellEnd) = (cellEnd, cellStart);
            }

            var layers = new List<object>();
            var allWarnings = new List<string>();
            // These totals span every layer and group and drive the success flag and hint at the
            // end.
            int totalFilleted = 0;
            int totalCandidates = 0;

            foreach (var layer in layerNames)
            {
                // Collection is limited to the station window, and its warnings go into the same
                // list as the join warnings, so they all appear in one reply.
                var polylines = TargetPolylineLayerHelper.CollectSegments(aTr, aDb, layer, alignment, cellStart, cellEnd, includeLines, allWarnings);
                // Each work set is a pair of a side label and its polylines. The label is copied
                // into every plan entry.
                var groups = TargetPolylineLayerHelper.BuildWorkSets(polylines, side, splitBySide);
                var filletPlan = new List<object>();

                foreach (var group in groups)
                {
                    var (sideLabel, pls) = group;
                    // Gaps are only searched between polylines on the same side group, so a group
                    // with fewer than 2 polylines is skipped.
                    if (pls.Count < 2)
                    {
                        continue;
                    }

                    // Candidates are counted whether or not they are later joined, and in preview
                    // too, so the count reflects gaps found, not gaps closed.
                    var candidates = TargetPolylineLayerHelper.FindJoinGaps(pls, tolerance, maxReach);
                    totalCandidates += candidates.Count;

                    foreach (var join in candidates)
                    {
                        if (preview)
                        {
                            // Preview only lists each gap; nothing is resolved or changed.
                            filletPlan.Add(new
                            {
                                side = sideLabel, preview = true, firstHandle = join.FirstHandle, secondHandle = join.SecondHandle, gap = join.Distance, radius = 0
                            });
                            continue;
                        }

                        // Handles are read as hexadecimal strings. One that does not parse adds a
                        // warning, and only that pair is skipped.
                        if (!long.TryParse(join.FirstHandle, NumberStyles.HexNumber, null, out var ha) ||
                            !long.TryParse(join.SecondHandle, NumberStyles.HexNumber, null, out var hb))
                        {
                            allWarnings.Add($"Invalid handles {join.FirstHandle}/{join.SecondHandle}.");
                            continue;
                        }

                        // Handles from FindJoinGaps are resolved again here so that one bad pair
                        // only adds a warning and does not stop the loop.
                        ObjectId idA = aDb.GetObjectId(false, new Handle(ha), 0);
                        ObjectId idB = aDb.GetObjectId(false, new Handle(hb), 0);
                        if (!idA.IsValid || !idB.IsValid)
                        {
                            allWarnings.Add($"Could not resolve handles {join.FirstHandle}/{join.SecondHandle}.");
                            continue;
                        }

                        // The vertex indices come from the gap analysis, so the join changes
                        // exactly the endpoints that were measured. A false result is recorded
                        // twice, as a warning and as a plan entry with filleted false.
                        if (TargetPolylineLayerHelper.JoinVerticesAtIntersection(aTr, idA, join.FirstVertexIndex, idB, join.SecondVertexIndex))
                        {
                            totalFilleted++;
                            filletPlan.Add(new
                            {
                                side = sideLabel, firstHandle = join.FirstHandle, secondHandle = join.SecondHandle, gap = join.Distance, radius = 0, filleted = true
                            });
                        }
                        else
                        {
                            allWarnings.Add($"Fillet R=0 failed for {join.FirstHandle} ↔ {join.SecondHandle} (gap {join.Distance} m).");
                            filletPlan.Add(new
                            {
                                side = sideLabel, firstHandle = join.FirstHandle, secondHandle = join.SecondHandle, gap = join.Distance, radius = 0, filleted = false
                            });
                        }
                    }
                }

                // A layer is listed even when none of its groups had candidates, with an empty
                // fillets array.
                layers.Add(new { layer, fillets = filletPlan.ToArray() });
            }

            // Success is false only when gaps were found outside preview and none could be joined.
            // For example, 3 candidates with 0 joined and preview false gives false, while 0
            // candidates gives true.
            return JsonConvert.SerializeObject(new
            {
                success = totalFilleted > 0 || preview || totalCandidates == 0,
                action = "fillet_target_polylines",
                alignment = alignmentName,
                stationStart = cellStart,
                stationEnd = cellEnd,
                radius = 0,
                tolerance,
                maxReach,
                preview,
                filleted = totalFilleted,
                candidates = totalCandidates,
                recommendedNextTool = totalFilleted > 0 && !preview
                    ? "c3d.corridor.join_target_polylines"
                    : null,
                hint = totalFilleted > 0 && !preview
                    ? "Re-run join_target_polylines — endpoints should now meet after R=0 fillet."
                    : preview && totalCandidates > 0
                        ? "Pass preview:false to apply fillets, then join_target_polylines."
                        : null,
                layers = layers.ToArray(),
                warnings = allWarnings.ToArray()
            });
        }

        /// <summary>
        /// Failure replies carry the same action name and a single error message, with no layers or
        /// warnings.
        /// </summary>
        private static string Fail(string aError)
        {
            return JsonConvert.SerializeObject(new { success = false, action = "fillet_target_polylines", errors = new[] { aError } });
        }
    }
}
