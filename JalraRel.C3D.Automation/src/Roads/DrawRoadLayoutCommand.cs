/*
 * Draws a road's plan markings from a JSON request. It reads lane counts, widths, the dash pattern
 * and layer names with defaults, rejects impossible values, and then works in its own locked
 * transaction. The centerline is either an existing polyline found by handle or a polyline built
 * over an alignment's station range. Pavement edges and optional sidewalk edges become offset
 * polylines. Lane and centre lines become either one polyline each or separate dash lines cut at
 * regular stations. The reply lists every created entity with its role, handle(s), layer and
 * offset, and failures return success false with a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Commands;
using JalraRel.C3D.Automation.Commands.AlignmentCmds;
using JalraRel.C3D.Automation.Commands.Params;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Roads
{
    /// <summary>
    /// Plan layout of one road along its centerline polyline (centerlineHandle, as
    /// extract_centerline_polyline draws it; or an alignment's station range): the edges of
    /// pavement as offset polylines, the lane lines between lanes and the centre line as dashes
    /// (dash and gap lengths along the route), or as one polyline with a loaded linetype when
    /// laneLinetype is given, and the sidewalk's back edge when sidewalkWidthM is given.
    /// </summary>
    internal static class DrawRoadLayoutCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            var json = req.RawJson != null ? JObject.Parse(req.RawJson) : new JObject();
            double laneW = json["laneWidthM"]?.Value<double>() ?? 3.5;
            int lanesEach = json["lanesEachSide"]?.Value<int>() ?? 1;
            // A per-side count overrides lanesEachSide. For example, lanesEachSide 2 with
            // lanesRight 3 gives 2 left and 3 right.
            int lanesLeft = json["lanesLeft"]?.Value<int>() ?? lanesEach;
            int lanesRight = json["lanesRight"]?.Value<int>() ?? lanesEach;
            double swW = json["sidewalkWidthM"]?.Value<double>() ?? 0;
            double dashLen = json["dashLengthM"]?.Value<double>() ?? 3.0;
            double gapLen = json["gapLengthM"]?.Value<double>() ?? 9.0;
            // Only "solid" and "none" change behaviour below. Any other value draws a dashed
            // centre line.
            string centerStyle = (json["centerLineStyle"]?.ToString() ?? "dashed").ToLowerInvariant();
            string laneLinetype = json["laneLinetype"]?.ToString();
            // One side may have zero lanes, but not both.
            if (laneW <= 0 || lanesLeft < 0 || lanesRight < 0 || lanesLeft + lanesRight == 0)
                return Err("laneWidthM must be > 0 and at least one lane is needed (lanesEachSide / lanesLeft / lanesRight).");
            // A positive dashLen keeps the station step dashLen + gapLen above zero even when the
            // gap is 0.
            if (dashLen <= 0 || gapLen < 0)
                return Err("dashLengthM must be > 0 and gapLengthM ≥ 0.");
            var lm = json["layerMap"] as JObject ?? new JObject();
            string epLayer = lm["ep"]?.ToString() ?? "C-ROAD-EP";
            string laneLayer = lm["laneLine"]?.ToString() ?? "C-ROAD-LANE";
            string centerLayer = lm["centerLine"]?.ToString() ?? laneLayer;
            string swLayer = lm["sidewalk"]?.ToString() ?? "C-ROAD-SWLK";

            var entities = new List<object>();
            int dashes = 0;
            string linetypeUsed = null;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                Polyline cl;
                bool ownCenterline = false;
                // roadHandle is accepted when centerlineHandle is absent.
                string clHandle = json["centerlineHandle"]?.ToString() ?? json["roadHandle"]?.ToString();
                if (!string.IsNullOrWhiteSpace(clHandle))
                {
                    // A bad handle or a failed open gives null and the error below. Early returns
                    // dispose the transaction uncommitted.
                    try { cl = tr.GetObject(ParamsHelper.ParseHandle(db, clHandle), OpenMode.ForRead) as Polyline; }
                    catch { cl = null; }
                    if (cl == null) return Err($"centerlineHandle '{clHandle}' not found or not a polyline.");
                }
                else
                {
                    string name = json["alignmentName"]?.ToString();
                    if (string.IsNullOrWhiteSpace(name)) return Err("centerlineHandle (a centerline polyline) or alignmentName is required.");
                    var al = AlignmentCommands.ResolveAlignment(tr, db, name);
                    if (al == null) return Err($"Alignment '{name}' not found.");
                    double a = json["stationFrom"]?.Value<double>() ?? al.StartingStation, b = json["stationTo"]?.Value<double>() ?? al.EndingStation;
                    // The range is ordered and clamped to the alignment. For example, an alignment
                    // from 0 to 500 with stationFrom 600 and stationTo 100 yields 100 to 500.
                    cl = AlignmentPolylineBuilder.CreateCenterlinePolyline(al, Math.Max(al.StartingStation, Math.Min(a, b)), Math.Min(al.EndingStation, Math.Max(a, b)));
                    // Marks the polyline as created here, so it is disposed at the end. In this
                    // case the reply's centerlineHandle is null.
                    ownCenterline = true;
                }

                RoadGeomHelper.EnsureLayer(tr, db, epLayer, 1);
                RoadGeomHelper.EnsureLayer(tr, db, laneLayer, 2);
                RoadGeomHelper.EnsureLayer(tr, db, centerLayer, 2);
                ObjectId linetype = string.IsNullOrWhiteSpace(laneLinetype) ? ObjectId.Null : RoadGeomHelper.EnsureLinetype(tr, db, laneLinetype);
                // The reply reports the linetype only if EnsureLinetype returned a real id.
                if (!linetype.IsNull) linetypeUsed = laneLinetype;

                // Edges (and the sidewalk's back edge) are solid offset polylines; offsets are
                // signed as on the alignment, right positive.
                foreach (var (role, off, layer) in new[]
                {
                    ("ep_left", -lanesLeft * laneW, epLayer), ("ep_right", lanesRight * laneW, epLayer),
                    ("sidewalk_left", -(lanesLeft * laneW + swW), swLayer), ("sidewalk_right", lanesRight * laneW + swW, swLayer),
                })
                {
                    // The sidewalk's back edge lies beyond the pavement edge. For example, 2 left
                    // lanes of 3.5 m with swW 2 give an offset of −9.0.
                    if (role.StartsWith("sidewalk") && swW <= 0) continue;
                    if (role.StartsWith("sidewalk")) RoadGeomHelper.EnsureLayer(tr, db, swLayer, 3);
                    var edge = RoadGeomHelper.OffsetPolyline(cl, off);
                    edge.Layer = layer;
                    entities.Add(new { role, handle = RoadGeomHelper.AppendToModelSpace(tr, db, edge).Handle.ToString(), layer, offsetM = off });
                }

                // Lane lines between lanes, then the centre line between the two directions.
                var marks = new List<(string Role, double Off, string Layer)>();
                // Lines between lanes only. With 3 lanes of 3.5 m, they sit at ±3.5 and ±7.0,
                // while ±10.5 is the edge of pavement drawn above.
                for (int k = 1; k < lanesLeft; k++) marks.Add(("lane_line_left_" + k, -k * laneW, laneLayer));
                for (int k = 1; k < lanesRight; k++) marks.Add(("lane_line_right_" + k, k * laneW, laneLayer));
                // A centre line needs lanes on both sides.
                if (lanesLeft > 0 && lanesRight > 0 && centerStyle != "none") marks.Add(("center_line", 0.0, centerLayer));
                foreach (var (role, off, layer) in marks)
                {
                    // A zero offset clones the centerline instead of offsetting it.
                    var line = Math.Abs(off) < 1e-9 ? (Polyline)cl.Clone() : RoadGeomHelper.OffsetPolyline(cl, off);
                    // && binds tighter than ||, so a solid centre line or any loaded linetype
                    // produces one polyline instead of dashes.
                    if (role == "center_line" && centerStyle == "solid" || !linetype.IsNull)
                    {
                        line.Layer = layer;
                        // A solid centre line keeps its layer's linetype even when laneLinetype is
                        // given.
                        if (!linetype.IsNull && !(role == "center_line" && centerStyle == "solid")) line.Linetype = laneLinetype;
                        entities.Add(new { role, handle = RoadGeomHelper.AppendToModelSpace(tr, db, line).Handle.ToString(), layer, offsetM = off });
                        continue;
                    }
                    // One dash at the start of each dash+gap chord along the line.
                    var stations = RoadGeomHelper.Stations(line, dashLen + gapLen).ToList();
                    var pieces = new List<Line>();
                    for (int i = 0; i + 1 < stations.Count; i++)
                    {
                        var p = RoadGeomHelper.PointAlongPolyline(line, stations[i]);
                        var q = RoadGeomHelper.PointAlongPolyline(line, stations[i + 1]);
                        RoadGeomHelper.DashPattern(new Point2d(p.X, p.Y), new Point2d(q.X, q.Y), dashLen, gapLen, pieces);
                    }
                    // Only the dash Lines are added to the drawing, so the temporary polyline is
                    // released.
                    line.Dispose();
                    var handles = new List<string>();
                    foreach (var dash in pieces)
                    {
                        dash.Layer = layer;
                        handles.Add(RoadGeomHelper.AppendToModelSpace(tr, db, dash).Handle.ToString());
                    }
                    dashes += handles.Count;
                    entities.Add(new { role, handles, layer, offsetM = off, dashLengthM = dashLen, gapLengthM = gapLen });
                }

                // The length is read before a self-built centerline is disposed.
                double length = cl.Length;
                if (ownCenterline) cl.Dispose();
                tr.Commit();
                // Runs after the commit, so the redraw sees the new entities.
                GraphicsRefresh.AfterEntityEdit(doc, req);
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    action = "draw_road_layout",
                    centerlineHandle = clHandle,
                    lengthM = length,
                    laneWidthM = laneW,
                    lanesLeft,
                    lanesRight,
                    pavementWidthM = (lanesLeft + lanesRight) * laneW,
                    laneLinetype = linetypeUsed,
                    dashCount = dashes,
                    entities,
                    message = $"Road layout drawn: {entities.Count} element(s), {dashes} dash(es).",
                });
            }
        }

        /// <summary>
        /// Failures keep the same action name as the success reply.
        /// </summary>
        private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, action = "draw_road_layout", message = msg });
    }
}
