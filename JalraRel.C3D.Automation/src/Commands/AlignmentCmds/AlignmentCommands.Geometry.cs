/*
 * Turns the geometry of a Civil 3D alignment into JSON-ready dictionaries. ListAlignmentGeometry
 * finds the alignment by name and walks its entities. For each entity it describes the
 * sub-entities through DescribeSubEntity, or reads the entity itself through DescribeEntityDirect
 * when no sub-entity is readable, then merges the results into one record and collects curve and
 * spiral runs. Each property read goes through Try or TryNum, so a getter that throws becomes NaN,
 * Point2d.Origin or false, and SetNum and SetBearing leave out NaN values instead of writing them.
 * Smaller helpers predict an arc centre from a chord and radius, gather tangent points by
 * reflection, parse points and handles, and create layers.
 */
using System;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        /// <summary>
        /// Finds the centre of the circle of radius R that passes through both points, on the side
        /// chosen by cw. Example: (0,0), (6,0), R=5 gives d=6, h=√(25−9)=4 and midpoint (3,0); the
        /// unflipped perpendicular is (0,−1), so cw gives (3,−4) and counter-clockwise gives (3,4).
        /// </summary>
        static double[] PredictFixedArcCenter(double x1, double y1,
                                                double x2, double y2,
                                                double R, bool cw)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double d = Math.Sqrt(dx * dx + dy * dy);

            // No centre exists when the points coincide or the chord is longer than the diameter,
            // so the result is null. Callers must check for it.
            if (d < 1e-6 || d > 2 * R) return null;

            // Distance from midpoint to centre along perpendicular bisector
            double h = Math.Sqrt(Math.Max(0,
                            R * R - (d / 2.0) * (d / 2.0)));

            double mx = (x1 + x2) / 2.0;
            double my = (y1 + y2) / 2.0;

            double px = dy / d;   // unit perpendicular left of chord
            double py = -dx / d;

            if (!cw) { px = -px; py = -py; }  // CCW → other perpendicular

            return new double[] { mx + h * px, my + h * py };
        }

        /// <summary>
        /// Gathers the start and end points of every entity in aln.Entities in their order, once
        /// each, so the point shared by consecutive entities is kept only once. If the enumeration
        /// fails, a note is added to notes and the points found so far are returned.
        /// </summary>
        static List<(double x, double y)> ExtractAlignmentTPs(
                Transaction tr,
                Alignment aln,
                List<string> notes)
        {
            var seenT = new HashSet<string>();
            var result = new List<(double x, double y)>();

            try
            {
                foreach (AlignmentEntity ent in aln.Entities)
                {
                    // Try start and end points via reflection
                    foreach (string pname in new[] { "StartPoint", "EndPoint" })
                    {
                        // The property is looked up by name through reflection, without regard to
                        // case. Entity types that lack it are skipped, not treated as errors.
                        var pi = ent.GetType()
                                 .GetProperty(pname,
                                     System.Reflection.BindingFlags.IgnoreCase |
                                     System.Reflection.BindingFlags.Instance |
                                     System.Reflection.BindingFlags.Public);
                        if (pi == null) continue;

                        double tx = 0, ty = 0;
                        try
                        {
                            var val = pi.GetValue(ent);
                            // Only Point3d or Point2d values are used (Z is dropped). Other value
                            // types, or a getter that throws, skip just that point.
                            if (val is Autodesk.AutoCAD.Geometry.Point3d p3d)
                            { tx = p3d.X; ty = p3d.Y; }
                            else if (val is Autodesk.AutoCAD.Geometry.Point2d p2d)
                            { tx = p2d.X; ty = p2d.Y; }
                            else continue;
                        }
                        catch { continue; }

                        // The key truncates each coordinate to tenths toward zero. 100.04 and
                        // 100.09 both give 1000, so they merge, and the first point seen is kept.
                        // Near zero, −0.05 and 0.05 both give 0.
                        string key = $"{(long)(tx * 10)},{(long)(ty * 10)}";
                        if (seenT.Add(key)) result.Add((tx, ty));
                    }
                }
            }
            catch (Exception ex)
            {
                notes.Add("ExtractAlignmentTPs: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so a negative remainder is shifted up by 360. For
        /// example −30 becomes 330 and 725 becomes 5.
        /// </summary>
        static double NormaliseDeg(double deg)
        {
            deg %= 360.0;
            if (deg < 0.0) deg += 360.0;
            return deg;
        }

        /// <summary>
        /// Builds an anonymous {x, y} object rounded to 3 decimals for JSON output.
        /// </summary>
        static object XY(Point2d p)
        {
            return new { x = Math.Round(p.X, 3), y = Math.Round(p.Y, 3) };
        }

        /// <summary>
        /// Any exception from read, of any type, is swallowed and the fallback is returned. A
        /// failing property therefore looks the same as one that holds the fallback value.
        /// </summary>
        static T Try<T>(Func<T> read, T fallback)
        {
            try { return read(); }
            catch { return fallback; }
        }

        /// <summary>
        /// NaN serves as the "unreadable" marker; SetNum and SetBearing skip NaN, so the key is
        /// left out.
        /// </summary>
        static double TryNum(Func<double> read)
        {
            return Try(read, double.NaN);
        }

        /// <summary>
        /// Builds the station, length and endpoint fields shared by lines, arcs and spirals.
        /// midStation is the plain average of the start and end stations.
        /// </summary>
        static Dictionary<string, object> BaseFields(
                double startSt,
                double endSt,
                double length,
                Point2d sp,
                Point2d ep)
        {
            // Guard: if the wrapper's Length is 0, derive from stations.
            if (length <= 1e-9) length = Math.Abs(endSt - startSt);

            return new Dictionary<string, object>
            {
                ["startStation"] = Math.Round(startSt, 3),
                ["endStation"] = Math.Round(endSt, 3),
                ["midStation"] = Math.Round((startSt + endSt) / 2.0, 3),
                ["length"] = Math.Round(length, 3),
                ["startPt"] = XY(sp),
                ["endPt"] = XY(ep),
            };
        }

        /// <summary>
        /// Writes key+"Deg" as a compass azimuth (0 = north, clockwise) and key+"CartesianDeg" as
        /// 90 minus that angle, also normalised. Example: −π/2 gives −90, which becomes 270, and
        /// the Cartesian value 90−270=−180 becomes 180. A NaN input writes neither key.
        /// </summary>
        static void SetBearing(Dictionary<string, object> d,
                                string key,
                                double radians)
        {
            if (double.IsNaN(radians)) return;
            const double DEG = 180.0 / Math.PI;
            double azDeg = NormaliseDeg(radians * DEG);   // compass 0=N
            d[key + "Deg"] = Math.Round(azDeg, 4);
            d[key + "CartesianDeg"] = Math.Round(NormaliseDeg(90.0 - azDeg), 4); // math 0=E
        }

        /// <summary>
        /// NaN or infinite values leave the key out, so a missing key in the output means the value
        /// could not be read.
        /// </summary>
        static void SetNum(Dictionary<string, object> d, string key,
                            double value, int digits = 3)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            d[key] = Math.Round(value, digits);
        }

        /// <summary>
        /// Describes a straight tangent; the single bearing comes from the line's direction in
        /// radians.
        /// </summary>
        static Dictionary<string, object> DescribeLine(
                double startSt, double endSt, double length,
                Point2d sp, Point2d ep,
                double direction)
        {
            var d = BaseFields(startSt, endSt, length, sp, ep);
            d["type"] = "Tangent";
            d["geometryType"] = "Line";
            // Civil 3D's AlignmentLine.Direction is the line bearing.
            SetBearing(d, "bearing", direction);
            return d;
        }

        /// <summary>
        /// Describes a circular arc. Where Civil 3D does not give delta or chord, they are worked
        /// out from radius and length; every other NaN input simply leaves its key out.
        /// </summary>
        static Dictionary<string, object> DescribeArc(
                double startSt, double endSt, double length,
                Point2d sp, Point2d ep,
                double radius, double delta, bool clockwise, bool greaterThan180,
                Point2d center, double chordLength,
                double chordDirection, double startDirection, double endDirection,
                double piStation, double externalTangent, double midOrdinate)
        {
            var d = BaseFields(startSt, endSt, length, sp, ep);
            d["type"] = "Curve";
            d["geometryType"] = "Arc";
            SetNum(d, "radius", radius, 4);
            d["clockwise"] = clockwise;
            d["greaterThan180"] = greaterThan180;
            d["center"] = XY(center);

            // Delta in radians, derived from length when missing;
            // the key shared with spiral subentities is "deltaDeg".
            double deltaRad = delta;
            // Delta is only derived when the radius is a real positive number. Example: length 50
            // and radius 100 give 0.5 rad, which is 28.6479°.
            if (double.IsNaN(deltaRad) && !double.IsNaN(radius) && radius > 1e-9
                && d.TryGetValue("length", out var len))
                deltaRad = Convert.ToDouble(len) / radius; // L = R × Δ
            if (!double.IsNaN(deltaRad))
            {
                // Math.Abs drops the sign of delta, so the turning direction is carried only by
                // "clockwise".
                double deg = Math.Round(Math.Abs(deltaRad) * 180.0 / Math.PI, 4);
                d["deltaDeg"] = deg;
                d["deltaAngleDeg"] = deg;   // legacy alias
            }

            double chord = chordLength;
            // Uses the delta derived above when no chord is given. Example: R=100, Δ=0.5 gives
            // 2·100·sin(0.25) ≈ 49.48.
            if (double.IsNaN(chord) && !double.IsNaN(radius) && !double.IsNaN(deltaRad))
                chord = 2.0 * radius * Math.Sin(Math.Abs(deltaRad) / 2.0);
            SetNum(d, "chord", chord);
            SetNum(d, "piStation", piStation);
            SetNum(d, "tangentLength", externalTangent);
            SetNum(d, "midOrdinate", midOrdinate);
            // For arcs the plain "bearing" keys hold the chord direction, while start and end
            // tangent bearings get their own keys.
            SetBearing(d, "bearing", chordDirection); // chord bearing
            SetBearing(d, "startBearing", startDirection);
            SetBearing(d, "endBearing", endDirection);

            // Degree of curve by the arc definition: the angle that a 100-unit arc spans. Example:
            // R=100 gives 57.2958°.
            if (!double.IsNaN(radius) && radius > 1e-9)
                d["degreeOfCurveDeg"] = Math.Round(100.0 / radius * 180.0 / Math.PI, 4);
            return d;
        }

        /// <summary>
        /// Describes a spiral. The general "bearing" keys repeat the start direction, and the
        /// definition and direction strings can be null when they could not be read.
        /// </summary>
        static Dictionary<string, object> DescribeSpiral(
            double startSt, double endSt, double length,
            Point2d sp, Point2d ep,
            double radiusIn, double radiusOut,
            double a, double k, double p, double delta,
            string spiralDefinition, string spiralDirection, bool compound,
            double startDirection, double endDirection)
        {
            var d = BaseFields(startSt, endSt, length, sp, ep);
            d["type"] = "Spiral";
            d["geometryType"] = "Spiral";
            SetNum(d, "radiusIn", radiusIn, 4);
            SetNum(d, "radiusOut", radiusOut, 4);
            SetNum(d, "aValue", a, 4);
            SetNum(d, "kValue", k, 4);
            SetNum(d, "pValue", p, 4);
            // As with arcs, the delta is stored as an unsigned value in degrees. No value is
            // derived when it is missing.
            if (!double.IsNaN(delta))
                d["deltaDeg"] =
                    Math.Round(Math.Abs(delta) * 180.0 / Math.PI, 4);
            d["spiralDefinition"] = spiralDefinition;
            d["spiralDirection"] = spiralDirection;
            d["compound"] = compound;
            SetBearing(d, "bearing", startDirection);
            SetBearing(d, "startBearing", startDirection);
            SetBearing(d, "endBearing", endDirection);
            return d;
        }

        /// <summary>
        /// Picks the describer that matches the sub-entity type and feeds it each property through
        /// Try/TryNum, so one failing getter does not abort the whole sub-entity. An unreadable
        /// point shows up as (0,0).
        /// </summary>
        static Dictionary<string, object> DescribeSubEntity(
            AlignmentSubEntity sub)
        {
            switch (sub.SubEntityType)
            {
                case AlignmentSubEntityType.Line:
                    {
                        // The cast follows SubEntityType. If it throws, the exception goes to the
                        // caller, which records an Error entry.
                        var l = (AlignmentSubEntityLine)sub;
                        return DescribeLine(
                            TryNum(() => l.StartStation),
                            TryNum(() => l.EndStation),
                            TryNum(() => l.Length),
                            Try(() => l.StartPoint, Point2d.Origin),
                            Try(() => l.EndPoint, Point2d.Origin),
                            TryNum(() => l.Direction));
                    }
                case AlignmentSubEntityType.Arc:
                    {
                        var a = (AlignmentSubEntityArc)sub;
                        return DescribeArc(
                            TryNum(() => a.StartStation),
                            TryNum(() => a.EndStation),
                            TryNum(() => a.Length),
                            Try(() => a.StartPoint, Point2d.Origin),
                            Try(() => a.EndPoint, Point2d.Origin),
                            TryNum(() => a.Radius),
                            TryNum(() => a.Delta),
                            Try(() => a.Clockwise, false),
                            Try(() => a.GreaterThan180, false),
                            Try(() => a.CenterPoint, Point2d.Origin),
                            TryNum(() => a.ChordLength),
                            TryNum(() => a.ChordDirection),
                            TryNum(() => a.StartDirection),
                            TryNum(() => a.EndDirection),
                            TryNum(() => a.PIStation),
                            TryNum(() => a.ExternalTangent),
                            TryNum(() => a.MidOrdinate));
                    }
                case AlignmentSubEntityType.Spiral:
                    {
                        var s = (AlignmentSubEntitySpiral)sub;
                        return DescribeSpiral(
                            TryNum(() => s.StartStation),
                            TryNum(() => s.EndStation),
                            TryNum(() => s.Length),
                            Try(() => s.StartPoint, Point2d.Origin),
                            Try(() => s.EndPoint, Point2d.Origin),
                            TryNum(() => s.RadiusIn),
                            TryNum(() => s.RadiusOut),
                            TryNum(() => s.A),
                            TryNum(() => s.K),
                            TryNum(() => s.P),
                            TryNum(() => s.Delta),
                            Try(() => s.SpiralDefinition.ToString(), null),
                            Try(() => s.Direction.ToString(), null),
                            Try(() => s.Compound, false),
                            TryNum(() => s.StartDirection),
                            TryNum(() => s.EndDirection));
                    }
                // This dictionary has no station or length keys. In an entity with several valid
                // sub-entities, the compound summary reads those keys, and the whole entity is
                // then recorded as an Error.
                default:
                    {
                        // Unknown — at least return something identifiable
                        return new Dictionary<string, object>
                        {
                            ["type"] = sub.SubEntityType.ToString(),
                            ["geometryType"] = sub.SubEntityType.ToString()
                        };
                    }
            }
        }

        /// Discrete AlignmentLine / AlignmentArc / AlignmentSpiral entities
        /// expose geometry on the entity itself rather than through enumerated
        /// sub-entities, so describe them directly when subentity enumeration
        /// yields nothing.
        static Dictionary<string, object> DescribeEntityDirect(AlignmentEntity ent)
        {
            // The same field mapping as for the Line sub-entity, but read from the entity itself.
            if (ent is AlignmentLine line)
            {
                return DescribeLine(
                    TryNum(() => line.StartStation),
                    TryNum(() => line.EndStation),
                    TryNum(() => line.Length),
                    Try(() => line.StartPoint, Point2d.Origin),
                    Try(() => line.EndPoint, Point2d.Origin),
                    TryNum(() => line.Direction));
            }

            // The same field mapping as for the Arc sub-entity, including the derived delta and
            // chord.
            if (ent is AlignmentArc arc)
            {
                return DescribeArc(
                    TryNum(() => arc.StartStation),
                    TryNum(() => arc.EndStation),
                    TryNum(() => arc.Length),
                    Try(() => arc.StartPoint, Point2d.Origin),
                    Try(() => arc.EndPoint, Point2d.Origin),
                    TryNum(() => arc.Radius),
                    TryNum(() => arc.Delta),
                    Try(() => arc.Clockwise, false),
                    Try(() => arc.GreaterThan180, false),
                    Try(() => arc.CenterPoint, Point2d.Origin),
                    TryNum(() => arc.ChordLength),
                    TryNum(() => arc.ChordDirection),
                    TryNum(() => arc.StartDirection),
                    TryNum(() => arc.EndDirection),
                    TryNum(() => arc.PIStation),
                    TryNum(() => arc.ExternalTangent),
                    TryNum(() => arc.MidOrdinate));
            }

            // The same field mapping as for the Spiral sub-entity.
            if (ent is AlignmentSpiral sp)
            {
                return DescribeSpiral(
                    TryNum(() => sp.StartStation),
                    TryNum(() => sp.EndStation),
                    TryNum(() => sp.Length),
                    Try(() => sp.StartPoint, Point2d.Origin),
                    Try(() => sp.EndPoint, Point2d.Origin),
                    TryNum(() => sp.RadiusIn),
                    TryNum(() => sp.RadiusOut),
                    TryNum(() => sp.A),
                    TryNum(() => sp.K),
                    TryNum(() => sp.P),
                    TryNum(() => sp.Delta),
                    Try(() => sp.SpiralDefinition.ToString(), null),
                    Try(() => sp.Direction.ToString(), null),
                    Try(() => sp.Compound, false),
                    TryNum(() => sp.StartDirection),
                    TryNum(() => sp.EndDirection));
            }

            // Any other entity type gives null, and the caller leaves the entity without geometry
            // fields.
            return null;
        }

        /// Lists the entities of an alignment with their stations, points and curve data.
        public static string ListAlignmentGeometry(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database db,
            PipeRequest req)
        {
            // The name from req.Data's "alignmentName" is preferred over req.AlignmentName. If
            // both are null, the command throws before reading anything.
            string name = req.Data?["alignmentName"]?.Value<string>()
                        ?? req.AlignmentName
                        ?? throw new Exception("alignmentName required.");

            var aln = ResolveAlignment(tr, db, name)
                      ?? throw new Exception($"Alignment '{name}' not found.");

            var entities = new List<object>();
            var curveRuns = new List<object>();
            var spiralRuns = new List<object>();
            // eIdx is 1-based and is incremented outside the try, so entities that fail still keep
            // their position in the numbering.
            int eIdx = 0;

            foreach (AlignmentEntity ent in aln.Entities)
            {
                eIdx++;
                try
                {
                    string entityType = Try(() => ent.EntityType.ToString(),
                                            ent.GetType().Name.Replace("Alignment", ""));

                    var subs = new List<Dictionary<string, object>>();
                    // If the count cannot be read it is taken as 0, which leads to the
                    // direct-entity fallback below.
                    int subCount = Try(() => ent.SubEntityCount, 0);

                    for (int i = 0; i < subCount; i++)
                    {
                        try
                        {
                            // The indexer is 0-based; the index written to the output is 1-based.
                            var sub = ent[i];
                            if (sub == null) continue;
                            var sd = DescribeSubEntity(sub);
                            sd["index"] = i + 1;
                            subs.Add(sd);
                        }
                        catch (System.Exception subEx)
                        {
                            // A sub-entity that fails is recorded in place, so the output indices
                            // stay contiguous.
                            subs.Add(new Dictionary<string, object>
                            {
                                ["index"] = i + 1,
                                ["type"] = "Error",
                                ["error"] = subEx.Message
                            });
                        }
                    }

                    // Only entries explicitly typed "Error" are excluded. Dictionaries with an
                    // unknown type still count as valid.
                    var valid = subs
                        .Where(s => (s.TryGetValue("type", out var v)
                                ? v as string : null) != "Error")
                        .ToList();

                    // Some entity types (discrete AlignmentLine / AlignmentArc /
                    // AlignmentSpiral) report SubEntityCount == 0 even though
                    // their own geometry properties are readable.
                    if (valid.Count == 0)
                    {
                        // When the direct read succeeds, subs is replaced by that single record,
                        // so earlier Error entries for this entity are dropped from the output.
                        var direct = Try(() => DescribeEntityDirect(ent),
                                         (Dictionary<string, object>)null);
                        if (direct != null)
                        {
                            direct["index"] = 1;
                            direct["source"] = "entity";
                            valid.Add(direct);
                            subs.Clear();
                            subs.Add(direct);
                        }
                    }

                    var entityDict = new Dictionary<string, object>
                    {
                        ["index"] = eIdx,
                        ["entityType"] = entityType,
                        ["entityId"] = Try(() => ent.EntityId, -1),
                        ["subEntityCount"] = subCount
                    };

                    // With exactly one valid description, every key except "index" is copied up,
                    // including "type". "entityType" stays the entity's own name.
                    if (valid.Count == 1)
                    {
                        // Merge the single subentity's geometry into the entity dict
                        foreach (var kv in valid[0])
                            if (kv.Key != "index") entityDict[kv.Key] = kv.Value;
                    }
                    else if (valid.Count > 1)
                    {
                        // Compound entity — synthesise a "Compound" summary
                        entityDict["type"] = "Compound";
                        // The summary uses the first and last valid entries in index order.
                        // Example: spiral 40, arc 120, spiral 40 running from 1000 to 1200 give
                        // length 200 and midStation 1100, and radius is the smallest radius among
                        // the arcs.
                        entityDict["startStation"] = valid[0]["startStation"];
                        entityDict["endStation"] = valid[valid.Count - 1]["endStation"];
                        entityDict["length"] = Math.Round(
                            valid.Sum(s => Convert.ToDouble(s["length"])), 3);
                        entityDict["midStation"] = Math.Round(
                            (Convert.ToDouble(valid[0]["startStation"]) +
                             Convert.ToDouble(valid[valid.Count - 1]["endStation"])) / 2.0, 3);
                        entityDict["startPt"] = valid[0]["startPt"];
                        entityDict["endPt"] = valid[valid.Count - 1]["endPt"];
                        // Min radius if any arcs present
                        var radii = valid.Where(s => s.ContainsKey("radius"))
                                         .Select(s => Convert.ToDouble(s["radius"]))
                                         .ToList();
                        if (radii.Count > 0) entityDict["radius"] = radii.Min();
                    }

                    // "subEntities" is written only when there is something to list, including any
                    // Error entries.
                    if (subs.Count > 0) entityDict["subEntities"] = subs;

                    entities.Add(entityDict);

                    // Runs are built from each valid sub-entity rather than the merged record, so
                    // a compound entity adds one run per curve or spiral, and each run carries the
                    // entity's eIdx. A key that is missing gives null.
                    foreach (var sd in valid)
                    {
                        var t = sd.TryGetValue("type", out var tv) ? tv as string : null;
                        if (t == "Curve")
                            curveRuns.Add(new
                            {
                                index = eIdx,
                                entityType,
                                startStation = sd["startStation"],
                                endStation = sd["endStation"],
                                midStation = sd["midStation"],
                                length = sd["length"],
                                radius = sd.TryGetValue("radius", out var r) ? r : null,
                                deltaDeg = sd.TryGetValue("deltaDeg", out var d2) ? d2 : null,
                                clockwise = sd.TryGetValue("clockwise", out var cw) ? cw : null,
                                center = sd.TryGetValue("center", out var cen) ? cen : null
                            });
                        else if (t == "Spiral")
                            spiralRuns.Add(new
                            {
                                index = eIdx,
                                entityType,
                                startStation = sd["startStation"],
                                endStation = sd["endStation"],
                                length = sd["length"],
                                radiusIn = sd.TryGetValue("radiusIn", out var ri) ? ri : null,
                                radiusOut = sd.TryGetValue("radiusOut", out var ro) ? ro : null
                            });
                    }
                }
                catch (System.Exception ex)
                {
                    // A failure anywhere in this entity adds one Error record, and the loop goes
                    // on to the next entity.
                    entities.Add(new Dictionary<string, object>
                    {
                        ["index"] = eIdx,
                        ["type"] = "Error",
                        ["error"] = ex.Message
                    });
                }
            }

            // entityCount includes Error records; the alignment's stations and length are read
            // directly from the alignment, not summed from entities.
            return Ok(new
            {
                success = true,
                action = "list_alignment_geometry",
                alignment = aln.Name,
                entityCount = entities.Count,
                curveCount = curveRuns.Count,
                spiralCount = spiralRuns.Count,
                startStation = aln.StartingStation,
                endStation = aln.EndingStation,
                totalLength = Math.Round(aln.Length, 3),
                entities = entities,
                curve_runs = curveRuns,
                spiral_runs = spiralRuns
            });
        }

        /// <summary>
        /// A null array gives an empty list; each element is read as an object with numeric "x" and
        /// "y".
        /// </summary>
        private static List<Point2d> ParsePoints(JArray arr)
        {
            var pts = new List<Point2d>();
            if (arr == null) return pts;
            foreach (var p in arr)
                pts.Add(new Point2d((double)p["x"], (double)p["y"]));
            return pts;
        }
        /// <summary>
        /// The hex string is parsed base 16 into a Handle. For example "1A3" gives 419.
        /// Convert.ToInt64 throws on text that is not valid hex. Passing false asks GetObjectId not
        /// to create an id when the handle is absent.
        /// </summary>
        private static ObjectId ParseHandle(Database db, string hex)
        {
            var h = new Autodesk.AutoCAD.DatabaseServices.Handle(
                        System.Convert.ToInt64(hex, 16));
            return db.GetObjectId(false, h, 0);
        }
        /// <summary>
        /// Must run inside an open transaction. If the layer already exists nothing changes;
        /// otherwise a layer with default properties and the given name is added to the layer
        /// table.
        /// </summary>
        private static void EnsureLayer(Database db,
                           Autodesk.AutoCAD.DatabaseServices.Transaction tr,
                           string name)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                // The table is opened for read first and upgraded to write only when a layer must
                // be added.
                lt.UpgradeOpen();
                var lr = new LayerTableRecord { Name = name };
                lt.Add(lr);
                // Registering the new record with the transaction ties its lifetime to the commit
                // or abort of tr.
                tr.AddNewlyCreatedDBObject(lr, true);
            }
        }
    }
}
