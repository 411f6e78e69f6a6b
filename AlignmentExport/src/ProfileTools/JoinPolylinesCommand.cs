/*
 * Joins polyline segments on each requested layer, within an alignment's station range, into one
 * polyline per chain. Execute resolves the alignment and the range, then for each layer collects
 * segments, groups them by side, chains and merges their points, and writes one polyline per
 * chain. PolylineJoiner does the collection, grouping, chaining, merging and creation, while this
 * class orchestrates the steps and builds the JSON. Preview mode reports the chains without
 * creating or erasing anything. A side bucket that breaks into several chains is flagged as dead
 * ends, which adds a file-op entry and makes success false unless previewing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlignmentExport;

namespace ProfileTools;

/// <summary>
/// Join disconnected polylines on a target layer within the alignment station range into
/// one polyline per detected chain.
/// Run fillet_target_polylines with radius 0 before this command when endpoints are not coincident.
/// </summary>
public static class JoinPolylinesCommand
{
    /// <summary>
    /// The caller supplies the transaction and nothing here commits it, so created and erased
    /// entities persist only if the caller commits.
    /// </summary>
    public static string Execute(Transaction transaction, Database db, PipeRequest cmd)
    {
        JObject parsed = PolylineJoiner.ParseRequestBody(cmd);
        // The request's AlignmentName takes precedence over the body field; a blank name after
        // trimming is an error.
        string jobName = (cmd.AlignmentName
            ?? PolylineJoiner.GetStringValue(parsed, "alignmentName", "")).Trim();
        if (jobName.Length == 0)
            return Error("alignmentName is required.");

        List<string> layers = PolylineJoiner.GetLayerNames(cmd, parsed);
        if (layers.Count == 0)
            return Error("Provide layerName or layerNames.");

        // The side filter defaults to "both" and is lowercased before GroupBySide sees it.
        string side = PolylineJoiner.GetStringValue(parsed, "side", "both").Trim().ToLowerInvariant();
        // The same tolerance (default 0.05) drives both chaining and point merging.
        double tol = PolylineJoiner.GetDoubleValue(parsed, "tolerance") ?? 0.05;
        bool eraseSource = PolylineJoiner.GetBoolValue(parsed, "eraseSource") ?? true;
        bool preview = PolylineJoiner.GetBoolValue(parsed, "preview") ?? false;
        bool includeLines = PolylineJoiner.GetBoolValue(parsed, "includeLines") ?? false;
        bool splitBySide = PolylineJoiner.GetBoolValue(parsed, "splitBySide") ?? true;

        ObjectId alignmentId = PolylineJoiner.FindAlignmentId(transaction, jobName);
        if (!alignmentId.IsValid)
            return Error("Alignment '" + jobName + "' not found.");

        Alignment? alignment = transaction.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
        if (alignment == null)
            return Error("Alignment '" + jobName + "' could not be opened.");

        // Each bound is taken first from the body, then from the request field, then from the
        // alignment's own starting or ending station.
        double stationStart = PolylineJoiner.GetDoubleValue(parsed, "stationStart") ?? cmd.StationStart ?? alignment.StartingStation;
        double stationEnd = PolylineJoiner.GetDoubleValue(parsed, "stationEnd") ?? cmd.StationEnd ?? alignment.EndingStation;
        // A reversed range such as 500 to 100 is swapped to 100 to 500 rather than rejected.
        if (stationStart > stationEnd)
        {
            double t = stationEnd;
            stationEnd = stationStart;
            stationStart = t;
        }

        List<dynamic> results = new List<dynamic>();
        List<string> warnings = new List<string>();
        List<dynamic> fileOps = new List<dynamic>();
        // One flag covers all layers, so a dead end on any layer affects the overall success
        // value.
        bool hasDeadEnds = false;

        foreach (string layer in layers)
        {
            List<TargetSegment> entities = PolylineJoiner.CollectTargetSegments(transaction, db, layer, alignment, stationStart, stationEnd, includeLines, warnings);
            // An empty layer is recorded with an error entry, but the command still continues and
            // can succeed.
            if (entities.Count == 0)
            {
                results.Add(new
                {
                    layerName = layer,
                    outputs = Array.Empty<object>(),
                    error = "No polylines found in station range."
                });
                continue;
            }

            List<(string Side, List<TargetSegment> Items)> buckets = PolylineJoiner.GroupBySide(entities, side, splitBySide);
            List<dynamic> layerOutputs = new List<dynamic>();

            foreach ((string sideLabel, List<TargetSegment> bucket) in buckets)
            {
                if (bucket.Count == 0) continue;
                List<List<TargetSegment>> chains = PolylineJoiner.ChainSegments(bucket, tol);
                // Three segments forming two chains are flagged, but a single segment never is,
                // and the "center" bucket is exempt.
                if (bucket.Count > 1 && chains.Count > 1 && sideLabel != "center")
                {
                    hasDeadEnds = true;
                    fileOps.Add(CorridorCommandStrings.CreateJoinErrorResponse(
                        layer, sideLabel, bucket.Count, chains.Count));
                }
                // Chains are still written even when the bucket was flagged, so a partial join
                // produces several polylines.
                for (int c = 0; c < chains.Count; c++)
                {
                    List<TargetSegment> chain = chains[c];
                    if (chain.Count == 0) continue;

                    List<Point3d> merged = PolylineJoiner.MergeSegmentPoints(chain, tol);
                    if (merged.Count < 2)
                    {
                        // A chain whose merged points number fewer than two is skipped with a
                        // warning and creates nothing.
                        warnings.Add($"Layer '{layer}' ({sideLabel}): skipped chain with < 2 vertices.");
                        continue;
                    }

                    List<ObjectId> outIds = chain.Select(i => i.EntityId).ToList();
                    // Handles are captured before any erase, so the response can still list the
                    // sources.
                    string[] outHandles = outIds.Select(h => h.Handle.ToString()).ToArray();

                    if (preview)
                    {
                        layerOutputs.Add(new
                        {
                            side = sideLabel,
                            previewOnly = true,
                            sourceEntityCount = outIds.Count,
                            sourceHandles = outHandles,
                            vertexCount = merged.Count,
                            horizontalLengthKnownFeet = PolylineJoiner.GetPathLength(merged)
                        });
                        continue;
                    }

                    // A single-segment chain is left untouched: no new polyline is made, and its
                    // source is not erased even when eraseSource is true.
                    if (chain.Count == 1 && outIds.Count == 1)
                    {
                        layerOutputs.Add(new
                        {
                            side = sideLabel,
                            outputHandle = outHandles[0],
                            sourceEntityCount = 1,
                            sourceHandles = outHandles,
                            createdNewPolyline = false,
                            vertexCount = merged.Count,
                            horizontalLengthKnownFeet = Math.Round(PolylineJoiner.GetPathLength(merged), 3),
                            note = "Already a single polyline."
                        });
                        continue;
                    }

                    // The first source entity is passed as a template for the new polyline; the
                    // cast yields null if that object is not an entity.
                    Entity? template = transaction.GetObject(outIds[0], OpenMode.ForRead) as Entity;
                    ObjectId newId = PolylineJoiner.CreatePolyline(transaction, db, merged, layer, template);

                    if (eraseSource)
                    {
                        foreach (ObjectId sourceId in outIds)
                        {
                            // This guard ensures the newly created polyline is never erased as if
                            // it were a source.
                            if (sourceId == newId) continue;
                            DBObject src = transaction.GetObject(sourceId, OpenMode.ForWrite, false);
                            if (src != null && !src.IsErased)
                                src.Erase();
                        }
                    }

                    layerOutputs.Add(new
                    {
                        side = sideLabel,
                        outputHandle = newId.Handle.ToString(),
                        sourceEntityCount = outIds.Count,
                        sourceHandles = outHandles,
                        erasedSources = eraseSource,
                        vertexCount = merged.Count,
                        horizontalLengthKnownFeet = Math.Round(PolylineJoiner.GetPathLength(merged), 3)
                    });
                }
            }

            results.Add(new
            {
                layerName = layer,
                outputs = layerOutputs.ToArray()
            });
        }

        if (hasDeadEnds)
        {
            // This warning is added once, however many buckets had dead ends.
            warnings.Add(
                "Endpoints are not coincident — JOIN cannot merge all segments. " +
                "Run fillet_target_polylines with radius 0 on the same layer (FILLET R=0 trims corners " +
                "at transitions), then re-run join_target_polylines.");
        }

        return JsonConvert.SerializeObject(new
        {
            success = !hasDeadEnds || preview,
            command = "join_target_polylines",
            alignmentName = jobName,
            stationStart,
            stationEnd,
            tolerance = tol,
            preview,
            eraseSource,
            deadEnds = hasDeadEnds,
            recommendedNextCommand = hasDeadEnds ? "c3d.corridor.fillet_target_polylines" : null,
            results = results.ToArray(),
            fileOps = fileOps.ToArray(),
            warnings = warnings.ToArray()
        });
    }

    private static string Error(string message)
    {
        // Every early-exit error has this shape, including the fillet recommendation and message,
        // whichever input check failed.
        return JsonConvert.SerializeObject(new
        {
            success = false,
            command = "join_target_polylines",
            errors = new[] { message },
            recommendedNextCommand = "c3d.corridor.fillet_target_polylines",
            message = "Endpoints are not coincident — JOIN cannot merge all segments. " +
                      "Run fillet_target_polylines with radius 0 on the same layer (FILLET R=0 trims corners " +
                      "at transitions), then re-run join_target_polylines."
        });
    }
}
