/*
 * Takes a JSON request naming two drawn curves by hex handle and joins them with a tangent arc of
 * a given radius, optionally trimming or extending each curve to the arc's end. FilletFromJson
 * reads and defaults the request fields, locks the document and opens one transaction, then hands
 * everything to ComputeFillet. ComputeFillet opens both curves, finds their corner with
 * FindCorner, measures each leg with GetCornerLeg, and checks the angle and radius. It places the
 * tangent points either along the bisector or through the curb-return solver, then builds the arc,
 * reshapes the legs and appends the arc. Only FilletFromJson commits, and only outside preview, so
 * any failure or preview leaves the drawing unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlignmentExport;

namespace ProfileTools
{
    /// <summary>
    /// Fillets two drawn CURVES into a tangent <c>Arc</c>, trimming/extending each one back to the
    /// tangent point.
    ///
    /// Geometry: an actual crossing of the two curves is preferred; when there is none, the corner is
    /// where they meet once both are extended. A leg whose curve reaches the corner is trimmed back to
    /// the tangent point; a leg that stops short of it is extended. Radius must fit both legs
    /// (tangent length T = R·cot(φ/2)).
    ///
    /// Input: handleA, handleB (hex), radiusM &gt; 0, preview (default false), trim (default true),
    /// arcLayer, cornerX/cornerY (optional pick aid for the corner), preferOutsideCorner and
    /// junctionPoint {x,y} (optional curb-return solve).
    /// </summary>
    internal static class FilletCommands
    {
        private const double Tolerance = 1e-06;

        /// <summary>Tool <c>fillet_entities</c> — handles from the active drawing.</summary>
        public static string FilletFromJson(Document aDoc, Database aDb, PipeRequest aRequest)
        {
            // A request with neither parsed data nor raw JSON becomes an empty object, which then
            // fails the handle check below.
            JObject body = aRequest.Data ?? JObject.Parse(aRequest.GetRawJson() ?? "{}");
            string hA = body["handleA"]?.ToString()?.Trim();
            string hB = body["handleB"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(hA) || string.IsNullOrWhiteSpace(hB))
            {
                return Fail("handleA and handleB are required (hex handles of two curves).");
            }
            // radiusM takes precedence over the radius alias; when both are absent the radius is 0
            // and is rejected just below.
            double radius = body["radiusM"] != null
                ? body["radiusM"].Value<double>()
                : body["radius"] != null ? body["radius"].Value<double>() : 0;
            if (radius <= 0)
            {
                return Fail("radiusM must be greater than 0.");
            }
            // preview is off unless sent as true, while trim is on unless sent as false.
            bool preview = body["preview"] != null && body["preview"].Value<bool>();
            bool trim = body["trim"] == null || body["trim"].Value<bool>();
            string arcLayer = body["arcLayer"]?.ToString();
            Point3d? corner = null;
            // Both coordinates are needed for the pick aid, and its Z is forced to 0 to match the
            // flattened corners that FindCorner produces.
            if (body["cornerX"] != null && body["cornerY"] != null)
            {
                corner = new Point3d(
                    body["cornerX"].Value<double>(),
                    body["cornerY"].Value<double>(),
                    0);
            }
            Point3d? preferOutsideCorner = null;
            // The aliases are tried in the order shown, and only the first that is a JSON object
            // is used; a value without both x and y is ignored.
            JObject preferObject = body["preferOutsideCorner"] as JObject ?? body["preferNearPoint"] as JObject ?? body["nearSidePoint"] as JObject;
            if (preferObject != null && preferObject["x"] != null && preferObject["y"] != null)
            {
                preferOutsideCorner = new Point3d(preferObject["x"].Value<double>(), preferObject["y"].Value<double>(), 0);
            }

            Point3d? junctionPoint = null;
            JObject junctionObject = body["junctionPoint"] as JObject ?? body["ip"] as JObject ?? body["centerPoint"] as JObject;
            if (junctionObject != null && junctionObject["x"] != null && junctionObject["y"] != null)
            {
                junctionPoint = new Point3d(junctionObject["x"].Value<double>(), junctionObject["y"].Value<double>(), 0);
            }
            // The lock spans the whole transaction, because AutoCAD requires a locked document to
            // write to a drawing from outside a command.
            using (aDoc.LockDocument())
            {
                using (Transaction transaction = aDb.TransactionManager.StartTransaction())
                {
                    // Failures inside ComputeFillet return before Commit, so disposing the
                    // transaction rolls back any trim already applied to the first leg.
                    FilletResult result = ComputeFillet(transaction, aDb, hA, hB, radius, corner, trim, arcLayer, preview, junctionPoint, preferOutsideCorner);
                    if (!result.Succeeded)
                    {
                        return Fail(result.Error ?? "Fillet failed.");
                    }
                    // The points are reported in XY only; the corner and tangent points carry Z =
                    // 0 by construction.
                    Dictionary<string, object> response = new Dictionary<string, object>
                    {
                        ["success"] = true,
                        ["action"] = "fillet_entities",
                        ["preview"] = preview,
                        ["handleA"] = hA,
                        ["handleB"] = hB,
                        ["radiusM"] = radius,
                        ["cornerVertex"] = new RoundedPoint<double, double>(result.CornerPoint.X, result.CornerPoint.Y),
                        ["cornerFromExtension"] = result.CornerFromExtension,
                        ["tangentA"] = new RoundedPoint<double, double>(result.TangentA.X, result.TangentA.Y),
                        ["tangentB"] = new RoundedPoint<double, double>(result.TangentB.X, result.TangentB.Y),
                        ["arcCenter"] = new RoundedPoint<double, double>(result.ArcCenter.X, result.ArcCenter.Y),
                        ["arcLayer"] = result.ArcLayer,
                        ["trimmed"] = result.Trimmed,
                        ["centerOutside"] = result.CenterOutside
                    };
                    if (preferOutsideCorner.HasValue)
                    {
                        response["preferOutsideCorner"] = new RoundedPoint<double, double>(preferOutsideCorner.Value.X, preferOutsideCorner.Value.Y);
                    }

                    if (junctionPoint.HasValue)
                    {
                        response["junctionPoint"] = new RoundedPoint<double, double>(junctionPoint.Value.X, junctionPoint.Value.Y);
                    }

                    // Returning here disposes the transaction without committing. In preview the
                    // curves were opened read-only and the arc was never added, so nothing needs
                    // undoing.
                    if (preview)
                    {
                        response["message"] = "Preview only — nothing was modified.";
                        return JsonConvert.SerializeObject(response);
                    }
                    // The regen runs only after the commit, so the view shows the committed arc
                    // and legs.
                    transaction.Commit();
                    ViewRegen.RegenIfNeeded(aDoc, aRequest);
                    // The arc handle is added only on this path, because in preview no arc exists
                    // in the database.
                    response["arcHandle"] = result.ArcHandle;
                    return JsonConvert.SerializeObject(response);
                }
            }
        }

        /// <summary>
        /// Fillet two open curves. With <paramref name="aJunctionPoint"/> the tangent points come from the
        /// curb-return solver (using <paramref name="aPreferOutsideCorner"/>, or the junction mirrored through
        /// the corner); otherwise they are measured along both legs from the corner.
        /// </summary>
        public static FilletResult ComputeFillet(
            Transaction aTr,
            Database aDb,
            string aHandleA,
            string aHandleB,
            double aRadius,
            Point3d? aCorner,
            bool aTrim,
            string aArcLayer,
            bool aPreview = false,
            Point3d? aJunctionPoint = null,
            Point3d? aPreferOutsideCorner = null)
        {
            FilletResult result = new FilletResult
            {
                Succeeded = false
            };
            if (string.IsNullOrWhiteSpace(aHandleA) || string.IsNullOrWhiteSpace(aHandleB))
            {
                result.Error = "handleA and handleB are required.";
                return result;
            }
            if (aRadius <= 0)
            {
                result.Error = "radiusM must be greater than 0.";
                return result;
            }
            // Curves are opened read-only in preview and for write otherwise, because TrimOrExtend
            // later modifies them in place.
            Curve curveA = GetCurve(aTr, aDb, aHandleA, aPreview, out var errorA);
            if (curveA == null)
            {
                result.Error = errorA;
                return result;
            }
            Curve curveB = GetCurve(aTr, aDb, aHandleB, aPreview, out string errorB);
            if (curveB == null)
            {
                result.Error = errorB;
                return result;
            }
            // The corner is flattened to Z = 0, and fromExtension records whether it came only
            // from extending the curves.
            if (!FindCorner(curveA, curveB, aCorner, out var ip, out var fromExtension))
            {
                result.Error = "The two curves neither cross nor meet when extended — they may be parallel. "
                    + "Check that both handles are the band lines meeting at this corner.";
                return result;
            }
            CornerLeg legA, legB;
            // Curve evaluation in GetCornerLeg can throw on unusual geometry; that becomes an
            // error result rather than escaping to the caller.
            try
            {
                legA = GetCornerLeg(curveA, ip);
                legB = GetCornerLeg(curveB, ip);
            }
            catch (System.Exception ex)
            {
                result.Error = "Could not evaluate corner geometry: " + ex.Message;
                return result;
            }
            // Both leg directions are unit vectors pointing away from the corner, so their dot
            // product is the cosine of the corner angle φ. The clamp keeps rounding drift out of
            // the domain of Acos.
            double cos = legA.Direction.DotProduct(legB.Direction);
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            double angle = Math.Acos(cos);
            double angleDeg = angle * 180.0 / Math.PI;
            // 0.0873 rad is about 5° and 3.0543 rad about 175°. Outside this band, tan(φ/2)
            // approaches 0 or infinity and the tangent length explodes or vanishes.
            if (angle < 0.0873)
            {
                result.Error = $"Legs are nearly parallel at the corner ({angleDeg:F1}°) — no corner to fillet.";
                return result;
            }
            if (angle > 3.0543)
            {
                result.Error = $"Legs are nearly collinear at the corner ({angleDeg:F1}°) — no corner to fillet.";
                return result;
            }
            // Tangent length T = R / tan(φ/2). Example: φ = 90° and R = 5 give T = 5. The same T
            // is needed on both legs, so the shorter leg limits it.
            double tanHalf = Math.Tan(angle / 2.0);
            double tangentLength = aRadius / tanHalf;
            double available = Math.Min(legA.TangentLength, legB.TangentLength);
            if (tangentLength > available + 1e-06)
            {
                // The limit inverts the formula, R = T·tan(φ/2). Example: a shorter leg of 4 at φ
                // = 90° allows at most R = 4.
                var maxRadius = available * tanHalf;
                result.Error =
                    $"Radius {aRadius:F2} m needs {tangentLength:F2} m of tangent length on each leg, " +
                    $"but the shorter leg only offers {available:F2} m. " +
                    $"Maximum radius that fits this corner is {(maxRadius):F2} m.";
                return result;
            }
            Point3d tangentA;
            Point3d tangentB;
            Point3d center;
            bool centerOutside = false;
            if (aJunctionPoint.HasValue)
            {
                // Without an explicit outside-corner hint, the solver's Reflect helper derives one
                // from the corner and the junction point.
                Point3d outsideCorner = aPreferOutsideCorner ?? CurbReturns.Reflect(ip, aJunctionPoint.Value);
                // A hint within 0.5 of the junction point is rejected, because it would give the
                // solver no side to choose.
                if (outsideCorner.DistanceTo(aJunctionPoint.Value) < 0.5)
                {
                    result.Error =
                        "preferOutsideCorner/preferNearPoint must not be the IP — pass the outer-corner mirror " +
                        "(or omit and the solver will compute it).";
                    return result;
                }
                var curbReturn =
                    CurbReturns.ComputeCurbReturn(ip, legA.Direction, legB.Direction, aRadius, aJunctionPoint.Value, outsideCorner);
                if (!curbReturn.IsValid)
                {
                    result.Error = curbReturn.Reason ?? "Curb-return solver rejected this fillet (likely reverse / wrong pair).";
                    return result;
                }
                tangentA = curbReturn.StartPoint;
                tangentB = curbReturn.EndPoint;
                center = curbReturn.Center;
                // In this branch, centerOutside copies the solver's HasGeometry flag.
                centerOutside = curbReturn.HasGeometry;
            }
            else
            {
                // The tangent points sit T along each unit leg direction from the corner. The sum
                // of the two unit directions points along the bisector of the wedge.
                tangentA = ip + legA.Direction * tangentLength;
                tangentB = ip + legB.Direction * tangentLength;
                Vector3d normal = (legA.Direction + legB.Direction).GetNormal();
                // The center is R / sin(φ/2) from the corner along the bisector. Example: φ = 90°
                // and R = 5 give about 7.07. It is added here, so the center lies inside the
                // wedge between the legs.
                center = ip + normal * (aRadius / Math.Sin(angle / 2.0));
                // Without a junction point, this flag is always set to true.
                centerOutside = true;
            }
            // The arc is created here but stays outside the database until AppendToModelSpace.
            Arc arc = BuildArc(center, aRadius, tangentA, tangentB);
            // An empty or missing arcLayer falls back to the layer of curve A.
            string layerName = string.IsNullOrWhiteSpace(aArcLayer) ? ((Entity)curveA).Layer : aArcLayer;
            // In preview the arc object is disposed because it was never database-resident. The
            // legs are left untouched, so Trimmed is reported false.
            if (aPreview)
            {
                ((DisposableWrapper)arc).Dispose();
                // On success FilletFromJson ignores Error, so the "Preview only" text here does
                // not reach the response.
                return new FilletResult
                {
                    Succeeded = true,
                    Error = "Preview only",
                    ArcLayer = layerName,
                    Radius = aRadius,
                    CornerPoint = ip,
                    TangentA = tangentA,
                    TangentB = tangentB,
                    ArcCenter = center,
                    CornerFromExtension = fromExtension,
                    Trimmed = false,
                    CenterOutside = centerOutside
                };
            }
            // Leg A is reshaped before leg B. If B fails, A's change is undone only because the
            // caller never commits.
            if (aTrim)
            {
                try
                {
                    TrimOrExtend(legA, tangentA);
                    TrimOrExtend(legB, tangentB);
                }
                catch (System.Exception ex2)
                {
                    ((DisposableWrapper)arc).Dispose();
                    result.Error = "Fillet geometry is valid but trimming failed: " + ex2.Message;
                    return result;
                }
            }
            // The layer is created if it is missing, so the arc's layer assignment on the next
            // line always refers to an existing layer.
            PolylineHelpers.GetOrCreateLayer(aTr, aDb, layerName, 3);
            ((Entity)arc).Layer = layerName;
            ((Entity)arc).ColorIndex = 256;
            ObjectId arcId = PolylineHelpers.AppendToModelSpace(aTr, aDb, arc);
            return new FilletResult
            {
                Succeeded = true,
                ArcHandle = arcId.Handle.ToString(),
                ArcLayer = layerName,
                Radius = aRadius,
                CornerPoint = ip,
                TangentA = tangentA,
                TangentB = tangentB,
                ArcCenter = center,
                CornerFromExtension = fromExtension,
                Trimmed = aTrim,
                CenterOutside = centerOutside
            };
        }

        /// <summary>Find an XY intersection, preferring actual crossing; fall back to where both curves meet when extended.</summary>
        private static bool FindCorner(
            Curve aA, Curve aB, Point3d? aPref, out Point3d aPoint, out bool aMeetFromExtension)
        {
            aPoint = Point3d.Origin;
            aMeetFromExtension = false;
            Point3dCollection points = new Point3dCollection();
            try
            {
                // IntersectWith exceptions are swallowed, so a failure here counts as no crossing
                // and the code falls through to the extended search.
                aA.IntersectWith(aB, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
            }
            catch
            {
            }
            if (points.Count == 0)
            {
                try
                {
                    // This second pass runs only when the curves do not actually cross. It extends
                    // both curves to find where their lines would meet.
                    aA.IntersectWith(aB, Intersect.ExtendBoth, points, IntPtr.Zero, IntPtr.Zero);
                }
                catch
                {
                }
                // fromExtension is true only when the crossing came from this extended pass.
                aMeetFromExtension = points.Count > 0;
            }
            if (points.Count == 0)
            {
                return false;
            }
            // Without a pick aid, the first intersection reported is used. With one, the candidate
            // closest to it in XY wins.
            Point3d best = points[0];
            if (aPref.HasValue)
            {
                double bestDistance = double.MaxValue;
                foreach (Point3d candidate in points)
                {
                    double distance = aPref.Value.DistanceTo(new Point3d(candidate.X, candidate.Y, 0.0));
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = candidate;
                    }
                }
                // If even the nearest candidate is more than 18 drawing units from the pick aid,
                // the corner is treated as not found rather than guessed.
                if (bestDistance > 18.0)
                {
                    return false;
                }
            }
            aPoint = new Point3d(best.X, best.Y, 0.0);
            return true;
        }

        /// <summary>
        /// Direction from the corner along the curve, the length available for the tangent and which end
        /// is moved. A corner off the curve counts the whole curve plus the gap to it.
        /// </summary>
        private static CornerLeg GetCornerLeg(Curve aCurve, Point3d aCorner)
        {
            // The total length along the curve is measured at its end parameter, so it covers
            // every segment of a polyline.
            double length = aCurve.GetDistanceAtParameter(aCurve.EndParam);
            Point3d closest = aCurve.GetClosestPointTo(aCorner, false);
            closest = new Point3d(closest.X, closest.Y, 0.0);
            // The XY closest point is compared with the corner. A gap under 1e-4 means the corner
            // lies on the curve, so the leg will be trimmed rather than extended.
            bool onCurve = closest.DistanceTo(aCorner) < 0.0001;
            double distance = aCurve.GetDistAtPoint(aCurve.GetClosestPointTo(aCorner, false));
            double parameter = aCurve.GetParameterAtPoint(aCurve.GetClosestPointTo(aCorner, false));
            // The tangent is taken at the closest point, flattened to XY and normalised. It points
            // in the curve's start-to-end direction.
            Vector3d tangent = aCurve.GetFirstDerivative(parameter);
            tangent = new Vector3d(tangent.X, tangent.Y, 0.0).GetNormal();
            if (onCurve)
            {
                // When the corner lies on the curve, the longer side is kept. Example: a 10-long
                // line with the corner 7 from its start keeps 7 back toward the start, so the
                // direction reverses the tangent and AtStart is true.
                bool nearEnd = distance >= length - distance;
                return new CornerLeg
                {
                    Curve = aCurve,
                    AtStart = nearEnd,
                    Direction = nearEnd ? -tangent : tangent,
                    TangentLength = nearEnd ? distance : length - distance,
                    Extended = false
                };
            }
            // When the corner lies off the curve, the closest point is an endpoint. The
            // half-length test picks which end it is, and the sign check below makes the direction
            // point from the corner toward the curve.
            bool pastMiddle = distance > length / 2.0;
            Vector3d direction = pastMiddle ? -tangent : tangent;
            if (direction.DotProduct(closest - aCorner) < 0.0)
            {
                direction = -direction;
            }
            // An extended leg offers the whole curve plus the gap. Example: a 10-long line whose
            // end is 3 from the corner offers 13.
            return new CornerLeg
            {
                Curve = aCurve,
                AtStart = pastMiddle,
                Direction = direction.GetNormal(),
                TangentLength = length + aCorner.DistanceTo(closest),
                Extended = true
            };
        }

        /// <summary>
        /// Moves one end of the leg to the tangent point, trimming when the point is on the curve
        /// and extending when it is beyond. When AtStart is set the end vertex moves; otherwise the
        /// start vertex moves. Only Line and Polyline are handled; other curve types throw, and
        /// ComputeFillet turns that into an error.
        /// </summary>
        private static void TrimOrExtend(CornerLeg aLeg, Point3d aTangentPoint)
        {
            Point3d point = new Point3d(aTangentPoint.X, aTangentPoint.Y, 0.0);
            Line line = aLeg.Curve as Line;
            if (line != null)
            {
                // For a line, moving the endpoint covers both trimming and extending, since the
                // point lies on the line or on its extension.
                if (aLeg.AtStart)
                {
                    ((Curve)line).EndPoint = point;
                }
                else
                {
                    ((Curve)line).StartPoint = point;
                }
                return;
            }
            Polyline polyline = aLeg.Curve as Polyline;
            if (polyline == null)
            {
                throw new InvalidOperationException(
                    ((object)aLeg.Curve).GetType().Name + " is not supported — fillet needs a Line or Polyline.");
            }
            bool onPolyline = ((Curve)polyline).GetClosestPointTo(point, extend: false).DistanceTo(point) < 0.0001;
            Point2d point2d = new Point2d(point.X, point.Y);
            // A tangent point off the polyline is reached by a new straight vertex (bulge 0) added
            // at the end being moved. The existing vertices are left as they are.
            if (!onPolyline)
            {
                if (aLeg.AtStart)
                {
                    polyline.AddVertexAt(polyline.NumberOfVertices, point2d, 0.0, 0.0, 0.0);
                }
                else
                {
                    polyline.AddVertexAt(0, point2d, 0.0, 0.0, 0.0);
                }
                return;
            }
            // A tangent point on the polyline splits it there. The first piece is kept when
            // AtStart is set, otherwise the last. Its geometry is copied back so the original
            // object and its handle survive.
            DBObjectCollection pieces;
            try
            {
                Polyline source = polyline;
                Point3dCollection splitPoints = new Point3dCollection();
                splitPoints.Add(((Curve)polyline).GetClosestPointTo(point, extend: false));
                pieces = ((Curve)source).GetSplitCurves(splitPoints);
            }
            catch (System.Exception ex)
            {
                throw new InvalidOperationException("split failed — " + ex.Message);
            }
            try
            {
                if (pieces == null || pieces.Count == 0)
                {
                    throw new InvalidOperationException("split produced no pieces");
                }
                Polyline kept =
                    ((aLeg.AtStart ? pieces[0] : pieces[pieces.Count - 1]) as Polyline);
                if (kept == null)
                {
                    throw new InvalidOperationException("split did not produce a polyline");
                }
                CopyGeometry(kept, polyline);
            }
            finally
            {
                if (pieces != null)
                {
                    // The split pieces are never added to the database, so every piece, including
                    // the one copied from, is disposed here even when an exception occurs.
                    foreach (object item in pieces)
                    {
                        ((DisposableWrapper)(DBObject)item).Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Copy the kept piece's geometry (vertices + bulges) onto the original polyline — keeps the
        /// original's object handle and all non-geometry properties intact.
        /// </summary>
        private static void CopyGeometry(Polyline aFrom, Polyline aTo)
        {
            // At least two vertices are needed for the copied polyline to still form a segment.
            int numberOfVertices = aFrom.NumberOfVertices;
            if (numberOfVertices < 2)
            {
                throw new InvalidOperationException("trimmed polyline would have fewer than 2 vertices");
            }
            List<Point2d> points = new List<Point2d>(numberOfVertices);
            List<double> bulges = new List<double>(numberOfVertices);
            for (int i = 0; i < numberOfVertices; i++)
            {
                points.Add(aFrom.GetPoint2dAt(i));
                bulges.Add(aFrom.GetBulgeAt(i));
            }
            // All vertices but the first are removed, and vertex 0 is overwritten, so the target
            // is rebuilt in place. Widths on copied vertices are reset to 0, and flags such as
            // Closed are not touched.
            while (aTo.NumberOfVertices > 1)
            {
                aTo.RemoveVertexAt(aTo.NumberOfVertices - 1);
            }
            aTo.SetPointAt(0, points[0]);
            aTo.SetBulgeAt(0, bulges[0]);
            for (int j = 1; j < numberOfVertices; j++)
            {
                aTo.AddVertexAt(j, points[j], bulges[j], 0.0, 0.0);
            }
        }

        /// <summary>
        /// AutoCAD arcs run counterclockwise from the start angle to the end angle. A fillet arc
        /// sweeps 180° − φ, which is under 175° after the angle checks, so the shorter way between
        /// the tangent points is always the one wanted.
        /// </summary>
        private static Arc BuildArc(Point3d aCenter, double aRadius, Point3d aP1, Point3d aP2)
        {
            double startAngle = Math.Atan2(aP1.Y - aCenter.Y, aP1.X - aCenter.X);
            double endAngle = Math.Atan2(aP2.Y - aCenter.Y, aP2.X - aCenter.X);
            // The sweep is normalised into [0, 2π). Example: start 350° and end 10° give −340°,
            // then 20°, so P1 to P2 is kept. Start 10° and end 350° give 340°, so the angles are
            // swapped.
            double sweep = endAngle - startAngle;
            for (; sweep < 0.0; sweep += System.Math.PI * 2.0)
            {
            }
            if (sweep <= Math.PI)
            {
                return new Arc(aCenter, aRadius, startAngle, endAngle);
            }
            return new Arc(aCenter, aRadius, endAngle, startAngle);
        }

        private static Curve GetCurve(Transaction aTr, Database aDb, string aHandle, bool aReadOnly, out string aError)
        {
            aError = null;
            // Handles are parsed as hexadecimal with NumberStyles.HexNumber, so a leading 0x or
            // any non-hex character fails here.
            if (!long.TryParse(aHandle, NumberStyles.HexNumber, null, out var handleValue))
            {
                aError = "'" + aHandle + "' is not a valid hex handle.";
                return null;
            }
            ObjectId objectId;
            try
            {
                // GetObjectId throws for a handle absent from this database. The catch turns that
                // into a message naming the active drawing's file.
                objectId = aDb.GetObjectId(false, new Handle(handleValue), 0);
            }
            catch
            {
                aError =
                    $"Handle {aHandle} does not exist in the active drawing " +
                    $"('{System.IO.Path.GetFileName(aDb.Filename ?? "")}'). " +
                    "Check that the drawing holding this geometry is the active one.";
                return null;
            }
            if (!objectId.IsValid)
            {
                aError = "Handle " + aHandle + " was not found in the drawing.";
                return null;
            }
            // The open mode follows the preview flag passed by ComputeFillet. A non-entity object
            // yields null through the as cast and is reported below.
            Entity entity = aTr.GetObject(objectId, aReadOnly ? OpenMode.ForRead : OpenMode.ForWrite) as Entity;
            if (entity == null || entity.IsErased)
            {
                aError = "Handle " + aHandle + " is erased or not an entity.";
                return null;
            }
            if (!(entity is Curve curve))
            {
                aError = $"Handle {aHandle} is a {entity.GetType().Name}, not a curve that can be filleted.";
                return null;
            }
            return curve;
        }

        /// <summary>
        /// Every failure path of the tool serialises the same shape: success false, the action
        /// name, and the message.
        /// </summary>
        private static string Fail(string aError)
        {
            return JsonConvert.SerializeObject(new ErrorResponse2<bool, string, string>(false, "fillet_entities", aError));
        }

        /// <summary>
        /// Result of ComputeFillet. When Succeeded is false, only Error is meaningful. ArcHandle is
        /// filled only when the arc was actually appended, never in preview.
        /// </summary>
        public sealed class FilletResult
        {
            public bool Succeeded;

            public string Error;

            public string ArcHandle;

            public string ArcLayer;

            public double Radius;

            public Point3d CornerPoint;

            public Point3d TangentA;

            public Point3d TangentB;

            public Point3d ArcCenter;

            public bool Trimmed;

            public bool CornerFromExtension;

            /// <summary>
            /// True when the fillet centre sits on the OUTSIDE of the corner (curb-return convention).
            /// </summary>
            public bool CenterOutside;
        }

        /// <summary>
        /// Per-curve facts from GetCornerLeg that TrimOrExtend needs: the curve to change, which
        /// end moves, the unit direction away from the corner, and the length available for a
        /// tangent point.
        /// </summary>
        private sealed class CornerLeg
        {
            public Curve Curve;

            public bool AtStart;

            public Vector3d Direction;

            public double TangentLength;

            public bool Extended;

            /// <summary>
            /// Builds a summary of the leg for a given point: handle, layer, "start" or "end" from
            /// AtStart, "trim" when the point lies within 1e-4 of the curve and "extend" otherwise,
            /// and the available length rounded to 3 decimals.
            /// </summary>
            public object Describe(Point3d aPoint)
            {
                bool onCurve = Curve.GetClosestPointTo(aPoint, false).DistanceTo(aPoint) < 0.0001;
                return new LegInfo<string, string, string, string, double>(
                    Curve.Handle.ToString(),
                    Curve.Layer,
                    AtStart ? "start" : "end",
                    onCurve ? "trim" : "extend",
                    Math.Round(TangentLength, 3));
            }
        }
    }
}
