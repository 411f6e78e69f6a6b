/*
 * Applies editing commands to AutoCAD drawing entities, each taking a JSON argument object and
 * returning an anonymous result with ok, op, counts and handles. Most commands get object ids from
 * AcadHelpers.CollectSelection, build one or more Matrix3d values, and pass them either to
 * TransformAll, which edits the objects in place, or to CopyAll, which adds transformed copies
 * beside them. Offset, Stretch, Erase and Explode open their own transaction and edit the database
 * directly. Each command runs in one transaction that commits only at the end, so an exception
 * thrown partway leaves it uncommitted and its changes are discarded.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    /// <summary>
    /// MOVE / COPY / ROTATE / SCALE / MIRROR / OFFSET / ARRAY / STRETCH / ERASE / EXPLODE on the
    /// objects named by "handles" (or "handle"). Points are {x,y[,z]}, angles in degrees.
    /// </summary>
    internal sealed class EntityEditor
    {
        // ----- move / copy: basePoint -> secondPoint -------------------------
        public object Move(JObject p)
        {
            // The vector is secondPoint minus basePoint: base (1,1) and second (4,5) give (3,4,0),
            // applied to every selected object.
            var m = Matrix3d.Displacement(Displacement(p));
            // Objects are changed in place, so the handles returned are the existing ones.
            var handles = TransformAll(AcadHelpers.CollectSelection(p), m);
            return new { ok = true, op = "move", movedCount = handles.Count, handles };
        }

        public object Copy(JObject p)
        {
            var m = Matrix3d.Displacement(Displacement(p));
            // A single transform gives exactly one new object per selected id; the originals are
            // untouched.
            var created = CopyAll(AcadHelpers.CollectSelection(p), new[] { m });
            return new { ok = true, op = "copy", copiedCount = created.Count, newHandles = created };
        }

        public object Rotate(JObject p)
        {
            var basePoint = Point(p, "basePoint");
            double angle = JsonArgs.GetDouble(p, "angle") ?? throw new ArgumentException("angle required (degrees)");
            // Degrees become radians (90 gives π/2) and the turn is about the Z axis through
            // basePoint, so a positive angle turns counterclockwise in plan.
            var handles = TransformAll(AcadHelpers.CollectSelection(p), Matrix3d.Rotation(angle * Math.PI / 180.0, Vector3d.ZAxis, basePoint));
            return new { ok = true, op = "rotate", rotatedCount = handles.Count, angle, handles };
        }

        public object Scale(JObject p)
        {
            var basePoint = Point(p, "basePoint");
            double factor = JsonArgs.GetDouble(p, "factor") ?? throw new ArgumentException("factor required");
            // Zero or negative factors are rejected; a factor of 2 about (0,0) sends a point at
            // (1,1) to (2,2).
            if (factor <= 0) throw new ArgumentException("factor must be > 0");
            var handles = TransformAll(AcadHelpers.CollectSelection(p), Matrix3d.Scaling(factor, basePoint));
            return new { ok = true, op = "scale", scaledCount = handles.Count, factor, handles };
        }

        /// <summary>Mirrors about the line point1-point2; the originals stay unless eraseSource is true.</summary>
        public object Mirror(JObject p)
        {
            var p1 = Point(p, "point1");
            var p2 = Point(p, "point2");
            // Two coincident points cannot define the mirror line, so points closer than 1e-9 are
            // refused.
            if (p1.DistanceTo(p2) < 1e-9) throw new ArgumentException("point1 and point2 must differ");
            bool eraseSource = JsonArgs.GetBool(p, "eraseSource", false);
            var m = Matrix3d.Mirroring(new Line3d(p1, p2));
            var ids = AcadHelpers.CollectSelection(p);
            // With eraseSource the originals are mirrored in place rather than copied and erased,
            // so the handles reported are the existing ones.
            if (eraseSource)
            {
                var handles = TransformAll(ids, m);
                return new { ok = true, op = "mirror", mirroredCount = handles.Count, eraseSource, handles };
            }
            var created = CopyAll(ids, new[] { m });
            return new { ok = true, op = "mirror", mirroredCount = created.Count, eraseSource, newHandles = created };
        }

        /// <summary>A parallel copy of one curve at distance; throughPoint picks the side (else the right of its direction, where a positive offset goes).</summary>
        public object Offset(JObject p)
        {
            // Offset takes a single "handle", not the "handles" list used by the other commands.
            string handle = JsonArgs.GetString(p, "handle") ?? throw new ArgumentException("handle required");
            double distance = JsonArgs.GetDouble(p, "distance") ?? throw new ArgumentException("distance required");
            if (distance <= 0) throw new ArgumentException("distance must be > 0");
            JsonPoint? through = JsonArgs.GetPoint(p, "throughPoint");
            string layer = JsonArgs.GetString(p, "layer");
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                var curve = tr.GetObject(AcadHelpers.IdFromHandle(handle), OpenMode.ForRead) as Curve
                            ?? throw new InvalidOperationException("Object is not a curve.");
                // The result may hold several pieces or none, which is checked after the side is
                // chosen.
                DBObjectCollection pieces = curve.GetOffsetCurves(distance);
                if (through.HasValue)
                {
                    var target = AcadHelpers.ToPoint3d(through.Value);
                    DBObjectCollection other = curve.GetOffsetCurves(-distance);
                    // Both sides are computed; the negative side wins if the positive side gave
                    // nothing or its nearest piece lies closer to throughPoint, e.g. 2 units
                    // against 5.
                    if (other.Count > 0 && (pieces.Count == 0 || Nearest(other, target) < Nearest(pieces, target)))
                        pieces = other;
                }
                if (pieces.Count == 0) throw new InvalidOperationException("Nothing is left of the curve at that distance.");
                // Pieces go into the curve's own owner, so they land in the same space or block
                // definition.
                var owner = (BlockTableRecord)tr.GetObject(curve.OwnerId, OpenMode.ForWrite);
                var created = new List<string>();
                foreach (Entity e in pieces)
                {
                    AcadHelpers.AssignLayer(e, layer, tr);
                    created.Add(AcadHelpers.HandleFromId(owner.AppendEntity(e)));
                    // Registering each new entity with the transaction ties it to the commit that
                    // follows.
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
                return new { ok = true, op = "offset", distance, newHandles = created };
            }
        }

        /// <summary>rows x columns copies (the original is the first), spaced rowSpacing in Y and columnSpacing in X.</summary>
        public object ArrayRectangular(JObject p)
        {
            // Missing counts default to 1 and missing spacings to 0, so all copies may coincide
            // when no spacing is given.
            int rows = JsonArgs.GetInt(p, "rows") ?? 1;
            int columns = JsonArgs.GetInt(p, "columns") ?? 1;
            double rowSpacing = JsonArgs.GetDouble(p, "rowSpacing") ?? 0;
            double columnSpacing = JsonArgs.GetDouble(p, "columnSpacing") ?? 0;
            // A 1 x 1 grid would create nothing, so at least two cells are required.
            if (rows < 1 || columns < 1 || rows * columns < 2) throw new ArgumentException("rows x columns must be 2 or more");
            var steps = new List<Matrix3d>();
            // Cell (r,c) is shifted by (c*columnSpacing, r*rowSpacing) and cell (0,0) is skipped
            // as the original; 2 rows, 3 columns, spacings 5 and 10 give (10,0), (20,0), (0,5),
            // (10,5), (20,5).
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (r != 0 || c != 0) steps.Add(Matrix3d.Displacement(new Vector3d(c * columnSpacing, r * rowSpacing, 0)));
            // Copies created equal the number of cells minus one times the number of selected
            // objects.
            var created = CopyAll(AcadHelpers.CollectSelection(p), steps);
            return new { ok = true, op = "array_rect", rows, columns, copiesCreated = created.Count, newHandles = created };
        }

        /// <summary>count items (the original is the first) about center over fillAngle (360: evenly round the circle).</summary>
        public object ArrayPolar(JObject p)
        {
            var center = Point(p, "center");
            int count = JsonArgs.GetInt(p, "count") ?? throw new ArgumentException("count required");
            double fill = JsonArgs.GetDouble(p, "fillAngle") ?? 360.0;
            bool rotateItems = JsonArgs.GetBool(p, "rotateItems", true);
            if (count < 2) throw new ArgumentException("count must be 2 or more");
            // A full circle (360 or -360) divides by count so the last item does not land on the
            // first: 360 and 4 give 90. A partial fill divides by count-1 so both ends are used:
            // 180 and 4 give 60, placing items at 0, 60, 120 and 180.
            double step = Math.Abs(Math.Abs(fill) - 360.0) < 1e-9 ? fill / count : fill / (count - 1);
            var ids = AcadHelpers.CollectSelection(p);
            // Items that do not turn keep their orientation: each moves as its anchor point turns about the centre.
            Point3d anchor = center;
            if (!rotateItems)
                using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
                {
                    // Only the first selected object's anchor is read, so every object in the
                    // selection receives the same translation.
                    anchor = EntityGeometry.GetAnchorPoint((Entity)tr.GetObject(ids[0], OpenMode.ForRead));
                    tr.Commit();
                }
            var steps = new List<Matrix3d>();
            for (int i = 1; i < count; i++)
            {
                var turn = Matrix3d.Rotation(step * i * Math.PI / 180.0, Vector3d.ZAxis, center);
                // Without rotation each step is the pure move of the anchor under the turn: anchor
                // (10,0) turned 90 degrees about the origin reaches (0,10), a shift of (-10,10).
                steps.Add(rotateItems ? turn : Matrix3d.Displacement(anchor.TransformBy(turn) - anchor));
            }
            var created = CopyAll(ids, steps);
            return new { ok = true, op = "array_polar", count, fillAngle = fill, copiesCreated = created.Count, newHandles = created };
        }

        /// <summary>
        /// Crossing window corner1-corner2: objects wholly inside move by basePoint -> secondPoint;
        /// lines and polylines crossing it move only their points inside. Without handles, every
        /// model-space object that meets the window is taken.
        /// </summary>
        public object Stretch(JObject p)
        {
            var c1 = Point(p, "corner1");
            var c2 = Point(p, "corner2");
            var shift = Displacement(p);
            // The corners are ordered into min/max so they may be given either way round; only X
            // and Y are tested, Z is ignored.
            double minX = Math.Min(c1.X, c2.X), maxX = Math.Max(c1.X, c2.X), minY = Math.Min(c1.Y, c2.Y), maxY = Math.Max(c1.Y, c2.Y);
            bool Inside(Point3d q) => q.X >= minX && q.X <= maxX && q.Y >= minY && q.Y <= maxY;
            var db = AcadHelpers.ActiveDatabase();
            var moved = new List<string>();
            var stretched = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ids = new List<ObjectId>();
                // The presence of either key chooses between the given selection and a scan of the
                // whole model space.
                if (p["handles"] != null || p["handle"] != null) ids = AcadHelpers.CollectSelection(p);
                else
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)) ids.Add(id);
                }
                foreach (var id in ids)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    Extents3d ext;
                    // Objects whose extents cannot be computed are skipped.
                    try { ext = e.GeometricExtents; } catch { continue; }
                    // Objects whose extents box does not overlap the window are skipped without
                    // being opened for write.
                    if (ext.MaxPoint.X < minX || ext.MinPoint.X > maxX || ext.MaxPoint.Y < minY || ext.MinPoint.Y > maxY) continue;
                    e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    // Since the window is an axis-aligned rectangle, both extents corners inside
                    // means the whole box is inside, and the object moves as a whole.
                    if (Inside(ext.MinPoint) && Inside(ext.MaxPoint))
                    {
                        e.TransformBy(Matrix3d.Displacement(shift));
                        moved.Add(AcadHelpers.HandleFromId(id));
                    }
                    else if (e is Line line)
                    {
                        // Only endpoints inside the window move: line (0,0)-(10,0) with a window
                        // around (10,0) and shift (0,5) becomes (0,0)-(10,5).
                        if (Inside(line.StartPoint)) line.StartPoint += shift;
                        if (Inside(line.EndPoint)) line.EndPoint += shift;
                        // Crossing objects that are neither lines nor polylines are left as they
                        // are and appear in neither list.
                        stretched.Add(AcadHelpers.HandleFromId(id));
                    }
                    else if (e is Polyline pl)
                    {
                        for (int i = 0; i < pl.NumberOfVertices; i++)
                            if (Inside(pl.GetPoint3dAt(i))) { var v = pl.GetPoint2dAt(i); pl.SetPointAt(i, new Point2d(v.X + shift.X, v.Y + shift.Y)); }
                        // A crossing polyline is listed as stretched even when none of its
                        // vertices fell inside the window.
                        stretched.Add(AcadHelpers.HandleFromId(id));
                    }
                }
                tr.Commit();
            }
            return new { ok = true, op = "stretch", movedCount = moved.Count, stretchedCount = stretched.Count, moved, stretched };
        }

        public object Erase(JObject p)
        {
            var ids = AcadHelpers.CollectSelection(p);
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                // Every selected object is erased in one transaction; erasedCount is simply the
                // selection size.
                foreach (var id in ids) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }
            return new { ok = true, op = "erase", erasedCount = ids.Count };
        }

        /// <summary>Replaces each object by its parts (a polyline by lines and arcs, a block reference by its entities).</summary>
        public object Explode(JObject p)
        {
            var ids = AcadHelpers.CollectSelection(p);
            var created = new List<string>();
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Opened for write because the object is erased once its parts are added.
                    var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                    var parts = new DBObjectCollection();
                    // Explode fills the collection with new objects that are not yet in the
                    // database; they are appended to the original's owner below.
                    e.Explode(parts);
                    var owner = (BlockTableRecord)tr.GetObject(e.OwnerId, OpenMode.ForWrite);
                    foreach (Entity part in parts)
                    {
                        created.Add(AcadHelpers.HandleFromId(owner.AppendEntity(part)));
                        tr.AddNewlyCreatedDBObject(part, true);
                    }
                    // The original is erased only after all of its parts have been added.
                    e.Erase();
                }
                tr.Commit();
            }
            // explodedCount counts the input objects, while newHandles lists every part created
            // from all of them.
            return new { ok = true, op = "explode", explodedCount = ids.Count, newHandles = created };
        }

        // ----- helpers --------------------------------------------------------
        private static Point3d Point(JObject p, string key) =>
            AcadHelpers.ToPoint3d(JsonArgs.GetPoint(p, key) ?? throw new ArgumentException(key + " required"));

        /// <summary>
        /// Both points are required; a missing one raises an ArgumentException naming its key.
        /// </summary>
        private static Vector3d Displacement(JObject p) => Point(p, "secondPoint") - Point(p, "basePoint");

        /// <summary>
        /// All objects are transformed in one transaction; an id that is not an Entity fails the
        /// cast and nothing is committed.
        /// </summary>
        private static List<string> TransformAll(List<ObjectId> ids, Matrix3d m)
        {
            var handles = new List<string>();
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    ((Entity)tr.GetObject(id, OpenMode.ForWrite)).TransformBy(m);
                    handles.Add(AcadHelpers.HandleFromId(id));
                }
                tr.Commit();
            }
            return handles;
        }

        /// <summary>One copy of every object per transform, added beside the original.</summary>
        private static List<string> CopyAll(List<ObjectId> ids, IEnumerable<Matrix3d> transforms)
        {
            // Transforms are the outer loop and ids the inner one, so handles come grouped by
            // transform: objects A and B with three transforms give A1, B1, A2, B2, A3, B3.
            var created = new List<string>();
            using (var tr = AcadHelpers.ActiveDatabase().TransactionManager.StartTransaction())
            {
                foreach (var m in transforms)
                    foreach (var id in ids)
                    {
                        var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        // The owner is looked up for each copy, so copies stay in the same block
                        // or space as their source even when the selection spans several.
                        var owner = (BlockTableRecord)tr.GetObject(e.OwnerId, OpenMode.ForWrite);
                        // GetTransformedCopy makes a new entity and leaves the source unchanged.
                        var copy = e.GetTransformedCopy(m);
                        created.Add(AcadHelpers.HandleFromId(owner.AppendEntity(copy)));
                        tr.AddNewlyCreatedDBObject(copy, true);
                    }
                tr.Commit();
            }
            return created;
        }

        private static double Nearest(DBObjectCollection curves, Point3d target)
        {
            // An empty collection yields double.MaxValue, so a side with no pieces never counts as
            // nearest.
            double best = double.MaxValue;
            // Passing false measures to the curve itself, not to its extension.
            foreach (Curve c in curves) best = Math.Min(best, c.GetClosestPointTo(target, false).DistanceTo(target));
            return best;
        }
    }
}
