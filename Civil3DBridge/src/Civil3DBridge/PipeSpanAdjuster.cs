using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using PipeNetworkTools;

namespace Civil3DBridge;

/// <summary>
/// Write surface for gravity network pipes: a vertical offset
/// ("deltaZ") applied by the SAME signed amount to every pipe in
/// <c>pipeHandles</c>, an ordered, contiguous span, so each span
/// pipe keeps its slope and direction.
///
/// Validation before any write: every handle resolves to a
/// gravity <see cref="Pipe"/> on <c>networkName</c>; the list is
/// ORDERED and CONTIGUOUS — each adjacent pair must share an
/// endpoint within tolerance, otherwise the error names the break.
/// Connecting structures are NOT moved: their connection elevation
/// changes by exactly deltaZ, reported against rim and sump so the
/// caller can verify. A pipe joined directly to a span end (no
/// structure between them) has its near end moved with the span and
/// its new slope validated like the span pipes. Optionally reports
/// terrain clearance against a TIN surface. Default is report-only.
/// </summary>
public static class PipeSpanAdjuster
{
    private const double SnapTolerance = 0.01; // metres

    public static string AdjustPipeSpan(
        Transaction tr,
        Database db,
        NetworkRequest request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.NetworkName))
            {
                return Error("networkName is required.");
            }

            if (request.PipeHandles == null || request.PipeHandles.Length == 0)
            {
                return Error("pipeHandles (ordered, contiguous span) is required and must not be empty.");
            }

            if (!request.DeltaZ.HasValue)
            {
                return Error("deltaZ is required (negative = lower, positive = raise).");
            }

            var deltaZ = request.DeltaZ.Value;
            // A missing DryRun counts as true, so the tool only writes when the caller explicitly
            // sends false.
            var reportInvert = request.DryRun ?? true;
            var freezeBelow = request.MinSlopePercent;
            var freezeAbove = request.MaxSlopePercent;

            var civilDoc = CivilDocument.GetCivilDocument(db);
            var network = CivilLookup.FindNetworkByName(tr, civilDoc, request.NetworkName);
            if (network == null)
            {
                return Error($"Network '{request.NetworkName}' not found.");
            }

            // ----- Resolve + same-network validation -----
            var pipes = new List<Pipe>();
            // Raw handle values of the span pipes are kept so the boundary neighbour search can
            // skip them. Otherwise a span pipe would be taken as its own neighbour at a joint.
            var spanHandles = new HashSet<long>();
            foreach (var raw in request.PipeHandles)
            {
                ObjectId id;
                try
                {
                    id = HandleLookup.Resolve(db, raw);
                }
                catch (System.Exception exception)
                {
                    return Error($"pipeHandles: {exception.Message}");
                }

                DBObject resolved;
                try
                {
                    resolved = tr.GetObject(id, OpenMode.ForRead);
                }
                catch (System.Exception exception)
                {
                    return Error($"Could not open handle '{raw}': {exception.Message}");
                }

                if (resolved is not Pipe gravityPipe)
                {
                    return Error($"Handle '{raw}' is a {resolved.GetType().Name}, not a gravity Pipe.");
                }

                string ownerNetwork = null;
                try
                {
                    ownerNetwork = gravityPipe.NetworkName;
                }
                catch
                {
                    // ignored — treated as unknown network, caught below
                }

                // An unreadable network name is compared as "", so the pipe fails this check
                // instead of slipping through.
                if (!string.Equals(ownerNetwork ?? "", request.NetworkName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return Error($"Pipe '{raw}' belongs to network '{ownerNetwork}', not '{request.NetworkName}'.");
                }

                pipes.Add(gravityPipe);
                spanHandles.Add(id.Handle.Value);
            }

            // ----- Contiguity: nearest endpoints of each adjacent pair;
            //       the break is detected here.
            var startReversed = true; // orientation of pipes[0]: start faces first structure
            var endReversed = false;  // orientation of pipes[last]: end faces last structure
            // This loop runs Count-1 times. With a single pipe it never runs, and the defaults
            // apply: StartPoint is the span start and EndPoint is the span end.
            for (var index = 0; index < pipes.Count - 1; index++)
            {
                var pipeA = pipes[index];
                var pipeB = pipes[index + 1];
                var nearest = NearestEndpoints(pipeA, pipeB);

                // Item3 is the smallest of the four endpoint distances. A pair whose closest ends
                // are more than 0.01 m apart rejects the whole request before anything is written.
                if (nearest.Item3 > SnapTolerance)
                {
                    return Error(
                        $"pipeHandles[{index}] ('{request.PipeHandles[index]}') and pipeHandles[{index + 1}] ('{request.PipeHandles[index + 1]}') " +
                        $"are not contiguous — nearest endpoints are {nearest.Item3:F4} m apart (tolerance {SnapTolerance} m). " +
                        $"pipeHandles must be an ordered, physically connected span.");
                }

                if (index == 0)
                {
                    // Item1 true means pipe0's start touches pipe1, so the span starts at pipe0's
                    // EndPoint (startReversed = false).
                    startReversed = !nearest.Item1;
                }

                if (index == pipes.Count - 2)
                {
                    // Item2 true means the last pipe's start touches the one before it, so the
                    // span ends at its EndPoint (endReversed = false).
                    endReversed = !nearest.Item2;
                }
            }

            var pipe0 = pipes[0];
            var pipeLast = pipes[pipes.Count - 1];

            // Boundary point ON the span (the span-side endpoint the
            // connecting structure attaches to) and the same point
            // after the shift.
            var beforeStruct = startReversed ? pipe0.StartPoint : pipe0.EndPoint;
            var afterStruct = endReversed ? pipeLast.StartPoint : pipeLast.EndPoint;
            // These are the same XY points moved vertically by deltaZ. For example, Z 100.00 with
            // deltaZ -0.25 gives 99.75.
            var beforeInside = new Point3d(beforeStruct.X, beforeStruct.Y, beforeStruct.Z + deltaZ);
            var afterInside = new Point3d(afterStruct.X, afterStruct.Y, afterStruct.Z + deltaZ);

            // Each structure is taken from the same endpoint as its boundary point, so the
            // reported connection and the structure refer to one end.
            var beforeStructId = startReversed ? pipe0.StartStructureId : pipe0.EndStructureId;
            var afterStructId = endReversed ? pipeLast.StartStructureId : pipeLast.EndStructureId;

            // ----- Span pipes: the same uniform vertical offset. -----
            var spanReport = new List<object>();
            var anySlopeWarning = false;
            foreach (var pipe in pipes)
            {
                var start = pipe.StartPoint;
                var end = pipe.EndPoint;
                var newStart = new Point3d(start.X, start.Y, start.Z + deltaZ);
                var newEnd = new Point3d(end.X, end.Y, end.Z + deltaZ);

                var oldSlope = SlopePercent(pipe);
                // Both ends move by the same deltaZ, so dz and the horizontal length do not
                // change. The new slope equals the geometric old slope. A flag here therefore
                // means the pipe was already outside the limits.
                var newSlope = SlopePercent(newStart, newEnd);
                // Abs makes the flow direction irrelevant. A flag is null when its limit is not
                // given, or when the pipe has no horizontal length.
                bool? slopeLowered = freezeBelow.HasValue && newSlope.HasValue
                    ? System.Math.Abs(newSlope.Value) < freezeBelow.Value : null;
                bool? slopeRaised = freezeAbove.HasValue && newSlope.HasValue
                    ? System.Math.Abs(newSlope.Value) > freezeAbove.Value : null;
                if (slopeLowered == true || slopeRaised == true)
                {
                    anySlopeWarning = true;
                }

                spanReport.Add(new
                {
                    handle = HandleLookup.HandleString(pipe.ObjectId),
                    name = SafeName(pipe),
                    oldStart = Pt(start), oldEnd = Pt(end),
                    newStart = Pt(newStart), newEnd = Pt(newEnd),
                    oldSlopePercent = oldSlope, newSlopePercent = newSlope,
                    slopeBelowFreeze = slopeLowered, slopeAboveFreeze = slopeRaised,
                });
            }

            // Span boundaries: a connecting structure is reported, not
            // moved; a directly joined pipe is reported with its new
            // slope.
            var beforeStructure = ResolveStructure(tr, network, spanHandles, beforeStructId, beforeStruct, beforeInside, freezeBelow, freezeAbove, "spanStart");
            var afterStructure = ResolveStructure(tr, network, spanHandles, afterStructId, afterStruct, afterInside, freezeBelow, freezeAbove, "spanEnd");
            if (beforeStructure.Warn || afterStructure.Warn)
            {
                anySlopeWarning = true;
            }

            // ----- Surface clearance (optional): terrain Z at pipe
            //       start/mid/end XY vs. invert.
            object surfaceReport = null;
            if (!string.IsNullOrWhiteSpace(request.CheckSurface))
            {
                var surfaceId = SurfaceLookup.ResolveSurface(tr, db, request.CheckSurface!);
                if (surfaceId.IsNull)
                {
                    surfaceReport = new { ok = false, error = $"Surface '{request.CheckSurface}' not found." };
                }
                else if (tr.GetObject(surfaceId, OpenMode.ForRead) is not TinSurface surface)
                {
                    surfaceReport = new { ok = false, error = $"Surface '{request.CheckSurface}' is not a TIN surface." };
                }
                else
                {
                    var rows = new List<object>();
                    foreach (var pipe in pipes)
                    {
                        var start = pipe.StartPoint;
                        var end = pipe.EndPoint;
                        // The midpoint invert is the average of the two shifted ends. Its
                        // unshifted counterpart is passed separately as baseZ.
                        var mid = new Point3d(
                            (start.X + end.X) / 2.0,
                            (start.Y + end.Y) / 2.0,
                            (start.Z + end.Z) / 2.0 + deltaZ);
                        rows.Add(Probe(surface, "start", start.X, start.Y, start.Z + deltaZ, start.Z, pipe));
                        // baseZ is the pre-shift elevation, so each row shows cover both before
                        // and after the move.
                        rows.Add(Probe(surface, "mid", mid.X, mid.Y, mid.Z, (start.Z + end.Z) / 2.0, pipe));
                        rows.Add(Probe(surface, "end", end.X, end.Y, end.Z + deltaZ, end.Z, pipe));
                    }

                    surfaceReport = new { found = true, surface = request.CheckSurface, soundings = rows };
                }
            }

            // ----- Write (opt-in; default is report-only). -----
            if (!reportInvert)
            {
                // Handles are resolved again from the request. They were already validated as
                // gravity pipes on this network within the same transaction.
                foreach (var handle in request.PipeHandles)
                {
                    var pipeId = HandleLookup.Resolve(db, handle);
                    var pipe = (Pipe)tr.GetObject(pipeId, OpenMode.ForWrite);
                    var start = pipe.StartPoint;
                    var end = pipe.EndPoint;
                    pipe.StartPoint = new Point3d(start.X, start.Y, start.Z + deltaZ);
                    pipe.EndPoint = new Point3d(end.X, end.Y, end.Z + deltaZ);
                }

                // Boundaries: structures stay in place; a directly
                // joined neighbour pipe has its near end shifted by the
                // same deltaZ. Unattached ends need nothing.
                CommitStructure(tr, network, spanHandles, beforeStructId, beforeStruct, deltaZ);
                CommitStructure(tr, network, spanHandles, afterStructId, afterStruct, deltaZ);
            }

            var result = new
            {
                ok = true,
                reportOnly = reportInvert,
                networkName = request.NetworkName,
                deltaZ,
                freezeElevationBelow = freezeBelow,
                freezeElevationAbove = freezeAbove,
                anySlopeWarning,
                pipes = spanReport,
                spanStart = beforeStructure.Report,
                spanEnd = afterStructure.Report,
                surfaceClearance = surfaceReport,
            };

            return JsonConvert.SerializeObject(result);
        }
        catch (System.Exception exception)
        {
            return Error(exception.Message);
        }
    }

    /// <summary>
    /// Reports one span boundary: a connecting structure (its
    /// connection elevation vs. rim and sump; it is never moved), a
    /// pipe joined directly to the span (its new slope), or an open end.
    /// </summary>
    private static (object Report, bool Warn) ResolveStructure(
        Transaction tr,
        Network network,
        HashSet<long> spanHandles,
        ObjectId structureId,
        Point3d originalElevationPoint,
        Point3d newElevationPoint,
        double? freezeBelow,
        double? freezeAbove,
        string label)
    {
        // A null or invalid id means there is no structure at this end, and the search falls
        // through to a pipe-to-pipe joint.
        if (!structureId.IsNull && structureId.IsValid)
        {
            Structure structure = null;
            try
            {
                structure = tr.GetObject(structureId, OpenMode.ForRead) as Structure;
            }
            catch
            {
                // ignored
            }

            if (structure != null)
            {
                var oldRim = SafeD(() => structure.RimElevation);
                var oldSump = SafeD(() => structure.SumpElevation);
                // The sump is compared against the shifted connection Z. For example, sump 98.00
                // and new connection 97.90 gives true, which also sets the warning.
                bool? belowSump = oldSump.HasValue ? newElevationPoint.Z < oldSump.Value : null;

                return ((object)new
                {
                    label,
                    kind = "structure",
                    handle = HandleLookup.HandleString(structure.ObjectId),
                    name = SafeName(structure),
                    oldRimElevation = oldRim,
                    oldSumpElevation = oldSump,
                    oldConnectionElevation = originalElevationPoint.Z,
                    newConnectionElevation = newElevationPoint.Z,
                    elevationChange = oldRim.HasValue ? oldRim.Value - originalElevationPoint.Z : (double?)null,
                    coverAfterShift = oldRim.HasValue ? oldRim.Value - newElevationPoint.Z : (double?)null,
                    newInvertBelowSump = belowSump,
                    note = "Structures are NOT moved by this tool — Location/RimElevation/SumpElevation are independent of the connecting pipe's invert. Only the pipe's invert at this connection changes; verify newInvertBelowSump / cover manually if flagged.",
                }, belowSump == true);
            }
        }

        // No structure at this end — a coincident pipe end OUTSIDE the
        // span is a bare pipe-to-pipe joint: that pipe's near end moves
        // with the span while its far end stays fixed.
        var (neighbour, neighbourAtStart) = FindCoincidentPipe(tr, network, spanHandles, originalElevationPoint);
        if (neighbour != null)
        {
            var farEnd = neighbourAtStart ? neighbour.EndPoint : neighbour.StartPoint;

            // The slope is measured from the fixed far end towards the joint, so its sign follows
            // that direction rather than the neighbour's own start-to-end. The flags use Abs.
            var oldSlope = SlopePercent(farEnd, originalElevationPoint);
            // For example, a far end at Z 10.00, a joint at 10.50 and 50 m horizontal give 1%.
            // With deltaZ -0.25 the joint is at 10.25, giving 0.5%.
            var newSlope = SlopePercent(farEnd, newElevationPoint);
            bool? slopeLowered = freezeBelow.HasValue && newSlope.HasValue
                ? System.Math.Abs(newSlope.Value) < freezeBelow.Value : null;
            bool? slopeRaised = freezeAbove.HasValue && newSlope.HasValue
                ? System.Math.Abs(newSlope.Value) > freezeAbove.Value : null;
            var warn = slopeLowered == true || slopeRaised == true;

            return ((object)new
            {
                label,
                kind = "pipe",
                handle = HandleLookup.HandleString(neighbour.ObjectId),
                name = SafeName(neighbour),
                farEnd = Pt(farEnd),
                oldJoint = Pt(originalElevationPoint),
                newJoint = Pt(newElevationPoint),
                oldSlopePercent = oldSlope,
                newSlopePercent = newSlope,
                slopeBelowFreeze = slopeLowered,
                slopeAboveFreeze = slopeRaised,
                note = "This pipe is directly joined to the span with no structure between them (a bare pipe-to-pipe joint) — its far end stays fixed and its near end moves with the span, giving it a new slope, validated the same as span pipes above.",
            }, warn);
        }

        return ((object)new
        {
            label,
            kind = "open",
            note = "No structure and no coincident neighbouring pipe found at this boundary — treated as a free/unconnected end (network terminus, or a pipe end not yet joined via ConnectToStructure/ConnectToPipe).",
        }, false);
    }

    /// <summary>
    /// Writing side of <see cref="ResolveStructure"/>: a structure end
    /// is left in place; at a structure-less end, the matched endpoint
    /// of the coincident neighbour pipe outside the span is shifted by
    /// deltaZ.
    /// </summary>
    private static void CommitStructure(
        Transaction tr,
        Network network,
        HashSet<long> spanHandles,
        ObjectId structureId,
        Point3d originalElevationPoint,
        double deltaZ)
    {
        // A structure end is never written. Structures keep their location, rim and sump.
        if (!structureId.IsNull && structureId.IsValid)
        {
            return;
        }

        // The same lookup as in reporting runs here with the original point, before any neighbour
        // has been moved.
        var (neighbour, neighbourAtStart) = FindCoincidentPipe(tr, network, spanHandles, originalElevationPoint);
        if (neighbour == null)
        {
            return;
        }

        // Only the matched end is shifted. The far end stays put, which gives the neighbour the
        // new slope shown in the report.
        var neighbourWrite = (Pipe)tr.GetObject(neighbour.ObjectId, OpenMode.ForWrite);
        if (neighbourAtStart)
        {
            var neighborStart = neighbourWrite.StartPoint;
            neighbourWrite.StartPoint = new Point3d(neighborStart.X, neighborStart.Y, neighborStart.Z + deltaZ);
            return;
        }

        var neighborEnd = neighbourWrite.EndPoint;
        neighbourWrite.EndPoint = new Point3d(neighborEnd.X, neighborEnd.Y, neighborEnd.Z + deltaZ);
    }

    /// <summary>
    /// Finds any gravity pipe in <paramref name="network"/> outside the
    /// span that has an endpoint coincident (within tolerance) with
    /// <paramref name="point"/>. Returns the match AND which endpoint
    /// matched (true = its StartPoint).
    /// </summary>
    private static (Pipe Pipe, bool AtStart) FindCoincidentPipe(
        Transaction tr,
        Network network,
        HashSet<long> spanHandles,
        Point3d point)
    {
        try
        {
            var pipeIds = network.GetPipeIds();
            if (pipeIds == null) return (null, false);
            // The first coincident pipe in network order is returned. Any other pipe meeting at
            // the same point is neither reported nor moved.
            foreach (ObjectId pipeId in pipeIds)
            {
                if (spanHandles.Contains(pipeId.Handle.Value)) continue;
                if (tr.GetObject(pipeId, OpenMode.ForRead) is not Pipe candidate) continue;
                var atStartDist = candidate.StartPoint.DistanceTo(point);
                var atEndDist = candidate.EndPoint.DistanceTo(point);
                if (System.Math.Min(atStartDist, atEndDist) <= SnapTolerance)
                {
                    // When both ends are within tolerance, the tie goes to StartPoint.
                    return (candidate, atStartDist <= atEndDist);
                }
            }
        }
        catch
        {
            // ignored — treated as "no neighbour found"
        }

        return (null, false);
    }

    /// <summary>
    /// Evaluates the 4 endpoint pairings of two pipes and returns the
    /// nearest: (first pipe's start touches?, second pipe's start
    /// touches?, distance).
    /// </summary>
    private static (bool, bool, double) NearestEndpoints(Pipe a, Pipe b)
    {
        var pairings = new[]
        {
            (true, true, a.StartPoint.DistanceTo(b.StartPoint)),
            (true, false, a.StartPoint.DistanceTo(b.EndPoint)),
            (false, true, a.EndPoint.DistanceTo(b.StartPoint)),
            (false, false, a.EndPoint.DistanceTo(b.EndPoint)),
        };

        // OrderBy is stable, so equal distances resolve to the first pairing in the order listed
        // above.
        return pairings.OrderBy(pairing => pairing.Item3).First();
    }

    private static double? SlopePercent(Pipe pipe)
    {
        try
        {
            return pipe.Slope * 100.0;
        }
        catch
        {
            return null;
        }
    }

    private static double? SlopePercent(Point3d start, Point3d end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var dz = end.Z - start.Z;
        var horizontal = System.Math.Sqrt(dx * dx + dy * dy);
        // A vertical or zero-length pipe has no horizontal run, so the slope is reported as null
        // rather than dividing by zero.
        if (horizontal < 1e-9) return null;
        // Slope is dz over horizontal length, in percent. For example, dz -0.5 over 50 m gives
        // -1.0.
        return (dz / horizontal) * 100.0;
    }

    private static object Probe(
        TinSurface surface,
        string location,
        double x,
        double y,
        double invertZ,
        double baseZ,
        Pipe pipe)
    {
        // A failed lookup, such as a point outside the surface, produces an error row instead of
        // numbers.
        double surfaceZ = double.NaN;
        string error = null;
        try
        {
            surfaceZ = surface.FindElevationAtXY(x, y);
        }
        catch (System.Exception exception)
        {
            error = exception.Message;
        }

        if (error != null)
        {
            return new
            {
                pipeHandle = HandleLookup.HandleString(pipe.ObjectId),
                location,
                x, y,
                error,
            };
        }

        // A positive cover means the terrain lies above that elevation. For example, a surface at
        // 102.00 and an invert at 99.75 give a coverToInvert of 2.25.
        return new
        {
            pipeHandle = HandleLookup.HandleString(pipe.ObjectId),
            location,
            x, y,
            baseZ, invertZ,
            surfaceZ,
            coverToBase = surfaceZ - baseZ,
            coverToInvert = surfaceZ - invertZ,
        };
    }

    private static object Pt(Point3d point) => new { x = point.X, y = point.Y, z = point.Z };

    private static string SafeName(Autodesk.Civil.DatabaseServices.Part part)
    {
        try
        {
            return part.Name;
        }
        catch
        {
            return null;
        }
    }

    private static double? SafeD(System.Func<double> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every failure returns the same JSON shape, ok=false with a message, and nothing is thrown to
    /// the caller.
    /// </summary>
    private static string Error(string message)
        => JsonConvert.SerializeObject(new { ok = false, error = message });
}
