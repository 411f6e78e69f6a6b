/*
 * Handles the draw_driveway request in one of two modes, chosen by a probe flag in the request
 * JSON. The probe path reads the layer table and returns the layer names, sorted and grouped by
 * substring guesses, plus an example request. The draw path checks the layers named in layerMap
 * and resolves the centerline polyline from its hex handle. Then, for each driveway spec, it
 * offsets stations along the centerline to the curb and beyond, and appends an outline, an
 * optional hatch and two drop-curb lines to model space. All driveways share one locked
 * transaction, committed once, and the collected handles and log lines come back as JSON.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Roads
{
    /// <summary>
    /// Draw a driveway crossing at a station.
    ///
    /// Workflow:
    ///   1. Probe: send {probe:true} → get layer list + an example request
    ///   2. Send draw_driveway with layerMap, centerlineHandle and driveways
    ///
    /// Each driveway:
    ///   - Driveway outline polygon: 2 driveway edges + 2 straight flares at the curb offset
    ///   - Drop-curb markers: a short line along the curb at each driveway edge
    ///   - Hatch fill (optional): pattern from hatchPattern (default ANSI37) in a hatch layer
    ///
    /// Direct call params (for draw_driveway):
    ///   layerMap: dictionary — keys: outline (or driveway), dropCurb, hatch
    ///     (values are layer names the user assigned)
    ///   centerlineHandle: hex handle of the centerline LWPOLYLINE
    ///   curbFaceOffset: meters from centerline (default 4.2)
    ///   driveways: JSON array of the driveway specs
    /// </summary>
    internal static class DrawDrivewayCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            // A missing RawJson becomes an empty object, so the call falls through to draw mode
            // and fails there with the layerMap error.
            JObject raw = req.RawJson != null ? JObject.Parse(req.RawJson) : new JObject();

            bool probe = raw["probe"]?.Value<bool>() ?? false;
            if (probe)
            {
                return ProbeMode(db);
            }

            return DrawMode(doc, db, raw);
        }

        private static string ProbeMode(Database db)
        {
            // Collects every layer that is not erased and whose name does not start with '*'.
            List<string> names = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!ltr.IsErased && !ltr.Name.StartsWith("*"))
                    {
                        names.Add(ltr.Name);
                    }
                }
            }

            // Sorting is case-insensitive, so 'road' and 'ROAD-EDGE' sort by letters alone and not
            // by ASCII case order.
            names.Sort(StringComparer.OrdinalIgnoreCase);

            // Group layer names by their likely use
            List<string> drivewayGuesses = new List<string>();
            List<string> flareGuesses = new List<string>();
            List<string> otherGuesses = new List<string>();
            foreach (string n in names)
            {
                // Each name lands in the first bucket whose substrings it contains; the driveway
                // test runs first, so a name like 'DRIVE-ACCESS' counts as a driveway guess, not a
                // flare guess.
                string U = n.ToUpperInvariant();
                if (U.Contains("DRIV") || U.Contains("DWAY") || U.Contains("CROSS-ACC"))
                {
                    drivewayGuesses.Add(n);
                }
                else if (U.Contains("DROP") || U.Contains("ACCESS") || U.Contains("RAMP") || U.Contains("BLISTER"))
                {
                    flareGuesses.Add(n);
                }
                else
                {
                    otherGuesses.Add(n);
                }
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                probe = true,
                message = "Assign a layer to each driveway component, then call draw_driveway.",
                likely = new
                {
                    driveway = drivewayGuesses,
                    flare = flareGuesses,
                    other = otherGuesses
                },
                allLayers = names,
                example = new
                {
                    action = "draw_driveway",
                    centerlineHandle = "<hex handle>",
                    curbFaceOffset = 4.2,
                    hatchPattern = "ANSI37",
                    hatchScale = 0.5,
                    driveways = new[]
                    {
                        new
                        {
                            stationM = 42.5,
                            side = "right",
                            widthM = 5.0,
                            depthM = 6.0,
                            flareRadius = 1.5
                        }
                    },
                    layerMap = new
                    {
                        driveway = "<pick from allLayers>",
                        flare = "<pick from allLayers>",
                        dropCurb = "<pick from allLayers>"
                    }
                }
            }, Formatting.Indented);
        }

        private static string DrawMode(Document doc, Database db, JObject raw)
        {
            var layerMapToken = raw["layerMap"] as JObject;
            if (layerMapToken == null)
            {
                // Draw mode cannot pick layers on its own, so a request without layerMap is
                // refused before any drawing work.
                return Err("layerMap is required. Run with probe:true first.");
            }

            // Returns null when the key is absent; the caller uses that null to skip the matching
            // component.
            Func<string, string> LayerOf = o => layerMapToken[o]?.ToString();

            // This read-only pass rejects the whole request if any non-blank layer name is
            // missing, so nothing gets drawn on a layer that does not exist. Blank values pass
            // here and later mean that component is not drawn.
            using (Transaction tr0 = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)tr0.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (var kv in layerMapToken.Properties())
                {
                    string lName = kv.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(lName) && !lt.Has(lName))
                    {
                        return Err("Layer '" + lName + "' (for '" + kv.Name + "') not found in drawing.");
                    }
                }
            }

            string centerlineHandleStr = raw["centerlineHandle"]?.ToString();
            if (string.IsNullOrWhiteSpace(centerlineHandleStr))
            {
                return Err("centerlineHandle is required.");
            }

            // Optional settings default to a 4.2 m curb face, the ANSI37 pattern and a 0.5 hatch
            // scale.
            double curbFaceOffset = raw["curbFaceOffset"]?.Value<double>() ?? 4.2;
            string hatchPattern = raw["hatchPattern"]?.ToString() ?? "ANSI37";
            double hatchScale = raw["hatchScale"]?.Value<double>() ?? 0.5;
            var driveways = raw["driveways"] as JArray;
            if (driveways == null || driveways.Count == 0)
            {
                return Err("driveways array is required and must have at least one entry.");
            }

            var created = new List<string>();
            var log = new List<string>();

            // The document lock is needed to write to the database; every driveway goes into this
            // one transaction.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Polyline cl = null;
                try
                {
                    // Convert.ToInt64 with base 16 throws on a string that is not hex; the empty
                    // catch turns that into the not-found error below.
                    Handle h = new Handle(Convert.ToInt64(centerlineHandleStr, 16));
                    ObjectId id;
                    if (db.TryGetObjectId(h, out id))
                    {
                        // The 'as' cast leaves cl null when the handle points to an entity that is
                        // not a Polyline.
                        cl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    }
                }
                catch { }

                if (cl == null)
                {
                    // Returning here disposes the transaction without committing, so the drawing
                    // is left unchanged.
                    return Err("centerlineHandle '" + centerlineHandleStr + "' not found or not a polyline.");
                }

                foreach (JObject d in driveways)
                {
                    // A failure in one driveway is logged and the loop goes on to the next. Any
                    // entities that driveway had already appended stay in the transaction and are
                    // committed with the rest.
                    try
                    {
                        double stationM = d["stationM"]?.Value<double>() ?? 0;
                        // Only 'left', in any case, selects the left side; any other value draws
                        // on the right.
                        string side = d["side"]?.ToString()?.ToLower() ?? "right";
                        double widthM = d["widthM"]?.Value<double>() ?? 5.0;
                        double depthM = d["depthM"]?.Value<double>() ?? 6.0;
                        double flareRadius = d["flareRadius"]?.Value<double>() ?? 1.5;

                        DrawOneDriveway(tr, db, cl, stationM, side, widthM, depthM, curbFaceOffset,
                            flareRadius, hatchPattern, hatchScale,
                            LayerOf("outline") ?? LayerOf("driveway"), LayerOf("hatch"), LayerOf("dropCurb"),
                            created, log);

                        log.Add($"Driveway drawn at station {stationM:F1} m ({side} side)");
                    }
                    catch (Exception ex)
                    {
                        log.Add("Driveway failed: " + ex.Message);
                    }
                }

                // A single commit after the loop keeps every driveway that succeeded, even if
                // others failed.
                tr.Commit();
            }

            // The regen refreshes the display so the committed entities show up.
            doc.Editor.Regen();

            return JsonConvert.SerializeObject(new
            {
                success = true,
                message = $"{log.Count} driveway(s) processed. {created.Count} entities created.",
                handles = created,
                log
            });
        }

        private static void DrawOneDriveway(
            Transaction tr, Database db,
            Polyline cl,
            double stationM, string side,
            double widthM, double depthM,
            double curbOffset, double flareRadius,
            string hatchPattern, double hatchScale,
            string outlineLayer, string hatchLayer, string dropCurbLayer,
            List<string> handles, List<string> log)
        {
            // Example: station 42.5, width 5.0 and flare 1.5 give startM 40.0, endM 45.0,
            // flareBeforeM 38.5 and flareAfterM 46.5. Each value is clamped to [0, cl.Length], so
            // a driveway at station 1.0 starts at 0.0.
            double halfW = widthM / 2.0;
            double startM = Math.Max(0.0, stationM - halfW);
            double endM = Math.Min(cl.Length, stationM + halfW);

            // Flare extends further along the centerline before and after
            double flareBeforeM = Math.Max(0.0, startM - flareRadius);
            double flareAfterM = Math.Min(cl.Length, endM + flareRadius);

            // +1 keeps the left normal for the left side; -1 flips it to the right.
            int sideDir = (side == "left") ? 1 : -1;

            // Driveway edge stations: flare-before → driveway-start → driveway-end → flare-after
            Point3d flareBeforeCL = RoadGeomHelper.PointAlongPolyline(cl, flareBeforeM);
            Point3d startCL = RoadGeomHelper.PointAlongPolyline(cl, startM);
            Point3d endCL = RoadGeomHelper.PointAlongPolyline(cl, endM);
            Point3d flareAfterCL = RoadGeomHelper.PointAlongPolyline(cl, flareAfterM);

            // Inner point at curb offset
            Vector3d nFlareBefore = RoadGeomHelper.LeftNormalAtDistance(cl, flareBeforeM) * sideDir;
            Vector3d nStart = RoadGeomHelper.LeftNormalAtDistance(cl, startM) * sideDir;
            Vector3d nEnd = RoadGeomHelper.LeftNormalAtDistance(cl, endM) * sideDir;
            Vector3d nFlareAfter = RoadGeomHelper.LeftNormalAtDistance(cl, flareAfterM) * sideDir;

            // Each curb point is its centerline point pushed out by curbOffset along the side
            // normal.
            Point3d innerFlareBefore = flareBeforeCL + nFlareBefore * curbOffset;
            Point3d innerStart = startCL + nStart * curbOffset;
            Point3d innerEnd = endCL + nEnd * curbOffset;
            Point3d innerFlareAfter = flareAfterCL + nFlareAfter * curbOffset;

            // Outer corners at driveway depth beyond the curb
            Point3d outerStart = innerStart + nStart * depthM;
            Point3d outerEnd = innerEnd + nEnd * depthM;

            // ─── Outline polygon ───
            // Going around: flare-before curb → driveway start → driveway outer → driveway end → flare-after curb
            if (!string.IsNullOrWhiteSpace(outlineLayer))
            {
                // The six vertices run in order: flare-before curb, driveway-start curb, outer
                // start, outer end, driveway-end curb, flare-after curb. Closing the polyline
                // joins the last vertex back to the first.
                Polyline outline = new Polyline();
                int iv = 0;

                outline.AddVertexAt(iv++, new Point2d(innerFlareBefore.X, innerFlareBefore.Y), 0, 0, 0);
                outline.AddVertexAt(iv++, new Point2d(innerStart.X, innerStart.Y), 0, 0, 0);
                outline.AddVertexAt(iv++, new Point2d(outerStart.X, outerStart.Y), 0, 0, 0);
                outline.AddVertexAt(iv++, new Point2d(outerEnd.X, outerEnd.Y), 0, 0, 0);
                outline.AddVertexAt(iv++, new Point2d(innerEnd.X, innerEnd.Y), 0, 0, 0);
                outline.AddVertexAt(iv++, new Point2d(innerFlareAfter.X, innerFlareAfter.Y), 0, 0, 0);

                outline.Closed = true;
                outline.Layer = outlineLayer;
                // Colour index 256 is ByLayer, so the entity takes the colour of its assigned
                // layer.
                outline.ColorIndex = 256;

                ObjectId oid = RoadGeomHelper.AppendToModelSpace(tr, db, outline);
                handles.Add(oid.Handle.ToString());

                // ─── Hatch fill ───
                if (!string.IsNullOrWhiteSpace(hatchLayer))
                {
                    // A hatch failure is logged alone and leaves the outline in place.
                    try
                    {
                        Hatch hatch = new Hatch();
                        hatch.SetDatabaseDefaults(db);
                        hatch.SetHatchPattern(HatchPatternType.PreDefined, hatchPattern);
                        hatch.PatternScale = hatchScale;
                        // The pattern is rotated 45 degrees (π/4 radians).
                        hatch.PatternAngle = Math.PI / 4;
                        hatch.Layer = hatchLayer;
                        hatch.ColorIndex = 256;
                        hatch.Associative = false;

                        // The hatch is put into model space before its loop is added. The loop
                        // refers to the outline polyline, already appended above, by its ObjectId.
                        ObjectId hid = RoadGeomHelper.AppendToModelSpace(tr, db, hatch);
                        handles.Add(hid.Handle.ToString());

                        ObjectIdCollection loop = new ObjectIdCollection { oid };
                        hatch.AppendLoop(HatchLoopTypes.Default, loop);
                        // Associative is false, so the hatch is computed once from the outline and
                        // will not follow later edits to it.
                        hatch.EvaluateHatch(true);
                    }
                    catch (Exception ex)
                    {
                        log.Add("Hatch failed: " + ex.Message);
                    }
                }
            }

            // ─── Drop-curb markers ───
            if (!string.IsNullOrWhiteSpace(dropCurbLayer))
            {
                // Each marker is 2 × 0.3 = 0.6 m long and centred on the curb point.
                double markerWidth = 0.3;
                // One marker goes at each driveway edge. They do not depend on the outline layer,
                // so they are drawn even when no outline is.
                DrawDropCurbMarker(tr, db, startCL, nStart, curbOffset, markerWidth, dropCurbLayer, handles);
                DrawDropCurbMarker(tr, db, endCL, nEnd, curbOffset, markerWidth, dropCurbLayer, handles);
            }
        }

        private static void DrawDropCurbMarker(Transaction tr, Database db,
            Point3d clPt, Vector3d n, double curbOffset,
            double markerWidth, string layer, List<string> handles)
        {
            Point3d innerPt = clPt + n * curbOffset;
            // Rotating the normal by +90° gives the direction along the curb, so the marker lies
            // along the curb face, not across it.
            Vector3d perp = new Vector3d(-n.Y, n.X, 0);
            Point3d ptA = innerPt + perp * markerWidth;
            Point3d ptB = innerPt - perp * markerWidth;

            Line ln = new Line(ptA, ptB);
            ln.Layer = layer;
            ln.ColorIndex = 256;
            ObjectId id = RoadGeomHelper.AppendToModelSpace(tr, db, ln);
            handles.Add(id.Handle.ToString());
        }

        private static string Err(string msg)
        {
            // Errors use the same success/errors shape in every case, with one message in the
            // array.
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
        }
    }
}
