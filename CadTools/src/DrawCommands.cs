/*
 * Creates basic 2D entities in the model space of the active AutoCAD drawing from JSON argument
 * objects. Each public method first reads and checks its arguments through JsonArgs, throwing
 * ArgumentException for a missing required value or too few points before any transaction is
 * opened. It then starts a transaction, builds the entity, hands it to AddToModelSpace and
 * commits. The result is an anonymous object carrying a success flag, the new entity's handle and
 * a type tag naming the command. If anything throws before Commit, the finally block disposes the
 * uncommitted transaction, so the drawing is left unchanged.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    /// <summary>Basic sketch-2D entity creation.</summary>
    internal sealed class DrawCommands
    {
        public object DrawLine(JObject args)
        {
            // The ?? throw rejects a missing point before the transaction starts, so bad input
            // causes no database work.
            JsonPoint start = JsonArgs.GetPoint(args, "start") ?? throw new ArgumentException("start required");
            JsonPoint end = JsonArgs.GetPoint(args, "end") ?? throw new ArgumentException("end required");
            string layer = JsonArgs.GetString(args, "layer");
            // Disposing this transaction without reaching Commit aborts it, which discards the
            // appended entity if anything in the try throws first.
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try { ObjectId id = AddToModelSpace(tr, new Line(AcadHelpers.ToPoint3d(start), AcadHelpers.ToPoint3d(end)), layer); tr.Commit(); return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_line" }; }
            finally { tr?.Dispose(); }
        }

        public object DrawPolyline(JObject args)
        {
            // A polyline needs at least two vertices to have a segment; only X and Y of each point
            // are used, so any Z value is dropped.
            JsonPoint[] vertices = JsonArgs.GetPoints(args, "vertices");
            if (vertices.Length < 2) throw new ArgumentException("vertices requires 2+ points");
            bool closed = JsonArgs.GetBool(args, "closed", false);
            // Width defaults to 0 when absent and is used as both start and end width of every
            // segment, giving a constant-width polyline.
            double width = JsonArgs.GetDouble(args, "width") ?? 0.0;
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Polyline polyline = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // Bulge 0 makes each segment straight, and inserting at index i keeps the vertices
                // in array order.
                for (int i = 0; i < vertices.Length; i++) polyline.AddVertexAt(i, new Point2d(vertices [i].X, vertices [i].Y), 0, width, width);
                // Closing adds a segment from the last vertex back to the first.
                if (closed) polyline.Closed = true;
                ObjectId id = AddToModelSpace(tr, polyline, layer);
                tr.Commit();
                return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_polyline" };
            }
            finally { tr?.Dispose(); }
        }

        public object DrawCircle(JObject args)
        {
            JsonPoint center = JsonArgs.GetPoint(args, "center") ?? throw new ArgumentException("center required");
            // Radius has no default; the normal on the Z axis puts the circle in a plane parallel
            // to XY through the center.
            double radius = JsonArgs.GetDouble(args, "radius") ?? throw new ArgumentException("radius required");
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try { ObjectId id = AddToModelSpace(tr, new Circle(AcadHelpers.ToPoint3d(center), Vector3d.ZAxis, radius), layer); tr.Commit(); return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_circle" }; }
            finally { tr?.Dispose(); }
        }

        public object DrawArc(JObject args)
        {
            JsonPoint center = JsonArgs.GetPoint(args, "center") ?? throw new ArgumentException("center required");
            double radius = JsonArgs.GetDouble(args, "radius") ?? throw new ArgumentException("radius required");
            // Angles arrive in degrees; when both are omitted the arc runs from 0 to 90 degrees, a
            // quarter circle.
            double startAngle = JsonArgs.GetDouble(args, "startAngle") ?? 0.0;
            double endAngle = JsonArgs.GetDouble(args, "endAngle") ?? 90.0;
            string layer = JsonArgs.GetString(args, "layer");
            // Arc takes radians, so 90 becomes 90 * π / 180 ≈ 1.5708. AutoCAD sweeps
            // counterclockwise from start to end, so start 90 and end 0 gives a three-quarter arc.
            double startRad = startAngle * Math.PI / 180.0, endRad = endAngle * Math.PI / 180.0;
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try { ObjectId id = AddToModelSpace(tr, new Arc(AcadHelpers.ToPoint3d(center), radius, startRad, endRad), layer); tr.Commit(); return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_arc" }; }
            finally { tr?.Dispose(); }
        }

        public object DrawRectangle(JObject args)
        {
            // The corners are opposite; the edges are aligned with the X and Y axes and only X and
            // Y are used.
            JsonPoint corner1 = JsonArgs.GetPoint(args, "corner1") ?? throw new ArgumentException("corner1 required");
            JsonPoint corner2 = JsonArgs.GetPoint(args, "corner2") ?? throw new ArgumentException("corner2 required");
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Polyline rectangle = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                // Vertices go corner1, (corner2.X, corner1.Y), corner2, (corner1.X, corner2.Y):
                // corner1 (0,0) and corner2 (4,3) give (0,0), (4,0), (4,3), (0,3).
                rectangle.AddVertexAt(0, new Point2d(corner1.X, corner1.Y), 0, 0, 0);
                rectangle.AddVertexAt(1, new Point2d(corner2.X, corner1.Y), 0, 0, 0);
                rectangle.AddVertexAt(2, new Point2d(corner2.X, corner2.Y), 0, 0, 0);
                rectangle.AddVertexAt(3, new Point2d(corner1.X, corner2.Y), 0, 0, 0);
                // Closed supplies the fourth edge back from (corner1.X, corner2.Y) to corner1.
                rectangle.Closed = true;
                ObjectId id = AddToModelSpace(tr, rectangle, layer);
                tr.Commit();
                return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_rectangle" };
            }
            finally { tr?.Dispose(); }
        }

        public object DrawEllipse(JObject args)
        {
            JsonPoint center = JsonArgs.GetPoint(args, "center") ?? throw new ArgumentException("center required");
            JsonPoint majorAxisEnd = JsonArgs.GetPoint(args, "majorAxisEnd") ?? throw new ArgumentException("majorAxisEnd required");
            // radiusRatio is the minor-to-major ratio and defaults to 0.5, so center (0,0) with
            // majorAxisEnd (10,0) gives semi-axes of 10 and 5.
            double radiusRatio = JsonArgs.GetDouble(args, "radiusRatio") ?? 0.5;
            string layer = JsonArgs.GetString(args, "layer");
            Point3d centerPoint = AcadHelpers.ToPoint3d(center), axisEndPoint = AcadHelpers.ToPoint3d(majorAxisEnd);
            // The vector from center to majorAxisEnd sets both the semi-major length and the
            // ellipse's rotation.
            Vector3d majorAxis = axisEndPoint - centerPoint;
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            // Parameters 0 to 2π make a full ellipse rather than an elliptical arc.
            try { ObjectId id = AddToModelSpace(tr, new Ellipse(centerPoint, Vector3d.ZAxis, majorAxis, radiusRatio, 0, Math.PI * 2), layer); tr.Commit(); return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_ellipse" }; }
            finally { tr?.Dispose(); }
        }

        public object DrawSpline(JObject args)
        {
            JsonPoint[] fitPoints = JsonArgs.GetPoints(args, "fitPoints");
            if (fitPoints.Length < 3) throw new ArgumentException("fitPoints requires 3+ points");
            bool closed = JsonArgs.GetBool(args, "closed", false);
            string layer = JsonArgs.GetString(args, "layer");
            Point3dCollection points = new Point3dCollection ();
            foreach (JsonPoint point in fitPoints) points.Add(AcadHelpers.ToPoint3d(point));
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try
            {
                // Degree 3 with fit tolerance 0.0 makes the curve pass through every fit point,
                // with knots spaced by chord length; closed is passed as the periodic flag.
                Autodesk.AutoCAD.DatabaseServices.Spline spline = new Autodesk.AutoCAD.DatabaseServices.Spline(points, closed,
                    KnotParameterizationEnum.Chord, 3, 0.0);
                ObjectId id = AddToModelSpace(tr, spline, layer);
                tr.Commit();
                return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_spline" };
            }
            finally { tr?.Dispose(); }
        }

        public object DrawXline(JObject args)
        {
            JsonPoint point1 = JsonArgs.GetPoint(args, "point1") ?? throw new ArgumentException("point1 required");
            JsonPoint point2 = JsonArgs.GetPoint(args, "point2") ?? throw new ArgumentException("point2 required");
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Xline xline = new Autodesk.AutoCAD.DatabaseServices.Xline();
                xline.BasePoint = AcadHelpers.ToPoint3d(point1);
                // The direction is the unit vector from point1 toward point2, so only their
                // direction matters, not their distance; the line runs without end both ways
                // through point1.
                xline.UnitDir = (AcadHelpers.ToPoint3d(point2) - AcadHelpers.ToPoint3d(point1)).GetNormal();
                ObjectId id = AddToModelSpace(tr, xline, layer);
                tr.Commit();
                return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_xline" };
            }
            finally { tr?.Dispose(); }
        }

        public object DrawRay(JObject args)
        {
            JsonPoint basePoint = JsonArgs.GetPoint(args, "base") ?? throw new ArgumentException("base required");
            JsonPoint through = JsonArgs.GetPoint(args, "through") ?? throw new ArgumentException("through required");
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Ray ray = new Autodesk.AutoCAD.DatabaseServices.Ray();
                ray.BasePoint = AcadHelpers.ToPoint3d(basePoint);
                // Unlike the xline, the ray starts at base and extends only toward through.
                ray.UnitDir = (AcadHelpers.ToPoint3d(through) - AcadHelpers.ToPoint3d(basePoint)).GetNormal();
                ObjectId id = AddToModelSpace(tr, ray, layer);
                tr.Commit();
                return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_ray" };
            }
            finally { tr?.Dispose(); }
        }

        public object DrawPoint(JObject args)
        {
            JsonPoint location = JsonArgs.GetPoint(args, "location") ?? throw new ArgumentException("location required");
            string layer = JsonArgs.GetString(args, "layer");
            Transaction tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction();
            try { ObjectId id = AddToModelSpace(tr, new DBPoint(AcadHelpers.ToPoint3d(location)), layer); tr.Commit(); return new { success = true, entityId = AcadHelpers.HandleFromId(id), type = "draw_point" }; }
            finally { tr?.Dispose(); }
        }

        /// <summary>
        /// Must run inside the caller's open transaction; the entity only persists once the caller
        /// commits.
        /// </summary>
        private static ObjectId AddToModelSpace(Transaction tr, Entity entity, string layer)
        {
            Database db = AcadHelpers.ActiveDatabase();
            // The block table is only read to find model space, which is opened for write because
            // AppendEntity changes it.
            BlockTable blockTable = (BlockTable )tr.GetObject (db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord )tr.GetObject (blockTable [BlockTableRecord.ModelSpace], OpenMode.
                ForWrite);
            // The layer is assigned before the entity is appended, using the same transaction.
            AcadHelpers.AssignLayer(entity, layer, tr);
            ObjectId id = modelSpace.AppendEntity(entity);
            // Registers the new entity with the transaction so it is committed or discarded with
            // it; this must follow AppendEntity.
            tr.AddNewlyCreatedDBObject(entity, true);
            // Each caller turns this ObjectId into a handle for its result.
            return id;
        }
    }
}
