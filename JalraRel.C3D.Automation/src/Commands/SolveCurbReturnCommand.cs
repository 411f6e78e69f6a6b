/*
 * Reads a JSON request, checks the radius, junction point, vertex and two direction vectors, and
 * passes them to CurbReturnCornerSolver.SolveSimpleRadius. It then returns the solver result as a
 * JSON string, along with pairing hints for each default corner family. Each failed check returns
 * early through Err. TryPt and TryVec turn {x,y} objects into points and vectors on the Z=0 plane.
 * The response always reports committed as false.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Pure geometry: solve fillet center + tangent points from IP, vertex, keep dirs.
    /// No AutoCAD database reads (use fillet_entities for real drawings).
    /// </summary>
    internal static class SolveCurbReturnCommand
    {
        public static string Run(PipeRequest req)
        {
            // Data is used when present. Otherwise RawJson is parsed, and a null RawJson becomes
            // an empty object, which then fails the radius check.
            var d = req.Data ?? JObject.Parse(req.RawJson ?? "{}");

            // radiusM wins over radius. If both are missing the value is 0, and zero or negative
            // values are rejected.
            double radius = d["radiusM"]?.Value<double>() ?? d["radius"]?.Value<double>() ?? 0;
            if (radius <= 0)
                return Err("radiusM must be greater than 0.");

            // If junctionPoint exists but is malformed, ip is not consulted because ?? only skips
            // null tokens. centerPoint is still tried as the last fallback.
            if (!TryPt(d["junctionPoint"] ?? d["ip"], out var ip)
                && !TryPt(d["centerPoint"], out ip))
                return Err("junctionPoint {x,y} (IP) is required.");

            if (!TryPt(d["vertex"] ?? d["cornerVertex"], out var vtx))
                return Err("vertex {x,y} (outer band-line intersection) is required.");

            // Both directions must parse and be nonzero. They are normalized, so (3,4) becomes
            // (0.6,0.8).
            if (!TryVec(d["dirSourceKeep"] ?? d["dirA"], out var keepA)
                || !TryVec(d["dirDestKeep"] ?? d["dirB"], out var keepB))
                return Err("dirSourceKeep and dirDestKeep {x,y} (unit keep dirs from vertex) are required.");

            Point3d? preferOutside = null;
            // An explicit hint from either key overrides the solver's computed outside-corner
            // hint.
            if (TryPt(d["preferOutsideCorner"] ?? d["preferNearPoint"], out var pref))
                preferOutside = pref;
            else
                preferOutside = CurbReturnCornerSolver.OutsideCornerHint(vtx, ip);

            var r = CurbReturnCornerSolver.SolveSimpleRadius(
                vtx, keepA, keepB, radius, ip, preferOutside);

            var families = new List<object>();
            // For a family F, the example source string reads "maj_dn_near_F × min_west_F".
            foreach (string fam in CurbReturnCornerSolver.DefaultCornerFamilies)
            {
                families.Add(new
                {
                    family      = fam,
                    rule        = "pair same family only: major_near_outside ↔ minor_outside at this quadrant",
                    examplePair = new
                    {
                        source = "maj_dn_near_" + fam + " × min_west_" + fam,
                        dest   = "maj_up_near_" + fam + " × min_east_" + fam
                    }
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = r.Success,
                action = "solve_curb_return",
                abstract_platform = true,
                committed = false,
                radiusM = radius,
                ipPoint = new { x = ip.X, y = ip.Y },
                vertex  = new { x = vtx.X, y = vtx.Y },
                preferOutsideCornerUsed = preferOutside.HasValue
                    ? (object)new { x = preferOutside.Value.X, y = preferOutside.Value.Y }
                    : null,
                rejectReason   = r.RejectReason,
                centerOutside  = r.CenterOutside,
                arcBulgesIntoThroat = r.ArcBulgesIntoThroat,
                tangentSource = r.Success ? new { x = r.TangentSource.X, y = r.TangentSource.Y } : null,
                tangentDest   = r.Success ? new { x = r.TangentDest.X, y = r.TangentDest.Y } : null,
                center        = (r.Success || r.Center.DistanceTo(Point3d.Origin) > 1.0)
                    ? new { x = r.Center.X, y = r.Center.Y }
                    : null,
                allowedCornerPairs = families,
                message = r.Success
                    ? "Solve OK — center outside, arc bulges into throat. Call fillet_entities " +
                      "with junctionPoint + preferOutsideCorner to write."
                    : "Solve rejected: " + (r.RejectReason ?? "unknown")
            });
        }

        /// <summary>
        /// On a false return p is left at the origin. Callers must check the result rather than the
        /// point.
        /// </summary>
        private static bool TryPt(JToken? tok, out Point3d p)
        {
            p = Point3d.Origin;
            if (tok is not JObject o || o["x"] == null || o["y"] == null) return false;
            p = new Point3d(o["x"]!.Value<double>(), o["y"]!.Value<double>(), 0);
            return true;
        }

        private static bool TryVec(JToken? tok, out Vector3d v)
        {
            v = default;
            if (tok is not JObject o || o["x"] == null || o["y"] == null) return false;
            v = new Vector3d(o["x"]!.Value<double>(), o["y"]!.Value<double>(), 0);
            // A squared length below 1e-12 (length under 1e-6) is rejected before normalizing.
            if (v.LengthSqrd < 1e-12) return false;
            v = v.GetNormal();
            return true;
        }

        /// <summary>
        /// Error replies carry the same action and committed fields as the success reply, so
        /// callers can branch on success alone.
        /// </summary>
        private static string Err(string msg) =>
            JsonConvert.SerializeObject(new
            {
                success = false,
                action = "solve_curb_return",
                committed = false,
                message = msg
            });
    }
}
