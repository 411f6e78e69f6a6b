/*
 * Turns the model space of an open drawing into a JSON report of road-design facts. It reads every
 * object inside the caller's transaction and opens each one ForRead only. AnalyzeDrawing makes one
 * pass over model-space entities and pours layer and type counts, dimension values, text,
 * layer-bucketed polylines and block inserts into one shared DrawingAnalysisResult. It then
 * queries Civil 3D objects by reflection, clusters the dimension values, measures spans between
 * polylines, derives lane count and road class, and renders a plain-text summary. Each stage reads
 * fields written by earlier ones, so the stage order in AnalyzeDrawing matters. Most reads sit in
 * empty catch blocks, so an unreadable object is skipped and the scan continues.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace AlignmentExport
{
    /// <summary>
    /// Scans the active AutoCAD/Civil 3D drawing and builds a rich, structured road
    /// design intelligence report — like a senior highway designer reading the drawing.
    ///
    /// What it reads:
    ///   - Layer inventory with entity counts
    ///   - All DIMENSION entities → cross-section measurements (lane width, shoulder, ditch etc.)
    ///   - Polyline objects on EP, CURB, SWLK, ROW, MRKING layers → plan-view road geometry
    ///   - Civil 3D ViewFrames (plan sheets)
    ///   - Civil 3D Alignments, Surfaces, Corridors
    ///   - Corridor Assembly widths (lanes, curbs, sidewalks)
    ///   - Street furniture / block inserts (lights, signs, bus stops etc.)
    ///   - Text annotations (road names, labels, notes)
    /// </summary>
    internal static class RoadDesignAnalyzer
    {
        /// <summary>
        /// Keyword table for ClassifyFurniture, mapping upper-case substrings to one category label
        /// per row. Rows are tried top to bottom. Within a row, the first keyword found in either
        /// the block name or the layer name decides the label. A row placed earlier therefore wins
        /// over any later row whose keyword would also match.
        /// </summary>
        private static readonly (string[] keywords, string label)[] FurniturePatterns = new[]
        {
            (new[] { "LITE","LIGHT","LAMP","LANTERN","LUMINAIRE" },       "Street Light"),
            (new[] { "HYDT","HYDRANT","FIRE-HYD" },                       "Fire Hydrant"),
            (new[] { "SIGN","ROADSIGN","WAYFIND" },                       "Traffic Sign"),
            (new[] { "SIGNAL","TRAFSIG" },                                "Traffic Signal"),
            (new[] { "BENCH","SEAT","SEATING" },                          "Bench"),
            (new[] { "TREE","PLANTING","SHRUB" },                         "Tree / Planting"),
            (new[] { "BIKERACK","BIKE-RACK","CYCLERACK" },               "Bike Rack"),
            (new[] { "CATCHBASIN","CATCH-BASIN","CB-" },                  "Catch Basin"),
            (new[] { "MANHOLE","MH-" },                                   "Manhole"),
            (new[] { "BOLLARD","POST-" },                                  "Bollard"),
            (new[] { "TACT","DETECTABLE" },                                "Tactile Warning"),
            (new[] { "ACCESSIBLE","CURB-RAMP","DROP-CURB" },              "Accessible Ramp"),
            (new[] { "GUARDRAIL","BARRIER-POST" },                        "Guard / Barrier"),
            (new[] { "UTILBOX","UTIL-BOX","CABINET" },                    "Utility Cabinet"),
        };

        // ------------------------------------------------------------------ //
        // ENTRY POINT                                                           //
        // ------------------------------------------------------------------ //

        public static string AnalyzeDrawing(Transaction tr, Database db)
        {
            // Single accumulator shared by every helper below; each stage writes its own fields
            // and later stages read them. For example, AnalyzeDimensionWidths checks LayerCounts
            // filled during the loop, and ComputeRoadClassification combines values from every
            // earlier stage.
            var result = new DrawingAnalysisResult();

            // ── 1. Layer & entity inventory ──────────────────────────────── //
            var bt  = (BlockTable)      tr.GetObject(db.BlockTableId,                 OpenMode.ForRead);
            // Only model space is walked; block references found there are counted, but the
            // entities inside their definitions are not visited.
            var msp = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // Measurement collection
            var lengths = new List<double>();
            // Receives (yMin, yMax, xCenter) from GetBounds for polylines on edge-of-pavement
            // layers; the element names differ from GetBounds' names, but the order is the same.
            var widths  = new List<(double start, double end, double mid)>();

            // Polyline road-geometry collections
            var curbLines       = new List<Polyline>();
            // Each list below collects polylines from one layer-name bucket in the loop;
            // AnalyzePolylineXCoords turns the curb-face, curb-back, sidewalk, ROW and marking
            // lists into counts and spans.
            var curbBackLines   = new List<Polyline>();
            var sidewalkLines   = new List<Polyline>();
            var rowLines        = new List<Polyline>();
            var markingLines    = new List<Polyline>();
            var centerlines     = new List<Polyline>();
            var geomLines       = new List<Polyline>();

            // Enumerating a BlockTableRecord yields ObjectIds; each is opened separately, so one
            // unreadable object does not end the scan.
            foreach (ObjectId id in msp)
            {
                Entity ent;
                // An id that fails to open, or opens as a non-entity object, is skipped before any
                // counting.
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (ent == null || ent.IsErased) continue;

                // Upper-cased once so every layer substring test below ignores case; LayerCounts
                // still keys on the original casing, and a null layer becomes an empty string.
                string layer    = (ent.Layer ?? "").ToUpperInvariant();
                // Runtime class name such as Polyline or DBText; Civil 3D objects report their own
                // class names, which AnalyzeByLayer tests by substring.
                string typeName = ent.GetType().Name;

                // Layer + type inventory
                result.LayerCounts[ent.Layer ?? ""] =
                    result.LayerCounts.TryGetValue(ent.Layer ?? "", out int lc) ? lc + 1 : 1;
                // Increment-or-insert: TryGetValue gives the current count or 0, and the entry is
                // overwritten with count + 1. LayerCounts uses the same idiom, so its values sum
                // to the number of entities processed; the report prints that sum as the total.
                result.TypeCounts[typeName] =
                    result.TypeCounts.TryGetValue(typeName, out int tc2) ? tc2 + 1 : 1;

                // Paper extents (expand drawing bounds)
                try
                {
                    // GeometricExtents throws for entities without extents; the empty catch skips
                    // just this bounds update.
                    var ext = ent.GeometricExtents;
                    // Only entities whose lower-left corner lies above 1 in both X and Y widen the
                    // bounds; entities at the origin or at negative coordinates leave them
                    // unchanged. Each bound moves independently, so the result is the union box of
                    // all accepted extents.
                    if (ext.MinPoint.X > 1 && ext.MinPoint.Y > 1)
                    {
                        if (ext.MinPoint.X < result.MinX) result.MinX = ext.MinPoint.X;
                        if (ext.MinPoint.Y < result.MinY) result.MinY = ext.MinPoint.Y;
                        if (ext.MaxPoint.X > result.MaxX) result.MaxX = ext.MaxPoint.X;
                        if (ext.MaxPoint.Y > result.MaxY) result.MaxY = ext.MaxPoint.Y;
                    }
                }
                catch { }

                // ── Dimensions → cross-section measurements ──────────────── //
                if (ent is Autodesk.AutoCAD.DatabaseServices.Dimension dim)
                {
                    try
                    {
                        // Only measurements strictly between 0.05 and 500 drawing units go to
                        // clustering; for example 0.04 and 600 are dropped, while 3.5 is kept.
                        double measurement = dim.Measurement;
                        if (measurement > 0.05 && measurement < 500)
                        {
                            lengths.Add(measurement);
                        }
                        // Override text
                        string text = dim.DimensionText;
                        // DimensionText holds the override text. Labels are gathered whether or
                        // not the measurement passed the range filter, and blank overrides are
                        // ignored.
                        if (!string.IsNullOrWhiteSpace(text))
                            result.DimLabels.Add(text);
                    }
                    catch { }
                }

                // ── Text annotations → street names ───────────────────────── //
                ExtractText(ent, typeName, layer, result);

                // ── Polylines → plan-view road geometry ───────────────────── //
                if (ent is Polyline pl)
                {
                    // Buckets are tried in this order, and each test is a plain substring match on
                    // the upper-cased layer. A layer goes to the first bucket whose text appears
                    // anywhere in its name; for example, a layer containing both CURB-FACE and ROW
                    // lands in curbLines.
                    if (layer.Contains("EP") || layer.Contains("EDGE-OF-PAVEM") ||
                        layer.Contains("EOP"))          widths.Add(GetBounds(pl));
                    else if (layer.Contains("CURB-FACE"))  curbLines.Add(pl);
                    else if (layer.Contains("CURB-BACK"))  curbBackLines.Add(pl);
                    else if (layer.Contains("SWLK") ||
                             layer.Contains("SIDEW"))      sidewalkLines.Add(pl);
                    else if (layer.Contains("ROW") ||
                             layer.Contains("RIGHT-OF-WAY")) rowLines.Add(pl);
                    else if (layer.Contains("MRKG") ||
                             layer.Contains("MARK") ||
                             layer.Contains("LANE"))     markingLines.Add(pl);
                    else if (layer.Contains("CORR")) centerlines.Add(pl);
                    else if (layer.Contains("GEOM") ||
                             layer.Contains("ALGN") ||
                             layer.Contains("CLRD")) geomLines.Add(pl);
                    else if (layer.Contains("DRIV") ||
                             layer.Contains("DWAY"))
                    {
                        // Driveway candidates: closed polylines on DRIV-BORDER or similar
                        if (pl.Closed)
                        {
                            // Centre is the midpoint of the bounding box; for example, X extents
                            // 100..112 give CentreX 106. Perimeter is the polyline length. IsNew
                            // is set when the layer contains "-N" or "NEW"; the report tags these
                            // and says when every driveway is new.
                            result.DrivewaySummary.Add(new DrivewaySummary
                            {
                                Handle    = id.Handle.ToString(),
                                CentreX   = ((Entity)pl).GeometricExtents.MinPoint.X +
                                           (((Entity)pl).GeometricExtents.MaxPoint.X -
                                            ((Entity)pl).GeometricExtents.MinPoint.X) / 2.0,
                                CentreY   = ((Entity)pl).GeometricExtents.MinPoint.Y +
                                           (((Entity)pl).GeometricExtents.MaxPoint.Y -
                                            ((Entity)pl).GeometricExtents.MinPoint.Y) / 2.0,
                                Perimeter = pl.Length,
                                IsNew     = layer.Contains("-N") || layer.Contains("NEW")
                            });
                        }
                    }
                }

                // ── Block inserts → street furniture ──────────────────────── //
                if (ent is BlockReference br)
                {
                    // Reading Name can throw; the fallback opens the referenced block definition
                    // and uses its name instead. If both attempts fail, the name stays empty, and
                    // that empty name is still counted in BlockNames.
                    string blockName = "";
                    try { blockName = br.Name; } catch { }
                    if (string.IsNullOrWhiteSpace(blockName))
                        try
                        {
                            var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                            blockName = btr.Name;
                        }
                        catch { }

                    // The block name is upper-cased here and the layer already is, so both match
                    // the upper-case keywords of FurniturePatterns. A null category means no row
                    // matched, and only BlockNames records the insert.
                    string category = ClassifyFurniture(blockName.ToUpperInvariant(), layer);
                    if (category != null)
                    {
                        result.StreetFurniture[category] =
                            result.StreetFurniture.TryGetValue(category, out int fc) ? fc + 1 : 1;
                    }

                    // Every insert is counted by name, classified or not; the report lists the
                    // most frequent names only when no furniture category matched at all.
                    result.BlockNames[blockName] =
                        result.BlockNames.TryGetValue(blockName, out int bc) ? bc + 1 : 1;
                }

                // ── Civil 3D object types ─────────────────────────────────── //
                AnalyzeByLayer(ent, typeName, result);
            }

            // ── 2. Civil 3D native objects ───────────────────────────────── //
            ReadCivilDocument(tr, db, result);

            // ── 3. Dimension measurements grouped ─────────────────────────── //
            AnalyzeDimensionWidths(lengths, result);

            // ── 4. Polyline geometry X-profiles ──────────────────────────── //
            AnalyzePolylineXCoords(curbLines, curbBackLines, sidewalkLines,
                                    rowLines, markingLines, centerlines, result);

            // ── 5. Compute road classification ───────────────────────────── //
            ComputeRoadClassification(result);

            // ── 6. Build readable output ──────────────────────────────────── //
            string llm = BuildLlmReport(result);
            // Summary is assigned before serialization so the text report travels inside the JSON.
            result.Summary = llm;

            // Serializes the whole result, including raw collections such as AllDimValues,
            // TextSamples and TypeCounts, with indentation.
            return JsonConvert.SerializeObject(result, Formatting.Indented);
        }

        // ================================================================== //
        // ANALYSIS METHODS                                                      //
        // ================================================================== //

        /// <summary>
        /// Group per-layer measurements by spacing to find repeated patterns
        /// (lane width: 3.5 m, sidewalk: 1.8 m, curb: 0.15 m etc.)
        /// </summary>
        private static void AnalyzeDimensionWidths(List<double> lengths, DrawingAnalysisResult result)
        {
            // With no kept dimension values, every width field stays 0, and later stages treat 0
            // as unknown.
            if (lengths.Count == 0) return;

            // Sorted copy kept for the JSON output; ClusterValues sorts its own copy separately.
            result.AllDimValues = lengths.OrderBy(x => x).ToList();

            // Look for value spacing that appears consistently — suggests a pattern
            // e.g. cluster of 3.4–3.6 ⇒ lane width; 1.7–1.9 ⇒ sidewalk; 0.1–0.2 ⇒ curb
            var clusters   = ClusterValues(lengths, tolerance: 0.25);
            // Clusters are visited from most to least populated. OrderByDescending is stable, so
            // equal counts keep ascending value order. Each width field is claimed by the first
            // cluster in its range, so the most frequent matching value wins.
            var ranked     = clusters.OrderByDescending(c => c.Values.Count).ToList();

            foreach (var cluster in ranked)
            {
                // Clusters are always sorted ascending inside, so the average lies between the
                // cluster's first and last values.
                double avg    = cluster.Average;
                int    cnt    = cluster.Values.Count;
                // Pattern heuristic: typical road element widths (metres)
                if (avg >= 2.5 && avg <= 4.5 && result.LaneWidth == 0)
                {
                    // Example: clusters 3.5 (count 8) and 3.0 (count 2) both fall in the lane
                    // range; 3.5 is visited first and becomes LaneWidth, and 3.0 then claims
                    // nothing. The ranges meet at 2.5, 1.0 and 14.0. Because the else-if chain
                    // runs in order, a 2.5 cluster becomes SidewalkWidth only once LaneWidth is
                    // already set.
                    result.LaneWidth = avg;
                }
                else if (avg >= 1.0 && avg <= 2.5 && result.SidewalkWidth == 0 &&
                         result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("SWLK")))
                {
                    // Sidewalk width is accepted only when some layer name contains SWLK, which
                    // relies on LayerCounts being complete before this stage runs.
                    result.SidewalkWidth = avg;
                }
                else if (avg >= 0.3 && avg <= 1.0 && result.CurbWidth == 0)
                {
                    // Curb width comes from clusters averaging 0.3 to 1.0.
                    result.CurbWidth = avg;
                }
                else if (avg >= 5.0 && avg <= 14.0 && result.HalfRoadWidth == 0)
                {
                    // HalfRoadWidth is doubled by ComputeRoadClassification and BuildLlmReport
                    // when no curb-to-curb span was measured.
                    result.HalfRoadWidth = avg;
                }
                else if (avg >= 14.0 && avg <= 60.0 && result.TotalRow == 0)
                {
                    // Total ROW from dimensions; the report uses it only when no ROW polyline span
                    // was measured.
                    result.TotalRow = avg;
                }

                // Every cluster is recorded with its rounded average, its size and an
                // InterpretWidth label, whether or not it set a width field.
                result.DimClusters.Add(new DimensionCluster
                {
                    Value = Math.Round(avg, 3),
                    Count = cnt,
                    Label = InterpretWidth(avg, result)
                });
            }
        }

        /// <summary>
        /// Maps a width in metres to a label through ascending thresholds, each lower bound
        /// inclusive. For example, 0.15 gives "curb reveal / setback", 3.5 gives "lane width", and
        /// 25 gives the final ROW label. These thresholds are separate from the ranges in
        /// AnalyzeDimensionWidths, so changing one set does not change the other.
        /// </summary>
        private static string InterpretWidth(double avg, DrawingAnalysisResult res)
        {
            // Typical road element widths in metres
            if (avg < 0.05)                                       return "detail / tolerance";
            if (avg < 0.35)                                       return "curb reveal / setback";
            if (avg < 0.8)                                        return "curb & gutter width";
            if (avg >= 0.8  && avg < 1.2)                        return "median nose / flush island";
            if (avg >= 1.2  && avg < 2.0)                        return "boulevard / planted strip";
            if (avg >= 2.0  && avg < 2.6)                        return "sidewalk / bike lane / shoulder";
            if (avg >= 2.6  && avg < 4.6)                        return "lane width";
            if (avg >= 4.6  && avg < 9.0)                        return "half-road or multi-lane block";
            if (avg >= 9.0  && avg < 20.0)                       return "full carriageway or half-ROW";
            return "ROW / total road width";
        }

        /// <summary>
        /// Turns the bucketed polylines into counts, a marking-based lane count and three
        /// cross-road spans. Each span is the distance along X between the outermost bounding-box
        /// centres in one bucket.
        /// </summary>
        private static void AnalyzePolylineXCoords(
            List<Polyline> curbLines,     List<Polyline> curbBackLines,
            List<Polyline> sidewalkLines, List<Polyline> rowLines,
            List<Polyline> markingLines,  List<Polyline> centerlines,
            DrawingAnalysisResult result)
        {
            // Counts are taken before any filtering, so they include polylines that the span
            // checks below later ignore.
            result.CurbFaceCount = curbLines.Count;
            result.CurbBackCount = curbBackLines.Count;
            result.SidewalkCount = sidewalkLines.Count;
            result.RowLineCount  = rowLines.Count;
            result.LaneMarkCount = markingLines.Count;

            // Each line between lanes is one lane divider, so n dividers give n + 1 lanes; a single
            // divider gives 2. A dashed divider comes as many short polylines, so a piece with both
            // ends within 0.5 of the line through a divider already counted is part of it.
            var dividers = new List<Polyline>();
            // Greedy de-duplication. Each marking is compared only with dividers already kept, so
            // the result depends on drawing order. Example: kept divider (0,0)-(10,0); a dash from
            // (20,0.2) to (25,0.3) has both ends within 0.5 of that line and is dropped as part of
            // it.
            foreach (var marking in markingLines)
                if (!dividers.Any(d => DistanceFromLine(d, marking.StartPoint) < 0.5 && DistanceFromLine(d, marking.EndPoint) < 0.5))
                    dividers.Add(marking);
            // Example: three distinct dividers give 4 lanes. With no markings, the field keeps its
            // default value.
            if (dividers.Count >= 1) result.InferredLaneCountFromMarkings = dividers.Count + 1;

            if (curbLines.Count >= 2)
            {
                // GetX returns 0 on failure. The x > 0 filter removes those failures, together
                // with any line centred at or left of X = 0.
                var xs = curbLines
                    .Select(GetX).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double leftMost  = xs.First();
                    double rightMost = xs.Last();
                    // Example: curb faces centred at X = 100.0 and 110.5 give a span of 10.5. Only
                    // the outermost two count, however many curb lines lie between them.
                    double span      = rightMost - leftMost;
                    // Spans outside the open range 2..80 are discarded, and
                    // CarriagewayWidthFromCurbs then stays at its default value.
                    if (span > 2.0 && span < 80.0)
                        result.CarriagewayWidthFromCurbs = span;
                }
            }

            // Same outermost-centre span for back-of-curb lines, with the same 2..80 limits.
            if (curbBackLines.Count >= 2)
            {
                var xs = curbBackLines.Select(GetX).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double span = xs.Last() - xs.First();
                    if (span > 2.0 && span < 80.0)
                        result.BackOfCurbWidth = span;
                }
            }

            // ROW lines use wider limits, 5..200, because the right-of-way spans the whole
            // corridor.
            if (rowLines.Count >= 2)
            {
                var xs = rowLines.Select(GetX).Where(x => x > 0).OrderBy(x => x).ToList();
                if (xs.Count >= 2)
                {
                    double span = xs.Last() - xs.First();
                    if (span > 5.0 && span < 200.0)
                        result.MeasuredRow = span;
                }
            }
        }

        /// <summary>
        /// X midpoint of the polyline's bounding box; returns 0 when the extents cannot be
        /// computed.
        /// </summary>
        private static double GetX(Polyline pl)
        {
            try
            {
                var ext = ((Entity)pl).GeometricExtents;
                return (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Perpendicular distance from a point to the infinite line through the polyline's start
        /// and end. It is computed as the 2D cross product divided by the direction length, using
        /// only X and Y. Example: line (0,0)-(10,0) and point (20,0.3) give |10·0.3 − 0| / 10 =
        /// 0.3.
        /// </summary>
        private static double DistanceFromLine(Polyline line, Point3d point)
        {
            Vector3d direction = line.EndPoint - line.StartPoint;
            return Math.Abs(direction.X * (point.Y - line.StartPoint.Y) - direction.Y * (point.X - line.StartPoint.X)) / direction.Length;
        }

        // ------------------------------------------------------------------ //
        // LAYER / TYPE CLASSIFICATION                                          //
        // ------------------------------------------------------------------ //

        private static void AnalyzeByLayer(
            Entity ent, string typeName, DrawingAnalysisResult result)
        {
            // Civil 3D objects found as Autodesk.AutoCAD.DatabaseServices.Entity wrapper
            try
            {
                // Civil 3D classes are not referenced at compile time, so Name and Length are read
                // by reflection; a missing Name falls back to the class name.
                string name = ent.GetType().GetProperty("Name")?.GetValue(ent)?.ToString() ?? typeName;
                // Label classes whose names contain Alignment, Surface or Corridor are excluded so
                // that annotations are not counted as the objects themselves.
                if (typeName.Contains("Alignment") && !typeName.Contains("Label"))
                {
                    double len  = 0;
                    // The unboxing cast needs an actual double; any other type throws into the
                    // inner catch and leaves len at 0.
                    try { len = (double)(ent.GetType().GetProperty("Length")?.GetValue(ent) ?? 0.0); } catch { }
                    // F0 rounds to whole metres, for example 1234.6 becomes "(1235 m)".
                    // ReadAlignmentNames builds the same string, so an alignment found both ways
                    // is listed twice, and the report applies Distinct.
                    result.Alignments.Add($"{name} ({len:F0} m)");
                }
                else if (typeName.Contains("Surface") && !typeName.Contains("Label"))
                {
                    result.Surfaces.Add(name);
                }
                else if (typeName.Contains("Corridor") && !typeName.Contains("Label"))
                {
                    result.Corridors.Add(name);
                }
                else if (typeName.Contains("ProfileView"))
                {
                    result.HasProfileView = true;
                    // ProfileView matches by substring; ViewFrame below needs an exact class name.
                    result.ProfileViewCount++;
                }
                else if (typeName == "ViewFrame")
                {
                    result.ViewFrameCount++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Collects plain text from single-line and multi-line text entities. Every accepted string
        /// becomes a sample, and those naming road-type words also become RoadNameHints.
        /// </summary>
        private static void ExtractText(Entity ent, string typeName, string layer, DrawingAnalysisResult result)
        {
            string raw = null;
            try
            {
                if (ent is DBText dbt)
                    raw = dbt.TextString;
                else if (ent is MText mt)
                    raw = StripMTextFormatting(mt.Contents);
            }
            catch { }

            // Length limits apply before Trim, so surrounding spaces count toward the 2 to 200
            // character window.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length < 2 || raw.Length > 200) return;
            raw = raw.Trim();

            // Samples keep the original layer casing, not the upper-cased layer passed in.
            result.TextSamples.Add(new TextSample { Text = raw, Layer = ent.Layer ?? "" });

            // Capture anything that looks like a road name (ALL CAPS words + known words)
            string upper = raw.ToUpperInvariant();
            // Matching is by substring anywhere in the upper-cased text, and the trimmed original
            // casing is what gets stored.
            if (upper.Contains("ROAD")   || upper.Contains("STREET") ||
                upper.Contains("AVE")    || upper.Contains("HWY")    ||
                upper.Contains("HIGHWAY")|| upper.Contains("BLVD")   ||
                upper.Contains("DRIVE")  || upper.Contains("CRESCENT"))
                result.RoadNameHints.Add(raw);
        }

        /// <summary>
        /// Returns the label of the first FurniturePatterns row with a keyword in either name. Both
        /// arguments must already be upper-case, because Contains is case-sensitive here.
        /// </summary>
        private static string ClassifyFurniture(string blockName, string layer)
        {
            foreach (var (keywords, label) in FurniturePatterns)
                foreach (var kw in keywords)
                    if (blockName.Contains(kw) || layer.Contains(kw))
                        return label;

            return null;
        }

        /// <summary>
        /// Returns the bounding box's Y range and X centre; all three are 0 when the extents cannot
        /// be computed.
        /// </summary>
        private static (double yMin, double yMax, double xCenter) GetBounds(Polyline pl)
        {
            try
            {
                var ext = ((Entity)pl).GeometricExtents;
                double xc = (ext.MinPoint.X + ext.MaxPoint.X) / 2.0;
                return (ext.MinPoint.Y, ext.MaxPoint.Y, xc);
            }
            catch { return (0, 0, 0); }
        }

        /// <summary>
        /// Greedy one-pass clustering on sorted values. Each cluster starts at the smallest unused
        /// value and takes every later value within tolerance of that start value, not of its
        /// neighbour. Example with tolerance 0.25: 3.40, 3.50, 3.60, 3.70 give {3.40, 3.50, 3.60}
        /// with average 3.50, then {3.70}. Every value ends in exactly one cluster.
        /// </summary>
        private static List<(double Average, List<double> Values)> ClusterValues(List<double> values, double tolerance)
        {
            var clusters = new List<(double Average, List<double> Values)>();
            var sorted   = values.OrderBy(v => v).ToList();
            var used     = new bool[sorted.Count];

            for (int i = 0; i < sorted.Count; i++)
            {
                if (used[i]) continue;
                var cluster = new List<double> { sorted[i] };
                used[i] = true;
                // Because the list is sorted, the loop stops at the first value beyond tolerance;
                // no later value can be closer.
                for (int j = i + 1; j < sorted.Count && sorted[j] - sorted[i] <= tolerance; j++)
                {
                    if (!used[j]) { cluster.Add(sorted[j]); used[j] = true; }
                }
                // Linq Average of the members; a single-value cluster averages to itself.
                clusters.Add((cluster.Average(), cluster));
            }
            return clusters;
        }

        // ------------------------------------------------------------------ //
        // CIVIL 3D NATIVE OBJECTS                                               //
        // ------------------------------------------------------------------ //

        private static void ReadCivilDocument(
            Transaction tr, Database db, DrawingAnalysisResult result)
        {
            // Finds the Civil 3D document by type name at run time. When the Civil assemblies are
            // not loaded, or the expected method is absent, the method returns quietly and the
            // result keeps only what the model-space scan found.
            try
            {
                var civilType = GetCivilType("Autodesk.Civil.ApplicationServices.CivilDocument");
                if (civilType == null) return;

                var mi = civilType.GetMethod("GetCivilDocument",
                    BindingFlags.Public | BindingFlags.Static,
                    null, new Type[] { typeof(Database) }, null);
                if (mi == null) return;

                // GetCivilDocument is static, so the invoke target is null, and the Database is
                // the only argument.
                dynamic civilDoc = mi.Invoke(null, new object[] { db });

                // Alignments
                ReadAlignmentNames(civilDoc, tr, result);
                // Surfaces
                ReadSurfaceNames(civilDoc, tr, result);
                // Corridors
                ReadCorridorAssemblies(civilDoc, tr, result);
                // View frame groups
                try
                {
                    // ViewFrameGroups is read by reflection; each group is recorded through its
                    // ToString text.
                    var groups = civilDoc.GetType().GetProperty("ViewFrameGroups")?.GetValue(civilDoc);
                    if (groups != null)
                    {
                        foreach (object group in (System.Collections.IEnumerable)groups)
                        {
                            try { result.ViewFrameGroups.Add(group.ToString()); }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Walks every site's Alignments collection and opens each id to record "name (length m)".
        /// </summary>
        private static void ReadAlignmentNames(
            dynamic civDoc, Transaction tr, DrawingAnalysisResult result)
        {
            try
            {
                var sites = civDoc.GetType().GetProperty("Sites")?.GetValue(civDoc);
                if (sites == null) return;

                // Walk through all sites to find alignments
                foreach (object site in (System.Collections.IEnumerable)sites)
                {
                    try
                    {
                        var alignments2 = site.GetType().GetProperty("Alignments")?.GetValue(site);
                        if (alignments2 == null) continue;
                        // The explicit ObjectId loop variable casts each element; a non-ObjectId
                        // element throws to the site-level catch and skips the rest of that site.
                        foreach (ObjectId alignId in (System.Collections.IEnumerable)alignments2)
                        {
                            try
                            {
                                // Each alignment gets its own try, so one unreadable object does
                                // not drop the others.
                                DBObject obj = tr.GetObject(alignId, OpenMode.ForRead);
                                string name = obj.GetType().GetProperty("Name")?.GetValue(obj)?.ToString() ?? "?";
                                double len  = 0;
                                try { len = (double)(obj.GetType().GetProperty("Length")?.GetValue(obj) ?? 0.0); } catch { }
                                result.Alignments.Add($"{name} ({len:F0} m)");
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void ReadSurfaceNames(
            dynamic civDoc, Transaction tr, DrawingAnalysisResult result)
        {
            try
            {
                // Surface names from the document-level collection; the model-space scan may add
                // the same names, and the report applies Distinct.
                var surfCol = civDoc.GetType().GetProperty("Surfaces")?.GetValue(civDoc);
                if (surfCol == null) return;
                foreach (ObjectId id in (System.Collections.IEnumerable)surfCol)
                {
                    try
                    {
                        DBObject obj  = tr.GetObject(id, OpenMode.ForRead);
                        string name   = obj.GetType().GetProperty("Name")?.GetValue(obj)?.ToString() ?? "?";
                        result.Surfaces.Add(name);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void ReadCorridorAssemblies(
            dynamic civDoc, Transaction tr, DrawingAnalysisResult result)
        {
            try
            {
                // Reads corridor names and then walks corridor, baseline and region down to the
                // assembly each region uses.
                var corCol = civDoc.GetType().GetProperty("Corridors")?.GetValue(civDoc);
                if (corCol == null) return;
                // Tracks assembly ids whose components have already been read, so a shared
                // assembly adds its subassemblies only once.
                var seenAssemblies = new HashSet<ObjectId>();
                foreach (ObjectId id in (System.Collections.IEnumerable)corCol)
                {
                    try
                    {
                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                        string name  = obj.GetType().GetProperty("Name")?.GetValue(obj)?.ToString() ?? "?";
                        result.Corridors.Add(name);

                        // Read baselines from corridor for width info
                        var baselines = obj.GetType().GetProperty("Baselines")?.GetValue(obj);
                        if (baselines == null) continue;

                        foreach (object baseline in (System.Collections.IEnumerable)baselines)
                        {
                            try
                            {
                                var regions = baseline.GetType().GetProperty("BaselineRegions")?.GetValue(baseline);
                                if (regions == null) continue;

                                foreach (object region in (System.Collections.IEnumerable)regions)
                                {
                                    try
                                    {
                                        ObjectId assemblyId = default;
                                        // If AssemblyId is missing, GetValue returns null, and
                                        // unboxing null to ObjectId throws; the catch then skips
                                        // just this region.
                                        try { assemblyId = (ObjectId)region.GetType().GetProperty("AssemblyId")?.GetValue(region); }
                                        catch { continue; }
                                        DBObject asm    = tr.GetObject(assemblyId, OpenMode.ForRead);
                                        string asmName  = asm.GetType().GetProperty("Name")?.GetValue(asm)?.ToString() ?? "?";
                                        // Assembly names are added once per region, so shared
                                        // assemblies repeat here; the report shows distinct names,
                                        // capped at three.
                                        result.Assemblies.Add(asmName);

                                        // Try to get component widths from assembly, once per assembly
                                        if (seenAssemblies.Add(assemblyId))
                                            ReadAssemblyComponents(asm, tr, result);
                                    }
                                    catch { }
                                }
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
        /// Reads the LeftSubassemblyGroup and RightSubassemblyGroup properties, if present, and
        /// adds one SubassemblyInfo per subassembly id. Side holds "Left" or "Right", taken from
        /// the probed property prefix.
        /// </summary>
        private static void ReadAssemblyComponents(
            object assembly, Transaction tr, DrawingAnalysisResult result)
        {
            // Civil 3D assemblies contain subassemblies; try to read widths from them
            try
            {
                foreach (string prop in new[] { "Left", "Right" })
                {
                    try
                    {
                        var side = assembly.GetType().GetProperty(prop + "SubassemblyGroup");
                        if (side == null) continue;
                        var sbGroup = side.GetValue(assembly);
                        if (sbGroup == null) continue;
                        var subs = sbGroup.GetType().GetProperty("Subassemblies")?.GetValue(sbGroup);
                        if (subs == null) continue;

                        // Each subassembly is opened in its own try, so a failure skips only that
                        // entry.
                        foreach (ObjectId subId in (System.Collections.IEnumerable)subs)
                        {
                            try
                            {
                                DBObject sub = tr.GetObject(subId, OpenMode.ForRead);
                                string name  = sub.GetType().GetProperty("Name")?.GetValue(sub)?.ToString() ?? "?";
                                // Try reading width (varies by subassembly type)
                                double width = TryGetSubassemblyWidth(sub);
                                // ComponentType drives lane counting and feature flags in
                                // ComputeRoadClassification, so changes to CategorizeSubassembly
                                // alter those results.
                                result.SubassemblyInfo.Add(new SubassemblyInfo
                                {
                                    Name  = name,
                                    Side  = prop,
                                    Width = width,
                                    ComponentType = CategorizeSubassembly(name)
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
        /// Probes the listed property names in order and returns the first value that is a boxed
        /// double strictly between 0 and 30. A float or int value does not match the pattern.
        /// Returns 0 when nothing qualifies.
        /// </summary>
        private static double TryGetSubassemblyWidth(object sub)
        {
            // Common width property names across Civil 3D subassemblies
            foreach (var propName in new[] { "Width", "LaneWidth", "WidthDesign", "Value" })
            {
                try
                {
                    var p = sub.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    if (p != null)
                    {
                        var v = p.GetValue(sub);
                        if (v is double d && d > 0 && d < 30) return d;
                    }
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// First match wins in this order; for example, a name containing both LANE and BIKE is
        /// classed as "lane" and counts toward the lane total.
        /// </summary>
        private static string CategorizeSubassembly(string name)
        {
            string n = name.ToUpperInvariant();
            if (n.Contains("LANE"))    return "lane";
            if (n.Contains("SHLD") || n.Contains("SHLDR") || n.Contains("SHOULDER")) return "shoulder";
            if (n.Contains("SWLK") || n.Contains("WALK") || n.Contains("SIDEWALK")) return "sidewalk";
            if (n.Contains("CURB") || n.Contains("GUTTER")) return "curb & gutter";
            if (n.Contains("MEDIAN")) return "median";
            if (n.Contains("BIKE") || n.Contains("CYCLE")) return "bike lane";
            if (n.Contains("DITCH")) return "ditch";
            if (n.Contains("SLOPE"))  return "daylight slope";
            return "other";
        }

        // ------------------------------------------------------------------ //
        // ROAD CLASSIFICATION                                                   //
        // ------------------------------------------------------------------ //

        private static void ComputeRoadClassification(DrawingAnalysisResult result)
        {
            // ── Estimate lane count ─────────────────────────────────────── //
            int lanes = 0;

            // From assemblies
            var lanesFromAsm = result.SubassemblyInfo.Count(c => c.ComponentType == "lane");
            // Counts lane subassemblies across every distinct assembly and both sides; this source
            // outranks markings and dimension widths.
            if (lanesFromAsm > 0) lanes = lanesFromAsm;

            // From lane lines (markings)
            if (lanes == 0 && result.InferredLaneCountFromMarkings > 0)
                lanes = result.InferredLaneCountFromMarkings;

            // From measured carriageway width divided by the lane width
            if (lanes == 0 && result.LaneWidth > 0)
            {
                // Example: a measured curb span of 10.5 with LaneWidth 3.5 gives 3 lanes. Without
                // a curb span, HalfRoadWidth 7.0 doubles to 14, and 14 / 3.5 = 4 lanes.
                double width = result.CarriagewayWidthFromCurbs > 0
                    ? result.CarriagewayWidthFromCurbs
                    : result.HalfRoadWidth * 2;
                if (width > 0)
                    lanes = (int)Math.Round(width / result.LaneWidth);
            }

            result.LaneCount = lanes;

            // ── Road profile type ──────────────────────────────────────── //
            bool hasMedian= result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("MEDIAN"));
            bool hasCurb  = result.CurbFaceCount > 0;
            // Sidewalk counts as present from SWLK/SIDEW polylines or from any layer whose name
            // contains SWLK.
            bool hasSwlk  = result.SidewalkCount > 0 || result.LayerCounts.Keys.Any(
                                k => k.ToUpper().Contains("SWLK"));
            bool hasGuard = result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("GUARD"));
            bool hasBridge= result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("BRIDGE") ||
                                                             k.ToUpper().Contains("BRDG"));
            bool hasWall  = result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("WALL"));
            bool hasDitch = result.SubassemblyInfo.Any(c => c.ComponentType == "ditch") ||
                            result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("DITCH"));
            bool hasBikeln= result.SubassemblyInfo.Any(c => c.ComponentType == "bike lane") ||
                            result.LayerCounts.Keys.Any(k => k.ToUpper().Contains("BIKE") ||
                                                             k.ToUpper().Contains("CYCLE"));

            result.HasCurb      = hasCurb;
            result.HasSidewalk  = hasSwlk;
            result.HasGuardRail = hasGuard;
            result.HasBridge    = hasBridge;
            result.HasRetWall   = hasWall;
            result.HasBikeLane  = hasBikeln;
            result.HasMedian    = hasMedian;
            result.HasDitch     = hasDitch;

            // ── Urban / Rural determination ────────────────────────────── //
            bool urban  = hasCurb && hasSwlk;
            // Example: curb and sidewalk give Urban; a ditch with no curb gives Rural; a curb
            // without sidewalk gives Suburban; everything else, including no curb and no ditch,
            // gives Mixed.
            bool rural  = hasDitch && !hasCurb;

            result.RoadEnvironment = urban ? "Urban" :
                                 rural ? "Rural" :
                                 hasCurb && !hasSwlk ? "Suburban" : "Mixed";

            // Road type guess
            double roadwidth = result.CarriagewayWidthFromCurbs > 0
                ? result.CarriagewayWidthFromCurbs
                : result.HalfRoadWidth > 0 ? result.HalfRoadWidth * 2 : 0;

            string roadType;
            // Road width uses the curb span, or else twice HalfRoadWidth; it stays 0 when both are
            // unknown. Example: 2 lanes with width 10.5 give the collector class, while 2 lanes
            // with unknown width 0 satisfy the under-7 test and give the local-road class. 4 lanes
            // at exactly 12 fail the > 12 test and fall to "4-Lane Road".
            if (lanes >= 4 && roadwidth > 12)
            {
                roadType = hasMedian ? "Divided Arterial / Major Road" : "Multi-Lane Arterial";
            }
            else if (lanes == 2 && roadwidth >= 7 && roadwidth <= 12)
            {
                roadType = "Two-Lane Urban Arterial / Collector";
            }
            else if (lanes == 2 && roadwidth < 7)
            {
                roadType = "Two-Lane Local Road";
            }
            else if (lanes > 0)
            {
                roadType = $"{lanes}-Lane Road";
            }
            else
            {
                roadType = "Road (lane count undetermined)";
            }

            result.RoadClass = roadType;
        }

        // ================================================================== //
        // LLM REPORT BUILDER                                                  //
        // ================================================================== //

        private static string BuildLlmReport(DrawingAnalysisResult r)
        {
            // Lines are collected and joined with "\n"; entries that begin with "\n" therefore add
            // a blank line before a section.
            var sb = new List<string>();

            sb.Add("=== ROAD DESIGN INTELLIGENCE ===\n");

            // Road type
            string lanes = r.LaneCount > 0 ? $"{r.LaneCount}-lane" : "undetermined-lane";
            // RoadEnvironment and RoadClass must already be set by ComputeRoadClassification.
            sb.Add($"Road type:  {lanes} {r.RoadEnvironment} Road — {r.RoadClass}");

            // Alignment / name
            if (r.Alignments.Count > 0)
                sb.Add($"Alignment:  " + string.Join(", ", r.Alignments.Distinct().Take(3)));

            sb.Add("");
            sb.Add("Cross-section:");

            // Dimensions derived elements
            double carriageWidth = r.CarriagewayWidthFromCurbs > 0
                ? r.CarriagewayWidthFromCurbs
                : r.BackOfCurbWidth > 0 ? r.BackOfCurbWidth
                : r.HalfRoadWidth * 2;

            if (carriageWidth > 0)
                sb.Add($"  • Carriageway width:      {carriageWidth:F2} m (measured from curb face to curb face)");

            // The lane-width wording changes depending on whether a dimension cluster supplied
            // LaneWidth.
            if (r.LaneWidth > 0 && r.LaneCount > 0)
                sb.Add($"  • Lanes:                  {r.LaneCount} lanes × {r.LaneWidth:F2} m wide");
            else if (r.LaneCount > 0)
                sb.Add($"  • Lane count:             {r.LaneCount} (width from dimensions: {(r.LaneWidth > 0 ? $"{r.LaneWidth:F2} m" : "not found")})");

            if (r.HasCurb)
            {
                double cw = r.CurbWidth > 0 ? r.CurbWidth : 0;
                sb.Add($"  • Curb & gutter:          present" +
                       (cw > 0 ? $" ({cw:F2} m)" : " (width from dimensions: see table)"));
            }

            if (r.HasSidewalk)
            {
                double sw = r.SidewalkWidth > 0 ? r.SidewalkWidth : 0;
                sb.Add($"  • Sidewalks:              present both sides" +
                       (sw > 0 ? $" ({sw:F2} m wide each)" : " (width from dimensions: see table)"));
            }

            if (r.HasBikeLane)  sb.Add($"  • Bike lane:              present");
            if (r.HasMedian)    sb.Add($"  • Median / raised island: present");
            if (r.HasDitch)     sb.Add($"  • Open ditch:             present (rural cross-section)");
            if (r.HasGuardRail) sb.Add($"  • Guard rail / barrier:   present");
            if (r.HasRetWall)   sb.Add($"  • Retaining walls:        present");
            if (r.HasBridge)    sb.Add($"  • Bridge structure:       present");

            // ROW
            double rowWidth = r.MeasuredRow > 0 ? r.MeasuredRow : r.TotalRow;
            // The polyline ROW span takes precedence over the ROW width taken from dimensions.
            if (rowWidth > 0)
                sb.Add($"  • Right-of-way (ROW):     {rowWidth:F1} m total width");

            // Surfaces
            if (r.Surfaces.Count > 0)
                sb.Add($"  • Surfaces (Civil 3D):    " + string.Join(", ", r.Surfaces.Distinct()));

            // Corridors
            if (r.Corridors.Count > 0)
            {
                // Assemblies are listed only inside the corridor block, so they do not appear when
                // no corridor name was found.
                sb.Add($"\nCorridor:   " + string.Join(", ", r.Corridors.Distinct()));
                if (r.Assemblies.Count > 0)
                    sb.Add($"Assembly:   " + string.Join(", ", r.Assemblies.Distinct().Take(3)));
            }

            // Assembly components
            if (r.SubassemblyInfo.Count > 0)
            {
                sb.Add("\nAssembly breakdown (from Civil 3D corridor):");
                // Groups by the Side string, giving at most a Left and a Right section in
                // first-seen order.
                foreach (var grp in r.SubassemblyInfo.GroupBy(c => c.Side))
                {
                    sb.Add($"  {grp.Key} side:");
                    foreach (var comp in grp)
                    {
                        string widthStr = comp.Width > 0 ? $"  ({comp.Width:F2} m)" : "";
                        // The component type is left-aligned in 18 characters, so names line up in
                        // a column.
                        sb.Add($"    {comp.ComponentType,-18} {comp.Name}{widthStr}");
                    }
                }
            }

            // Dimension cluster analysis
            if (r.DimClusters.Count > 0)
            {
                sb.Add("\nMeasurements found in drawing (from dimension entities):");
                sb.Add($"  {"Value (m)",-10}  {"Count",-6}  Interpretation");
                sb.Add($"  {"─────────",-10}  {"─────",-6}  ──────────────────────────────");
                // Shows at most 20 clusters, ordered by value rather than by count; F3 keeps three
                // decimals.
                foreach (var c in r.DimClusters.OrderBy(c => c.Value).Take(20))
                    sb.Add($"  {c.Value,-10:F3}  {c.Count,-6}  {c.Label}");
            }

            // Driveways
            if (r.DrivewaySummary.Count > 0)
            {
                // All returns true only when every driveway is new; the count is non-zero inside
                // this branch.
                sb.Add($"\nDriveways:  {r.DrivewaySummary.Count} driveway(s) found" +
                       (r.DrivewaySummary.All(d => d.IsNew) ? " (all new / proposed)" : ""));
                foreach (var d in r.DrivewaySummary)
                    sb.Add($"  • X={d.CentreX:F0} Y={d.CentreY:F0}  perimeter={d.Perimeter:F1} m" +
                           (d.IsNew ? "  [new]" : ""));
            }
            else
            {
                sb.Add("\nDriveways:  None found in this drawing.");
            }

            // Street furniture
            if (r.StreetFurniture.Count > 0)
            {
                sb.Add("\nStreet Furniture:");
                foreach (var kv in r.StreetFurniture.OrderBy(k => k.Key))
                    sb.Add($"  • {kv.Key,-22} {kv.Value} unit(s)");
            }
            else
            {
                sb.Add("\nStreet Furniture:  Not found in this drawing.");
                if (r.BlockNames.Count > 0)
                {
                    sb.Add("  Block inserts present (unclassified):");
                    // Unclassified inserts are listed by descending frequency, at most ten names.
                    foreach (var kv in r.BlockNames.OrderByDescending(k => k.Value).Take(10))
                        sb.Add($"    • {kv.Key} × {kv.Value}");
                }
                else
                {
                    sb.Add("  No block inserts detected. Furniture may be in an unloaded XREF.");
                }
            }

            // View Frames
            if (r.ViewFrameGroups.Count > 0)
                sb.Add($"\nPlan Production: {r.ViewFrameGroups.Count} View Frame Group(s) configured.");

            // Entity totals
            int total = r.LayerCounts.Values.Sum();
            // Total equals the number of model-space entities counted during the scan; N0 adds
            // group separators.
            sb.Add($"\nTotal entities: {total:N0} across {r.LayerCounts.Count} layers.");

            return string.Join("\n", sb);
        }

        // ================================================================== //
        // HELPERS                                                              //
        // ================================================================== //

        private static string StripMTextFormatting(string mtext)
        {
            // Null or empty input returns an empty string, which the length check in ExtractText
            // then rejects.
            if (string.IsNullOrEmpty(mtext)) return "";
            // Drop everything inside formatting braces
            var sb = new StringBuilder();
            // Nesting depth of braces. Everything at depth above zero is dropped, including the
            // text inside the braces, so "{\fArial;MAIN} ST" becomes " ST".
            int depth = 0;
            foreach (char c in mtext)
            {
                if (c == '{') { depth++; continue; }
                // Clamped at zero, so an unmatched closing brace cannot make later text disappear.
                if (c == '}') { depth = Math.Max(0, depth - 1); continue; }
                if (depth > 0) continue;
                sb.Append(c);
            }
            // Replacements run after brace removal, so codes inside braces are already gone.
            string result = sb.ToString();
            // Replace paragraph breaks, non-breaking spaces and special symbol codes
            result = result.Replace(@"\P", " ").Replace(@"\~", " ")
                           .Replace("%%c", "Ø").Replace("%%d", "°").Replace("%%p", "±");
            return result;
        }

        /// <summary>
        /// Scans the loaded assemblies for the type by full name, ignoring case and returning the
        /// first hit. It returns null when none matches, and ReadCivilDocument treats null as "no
        /// Civil 3D available".
        /// </summary>
        private static Type GetCivilType(string typeName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // throwOnError false returns null instead of throwing; the catch covers
                    // assemblies that fail to enumerate their types.
                    var t = asm.GetType(typeName, false, true);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }
    }
}
