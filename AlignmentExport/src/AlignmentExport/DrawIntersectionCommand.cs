/*
 * Draws a road intersection into the drawing from a JSON request, in two steps. A probe call
 * returns the drawing's layers, sorted and grouped by suggested component. A draw call takes two
 * centreline polyline handles and a layerMap naming a layer for each component. Execute checks the
 * layers and handles, finds where the centrelines cross, and works out the travel directions, left
 * normals and four corner points there. It draws the curb-return arcs itself and passes the rest
 * to the stop-bar, crosswalk and ramp helpers, all inside one transaction, and replies with a JSON
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Roads;
namespace JalraRel.C3D.Automation.Roads;

internal static class DrawIntersectionCommand
{
    public static string Run(Document doc, Database db, PipeRequest p)
    {
        // A missing RawJson becomes an empty object, so a request with no body goes to Execute and
        // fails there on the missing layerMap.
        var json = p.RawJson != null ? JObject.Parse(p.RawJson) : new JObject();

        // Only an explicit boolean true selects the probe; false or an absent key falls through to
        // drawing.
        if (json["probe"]?.Value<bool>() == true)
            return Probe(db);

        return Execute(doc, db, json);
    }

    // ---- probe: return all layers grouped by likely intersection component ----

    static string Probe(Database db)
    {
        var layers = new List<string>();
        // Read-only pass; the transaction is disposed without Commit, which is harmless because
        // nothing is modified.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                var lt = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                // Erased records and names starting with "*" are kept out of the list offered for
                // selection.
                if (!lt.IsErased && !lt.Name.StartsWith("*"))
                    layers.Add(lt.Name);
            }
        }

        layers.Sort(StringComparer.OrdinalIgnoreCase);

        // Group into likely categories so the LLM doesn't need to guess
        var groups = DrawIntersectionCommand.Group(layers);

        // Suggestions is the Group result, so it also carries an "other" list; AllLayers is the
        // full sorted list, and ExampleJson shows the keys Execute reads.
        return JsonConvert.SerializeObject(new
        {
            Success    = true,
            Probe      = true,
            Message    = "Choose a layer for each component, then call draw_intersection with layerMap.",
            Suggestions = groups,  // keys: curbReturn, stopBar, crosswalk, pedRamp, noseTriangle
            AllLayers  = layers,
            ExampleJson = new
            {
                action    = "draw_intersection",
                road1Handle = "<CL polyline handle>",
                road2Handle = "<CL polyline handle>",
                road1CurbOffset = 4.2,
                road2CurbOffset = 4.2,
                curbReturnRadius = 7.5,
                drawCrosswalk = true,
                drawPedRamps  = true,
                layerMap = new
                {
                    curbReturn    = "<pick from allLayers>",
                    stopBar       = "<pick from allLayers>",
                    crosswalk     = "<pick from allLayers>",
                    pedRamp       = "<pick from allLayers>",
                    noseTriangle  = "<pick from allLayers or omit>"
                }
            }
        }, Formatting.Indented);
    }

    // ---- execute ----

    static string Execute(Document doc, Database db, JObject json)
    {
        var layerMap = json["layerMap"] as JObject;
        if (layerMap == null)
            return JsonErr("layerMap is required. Run with probe:true first.");

        // Validate every supplied layer name exists
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Stops at the first named layer missing from the layer table, before any handle is
            // checked; blank or null values pass here and later mean that component is skipped.
            foreach (var prop in layerMap.Properties())
            {
                var name = prop.Value?.ToString();
                if (!string.IsNullOrWhiteSpace(name) && !layerTable.Has(name))
                    return JsonErr($"Layer '{name}' (for '{prop.Name}') not found in drawing.");
            }
        }

        var r1Handle = json["road1Handle"]?.ToString();
        var r2Handle = json["road2Handle"]?.ToString();
        if (string.IsNullOrWhiteSpace(r1Handle) || string.IsNullOrWhiteSpace(r2Handle))
            return JsonErr("road1Handle and road2Handle are required.");

        // Defaults used when a key is absent: curb offsets 4.2, curb-return radius 7.5, crosswalk
        // 2.4 wide with 0.5 stripes, stop bar 1.0 beyond the crossing curb, and both crosswalk and
        // ramps on.
        double curbOffset1  = json["road1CurbOffset"]?.Value<double>() ?? 4.2;
        double curbOffset2  = json["road2CurbOffset"]?.Value<double>() ?? 4.2;
        double crRadius     = json["curbReturnRadius"]?.Value<double>() ?? 7.5;
        bool   drawCW       = json["drawCrosswalk"]?.Value<bool>() ?? true;
        bool   drawRamps    = json["drawPedRamps"]?.Value<bool>()  ?? true;
        double cwWidth      = json["crosswalkWidth"]?.Value<double>() ?? 2.4;
        double cwStripeW    = json["crosswalkStripeWidth"]?.Value<double>() ?? 0.5;
        double stopBarOff   = json["stopBarOffset"]?.Value<double>() ?? 1.0;

        // entities collects the string form of each appended entity for the reply; log collects
        // progress and per-item failures, which do not stop the run.
        var entities = new List<string>();
        var log      = new List<string>();

        // The document is locked for the write transaction; any early return inside disposes the
        // transaction uncommitted, so nothing from this call is kept.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var pl1 = GetPolyline(tr, db, r1Handle);
            var pl2 = GetPolyline(tr, db, r2Handle);

            if (pl1 == null) return JsonErr($"road1Handle '{r1Handle}' not found or not a polyline.");
            if (pl2 == null) return JsonErr($"road2Handle '{r2Handle}' not found or not a polyline.");

            // Find intersection point
            Point3d? ix = FindIntersection(pl1, pl2);
            // FindIntersection returns null only when the centrelines neither cross, nor cross
            // when extended, nor come within 5 units of each other.
            if (ix == null)
                return JsonErr("Could not find an intersection between the two centrelines. Ensure they overlap or are close enough (within 5 m).");

            Point3d ixPt = ix.Value;
            log.Add($"Intersection at ({ixPt.X:F2}, {ixPt.Y:F2})");

            // Travel directions at the intersection
            double dist1 = pl1.GetDistAtPoint(pl1.GetClosestPointTo(ixPt, false));
            // Each station is taken at the point on its polyline closest to the intersection,
            // because an extended or midpoint result may lie on neither polyline.
            double dist2 = pl2.GetDistAtPoint(pl2.GetClosestPointTo(ixPt, false));

            Vector3d dir1 = RoadGeomHelper.TangentAtDistance(pl1, dist1);
            Vector3d dir2 = RoadGeomHelper.TangentAtDistance(pl2, dist2);

            // Left-perpendicular is used for "left side of travel" corners
            Vector3d perp1 = RoadGeomHelper.LeftNormalAtDistance(pl1, dist1);
            Vector3d perp2 = RoadGeomHelper.LeftNormalAtDistance(pl2, dist2);

            // Four corners of the intersection square
            var corners = new[]
            {
                ixPt + perp1 * curbOffset1 + perp2 * curbOffset2,   // NE
                ixPt - perp1 * curbOffset1 + perp2 * curbOffset2,   // NW
                ixPt - perp1 * curbOffset1 - perp2 * curbOffset2,   // SW
                ixPt + perp1 * curbOffset1 - perp2 * curbOffset2    // SE
            };

            // ---- Curb returns (arc at each corner of the intersection) ----
            string crLayer = GetLayer(json, "curbReturn", ref layerMap);
            // Corner i is ixPt shifted by plus or minus curbOffset1 along perp1 and curbOffset2
            // along perp2, with signs (+,+), (-,+), (-,-), (+,-) for corners 0 to 3. Each
            // component below is drawn only when its layerMap entry is present and not blank.
            if (!string.IsNullOrWhiteSpace(crLayer))
            {
                // Each corner is paired with two travel directions leading away from it: corner 0
                // uses dir1 and dir2, corner 1 dir2 and -dir1, corner 2 -dir1 and -dir2, corner 3
                // -dir2 and dir1.
                var cornerTravel1 = new[] { dir1, dir2, -dir1, -dir2 };
                var cornerTravel2 = new[] { dir2, -dir1, -dir2, dir1 };

                for (int i = 0; i < 4; i++)
                {
                    try
                    {
                        Point2d pc = new(corners[i].X, corners[i].Y);
                        Vector2d v1 = new(cornerTravel1[i].X, cornerTravel1[i].Y);
                        Vector2d v2 = new(cornerTravel2[i].X, cornerTravel2[i].Y);

                        // Tangent points: where each road's curb-return meets the main road
                        double d1 = crRadius * 3; // approach distance for arc backing
                        // pt1 and pt2 lie 3 times the radius from the corner along each direction,
                        // 22.5 with the default radius 7.5, and the corner is passed as the fillet
                        // vertex between them.
                        Point2d pt1 = pc + v1 * d1;
                        Point2d pt2 = pc + v2 * d1;

                        var arc = RoadGeomHelper.FilletArc(pt1, pc, pt2, crRadius, out _, out _);
                        // A null result from FilletArc draws nothing for that corner and adds no
                        // log line.
                        if (arc != null)
                        {
                            arc.Layer = crLayer;
                            // Colour index 256 is ByLayer, so the entity takes the chosen layer's
                            // colour; every component below does the same.
                            arc.ColorIndex = 256;
                            entities.Add(RoadGeomHelper.AppendToModelSpace(tr, db, arc).ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure at one corner is logged and the loop moves on to the others;
                        // the summary line below is added regardless.
                        log.Add($"Curb return [{i}] failed: {ex.Message}");
                    }
                }
                log.Add($"Curb returns drawn on '{crLayer}'");
            }

            // ---- Stop bars (short thick lines at stop position on each approach) ----
            string sbLayer = GetLayer(json, "stopBar", ref layerMap);
            if (!string.IsNullOrWhiteSpace(sbLayer))
            {
                DrawStopBars(tr, db, ixPt, dir1, dir2, perp1, perp2, curbOffset1, curbOffset2,
                    stopBarOff, sbLayer, entities, log);
            }

            // ---- Crosswalk (parallel stripes across each approach leg) ----
            string cwLayer = GetLayer(json, "crosswalk", ref layerMap);
            // The crosswalk and ramps also need their flags; with drawCrosswalk false nothing is
            // drawn even when a layer is given.
            if (drawCW && !string.IsNullOrWhiteSpace(cwLayer))
            {
                DrawCrosswalk(tr, db, ixPt, dir1, dir2, perp1, perp2, curbOffset1, curbOffset2,
                    cwWidth, cwStripeW, cwLayer, entities, log);
            }

            // ---- Pedestrian ramps (triangles at each corner) ----
            string prLayer = GetLayer(json, "pedRamp", ref layerMap);
            if (drawRamps && !string.IsNullOrWhiteSpace(prLayer))
            {
                DrawPedRamps(tr, db, corners, perp1, perp2, curbOffset1, curbOffset2, crRadius,
                    prLayer, entities, log);
            }

            // One commit covers all components, so entities from steps that partly failed are
            // kept.
            tr.Commit();
        }

        // Regen runs after the transaction closes so the committed entities show on screen.
        doc.Editor.Regen();

        return JsonConvert.SerializeObject(new
        {
            Success  = true,
            Message  = $"Intersection drawn. {entities.Count} entities created.",
            Entities = entities,
            Log      = log
        });
    }

    // ---- stop bars ----

    static void DrawStopBars(Transaction tr, Database db,
        Point3d ix, Vector3d dir1, Vector3d dir2, Vector3d perp1, Vector3d perp2,
        double off1, double off2, double stopOff, string layer,
        List<string> ents, List<string> log)
    {
        // Stop bar is a line perpendicular to travel direction, offset upstream of the intersection
        var approaches = new[]
        {
            ( dir1, perp1, off1, off2, "Road1-ahead" ),
            (-dir1, perp1, off1, off2, "Road1-behind" ),
            ( dir2, perp2, off2, off1, "Road2-ahead" ),
            (-dir2, perp2, off2, off1, "Road2-behind" )
        };

        // Four bars, one per direction along each road; a bar's distance from the intersection
        // uses the other road's offset, while its length uses its own road's offset.
        foreach (var (dir, perp, lateralOff, crossOff, name) in approaches)
        {
            try
            {
                // The bar sits stopOff beyond the far curb line of the crossing road. Here
                // crossOff is the crossing road's offset, so with the defaults it is 4.2 + 1.0 = 5.2
                // m from the intersection point.
                Point3d barRef = ix + dir * (crossOff + stopOff);
                // The bar reaches 1.0 past the road's own curb offset on each side, so with a 4.2
                // offset and a unit perp it is 2 × 5.2 = 10.4 long.
                double halfW = lateralOff + 1.0;
                Point3d b1 = barRef + perp * halfW;
                Point3d b2 = barRef - perp * halfW;

                var line = new Line(b1, b2);
                line.Layer = layer;
                line.ColorIndex = 256;
                ents.Add(RoadGeomHelper.AppendToModelSpace(tr, db, line).ToString());
            }
            catch (Exception ex)
            {
                // A failed bar is logged by name and the other approaches continue.
                log.Add($"Stop bar {name} failed: {ex.Message}");
            }
        }
        log.Add($"Stop bars drawn on '{layer}'");
    }

    // ---- crosswalk ----

    static void DrawCrosswalk(Transaction tr, Database db,
        Point3d ix, Vector3d dir1, Vector3d dir2, Vector3d perp1, Vector3d perp2,
        double off1, double off2, double totalWidthM, double stripeWidthM, string layer,
        List<string> ents, List<string> log)
    {
        // Draw crosswalk across each approach — stripe-and-gap pattern along travel direction
        var approaches = new[]
        {
            ( dir1, perp2, off2, "Crossing-road1" ),
            ( dir2, perp1, off1, "Crossing-road2" )
        };

        // Only the forward direction of each road gets a crosswalk, so two are drawn: one along
        // dir1 beyond road 2's offset and one along dir2 beyond road 1's.
        foreach (var (dir, perp, lateralOff, name) in approaches)
        {
            try
            {
                // Crosswalk centreline is along travel dir, crossing road at ix offset by lateralOff
                Point3d cwCentre = ix + dir * (lateralOff + totalWidthM / 2.0);
                // Because the band centre is lateralOff plus half the width out, its near edge
                // sits at lateralOff from ixPt; with the defaults the centre is 4.2 + 1.2 = 5.4
                // out.
                double halfWidth = totalWidthM / 2.0;
                double stripeSpacing = stripeWidthM * 2.0; // stripe + equal gap

                int count = 0;
                // Stripes start at the near edge and repeat every stripe plus equal gap, and the
                // 1e-6 tolerance stops a near-zero stripe when rounding leaves along just under
                // halfWidth. With width 2.4 and stripe 0.5, along takes −1.2, −0.2 and 0.8, giving
                // three stripes.
                for (double along = -halfWidth; along < halfWidth - 1e-6; along += stripeSpacing)
                {
                    // The last stripe is clipped to the band edge: from 0.8 the end would be 1.3
                    // but becomes 1.2, so that stripe is 0.4 wide.
                    double endAlong = Math.Min(along + stripeWidthM, halfWidth);
                    Point3d s0 = cwCentre + dir * along;
                    Point3d s1 = cwCentre + dir * endAlong;

                    // Stripe is perpendicular to travel direction (across the crossing road)
                    double stripeHalfLength = lateralOff + 0.5;
                    Point3d a0 = s0 + perp * stripeHalfLength;
                    Point3d a1 = s0 - perp * stripeHalfLength;
                    Point3d b0 = s1 + perp * stripeHalfLength;
                    Point3d b1 = s1 - perp * stripeHalfLength;

                    // The vertex order a0, a1, b1, b0 makes the closed outline run around the
                    // rectangle instead of crossing itself.
                    var pl = new Polyline();
                    pl.AddVertexAt(0, new Point2d(a0.X, a0.Y), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(a1.X, a1.Y), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(b1.X, b1.Y), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(b0.X, b0.Y), 0, 0, 0);
                    pl.Closed = true;
                    pl.Layer = layer;
                    pl.ColorIndex = 256;
                    ents.Add(RoadGeomHelper.AppendToModelSpace(tr, db, pl).ToString());
                    count++;
                }
                // If a stripe throws, the rest of that approach is skipped and the failure is
                // logged instead; stripes already appended stay in the transaction.
                log.Add($"{name}: {count} stripes on '{layer}'");
            }
            catch (Exception ex)
            {
                log.Add($"Crosswalk {name} failed: {ex.Message}");
            }
        }
    }

    // ---- pedestrian ramps ----

    static void DrawPedRamps(Transaction tr, Database db,
        Point3d[] corners, Vector3d perp1, Vector3d perp2,
        double off1, double off2, double crRadius, string layer,
        List<string> ents, List<string> log)
    {
        // A pedestrian ramp is a small triangle at each corner: its base is centred on the corner
        // and its apex points toward the intersection centre.
        double rampWidth = Math.Min(1.5, crRadius * 0.4);
        // rampWidth is 0.4 of the curb-return radius, capped at 1.5: the default 7.5 gives 1.5 and
        // a radius of 3 gives 1.2; the depth is fixed.
        double rampDepth = 1.2;

        // Each entry negates the sign pattern of the matching corner, so corner 0 at +perp1 +perp2
        // gets -perp1 -perp2 and points back toward ixPt.
        var directions = new[]
        {
            ( -perp1 - perp2 ),
            (  perp1 - perp2 ),
            (  perp1 + perp2 ),
            ( -perp1 + perp2 )
        };

        // directions is matched to corners by index, so corners must keep the four-point order
        // built in Execute.
        for (int i = 0; i < corners.Length; i++)
        {
            try
            {
                Point3d corner = corners[i];
                Vector3d inward = directions[i].GetNormal();
                // along is inward turned 90 degrees counter-clockwise in the XY plane and gives
                // the direction of the ramp's base.
                Vector3d along = new Vector3d(-inward.Y, inward.X, 0);

                Point3d p0 = corner + along * rampWidth / 2.0;
                Point3d p1 = corner - along * rampWidth / 2.0;
                Point3d p2 = corner + inward * rampDepth;

                var pl = new Polyline();
                pl.AddVertexAt(0, new Point2d(p0.X, p0.Y), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(p1.X, p1.Y), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(p2.X, p2.Y), 0, 0, 0);
                pl.Closed = true;
                pl.Layer = layer;
                pl.ColorIndex = 256;
                ents.Add(RoadGeomHelper.AppendToModelSpace(tr, db, pl).ToString());
            }
            catch (Exception ex)
            {
                // One failed ramp is logged and the others are still drawn.
                log.Add($"Ped ramp [{i}] failed: {ex.Message}");
            }
        }
        log.Add($"Pedestrian ramps drawn on '{layer}'");
    }

    // ---- geometry helpers ----

    static Point3d? FindIntersection(Polyline a, Polyline b)
    {
        // The collection is shared by both IntersectWith calls; the second runs only when the
        // first found nothing, so it starts empty.
        using var pts = new Point3dCollection();
        // Real crossings are tried first; when there are several, the first point returned is
        // used.
        a.IntersectWith(b, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
        if (pts.Count > 0) return pts[0];

        // Next come crossings of the two curves extended beyond their ends.
        a.IntersectWith(b, Intersect.ExtendBoth, pts, IntPtr.Zero, IntPtr.Zero);
        if (pts.Count > 0) return pts[0];

        double minDist = double.MaxValue;
        Point3d? best = null;
        // Last resort: sample a at steps of one fiftieth of its length from start to end and keep
        // the sample nearest b.
        for (double t = 0; t <= a.Length; t += a.Length / 50.0)
        {
            var p = RoadGeomHelper.PointAlongPolyline(a, t);
            var c = b.GetClosestPointTo(p, false);
            double d = p.DistanceTo(c);
            if (d < minDist)
            {
                minDist = d;
                // The candidate is the midpoint between the sample and its closest point on b, so
                // it need not lie on either line.
                best = p.Add((c - p) / 2.0);
            }
        }

        // The sampled result is accepted only when the lines come within 5 drawing units.
        return minDist < 5 ? best : null;
    }

    static Polyline? GetPolyline(Transaction tr, Database db, string handle)
    {
        try
        {
            // The handle is read as hexadecimal; a malformed string throws and is caught, so any
            // parse or lookup failure returns null.
            var h = new Handle(Convert.ToInt64(handle, 16));
            // An object that exists but is not a Polyline also gives null through the as cast.
            if (db.TryGetObjectId(h, out var id))
                return tr.GetObject(id, OpenMode.ForRead) as Polyline;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns null when the key is absent; Execute treats null and blank alike as a reason to skip
    /// that component.
    /// </summary>
    static string GetLayer(JObject json, string key, ref JObject layerMap)
        => layerMap[key]?.ToString();

    static Dictionary<string, List<string>> Group(List<string> layers)
    {
        // The keys match the layerMap keys in the probe example, plus "other" for names no test
        // matches.
        var groups = new Dictionary<string, List<string>>
        {
            ["curbReturn"]   = new(),
            ["stopBar"]      = new(),
            ["crosswalk"]    = new(),
            ["pedRamp"]      = new(),
            ["noseTriangle"] = new(),
            ["other"]        = new()
        };

        foreach (var name in layers)
        {
            var n = name.ToUpperInvariant();
            // Tests run in order on the upper-cased name and the first match wins: "STOP-BAR-RAMP"
            // lands in stopBar rather than pedRamp.
            string group =
                n.Contains("CURB-RET") || n.Contains("CURBRET") || n.Contains("KERB-RET") ? "curbReturn"
                : n.Contains("STOP") && (n.Contains("BAR") || n.Contains("LINE")) ? "stopBar"
                : n.Contains("CROSSWALK") || n.Contains("CROSS-WALK") || n.Contains("PEDES") || n.Contains("ZEBRA") ? "crosswalk"
                : n.Contains("RAMP") || n.Contains("APS") || n.Contains("ACCESSIBLE") ? "pedRamp"
                : n.Contains("NOSE") || n.Contains("ISLAND") || n.Contains("TRIANGLE") ? "noseTriangle"
                : "other";
            // The name is stored in its original case, and each layer goes into exactly one list.
            groups[group].Add(name);
        }

        return groups;
    }

    /// <summary>
    /// Error replies carry Success false and a one-element Errors array in place of Message.
    /// </summary>
    static string JsonErr(string msg)
        => JsonConvert.SerializeObject(new { Success = false, Errors = new[] { msg } });
}
