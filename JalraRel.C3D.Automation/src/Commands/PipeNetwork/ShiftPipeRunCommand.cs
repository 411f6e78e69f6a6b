using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using JalraRel.C3D.Automation.Commands.Surface;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// shift_pipe_run — move a whole connected RUN of pressure pipes vertically over an
    /// ordered span. pipeHandles is the ordered, physically contiguous list supplied by
    /// the caller: this code NEVER chain-walks or guesses the span. It takes the handles
    /// as given, verifies they're contiguous, derives its own orientation (which end is
    /// "start"), shifts every pipe by +deltaZ, then analyzes each boundary shoulder (the
    /// part connected just outside the span) for resulting slope change and bend angle —
    /// report these back, don't auto-refit.
    /// </summary>
    public static class ShiftPipeRunCommand
    {
        /// <summary>
        /// Endpoint gap allowed between neighbours in pipeHandles; a larger gap fails the request
        /// rather than being bridged.
        /// </summary>
        private const double ContiguityTolM = 0.01; // 10 mm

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
                // Dry run is the default: with DryRun unset nothing is written, only the analysis
                // is returned.
                bool dryRun = req.DryRun ?? true;
                double? maxBendDeg = req.MaxBendDeg;

                // ── 1. Open & validate every pipe handle ─────────────────────────────
                var pipes = new List<PressurePipe>();
                foreach (string h in req.PipeHandles)
                {
                    ObjectId id;
                    try { id = ParamsHelper.ParseHandle(db, h); }
                    catch (Exception ex) { return Fail("pipeHandles: " + ex.Message); }

                    DBObject obj;
                    try { obj = tr.GetObject(id, OpenMode.ForRead); }
                    catch (Exception ex) { return Fail("Could not open handle '" + h + "': " + ex.Message); }

                    // Every handle is opened and type-checked before any write, so one bad handle
                    // fails the whole request with nothing moved.
                    if (!(obj is PressurePipe pipe))
                        return Fail("Handle '" + h + "' is a " + obj.GetType().Name + ", not a PressurePipe.");

                    string pipeNet = null;
                    // A pipe whose NetworkName throws is treated as having no network and so fails
                    // the name match below.
                    try { pipeNet = pipe.NetworkName; } catch { }
                    if (!string.Equals(pipeNet ?? "", req.NetworkName, StringComparison.OrdinalIgnoreCase))
                        return Fail("Pipe '" + h + "' belongs to network '" + pipeNet + "', not '" + req.NetworkName + "'.");

                    pipes.Add(pipe);
                }

                // ── 2. Contiguity check + orientation discovery ──────────────────────
                // Walk the given order: some endpoint of pipes[i] must come within tol of
                // some endpoint of pipes[i+1]. Failure immediately = error, not a silent best-guess.
                bool firstPipeStartFacesSpanStart = true;
                // With a single pipe the loop never runs: the first pipe's start is the span start
                // and its end is the span end.
                bool lastPipeStartFacesSpanEnd = false;
                for (int i = 0; i < pipes.Count - 1; i++)
                {
                    var cur = pipes[i];
                    var next = pipes[i + 1];
                    var best = BestMatch(cur, next);

                    if (best.dist > ContiguityTolM)
                        return Fail(string.Format(
                            "pipeHandles[{0}] ('{1}') and pipeHandles[{2}] ('{3}') " +
                            "are not contiguous — nearest endpoints are {4:F4} m apart (tolerance {5} m). " +
                            "pipeHandles must be an ordered, physically connected span.",
                            i, req.PipeHandles[i], i + 1, req.PipeHandles[i + 1], best.dist, ContiguityTolM));

                    // i==0: if pipes[0]'s own END is the thing matching pipes[1], then
                    // pipes[0]'s START is at the OUTER span boundary. And vice versa.
                    if (i == 0) firstPipeStartFacesSpanStart = !best.aStart;
                    // Set only for the last pair; for a two-pipe span both this and the i==0 case
                    // come from the same match.
                    if (i == pipes.Count - 2) lastPipeStartFacesSpanEnd = !best.bStart;
                }

                // Derive which handle is at which end of the whole span:
                var first = pipes[0];
                var last = pipes[pipes.Count - 1];

                // The pre-move boundary points are kept because the shoulder code finds the
                // adjoining part's shared end by nearness to these old coordinates.
                Point3d spanStartPt0, spanEndPt0;           // original geometry, pre-move
                PressurePartConnection spanStartConn0, spanEndConn0; // part-connection (where applicable)

                // The outer ends of the first and last pipes are the span boundaries.
                if (firstPipeStartFacesSpanStart)
                {
                    spanStartPt0 = first.StartPoint;
                    spanStartConn0 = first.StartConnection;
                }
                else
                {
                    spanStartPt0 = first.EndPoint;
                    spanStartConn0 = first.EndConnection;
                }

                if (lastPipeStartFacesSpanEnd)
                {
                    spanEndPt0 = last.StartPoint;
                    spanEndConn0 = last.StartConnection;
                }
                else
                {
                    spanEndPt0 = last.EndPoint;
                    spanEndConn0 = last.EndConnection;
                }

                // Only Z moves, e.g. a boundary at (100, 50, 12.40) with deltaZ -0.30 becomes
                // (100, 50, 12.10).
                var spanStartPt = new Point3d(spanStartPt0.X, spanStartPt0.Y, spanStartPt0.Z + deltaZ);
                var spanEndPt = new Point3d(spanEndPt0.X, spanEndPt0.Y, spanEndPt0.Z + deltaZ);

                // ── 3. Collect span pipes' pre/post geometry (for response + dry-run) ─
                var spanPipeInfo = new List<object>();
                foreach (var p in pipes)
                {
                    var s = p.StartPoint; var e = p.EndPoint;
                    var sNew = new Point3d(s.X, s.Y, s.Z + deltaZ);
                    var eNew = new Point3d(e.X, e.Y, e.Z + deltaZ);
                    double? slope = null;
                    // A pipe whose Slope throws is reported with a null slope instead of failing
                    // the run.
                    try { slope = p.Slope; } catch { }
                    // NOTE: slope is length-independent (rise/run), and the whole span shifts
                    // uniformly, so the slope is unchanged for every span pipe — report it once.
                    spanPipeInfo.Add(new
                    {
                        pipeHandle = ParamsHelper.HandleStr(p.ObjectId),
                        pipeName = SafeName(p),
                        startPointOld = PtObj(s), endPointOld = PtObj(e),
                        startPointNew = PtObj(sNew), endPointNew = PtObj(eNew),
                        staySlope = slope,
                    });
                }

                // ── 4. Analyze shoulders (boundary pipe/structure on each end) ───────
                object startShoulder = AnalyzeShoulder(tr, spanStartConn0, spanStartPt0, spanStartPt, maxBendDeg, "spanStart");
                // Both shoulders are analysed from pre-move geometry before the write pass, so a
                // dry run and a real run report the same figures.
                object endShoulder = AnalyzeShoulder(tr, spanEndConn0, spanEndPt0, spanEndPt, maxBendDeg, "spanEnd");

                // ── 5. Optional surface clearance check (pre/post) ───────────────────
                object clearance = null;
                if (!string.IsNullOrWhiteSpace(req.CheckSurfaceName))
                {
                    var surfId = SurfaceCommands.FindSurfaceByName(tr, db, req.CheckSurfaceName);
                    if (surfId.IsNull)
                    {
                        clearance = new { success = false, error = "Surface '" + req.CheckSurfaceName + "' not found." };
                    }
                    else
                    {
                        var tin = tr.GetObject(surfId, OpenMode.ForRead) as TinSurface;
                        if (tin == null)
                        {
                            clearance = new { success = false, error = "Surface '" + req.CheckSurfaceName + "' is not a TIN surface." };
                        }
                        else
                        {
                            // Sample each span pipe at start, mid, end (post-move = pre-move + shift, since shift is purely Z).
                            var samples = new List<object>();
                            foreach (var p in pipes)
                            {
                                var s = p.StartPoint; var e = p.EndPoint;
                                // The midpoint's old Z is the plain average, e.g. ends at 10.0 and
                                // 11.0 give 10.5, and the new Z is that plus deltaZ.
                                var m = new Point3d((s.X + e.X) / 2.0, (s.Y + e.Y) / 2.0, (s.Z + e.Z) / 2.0 + deltaZ);
                                samples.Add(SampleClearance(tin, "start", s.X, s.Y, s.Z + deltaZ, s.Z, p));
                                samples.Add(SampleClearance(tin, "mid", m.X, m.Y, m.Z, (s.Z + e.Z) / 2.0, p));
                                samples.Add(SampleClearance(tin, "end", e.X, e.Y, e.Z + deltaZ, e.Z, p));
                            }
                            // Per-sample failures are carried inside samples; ok stays true even
                            // when some points fall off the surface.
                            clearance = new { ok = true, surface = req.CheckSurfaceName, samples };
                        }
                    }
                }

                // ── 6. Write pass (unless dry-run) ───────────────────────────────────
                if (!dryRun)
                {
                    // Handles are parsed again here because the pipes list was opened read-only;
                    // each one is reopened for write.
                    foreach (string h in req.PipeHandles)
                    {
                        var id = ParamsHelper.ParseHandle(db, h);
                        var pw = (PressurePipe)tr.GetObject(id, OpenMode.ForWrite);
                        var s = pw.StartPoint; var e = pw.EndPoint;
                        pw.StartPoint = new Point3d(s.X, s.Y, s.Z + deltaZ);
                        pw.EndPoint = new Point3d(e.X, e.Y, e.Z + deltaZ);
                    }
                    // Shoulders: only the adjoining pipe end or fitting/appurtenance at the boundary
                    // gets the SAME +deltaZ (as part of being welded to the run).
                    ApplyShoulderWrite(tr, spanStartConn0, spanStartPt0, deltaZ);
                    // The shoulder writes locate the shared end with spanStartPt0 and spanEndPt0,
                    // the same old coordinates the analysis used.
                    ApplyShoulderWrite(tr, spanEndConn0, spanEndPt0, deltaZ);
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    dryRun,
                    networkName = req.NetworkName,
                    deltaZ,
                    spanPipes = spanPipeInfo,
                    spanStartShoulder = startShoulder,
                    spanEndShoulder = endShoulder,
                    surface = clearance,
                });
            }
            catch (Exception ex) { return Fail(ex.Message); }
        }

        // ─── Shoulder analysis (pure geometry, NO DB writes — always safe to call) ──
        // Reports old/new slope between the far end of the adjoining pipe and the boundary
        // point, plus the bend angle at that far end (old vs new boundary) —
        // does NOT auto-refit; returned for the caller to decide.
        private static object AnalyzeShoulder(Transaction tr, PressurePartConnection conn,
            Point3d boundaryPtOld, Point3d boundaryPtNew, double? maxBendDeg, string side)
        {
            // An unreadable connection counts as open, so nothing at that boundary is analysed or
            // moved.
            bool isOpen = true;
            try { isOpen = conn == null || conn.Open; } catch { isOpen = true; }
            if (isOpen)
            {
                // Nothing plugged in at this boundary (network terminus) — nothing to shift,
                // nothing to analyze.
                return new { side, kind = "open", note = "Span boundary is a free/unconnected end (network terminus or no part plugged in here)." };
            }

            ObjectId otherId = ObjectId.Null;
            try { otherId = conn.ConnectedId; } catch { }
            if (otherId.IsNull || !otherId.IsValid)
                return new { side, kind = "open", note = "Connection reports not open but has no valid ConnectedId — treating as free end." };

            DBObject other;
            try { other = tr.GetObject(otherId, OpenMode.ForRead); }
            catch (Exception ex) { return new { side, kind = "unknown", note = "Could not open connected object: " + ex.Message }; }

            // Which end of the OTHER object is the shared boundary point? Identified by old coords.
            if (other is PressurePipe op)
            {
                // On a tie in distance the end point is taken as the far end, so the start point
                // is the one treated as shared.
                Point3d farEnd = op.StartPoint.DistanceTo(boundaryPtOld) <= op.EndPoint.DistanceTo(boundaryPtOld)
                    ? op.EndPoint : op.StartPoint; // far end = the one away from the boundary
                double? slopeOld = SlopePercent(farEnd, boundaryPtOld);
                double? slopeNew = SlopePercent(farEnd, boundaryPtNew);
                // The far end stays fixed; the angle is how far the adjoining pipe swings. E.g. 10
                // m run, boundary dropping 0.5 m from level gives about 2.86°.
                double bendDeg = BendAngleDeg(farEnd, boundaryPtOld, boundaryPtNew);
                // With no maxBendDeg supplied this is always false, whatever the angle.
                bool needsRefit = maxBendDeg != null && bendDeg > maxBendDeg.Value;
                return new
                {
                    side, kind = "pipe",
                    adjoiningPipeHandle = ParamsHelper.HandleStr(op.ObjectId),
                    adjoiningPipeName = SafeName(op),
                    farEndPoint = PtObj(farEnd),
                    sharedPoint = PtObj(boundaryPtOld),
                    sharedPointNew = PtObj(boundaryPtNew),
                    slopeOld,
                    slopeNew,
                    bendAngleDeg = bendDeg,
                    needsRefitAgainstCap = needsRefit,
                    needsRefitNote = (string)null,
                };
            }

            if (other is PressureFitting || other is PressureAppurtenance)
            {
                // Fittings/appurtenances sit AT a point — there's no "far end" to report slope between;
                // the shift moves the whole fitting along with the run, new position known by translation.
                var part = (PressurePart)other;
                string kind = other is PressureFitting ? "fitting" : "appurtenance";
                Point3d oldPos = part.Position;
                // The part moves by the same Z shift as the boundary, which equals deltaZ.
                Point3d newPos = new Point3d(oldPos.X, oldPos.Y, oldPos.Z + (boundaryPtNew.Z - boundaryPtOld.Z));
                return new
                {
                    side, kind,
                    adjoiningPartHandle = ParamsHelper.HandleStr(part.ObjectId),
                    adjoiningPartName = SafeName(part),
                    anchorPointOld = PtObj(oldPos),
                    anchorPointNew = PtObj(newPos),
                    note = "This " + kind + " sits directly at the span boundary — it will be moved WITH the span (its Location has no separate 'far' end) to avoid a disconnected joint. Any pipe beyond it is outside this tool's scope: it was NOT walked or checked for a new slope/bend. Re-run with that next pipe appended to pipeHandles if it also needs to be analyzed.",
                };
            }

            // Any other connected type is reported here and ApplyShoulderWrite leaves it unmoved.
            return new
            {
                side, kind = "unrecognized:" + other.GetType().Name,
                adjoiningHandle = ParamsHelper.HandleStr(other.ObjectId),
                note = "Connected object type is not a PressurePipe/PressureFitting/PressureAppurtenance recognized by this tool. It will be LEFT UNMOVED — this may leave a disconnected joint at this boundary. Verify manually.",
            };
        }

        // Only the adjoining pipe's boundary end or an adjoining fitting/appurtenance
        // gets the +deltaZ — never anything else at the other end.
        private static void ApplyShoulderWrite(Transaction tr, PressurePartConnection conn, Point3d boundaryPtOld, double deltaZ)
        {
            bool isOpen = true;
            try { isOpen = conn == null || conn.Open; } catch { isOpen = true; }
            if (isOpen) return;

            ObjectId otherId = ObjectId.Null;
            try { otherId = conn.ConnectedId; } catch { }
            if (otherId.IsNull || !otherId.IsValid) return;

            // Opened read-only first to test the type; only a recognised type is reopened for
            // write.
            var other = tr.GetObject(otherId, OpenMode.ForRead);
            if (other is PressurePipe op)
            {
                // Must use the same nearest-end rule as AnalyzeShoulder, or the written end would
                // differ from the one reported. True means the start is the shared end and is the
                // one raised.
                bool farIsEnd = op.StartPoint.DistanceTo(boundaryPtOld) <= op.EndPoint.DistanceTo(boundaryPtOld);
                var pw = (PressurePipe)tr.GetObject(otherId, OpenMode.ForWrite);
                if (farIsEnd)
                {
                    var sPt = pw.StartPoint;
                    pw.StartPoint = new Point3d(sPt.X, sPt.Y, sPt.Z + deltaZ);
                }
                else
                {
                    var ePt = pw.EndPoint;
                    pw.EndPoint = new Point3d(ePt.X, ePt.Y, ePt.Z + deltaZ);
                }
            }
            else if (other is PressureFitting || other is PressureAppurtenance)
            {
                var pw = (PressurePart)tr.GetObject(otherId, OpenMode.ForWrite);
                var p = pw.Position;
                pw.Position = new Point3d(p.X, p.Y, p.Z + deltaZ);
            }
        }

        // ─── Geometry helpers ────────────────────────────────────────────────────
        private static (bool aStart, bool bStart, double dist) BestMatch(PressurePipe a, PressurePipe b) =>
            new (bool aStart, bool bStart, double dist)[]
            {
                (true, true, a.StartPoint.DistanceTo(b.StartPoint)),
                (true, false, a.StartPoint.DistanceTo(b.EndPoint)),
                (false, true, a.EndPoint.DistanceTo(b.StartPoint)),
                (false, false, a.EndPoint.DistanceTo(b.EndPoint)),
            }.OrderBy(t => t.dist).First();

        private static double? SlopePercent(Point3d from, Point3d to)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y, dz = to.Z - from.Z;
            double horiz = Math.Sqrt(dx * dx + dy * dy);
            // A vertical pair has no horizontal run, so no slope is given instead of dividing by
            // zero.
            if (horiz < 1e-9) return null;
            // Returned as percent, e.g. 0.2 m rise over 10 m horizontal gives 2.0.
            return (dz / horiz) * 100.0;
        }

        // Angle (deg) between fixed→old vector and fixed→new vector, measured at `fixedPt`.
        private static double BendAngleDeg(Point3d fixedPt, Point3d oldMoving, Point3d newMoving)
        {
            Vector3d v1 = oldMoving - fixedPt, v2 = newMoving - fixedPt;
            // A zero-length vector has no direction, so the bend is reported as 0.
            if (v1.Length < 1e-9 || v2.Length < 1e-9) return 0.0;
            return v1.GetAngleTo(v2) * 180.0 / Math.PI;
        }

        private static object SampleClearance(TinSurface tin, string label, double x, double y, double newZ, double oldZ, PressurePipe pipe)
        {
            double surfaceZ = double.NaN;
            string err = null;
            try { surfaceZ = tin.FindElevationAtXY(x, y); }
            catch (Exception ex) { err = ex.Message; }

            if (err != null)
                return new { pipeHandle = ParamsHelper.HandleStr(pipe.ObjectId), label, x, y, error = err };

            // Positive means the surface is above the pipe point: e.g. surface 15.0, pipe 13.5
            // gives 1.5 m of cover.
            double clearanceOld = surfaceZ - oldZ;
            double clearanceNew = surfaceZ - newZ;
            return new
            {
                pipeHandle = ParamsHelper.HandleStr(pipe.ObjectId),
                label, x, y,
                pipeZOld = oldZ,
                pipeZNew = newZ,
                surfaceZ,
                clearanceOld,
                clearanceNew,
            };
        }

        private static object PtObj(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };

        private static string SafeName(PressurePart part)
        {
            try { return part.Name; } catch { return null; }
        }

        private static string Fail(string message) =>
            JsonConvert.SerializeObject(new { success = false, error = message });
    }
}
