/*
 * Reads the pieces of a Civil 3D alignment into a flat list of elements by reflection, merges
 * adjacent straight pieces that run in nearly the same direction, and adds the result back to an
 * alignment as fixed lines or curves. ExtractSegments fills AlignmentElement records,
 * MergeCollinearTangents uses AreCollinear to fold each tangent into the one before it, and
 * RebuildAlignment appends entities from that list. A failure on a single piece adds a message to
 * the shared warnings list and the loop moves on. The property readers return origin, zero or
 * false when a property is missing or cannot be converted.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace AlignmentTools
{
    internal static partial class AlignmentCommands
    {
        // ══════════════════════════════════════════════════════
        // Tangent merge — merges consecutive tangent segments
        //    with near-zero deflection angle, reducing segment count
        // ══════════════════════════════════════════════════════
        private sealed class AlignmentElement { public bool IsCurve; public double StartStation, EndStation; public Point3d StartPoint, EndPoint; public double Radius; public bool Clockwise; public Point3d CenterPoint; }

        private static List<AlignmentElement> ExtractSegments(Transaction tr, Alignment alignment, List<string> warnings)
        {
            var segments = new List<AlignmentElement>();
            foreach (AlignmentEntity entity in alignment.Entities) {
                try {
                    // Arc or tangent is decided from the runtime type name: any name containing
                    // "Arc" or "Curve" counts as a curve and gets Radius and CenterPoint read,
                    // while other pieces get radius 0 and an origin centre. Clockwise is read for
                    // every piece and is false where the property does not exist.
                    string typeName = entity.GetType().Name;
                    var start = ReadPoint3dProperty("StartPoint", entity); var end = ReadPoint3dProperty("EndPoint", entity);
                    bool isCurve = typeName.Contains("Arc") || typeName.Contains("Curve");
                    segments.Add(new AlignmentElement { IsCurve = isCurve, StartStation = ReadDoubleProperty("StartStation", entity), EndStation = ReadDoubleProperty("EndStation", entity), StartPoint = start, EndPoint = end, Radius = isCurve ? ReadDoubleProperty("Radius", entity) : 0, Clockwise = ReadBoolProperty("Clockwise", entity), CenterPoint = isCurve?ReadPoint3dProperty("CenterPoint", entity):Point3d.Origin });
                } catch (Exception ex) { warnings.Add("Extract segment: " + ex.Message); }
            }
            return segments;
        }

        private static List<AlignmentElement> MergeCollinearTangents(List<AlignmentElement> segments, double maxAngleDeg, List<string> warnings)
        {
            // Fewer than two pieces returns the same list instance unchanged.
            if (segments.Count < 2) return segments;
            var merged = new List<AlignmentElement> { segments[0] };
            for (int i = 1; i < segments.Count; i++) {
                // Because last is the element already in the merged list, a merge grows it in
                // place, so a run of three collinear tangents collapses into one span. Only
                // EndPoint is extended and EndStation keeps the first piece's value; the caller's
                // element objects are modified.
                var last = merged[merged.Count - 1]; var next = segments[i];
                // Example: (0,0)-(10,0) followed by (10,0)-(20,0.1) deflects about 0.57° with zero
                // gap, so with maxAngleDeg 1 the result is one span (0,0)-(20,0.1).
                if (!last.IsCurve && !next.IsCurve && AreCollinear(last, next, maxAngleDeg)) { last.EndPoint = next.EndPoint; warnings.Add($"Merged collinear tangents → single span {last.StartPoint.DistanceTo(last.EndPoint):F1}m"); }
                else merged.Add(next);
            }
            return merged;
        }

        private static bool AreCollinear(AlignmentElement first, AlignmentElement second, double maxAngleDeg)
        {
            var dirA = first.EndPoint - first.StartPoint; var dirB = second.EndPoint - second.StartPoint;
            // A piece shorter than 1e-6 has no usable direction, so it is treated as collinear and
            // gets absorbed into its neighbour when the two are less than 0.5 apart end to start.
            if (dirA.Length < 1e-6 || dirB.Length < 1e-6) return first.EndPoint.DistanceTo(second.StartPoint) < 0.5;
            dirA = dirA.GetNormal(); dirB = dirB.GetNormal();
            // Clamping the dot product to [-1, 1] keeps Acos from returning NaN when rounding
            // pushes it just past 1.
            double angle = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, dirA.DotProduct(dirB)))) * 180 / System.Math.PI;
            // Folding angles above 90° means opposite directions also count: 179° becomes 1°.
            if (angle > 90) angle = 180 - angle;
            double gap = first.EndPoint.DistanceTo(second.StartPoint);
            return angle <= maxAngleDeg && gap < 0.5;
        }

        // ══════════════════════════════════════════════════════
        // REBUILD
        // ══════════════════════════════════════════════════════
        private static int RebuildAlignment(Alignment alignment, List<AlignmentElement> segments, List<string> warnings)
        {
            if (segments.Count == 0) return 0;
            var entities = alignment.Entities; int added = 0;
            for (int i = 0; i < segments.Count; i++) {
                AlignmentElement seg = segments[i];
                // Pieces shorter than 0.01 are skipped and not counted in the returned total.
                if (seg.StartPoint.DistanceTo(seg.EndPoint) < 0.01) continue;
                try {
                    if (!seg.IsCurve) { entities.AddFixedLine(seg.StartPoint, seg.EndPoint); added++; }
                    else if (seg.Radius > 0.1) {
                        // AddFixedCurve is looked up by its (Point3d, Point3d, double, bool)
                        // signature; when it is not found the curve is added as a straight line
                        // with a warning. Curves with radius 0.1 or less become lines without a
                        // warning.
                        var method = entities.GetType().GetMethod("AddFixedCurve", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Point3d), typeof(Point3d), typeof(double), typeof(bool) }, null);
                        if (method != null) { method.Invoke(entities, new object[] { seg.StartPoint, seg.EndPoint, seg.Radius, seg.Clockwise }); added++; }
                        else { entities.AddFixedLine(seg.StartPoint, seg.EndPoint); added++; warnings.Add($"Curve fallback to line (R={seg.Radius:F1}m)"); }
                    } else { entities.AddFixedLine(seg.StartPoint, seg.EndPoint); added++; }
                } catch (Exception ex) { warnings.Add($"Rebuild segment {i}: {(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}"); }
            }
            return added;
        }

        private static string SerializeToJson(object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

        internal static int GetEntityId(object entity)
        {
            // EntityId is tried before Id; a null entity or one with neither property gives -1,
            // and Convert.ToInt32 throws if the value cannot be converted.
            var prop = entity?.GetType().GetProperty("EntityId") ?? entity?.GetType().GetProperty("Id");
            if (prop != null) return Convert.ToInt32(prop.GetValue(entity));
            return -1;
        }

        private static Point3d ReadPoint3dProperty(string name, AlignmentEntity entity)
        {
            // Property names match case-insensitively; a Point2d value is lifted to a Point3d with
            // Z = 0.
            var prop = entity.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null) return Point3d.Origin;
            var value = prop.GetValue(entity);
            if (value is Point3d p3) return p3;
            if (value is Point2d p2) return new Point3d(p2.X, p2.Y, 0);
            return Point3d.Origin;
        }

        private static double ReadDoubleProperty(string name, AlignmentEntity entity)
        {
            var prop = entity.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null) return 0;
            // Any conversion failure is swallowed and reads as 0, so a missing station or radius
            // cannot be told apart from a real zero.
            try { return Convert.ToDouble(prop.GetValue(entity)); } catch { return 0; }
        }

        private static bool ReadBoolProperty(string name, AlignmentEntity entity)
        {
            var prop = entity.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null) return false;
            try { return Convert.ToBoolean(prop.GetValue(entity)); } catch { return false; }
        }
    }
}
