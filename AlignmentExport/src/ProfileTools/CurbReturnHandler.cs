/*
 * Reads a curb-return fillet request from JSON and checks the radius, junction point, outer vertex
 * and two keep directions. It passes them to CurbReturns.ComputeCurbReturn and returns the solve
 * as JSON with tangent points, center and guidance text. The response always reports applied as
 * false, so no geometry is written here. Bad input returns early through FailJson before any
 * solve, and points and directions use only x and y, with z set to zero.
 */
using System.Collections.Generic;
using AlignmentExport;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Curb-return fillet radius bisector solver exposed as solve_curb_return.

namespace ProfileTools
{
    internal static class CurbReturnHandler
    {
        public static string SolveCurbReturnJson(PipeRequest commandBatch)
        {
            // Data is used when present. Otherwise the raw JSON is parsed, and a missing body
            // becomes an empty object that then fails the radius check.
            JObject? root = commandBatch.Data ?? JObject.Parse(commandBatch.GetRawJson() ?? "{}");

            // radiusM takes precedence over radius. If both are absent the value is 0, which is
            // rejected below.
            double radius = root["radiusM"]?.Value<double>()
                ?? root["radius"]?.Value<double>()
                ?? 0.0;
            if (radius <= 0.0)
            {
                return FailJson("radiusM must be greater than 0.");
            }

            Point3d junction;
            // The ?? operator chooses a token, not a successful parse. So if junctionPoint is
            // present but lacks x or y, ip is never tried, and centerPoint is the only remaining
            // fallback.
            if (!TryGetPoint2d(root["junctionPoint"] ?? root["ip"], out junction))
            {
                if (!TryGetPoint2d(root["centerPoint"], out junction))
                {
                    return FailJson("junctionPoint {x,y} (IP) is required.");
                }
            }

            Point3d vertex;
            if (!TryGetPoint2d(root["vertex"] ?? root["cornerVertex"], out vertex))
            {
                return FailJson("vertex {x,y} (outer band-line intersection) is required.");
            }

            Vector3d dirSourceKeep, dirDestKeep;
            // Both directions must parse and have non-zero length. Each is normalized, so callers
            // may send vectors that are not unit length.
            if (!TryGetUnitVector2d(root["dirSourceKeep"] ?? root["dirA"], out dirSourceKeep) ||
                !TryGetUnitVector2d(root["dirDestKeep"] ?? root["dirB"], out dirDestKeep))
            {
                return FailJson("dirSourceKeep and dirDestKeep {x,y} (unit keep dirs from vertex) are required.");
            }

            Point3d? preferNearPoint = null;
            // Without an explicit preference, the point comes from CurbReturns.Reflect applied to
            // the vertex and junction.
            if (TryGetPoint2d(root["preferOutsideCorner"] ?? root["preferNearPoint"], out var pref))
            {
                preferNearPoint = pref;
            }
            else
            {
                preferNearPoint = CurbReturns.Reflect(vertex, junction);
            }

            CurbReturns.CurbReturnResult report = CurbReturns.ComputeCurbReturn(
                vertex, dirSourceKeep, dirDestKeep, radius, junction, preferNearPoint);

            var pairExamples = new List<object>();
            // The entries are fixed descriptive strings with each side key inserted, not values
            // computed from this solve's geometry.
            foreach (string q in CurbReturns.SideKeys)
            {
                pairExamples.Add(new
                {
                    quadrant = q,
                    pair = "pair same family only: major_near_outside ↔ minor_outside at this quadrant",
                    crossings = new
                    {
                        crsMajor = "maj_dn_near_" + q + " × min_west_" + q,
                        crsMinor = "maj_up_near_" + q + " × min_east_" + q,
                    },
                });
            }

            // The center is shown when the solve is valid or when it lies more than 1 unit from
            // the origin. This exposes the center of a rejected solve while hiding one left at the
            // origin.
            return JsonConvert.SerializeObject(new
            {
                success = report.IsValid,
                tool = "solve_curb_return",
                explicitApplyRequired = true,
                applied = false,
                radiusM = radius,
                junctionPoint = new { x = junction.X, y = junction.Y },
                vertex = new { x = vertex.X, y = vertex.Y },
                preferOutsideCorner = preferNearPoint.HasValue
                    ? new { x = preferNearPoint.Value.X, y = preferNearPoint.Value.Y }
                    : null,
                reason = report.Reason,
                hasGeometry = report.HasGeometry,
                isAccepted = report.IsAccepted,
                tangentSource = report.IsValid ? new { x = report.StartPoint.X, y = report.StartPoint.Y } : null,
                tangentDest = report.IsValid ? new { x = report.EndPoint.X, y = report.EndPoint.Y } : null,
                center = report.IsValid || report.Center.DistanceTo(Point3d.Origin) > 1.0
                    ? new { x = report.Center.X, y = report.Center.Y }
                    : null,
                pairExamples,
                nextStep = report.IsValid
                    ? "Solve OK — center outside, arc bulges into throat. Call fillet_entities with junctionPoint + preferOutsideCorner to write."
                    : "Solve rejected: " + (report.Reason ?? "unknown"),
            });
        }

        /// <summary>
        /// A missing token, a non-object token, or an object without x or y returns false and
        /// leaves p at the origin.
        /// </summary>
        private static bool TryGetPoint2d(Newtonsoft.Json.Linq.JToken? tok, out Point3d p)
        {
            p = Point3d.Origin;
            if (tok is not Newtonsoft.Json.Linq.JObject o || o["x"] == null || o["y"] == null)
            {
                return false;
            }
            p = new Point3d(o["x"]!.Value<double>(), o["y"]!.Value<double>(), 0.0);
            return true;
        }

        private static bool TryGetUnitVector2d(Newtonsoft.Json.Linq.JToken? tok, out Vector3d v)
        {
            v = default;
            if (tok is not Newtonsoft.Json.Linq.JObject o || o["x"] == null || o["y"] == null)
            {
                return false;
            }
            v = new Vector3d(o["x"]!.Value<double>(), o["y"]!.Value<double>(), 0.0);
            // A squared length below 1e-12 means a length below 1e-6, which has no usable
            // direction. For example, (3,4) has length 5 and normalizes to (0.6,0.8).
            if (v.LengthSqrd < 1e-12)
            {
                return false;
            }
            v = v.GetNormal();
            return true;
        }

        /// <summary>
        /// Failure responses carry only the reason and set explicitApplyRequired to false, because
        /// there is nothing to apply.
        /// </summary>
        private static string FailJson(string reason) =>
            JsonConvert.SerializeObject(new
            {
                success = false,
                tool = "solve_curb_return",
                explicitApplyRequired = false,
                reason,
            });
    }
}
