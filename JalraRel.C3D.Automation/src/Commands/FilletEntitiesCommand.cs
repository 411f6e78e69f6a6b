/*
 * Fillets two existing curves, named by hex handle in a JSON request, with a tangent arc of a
 * given radius, and optionally trims or extends both curves so they end at the arc. Run parses the
 * request, locks the document and opens one transaction, then calls TryFilletInTransaction, which
 * resolves both curves, finds their meeting point (FindCorner), decides which side of each curve
 * is kept (Analyse), checks the angle and the leg lengths, and computes the tangent points and
 * centre. When a junction point is supplied that last step goes to CurbReturnCornerSolver;
 * otherwise the angle bisector is used. BuildArc then draws the arc, ApplyToTangent edits each
 * leg, and the arc is appended to model space. Every failure comes back as a FilletResult with
 * Success false and a message, which Run turns into error JSON through Err without committing.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Roads;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class FilletEntitiesCommand
    {
        /// <summary>
        /// Slack allowed when comparing the needed tangent offset with the shorter leg's available
        /// length, so an offset that exceeds it by rounding alone still passes.
        /// </summary>
        private const double Tol = 1e-6;

        /// <summary>
        /// Always returns a JSON string: either the success payload built below or an Err object
        /// with success false.
        /// </summary>
        public static string Run(Autodesk.AutoCAD.ApplicationServices.Document doc, Database db, PipeRequest req)
        {
            // Parsed Data wins over RawJson; if both are null an empty object is used, and the
            // handle check below then rejects the request.
            var data = req.Data ?? JObject.Parse(req.RawJson ?? "{}");
            string handleA = data["handleA"]?.ToString()?.Trim();
            string handleB = data["handleB"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(handleA) || string.IsNullOrWhiteSpace(handleB))
                return Err("handleA and handleB are required (hex handles of two curves).");

            // radiusM takes precedence over radius; with neither key present the radius is 0 and
            // is rejected on the next line.
            double radius = data["radiusM"] != null ? data["radiusM"].Value<double>()
                          : data["radius"] != null ? data["radius"].Value<double>() : 0;
            if (radius <= 0) return Err("radiusM must be greater than 0.");

            bool preview = data["preview"] != null && data["preview"].Value<bool>();
            // preview defaults to false when the key is absent, trim to true.
            bool trim    = data["trim"]    == null || data["trim"].Value<bool>();   // trim by default
            string arcLayer = data["arcLayer"]?.ToString();

            // Optional XY point with Z forced to 0; FindCorner uses it to choose among several
            // intersections and to reject a corner that lies too far from it.
            Point3d? hint = null;
            if (data["cornerX"] != null && data["cornerY"] != null)
                hint = new Point3d(data["cornerX"].Value<double>(), data["cornerY"].Value<double>(), 0);

            Point3d? preferOutsideCorner = null;
            // The first of the three keys that holds a JSON object is used; it is ignored unless
            // it has both x and y.
            var pref = data["preferOutsideCorner"] as JObject ?? data["preferNearPoint"] as JObject ?? data["nearSidePoint"] as JObject;
            if (pref != null && pref["x"] != null && pref["y"] != null)
                preferOutsideCorner = new Point3d(pref["x"].Value<double>(), pref["y"].Value<double>(), 0);

            Point3d? junctionIp = null;
            // A usable junction point switches TryFilletInTransaction from the bisector
            // construction to CurbReturnCornerSolver.
            var ipObj = data["junctionPoint"] as JObject ?? data["ip"] as JObject ?? data["centerPoint"] as JObject;
            if (ipObj != null && ipObj["x"] != null && ipObj["y"] != null)
                junctionIp = new Point3d(ipObj["x"].Value<double>(), ipObj["y"].Value<double>(), 0);

            // Everything happens inside one locked transaction; leaving the using block without
            // Commit discards every change, which is how preview and failure returns leave the
            // drawing as it was.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                FilletResult result = TryFilletInTransaction(tr, db, handleA, handleB, radius, hint, trim, arcLayer, preview, junctionIp, preferOutsideCorner);
                // Returning here skips Commit, so a leg already edited before a later step failed
                // is rolled back too.
                if (!result.Success) return Err(result.Message ?? "Fillet failed.");

                var payload = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["success"]       = true,
                    ["action"]        = "fillet_entities",
                    ["preview"]       = preview,
                    ["handleA"]       = handleA,
                    ["handleB"]       = handleB,
                    ["radiusM"]       = radius,
                    ["cornerVertex"]  = new { x = result.Vertex.X,   y = result.Vertex.Y },
                    ["cornerFromExtension"] = result.ViaExtension,
                    ["tangentA"]      = new { x = result.TangentA.X, y = result.TangentA.Y },
                    ["tangentB"]      = new { x = result.TangentB.X, y = result.TangentB.Y },
                    ["arcCenter"]     = new { x = result.Center.X,   y = result.Center.Y },
                    ["arcLayer"]      = result.Layer,
                    ["trimmed"]       = result.Trimmed,
                    ["centerOutside"] = result.CenterOutside,
                };
                // The optional input points are echoed in the payload only when they were
                // supplied.
                if (preferOutsideCorner.HasValue)
                    payload["preferOutsideCorner"] = new { x = preferOutsideCorner.Value.X, y = preferOutsideCorner.Value.Y };
                if (junctionIp.HasValue)
                    payload["junctionPoint"] = new { x = junctionIp.Value.X, y = junctionIp.Value.Y };

                if (preview)
                {
                    payload["message"] = "Preview only — nothing was modified.";
                    // Transaction disposes and rolls back automatically.
                    return JsonConvert.SerializeObject(payload);
                }

                // The commit runs only for a successful non-preview fillet; the arc handle is
                // added afterwards, so preview payloads never carry arcHandle.
                tr.Commit();
                GraphicsRefresh.AfterEntityEdit(doc, req);
                payload["arcHandle"] = result.ArcHandle;
                return JsonConvert.SerializeObject(payload);
            }
        }

        /// <summary>
        /// Core fillet logic — inside an open transaction, committing is the caller's job.
        /// </summary>
        public static FilletResult TryFilletInTransaction(Transaction tr, Database db,
            string handleA, string handleB, double radius, Point3d? cornerHint, bool trim,
            string arcLayer, bool preview = false, Point3d? junctionIp = null, Point3d? preferOutsideCorner = null)
        {
            // Starts as a failure; each early return below fills in Message and returns this
            // instance.
            var result = new FilletResult { Success = false };

            // Repeats Run's checks because this method is public and can be called with its own
            // arguments.
            if (string.IsNullOrWhiteSpace(handleA) || string.IsNullOrWhiteSpace(handleB))
            { result.Message = "handleA and handleB are required."; return result; }
            if (radius <= 0) { result.Message = "radiusM must be greater than 0."; return result; }

            string errA, errB;
            // In preview both curves are opened ForRead; otherwise ForWrite, which ApplyToTangent
            // needs to edit them.
            Curve curveA = Resolve(tr, db, handleA, preview, out errA);
            if (curveA == null) { result.Message = errA; return result; }
            Curve curveB = Resolve(tr, db, handleB, preview, out errB);
            if (curveB == null) { result.Message = errB; return result; }

            Point3d vertex;
            bool viaExtension;
            if (!FindCorner(curveA, curveB, cornerHint, out vertex, out viaExtension))
            {
                result.Message = "The two curves neither cross nor meet when extended — they may be " +
                                 "parallel. Check that both handles are the band lines meeting at this corner.";
                return result;
            }

            Leg legA, legB;
            try { legA = Analyse(curveA, vertex); legB = Analyse(curveB, vertex); }
            catch (Exception ex) { result.Message = "Could not evaluate corner geometry: " + ex.Message; return result; }

            // Both DirIntoKeep vectors are unit vectors pointing from the vertex into the kept
            // parts, so the clamped dot product is the cosine of the interior angle; clamping
            // keeps Acos from getting a value just outside [-1, 1] after rounding and returning
            // NaN.
            double cosAng = System.Math.Max(-1, System.Math.Min(1, legA.DirIntoKeep.DotProduct(legB.DirIntoKeep)));
            double angle = System.Math.Acos(cosAng);
            double angleDeg = angle * 180.0 / System.Math.PI;

            // The bounds 0.0873 and 3.0543 rad are about 5° and 175°; outside them the tangent
            // offset below becomes extremely large or extremely small.
            if (angle < 0.0873)
            { result.Message = $"Legs are nearly parallel at the corner ({angleDeg:F1}°) — no corner to fillet."; return result; }
            if (angle > 3.0543)
            { result.Message = $"Legs are nearly collinear at the corner ({angleDeg:F1}°) — no corner to fillet."; return result; }

            // Tangent offset from the vertex is r / tan(θ/2): at 90° with r = 10 it is 10 m, at
            // 60° it is about 17.32 m.
            double tanLen = System.Math.Tan(angle / 2.0);
            double offset = radius / tanLen;
            double available = System.Math.Min(legA.AvailableLen, legB.AvailableLen);

            // If the shorter leg cannot supply the offset the fillet is refused, and the largest
            // fitting radius is reported as available × tan(θ/2); for example, an 8 m leg at 90°
            // allows at most 8 m.
            if (offset > available + Tol)
            {
                double maxR = available * tanLen;
                result.Message = $"Radius {radius:F2} m needs {offset:F2} m of tangent length on each leg, " +
                                 $"but the shorter leg only offers {available:F2} m. " +
                                 $"Maximum radius that fits this corner is {maxR:F2} m.";
                return result;
            }

            bool centerOutside = false;
            Point3d tangentA;
            Point3d tangentB;
            Point3d center;
            // This offset check has already run for both branches, even though the solver branch
            // takes its tangent points from the solver.
            if (junctionIp.HasValue)
            {
                // When no outside-corner point is passed, the solver derives one from the vertex
                // and the junction point; any point within 0.5 of the junction point is refused.
                Point3d preferOut = preferOutsideCorner ?? CurbReturnCornerSolver.OutsideCornerHint(vertex, junctionIp.Value);
                if (preferOut.DistanceTo(junctionIp.Value) < 0.5)
                {
                    result.Message = "preferOutsideCorner/preferNearPoint must not be the IP — pass the outer-corner mirror (or omit and the solver will compute it).";
                    return result;
                }

                var road = CurbReturnCornerSolver.SolveSimpleRadius(
                    vertex, legA.DirIntoKeep, legB.DirIntoKeep, radius,
                    junctionIp.Value, preferOut);
                if (!road.Success)
                {
                    result.Message = road.RejectReason ?? "Curb-return solver rejected this fillet (likely reverse / wrong pair).";
                    return result;
                }
                tangentA = road.TangentSource;
                tangentB = road.TangentDest;
                center = road.Center;
                centerOutside = road.CenterOutside;
            }
            else
            {
                // Each tangent point lies one offset along its kept leg from the vertex, which
                // makes both equally far from the corner.
                tangentA = vertex + legA.DirIntoKeep * offset;
                tangentB = vertex + legB.DirIntoKeep * offset;
                var bisector = (legA.DirIntoKeep + legB.DirIntoKeep).GetNormal();
                double centerDist = radius / System.Math.Sin(angle / 2.0);
                // Moving along the summed leg directions puts the centre between the kept legs,
                // r from each (so the arc meets both tangent points), and centerOutside reports
                // that as true for this branch. For example, at 90° with r = 10 the centre is
                // about 14.14 m from the vertex.
                center = vertex + bisector * centerDist;
                centerOutside = true;
            }

            // BuildArc receives the centre and tangent points from whichever branch ran above.
            Arc arc = BuildArc(center, radius, tangentA, tangentB);
            // An empty arcLayer falls back to the layer of the first curve.
            string layer = string.IsNullOrWhiteSpace(arcLayer) ? curveA.Layer : arcLayer;

            // In preview the arc is never added to the database, so it is disposed here, and the
            // result reports Trimmed false and carries no ArcHandle.
            if (preview)
            {
                arc.Dispose();
                return new FilletResult
                {
                    Success = true, Message = "Preview only",
                    Layer = layer, RadiusM = radius,
                    Vertex = vertex, TangentA = tangentA, TangentB = tangentB, Center = center,
                    ViaExtension = viaExtension, Trimmed = false, CenterOutside = centerOutside,
                };
            }

            // Leg A is edited before leg B; if leg B throws, leg A's edit remains in the open
            // transaction until the caller discards it, as Run does by not committing.
            if (trim)
            {
                try
                {
                    ApplyToTangent(legA, tangentA);
                    ApplyToTangent(legB, tangentB);
                }
                catch (Exception ex)
                {
                    arc.Dispose();
                    result.Message = "Fillet geometry is valid but trimming failed: " + ex.Message;
                    return result;
                }
            }

            // The layer is created if needed before the arc is assigned to it.
            RoadGeomHelper.EnsureLayer(tr, db, layer, 3);
            arc.Layer = layer;
            arc.ColorIndex = 256; // ByLayer

            // The returned ObjectId supplies the handle reported as ArcHandle.
            ObjectId arcId = RoadGeomHelper.AppendToModelSpace(tr, db, arc);

            return new FilletResult
            {
                Success = true, ArcHandle = arcId.Handle.ToString(),
                Layer = layer, RadiusM = radius,
                Vertex = vertex, TangentA = tangentA, TangentB = tangentB, Center = center,
                ViaExtension = viaExtension, Trimmed = trim, CenterOutside = centerOutside,
            };
        }

        // ----------------------------------------------------------------------
        // Corner detection
        // ----------------------------------------------------------------------

        private static bool FindCorner(Curve a, Curve b, Point3d? hint, out Point3d vertex, out bool viaExtension)
        {
            // Defaults that the out parameters hold whenever false is returned.
            vertex = Point3d.Origin;
            viaExtension = false;

            var pts = new Point3dCollection();
            // First looks for real crossings on both curves; exceptions from IntersectWith are
            // swallowed and treated as no points.
            try { a.IntersectWith(b, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero); }
            catch { /* collinear overlap etc. — handled below */ }

            if (pts.Count == 0)
            {
                // Only when the curves do not actually cross are both extended; viaExtension is
                // true only if the extension produced a point.
                try { a.IntersectWith(b, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero); }
                catch { }
                viaExtension = pts.Count > 0;
            }

            // Parallel lines extended never meet — those come back with no points.
            if (pts.Count == 0) return false;

            // Without a hint the first intersection is used; with one, the intersection nearest to
            // it in plan wins.
            Point3d best = pts[0];
            if (hint.HasValue)
            {
                double bestDist = double.MaxValue;
                foreach (Point3d p in pts)
                {
                    // The candidate's Z is dropped and the hint's Z is 0, so the distance is
                    // measured in XY only.
                    double d = hint.Value.DistanceTo(new Point3d(p.X, p.Y, 0));
                    if (d < bestDist) { bestDist = d; best = p; }
                }
                // A hint more than 18 units from every intersection makes the corner search fail,
                // even when intersections exist.
                if (bestDist > 18.0) return false; // hint is nowhere near this intersection
            }

            // The vertex is flattened to Z 0, as are all later points derived from it.
            vertex = new Point3d(best.X, best.Y, 0);
            return true;
        }

        // ----------------------------------------------------------------------
        // Leg analysis
        // ----------------------------------------------------------------------

        private sealed class Leg
        {
            public Curve Curve;
            public bool KeepStartSide;       // true → keep the start side, move the end
            public Vector3d DirIntoKeep;     // unit vector from vertex towards the kept portion
            public double AvailableLen;      // tangent length the kept portion offers, measured from the vertex
            public bool NeedsExtension;      // vertex lies beyond an end — portion into corner is new geometry

            /// <summary>
            /// action is "trim" when the tangent point lies on the drawn curve within 0.0001 and
            /// "extend" otherwise; availableLenM is rounded to three decimals.
            /// </summary>
            public object Describe(Point3d tangent)
            {
                bool onCurve = Curve.GetClosestPointTo(tangent, false).DistanceTo(tangent) < 0.0001;
                return new
                {
                    handle = Curve.Handle.ToString(),
                    layer = Curve.Layer,
                    side = KeepStartSide ? "start" : "end",
                    action = onCurve ? "trim" : "extend",
                    availableLenM = System.Math.Round(AvailableLen, 3),
                };
            }
        }

        /// <summary>
        /// Decides which side of the curve the fillet keeps and how much length that side offers
        /// from the vertex; it can throw, and the caller reports that as a geometry failure.
        /// </summary>
        private static Leg Analyse(Curve curve, Point3d vertex)
        {
            // Total curve length, taken as the distance along the curve at its end parameter.
            double space = curve.GetDistanceAtParameter(curve.EndParam);
            // Closest point without extending the curve, flattened so that onPath compares
            // positions in plan only.
            Point3d closest = curve.GetClosestPointTo(vertex, false);
            closest = new Point3d(closest.X, closest.Y, 0);
            bool onPath = closest.DistanceTo(vertex) < 0.0001;

            // Position along the curve and the unit plan direction of increasing parameter at the
            // closest point; tangent points from start towards end.
            double distAtClosest = curve.GetDistAtPoint(curve.GetClosestPointTo(vertex, false));
            double p = curve.GetParameterAtPoint(curve.GetClosestPointTo(vertex, false));
            Vector3d tangent = curve.GetFirstDerivative(p);
            tangent = new Vector3d(tangent.X, tangent.Y, 0).GetNormal();

            if (onPath)
            {
                // Vertex lies on the drawn curve: the kept portion is whichever side has
                // more of the curve to supply the tangent length.
                bool startLonger = distAtClosest >= (space - distAtClosest);
                return new Leg
                {
                    Curve = curve,
                    KeepStartSide = startLonger,
                    DirIntoKeep = startLonger ? -tangent : tangent,
                    AvailableLen = startLonger ? distAtClosest : (space - distAtClosest),
                    NeedsExtension = false,
                };
            }

            // Vertex lies beyond one end: the kept portion is the drawn curve plus the
            // missing segment from its nearer end to the vertex.
            bool keepStart = distAtClosest > space / 2.0;
            // The direction is flipped if needed so it always runs from the vertex towards the
            // drawn curve.
            Vector3d dir = keepStart ? -tangent : tangent;
            if (dir.DotProduct(closest - vertex) < 0) dir = -dir;   // point from the vertex into the curve

            // Available length is the whole curve plus the gap to the vertex: a 50 m curve 3 m
            // from the vertex offers 53 m.
            return new Leg
            {
                Curve = curve,
                KeepStartSide = keepStart,
                DirIntoKeep = dir.GetNormal(),
                AvailableLen = space + vertex.DistanceTo(closest),
                NeedsExtension = true,
            };
        }

        // ----------------------------------------------------------------------
        // Trim — endpoint editing, never Curve.Length.
        // ----------------------------------------------------------------------

        /// <summary>
        /// Moves <paramref name="leg"/>'s free end onto <paramref name="tangentPoint"/>.
        /// Line → <c>EndPoint</c>/<c>StartPoint</c>; Polyline → split at the tangent point when it
        /// lies on the curve, otherwise add the tangent point as a new end vertex.
        /// Supported entity types are Line and Polyline.
        /// </summary>
        private static void ApplyToTangent(Leg leg, Point3d tangentPoint)
        {
            // The tangent point is flattened before it is compared with or written into the curve.
            var pt = new Point3d(tangentPoint.X, tangentPoint.Y, 0);

            if (leg.Curve is Line line)
            {
                // Keeping the start side means the end point moves onto the tangent point, and
                // vice versa; this works both for shortening and for lengthening a line.
                if (leg.KeepStartSide)
                    line.EndPoint = pt;
                else
                    line.StartPoint = pt;
                return;
            }

            // Any other curve type throws here; the caller catches it and reports that trimming
            // failed.
            if (!(leg.Curve is Polyline poly))
                throw new InvalidOperationException(leg.Curve.GetType().Name + " is not supported — fillet needs a Line or Polyline.");

            // Same 0.0001 tolerance as Analyse uses to decide whether a point lies on the drawn
            // curve.
            bool onPath = poly.GetClosestPointTo(pt, false).DistanceTo(pt) < 0.0001;

            if (onPath)
            {
                // Tangent point sits on the polyline: split there and keep the side
                // the caller asked for.
                DBObjectCollection pieces;
                try
                {
                    // Splits at the projection of the tangent point onto the polyline, so the
                    // split lies exactly on it.
                    pieces = poly.GetSplitCurves(new Point3dCollection { poly.GetClosestPointTo(pt, false) });
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("split failed — " + ex.Message);
                }
                try
                {
                    if (pieces == null || pieces.Count == 0) throw new InvalidOperationException("split produced no pieces");
                    // The first piece holds the start side and the last piece the end side.
                    DBObject keep = leg.KeepStartSide ? pieces[0] : pieces[pieces.Count - 1];
                    if (!(keep is Polyline kept)) throw new InvalidOperationException("split did not produce a polyline");
                    // Copying into the existing polyline keeps the original entity and its handle
                    // instead of adding a new one.
                    CopyVerticesInto(kept, poly);
                }
                finally
                {
                    // The split pieces never join the database, so all of them are disposed
                    // whether or not copying succeeded.
                    if (pieces != null)
                        foreach (DBObject d in pieces) d.Dispose();
                }
                return;
            }

            // Tangent point lies beyond an end — extend the polyline with a new end vertex.
            poly.AddVertexAt(leg.KeepStartSide ? poly.NumberOfVertices : 0, new Point2d(pt.X, pt.Y), 0, 0, 0);
        }

        /// <summary>
        /// Replaces <paramref name="dst"/>'s geometry with <paramref name="src"/>'s, preserving
        /// per-vertex bulges. Used only by the split path above: GetSplitCurves hands back
        /// independent polylines rather than mutating the original in place.
        /// </summary>
        private static void CopyVerticesInto(Polyline src, Polyline dst)
        {
            // Fewer than two vertices would not form a usable leg, so this throws and the caller
            // reports that trimming failed.
            int n = src.NumberOfVertices;
            if (n < 2) throw new InvalidOperationException("trimmed polyline would have fewer than 2 vertices");

            // Points and bulges are gathered first, then written into dst; start and end widths
            // are written as 0.
            var pts = new System.Collections.Generic.List<Point2d>(n);
            var bulges = new System.Collections.Generic.List<double>(n);
            for (int i = 0; i < n; i++)
            {
                pts.Add(src.GetPoint2dAt(i));
                bulges.Add(src.GetBulgeAt(i));
            }

            while (dst.NumberOfVertices > 1) dst.RemoveVertexAt(dst.NumberOfVertices - 1);
            // After the removal loop one vertex remains; it is overwritten with the first source
            // point, and the rest are appended in order.
            dst.SetPointAt(0, pts[0]);
            dst.SetBulgeAt(0, bulges[0]);
            for (int i = 1; i < n; i++) dst.AddVertexAt(i, pts[i], bulges[i], 0, 0);
        }
        // ----------------------------------------------------------------------
        // Arc construction — always counter-clockwise over the shorter sweep
        // ----------------------------------------------------------------------

        private static Arc BuildArc(Point3d center, double radius, Point3d ta, Point3d tb)
        {
            // Polar angles of the two tangent points seen from the centre.
            double a1 = System.Math.Atan2(ta.Y - center.Y, ta.X - center.X);
            double a2 = System.Math.Atan2(tb.Y - center.Y, tb.X - center.X);

            // CCW sweep from a1 to a2 in [0, 2π).
            double sweep = a2 - a1;
            while (sweep < 0) sweep += 2.0 * System.Math.PI;

            // Arcs run counter-clockwise from start to end angle, so swapping the angles when the
            // sweep exceeds π still gives the shorter arc: a1 = 10°, a2 = 350° sweeps 340°, so the
            // arc runs from 350° to 10°, covering 20°.
            return sweep <= System.Math.PI
                ? new Arc(center, radius, a1, a2)
                : new Arc(center, radius, a2, a1);   // reversed ⇒ same chord, the other way round
        }

        // ----------------------------------------------------------------------
        // Resolve
        // ----------------------------------------------------------------------

        private static Curve Resolve(Transaction tr, Database db, string handleHex, bool readOnly, out string error)
        {
            error = null;
            // The handle must parse as a hexadecimal number, otherwise an error message is set and
            // null is returned.
            if (!long.TryParse(handleHex, System.Globalization.NumberStyles.HexNumber, null, out long h))
            { error = $"'{handleHex}' is not a valid hex handle."; return null; }

            ObjectId id;
            // An unknown handle makes GetObjectId throw, which is reported with the active
            // drawing's file name.
            try { id = db.GetObjectId(false, new Handle(h), 0); }
            catch
            {
                error = $"Handle {handleHex} does not exist in the active drawing " +
                        $"('{System.IO.Path.GetFileName(db.Filename ?? "")}'). " +
                        "Check that the drawing holding this geometry is the active one.";
                return null;
            }
            if (!id.IsValid) { error = $"Handle {handleHex} was not found in the drawing."; return null; }

            // Preview opens the entity ForRead so that nothing is opened for writing.
            var ent = tr.GetObject(id, readOnly ? OpenMode.ForRead : OpenMode.ForWrite) as Entity;
            if (ent == null || ent.IsErased) { error = $"Handle {handleHex} is erased or not an entity."; return null; }

            // Any Curve is accepted here; the Line or Polyline restriction applies only later,
            // when trimming.
            if (ent is Curve c) return c;
            error = $"Handle {handleHex} is a {ent.GetType().Name}, not a curve that can be filleted.";
            return null;
        }

        /// <summary>
        /// Error JSON uses the same action name as the success payload, so callers can match both.
        /// </summary>
        private static string Err(string msg) =>
            JsonConvert.SerializeObject(new { success = false, action = "fillet_entities", message = msg });

        /// <summary>
        /// Carries the outcome between TryFilletInTransaction and its caller; on failure only
        /// Message is meaningful, and ArcHandle is set only after an arc has been appended.
        /// </summary>
        public sealed class FilletResult
        {
            public bool Success;
            public string Message;
            public string ArcHandle;
            public string Layer;
            public double RadiusM;
            public Point3d Vertex;
            public Point3d TangentA;
            public Point3d TangentB;
            public Point3d Center;
            public bool Trimmed;
            public bool ViaExtension;
            public bool CenterOutside;
        }
    }
}
