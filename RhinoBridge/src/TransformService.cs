/*
 * Moves, copies, rotates, scales, mirrors and arrays the objects named by id in the "objectIds"
 * field, all in the active Rhino document. Each action builds a RhinoCommon Transform from payload
 * fields and applies it with doc.Objects.Transform. Move, Copy, Rotate, Scale and Mirror share
 * ApplyTransform, which either replaces each object or adds a transformed copy, depending on the
 * copy flag. The two array actions loop on their own and always keep the originals. Ids that do
 * not parse as GUIDs are skipped silently, and each call redraws the views once at the end.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace RhinoBridge
{
    /// <summary>
    /// Transform objects: move, copy, rotate, scale, mirror, array (linear/polar).
    /// </summary>
    internal sealed class TransformService
    {
        /// <summary>
        /// Action names are matched after invariant lower-casing, so "Array_Linear" also reaches
        /// ArrayLinear.
        /// </summary>
        public string Route(JObject payload, string action)
        {
            string result;
            switch (action.ToLowerInvariant())
            {
                case "move":         result = Move(payload);        break;
                case "copy":         result = Copy(payload);        break;
                case "rotate":       result = Rotate(payload);      break;
                case "scale":        result = Scale(payload);       break;
                case "mirror":       result = Mirror(payload);      break;
                case "array_linear": result = ArrayLinear(payload); break;
                case "array_polar":  result = ArrayPolar(payload);  break;
                default:
                    result = ResultFactory.Err($"TransformService: unknown action '{action}'.");
                    break;
            }
            return result;
        }

        // ── private helpers ───────────────────────────────────────────────────

        RhinoDoc ActiveDoc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// The "vector" field is read as a point and converted to a translation vector. When it is
        /// missing, the translation is zero and the objects stay in place.
        /// </summary>
        private string Move(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string[] ids = ResultFactory.GetStringArray(payload, "objectIds");
            Point3d v = ResultFactory.GetPoint3d(payload, "vector", Point3d.Origin);
            bool copy = ResultFactory.GetBool(payload, "copy");
            Transform xform = Transform.Translation(new Vector3d(v.X, v.Y, v.Z));
            return ApplyTransform(doc, ids, xform, copy, "moved");
        }

        /// <summary>
        /// Identical to Move with copy forced on, so the payload's "copy" flag is ignored here.
        /// </summary>
        private string Copy(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string[] ids = ResultFactory.GetStringArray(payload, "objectIds");
            Point3d v = ResultFactory.GetPoint3d(payload, "vector", Point3d.Origin);
            Transform xform = Transform.Translation(new Vector3d(v.X, v.Y, v.Z));
            return ApplyTransform(doc, ids, xform, copy: true, "copied");
        }

        /// <summary>
        /// "count" includes the original object, so the default of 2 produces one copy per object
        /// and 5 produces four.
        /// </summary>
        private string ArrayLinear(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string[] ids   = ResultFactory.GetStringArray(payload, "objectIds");
            int    count   = ResultFactory.GetInt(payload, "count") ?? 2;
            if (count < 2) return ResultFactory.Err("'count' must be at least 2.");

            // Accept direction + distance OR spacing vector
            Point3d spacing = ResultFactory.GetPoint3d(payload, "spacing", Point3d.Origin);
            // Distance mode is used only when the "spacing" key is absent. An explicit spacing of
            // (0,0,0) is kept as given, which stacks every copy on top of its original.
            if (spacing == Point3d.Origin
                && payload["spacing"] == null)
            {
                double dist = ResultFactory.GetDouble(payload, "distance") ?? 1.0;
                Point3d dir = ResultFactory.GetPoint3d(payload, "direction", new Point3d(1, 0, 0));
                var v = new Vector3d(dir.X, dir.Y, dir.Z);
                // Unitize returns false for a zero vector, which is why a zero direction is
                // rejected here. For example, direction (0,3,0) with distance 2 is unitized to
                // (0,1,0) and gives a spacing of (0,2,0).
                if (!v.Unitize()) return ResultFactory.Err("'direction' must be non-zero when using distance mode.");
                spacing = new Point3d(v.X * dist, v.Y * dist, v.Z * dist);
            }

            var results = new List<string>();
            int total = 0;
            foreach (string idStr in ids)
            {
                if (!Guid.TryParse(idStr, out Guid id)) continue;
                // Copy i is offset by spacing × i from the original. For example, count 4 with
                // spacing (2,0,0) places copies at x+2, x+4 and x+6.
                for (int i = 1; i < count; i++)
                {
                    Transform xform = Transform.Translation(new Vector3d(spacing.X * i, spacing.Y * i, spacing.Z * i));
                    // With deleteOriginal false, the call returns the new object's id; an empty
                    // GUID means the copy failed, and it is neither counted nor returned.
                    Guid newId = doc.Objects.Transform(id, xform, deleteOriginal: false);
                    if (newId != Guid.Empty) { results.Add(newId.ToString()); total++; }
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, copiesCreated = total, newObjectIds = results,
                                  message = $"Created {total} linear array copy/copies." });
        }

        /// <summary>
        /// The step angle is totalDeg divided by count. With the defaults, 360° and a count of 4,
        /// the step is 90°, and copies are placed at 90°, 180° and 270° around the center, so
        /// together with the original there are four evenly spaced objects.
        /// </summary>
        private string ArrayPolar(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");

            string[] ids    = ResultFactory.GetStringArray(payload, "objectIds");
            int    count    = ResultFactory.GetInt(payload, "count") ?? 4;
            if (count < 2) return ResultFactory.Err("'count' must be at least 2.");
            double totalDeg = ResultFactory.GetDouble(payload, "angleDegrees") ?? 360.0;
            Point3d center  = ResultFactory.GetPoint3d(payload, "center", Point3d.Origin);
            string axisStr  = (ResultFactory.GetString(payload, "axis") ?? "Z").ToUpperInvariant();
            // Any axis value other than "X" or "Y", including unrecognised text, falls back to the
            // world Z axis through the center point.
            var axis = axisStr == "X" ? Vector3d.XAxis : axisStr == "Y" ? Vector3d.YAxis : Vector3d.ZAxis;
            double stepRad  = RhinoMath.ToRadians(totalDeg / count);

            var results = new List<string>();
            int total = 0;
            foreach (string idStr in ids)
            {
                if (!Guid.TryParse(idStr, out Guid id)) continue;
                for (int i = 1; i < count; i++)
                {
                    Transform xform = Transform.Rotation(stepRad * i, axis, center);
                    Guid newId = doc.Objects.Transform(id, xform, deleteOriginal: false);
                    if (newId != Guid.Empty) { results.Add(newId.ToString()); total++; }
                }
            }
            doc.Views.Redraw();
            return ResultFactory.Ok(new { success = true, copiesCreated = total, newObjectIds = results,
                                  message = $"Created {total} polar array copy/copies." });
        }

        /// <summary>
        /// A missing "angleDegrees" defaults to 0, which gives an identity rotation. Positive
        /// angles follow the right-hand rule about the chosen world axis through the center.
        /// </summary>
        private string Rotate(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string[] ids = ResultFactory.GetStringArray(payload, "objectIds");
            double angleDeg = ResultFactory.GetDouble(payload, "angleDegrees") ?? 0.0;
            string axisStr = (ResultFactory.GetString(payload, "axis") ?? "Z").ToUpperInvariant();
            Point3d center = ResultFactory.GetPoint3d(payload, "center", Point3d.Origin);
            bool copy = ResultFactory.GetBool(payload, "copy");

            var axis = axisStr == "X" ? Vector3d.XAxis : axisStr == "Y" ? Vector3d.YAxis : Vector3d.ZAxis;
            double angleRad = RhinoMath.ToRadians(angleDeg);
            Transform xform = Transform.Rotation(angleRad, axis, center);
            return ApplyTransform(doc, ids, xform, copy, "rotated");
        }

        /// <summary>
        /// The scale plane sits at the center and uses the world axes. Each of sx, sy and sz falls
        /// back to "factor", which itself defaults to 1. For example, factor 2 with sz 1 gives a
        /// scale of (2,2,1), which flattens nothing and doubles the X and Y dimensions.
        /// </summary>
        private string Scale(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string[] ids = ResultFactory.GetStringArray(payload, "objectIds");
            Point3d center = ResultFactory.GetPoint3d(payload, "center", Point3d.Origin);
            double factor = ResultFactory.GetDouble(payload, "factor") ?? 1.0;
            double sx = ResultFactory.GetDouble(payload, "sx") ?? factor;
            double sy = ResultFactory.GetDouble(payload, "sy") ?? factor;
            double sz = ResultFactory.GetDouble(payload, "sz") ?? factor;
            bool copy = ResultFactory.GetBool(payload, "copy");

            Transform xform = Transform.Scale(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), sx, sy, sz);
            return ApplyTransform(doc, ids, xform, copy, "scaled");
        }

        private string Mirror(JObject payload)
        {
            RhinoDoc doc = ActiveDoc;
            if (doc == null) return ResultFactory.Err("No active Rhino document.");
            string[] ids = ResultFactory.GetStringArray(payload, "objectIds");
            bool copy = ResultFactory.GetBool(payload, "copy");

            Point3d origin;
            Vector3d normal;

            // The origin/normal form is used only when both values are JSON objects. A point given
            // in any other JSON shape, such as an array, falls through to the segment form.
            if (payload["planeOrigin"] is JObject && payload["planeNormal"] is JObject)
            {
                // Wire-payload form: { "planeOrigin": pt, "planeNormal": pt }
                origin = ResultFactory.GetPoint3d(payload, "planeOrigin", Point3d.Origin);
                Point3d n = ResultFactory.GetPoint3d(payload, "planeNormal", Point3d.Origin);
                normal = new Vector3d(n.X, n.Y, n.Z);
            }
            else
            {
                // Segment form: { "planeStart": pt, "planeEnd": pt }
                // Vertical mirror plane through planeStart that contains the segment
                Point3d ptA = ResultFactory.GetPoint3d(payload, "planeStart", new Point3d(0, 0, 0));
                Point3d ptB = ResultFactory.GetPoint3d(payload, "planeEnd",   new Point3d(0, 0, 0));
                origin = ptA;
                // The normal (dy, −dx, 0) is perpendicular to the segment in the XY plane, so the
                // mirror plane is vertical and contains the segment. For example, a segment from
                // (0,0,0) to (0,5,0) gives the normal (5,0,0), which mirrors across the plane x =
                // 0. A segment with no XY extent, including the default where both points are the
                // origin, gives a zero normal.
                normal = new Vector3d(ptB.Y - ptA.Y, -(ptB.X - ptA.X), 0.0);
            }

            // A zero normal cannot define a plane, so the request is rejected here before any
            // object is changed.
            if (normal.IsZero) return ResultFactory.Err("Mirror plane normal is zero — check planeStart/planeEnd or planeOrigin/planeNormal.");
            Transform xform = Transform.Mirror(origin, normal);

            return ApplyTransform(doc, ids, xform, copy, "mirrored");
        }

        /// <summary>
        /// In move mode each original is replaced and only successes are counted. In copy mode the
        /// original stays and each new id is collected. objectsTransformed counts successful calls
        /// only, so failed or unparsable ids lower it without producing an error.
        /// </summary>
        private static string ApplyTransform(RhinoDoc doc, string[] ids, Transform xform, bool copy, string opName)
        {
            var resultIds = new List<string>();
            int count = 0;
            foreach (string idStr in ids)
            {
                if (!Guid.TryParse(idStr, out Guid id)) continue;
                if (copy)
                {
                    Guid newId = doc.Objects.Transform(id, xform, deleteOriginal: false);
                    if (newId != Guid.Empty) { resultIds.Add(newId.ToString()); count++; }
                }
                else
                {
                    Guid rv = doc.Objects.Transform(id, xform, deleteOriginal: true);
                    if (rv != Guid.Empty) count++;
                }
            }
            doc.Views.Redraw();

            // Only the copy response includes newObjectIds; in move mode the objects keep their
            // original ids.
            object res = copy
                ? (object)new { success = true, objectsTransformed = count, operation = opName, newObjectIds = resultIds,
                                message = $"{count} object(s) copied and {opName}." }
                : (object)new { success = true, objectsTransformed = count, operation = opName,
                                message = $"{count} object(s) {opName}." };
            return ResultFactory.Ok(res);
        }
    }
}
