/*
 * Walks every model-space entity once, tallying layers and types, widening map extents, keeping
 * dimension values, text, closed driveway outlines and block counts, and sorting polylines into
 * lists by substrings of their layer names. After that loop, Civil 3D alignments, surfaces,
 * corridors, assemblies, subassemblies and view frame groups are read through reflection, so
 * nothing here is compiled against Civil 3D types. Dimension clusters and polyline spreads then
 * give widths, and ClassifyRoad turns those into a lane count, environment and class. The steps
 * must run in this order, because each reads fields the earlier ones set. The filled
 * RoadIntelligence, with its text summary, is returned as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Intelligence
{
    /// <summary>
    /// SCAN_DRAWING — Deep analysis of a road drawing.
    /// Identifies furniture, driveways, measurements, road class, sides, lanes.
    /// </summary>
    internal static class ScanDrawingCommand
    {
        // ── Furniture keyword map ─────────────────────────────────────────────
        private static readonly (string[] Keywords, string Type)[] FurnitureRules =
        {
            (new[]{"LITE","LIGHT","LAMP","LANTERN","LUMINAIRE"}, "Street Light"),
            (new[]{"HYDT","HYDRANT","FIRE-HYD"},                 "Fire Hydrant"),
            (new[]{"SIGN","ROADSIGN","WAYFIND"},                  "Traffic Sign"),
            (new[]{"SIGNAL","TRAFSIG"},                           "Traffic Signal"),
            (new[]{"BENCH","SEAT","SEATING"},                     "Bench"),
            (new[]{"TREE","PLANTING","SHRUB"},                    "Tree / Planting"),
            (new[]{"BIKERACK","BIKE-RACK","CYCLERACK"},           "Bike Rack"),
            (new[]{"CATCHBASIN","CATCH-BASIN","CB-"},             "Catch Basin"),
            (new[]{"MANHOLE","MH-"},                              "Manhole"),
            (new[]{"BOLLARD","POST-"},                            "Bollard"),
            (new[]{"TACT","DETECTABLE"},                          "Tactile Warning"),
            (new[]{"ACCESSIBLE","CURB-RAMP","DROP-CURB"},        "Accessible Ramp"),
            (new[]{"GUARDRAIL","BARRIER-POST"},                   "Guard / Barrier"),
            (new[]{"UTILBOX","UTIL-BOX","CABINET"},               "Utility Cabinet"),
        };

        /// <summary>
        /// The caller supplies an open transaction. Every object is opened ForRead, so the scan
        /// changes nothing in the database. The result is the JSON form of the RoadIntelligence,
        /// with Summary already filled by BuildNarrative.
        /// </summary>
        public static string Run(Transaction tr, Database db)
        {
            var r     = new RoadIntelligence();
            var bt    = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var ms    = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // Holds only Measurement values strictly between 0.05 and 500. AnalyseDimensions later
            // clusters them to find repeated widths.
            var dimVals      = new List<double>();
            var dimPositions = new List<(double Y, double Bot, double Top)>();

            // Polyline collectors by semantic role
            var curbFace    = new List<Polyline>();
            var curbBack    = new List<Polyline>();
            var sidewalk    = new List<Polyline>();
            var row         = new List<Polyline>();
            // Dashed markings arrive here as many short pieces. MeasureWidthsFromGeometry merges
            // collinear pieces before it counts lines.
            var laneMarkings= new List<Polyline>();
            var corridor    = new List<Polyline>();
            var geomLines   = new List<Polyline>();

            foreach (ObjectId id in ms)
            {
                Entity ent;
                // An object that fails to open, or that is not an Entity, is skipped so that one
                // bad object does not end the whole scan.
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (ent is null || ent.IsErased) continue;

                // The uppercased layer name drives every substring test below. The counts use the
                // original casing, so "Road" and "ROAD" are kept as two separate keys.
                string layer = (ent.Layer ?? "").ToUpperInvariant();
                string type  = ent.GetType().Name;

                // ── Layer / type counts ─────────────────────────────────
                r.LayerCounts[ent.Layer ?? ""] =
                    r.LayerCounts.TryGetValue(ent.Layer ?? "", out int lc) ? lc + 1 : 1;
                // Keyed by runtime class name, such as "Polyline", "BlockReference" or a Civil 3D
                // class name. ClassifyCivilObject later matches on this same string.
                r.TypeCounts[type] =
                    r.TypeCounts.TryGetValue(type, out int tc) ? tc + 1 : 1;

                // ── Map extents ─────────────────────────────────────────
                try
                {
                    // Reading GeometricExtents throws for entities that have no extents. The catch
                    // below skips those entities without stopping the loop.
                    var ext = ent.GeometricExtents;
                    // Only entities whose lower-left corner lies above 1 in both X and Y widen the
                    // bounds. Geometry at or below those values leaves MinX/MinY/MaxX/MaxY
                    // unchanged.
                    if (ext.MinPoint.X > 1 && ext.MinPoint.Y > 1)
                    {
                        if (ext.MinPoint.X < r.MinX) r.MinX = ext.MinPoint.X;
                        if (ext.MinPoint.Y < r.MinY) r.MinY = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > r.MaxX) r.MaxX = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > r.MaxY) r.MaxY = ext.MaxPoint.Y;
                    }
                }
                catch { /* some entities don't support extents */ }

                // ── Dimensions ──────────────────────────────────────────
                if (ent is Dimension dim)
                {
                    try
                    {
                        // The kept range is open at both ends. For example, 3.5 is kept, while
                        // 0.05, 0.02 and 750 are dropped.
                        double m = dim.Measurement;
                        if (m > 0.05 && m < 500) dimVals.Add(m);
                        // Only non-blank DimensionText values are stored as labels. A dimension
                        // with empty text still adds its Measurement above.
                        string txt = dim.DimensionText;
                        if (!string.IsNullOrWhiteSpace(txt))
                            r.DimLabels.Add(txt);
                    }
                    catch { }
                }

                // ── Text / labels ───────────────────────────────────────
                HarvestText(ent, type, layer, r);

                // ── Polylines — classify by layer ───────────────────────
                if (ent is Polyline pl)
                {
                    // The first matching branch wins, so a layer whose name fits several tests
                    // lands only in the earliest one. For example, a layer holding both
                    // "CURB-FACE" and "LANE" goes to curbFace.
                    if (layer.Contains("EP") || layer.Contains("EDGE-OF-PAVEM") || layer.Contains("EOP"))
                        dimPositions.Add(BboxOf(pl));
                    else if (layer.Contains("CURB-FACE"))
                        curbFace.Add(pl);
                    else if (layer.Contains("CURB-BACK"))
                        curbBack.Add(pl);
                    else if (layer.Contains("SWLK") || layer.Contains("SIDEW"))
                        sidewalk.Add(pl);
                    else if (layer.Contains("ROW") || layer.Contains("RIGHT-OF-WAY"))
                        row.Add(pl);
                    else if (layer.Contains("MRKG") || layer.Contains("MARK") || layer.Contains("LANE"))
                        laneMarkings.Add(pl);
                    else if (layer.Contains("CORR"))
                        corridor.Add(pl);
                    else if (layer.Contains("GEOM") || layer.Contains("ALGN") || layer.Contains("CLRD"))
                        geomLines.Add(pl);
                    else if (layer.Contains("DRIV") || layer.Contains("DWAY"))
                    {
                        // Only closed outlines are recorded. The centre is the middle of the
                        // extents box: X 100–110 and Y 200–206 give (105, 203). Perimeter is the
                        // polyline Length, and IsNew is set when the layer contains "-N" or "NEW".
                        if (pl.Closed)
                            r.DrivewaySummary.Add(new DrivewayRecord
                            {
                                Handle    = id.Handle.ToString(),
                                CentreX   = (pl.GeometricExtents.MinPoint.X + pl.GeometricExtents.MaxPoint.X) / 2,
                                CentreY   = (pl.GeometricExtents.MinPoint.Y + pl.GeometricExtents.MaxPoint.Y) / 2,
                                Perimeter = pl.Length,
                                IsNew     = layer.Contains("-N") || layer.Contains("NEW"),
                            });
                    }
                }

                // ── Block references — furniture ────────────────────────
                if (ent is BlockReference br)
                {
                    // Name is tried first. If reading it throws or gives a blank, the name of the
                    // referenced block table record is used instead.
                    string blkName = "";
                    try { blkName = br.Name; } catch { }
                    if (string.IsNullOrWhiteSpace(blkName))
                        try { blkName = ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; } catch { }

                    string blkUp = blkName.ToUpperInvariant();
                    string layerUp = layer;

                    // Returns the first furniture type whose keyword appears in the block name or
                    // the layer, or null when none does.
                    string matchedType = ClassifyBlock(blkUp, layerUp);
                    if (matchedType != null)
                        r.StreetFurniture[matchedType] =
                            r.StreetFurniture.TryGetValue(matchedType, out int fc) ? fc + 1 : 1;

                    // Every block reference is counted by name, matched or not. BuildNarrative
                    // lists these counts when no furniture was recognised.
                    r.BlockNames[blkName] =
                        r.BlockNames.TryGetValue(blkName, out int bnc) ? bnc + 1 : 1;
                }

                // ── Civil objects by type name ──────────────────────────
                ClassifyCivilObject(ent, type, r);
            }

            // ── Read corridor assembly structure from Civil 3D ────────────
            ReadCorridorData(tr, db, r);

            // ── Analyse dimensions: derive standard widths ────────────────
            AnalyseDimensions(dimVals, r);

            // ── Measure cross-section from geometry ───────────────────────
            MeasureWidthsFromGeometry(curbFace, curbBack, sidewalk, row, laneMarkings, corridor, r);

            // ── Determine road class ──────────────────────────────────────
            ClassifyRoad(r);

            // ── Build narrative ───────────────────────────────────────────
            r.Summary = BuildNarrative(r);

            // Serialized with default Newtonsoft settings, so the output holds the public members
            // of RoadIntelligence, including Summary.
            return JsonConvert.SerializeObject(r, Formatting.Indented);
        }

        // ══════════════════════════════════════════════════════════════════
        // DIMENSION ANALYSIS
        // ══════════════════════════════════════════════════════════════════

        private static void AnalyseDimensions(List<double> vals, RoadIntelligence r)
        {
            // With no usable dimensions, AllDimValues, DimClusters and every derived width keep
            // their existing values.
            if (vals.Count == 0) return;

            // Copy raw sorted values into RoadIntelligence
            r.AllDimValues = vals.OrderBy(v => v).ToList();

            // Cluster near-identical values to find the most repeated measurements
            var clusters = Cluster(vals, 0.25)
                           .OrderByDescending(c => c.Values.Count)
                           .ToList();

            // Clusters are visited largest first. The first cluster in a range claims that width,
            // and later ones cannot replace it because each branch requires the field to be zero.
            // For example, 3.5, 3.5, 3.6 and 0.5 give LaneWidth ≈ 3.533 (count 3) and CurbWidth
            // 0.5.
            foreach (var cluster in clusters)
            {
                double avg = cluster.Average;
                int count  = cluster.Values.Count;

                // Lane width: the single most common repeated dimension in 2.5–4.5m range
                if (avg >= 2.5 && avg <= 4.5 && r.LaneWidth == 0)
                {
                    // The ranges share end points, and the branch tested first wins. An average of
                    // exactly 2.5 becomes a lane width, and 14.0 becomes HalfRoadWidth rather than
                    // TotalROW.
                    r.LaneWidth = avg;
                }
                else if (avg >= 1.0 && avg <= 2.5 && r.SidewalkWidth == 0 &&
                         r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("SWLK")))
                {
                    // A sidewalk width is taken only when some layer name contains "SWLK". Without
                    // one, an average of exactly 1.0 falls through to the curb branch.
                    r.SidewalkWidth = avg;
                }
                else if (avg >= 0.3 && avg <= 1.0 && r.CurbWidth == 0)
                {
                    r.CurbWidth = avg;
                }
                else if (avg >= 5.0 && avg <= 14.0 && r.HalfRoadWidth == 0)
                {
                    r.HalfRoadWidth = avg;
                }
                else if (avg >= 14.0 && avg <= 60.0 && r.TotalROW == 0)
                {
                    r.TotalROW = avg;
                }

                // Every cluster is recorded with its label, whether or not it set one of the
                // widths above.
                r.DimClusters.Add(new DimCluster
                {
                    Value = Math.Round(avg, 3),
                    Count = count,
                    Label = InterpretDim(avg, r)
                });
            }
        }

        /// <summary>
        /// Thresholds are tested in ascending order, and the first bound the value is below wins.
        /// For example, 0.5 gives "curb &amp; gutter width", 3.5 gives "lane width" and 12 gives
        /// "full carriageway or half-ROW".
        /// </summary>
        private static string InterpretDim(double v, RoadIntelligence r)
        {
            if (v < 0.05)   return "detail / tolerance";
            if (v < 0.35)   return "curb reveal / setback";
            if (v < 0.80)   return "curb & gutter width";
            if (v < 1.20)   return "median nose / flush island";
            if (v < 2.00)   return "boulevard / planted strip";
            if (v < 2.60)   return "sidewalk / bike lane / shoulder";
            if (v < 4.60)   return "lane width";
            if (v < 9.00)   return "half-road or multi-lane block";
            if (v < 20.0)   return "full carriageway or half-ROW";
            return "ROW / total road width";
        }

        // ══════════════════════════════════════════════════════════════════
        // GEOMETRY-BASED WIDTH MEASUREMENT
        // ══════════════════════════════════════════════════════════════════

        private static void MeasureWidthsFromGeometry(
            List<Polyline> curbFace,
            List<Polyline> curbBack,
            List<Polyline> sidewalk,
            List<Polyline> row,
            List<Polyline> laneMarkings,
            List<Polyline> corridor,
            RoadIntelligence r)
        {
            // The counts are stored even when zero. ClassifyRoad reads CurbFaceCount and
            // SidewalkCount to decide the environment.
            r.CurbFaceCount = curbFace.Count;
            r.CurbBackCount = curbBack.Count;
            r.SidewalkCount = sidewalk.Count;
            r.RowLineCount  = row.Count;
            r.LaneMarkCount = laneMarkings.Count;

            // N lines between lanes are read as N+1 lanes. For example, 3 lines give 4 lanes. A
            // dashed line comes as many short polylines, so a piece with both ends within 0.5 of
            // the line through a piece already counted is part of that line, not a new one.
            var laneLines = new List<Polyline>();
            // Merging is greedy and depends on order: only the first piece of each line is kept as
            // its reference. For example, pieces (0,10)–(3,10) and (6,10)–(9,10) merge with
            // offsets of 0, while a parallel marking 3.5 away starts a new line.
            foreach (var mark in laneMarkings)
                if (!laneLines.Any(l => OffLine(l, mark.StartPoint) < 0.5 && OffLine(l, mark.EndPoint) < 0.5))
                    laneLines.Add(mark);
            // With no markings, InferredLaneCountFromMarkings is not set here, so ClassifyRoad
            // falls back to its width-based estimate.
            if (laneLines.Count >= 1)
                r.InferredLaneCountFromMarkings = laneLines.Count + 1;

            // Carriageway width: distance between left and right curb faces (centre X)
            if (curbFace.Count >= 2)
            {
                // Only the leftmost and rightmost centre X are used. Centres at or below zero,
                // including the 0 that CentreX returns on failure, are dropped. For example,
                // 102.0, 105.5 and 111.0 give a span of 9.0. Only X is compared, so the span is a
                // width only for a road running along the Y axis.
                var xs = curbFace.Select(p => CentreX(p)).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double span = xs.Last() - xs.First();
                    // Spans of 2 or less, or 80 or more, are discarded, and
                    // CarriagewayWidthFromCurbs keeps its existing value.
                    if (span > 2 && span < 80)
                        r.CarriagewayWidthFromCurbs = span;
                }
            }

            // Uses the same leftmost-to-rightmost centre spread and the same 2–80 window as the
            // curb-face case, this time on back-of-curb lines.
            if (curbBack.Count >= 2)
            {
                var xs = curbBack.Select(p => CentreX(p)).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double span = xs.Last() - xs.First();
                    if (span > 2 && span < 80)
                        r.BackOfCurbWidth = span;
                }
            }

            // Right-of-way lines use a wider window, from 5 to 200, before MeasuredROW is set.
            if (row.Count >= 2)
            {
                var xs = row.Select(p => CentreX(p)).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double rowSpan = xs.Last() - xs.First();
                    if (rowSpan > 5 && rowSpan < 200)
                        r.MeasuredROW = rowSpan;
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // CIVIL 3D CORRIDOR ASSEMBLY READER
        // ══════════════════════════════════════════════════════════════════

        private static void ReadCorridorData(Transaction tr, Database db, RoadIntelligence r)
        {
            // The whole Civil 3D read is wrapped, so any failure in reflection or the API leaves
            // the results of the plain AutoCAD scan intact.
            try
            {
                // The type is looked up by name among the loaded assemblies. When it is not found,
                // the method returns and adds nothing.
                var civDocType = FindType("Autodesk.Civil.ApplicationServices.CivilDocument");
                if (civDocType is null) return;

                // Binds only to a public static GetCivilDocument overload that takes exactly one
                // Database.
                var getDoc = civDocType.GetMethod("GetCivilDocument",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                    null, new[] { typeof(Database) }, null);
                if (getDoc is null) return;

                var civDoc = getDoc.Invoke(null, new object[] { db });

                // Each reader catches its own errors, so a failure while reading alignments does
                // not stop the surfaces or corridors from being read.
                ReadAlignmentNames(civDoc, tr, r);
                ReadSurfaceNames(civDoc, tr, r);
                ReadCorridorAssemblies(civDoc, tr, r);

                // Pull view frame groups (plan production layout)
                try
                {
                    // ViewFrameGroups is read by name. Each item is stored as its ToString text,
                    // and only the number of entries is used in the narrative.
                    var fgProp = civDoc.GetType().GetProperty("ViewFrameGroups");
                    var fgCol = fgProp?.GetValue(civDoc);
                    if (fgCol is not null)
                    {
                        foreach (var fgId in (System.Collections.IEnumerable)fgCol)
                        {
                            try
                            {
                                r.ViewFrameGroups.Add(fgId.ToString()!);
                            } catch {}
                        }
                    }
                } catch {}
            }
            catch { /* Non-fatal */ }
        }

        /// <summary>
        /// Alignments are reached through each site's Alignments collection of ObjectIds. A missing
        /// name becomes "?", and a missing or non-double length becomes 0, giving entries such as
        /// "Main (1250 m)". ClassifyCivilObject may add the same alignment, and the narrative
        /// applies Distinct.
        /// </summary>
        private static void ReadAlignmentNames(object civDoc, Transaction tr, RoadIntelligence r)
        {
            try
            {
                var sites = civDoc.GetType()
                    .GetProperty("Sites")?.GetValue(civDoc);
                if (sites is null) return;

                foreach (var site in (System.Collections.IEnumerable)sites)
                {
                    try
                    {
                        var alArr = site.GetType().GetProperty("Alignments")?.GetValue(site);
                        if (alArr is null) continue;

                        foreach (ObjectId alId in (System.Collections.IEnumerable)alArr)
                        {
                            try
                            {
                                var dbObj = tr.GetObject(alId, OpenMode.ForRead);
                                string name = dbObj.GetType().GetProperty("Name")?.GetValue(dbObj)?.ToString() ?? "?";
                                double length = 0;
                                // When Length is missing, unboxing the null result throws, and the
                                // catch leaves length at 0.
                                try { length = (double)dbObj.GetType().GetProperty("Length")?.GetValue(dbObj); } catch { }
                                r.Alignments.Add($"{name} ({length:F0} m)");
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads each surface's Name by reflection, stores "?" when there is none, and skips any
        /// surface that fails to open.
        /// </summary>
        private static void ReadSurfaceNames(object civDoc, Transaction tr, RoadIntelligence r)
        {
            try
            {
                var surfaces = civDoc.GetType().GetProperty("Surfaces")?.GetValue(civDoc);
                if (surfaces is null) return;

                foreach (ObjectId sId in (System.Collections.IEnumerable)surfaces)
                {
                    try
                    {
                        var dbObj = tr.GetObject(sId, OpenMode.ForRead);
                        string name = dbObj.GetType().GetProperty("Name")?.GetValue(dbObj)?.ToString() ?? "?";
                        r.Surfaces.Add(name);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks corridors, then baselines, then baseline regions, then each region's assembly.
        /// Each level has its own catch, so one bad baseline or region skips only itself.
        /// </summary>
        private static void ReadCorridorAssemblies(object civDoc, Transaction tr, RoadIntelligence r)
        {
            try
            {
                var corridors = civDoc.GetType().GetProperty("Corridors")?.GetValue(civDoc);
                if (corridors is null) return;
                // Ensures the subassemblies of an assembly shared by several regions are read only
                // once.
                var seenAsm = new HashSet<ObjectId>();

                foreach (ObjectId cId in (System.Collections.IEnumerable)corridors)
                {
                    try
                    {
                        var dbObj = tr.GetObject(cId, OpenMode.ForRead);
                        string name = dbObj.GetType().GetProperty("Name")?.GetValue(dbObj)?.ToString() ?? "?";
                        r.Corridors.Add(name);

                        // Read baselines → assemblies
                        var baselinesProp = dbObj.GetType().GetProperty("Baselines");
                        var baselines = baselinesProp?.GetValue(dbObj);
                        if (baselines is null) continue;

                        foreach (var bl in (System.Collections.IEnumerable)baselines)
                        {
                            try
                            {
                                var regionsProp = bl.GetType().GetProperty("BaselineRegions");
                                var regions = regionsProp?.GetValue(bl);
                                if (regions is null) continue;

                                foreach (var region in (System.Collections.IEnumerable)regions)
                                {
                                    try
                                    {
                                        ObjectId asmId;
                                        try
                                        {
                                            // When AssemblyId is missing, unboxing null throws,
                                            // and the region is skipped.
                                            asmId = (ObjectId)region.GetType().GetProperty("AssemblyId")?.GetValue(region);
                                        }
                                        catch { continue; }
                                        var asmObj = tr.GetObject(asmId, OpenMode.ForRead);
                                        string asmName = asmObj.GetType().GetProperty("Name")?.GetValue(asmObj)?.ToString() ?? "?";
                                        // The assembly name is added once per region, even for an
                                        // assembly already seen. The narrative applies Distinct
                                        // and shows at most three names.
                                        r.Assemblies.Add(asmName);

                                        // Read subassemblies of this assembly
                                        if (seenAsm.Add(asmId))
                                            ReadSubassemblies(asmObj, tr, r);
                                    } catch {}
                                }
                            } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════
        // SUBASSEMBLY ENUMERATION
        // ══════════════════════════════════════════════════════════════════

        private static void ReadSubassemblies(object asm, Transaction tr, RoadIntelligence r)
        {
            // Reads the properties named "LeftSubassemblyGroup" and "RightSubassemblyGroup". The
            // side word ends up in each record and drives the grouping in the narrative.
            try
            {
                foreach (string side in new[] { "Left", "Right" })
                {
                    try
                    {
                        // An assembly type without the group property for one side simply
                        // contributes nothing for that side.
                        var subAssmGroupProp = asm.GetType().GetProperty($"{side}SubassemblyGroup");
                        if (subAssmGroupProp is null) continue;

                        var subAssmGroup = subAssmGroupProp.GetValue(asm);
                        if (subAssmGroup is null) continue;

                        var subProp = subAssmGroup.GetType().GetProperty("Subassemblies");
                        var subs = subProp?.GetValue(subAssmGroup);
                        if (subs is null) continue;

                        foreach (ObjectId subId in (System.Collections.IEnumerable)subs)
                        {
                            try
                            {
                                var subObj = tr.GetObject(subId, OpenMode.ForRead);
                                string name = subObj.GetType().GetProperty("Name")?.GetValue(subObj)?.ToString() ?? "?";
                                // Try to get width from subassembly properties
                                double width = GetSubassemblyWidth(subObj);

                                // Width is 0 when no candidate property gave a usable double, and
                                // the narrative then omits the width for that subassembly.
                                r.SubassemblyInfo.Add(new SubassemblyRecord
                                {
                                    Name  = name,
                                    Side  = side,
                                    Width = width,
                                    Type  = InferSubType(name),
                                });
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Properties are tried in the listed order. The first one returning a double strictly
        /// between 0 and 30 wins; for example, Width 0 and LaneWidth 3.6 give 3.6. Non-double
        /// values are ignored, and 0 means no width was found.
        /// </summary>
        private static double GetSubassemblyWidth(object sub)
        {
            // Try common property names
            foreach (string prop in new[] { "Width", "LaneWidth", "WidthDesign", "Value" })
            {
                try
                {
                    var p = sub.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (p is not null)
                    {
                        var val = p.GetValue(sub);
                        if (val is double d && d > 0 && d < 30)
                            return d;
                    }
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Tests run top to bottom and the first hit wins. For example, "BikeLane" contains "LANE"
        /// and is typed "lane" before the bike test is reached. Names matching nothing become
        /// "other".
        /// </summary>
        private static string InferSubType(string name)
        {
            string n = name.ToUpperInvariant();
            if (n.Contains("LANE"))       return "lane";
            if (n.Contains("SHLD") || n.Contains("SHLDR") || n.Contains("SHOULDER")) return "shoulder";
            if (n.Contains("SWLK") || n.Contains("WALK") || n.Contains("SIDEWALK"))  return "sidewalk";
            if (n.Contains("CURB") || n.Contains("GUTTER")) return "curb & gutter";
            if (n.Contains("MEDIAN"))     return "median";
            if (n.Contains("BIKE") || n.Contains("CYCLE"))  return "bike lane";
            if (n.Contains("DITCH"))      return "ditch";
            if (n.Contains("SLOPE"))      return "daylight slope";
            return "other";
        }

        // ══════════════════════════════════════════════════════════════════
        // ROAD CLASSIFICATION
        // ══════════════════════════════════════════════════════════════════

        private static void ClassifyRoad(RoadIntelligence r)
        {
            // Lanes come from the first of three sources that gives a nonzero value: lane
            // subassemblies, counted markings, then total width divided by lane width.
            int lanes = 0;

            // Best source: Civil 3D corridor subassemblies
            int laneSubCount = r.SubassemblyInfo.Count(s => s.Type == "lane");
            // Lane subassemblies from both sides are counted together.
            if (laneSubCount > 0) lanes = laneSubCount;

            // Second best: count lane markings
            if (lanes == 0 && r.InferredLaneCountFromMarkings > 0)
                lanes = r.InferredLaneCountFromMarkings;

            // Third: total width ÷ lane width
            if (lanes == 0 && r.LaneWidth > 0)
            {
                // Curb-face width is preferred, otherwise twice HalfRoadWidth is used. For
                // example, 10.5 / 3.5 gives 3 lanes, and HalfRoadWidth 7.2 gives 14.4 / 3.6 = 4
                // lanes.
                double totalWidth = r.CarriagewayWidthFromCurbs > 0
                    ? r.CarriagewayWidthFromCurbs
                    : r.HalfRoadWidth * 2;
                if (totalWidth > 0)
                    lanes = (int)Math.Round(totalWidth / r.LaneWidth);
            }

            r.LaneCount = lanes;

            // Environment
            bool hasMedian   = r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("MEDIAN"));
            bool hasCurb     = r.CurbFaceCount > 0;
            bool hasSidewalk = r.SidewalkCount > 0 || r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("SWLK"));
            bool hasGuard    = r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("GUARD"));
            bool hasBridge   = r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("BRIDGE") || l.ToUpper().Contains("BRDG"));
            bool hasRetWall  = r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("WALL"));
            bool hasDitch    = r.SubassemblyInfo.Any(s => s.Type == "ditch") ||
                               r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("DITCH"));
            bool hasBikeLane = r.SubassemblyInfo.Any(s => s.Type == "bike lane") ||
                               r.LayerCounts.Keys.Any(l => l.ToUpper().Contains("BIKE") || l.ToUpper().Contains("CYCLE"));

            r.HasCurb       = hasCurb;
            r.HasSidewalk   = hasSidewalk;
            r.HasGuardRail  = hasGuard;
            r.HasBridge     = hasBridge;
            r.HasRetWall    = hasRetWall;
            r.HasBikeLane   = hasBikeLane;
            r.HasMedian     = hasMedian;
            r.HasDitch      = hasDitch;

            // Rules are tried in order. Curb with sidewalk is Urban, ditch without curb is Rural,
            // and curb without sidewalk is Suburban. Anything else, such as no curb and no ditch,
            // is Mixed.
            if      (hasCurb &&  hasSidewalk) r.RoadEnvironment = "Urban";
            else if (hasDitch && !hasCurb)    r.RoadEnvironment = "Rural";
            else if (hasCurb  && !hasSidewalk) r.RoadEnvironment = "Suburban";
            else                              r.RoadEnvironment = "Mixed";

            double totalCarriageway = r.CarriagewayWidthFromCurbs > 0
                ? r.CarriagewayWidthFromCurbs
                : r.HalfRoadWidth * 2;

            // For example, 4 lanes over 14 m with a median gives "Divided Arterial / Major Road".
            // Two lanes at 7.5 m gives the collector class, and 6.5 m gives "Two-Lane Local Road".
            // Three lanes, or 4 lanes within 11 m, fall to "N-Lane Road".
            if (lanes >= 4 && totalCarriageway > 12)
                r.RoadClass = hasMedian ? "Divided Arterial / Major Road" : "Multi-Lane Arterial";
            else if (lanes == 2 && totalCarriageway >= 7 && totalCarriageway <= 12)
                r.RoadClass = "Two-Lane Urban Arterial / Collector";
            else if (lanes == 2 && totalCarriageway < 7)
                r.RoadClass = "Two-Lane Local Road";
            else if (lanes > 0)
                r.RoadClass = $"{lanes}-Lane Road";
            else
                r.RoadClass = "Road (lane count undetermined)";
        }

        // ══════════════════════════════════════════════════════════════════
        // NARRATIVE
        // ══════════════════════════════════════════════════════════════════

        private static string BuildNarrative(RoadIntelligence r)
        {
            // Lines are gathered here and joined with "\n". Entries that begin with "\n" open a
            // section with a blank line.
            var parts = new List<string>();

            parts.Add("=== ROAD DESIGN INTELLIGENCE ===\n");

            // ── Road type header ──────────────────────────────────────
            string laneStr = r.LaneCount > 0 ? $"{r.LaneCount}-lane" : "undetermined-lane";
            parts.Add($"Road type:  {laneStr} {r.RoadEnvironment} Road — {r.RoadClass}");

            // Duplicate alignment entries are removed, and at most three are shown.
            if (r.Alignments.Count > 0)
                parts.Add($"Alignment:  {string.Join(", ", r.Alignments.Distinct().Take(3))}");

            parts.Add("");

            // ── Cross-section ─────────────────────────────────────────
            parts.Add("Cross-section:");

            // Width preference is curb faces, then back of curb, then twice HalfRoadWidth. When
            // all three are zero, the line is left out.
            double totalW = r.CarriagewayWidthFromCurbs > 0
                ? r.CarriagewayWidthFromCurbs
                : r.BackOfCurbWidth > 0
                    ? r.BackOfCurbWidth
                    : r.HalfRoadWidth * 2;

            // The lane line shows count times width when both are known, or the count with "not
            // found" when no lane width came from dimensions.
            if (totalW > 0)
                parts.Add($"  • Carriageway width:      {totalW:F2} m (measured from curb face to curb face)");

            // Show explicit lanes and width if known
            if (r.LaneWidth > 0 && r.LaneCount > 0)
                parts.Add($"  • Lanes:                  {r.LaneCount} lanes × {r.LaneWidth:F2} m wide");
            else if (r.LaneCount > 0)
                parts.Add($"  • Lane count:             {r.LaneCount} (width from dimensions: {(r.LaneWidth > 0 ? $"{r.LaneWidth:F2} m" : "not found")})");

            // A curb width of zero sends the reader to the dimension table instead of showing a
            // number.
            if (r.HasCurb)
            {
                double curbW = r.CurbWidth > 0 ? r.CurbWidth : 0;
                parts.Add($"  • Curb & gutter:          present{(curbW > 0 ? $" ({curbW:F2} m)" : " (width from dimensions: see table)")}");
            }
            if (r.HasSidewalk)
            {
                double swW = r.SidewalkWidth > 0 ? r.SidewalkWidth : 0;
                parts.Add($"  • Sidewalks:              present both sides{(swW > 0 ? $" ({swW:F2} m wide each)" : " (width from dimensions: see table)")}");
            }
            if (r.HasBikeLane)
                parts.Add($"  • Bike lane:              present");
            if (r.HasMedian)
                parts.Add($"  • Median / raised island: present");
            if (r.HasDitch)
                parts.Add($"  • Open ditch:             present (rural cross-section)");
            if (r.HasGuardRail)
                parts.Add($"  • Guard rail / barrier:   present");
            if (r.HasRetWall)
                parts.Add($"  • Retaining walls:        present");
            if (r.HasBridge)
                parts.Add($"  • Bridge structure:       present");
            if ((r.MeasuredROW > 0 || r.TotalROW > 0))
            {
                // MeasuredROW from the right-of-way lines is preferred over the dimension-derived
                // TotalROW.
                double rw = r.MeasuredROW > 0 ? r.MeasuredROW : r.TotalROW;
                parts.Add($"  • Right-of-way (ROW):     {rw:F1} m total width");
            }

            if (r.Surfaces.Count > 0)
                parts.Add($"  • Surfaces (Civil 3D):    {string.Join(", ", r.Surfaces.Distinct())}");

            // ── Civil 3D corridor detail ──────────────────────────────
            if (r.Corridors.Count > 0)
            {
                parts.Add($"\nCorridor:   {string.Join(", ", r.Corridors.Distinct())}");
                if (r.Assemblies.Count > 0)
                    parts.Add($"Assembly:   {string.Join(", ", r.Assemblies.Distinct().Take(3))}");
            }

            if (r.SubassemblyInfo.Count > 0)
            {
                parts.Add($"\nAssembly breakdown (from Civil 3D corridor):");
                // GroupBy keeps first-seen order, so the side read first, normally Left, is
                // printed first.
                foreach (var sideGroup in r.SubassemblyInfo.GroupBy(s => s.Side))
                {
                    parts.Add($"  {sideGroup.Key} side:");
                    foreach (var sub in sideGroup)
                        parts.Add($"    {sub.Type,-18} {sub.Name}" +
                                  (sub.Width > 0 ? $"  ({sub.Width:F2} m)" : ""));
                }
            }

            // ── Key dimension clusters ────────────────────────────────
            if (r.DimClusters.Count > 0)
            {
                parts.Add($"\nMeasurements found in drawing (from dimension entities):");
                parts.Add($"  {"Value (m)",-10}  {"Count",-6}  Interpretation");
                parts.Add($"  {"─────────",-10}  {"─────",-6}  ──────────────────────────────");
                // Lists at most 20 clusters in ascending value order, with values padded to 10
                // characters and shown to 3 decimals.
                foreach (var d in r.DimClusters.OrderBy(c => c.Value).Take(20))
                    parts.Add($"  {d.Value,-10:F3}  {d.Count,-6}  {d.Label}");
            }

            // ── Driveways ─────────────────────────────────────────────
            if (r.DrivewaySummary.Count > 0)
            {
                // The "(all new / proposed)" note appears only when every recorded driveway has
                // IsNew set.
                parts.Add($"\nDriveways:  {r.DrivewaySummary.Count} driveway(s) found" +
                    (r.DrivewaySummary.All(d => d.IsNew) ? " (all new / proposed)" : ""));
                foreach (var d in r.DrivewaySummary)
                    parts.Add($"  • X={d.CentreX:F0} Y={d.CentreY:F0}  perimeter={d.Perimeter:F1} m" +
                              (d.IsNew ? "  [new]" : ""));
            }
            else
            {
                parts.Add($"\nDriveways:  None found in this drawing.");
            }

            // ── Street furniture ──────────────────────────────────────
            if (r.StreetFurniture.Count > 0)
            {
                parts.Add($"\nStreet Furniture:");
                // Furniture types are listed alphabetically with their counts.
                foreach (var kvp in r.StreetFurniture.OrderBy(k => k.Key))
                    parts.Add($"  • {kvp.Key,-22} {kvp.Value} unit(s)");
            }
            else
            {
                parts.Add($"\nStreet Furniture:  Not found in this drawing.");
                // When no furniture matched, up to ten block names are listed, most frequent
                // first.
                if (r.BlockNames.Count > 0)
                {
                    parts.Add($"  Block inserts present (unclassified):");
                    foreach (var kvp in r.BlockNames.OrderByDescending(k => k.Value).Take(10))
                        parts.Add($"    • {kvp.Key} × {kvp.Value}");
                }
                else
                    parts.Add($"  No block inserts detected. Furniture may be in an unloaded XREF.");
            }

            // ── Plan production ───────────────────────────────────────
            if (r.ViewFrameGroups.Count > 0)
                parts.Add($"\nPlan Production: {r.ViewFrameGroups.Count} View Frame Group(s) configured.");

            // ── Entity count ──────────────────────────────────────────
            int totalEnts = r.LayerCounts.Values.Sum();
            // Every scanned entity adds exactly one to LayerCounts, so this sum equals the number
            // of entities read.
            parts.Add($"\nTotal entities: {totalEnts:N0} across {r.LayerCounts.Count} layers.");

            return string.Join("\n", parts);
        }

        // ══════════════════════════════════════════════════════════════════
        // CIVIL OBJECT TYPE CLASSIFIER
        // ══════════════════════════════════════════════════════════════════

        private static void ClassifyCivilObject(Entity ent, string typeName, RoadIntelligence r)
        {
            // Civil objects are recognised by substrings of their runtime class name. Name is read
            // by reflection and falls back to the class name.
            try
            {
                string name = ent.GetType().GetProperty("Name")?.GetValue(ent)?.ToString() ?? typeName;

                // Class names containing "Label" are excluded. Order matters: a name containing
                // both "Alignment" and "Surface" is treated as an alignment.
                if (typeName.Contains("Alignment") && !typeName.Contains("Label"))
                {
                    double len = 0;
                    try { len = (double)ent.GetType().GetProperty("Length")?.GetValue(ent); } catch {}
                    r.Alignments.Add($"{name} ({len:F0} m)");
                }
                else if (typeName.Contains("Surface") && !typeName.Contains("Label"))
                    r.Surfaces.Add(name);
                else if (typeName.Contains("Corridor") && !typeName.Contains("Label"))
                    r.Corridors.Add(name);
                else if (typeName.Contains("ProfileView"))
                {
                    // Every class whose name contains "ProfileView" is counted here. Only the
                    // exact name "ViewFrame" is counted in the branch below.
                    r.HasProfileView = true;
                    r.ProfileViewCount++;
                }
                else if (typeName == "ViewFrame")
                    r.ViewFrameCount++;
            }
            catch { }
        }

        // ══════════════════════════════════════════════════════════════════
        // TEXT HARVESTING
        // ══════════════════════════════════════════════════════════════════

        private static void HarvestText(Entity ent, string typeName, string layer, RoadIntelligence r)
        {
            // Only DBText and MText carry content. MText is first passed through StripMText.
            string content = null;
            try
            {
                if (ent is DBText  t) content = t.TextString;
                else if (ent is MText m) content = StripMText(m.Contents);
            }
            catch { }

            // Length bounds are checked before Trim, so " A " passes at length 3 and is stored as
            // "A".
            if (string.IsNullOrWhiteSpace(content) || content.Length < 2 || content.Length > 200) return;

            content = content.Trim();
            r.TextSamples.Add(new TextSample { Text = content, Layer = ent.Layer ?? "" });

            string up = content.ToUpperInvariant();
            // These are plain substring tests, so longer words containing a keyword also match,
            // for example "AVENUE" through "AVE".
            if (up.Contains("ROAD")   || up.Contains("STREET") || up.Contains("AVE") ||
                up.Contains("HWY")    || up.Contains("HIGHWAY") || up.Contains("BLVD") ||
                up.Contains("DRIVE")  || up.Contains("CRESCENT"))
                r.RoadNameHints.Add(content);
        }

        // ══════════════════════════════════════════════════════════════════
        // FURNITURE CLASSIFIER
        // ══════════════════════════════════════════════════════════════════

        private static string ClassifyBlock(string blockName, string layer)
        {
            // Rules are scanned in table order, and within a rule in keyword order. The first hit
            // in either the block name or the layer decides the type.
            foreach (var (keywords, type) in FurnitureRules)
            {
                foreach (var kw in keywords)
                {
                    if (blockName.Contains(kw) || layer.Contains(kw))
                        return type;
                }
            }
            return null;
        }

        // ══════════════════════════════════════════════════════════════════
        // GEOMETRY HELPERS
        // ══════════════════════════════════════════════════════════════════

        private static (double Y, double Bot, double Top) BboxOf(Polyline p)
        {
            // Returns min Y, max Y and the X midpoint of the extents, in that order, or (0, 0, 0)
            // when the extents cannot be read.
            try
            {
                var ext = p.GeometricExtents;
                double cy = (ext.MinPoint.X + ext.MaxPoint.X) / 2;
                return (ext.MinPoint.Y, ext.MaxPoint.Y, cy);
            }
            catch { return (0, 0, 0); }
        }

        /// <summary>
        /// Returns 0 when the extents cannot be read. Callers drop those entries with their x &gt;
        /// 0 filter.
        /// </summary>
        private static double CentreX(Polyline p)
        {
            try
            {
                var ext = p.GeometricExtents;
                return (ext.MinPoint.X + ext.MaxPoint.X) / 2;
            }
            catch { return 0; }
        }

        /// <summary>Distance of a point from the unbounded line through a polyline's two ends.</summary>
        private static double OffLine(Polyline p, Point3d pt)
        {
            // The 2D cross product divided by the segment length gives the perpendicular distance.
            // For the line (0,0)–(4,0) and point (2,3), the result is |4·3 − 0·2| / 4 = 3.
            Vector3d dir = p.EndPoint - p.StartPoint;
            return Math.Abs(dir.X * (pt.Y - p.StartPoint.Y) - dir.Y * (pt.X - p.StartPoint.X)) / dir.Length;
        }

        /// <summary>
        /// Works on a sorted copy. Each value not yet used starts a bucket that absorbs the
        /// following values. For example, with tolerance 0.25, the values 3.3, 3.5 and 3.6 give
        /// buckets {3.3, 3.5} averaging 3.4 and {3.6}.
        /// </summary>
        private static List<(double Average, List<double> Values)> Cluster(List<double> vals, double tolerance)
        {
            var groups = new List<(double, List<double>)>();
            var sorted = vals.OrderBy(v => v).ToList();
            var used = new bool[sorted.Count];

            for (int i = 0; i < sorted.Count; i++)
            {
                if (used[i]) continue;
                var bucket = new List<double> { sorted[i] };
                used[i] = true;
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    // Values are compared with the bucket's first value, not the last one added,
                    // so no bucket spans more than the tolerance.
                    if ((sorted[j] - sorted[i]) <= tolerance)
                    { bucket.Add(sorted[j]); used[j] = true; }
                    else break;
                }
                groups.Add((bucket.Average(), bucket));
            }
            return groups;
        }

        /// <summary>
        /// Everything between braces, nested braces included, is dropped together with the braces,
        /// and an unmatched '}' is ignored. Then the \P and \~ codes become spaces, and the %%c,
        /// %%d and %%p codes become their symbols.
        /// </summary>
        private static string StripMText(string s)
        {
            // Strip formatting codes: {\fArial|b0|...;text} and \P (paragraph)
            var sb = new System.Text.StringBuilder();
            int depth = 0;
            foreach (char c in s)
            {
                // The depth counter is never allowed below zero, so a stray closing brace cannot
                // hide the text that follows it.
                if (c == '{') depth++;
                else if (c == '}') { if (depth > 0) depth--; }
                else if (depth == 0) sb.Append(c);
            }
            return sb.ToString()
                .Replace("\\P", " ")
                .Replace("\\~", " ")
                .Replace("%%c", "Ø")
                .Replace("%%d", "°")
                .Replace("%%p", "±");
        }

        /// <summary>
        /// Every loaded assembly is searched, and the first match is returned. The search returns
        /// null instead of throwing when nothing matches.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // The third argument makes the type-name match case-insensitive. Assemblies
                    // that throw during lookup are skipped.
                    var t = asm.GetType(fullName, false, true);
                    if (t is not null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
