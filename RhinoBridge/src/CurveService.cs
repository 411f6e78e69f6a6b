/*
 * Performs curve edits on objects in the active Rhino document and answers every request with a
 * ResultFactory JSON string. Execute lowercases the action and sends it to one static handler.
 * Each handler checks for a document, resolves its inputs through RhinoObjectUtilities, builds new
 * curves with RhinoCommon, adds them with attributes from CreateAttributes, and then redraws.
 * Fillet with trim, join, trim, split and extend then delete their source objects so the new
 * curves take their place, while interpolate and offset leave their inputs in the document.
 * Successful replies list the ids of the curves that were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Deep curve operations: interpolate, fillet, offset, join, trim, split, extend.
    /// </summary>
    internal sealed class CurveService
    {
        /// <summary>
        /// Action names match case-insensitively, and anything unrecognised returns an error string
        /// instead of throwing.
        /// </summary>
        public string Execute(JObject args, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "interpolate": return Interpolate(args);
                case "fillet":      return Fillet(args);
                case "offset":      return Offset(args);
                case "join":        return Join(args);
                case "trim":        return Trim(args);
                case "split":       return Split(args);
                case "extend":      return Extend(args);
                default:
                    return ResultFactory.Err($"CurveService: unknown action '{action}'.");
            }
        }

        /// <summary>
        /// Read fresh on each access, so every handler works on the document that is active when it
        /// runs.
        /// </summary>
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        private static string Interpolate(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            // Fewer than two points cannot define a curve, so the request stops before any
            // geometry work or document change.
            Point3d[] pts = ResultFactory.ParseArrayPts(args, "points");
            if (pts.Length < 2)
                return ResultFactory.Err("'points' needs at least 2 points to interpolate a curve.");

            // Degree defaults to 3 when absent and is otherwise passed through to
            // CreateInterpolatedCurve unchanged.
            int degree = ResultFactory.Int(args, "degree") ?? 3;
            bool closed = ResultFactory.Bool(args, "closed", false);

            // Closed interpolated curve: append first point at end.
            Point3d[] interpolated = closed && pts.Length > 0
                ? pts.Concat(new[] { pts[0] }).ToArray()
                : pts;

            // For closed requests the point list is one longer; for example, A,B,C,D becomes
            // A,B,C,D,A, so the curve ends where it started. The reply still counts the original
            // points, 4 in that example.
            Curve curve = Curve.CreateInterpolatedCurve(interpolated, degree);
            // A null result means interpolation failed, and nothing is added to the document.
            if (curve == null)
                return ResultFactory.Err("Curve interpolation failed — check that 'points' are not coincident/degenerate.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            // AddCurve returns Guid.Empty when the object could not be added, and that case is
            // reported as an error.
            Guid added = doc.Objects.AddCurve(curve, attrs);
            if (added == Guid.Empty)
                return ResultFactory.Err("Failed to add interpolated curve to the document.");

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = new[] { added.ToString() }, message = $"Interpolated curve created through {pts.Length} point(s)." });
        }

        private static string Fillet(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string id0 = ResultFactory.Str(args, "objectId0");
            string id1 = ResultFactory.Str(args, "objectId1");

            // Both ids are resolved before either is checked, and the first one that is missing is
            // the one reported.
            Curve curve0 = RhinoObjectUtilities.FindCurve(doc, id0);
            Curve curve1 = RhinoObjectUtilities.FindCurve(doc, id1);
            if (curve0 == null) return ResultFactory.Err($"Curve '{id0}' not found.");
            if (curve1 == null) return ResultFactory.Err($"Curve '{id1}' not found.");

            // A missing radius becomes 0 and is rejected along with negative values.
            double radius = ResultFactory.Double(args, "radius") ?? 0.0;
            if (radius <= 0.0)
                return ResultFactory.Err("'radius' must be a positive number.");

            // nearPoint0/nearPoint1 = pick hint points to determine which end fillets
            Point3d nearPoint0 = args["nearPoint0"] is JObject
                ? ResultFactory.Pt3(args, "nearPoint0")
                : (Math.Min(curve0.PointAtStart.DistanceTo(curve1.PointAtStart), curve0.PointAtStart.DistanceTo(curve1.PointAtEnd)) < Math.Min(curve0.PointAtEnd.DistanceTo(curve1.PointAtStart), curve0.PointAtEnd.DistanceTo(curve1.PointAtEnd))
                    ? curve0.PointAtStart : curve0.PointAtEnd);
            // A hint is used as given only when the argument is a JSON object; otherwise it is
            // derived. nearPoint0 becomes the end of curve0 nearer to either end of curve1. For
            // example, with curve0 (0,0,0)-(10,0,0) and curve1 (10,1,0)-(10,10,0), the start is
            // about 10.05 away and the end is 1 away, so (10,0,0) is used. nearPoint1 is then
            // curve1's end nearest that point, here its start at distance 1 rather than 10. Ties
            // pick the end in both cases.
            Point3d nearPoint1 = args["nearPoint1"] is JObject
                ? ResultFactory.Pt3(args, "nearPoint1")
                : (curve1.PointAtStart.DistanceTo(nearPoint0) < curve1.PointAtEnd.DistanceTo(nearPoint0)
                    ? curve1.PointAtStart : curve1.PointAtEnd);

            // Both flags default to true. By default, the fillet result is joined and trimmed, and
            // the source curves are removed below.
            bool join = ResultFactory.Bool(args, "join", true);
            bool trim = ResultFactory.Bool(args, "trim", true);

            // The false argument turns off arc extension, and both tolerances come from the
            // document's model settings.
            Curve[] result = Curve.CreateFilletCurves(
                curve0, nearPoint0,
                curve1, nearPoint1,
                radius, join, trim, false,
                doc.ModelAbsoluteTolerance,
                doc.ModelAngleToleranceRadians);

            if (result == null || result.Length == 0)
                return ResultFactory.Err("Fillet failed — curves may not be close enough, or the radius is incompatible with their geometry.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            var idList = new List<string>();
            // Each returned curve is added separately; any curve that fails to add is left out of
            // the returned ids.
            foreach (Curve c in result)
            {
                Guid added = doc.Objects.AddCurve(c, attrs);
                if (added != Guid.Empty) idList.Add(added.ToString());
            }

            // The originals are deleted only when trim is set; with trim false, they stay in the
            // document beside the new curves.
            if (trim)
                RhinoObjectUtilities.DeleteObjects(doc, new[] { id0, id1 });

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = idList, message = $"Fillet produced {idList.Count} curve(s)." });
        }

        private static string Offset(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string id = ResultFactory.Str(args, "objectId");
            Curve curve = RhinoObjectUtilities.FindCurve(doc, id);
            if (curve == null) return ResultFactory.Err($"Curve '{id}' not found.");

            double distance = ResultFactory.Double(args, "distance") ?? 0.0;
            // Zero, including a missing distance, is rejected; the sign chooses the side of the
            // curve relative to the offset plane.
            if (distance == 0.0)
                return ResultFactory.Err("'distance' must be non-zero (positive/negative sets offset side).");

            // Plane to offset in — default to the curve's own plane or world XY
            Plane offsetPlane = Plane.WorldXY;
            // An out argument is always overwritten, so when TryGetPlane fails the World XY
            // default has to be assigned again.
            if (!curve.TryGetPlane(out offsetPlane))
                offsetPlane = Plane.WorldXY;

            // The corner style defaults to sharp and is lowercased first. For example, "Round"
            // maps to Round, while an unknown name such as "bevel" maps to Sharp.
            string cornerStyleStr = (ResultFactory.Str(args, "cornerStyle") ?? "sharp").ToLowerInvariant();
            CurveOffsetCornerStyle cornerStyle;
            switch (cornerStyleStr)
            {
                case "round":  cornerStyle = CurveOffsetCornerStyle.Round;  break;
                case "smooth": cornerStyle = CurveOffsetCornerStyle.Smooth; break;
                case "chamfer": cornerStyle = CurveOffsetCornerStyle.Chamfer; break;
                default:       cornerStyle = CurveOffsetCornerStyle.Sharp;  break;
            }

            // Offset can return several curves, and each one is added as its own object.
            Curve[] results = curve.Offset(offsetPlane, distance,
                doc.ModelAbsoluteTolerance, cornerStyle);

            if (results == null || results.Length == 0)
                return ResultFactory.Err("Offset failed — the curve may not lie in a single plane, or the distance is too large.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            var idList = new List<string>();
            foreach (Curve c in results)
            {
                Guid added = doc.Objects.AddCurve(c, attrs);
                if (added != Guid.Empty) idList.Add(added.ToString());
            }

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = idList, message = $"Offset produced {idList.Count} curve segment(s)." });
        }

        private static string Join(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string[] ids = ResultFactory.ParseStringArray(args, "objectIds");
            if (ids.Length < 2)
                return ResultFactory.Err("'objectIds' needs at least 2 curve IDs to join.");

            // FindCurves drops ids that do not resolve, so this second check can fail even with
            // enough ids; for example, three ids with two unknown leave one curve.
            List<Curve> curves = RhinoObjectUtilities.FindCurves(doc, ids);
            if (curves.Count < 2)
                return ResultFactory.Err("Could not resolve at least 2 curve objects from 'objectIds'.");

            // JoinCurves can return more than one curve when only some inputs meet within
            // tolerance, and each result becomes a separate object.
            Curve[] joined = Curve.JoinCurves(curves, doc.ModelAbsoluteTolerance);
            if (joined == null || joined.Length == 0)
                return ResultFactory.Err("Join failed — curves may not share endpoints within tolerance.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            var idList = new List<string>();
            foreach (Curve c in joined)
            {
                Guid added = doc.Objects.AddCurve(c, attrs);
                if (added != Guid.Empty) idList.Add(added.ToString());
            }

            // Joined curves own all source geometry — consume the individual
            // source objects so they don't linger as permanent duplicates.
            RhinoObjectUtilities.DeleteObjects(doc, ids.Where(i => RhinoObjectUtilities.FindCurve(doc, i) != null).ToArray());

            // Only ids that still resolve to curves are deleted, so unknown ids are ignored. The
            // message still counts every supplied id; for example, three ids with one unknown
            // report "from 3 input(s)" after deleting two.
            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = idList, message = $"Join produced {idList.Count} curve(s) from {ids.Length} input(s)." });
        }

        private static string Trim(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string id = ResultFactory.Str(args, "objectId");
            Curve curve = RhinoObjectUtilities.FindCurve(doc, id);
            if (curve == null) return ResultFactory.Err($"Curve '{id}' not found.");

            // A missing t0 or t1 defaults to the curve's start or end, so giving only t0 keeps
            // everything after that point.
            double tNorm0 = ResultFactory.Double(args, "t0") ?? 0.0;
            double tNorm1 = ResultFactory.Double(args, "t1") ?? 1.0;

            // Equal values are rejected along with anything outside [0,1]; for example, t0 0.5
            // with t1 0.5 fails.
            if (tNorm0 < 0.0 || tNorm0 > 1.0 || tNorm1 < 0.0 || tNorm1 > 1.0 || tNorm0 >= tNorm1)
                return ResultFactory.Err("'t0'/'t1' must be normalized parameters in [0,1] with t0 < t1 (0=start of curve, 1=end).");

            Interval dom = curve.Domain;
            // ParameterAt maps a normalized value linearly onto the curve domain: for domain
            // [2,6], t0 0.25 becomes 3 and t1 0.75 becomes 5. Equal parameter steps need not cover
            // equal arc lengths.
            double trimT0 = dom.ParameterAt(tNorm0);
            double trimT1 = dom.ParameterAt(tNorm1);

            // On a null result the method returns before the delete, so the source curve stays in
            // the document.
            Curve trimmed = curve.Trim(trimT0, trimT1);
            if (trimmed == null)
                return ResultFactory.Err("Trim failed — resulting interval may be degenerate.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            Guid added = doc.Objects.AddCurve(trimmed, attrs);

            // Consume the source geometry so the trimmed copy doesn't linger
            // as a duplicate at full extent.
            RhinoObjectUtilities.DeleteObjects(doc, new[] { id });

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = new[] { added.ToString() }, message = "Curve trimmed." });
        }

        private static string Split(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string id = ResultFactory.Str(args, "objectId");
            Curve curve = RhinoObjectUtilities.FindCurve(doc, id);
            if (curve == null) return ResultFactory.Err($"Curve '{id}' not found.");

            // The value must be a JSON array; a missing key, a single number or an empty array
            // gives the required-parameter error.
            JArray paramsArr = args["parameters"] as JArray;
            if (paramsArr == null || paramsArr.Count == 0)
                return ResultFactory.Err("'parameters' (array of normalized [0,1] split points) is required.");

            // Convert normalized params to actual curve params
            Interval dom = curve.Domain;
            var splitParams = new List<double>();
            foreach (JToken tok in paramsArr)
            {
                // Each entry is read as a double and mapped onto the curve domain. Values at or
                // beyond 0 and 1 are skipped silently; for example, [0, 0.5, 1] on domain [0,10]
                // keeps only 5.
                double norm = tok.Value<double>();
                if (norm <= 0.0 || norm >= 1.0) continue; // endpoints can't be split points
                splitParams.Add(dom.ParameterAt(norm));
            }

            // This is reached when every entry was an endpoint or out of range, and the document
            // is left unchanged.
            if (splitParams.Count == 0)
                return ResultFactory.Err("No valid split parameters in (0,1) — endpoints (0 or 1) cannot be split points.");

            // Split returns the pieces between the kept parameters; each piece becomes its own
            // object before the source is deleted.
            Curve[] parts = curve.Split(splitParams);
            if (parts == null || parts.Length == 0)
                return ResultFactory.Err("Split failed.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            var idList = new List<string>();
            foreach (Curve c in parts)
            {
                Guid added = doc.Objects.AddCurve(c, attrs);
                if (added != Guid.Empty) idList.Add(added.ToString());
            }

            // Consume the source curve — without this the original full-length
            // curve lingers as a permanent duplicate.
            RhinoObjectUtilities.DeleteObjects(doc, new[] { id });

            doc.Views.Redraw();
            return ResultFactory.Ok(new { ok = true, ids = idList, message = $"Split produced {idList.Count} segment(s)." });
        }

        private static string Extend(JObject args)
        {
            RhinoDoc doc = Doc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string id = ResultFactory.Str(args, "objectId");
            Curve curve = RhinoObjectUtilities.FindCurve(doc, id);
            if (curve == null) return ResultFactory.Err($"Curve '{id}' not found.");

            // A missing length becomes 0 and is rejected along with negative values.
            double length = ResultFactory.Double(args, "length") ?? 0.0;
            if (length <= 0.0)
                return ResultFactory.Err("'length' must be a positive number.");

            string endStr = (ResultFactory.Str(args, "end") ?? "end").ToLowerInvariant();
            // Only "start" and "both" are recognised; any other text, or no value at all, extends
            // the end.
            CurveEnd curveEnd = endStr == "start" ? CurveEnd.Start
                              : endStr == "both"  ? CurveEnd.Both
                              : CurveEnd.End;

            // Style defaults to smooth, and unknown names also use Smooth.
            string styleStr = (ResultFactory.Str(args, "style") ?? "smooth").ToLowerInvariant();
            CurveExtensionStyle style;
            switch (styleStr)
            {
                case "line": style = CurveExtensionStyle.Line; break;
                case "arc":  style = CurveExtensionStyle.Arc;  break;
                default:     style = CurveExtensionStyle.Smooth; break;
            }

            // A null result returns before the delete, so the source curve stays in place.
            Curve extended = curve.Extend(curveEnd, length, style);
            if (extended == null)
                return ResultFactory.Err("Extend failed — curve type may not support this extension style.");

            ObjectAttributes attrs = RhinoObjectUtilities.CreateAttributes(args, doc);
            Guid added = doc.Objects.AddCurve(extended, attrs);

            // Consume the original — the extended copy replaces it.
            RhinoObjectUtilities.DeleteObjects(doc, new[] { id });

            doc.Views.Redraw();
            // The message echoes the lowercased end text as supplied, so an unrecognised value
            // such as "tail" extends the end but reports "at tail".
            return ResultFactory.Ok(new { ok = true, ids = new[] { added.ToString() }, message = $"Curve extended by {length} at {endStr}." });
        }
    }
}
