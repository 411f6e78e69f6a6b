using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalraRel.C3D.Automation.Roads
{
    /// <summary>
    /// Internal geometry helpers for road tools: curve offsets, along-route
    /// sampling, fillets and dash patterns.
    /// </summary>
    internal static class RoadGeomHelper
    {
        /// <summary>
        /// Offset a Polyline by signed distance.
        /// Returns the longest offset result when the offset produces
        /// multiple sub-curves (e.g., concave polylines).
        ///
        /// AutoCAD's Curve.GetOffsetCurves returns a DBObjectCollection that
        /// may contain Lines / Arcs / Polylines depending on source geometry.
        /// A non-Polyline result is sampled into a Polyline.
        /// </summary>
        public static Polyline OffsetPolyline(Polyline src, double dist)
        {
            DBObjectCollection curves = src.GetOffsetCurves(dist);
            if (curves == null || curves.Count == 0)
                throw new InvalidOperationException(
                    string.Format("GetOffsetCurves({0}) returned empty collection", dist));

            // Use the longest offset curve.
            Curve best = null;
            // Starting below zero lets even a zero-length curve be chosen when it is the only one.
            double bestLen = -1;
            foreach (DBObject o in curves)
            {
                Curve c = o as Curve;
                if (c == null) continue;
                // Distance at EndParam is the full length of the curve.
                double len = c.GetDistanceAtParameter(c.EndParam);
                if (len > bestLen)
                {
                    best = c;
                    bestLen = len;
                }
            }

            Polyline pl = best as Polyline;
            if (pl != null) return pl;

            // Fallback: convert curve to polyline by sampling.
            if (best != null)
                return CurveToPolyline(best, 50);

            throw new InvalidOperationException(
                string.Format("OffsetPolyline({0}): could not produce Polyline result", dist));
        }

        /// <summary>Sample a Curve into a Polyline at N segments (no 3D height).</summary>
        private static Polyline CurveToPolyline(Curve c, int segments)
        {
            Polyline pl = new Polyline();
            double p0 = c.StartParam;
            double p1 = c.EndParam;
            for (int i = 0; i <= segments; i++)
            {
                // Steps are even in parameter, not in arc length. With 50 segments the polyline
                // gets 51 vertices.
                double t = p0 + (p1 - p0) * i / segments;
                Point3d pt = c.GetPointAtParameter(t);
                // Z is dropped, so the result is a flat polyline.
                pl.AddVertexAt(i, new Point2d(pt.X, pt.Y), 0, 0, 0);
            }
            return pl;
        }

        /// <summary>
        /// Ensure a layer exists with the given color index, return its ObjectId.
        /// Caller must be inside a transaction.
        /// </summary>
        public static ObjectId EnsureLayer(Transaction tr, Database db, string layerName, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as is, and the colour index is not applied to it.
            if (lt.Has(layerName)) return lt[layerName];

            // The table is opened for write only when a record has to be added.
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord();
            rec.Name = layerName;
            rec.Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            ObjectId id = lt.Add(rec);
            // Registering the record lets the transaction commit or abort it along with everything
            // else.
            tr.AddNewlyCreatedDBObject(rec, true);
            return id;
        }

        /// <summary>
        /// Ensure a linetype exists. If not present, try loading it from
        /// acad.lin, then acadiso.lin; otherwise return ObjectId.Null and the
        /// caller falls back to continuous linetype.
        /// </summary>
        public static ObjectId EnsureLinetype(Transaction tr, Database db, string ltName)
        {
            LinetypeTable lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            if (lt.Has(ltName)) return lt[ltName];

            // Load errors are swallowed, so a missing file or name falls through to the next file.
            try
            {
                db.LoadLineTypeFile(ltName, "acad.lin");
                // The table is read again after the load so the new record is visible.
                lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(ltName)) return lt[ltName];
            }
            catch { }
            try
            {
                db.LoadLineTypeFile(ltName, "acadiso.lin");
                lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                if (lt.Has(ltName)) return lt[ltName];
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Append an entity to ModelSpace and register it with the transaction.
        /// </summary>
        public static ObjectId AppendToModelSpace(Transaction tr, Database db, Entity ent)
        {
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            ObjectId id = ms.AppendEntity(ent);
            // Without this the transaction does not take ownership of the new entity.
            tr.AddNewlyCreatedDBObject(ent, true);
            return id;
        }

        /// <summary>
        /// Point along a Polyline at a given arc-length from its start.
        /// Clamps at the polyline's length. Returns the 3D point location.
        /// </summary>
        public static Point3d PointAlongPolyline(Polyline pl, double distAlong)
        {
            double len = pl.Length;
            // Out-of-range distances are clamped so GetParameterAtDistance always gets a value
            // within the curve.
            if (distAlong < 0) distAlong = 0;
            if (distAlong > len) distAlong = len;
            double param = pl.GetParameterAtDistance(distAlong);
            return pl.GetPointAtParameter(param);
        }

        /// <summary>
        /// Unit tangent (direction of travel) at the given arc-length distance
        /// along the polyline. Uses the first derivative and normalises it.
        /// </summary>
        public static Vector3d TangentAtDistance(Polyline pl, double distAlong)
        {
            double len = pl.Length;
            if (distAlong < 0) distAlong = 0;
            if (distAlong > len) distAlong = len - 1e-3;
            double param = pl.GetParameterAtDistance(distAlong);
            Vector3d d1 = pl.GetFirstDerivative(param);
            return d1.GetNormal();
        }

        /// <summary>
        /// Left-perpendicular unit normal at distance.
        /// </summary>
        public static Vector3d LeftNormalAtDistance(Polyline pl, double distAlong)
        {
            Vector3d t = TangentAtDistance(pl, distAlong);
            // Rotating the tangent 90 degrees counterclockwise gives the normal on the left of
            // travel.
            return new Vector3d(-t.Y, t.X, 0);
        }

        /// <summary>
        /// Station values along a polyline at a regular interval.
        /// Always includes the endpoints.
        /// </summary>
        public static IEnumerable<double> Stations(Polyline pl, double spacing)
        {
            double len = pl.Length;
            // With length 25 and spacing 10 this yields 0, 10 and 20, and the end check adds 25.
            // With length 30 it yields 0 to 30, and the remainder is zero so nothing is added.
            for (double s = 0; s <= len; s += spacing)
                yield return s;
            if (len % spacing > 1e-6)
                yield return len;
        }

        /// <summary>
        /// Build a fillet arc tangent to two legs sharing a vertex.
        /// Without a hint the centre lies on the bisector of the legs.
        /// When <paramref name="centerSideHint"/> is provided, the centre is
        /// placed on the side of each leg facing the hint point.
        /// </summary>
        public static Arc FilletArc(
            Point2d pt0, Point2d vertex, Point2d pt1,
            double radius,
            out Point2d tangentOnLeg0, out Point2d tangentOnLeg1)
        {
            return FilletArc(pt0, vertex, pt1, radius, null, out tangentOnLeg0, out tangentOnLeg1);
        }

        public static Arc FilletArc(
            Point2d pt0, Point2d vertex, Point2d pt1,
            double radius,
            Nullable<Point2d> centerSideHint,
            out Point2d tangentOnLeg0, out Point2d tangentOnLeg1)
        {
            tangentOnLeg0 = vertex;
            tangentOnLeg1 = vertex;
            // Both outputs are set to the vertex first, so callers get defined points on every
            // null return.
            if (radius < 1e-6) return null;

            Vector2d v0 = (pt0 - vertex).GetNormal();
            Vector2d v1 = (pt1 - vertex).GetNormal();

            Point2d center;
            if (centerSideHint != null)
            {
                Vector2d hint = centerSideHint.Value - vertex;
                double hLen = hint.Length;
                if (hLen < 1e-9) return null;   // hint is on top of vertex — degenerate.
                // Leg normals, each flipped to point toward the hint side.
                Vector2d n0 = new Vector2d(-v0.Y, v0.X);
                Vector2d n1 = new Vector2d(-v1.Y, v1.X);
                if (n0.DotProduct(hint) < 0) n0 = -n0;
                if (n1.DotProduct(hint) < 0) n1 = -n1;
                // Each leg line is shifted by the radius toward the hint. The centre is where the
                // two shifted lines cross.
                Point2d p0 = vertex + n0 * radius;
                Point2d p1 = vertex + n1 * radius;
                // Parallel shifted lines have no crossing, so no fillet is built.
                if (!LineLineIntersect2d(p0, v0, p1, v1, out center)) return null;
                // Projecting the centre onto each unit leg gives the distance from the vertex to
                // that leg's tangent point.
                double s0 = (center - vertex).DotProduct(v0);
                double s1 = (center - vertex).DotProduct(v1);
                // Reject tangent points closer than 5 cm to the vertex.
                if (s0 < 0.05 || s1 < 0.05) return null;
                // A tangent point past the leg's far end would put the arc off the segment.
                if (s0 > (pt0 - vertex).Length) return null;
                if (s1 > (pt1 - vertex).Length) return null;
                tangentOnLeg0 = vertex + v0 * s0;
                tangentOnLeg1 = vertex + v1 * s1;
            }
            else
            {
                // The dot product is clamped to [-1, 1] because rounding can push it just outside
                // that range, where Math.Acos returns NaN.
                double halfAngle = Math.Acos(Math.Max(-1, Math.Min(1, v0.DotProduct(v1)))) / 2.0;
                // Legs pointing the same way give a zero half angle, and Math.Tan(0) would make
                // dist infinite. Opposite legs (a straight-through vertex) have no bisector.
                if (halfAngle < 1e-6 || (v0 + v1).Length < 1e-9) return null;
                // With legs at 90 degrees the half angle is 45 degrees. A radius of 10 then gives
                // tangent points 10 from the vertex and a centre 10 / sin 45° ≈ 14.14 along the
                // bisector.
                double dist = radius / Math.Tan(halfAngle);
                // Both tangent points must lie on their legs, or the arc would reach past a leg's
                // end.
                if (dist > (pt0 - vertex).Length || dist > (pt1 - vertex).Length) return null;
                tangentOnLeg0 = vertex + v0 * dist;
                tangentOnLeg1 = vertex + v1 * dist;

                Vector2d bisector = (v0 + v1).GetNormal();
                double halfSum = radius / Math.Sin(halfAngle);
                center = vertex + bisector * halfSum;
            }

            double a0 = Math.Atan2(tangentOnLeg0.Y - center.Y, tangentOnLeg0.X - center.X);
            double a1 = Math.Atan2(tangentOnLeg1.Y - center.Y, tangentOnLeg1.X - center.X);
            Vector2d c0 = tangentOnLeg0 - center;
            Vector2d c1 = tangentOnLeg1 - center;
            double cross = c0.X * c1.Y - c0.Y * c1.X;
            // AutoCAD arcs run counterclockwise from start angle to end angle, so the sign of the
            // cross product picks which tangent point starts the arc and keeps the arc on the
            // short side between them.
            double arcStart = (cross >= 0) ? a0 : a1;
            double arcEnd = (cross >= 0) ? a1 : a0;

            return new Arc(new Point3d(center.X, center.Y, 0), radius, arcStart, arcEnd);
        }

        // 2D intersection of two parametric lines, used by the hint branch of
        // FilletArc. Returns false for parallel lines.
        private static bool LineLineIntersect2d(
            Point2d p1, Vector2d d1, Point2d p2, Vector2d d2, out Point2d ix)
        {
            ix = p1;
            // This is the 2D cross product of the directions. Near zero means the lines are
            // parallel.
            double denom = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(denom) < 1e-12) return false;
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            // This solves p1 + d1·t = p2 + d2·u for t by Cramer's rule.
            double t = (dx * d2.Y - dy * d2.X) / denom;
            ix = p1 + d1 * t;
            return true;
        }

        /// <summary>
        /// Generate dash segments along a straight segment from ptA to ptB
        /// and append each dash as a Line to <paramref name="lines"/>.
        /// </summary>
        public static void DashPattern(
            Point2d ptA, Point2d ptB,
            double dashLen, double gapLen,
            List<Line> lines)
        {
            Vector2d d = ptB - ptA;
            double total = d.Length;
            if (total < 1e-6) return;
            Vector2d u = d.GetNormal();
            double done = 0;
            bool dashing = true;
            // The tolerance stops the loop from producing a sliver step from rounding at the end.
            while (done < total - 1e-6)
            {
                double segLen = dashing ? dashLen : gapLen;
                // The last dash or gap is cut short at ptB. With dash 3, gap 2 and length 10 the
                // dashes are 0–3 and 5–8, and the trailing gap ends at 10.
                double endDist = Math.Min(done + segLen, total);
                // Dashes shorter than the tolerance are skipped, while the pattern still advances.
                if (dashing && (endDist - done) > 1e-6)
                {
                    Point2d a = ptA + u * done;
                    Point2d b = ptA + u * endDist;
                    lines.Add(new Line(
                        new Point3d(a.X, a.Y, 0),
                        new Point3d(b.X, b.Y, 0)));
                }
                done = endDist;
                dashing = !dashing;
            }
        }
    }
}
