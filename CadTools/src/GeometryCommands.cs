/*
 * Answers JSON command requests about drawing geometry: point-to-point distance, area and
 * perimeter of an object or a point polygon, descriptions of selected entities, curves passing
 * through a point, and the drawing's linetype scale. Each method reads its arguments from a
 * JObject through JsonArgs and returns an anonymous object carrying ok and op fields, throwing
 * ArgumentException when a required argument is missing or invalid. The queries open a transaction
 * on the active database, read objects ForRead and commit; SetLtscale writes the database variable
 * without a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    /// <summary>DIST / AREA / LIST / ID / LTSCALE.</summary>
    internal sealed class GeometryCommands
    {
        public object MeasureDistance(JObject p)
        {
            var a = AcadHelpers.ToPoint3d(JsonArgs.GetPoint(p, "point1") ?? throw new ArgumentException("point1 required"));
            var b = AcadHelpers.ToPoint3d(JsonArgs.GetPoint(p, "point2") ?? throw new ArgumentException("point2 required"));
            // Deltas are signed, measured from point1 towards point2.
            var d = b - a;
            return new
            {
                ok = true, op = "measure_distance",
                distance = a.DistanceTo(b), deltaX = d.X, deltaY = d.Y, deltaZ = d.Z,
                // Counter-clockwise from +X in the XY plane, 0..360.
                angleDegrees = (Math.Atan2(d.Y, d.X) * 180.0 / Math.PI + 360.0) % 360.0
            };
        }

        /// <summary>Area and perimeter of a closed object ("handle") or of the polygon through "points".</summary>
        public object MeasureArea(JObject p)
        {
            string handle = JsonArgs.GetString(p, "handle");
            if (!string.IsNullOrWhiteSpace(handle))
            {
                using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
                {
                    var e = tr.GetObject(AcadHelpers.IdFromHandle(handle), OpenMode.ForRead);
                    double area, perimeter;
                    // The distance at EndParam is the whole length of the curve, used here as its
                    // perimeter.
                    if (e is Curve c) { area = c.Area; perimeter = c.GetDistanceAtParameter(c.EndParam); }
                    else if (e is Hatch h) { area = h.Area; perimeter = 0; }
                    else throw new InvalidOperationException("Object has no area (needs a closed curve or a hatch).");
                    // Hatches count as closed; curves report their own Closed flag.
                    bool closed = !(e is Curve cv) || cv.Closed;
                    tr.Commit();
                    return new { ok = true, op = "measure_area", handle, type = e.GetType().Name, area, perimeter, closed };
                }
            }
            // Shoelace formula on X and Y only: the unit square (0,0),(1,0),(1,1),(0,1) sums to 2,
            // giving area 1 and perimeter 4.
            var pts = JsonArgs.GetPoints(p, "points");
            if (pts.Length < 3) throw new ArgumentException("handle, or points with 3+ vertices, required");
            double twice = 0, length = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                // The modulo pairs the last vertex with the first, closing the polygon.
                var a = pts[i]; var b = pts[(i + 1) % pts.Length];
                twice += a.X * b.Y - b.X * a.Y;
                length += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            // Math.Abs makes the area positive for either winding order.
            return new { ok = true, op = "measure_area", area = Math.Abs(twice) / 2, perimeter = length, closed = true };
        }

        public object ListObjects(JObject p)
        {
            var ids = AcadHelpers.CollectSelection(p);
            var items = new List<object>();
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Ids that open as non-entity objects are skipped and not counted.
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    // The result is cast to a dictionary so extra keys can be added; maxVertices
                    // defaults to 200.
                    var item = (Dictionary<string, object>)EntityGeometry.DescribeEntity(e, id, true, JsonArgs.GetInt(p, "maxVertices") ?? 200);
                    item["linetype"] = e.Linetype;
                    item["linetypeScale"] = e.LinetypeScale;
                    // Area is added only for closed curves.
                    if (e is Curve c && c.Closed) item["area"] = c.Area;
                    items.Add(item);
                }
                tr.Commit();
            }
            return new { ok = true, op = "list_objects", count = items.Count, objects = items };
        }

        /// <summary>The point's coordinates, and the model-space curves that pass through it (within tolerance).</summary>
        public object IdentifyPoint(JObject p)
        {
            var pt = AcadHelpers.ToPoint3d(JsonArgs.GetPoint(p, "point") ?? throw new ArgumentException("point required"));
            // Tolerance is in drawing units and defaults to 0.001.
            double tolerance = JsonArgs.GetDouble(p, "tolerance") ?? 1e-3;
            var db = AcadHelpers.ActiveDatabase();
            var on = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Only model space is searched; passing false to GetClosestPointTo keeps points on
                // a curve's extension from matching.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    if (tr.GetObject(id, OpenMode.ForRead) is Curve c && c.GetClosestPointTo(pt, false).DistanceTo(pt) <= tolerance)
                        on.Add(AcadHelpers.HandleFromId(id));
                tr.Commit();
            }
            return new { ok = true, op = "identify_point", x = pt.X, y = pt.Y, z = pt.Z, onObjects = on };
        }

        public object SetLtscale(JObject p)
        {
            double scale = JsonArgs.GetDouble(p, "scale") ?? throw new ArgumentException("scale required");
            // Zero and negative scales are rejected before the database is touched.
            if (scale <= 0) throw new ArgumentException("scale must be > 0");
            var db = AcadHelpers.ActiveDatabase();
            // Read before the write so the response can report both old and new values.
            double previous = db.Ltscale;
            db.Ltscale = scale;
            return new { ok = true, op = "set_ltscale", previous, ltscale = db.Ltscale };
        }
    }
}
