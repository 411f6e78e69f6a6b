using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using SurfaceCommands = JalraRel.C3D.Automation.Commands.Surface.SurfaceCommands;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// Shifts a contiguous run of gravity pipes vertically (header: ShiftGravityRun). Both ends of
    /// every pipe in the span move by the same deltaZ, so each pipe keeps its slope; the proposed
    /// slopes are still checked against the optional MinSlopePercent/MaxSlopePercent limits.
    ///
    /// At each free end of the span (flag-only, never blocks the move):
    /// · STRUCTURE: a structure attached there is NOT moved — its rim/sump elevations and the cover
    ///   before/after are reported, and a new invert below the sump is flagged.
    /// · BARE JOINT: with no structure, a single neighbouring own-network pipe joined there has its
    ///   near end moved with the span (far end fixed) and its new slope validated.
    ///
    /// INTERFERENCE CHECK (CheckSurfaceName omitted → skipped): when an existing TIN surface is
    /// named, each pipe's start, midpoint and end are sampled against it, old and new elevation.
    ///
    /// pipeHandles must be an ordered span: consecutive pipes must share an endpoint within
    /// 0.01 m (in any orientation) or the tool aborts rather than shifting a discontiguous
    /// selection as one rigid body. DryRun (default true) reports without writing.
    /// </summary>
    public static class ShiftGravityRunCommand
    {
        /// <summary>
        /// Shared by the span contiguity check and the neighbour search, so a joint accepted as
        /// contiguous is matched by the same distance when neighbours are looked up.
        /// </summary>
        private const double ContiguityTolM = 0.01;

        /// <summary>
        /// Every failure is returned as a JSON object with success=false instead of being thrown.
        /// Nothing is written unless DryRun is explicitly false.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(req.NetworkName))
                    return Fail("networkName is required.");
                if (req.PipeHandles == null || req.PipeHandles.Length == 0)
                    return Fail("pipeHandles (ordered, contiguous span) is required and must not be empty.");
                if (req.DeltaZ == null)
                    return Fail("deltaZ is required (negative = lower, positive = raise).");
                double deltaZ = req.DeltaZ.Value;
                // A missing DryRun counts as true, so a request has to opt in before anything is
                // changed.
                bool dryRun = req.DryRun ?? true;
                double? minSlope = req.MinSlopePercent;
                double? maxSlope = req.MaxSlopePercent;

                var civilDoc = CivilDocument.GetCivilDocument(db);
                var network = PipeNetworkHelper.FindNetwork(tr, civilDoc, req.NetworkName);
                if (network == null) return Fail($"Network '{req.NetworkName}' not found.");

                var pipes = new List<Pipe>();
                // Holds handle values, not ObjectIds, so the neighbour search can exclude span
                // pipes by handle. A handle listed twice is stored once here but still appears
                // twice in the pipe list.
                var idSet = new HashSet<long>();
                foreach (var h in req.PipeHandles)
                {
                    ObjectId id;
                    try { id = ParamsHelper.ParseHandle(db, h); } catch (Exception ex) { return Fail($"pipeHandles: {ex.Message}"); }
                    DBObject dbObj;
                    try { dbObj = tr.GetObject(id, OpenMode.ForRead); } catch (Exception ex) { return Fail($"Could not open handle '{h}': {ex.Message}"); }
                    if (!(dbObj is Pipe pipe)) return Fail($"Handle '{h}' is a {dbObj.GetType().Name}, not a gravity Pipe.");
                    // A NetworkName read that throws becomes null, which is compared as empty and
                    // so fails the match with a clear message.
                    string pipeNet = null; try { pipeNet = pipe.NetworkName; } catch { }
                    if (!string.Equals(pipeNet ?? "", req.NetworkName, StringComparison.OrdinalIgnoreCase))
                        return Fail($"Pipe '{h}' belongs to network '{pipeNet}', not '{req.NetworkName}'.");
                    pipes.Add(pipe);
                    idSet.Add(id.Handle.Value);
                }

                // Contiguity: each consecutive pair must share an endpoint location within 0.01 m,
                // checking every pairwise combination of ends rather than assuming one orientation.
                bool start0IsFree = true;
                // These defaults cover a one-pipe span, where the loop never runs: the free ends
                // are its start and its end.
                bool endLastIsFree = false;
                for (int i = 0; i < pipes.Count - 1; i++)
                {
                    // The shared end decides orientation. If pipe i's start touches pipe i+1, pipe
                    // i's end is the free one.
                    var (aEndIsStart, bStartIsEnd, gap) = BestMatch(pipes[i], pipes[i + 1]);
                    if (gap > ContiguityTolM)
                        return Fail($"pipeHandles[{i}] ('{req.PipeHandles[i]}') and pipeHandles[{i + 1}] ('{req.PipeHandles[i + 1]}') " +
                                    $"are not contiguous — nearest endpoints are {gap:F4} m apart (tolerance {ContiguityTolM} m). " +
                                    "pipeHandles must be an ordered, physically connected span.");
                    // Only the first pair decides the first pipe's free end, and only the last
                    // pair decides the last pipe's. Inner joints only have to pass the gap check.
                    if (i == 0) start0IsFree = !aEndIsStart;
                    // For example, if the last pipe's start is the one touching its predecessor,
                    // its end is free, so endLastIsFree is false and lastFreeOld is EndPoint.
                    if (i == pipes.Count - 2) endLastIsFree = !bStartIsEnd;
                }

                var pFirst = pipes[0];
                var pLast  = pipes[pipes.Count - 1];
                // Free-end coordinates in the PROPOSED (shifted) state = original + (0,0,deltaZ).
                Point3d firstFreeOld = start0IsFree ? pFirst.StartPoint : pFirst.EndPoint;
                // The same flag picks the structure id below, so the point and the structure
                // always come from the same end.
                Point3d lastFreeOld  = endLastIsFree ? pLast.StartPoint : pLast.EndPoint;
                var firstFreeNew = new Point3d(firstFreeOld.X, firstFreeOld.Y, firstFreeOld.Z + deltaZ);
                var lastFreeNew  = new Point3d(lastFreeOld.X,  lastFreeOld.Y,  lastFreeOld.Z  + deltaZ);
                // The structure (if any) at each free end — analysed, never moved.
                var firstStructId = start0IsFree ? pFirst.StartStructureId : pFirst.EndStructureId;
                // These ids also gate the write: a non-null, valid id there means the neighbour
                // pipe is never moved at that end.
                var lastStructId  = endLastIsFree ? pLast.StartStructureId : pLast.EndStructureId;

                // ---- Per-pipe slope analysis ----
                var pipeDiag = new List<object>();
                bool validationFailed = false;
                foreach (var pipe in pipes)
                {
                    Point3d s0 = pipe.StartPoint, e0 = pipe.EndPoint;
                    Point3d s1 = new Point3d(s0.X, s0.Y, s0.Z + deltaZ);
                    Point3d e1 = new Point3d(e0.X, e0.Y, e0.Z + deltaZ);
                    // The original slope is read from the pipe's own property. The proposed one is
                    // computed from the shifted points, so both ends moving by the same deltaZ
                    // give the same value up to rounding.
                    double? slopeOriginal = SafeSlope(pipe);
                    double? slopeProposed = SlopePercent(s1, e1);
                    // Limits are compared with the magnitude, so uphill and downhill pipes are
                    // judged alike. A null means no limit was given or the pipe has no horizontal
                    // run.
                    bool? flatFails  = (minSlope != null && slopeProposed != null) ? (bool?)(Math.Abs(slopeProposed.Value) < minSlope.Value) : null;
                    bool? steepFails = (maxSlope != null && slopeProposed != null) ? (bool?)(Math.Abs(slopeProposed.Value) > maxSlope.Value) : null;
                    // A failed check only sets a flag in the result. It never stops the write.
                    if (flatFails == true || steepFails == true) validationFailed = true;
                    pipeDiag.Add(new
                    {
                        handle = ParamsHelper.HandleStr(pipe.ObjectId),
                        name = SafeName(pipe),
                        startOld = PtObj(s0), endOld = PtObj(e0), startNew = PtObj(s1), endNew = PtObj(e1),
                        slopeOriginalPercent = slopeOriginal,
                        slopeProposedPercent = slopeProposed,
                        flatFails, steepFails,
                    });
                }

                // ---- Boundary analysis (flag-only, per shoulder) ----
                var (firstShoulderDiag, firstShoulderFailed) = AnalyzeShoulder(tr, network, idSet, firstStructId, firstFreeOld, firstFreeNew, minSlope, maxSlope, "spanStart");
                var (lastShoulderDiag,  lastShoulderFailed)  = AnalyzeShoulder(tr, network, idSet, lastStructId,  lastFreeOld,  lastFreeNew,  minSlope, maxSlope, "spanEnd");
                // A shoulder flags a failure when the invert drops below a structure's sump, or
                // when a neighbour's new slope breaks a limit.
                if (firstShoulderFailed || lastShoulderFailed) validationFailed = true;

                // ---- Interference analysis (flag-only, needs existing TIN surface; skipped if omitted) ----
                object interferenceDiag = null;
                if (!string.IsNullOrWhiteSpace(req.CheckSurfaceName))
                {
                    var surfId = SurfaceCommands.FindSurfaceByName(tr, db, req.CheckSurfaceName);
                    if (surfId.IsNull)
                        interferenceDiag = new { success = false, message = $"Surface '{req.CheckSurfaceName}' not found." };
                    else
                    {
                        // A surface that is not a TIN is reported inside the interference result.
                        // The command itself still succeeds.
                        var surface = tr.GetObject(surfId, OpenMode.ForRead);
                        if (!(surface is TinSurface tin))
                            interferenceDiag = new { success = false, message = $"Surface '{req.CheckSurfaceName}' is not a TIN surface." };
                        else
                        {
                            var samples = new List<object>();
                            foreach (var pipe in pipes)
                            {
                                Point3d s0 = pipe.StartPoint, e0 = pipe.EndPoint;
                                // The midpoint Z is the average of the original end Zs plus
                                // deltaZ. For example, ends at 10.0 and 9.0 with deltaZ -0.5 give
                                // 9.0.
                                Point3d mid = new Point3d((s0.X + e0.X) / 2, (s0.Y + e0.Y) / 2, (s0.Z + e0.Z) / 2 + deltaZ);
                                samples.Add(SampleClearance(tin, "start", s0.X, s0.Y, s0.Z + deltaZ, s0.Z, pipe));
                                // The old Z passed here is the unshifted midpoint, so the old and
                                // new clearances differ by exactly deltaZ.
                                samples.Add(SampleClearance(tin, "mid",   mid.X, mid.Y, mid.Z,       (s0.Z + e0.Z) / 2, pipe));
                                samples.Add(SampleClearance(tin, "end",   e0.X, e0.Y, e0.Z + deltaZ, e0.Z, pipe));
                            }
                            interferenceDiag = new { success = true, surface = req.CheckSurfaceName, samples };
                        }
                    }
                }

                // ---- Write-back (skipped when DryRun) ----
                // Every pipe's OWN Start-Z/End-Z shift by the same delta (slopes unchanged); a bare
                // neighbouring pipe at a free end has its near end shifted too. Structures stay put.
                if (!dryRun)
                {
                    foreach (var h in req.PipeHandles)
                    {
                        // Handles are parsed again, and each pipe is opened for write inside the
                        // same transaction that was already used to check them.
                        var id = ParamsHelper.ParseHandle(db, h);
                        var pipe = (Pipe)tr.GetObject(id, OpenMode.ForWrite);
                        Point3d s0 = pipe.StartPoint, e0 = pipe.EndPoint;
                        pipe.StartPoint = new Point3d(s0.X, s0.Y, s0.Z + deltaZ);
                        pipe.EndPoint   = new Point3d(e0.X, e0.Y, e0.Z + deltaZ);
                    }
                    // Shoulders are written after the span, using the pre-shift boundary points
                    // captured earlier. Neighbours are found by their unchanged positions.
                    ApplyShoulderWrite(tr, network, idSet, firstStructId, firstFreeOld, deltaZ);
                    ApplyShoulderWrite(tr, network, idSet, lastStructId,  lastFreeOld,  deltaZ);
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    dryRun,
                    networkName = req.NetworkName,
                    deltaZ,
                    minSlopePercent = minSlope,
                    maxSlopePercent = maxSlope,
                    validationFailed,
                    pipes = pipeDiag,
                    spanStartShoulder = firstShoulderDiag,
                    spanEndShoulder = lastShoulderDiag,
                    interference = interferenceDiag,
                });
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        /// <summary>
        /// Node structures are NOT moved by this tool — location, rim and sump elevations are all
        /// independent of where the pipe attaches; only the pipe's invert at this connection changes.
        /// Resolve the structure at this boundary (flag-only) and its rim/sump for the diagnostic; OR —
        /// for a bare own-network pipe-to-pipe boundary (no structure between them, the two pipes
        /// simply joined end-to-end) — find the single neighbouring pipe instead, which follows the
        /// span's move at its near end.
        /// </summary>
        private static (object diag, bool failed) AnalyzeShoulder(
            Transaction tr, Network network, HashSet<long> spanIdSet, ObjectId structId,
            Point3d boundaryOld, Point3d boundaryNew, double? minSlope, double? maxSlope, string side)
        {
            // A structure at the boundary takes priority, and in that case the neighbour pipe
            // search is skipped.
            if (!structId.IsNull && structId.IsValid)
            {
                Structure structure = null;
                try { structure = tr.GetObject(structId, OpenMode.ForRead) as Structure; } catch { }
                if (structure != null)
                {
                    double? rim = SafeGet(() => structure.RimElevation);
                    double? sump = SafeGet(() => structure.SumpElevation);
                    // For example, sump 95.0 and a new boundary Z of 94.8 flag true. A sump that
                    // cannot be read gives null, not a failure.
                    bool? belowSump = (sump != null) ? (bool?)(boundaryNew.Z < sump.Value) : null;
                    return (new
                    {
                        side,
                        kind = "structure",
                        handle = ParamsHelper.HandleStr(structure.ObjectId),
                        name = SafeName(structure),
                        rimElevation = rim,
                        sumpElevation = sump,
                        boundaryOldZ = boundaryOld.Z,
                        boundaryNewZ = boundaryNew.Z,
                        coverOld = rim != null ? (double?)(rim.Value - boundaryOld.Z) : null,
                        coverNew = rim != null ? (double?)(rim.Value - boundaryNew.Z) : null,
                        newInvertBelowSump = belowSump,
                        note = "Structures are NOT moved by this tool — Location/RimElevation/SumpElevation are " +
                               "independent of the connecting pipe's invert. Only the pipe's invert at this " +
                               "connection changes; verify newInvertBelowSump / cover manually if flagged.",
                    }, belowSump == true);
                }
            }

            // No structure (or OpenMode.ForRead/cast failed) — bare pipe-to-pipe joint: find the
            // single neighbouring own-network pipe (not part of the contiguous span) with an endpoint
            // coincident with this boundary; its far end stays fixed while its near end moves along.
            var (neighbour, neighbourBoundaryIsEnd) = FindNeighbourPipe(tr, network, spanIdSet, boundaryOld);
            if (neighbour != null)
            {
                // The far end stays fixed, so the new slope comes only from the near end moving by
                // deltaZ.
                Point3d farEnd = neighbourBoundaryIsEnd ? neighbour.EndPoint : neighbour.StartPoint;
                // Slope runs from the far end toward the boundary, so the sign may differ from the
                // pipe's own Slope. The limits use the magnitude only.
                double? slopeOld = SlopePercent(farEnd, boundaryOld);
                double? slopeNew = SlopePercent(farEnd, boundaryNew);
                bool? flatFails  = (minSlope != null && slopeNew != null) ? (bool?)(Math.Abs(slopeNew.Value) < minSlope.Value) : null;
                bool? steepFails = (maxSlope != null && slopeNew != null) ? (bool?)(Math.Abs(slopeNew.Value) > maxSlope.Value) : null;
                return (new
                {
                    side,
                    kind = "pipe",
                    handle = ParamsHelper.HandleStr(neighbour.ObjectId),
                    name = SafeName(neighbour),
                    boundaryEnd = PtObj(farEnd),
                    oldBoundary = PtObj(boundaryOld),
                    newBoundary = PtObj(boundaryNew),
                    slopeOldPercent = slopeOld,
                    slopeNewPercent = slopeNew,
                    flatFails, steepFails,
                    note = "This pipe is directly joined to the span with no structure between them (a bare " +
                           "pipe-to-pipe joint) — its far end stays fixed and its near end moves with the " +
                           "span, giving it a new slope, validated the same as span pipes above.",
                }, (flatFails == true || steepFails == true));
            }

            // An open end never fails validation.
            return (new
            {
                side,
                kind = "open",
                note = "No structure and no coincident neighbouring pipe found at this boundary — treated " +
                       "as a free/unconnected end (network terminus, or a pipe end not yet joined via " +
                       "ConnectToStructure/ConnectToPipe).",
            }, false);
        }

        /// <summary>
        /// Mirrors AnalyzeShoulder's bare-pipe branch: when there is no structure at this boundary
        /// (structId null/invalid), move the single coincident own-network neighbour pipe's own
        /// near end (the shared boundary point) to match the span's new position.
        /// </summary>
        private static void ApplyShoulderWrite(
            Transaction tr, Network network, HashSet<long> spanIdSet, ObjectId structId, Point3d boundaryOld, double deltaZ)
        {
            // Any valid structure id skips the write, even when the analysis could not open it as
            // a Structure.
            if (!structId.IsNull && structId.IsValid) return;
            var (neighbour, boundaryIsEnd) = FindNeighbourPipe(tr, network, spanIdSet, boundaryOld);
            if (neighbour == null) return;
            // The neighbour was opened for read in the search, so it is opened again here for
            // write.
            var pipe = (Pipe)tr.GetObject(neighbour.ObjectId, OpenMode.ForWrite);
            // True means the neighbour's start is the coincident end, so the start is moved.
            // Otherwise its end is moved.
            if (boundaryIsEnd)
            {
                Point3d s = pipe.StartPoint;
                pipe.StartPoint = new Point3d(s.X, s.Y, s.Z + deltaZ);
            }
            else
            {
                Point3d e = pipe.EndPoint;
                pipe.EndPoint = new Point3d(e.X, e.Y, e.Z + deltaZ);
            }
        }

        /// <summary>Returns the first own-network pipe (outside the span) with an endpoint coincident with boundaryOld, or null if none.</summary>
        private static (Pipe pipe, bool boundaryIsEnd) FindNeighbourPipe(Transaction tr, Network network, HashSet<long> spanIdSet, Point3d boundaryOld)
        {
            try
            {
                // Any exception during the search gives (null, false), so the boundary is then
                // treated as open.
                var ids = network.GetPipeIds();
                if (ids == null) return (null, false);
                foreach (ObjectId pid in ids)
                {
                    // Span pipes are skipped so that the joint pipe inside the span is never taken
                    // as its own neighbour.
                    if (spanIdSet.Contains(pid.Handle.Value)) continue;
                    var p = tr.GetObject(pid, OpenMode.ForRead) as Pipe;
                    if (p == null) continue;
                    double dStart = p.StartPoint.DistanceTo(boundaryOld);
                    double dEnd   = p.EndPoint.DistanceTo(boundaryOld);
                    // The first match in network order wins. If several pipes meet at the point,
                    // only that one is used. The closer of its two ends marks the near end, with
                    // ties going to the start.
                    if (Math.Min(dStart, dEnd) <= ContiguityTolM)
                        return (p, dStart <= dEnd);
                }
            }
            catch { }
            return (null, false);
        }

        /// <summary>Best pair of endpoints (one of a vs one of b) to serve as the boundary — prefers the closest pair; tie-break deterministic by candidate order.</summary>
        private static (bool aEndIsStart, bool bStartIsEnd, double gap) BestMatch(Pipe a, Pipe b)
        {
            // All four end pairings are tried, so pipes can be listed in any drawn direction.
            var candidates = new[]
            {
                (aStart: true,  bStart: true,  gap: a.StartPoint.DistanceTo(b.StartPoint)),
                (aStart: true,  bStart: false, gap: a.StartPoint.DistanceTo(b.EndPoint)),
                (aStart: false, bStart: true,  gap: a.EndPoint.DistanceTo(b.StartPoint)),
                (aStart: false, bStart: false, gap: a.EndPoint.DistanceTo(b.EndPoint)),
            };
            // OrderBy is a stable sort — ties keep the first candidate.
            var best = candidates.OrderBy(c => c.gap).First();
            return (best.aStart, best.bStart, best.gap);
        }

        // Returns null (rather than Infinity) for a degenerate (zero horizontal run) pipe/segment,
        // treated as "skipped / indeterminate" the same way as a missing minSlopePercent/maxSlopePercent.
        private static double? SlopePercent(Point3d from, Point3d to) // rise/run * 100, in the pipe/segment's OWN horizontal direction.
        {
            double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
            double run = Math.Sqrt(dx * dx + dy * dy);
            // A run below 1e-9 gives null, so a vertical or zero-length segment never divides by
            // zero.
            return run < 1e-9 ? default(double?) : (double?)(dz / run * 100);
        }

        private static object SampleClearance(TinSurface tin, string label, double x, double y, double newZ, double oldZ, Pipe pipe)
        {
            double ground = double.NaN;
            string err = null;
            // Points outside the surface make FindElevationAtXY throw. That sample gets an error
            // entry and the other samples carry on.
            try { ground = tin.FindElevationAtXY(x, y); } catch (Exception ex) { err = ex.Message; }
            if (err != null)
                return new { pipe = ParamsHelper.HandleStr(pipe.ObjectId), label, x, y, error = err };
            return new { pipe = ParamsHelper.HandleStr(pipe.ObjectId), label, x, y, oldZ, newZ, groundElevation = ground,
                         oldDeltaZ = ground - oldZ, newDeltaZ = ground - newZ };
        }

        private static object PtObj(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };
        /// <summary>
        /// Property reads that throw become null, so one bad object does not abort the whole
        /// report.
        /// </summary>
        private static string SafeName(Part part) { try { return part.Name; } catch { return null; } }
        private static double? SafeSlope(Pipe p) { try { return p.Slope * 100.0; } catch { return null; } }
        private static double? SafeGet(Func<double> fn) { try { return fn(); } catch { return null; } }

        private static string Fail(string message) =>
            JsonConvert.SerializeObject(new { success = false, message });
    }
}
