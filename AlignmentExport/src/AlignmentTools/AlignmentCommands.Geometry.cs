/*
 * Builds the JSON answer for a list_alignment_geometry request and holds helpers for geometry and
 * request parsing. GetAlignmentGeometry walks each entity of the named alignment and turns each
 * sub-entity into a flat dictionary through BuildSubEntityRecord and the Build*Segment family.
 * When no sub-entity reads, it falls back to BuildEntitySegment, then folds the records into one
 * feature per entity plus separate curve and spiral lists. Most property reads go through
 * InvokeOrDefault or InvokeOrNaN, so a throwing property becomes NaN, origin, false or null
 * instead of aborting, and AddRoundedValue and AddAngleFields then drop NaN values. The remaining
 * helpers compute an arc centre, gather distinct entity end points, parse point, segment and
 * vertex lists from the request JSON, resolve handles and create layers inside the caller's
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using AlignmentExport;
using Newtonsoft.Json.Linq;

namespace AlignmentTools
{
    internal static partial class AlignmentCommands
    {
        // --- List Alignment Geometry (returns actual radii for curves) ---
        public static string GetAlignmentGeometry(Transaction tr, Database db, PipeRequest cmd)
        {
            // The name in the request's data object takes precedence over the command's own
            // AlignmentName; with neither, the method throws instead of returning an error JSON.
            string name = cmd.Data?["alignmentName"]?.Value<string>() ?? cmd.AlignmentName
                ?? throw new Exception("alignmentName required.");
            // Both failures here reach the caller as exceptions, whereas failures further on are
            // caught per entity and reported inside the result.
            Alignment aln = FindAlignmentByName(tr, db, name) ?? throw new Exception($"Alignment '{name}' not found.");

            var features = new List<object>();
            var curves = new List<object>();
            var spirals = new List<object>();
            // idx is 1-based and advances before the try, so an entity that fails still uses its
            // number and later features keep their position in aln.Entities.
            int idx = 0;
            foreach (AlignmentEntity ent in aln.Entities)
            {
                idx++;
                try
                {
                    // When EntityType cannot be read, the CLR type name minus "Alignment" stands
                    // in, e.g. AlignmentArc gives "Arc".
                    string et = InvokeOrDefault(() => ent.EntityType.ToString(), ent.GetType().Name.Replace("Alignment", ""));
                    var subEntities = new List<Dictionary<string, object>>();

                    // An unreadable count is treated as zero, which sends the entity straight to
                    // the entity-level fallback below.
                    int subEntityCount = InvokeOrDefault(() => ent.SubEntityCount, 0);
                    for (int si = 0; si < subEntityCount; si++)
                    {
                        try
                        {
                            AlignmentSubEntity subEntity = ent[si];
                            // A null sub-entity is skipped without any record, so its index number
                            // is absent from subEntities.
                            if (subEntity == null) continue;
                            var sub = BuildSubEntityRecord(subEntity);
                            sub["index"] = si + 1;
                            subEntities.Add(sub);
                        }
                        catch (Exception subEx)
                        {
                            // A sub-entity that throws still gets a slot with its 1-based index,
                            // so the output shows which part failed.
                            subEntities.Add(new Dictionary<string, object>
                            {
                                ["index"] = si + 1,
                                ["type"] = "Error",
                                ["error"] = subEx.Message
                            });
                        }
                    }

                    // lines holds only readable records; Error records stay in subEntities for
                    // reporting but take no part in the summary or the curve and spiral lists.
                    var lines = subEntities.Where(s => !(s.TryGetValue("type", out var t) && t as string == "Error")).ToList();
                    if (lines.Count == 0)
                    {
                        // The entity-level read runs only when no sub-entity produced a record; a
                        // null result (unknown entity class or a thrown exception) leaves lines
                        // empty and the feature gets only its identifying fields.
                        var fallbackLine = InvokeOrDefault<Dictionary<string, object>>(() => BuildEntitySegment(ent), null);
                        if (fallbackLine != null)
                        {
                            fallbackLine["index"] = 1;
                            fallbackLine["source"] = "entity";
                            lines.Add(fallbackLine);
                            // The fallback replaces any Error records, so subEntities then shows a
                            // single record marked with source "entity".
                            subEntities.Clear();
                            subEntities.Add(fallbackLine);
                        }
                    }

                    var seg = new Dictionary<string, object>
                    {
                        ["index"] = idx,
                        ["entityType"] = et,
                        ["entityId"] = InvokeOrDefault(() => ent.EntityId, -1),
                        ["subEntityCount"] = subEntityCount
                    };

                    // With one record its fields are copied flat into the feature, except index,
                    // so the feature keeps the entity number rather than the sub-entity number 1.
                    if (lines.Count == 1)
                    {
                        foreach (var kv in lines[0])
                        {
                            if (kv.Key != "index") seg[kv.Key] = kv.Value;
                        }
                    }
                    else if (lines.Count > 1)
                    {
                        // Several records are summarised as one Compound feature from first start
                        // to last end. Example: spiral 30, arc 80, spiral 30 from station 100
                        // gives length 140, end 240, midStation 170. These lookups use the
                        // indexer, so a record lacking station or point keys (the default branch
                        // of BuildSubEntityRecord) throws here and the outer catch turns the whole
                        // entity into an Error feature.
                        seg["type"] = "Compound";
                        seg["startStation"] = lines[0]["startStation"];
                        seg["endStation"] = lines[lines.Count - 1]["endStation"];
                        seg["length"] = Math.Round(lines.Sum(s => Convert.ToDouble(s["length"])), 3);
                        seg["midStation"] = Math.Round((Convert.ToDouble(lines[0]["startStation"]) + Convert.ToDouble(lines[lines.Count - 1]["endStation"])) / 2, 3);
                        seg["startPt"] = lines[0]["startPt"];
                        seg["endPt"] = lines[lines.Count - 1]["endPt"];
                        // Only curve records carry a "radius" key (spirals use
                        // radiusIn/radiusOut), so the compound radius is the smallest arc radius,
                        // e.g. arcs of 300 and 200 give 200; with no arc the key is omitted.
                        var radii = lines.Where(s => s.ContainsKey("radius")).Select(s => Convert.ToDouble(s["radius"])).ToList();
                        if (radii.Count > 0) seg["radius"] = radii.Min();
                    }
                    if (subEntities.Count > 0) seg["subEntities"] = subEntities;

                    features.Add(seg);

                    // Each Curve or Spiral record is also listed on its own, so a compound entity
                    // with two arcs adds two curve entries sharing the same index; tangent records
                    // are not listed here.
                    foreach (var L in lines)
                    {
                        string tp = L.TryGetValue("type", out var v) ? v as string : null;
                        if (tp == "Curve")
                        {
                            curves.Add(new
                            {
                                index = idx,
                                entityType = et,
                                startStation = L["startStation"],
                                endStation = L["endStation"],
                                midStation = L["midStation"],
                                length = L["length"],
                                radius = L.TryGetValue("radius", out var r) ? r : null,
                                delta = L.TryGetValue("deltaDeg", out var d) ? d : null,
                                clockwise = L.TryGetValue("clockwise", out var cw) ? cw : null,
                                center = L.TryGetValue("center", out var cnt) ? cnt : null
                            });
                        }
                        else if (tp == "Spiral")
                        {
                            spirals.Add(new
                            {
                                index = idx,
                                entityType = et,
                                startStation = L["startStation"],
                                endStation = L["endStation"],
                                length = L["length"],
                                radiusIn = L.TryGetValue("radiusIn", out var ri) ? ri : null,
                                radiusOut = L.TryGetValue("radiusOut", out var ro) ? ro : null
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The Error feature keeps the entity number and the loop continues with the
                    // next entity.
                    features.Add(new Dictionary<string, object> { ["index"] = idx, ["type"] = "Error", ["error"] = ex.Message });
                }
            }

            // featureCount includes Error features; startingStation and endingStation are passed
            // through unrounded while totalLength is rounded to three decimals.
            return SerializeToJson(new
            {
                success = true,
                command = "list_alignment_geometry",
                alignmentName = aln.Name,
                featureCount = features.Count,
                curveCount = curves.Count,
                spiralCount = spirals.Count,
                startingStation = aln.StartingStation,
                endingStation = aln.EndingStation,
                totalLength = Math.Round(aln.Length, 3),
                features,
                curves,
                spirals
            });
        }
        /// <summary>
        /// Returns the centre of a circle of radius r through both points, or null when they
        /// coincide (chord under 1e-6) or lie farther apart than the diameter. The centre lies on
        /// the chord's perpendicular bisector at h = sqrt(r² − (c/2)²) from the midpoint, and f
        /// picks the side. Example: (0,0),(2,0), r=2 gives c=2, h≈1.732, normal (0,−1), so f true
        /// yields (1,−1.732) and f false (1,1.732).
        /// </summary>
        private static double[] ComputeArcCenter(double x1,double y1,double x2,double y2,double r,bool f)
        {double dx=x2-x1,dy=y2-y1,c=Math.Sqrt(dx*dx+dy*dy);if(c<1e-6||c>2*r)return null;
         // Math.Max(0,...) keeps a tiny negative from rounding out of Sqrt when c is almost
         // exactly 2r, where h falls to 0 and the centre is the midpoint.
         double h=Math.Sqrt(Math.Max(0,r*r-(c/2)*(c/2)));double mx=(x1+x2)/2,my=(y1+y2)/2;
         double nx=dy/c,ny=-dx/c;if(!f){nx=-nx;ny=-ny;}return new[]{mx+h*nx,my+h*ny};}

        /// <summary>
        /// Gathers start and end points of each entity by reflection, so any entity class exposing
        /// a Point3d or Point2d StartPoint/EndPoint works; Z is dropped. Points keep first-seen
        /// order, and a point shared by neighbouring entities is stored once.
        /// </summary>
        private static List<(double X,double Y)> CollectAlignmentPoints(Transaction tr,Alignment aln,List<string> w)
        {var s=new HashSet<string>();var r=new List<(double X,double Y)>();
         try{foreach(AlignmentEntity ent in aln.Entities){foreach(var pn in new[]{"StartPoint","EndPoint"}){
          // Lookup ignores case; an entity lacking the property, a getter that throws, or a value
          // of another type is skipped.
          var prop=ent.GetType().GetProperty(pn,BindingFlags.IgnoreCase|BindingFlags.Instance|BindingFlags.Public);if(prop==null)continue;double px=0,py=0;
          try{var v=prop.GetValue(ent);
           if(v is Point3d p3){px=p3.X;py=p3.Y;}
           else if(v is Point2d p2){px=p2.X;py=p2.Y;}
           else continue;}catch{continue;}
          // The key truncates both coordinates to tenths toward zero, e.g. (12.34, 5.67) gives
          // "123,56", so points in the same 0.1-unit cell count as one and the first is kept.
          string k=$"{(long)(px*10)},{(long)(py*10)}";
          if(s.Add(k))r.Add((px,py));}}}
         catch(Exception ex){w.Add("ExtractAlignmentTPs: "+ex.Message);} return r;}

        /// <summary>
        /// C# % keeps the dividend's sign, so negatives are shifted up once: -30 gives 330, 725
        /// gives 5; the result lies in [0,360).
        /// </summary>
        private static double NormalizeDegrees(double d){d%=360;if(d<0)d+=360;return d;}
        /// <summary>
        /// Math.Round with no mode rounds midpoints to even; the anonymous object serialises as
        /// {X,Y}.
        /// </summary>
        private static object RoundPoint(Point2d p)=>new { X=Math.Round(p.X,3), Y=Math.Round(p.Y,3) };
        /// <summary>
        /// Any exception from the getter, of any type, is swallowed and the fallback returned; the
        /// getter runs once.
        /// </summary>
        private static T InvokeOrDefault<T>(Func<T> getter, T fallback)
        {
            try { return getter(); } catch { return fallback; }
        }
        /// <summary>
        /// NaN marks an unreadable number so the add helpers can leave the key out rather than
        /// print a false zero.
        /// </summary>
        private static double InvokeOrNaN(Func<double> getter)
        {
            return InvokeOrDefault(getter, double.NaN);
        }
        private static Dictionary<string, object> BuildBaseSegment(
            double startStation,
            double endStation,
            double length,
            Point2d startPt,
            Point2d endPt)
        {
            // A zero or negative length is replaced by the station span; a NaN length fails this
            // test and passes through unchanged.
            if (length <= 1e-9)
                length = Math.Abs(endStation - startStation);

            return new Dictionary<string, object>
            {
                ["startStation"] = Math.Round(startStation, 3),
                ["endStation"] = Math.Round(endStation, 3),
                ["midStation"] = Math.Round((startStation + endStation) / 2, 3),
                ["length"] = Math.Round(length, 3),
                ["startPt"] = RoundPoint(startPt),
                ["endPt"] = RoundPoint(endPt)
            };
        }
        /// <summary>
        /// Writes two keys from one angle: prefix+"Deg" is the angle in degrees within [0,360), and
        /// prefix+"CartesianDeg" is 90 minus that, normalised again. Example: π/2 rad gives 90 and
        /// 0; 0 rad gives 0 and 90; 3π/4 gives 135 and 315. NaN writes neither key.
        /// </summary>
        private static void AddAngleFields(Dictionary<string, object> result, string prefix, double radians)
        {
            if (double.IsNaN(radians)) return;
            var azimuth = NormalizeDegrees(radians * 180.0 / Math.PI);
            result[$"{prefix}Deg"] = Math.Round(azimuth, 4);
            result[$"{prefix}CartesianDeg"] = Math.Round(NormalizeDegrees(90.0 - azimuth), 4);
        }
        /// <summary>
        /// NaN or infinite values leave the key absent, so readers see unreadable data as a missing
        /// key.
        /// </summary>
        private static void AddRoundedValue(Dictionary<string, object> result, string key, double value, int decimals = 3)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            result[key] = Math.Round(value, decimals);
        }
        private static Dictionary<string, object> BuildTangentSegment(
            double startStation,
            double endStation,
            double length,
            Point2d startPt,
            Point2d endPt,
            double bearing)
        {
            // The common keys come first; the tangent adds its type labels and its direction as
            // bearing angles.
            var result = BuildBaseSegment(startStation, endStation, length, startPt, endPt);
            result["type"] = "Tangent";
            result["geometryType"] = "Line";
            AddAngleFields(result, "bearing", bearing);
            return result;
        }
        private static Dictionary<string, object> BuildCurveSegment(
            double startStation,
            double endStation,
            double length,
            Point2d startPt,
            Point2d endPt,
            double radius,
            double delta,
            bool clockwise,
            bool greaterThan180,
            Point2d center,
            double chord,
            double bearing,
            double startBearing,
            double endBearing,
            double piStation,
            double tangent,
            double midOrdinate)
        {
            var result = BuildBaseSegment(startStation, endStation, length, startPt, endPt);

            result["type"] = "Curve";
            result["geometryType"] = "Arc";
            AddRoundedValue(result, "radius", radius, 4);
            result["clockwise"] = clockwise;
            result["greaterThan180"] = greaterThan180;
            // A centre that could not be read is written as the origin (0,0) rather than omitted.
            result["center"] = RoundPoint(center);

            // When Delta is unreadable it is rebuilt as arc length over radius, using the already
            // rounded length. Example: length 50, radius 100 gives 0.5 rad, reported as 28.6479.
            var absoluteDelta = delta;
            if (double.IsNaN(absoluteDelta) && !double.IsNaN(radius) && radius > 1e-9 && result.TryGetValue("length", out var lenObj))
                absoluteDelta = Convert.ToDouble(lenObj) / radius;
            if (!double.IsNaN(absoluteDelta))
            {
                // The sign of delta is dropped, so turning direction is carried only by
                // "clockwise"; deltaDeg and deltaAngleDeg get the same value.
                var deltaDeg = Math.Round(Math.Abs(absoluteDelta) * 180.0 / Math.PI, 4);
                result["deltaDeg"] = deltaDeg;
                result["deltaAngleDeg"] = deltaDeg;
            }

            var chordLength = chord;
            // A missing chord falls back to 2·r·sin(|Δ|/2); with r 100 and Δ 0.5 that is 200·sin
            // 0.25 ≈ 49.481.
            if (double.IsNaN(chordLength) && !double.IsNaN(radius) && !double.IsNaN(absoluteDelta))
                chordLength = 2.0 * radius * Math.Sin(Math.Abs(absoluteDelta) / 2.0);
            AddRoundedValue(result, "chord", chordLength);
            AddRoundedValue(result, "piStation", piStation);
            AddRoundedValue(result, "tangentLength", tangent);
            AddRoundedValue(result, "midOrdinate", midOrdinate);
            AddAngleFields(result, "bearing", bearing);
            AddAngleFields(result, "startBearing", startBearing);
            AddAngleFields(result, "endBearing", endBearing);

            // Degree of curve on a 100-unit arc: 100/r radians in degrees, e.g. r 100 gives
            // 57.2958 and r 500 gives 11.4592.
            if (!double.IsNaN(radius) && radius > 1e-9)
                result["degreeOfCurveDeg"] = Math.Round(100.0 / radius * 180.0 / Math.PI, 4);

            return result;
        }
        private static Dictionary<string, object> BuildSpiralSegment(
            double startStation,
            double endStation,
            double length,
            Point2d startPt,
            Point2d endPt,
            double startRadius,
            double endRadius,
            double aValue,
            double kValue,
            double pValue,
            double deltaAngle,
            string spiralDefinition,
            string spiralDirection,
            bool compound,
            double bearing,
            double endBearing)
        {
            var result = BuildBaseSegment(startStation, endStation, length, startPt, endPt);

            result["type"] = "Spiral";
            result["geometryType"] = "Spiral";
            // Radii, A, K and P keep four decimals; an infinite or NaN radius leaves radiusIn or
            // radiusOut out of the record.
            AddRoundedValue(result, "radiusIn", startRadius, 4);
            AddRoundedValue(result, "radiusOut", endRadius, 4);
            AddRoundedValue(result, "aValue", aValue, 4);
            AddRoundedValue(result, "kValue", kValue, 4);
            AddRoundedValue(result, "pValue", pValue, 4);
            // As for arcs, only the magnitude of the spiral's delta is reported.
            if (!double.IsNaN(deltaAngle))
                result["deltaDeg"] = Math.Round(Math.Abs(deltaAngle) * 180.0 / Math.PI, 4);
            // Definition and direction are enum names as text, or null when unreadable.
            result["spiralDefinition"] = spiralDefinition;
            result["spiralDirection"] = spiralDirection;
            result["compound"] = compound;
            AddAngleFields(result, "bearing", bearing);
            // startBearing comes from the same start direction as bearing, so both key pairs hold
            // equal values; endBearing uses the end direction.
            AddAngleFields(result, "startBearing", bearing);
            AddAngleFields(result, "endBearing", endBearing);

            return result;
        }
        /// <summary>
        /// Turns one sub-entity into a flat record by casting on its reported type and reading each
        /// property through the guarded getters; unreadable numbers become NaN, points the origin,
        /// flags false and enum names null.
        /// </summary>
        private static Dictionary<string, object> BuildSubEntityRecord(AlignmentSubEntity subEntity)
        {
            switch (subEntity.SubEntityType)
            {
                case AlignmentSubEntityType.Line:
                    {
                        var line = (AlignmentSubEntityLine)subEntity;
                        return BuildTangentSegment(
                            InvokeOrNaN(() => line.StartStation),
                            InvokeOrNaN(() => line.EndStation),
                            InvokeOrNaN(() => line.Length),
                            InvokeOrDefault(() => line.StartPoint, Point2d.Origin),
                            InvokeOrDefault(() => line.EndPoint, Point2d.Origin),
                            InvokeOrNaN(() => line.Direction));
                    }

                case AlignmentSubEntityType.Arc:
                    {
                        var arc = (AlignmentSubEntityArc)subEntity;
                        return BuildCurveSegment(
                            InvokeOrNaN(() => arc.StartStation),
                            InvokeOrNaN(() => arc.EndStation),
                            InvokeOrNaN(() => arc.Length),
                            InvokeOrDefault(() => arc.StartPoint, Point2d.Origin),
                            InvokeOrDefault(() => arc.EndPoint, Point2d.Origin),
                            InvokeOrNaN(() => arc.Radius),
                            InvokeOrNaN(() => arc.Delta),
                            InvokeOrDefault(() => arc.Clockwise, false),
                            InvokeOrDefault(() => arc.GreaterThan180, false),
                            InvokeOrDefault(() => arc.CenterPoint, Point2d.Origin),
                            InvokeOrNaN(() => arc.ChordLength),
                            InvokeOrNaN(() => arc.ChordDirection),
                            InvokeOrNaN(() => arc.StartDirection),
                            InvokeOrNaN(() => arc.EndDirection),
                            InvokeOrNaN(() => arc.PIStation),
                            InvokeOrNaN(() => arc.ExternalTangent),
                            InvokeOrNaN(() => arc.MidOrdinate));
                    }

                case AlignmentSubEntityType.Spiral:
                    {
                        var spiral = (AlignmentSubEntitySpiral)subEntity;
                        return BuildSpiralSegment(
                            InvokeOrNaN(() => spiral.StartStation),
                            InvokeOrNaN(() => spiral.EndStation),
                            InvokeOrNaN(() => spiral.Length),
                            InvokeOrDefault(() => spiral.StartPoint, Point2d.Origin),
                            InvokeOrDefault(() => spiral.EndPoint, Point2d.Origin),
                            InvokeOrNaN(() => spiral.RadiusIn),
                            InvokeOrNaN(() => spiral.RadiusOut),
                            InvokeOrNaN(() => spiral.A),
                            InvokeOrNaN(() => spiral.K),
                            InvokeOrNaN(() => spiral.P),
                            InvokeOrNaN(() => spiral.Delta),
                            InvokeOrDefault<string>(() => spiral.SpiralDefinition.ToString(), null),
                            InvokeOrDefault<string>(() => spiral.SpiralDirection.ToString(), null),
                            InvokeOrDefault(() => spiral.Compound, false),
                            InvokeOrNaN(() => spiral.StartDirection),
                            InvokeOrNaN(() => spiral.EndDirection));
                    }

                // Any other sub-entity type yields only type labels, with no stations, lengths or
                // points.
                default:
                    return new Dictionary<string, object>
                    {
                        ["type"] = subEntity.SubEntityType.ToString(),
                        ["geometryType"] = subEntity.SubEntityType.ToString()
                    };
            }
        }
        /// <summary>
        /// Entity-level counterpart of BuildSubEntityRecord, matched by class instead of type code;
        /// GetAlignmentGeometry calls it only when no sub-entity record was readable, and any other
        /// entity class gives null.
        /// </summary>
        private static Dictionary<string, object> BuildEntitySegment(AlignmentEntity entity)
        {
            if (entity is AlignmentLine line)
            {
                return BuildTangentSegment(
                    InvokeOrNaN(() => line.StartStation),
                    InvokeOrNaN(() => line.EndStation),
                    InvokeOrNaN(() => line.Length),
                    InvokeOrDefault(() => line.StartPoint, Point2d.Origin),
                    InvokeOrDefault(() => line.EndPoint, Point2d.Origin),
                    InvokeOrNaN(() => line.Direction));
            }

            if (entity is AlignmentArc arc)
            {
                return BuildCurveSegment(
                    InvokeOrNaN(() => arc.StartStation),
                    InvokeOrNaN(() => arc.EndStation),
                    InvokeOrNaN(() => arc.Length),
                    InvokeOrDefault(() => arc.StartPoint, Point2d.Origin),
                    InvokeOrDefault(() => arc.EndPoint, Point2d.Origin),
                    InvokeOrNaN(() => arc.Radius),
                    InvokeOrNaN(() => arc.Delta),
                    InvokeOrDefault(() => arc.Clockwise, false),
                    InvokeOrDefault(() => arc.GreaterThan180, false),
                    InvokeOrDefault(() => arc.CenterPoint, Point2d.Origin),
                    InvokeOrNaN(() => arc.ChordLength),
                    InvokeOrNaN(() => arc.ChordDirection),
                    InvokeOrNaN(() => arc.StartDirection),
                    InvokeOrNaN(() => arc.EndDirection),
                    InvokeOrNaN(() => arc.PIStation),
                    InvokeOrNaN(() => arc.ExternalTangent),
                    InvokeOrNaN(() => arc.MidOrdinate));
            }

            if (entity is AlignmentSpiral spiral)
            {
                return BuildSpiralSegment(
                    InvokeOrNaN(() => spiral.StartStation),
                    InvokeOrNaN(() => spiral.EndStation),
                    InvokeOrNaN(() => spiral.Length),
                    InvokeOrDefault(() => spiral.StartPoint, Point2d.Origin),
                    InvokeOrDefault(() => spiral.EndPoint, Point2d.Origin),
                    InvokeOrNaN(() => spiral.RadiusIn),
                    InvokeOrNaN(() => spiral.RadiusOut),
                    InvokeOrNaN(() => spiral.A),
                    InvokeOrNaN(() => spiral.K),
                    InvokeOrNaN(() => spiral.P),
                    InvokeOrNaN(() => spiral.Delta),
                    InvokeOrDefault<string>(() => spiral.SpiralDefinition.ToString(), null),
                    InvokeOrDefault<string>(() => spiral.SpiralDirection.ToString(), null),
                    InvokeOrDefault(() => spiral.Compound, false),
                    InvokeOrNaN(() => spiral.StartDirection),
                    InvokeOrNaN(() => spiral.EndDirection));
            }

            return null;
        }



        /// <summary>
        /// Reads an array of {x,y} objects into 2D points in order; a null array gives an empty
        /// list, and an element missing x or y or holding a non-number makes the explicit cast
        /// throw.
        /// </summary>
        private static List<Point2d> ParsePointList(JArray pts)
        {
            var result=new List<Point2d>();
            if(pts==null)return result;
            foreach(var p in pts)
                result.Add(new Point2d((double)p["x"],(double)p["y"]));
            return result;
        }
        /// <summary>
        /// The text is read as base 16, e.g. "2A3F", and invalid hex throws; the first argument
        /// false tells the database not to create an entry for an unknown handle.
        /// </summary>
        private static ObjectId GetObjectIdFromHandle(Database db,string hex)
        {
            var h=new Handle(Convert.ToInt64(hex,16));
            return db.GetObjectId(false,h,0);
        }
        /// <summary>
        /// Opens the layer table for read and upgrades to write only when the name is missing, so
        /// an existing layer is left untouched. The new layer has default properties, joins the
        /// caller's transaction through AddNewlyCreatedDBObject, and is saved only if that
        /// transaction commits.
        /// </summary>
        private static void EnsureLayerExists(Database db,Transaction tr,string ln)
        {
            var lt=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead);
            if(!lt.Has(ln))
            {
                lt.UpgradeOpen();
                var rec=new LayerTableRecord{Name=ln};
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec,true);
            }
        }
        /// <summary>
        /// Takes serverSegments, else segments, from the request data; if neither is there, the
        /// same two keys are read from the top level of the raw request JSON, ignoring a parse
        /// failure. No array or an empty one gives null.
        /// </summary>
        private static List<(bool IsCurve, int Start, int End, double Radius)> ParseSegments(PipeRequest cmd)
        {
            var arr=cmd.Data?["serverSegments"] as JArray ?? cmd.Data?["segments"] as JArray;
            if(arr==null&&!string.IsNullOrWhiteSpace(cmd.GetRawJson()))
            {
                try
                {
                    var doc=JObject.Parse(cmd.GetRawJson());
                    arr=doc["serverSegments"] as JArray ?? doc["segments"] as JArray;
                }
                catch{}
            }
            if(arr==null||arr.Count<1)return null;
            var segs=new List<(bool,int,int,double)>();
            foreach(var item in arr)
            {
                if(item==null)continue;
                // An explicit isCurve wins; otherwise a type equal to "Curve" in any letter case
                // marks a curve.
                bool isCurve=(item["isCurve"]!=null) ? item["isCurve"].Value<bool>() : string.Equals(item["type"]?.ToString(),"Curve",StringComparison.OrdinalIgnoreCase);
                // Example: {"type":"curve","startIndex":3,"radius":250} becomes (true, 3, 3, 250),
                // since a missing end takes the start value; a missing start and a missing radius
                // default to 0.
                int start=item["start"]!=null ? item["start"].Value<int>() : (item["startIndex"]!=null ? item["startIndex"].Value<int>() : 0);
                int end=item["end"]!=null ? item["end"].Value<int>() : (item["endIndex"]!=null ? item["endIndex"].Value<int>() : start);
                double radius=item["radius"]!=null ? item["radius"].Value<double>() : 0.0;
                segs.Add((isCurve,start,end,radius));
            }
            return segs.Count>0?segs:null;
        }
        /// <summary>
        /// Reads serverSimplifiedVertices from the request data only, with no raw JSON fallback;
        /// fewer than two entries gives null, and missing coordinates default to 0, e.g.
        /// {"x":1,"y":2} gives (1,2,0).
        /// </summary>
        private static List<(double X,double Y,double Z)> ParseSimplifiedVertices(PipeRequest cmd)
        {
            var arr=cmd.Data?["serverSimplifiedVertices"] as JArray;
            if(arr==null||arr.Count<2)return null;
            var verts=new List<(double,double,double)>();
            foreach(var item in arr)
            {
                double x=item["x"]!=null?item["x"].Value<double>():0.0;
                double y=item["y"]!=null?item["y"].Value<double>():0.0;
                double z=item["z"]!=null?item["z"].Value<double>():0.0;
                verts.Add((x,y,z));
            }
            return verts;
        }
    }
}
