/*
 * Changes the vertical position of one gravity pipe in a named network, either by setting both end
 * inverts or by holding one end and applying a percent slope. Run validates the request, opens and
 * checks the pipe, records its before state, and computes predicted endpoints. It writes to the
 * pipe only when dryRun is false, which is not the default. It then reports before and after
 * points, slopes and optional min and max slope flags as JSON. The helpers turn property
 * exceptions into null, compute plan-view percent slope and build error JSON.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

using JalraRel.C3D.Automation.Commands.Params;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork;

// Sets a gravity pipe's inverts explicitly, or holds one end and applies a
// slope through the native Pipe.SetSlopeHoldStart/End.
public static class SetInvertElevationsCommand
{
    public static string Run(Transaction tr, Database db, PipeNetworkRequest r)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(r.NetworkName))
                return Err("networkName is required.");
            if (string.IsNullOrWhiteSpace(r.PipeHandle))
                return Err("pipeHandle is required.");

            // If only one invert is given, this counts as no inverts, so the request falls to the
            // slope check or is rejected.
            var haveInverts = r.StartInvertElevation.HasValue && r.EndInvertElevation.HasValue;
            var haveSlopeAnchor = r.Slope.HasValue && !string.IsNullOrWhiteSpace(r.AnchorEnd);
            // This rejects both supplying both modes and supplying neither.
            if (haveInverts == haveSlopeAnchor)
                return Err("Provide exactly one of: (startInvertElevation AND endInvertElevation) OR (slope AND anchorEnd).");

            // The anchor is normalised, so " End " becomes "end".
            var anchor = r.AnchorEnd?.Trim().ToLowerInvariant();
            if (haveSlopeAnchor && anchor != "start" && anchor != "end")
                return Err($"anchorEnd must be 'start' or 'end' (got '{r.AnchorEnd}').");

            ObjectId pipeId;
            try { pipeId = ParamsHelper.ParseHandle(db, r.PipeHandle); }
            catch (System.Exception ex) { return Err("pipeHandle: " + ex.Message); }

            DBObject obj;
            try { obj = tr.GetObject(pipeId, OpenMode.ForRead); }
            catch (System.Exception ex) { return Err($"Could not open handle '{r.PipeHandle}': {ex.Message}"); }
            if (obj is not Pipe pipe)
                return Err($"Handle '{r.PipeHandle}' is a {obj.GetType().Name}, not a gravity Pipe.");

            string actualNetwork = null;
            try { actualNetwork = pipe.NetworkName; } catch { }
            // If NetworkName throws, actualNetwork stays null and compares as "", so any non-empty
            // requested name is rejected; the comparison ignores case.
            if (!string.Equals(actualNetwork ?? "", r.NetworkName, System.StringComparison.OrdinalIgnoreCase))
                return Err($"Pipe '{r.PipeHandle}' belongs to network '{actualNetwork}', not '{r.NetworkName}'.");

            // When DryRun is omitted, the command only previews and does not modify the pipe.
            var dryRun = r.DryRun ?? true;

            var before = pipe.StartPoint;
            var beforeEnd = pipe.EndPoint;
            // The pipe's own Slope value and the slope computed from its endpoints are both
            // reported, so the two can be compared.
            var beforeSlope = TryGetSlope(pipe);
            var beforeComputedSlope = Slope(before, beforeEnd);

            Point3d predictedStart = before, predictedEnd = beforeEnd;
            string method;
            if (haveInverts)
            {
                method = "explicit_inverts";
                predictedStart = new Point3d(before.X, before.Y, r.StartInvertElevation.Value);
                predictedEnd = new Point3d(beforeEnd.X, beforeEnd.Y, r.EndInvertElevation.Value);
            }
            else
            {
                method = anchor == "start" ? "slope_hold_start" : "slope_hold_end";
                // Only plan length is used here, matching Slope(), so Z is ignored.
                var horizLen = System.Math.Sqrt(
                    System.Math.Pow(beforeEnd.X - before.X, 2) + System.Math.Pow(beforeEnd.Y - before.Y, 2));
                // For example, with a slope of 2 over a plan length of 50, the drop is 1.0, and
                // holding the start at Z 100 predicts an end Z of 101.
                var drop = (r.Slope.Value / 100.0) * horizLen; // Slope is in %
                if (anchor == "start")
                    predictedEnd = new Point3d(beforeEnd.X, beforeEnd.Y, before.Z + drop);
                else
                    predictedStart = new Point3d(before.X, before.Y, beforeEnd.Z - drop);
            }

            if (!dryRun)
            {
                // The pipe is reopened for write; the read-opened pipe is still used for the
                // before values and the name.
                var pipeW = (Pipe)tr.GetObject(pipeId, OpenMode.ForWrite);
                if (haveInverts)
                {
                    var bp = pipeW.StartPoint;
                    var ep = pipeW.EndPoint;
                    // X and Y are kept and only Z is replaced at each end.
                    pipeW.StartPoint = new Point3d(bp.X, bp.Y, r.StartInvertElevation.Value);
                    pipeW.EndPoint = new Point3d(ep.X, ep.Y, r.EndInvertElevation.Value);
                }
                else if (anchor == "start")
                {
                    // The native method takes a fraction, so 2 becomes 0.02.
                    pipeW.SetSlopeHoldStart(r.Slope.Value / 100.0);
                }
                else
                {
                    pipeW.SetSlopeHoldEnd(r.Slope.Value / 100.0);
                }
                // After a real write, the estimates are replaced with the pipe's actual endpoints,
                // so "after" reflects Civil 3D's own result.
                predictedStart = pipeW.StartPoint;
                predictedEnd = pipeW.EndPoint;
            }

            var predictedSlope = Slope(predictedStart, predictedEnd);
            // The absolute value is compared, so the direction of the slope does not matter; for
            // example, -0.3 with a minimum of 0.5 gives true. The flag is null when the slope is
            // undefined or no limit was given.
            bool? belowMinSlope = predictedSlope.HasValue && r.MinSlopePercent.HasValue
                ? System.Math.Abs(predictedSlope.Value) < r.MinSlopePercent.Value
                : (bool?)null;
            bool? aboveMaxSlope = predictedSlope.HasValue && r.MaxSlopePercent.HasValue
                ? System.Math.Abs(predictedSlope.Value) > r.MaxSlopePercent.Value
                : (bool?)null;

            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                success = true,
                dryRun,
                method,
                networkName = r.NetworkName,
                pipeHandle = ParamsHelper.HandleStr(pipeId),
                structureName = TryGetPartName(pipe),
                beforeStart = Xyz(before),
                beforeEnd = Xyz(beforeEnd),
                afterStart = Xyz(predictedStart),
                afterEnd = Xyz(predictedEnd),
                beforeSlope,
                beforeComputedSlope,
                predictedSlope,
                minSlopePercent = r.MinSlopePercent,
                maxSlopePercent = r.MaxSlopePercent,
                belowMinSlope,
                aboveMaxSlope,
                note = method.StartsWith("slope_hold")
                    ? "slope_hold_start/end calls the native Pipe.SetSlopeHoldStart/HoldEnd method when dryRun=false — predicted newStart/newEnd shown here for dryRun is this tool's own estimate and may not exactly match Civil 3D's native recompute."
                    : null
            });
        }
        catch (System.Exception ex)
        {
            // Any unexpected failure, including a failed write, is returned as the same
            // single-error JSON shape.
            return Err(ex.Message);
        }
    }

    private static double? TryGetSlope(Pipe p)
    {
        // Returns null if reading the Slope property throws.
        try { return p.Slope; } catch { return null; }
    }

    private static string TryGetPartName(Pipe p)
    {
        try { return p.Name; } catch { return null; }
    }

    // Plan-view (x-y) length — slope ratio must use this, never 3D length.
    private static double? Slope(Point3d a, Point3d b)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var dz = b.Z - a.Z;
        var len = System.Math.Sqrt(dx * dx + dy * dy);
        // A vertical or zero-length pipe has no plan run, so the result is null rather than a
        // division by zero, and the limit flags become null.
        if (len < 1e-9) return null;
        // For example, dz 1 over a plan length of 50 gives 2.0 percent.
        return (dz / len) * 100.0;
    }

    private static object Xyz(Point3d p) => new { x = p.X, y = p.Y, z = p.Z };

    private static string Err(string m) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new { success = false, error = m });
}
