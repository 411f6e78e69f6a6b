/*
 * Draws a channelized traffic island where two alignments meet, and returns its geometry as JSON.
 * The entry method reads and validates request values and picks an outbound sign per road. It then
 * samples four straight chords: each road's curb-face line, and that line pushed one way width
 * further out. Intersecting these infinite lines gives three corners. If the far corner sits
 * nearer the major intersection point than the other two, the signs flip and the corners are
 * recomputed. The triangle is optionally rounded at every corner, then appended to model space as
 * a closed polyline in the caller's transaction, and its handle, corners and area are returned.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;

using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Commands.Params;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Roads;
namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    /// <summary>Channelized island via offset curb faces + triangle + optional fillet (FHWA offset/extend pattern).</summary>
    internal static class DrawChannelizedIslandCommand
    {
        /// <summary>
        /// Key aliases are tried in order and the first one present wins. Missing or out-of-range
        /// inputs throw ArgumentException before any alignment is resolved. Every geometry check,
        /// including the fillet checks, runs before the polyline is appended.
        /// </summary>
        public static string DrawChannelizedIsland(Transaction tr, Database db, PipeRequest ph)
        {
            // A missing payload becomes an empty object, so lookups yield null and the first
            // required key raises its own message.
            JObject p = ph.Data ?? new JObject();
            string method = ((string)p["method"] ?? "offset_extend_triangle_fillet").Trim();
            if (!string.Equals(method, "offset_extend_triangle_fillet", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(method, "fhwa_offset_extend_triangle", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("method must be offset_extend_triangle_fillet (alias fhwa_offset_extend_triangle).");
            // Either accepted spelling is normalized here, so the result always reports the one
            // canonical method name.
            method = "offset_extend_triangle_fillet";

            // Matching ignores case, but the value is echoed in the result exactly as trimmed.
            string source = ((string)p["source"] ?? "curbFace").Trim();
            if (!string.Equals(source, "curbFace", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(source, "ep", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("source must be curbFace or ep.");

            // Each ?? chain tries the primary key, then its aliases; the throw expression ends the
            // chain only when all are absent.
            string major = (string)p["majorAlignment"] ?? (string)p["alignmentMajor"] ?? (string)p["alignmentA"]
                           ?? throw new ArgumentException("majorAlignment required.");
            string minor = (string)p["minorAlignment"] ?? (string)p["alignmentMinor"] ?? (string)p["alignmentB"]
                           ?? throw new ArgumentException("minorAlignment required.");

            // A missing key casts to a null double?, which lets the chain fall through to the next
            // alias.
            double stationMajor = (double?)p["majorStationIp"] ?? (double?)p["stationMajorIp"] ?? (double?)p["stationA"]
                                  ?? throw new ArgumentException("majorStationIp required.");
            double stationMinor = (double?)p["minorStationIp"] ?? (double?)p["stationMinorIp"] ?? (double?)p["stationB"]
                                  ?? throw new ArgumentException("minorStationIp required.");

            // Curb face / EP station offsets (Civil signed). Aliases source* kept for older skill JSON.
            double offCfMajor = (double?)p["majorCurbFaceOffsetM"] ?? (double?)p["majorSourceOffsetM"]
                                ?? throw new ArgumentException("majorCurbFaceOffsetM required (Civil-signed curb face / EP on major).");
            double offCfMinor = (double?)p["minorCurbFaceOffsetM"] ?? (double?)p["minorSourceOffsetM"]
                                ?? throw new ArgumentException("minorCurbFaceOffsetM required (Civil-signed curb face / EP on minor).");

            // Channelized way width = distance from curb face to far offset curb.
            double wayWidth = (double?)p["offsetFromCurbFaceM"] ?? (double?)p["channelizedWayWidthM"] ?? (double?)p["offsetM"]
                              ?? throw new ArgumentException("offsetFromCurbFaceM (alias offsetM) required — channelized way width.");
            // Bounds are inclusive: 0.3 and 20.0 themselves are accepted.
            if (wayWidth < 0.3 || wayWidth > 20.0)
                throw new ArgumentException("offsetFromCurbFaceM out of plausible range (0.3–20 m).");

            // Zero is allowed and yields sharp corners, since anything below 1e-6 later skips
            // filleting.
            double filletR = (double?)p["islandFilletRM"] ?? (double?)p["islandFilletRadiusM"] ?? (double?)p["islandFilletR"]
                              ?? (double?)p["filletRadiusM"]
                              ?? throw new ArgumentException("islandFilletRM (alias islandFilletRadiusM) required — ask user; do not hard-code (schema example often 0.5 m).");
            if (filletR < 0)
                throw new ArgumentException("islandFilletRM must be ≥ 0.");
            if (filletR > 10.0)
                throw new ArgumentException("islandFilletRM out of plausible range (0–10 m).");

            // Optional with a 40 m default; values under 5 m are raised to 5 rather than rejected.
            double approachSpan = (double?)p["approachSpanM"] ?? 40.0;
            if (approachSpan < 5.0)
                approachSpan = 5.0;

            string layer = (string)p["layer"] ?? (string)p["islandLayer"] ?? "C-ROAD-ISLAND";
            // Null when absent; otherwise trimmed and upper-cased before being passed on and
            // echoed.
            string corner = ((string)p["corner"])?.Trim().ToUpperInvariant();

            var outboundSigns = ResolveOutboundSigns(p, corner, offCfMajor, offCfMinor);
            double oMaj = outboundSigns.Item1;
            double oMin = outboundSigns.Item2;

            // Example: a curb face at -6.0 m with sign -1 and a width of 4.5 m puts this line at
            // -10.5 m, further out on the same side.
            double nearOffMaj = offCfMajor + oMaj * wayWidth;  // far offset curb on major
            double nearOffMin = offCfMinor + oMin * wayWidth;  // far offset curb on minor

            Alignment aMajor = AlignmentCommands.ResolveAlignment(tr, db, major)
                               ?? throw new InvalidOperationException("Alignment not found: " + major);
            Alignment aMinor = AlignmentCommands.ResolveAlignment(tr, db, minor)
                               ?? throw new InvalidOperationException("Alignment not found: " + minor);

            // Each span is a straight chord between two alignment points at one offset, so on a
            // curved alignment these lines only approximate the offset curb.
            var spanMajCf = ResolveSpanAroundStation(aMajor, stationMajor, approachSpan, offCfMajor);
            var spanMinCf = ResolveSpanAroundStation(aMinor, stationMinor, approachSpan, offCfMinor);
            var spanMajFar = ResolveSpanAroundStation(aMajor, stationMajor, approachSpan, nearOffMaj);
            var spanMinFar = ResolveSpanAroundStation(aMinor, stationMinor, approachSpan, nearOffMin);

            // Far offset curbs meet at one corner; each curb face is extended to the other road's far offset curb.
            if (!TryOffsetLineIntersection(spanMajFar.a, spanMajFar.b, spanMinFar.a, spanMinFar.b, out Point2d pFar))
                throw new InvalidOperationException("Could not intersect offset curb faces — check offsets / corner outbound signs.");
            // The lines are unbounded, so an extension corner may lie beyond either chord's
            // sampled ends.
            if (!TryOffsetLineIntersection(spanMajCf.a, spanMajCf.b, spanMinFar.a, spanMinFar.b, out Point2d pMajorExtend))
                throw new InvalidOperationException("Could not extend major curb to meet offset minor curb.");
            if (!TryOffsetLineIntersection(spanMinCf.a, spanMinCf.b, spanMajFar.a, spanMajFar.b, out Point2d pMinorExtend))
                throw new InvalidOperationException("Could not extend minor curb to meet offset major curb.");

            // Checked here and again after any flip, so the area reported in the result comes
            // from the triangle actually drawn.
            double area = TriArea(pMajorExtend, pFar, pMinorExtend);
            // The 0.05 m² floor also catches nearly parallel or coincident lines that still
            // intersect numerically.
            if (area < 0.05)
                throw new InvalidOperationException(
                    $"Channelized island triangle too small (area={area:F3} m²) — check offsetFromCurbFaceM / curb offsets.");

            // Far corner closer to the IP than the extended corners: outbound signs point inward, so flip them.
            Point3d ipWorld = AlignmentPointHelper.GetPoint(aMajor, stationMajor, 0.0);
            // Only plan X and Y are used; elevation plays no part in the check.
            Point2d ip = new Point2d(ipWorld.X, ipWorld.Y);
            Point2d legMid = new Point2d((pMajorExtend.X + pMinorExtend.X) * 0.5, (pMajorExtend.Y + pMinorExtend.Y) * 0.5);
            // The 0.05 m margin keeps near-ties from flipping. Example: far corner 12 m from the
            // IP and leg midpoint 15 m away gives 12.05 < 15, so the signs are reversed.
            if (pFar.GetDistanceTo(ip) + 0.05 < legMid.GetDistanceTo(ip))
            {
                oMaj = -oMaj;
                oMin = -oMin;
                nearOffMaj = offCfMajor + oMaj * wayWidth;
                nearOffMin = offCfMinor + oMin * wayWidth;
                // Only the far lines depend on the signs; the curb-face spans from before are
                // reused unchanged.
                spanMajFar = ResolveSpanAroundStation(aMajor, stationMajor, approachSpan, nearOffMaj);
                spanMinFar = ResolveSpanAroundStation(aMinor, stationMinor, approachSpan, nearOffMin);
                // The flip happens once. A second failure asks for explicit signs rather than
                // flipping back.
                if (!TryOffsetLineIntersection(spanMajFar.a, spanMajFar.b, spanMinFar.a, spanMinFar.b, out pFar)
                    || !TryOffsetLineIntersection(spanMajCf.a, spanMajCf.b, spanMinFar.a, spanMinFar.b, out pMajorExtend)
                    || !TryOffsetLineIntersection(spanMinCf.a, spanMinCf.b, spanMajFar.a, spanMajFar.b, out pMinorExtend))
                    throw new InvalidOperationException(
                        "Island triangle still invalid after outbound-sign flip — pass majorOutboundSign/minorOutboundSign explicitly.");
                area = TriArea(pMajorExtend, pFar, pMinorExtend);
                if (area < 0.05)
                    throw new InvalidOperationException(
                        $"Channelized island triangle too small (area={area:F3} m²) — check offsetFromCurbFaceM / curb offsets.");
            }

            // Model space is opened for write within the caller's transaction, so the new entity
            // commits or aborts with it.
            BlockTable btFillet = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord msFillet = (BlockTableRecord)tr.GetObject(
                btFillet[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            RoadGeomHelper.EnsureLayer(tr, db, layer, (short)8);

            // The order major extension, far corner, minor extension sets the polyline's direction
            // and the corner order in the result.
            Point2d[] tri = { pMajorExtend, pFar, pMinorExtend };
            string handle;
            // Below 1e-6 the triangle is drawn with straight edges and no bulges.
            if (filletR < 1e-06)
            {
                handle = AppendIslandPolyline(tr, msFillet, tri, null, layer);
            }
            else
            {
                var filleted = FilletTriangle(tri, filletR);
                handle = AppendIslandPolyline(tr, msFillet, filleted.vertices, filleted.bulges, layer);
            }

            var notes = new List<string>
            {
                "Channelized island uses offset→extend→triangle→fillet — not filling a leftover curb-return wedge.",
                $"Channelized way width (offsetFromCurbFaceM) = {wayWidth:F2} m annotated across the offset strip.",
                "Prefer this tool over draw_channelizing_island (v1 CL band) for FHWA porkchop / slip-lane islands."
            };

            // The far-curb offsets and signs reported are the values after any flip; the area is
            // rounded to three decimals.
            return ParamsHelper.Ok(new
            {
                ok = true,
                skill = "draw_channelized_island",
                method,
                source,
                majorAlignment = major,
                minorAlignment = minor,
                stationMajorIp = stationMajor,
                stationMinorIp = stationMinor,
                corner,
                channelizedWayWidthM = wayWidth,
                offsetFromCurbFaceM = wayWidth,
                islandFilletRM = filletR,
                majorCurbFaceOffsetM = offCfMajor,
                minorCurbFaceOffsetM = offCfMinor,
                majorFarCurbOffsetM = nearOffMaj,
                minorFarCurbOffsetM = nearOffMin,
                majorOutboundSign = oMaj,
                minorOutboundSign = oMin,
                islandCorners = new JArray
                    { Corner(pMajorExtend, "V_maj_extend"), Corner(pFar, "V_far_offset_intersect"), Corner(pMinorExtend, "V_min_extend") }
                ,
                islandAreaM2 = Math.Round(area, 3),
                handle,
                layer,
                notes,
                designBasisCitation =
                    "FHWA SIIG Ch.12 Fig.124 channelized right-turn — " +
                    "https://www.fhwa.dot.gov/publications/research/safety/04091/12.cfm",
                message =
                    $"Drew channelized island ({method}): offset={wayWidth:F2} m filletR={filletR:F2} m " +
                    $"on {major}/{minor}. Handle {handle}."
            });
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Outbound signs: explicit majorOutboundSign/minorOutboundSign, else the sign of each curb offset.</summary>
        private static (double majorSign, double minorSign) ResolveOutboundSigns(
            JObject p, string corner, double offMaj, double offMin)
        {
            // Explicit signs apply only when both keys are present. If one is missing, both fall
            // back to the offset signs. Only each value's sign counts, and zero is taken as +1.
            double? explicitMaj = (double?)p["majorOutboundSign"];
            double? explicitMin = (double?)p["minorOutboundSign"];
            if (explicitMaj.HasValue && explicitMin.HasValue)
                return (Math.Sign(explicitMaj.Value) == 0 ? 1 : Math.Sign(explicitMaj.Value),
                        Math.Sign(explicitMin.Value) == 0 ? 1 : Math.Sign(explicitMin.Value));

            // A zero offset counts as positive. Example: offsets -6 and 4 give signs -1 and +1, so
            // each far line steps away from its centerline on its curb's own side.
            double majorSign = offMaj >= 0 ? 1.0 : -1.0;
            double minorSign = offMin >= 0 ? 1.0 : -1.0;
            return (majorSign, minorSign);
        }

        /// <summary>Never clamps both span ends onto one IP station.</summary>
        private static (Point2d a, Point2d b) ResolveSpanAroundStation(
            Alignment a, double center, double approachSpan, double edgeOffset)
        {
            double sta0 = a.StartingStation;
            double sta1 = a.EndingStation;
            double half = approachSpan * 0.5;

            // Both ends are clamped into the alignment's station range. Example: range 0–100,
            // center 98 and span 40 give 78 to 100.
            double start = Math.Max(sta0, Math.Min(sta1, center - half));
            double end = Math.Max(sta0, Math.Min(sta1, center + half));

            // When clamping collapses the span, it is rebuilt from the clamped center toward the
            // longer side. Example: center 150 on 0–100 first gives 100 to 100; 150 ≥ -50 picks
            // the back side, so end = 100 and start = max(0, 100 − 40) = 60.
            if (Math.Abs(end - start) < 1.0)
            {
                if (center - sta0 >= sta1 - center)
                {
                    end = Math.Max(sta0, Math.Min(sta1, center));
                    start = Math.Max(sta0, end - Math.Max(approachSpan, 5.0));
                }
                else
                {
                    start = Math.Max(sta0, Math.Min(sta1, center));
                    end = Math.Min(sta1, start + Math.Max(approachSpan, 5.0));
                }
            }

            // Reached when the alignment itself is shorter than half a metre, so no rebuild can
            // widen the span.
            if (Math.Abs(end - start) < 0.5)
                throw new InvalidOperationException(
                    $"Alignment span too short for island construction (sta {start:F2}–{end:F2} on [{sta0:F2},{sta1:F2}]).");

            Point3d w0 = AlignmentPointHelper.GetPoint(a, start, edgeOffset);
            Point3d w1 = AlignmentPointHelper.GetPoint(a, end, edgeOffset);
            return (new Point2d(w0.X, w0.Y), new Point2d(w1.X, w1.Y));
        }

        /// <summary>
        /// Intersects the infinite lines through p1–p2 and p3–p4 by solving p1 + t·d1 = p3 + s·d2
        /// with 2D cross products; t is not limited to [0,1]. Example: (0,0)–(10,0) and
        /// (5,-5)–(5,5) give denom 100, t 0.5 and point (5,0).
        /// </summary>
        private static bool TryOffsetLineIntersection(
            Point2d p1, Point2d p2, Point2d p3, Point2d p4, out Point2d point)
        {
            point = default;
            Vector2d d1 = p2 - p1;
            Vector2d d2 = p4 - p3;
            double denom = d1.X * d2.Y - d1.Y * d2.X;
            // A zero cross product means parallel or coincident lines; the threshold is absolute,
            // so it scales with the squared chord lengths.
            if (Math.Abs(denom) < 1e-12) return false;
            double t = ((p3.X - p1.X) * d2.Y - (p3.Y - p1.Y) * d2.X) / denom;
            point = new Point2d(p1.X + t * d1.X, p1.Y + t * d1.Y);
            return true;
        }

        /// <summary>
        /// Half the absolute cross product of two edge vectors, so vertex order doesn't matter.
        /// Example: (0,0), (4,0), (0,3) gives 6.
        /// </summary>
        private static double TriArea(Point2d a, Point2d b, Point2d c)
            => 0.5 * Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y));

        /// <summary>
        /// Round every corner of the triangle: two tangent points per corner, the first carrying the arc bulge.
        /// </summary>
        private static (List<Point2d> vertices, List<double> bulges) FilletTriangle(Point2d[] tri, double filletR)
        {
            // The centroid serves only as an interior reference point for choosing each bulge's
            // sign.
            Point2d centroid = new Point2d((tri[0].X + tri[1].X + tri[2].X) / 3.0, (tri[0].Y + tri[1].Y + tri[2].Y) / 3.0);
            var vertices = new List<Point2d>(6);
            var bulges = new List<double>(6);

            for (int i = 0; i < 3; i++)
            {
                // The modulo indices wrap, so corner 0's previous vertex is corner 2 and corner
                // 2's next vertex is corner 0.
                Point2d prev = tri[(i + 2) % 3];
                Point2d cur = tri[i];
                Point2d next = tri[(i + 1) % 3];
                Vector2d toPrev = (prev - cur);
                Vector2d toNext = (next - cur);
                double l1 = toPrev.Length;
                double l2 = toNext.Length;
                if (l1 < 1e-9 || l2 < 1e-9)
                    throw new InvalidOperationException("Degenerate triangle edge for fillet.");
                Vector2d u1 = toPrev / l1;
                Vector2d u2 = toNext / l2;
                // theta is the interior angle at this corner. Clamping the dot product into [-1,1]
                // keeps Acos defined when rounding pushes it slightly past ±1.
                double theta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, u1.DotProduct(u2))));
                if (theta < 1e-3 || theta > Math.PI - 1e-3)
                    throw new InvalidOperationException("Cannot fillet near-collinear island corner.");

                // Trim distance from corner along each leg (classic circular fillet).
                double trim = filletR / Math.Tan(theta * 0.5);
                // Example: a right-angle corner with R 0.5 m trims 0.5 / tan(45°) = 0.5 m along
                // each leg, so each leg must be longer than that.
                if (trim + 1e-6 > l1 || trim + 1e-6 > l2)
                    throw new InvalidOperationException(
                        $"islandFilletRM={filletR:F2} too large for triangle edges (need shorter R or larger island).");

                Point2d tPrev = cur + u1 * trim;
                Point2d tNext = cur + u2 * trim;

                // The arc turns through the exterior angle, and a polyline bulge is the tangent of
                // a quarter of the arc's included angle. Example at 90°: sweep π/2, bulge tan(π/8)
                // ≈ 0.414.
                double sweep = Math.PI - theta;
                double bulge = Math.Tan(sweep / 4.0);
                Vector2d toNextEdge = tNext - tPrev;
                Point2d mid = new Point2d(
                    (tPrev.X + tNext.X) * 0.5,
                    (tPrev.Y + tNext.Y) * 0.5);
                // The chord rotated 90° counterclockwise, normalized unless the chord has zero
                // length.
                Vector2d dirOut = new Vector2d(-toNextEdge.Y, toNextEdge.X);
                if (dirOut.Length > 1e-12) dirOut = dirOut.GetNormal();
                // The arc's middle bulges off the chord by R·(1 − cos(sweep/2)); probing that far
                // to the chord's left and seeing it land farther from the centroid than the chord
                // midpoint means a positive bulge would bow away from the corner, so the sign is flipped.
                double relax = filletR * (1.0 - Math.Cos(sweep * 0.5));
                // Example: R 0.5 m and sweep 90° give a probe of 0.5·(1 − cos 45°) ≈ 0.146 m.
                Point2d biasTest = mid + dirOut * relax;
                if (biasTest.GetDistanceTo(centroid) > mid.GetDistanceTo(centroid))
                    bulge = -bulge;

                // Each corner adds its first tangent point carrying the arc bulge, then its second
                // tangent point with bulge 0. The segment after it runs straight along the edge to
                // the next corner's first tangent point, giving six vertices in all.
                vertices.Add(tPrev);
                bulges.Add(bulge);
                vertices.Add(tNext);
                bulges.Add(0.0);
            }
            return (vertices, bulges);
        }

        private static string AppendIslandPolyline(
            Transaction tr, BlockTableRecord ms,
            IList<Point2d> vertices, IList<double> bulges,
            string layerName)
        {
            if (vertices == null || vertices.Count < 3)
                throw new InvalidOperationException("Island needs ≥ 3 vertices.");

            var pline = new Polyline(vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                // A null bulge list, or one shorter than the vertex list, leaves the remaining
                // segments straight.
                double bulge = bulges != null && i < bulges.Count ? bulges[i] : 0.0;
                pline.AddVertexAt(i, vertices[i], bulge, 0.0, 0.0);
            }
            // The closing segment takes the last vertex's bulge, which is 0 on both paths, so the
            // final edge closes straight.
            pline.Closed = true;

            pline.Layer = layerName;
            // The entity is appended first and then registered with the transaction, so it commits
            // or is discarded with it.
            ObjectId id = ms.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);
            return ParamsHelper.HandleStr(id);
        }

        /// <summary>
        /// Coordinates are rounded to four decimals for the result only; the drawn polyline keeps
        /// full precision.
        /// </summary>
        private static JObject Corner(Point2d pt, string role) => new JObject
        {
            ["role"] = role,
            ["x"] = Math.Round(pt.X, 4),
            ["y"] = Math.Round(pt.Y, 4)
        };
    }
}
