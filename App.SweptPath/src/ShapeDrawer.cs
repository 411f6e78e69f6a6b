/*
 * Turns JSON argument objects into single AutoCAD drawing entities in the current database's model
 * space, with one public method per shape. Each method reads its arguments through JsonArgs first
 * and throws ArgumentException for a missing required value. It then starts a transaction, builds
 * the entity and hands it to AppendToModelSpace, which sets the layer and adds the entity to model
 * space. After the commit the method returns a CommandResult holding true, the new entity's handle
 * string and a fixed command name. The transaction is disposed in a finally block, so a failure
 * before Commit leaves it uncommitted and its changes are discarded.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using System;

namespace App.SweptPath
{
    internal sealed class ShapeDrawer
    {
        public object DrawLine(JObject p)
        {
            CoordinatePoint s = JsonArgs.GetPoint(p, "start") ?? throw new ArgumentException("start required");
            CoordinatePoint e = JsonArgs.GetPoint(p, "end") ?? throw new ArgumentException("end required");
            string l = JsonArgs.GetString(p, "layer");
            // The transaction starts only after every required argument has been read, so bad
            // input throws without touching the database; every Draw method keeps this order.
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var o = AppendToModelSpace(T, new Line(DrawingContext.ToPoint3d(s), DrawingContext.ToPoint3d(e)), l);
                // Commit must come after AppendToModelSpace; if anything throws first, the finally
                // block disposes the transaction uncommitted and the new line is discarded.
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_line");
            }
            finally { T?.Dispose(); }
        }

        public object DrawPolyline(JObject p)
        {
            var v = JsonArgs.GetPoints(p, "vertices");
            // At least two vertices are needed to form one segment.
            if (v.Length < 2) throw new ArgumentException("vertices requires 2+ points");
            bool c = JsonArgs.GetBool(p, "closed", false);
            double w = JsonArgs.GetDouble(p, "width") ?? 0;
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var pl = new Polyline();
                // Only X and Y are kept, so vertex Z values are dropped. A bulge of 0 makes every
                // segment straight, and w is used as both start and end width, so the default 0
                // gives zero-width segments.
                for (int i = 0; i < v.Length; i++) pl.AddVertexAt(i, new Point2d(v[i].X, v[i].Y), 0.0, w, w);
                // Closing adds a segment from the last vertex back to the first.
                if (c) pl.Closed = true;
                var o = AppendToModelSpace(T, pl, l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_polyline");
            }
            finally { T?.Dispose(); }
        }

        public object DrawCircle(JObject p)
        {
            CoordinatePoint ct = JsonArgs.GetPoint(p, "center") ?? throw new ArgumentException("center required");
            double r = JsonArgs.GetDouble(p, "radius") ?? throw new ArgumentException("radius required");
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                // The Z-axis normal lays the circle in a plane parallel to XY.
                var o = AppendToModelSpace(T, new Circle(DrawingContext.ToPoint3d(ct), Vector3d.ZAxis, r), l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_circle");
            }
            finally { T?.Dispose(); }
        }

        public object DrawArc(JObject p)
        {
            CoordinatePoint ct = JsonArgs.GetPoint(p, "center") ?? throw new ArgumentException("center required");
            double r = JsonArgs.GetDouble(p, "radius") ?? throw new ArgumentException("radius required");
            // Missing angles default to 0 and 90 degrees, which gives a quarter arc.
            double sa = JsonArgs.GetDouble(p, "startAngle") ?? 0, ea = JsonArgs.GetDouble(p, "endAngle") ?? 90;
            string l = JsonArgs.GetString(p, "layer");
            // Angles arrive in degrees and are converted to radians for the Arc constructor; for
            // example, 90 becomes π/2 ≈ 1.5708.
            double ra = sa * Math.PI / 180.0, eb = ea * Math.PI / 180.0;
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                // AutoCAD arcs sweep counterclockwise from the start angle to the end angle, so
                // swapping the two draws the complementary arc.
                var o = AppendToModelSpace(T, new Arc(DrawingContext.ToPoint3d(ct), r, ra, eb), l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_arc");
            }
            finally { T?.Dispose(); }
        }

        public object DrawRectangle(JObject p)
        {
            CoordinatePoint c1 = JsonArgs.GetPoint(p, "corner1") ?? throw new ArgumentException("corner1 required");
            CoordinatePoint c2 = JsonArgs.GetPoint(p, "corner2") ?? throw new ArgumentException("corner2 required");
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var pl = new Polyline();
                // Mixes the two opposite corners' coordinates into an axis-aligned rectangle:
                // corner1 (0,0) and corner2 (4,3) give (0,0), (4,0), (4,3), (0,3). Z is ignored
                // and all widths are zero.
                pl.AddVertexAt(0, new Point2d(c1.X, c1.Y), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(c2.X, c1.Y), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(c2.X, c2.Y), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(c1.X, c2.Y), 0, 0, 0);
                pl.Closed = true;
                var o = AppendToModelSpace(T, pl, l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_rectangle");
            }
            finally { T?.Dispose(); }
        }

        public object DrawEllipse(JObject p)
        {
            CoordinatePoint ct = JsonArgs.GetPoint(p, "center") ?? throw new ArgumentException("center required");
            CoordinatePoint mj = JsonArgs.GetPoint(p, "majorAxisEnd") ?? throw new ArgumentException("majorAxisEnd required");
            double rr = JsonArgs.GetDouble(p, "radiusRatio") ?? 0.5;
            string l = JsonArgs.GetString(p, "layer");
            Point3d c = DrawingContext.ToPoint3d(ct);
            // The major axis is passed as a vector from the center, not as a point: center (1,1)
            // and majorAxisEnd (5,1) give (4,0,0), a semi-major length of 4.
            Vector3d mjb = DrawingContext.ToPoint3d(mj) - c;
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                // Parameters 0 to 2π make a full, closed ellipse; with radiusRatio 0.5 and a
                // semi-major length of 4, the minor radius is 2.
                var o = AppendToModelSpace(T, new Ellipse(c, Vector3d.ZAxis, mjb, rr, 0, 2 * Math.PI), l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_ellipse");
            }
            finally { T?.Dispose(); }
        }

        public object DrawSpline(JObject p)
        {
            var fp = JsonArgs.GetPoints(p, "fitPoints");
            // A spline through fewer than three fit points is rejected here.
            if (fp.Length < 3) throw new ArgumentException("fitPoints requires 3+ points");
            bool c = JsonArgs.GetBool(p, "closed", false);
            string l = JsonArgs.GetString(p, "layer");
            var pc = new Point3dCollection();
            // Unlike the polyline methods, fit points stay 3D, so their Z values are kept.
            foreach (var pt in fp) pc.Add(DrawingContext.ToPoint3d(pt));
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                // A cubic spline through the fit points with chord parameterization; the closed
                // flag makes it periodic.
                var o = AppendToModelSpace(T, new Spline(pc, c, KnotParameterizationEnum.Chord, 3, 0), l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_spline");
            }
            finally { T?.Dispose(); }
        }

        public object DrawXline(JObject p)
        {
            CoordinatePoint p1 = JsonArgs.GetPoint(p, "point1") ?? throw new ArgumentException("point1 required");
            CoordinatePoint p2 = JsonArgs.GetPoint(p, "point2") ?? throw new ArgumentException("point2 required");
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var a1 = DrawingContext.ToPoint3d(p1);
                var a2 = DrawingContext.ToPoint3d(p2);
                // UnitDir needs a unit vector, so the difference is normalized: point1 (0,0) and
                // point2 (3,4) give (0.6, 0.8). The xline runs infinitely both ways, and point2
                // only fixes its direction.
                var o = AppendToModelSpace(T, new Xline { BasePoint = a1, UnitDir = (a2 - a1).GetNormal() }, l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_xline");
            }
            finally { T?.Dispose(); }
        }

        public object DrawRay(JObject p)
        {
            CoordinatePoint bp = JsonArgs.GetPoint(p, "base") ?? throw new ArgumentException("base required");
            CoordinatePoint th = JsonArgs.GetPoint(p, "through") ?? throw new ArgumentException("through required");
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var a1 = DrawingContext.ToPoint3d(bp);
                var a2 = DrawingContext.ToPoint3d(th);
                // A ray starts at base and runs infinitely in one direction only, through the
                // through point; its direction is normalized as in DrawXline.
                var o = AppendToModelSpace(T, new Ray { BasePoint = a1, UnitDir = (a2 - a1).GetNormal() }, l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_ray");
            }
            finally { T?.Dispose(); }
        }

        public object DrawPoint(JObject p)
        {
            CoordinatePoint pt = JsonArgs.GetPoint(p, "location") ?? throw new ArgumentException("location required");
            string l = JsonArgs.GetString(p, "layer");
            Transaction T = DrawingContext.GetDatabase().TransactionManager.StartTransaction();
            try
            {
                var o = AppendToModelSpace(T, new DBPoint(DrawingContext.ToPoint3d(pt)), l);
                T.Commit();
                return new CommandResult<bool, string, string>(true, DrawingContext.ToHandleString(o), "draw_point");
            }
            finally { T?.Dispose(); }
        }

        /// <summary>
        /// Shared final step of every Draw method; it must be called inside the caller's open
        /// transaction and before Commit, and the caller turns the returned ObjectId into a handle
        /// string.
        /// </summary>
        private static ObjectId AppendToModelSpace(Transaction txn, Entity ent, string layer)
        {
            Database db = DrawingContext.GetDatabase();
            var bt = (BlockTable)txn.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Model space is opened for write because AppendEntity changes it; the block table
            // only needs read access.
            var ms = (BlockTableRecord)txn.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // The layer is assigned before the entity is added to the database.
            DrawingContext.AssignLayer(ent, layer, txn);
            var id = ms.AppendEntity(ent);
            // Registering the entity with the transaction lets Commit keep it and an uncommitted
            // dispose drop it.
            txn.AddNewlyCreatedDBObject(ent, true);
            return id;
        }
    }
}
