/*
 * Turns each selected COGO point's label to follow the nearest alignment. For every point it
 * projects the point's coordinates onto each model-space alignment, keeps the one with the
 * smallest absolute offset under the tolerance, and writes that alignment's direction at the found
 * station into LabelRotation. Civil 3D points, point groups and alignment entities are reached
 * through reflection, and GetProp turns any missing or failing property into null. All reads and
 * writes go through the caller's Transaction, which this code never commits. The result is a JSON
 * string listing updated points, a skip count and errors, while fatal problems return Err's shape
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using AlignmentExport;
using Alignment = Autodesk.Civil.DatabaseServices.Alignment;

namespace ProfileTools
{
    public static class PointLabelRotation
    {
        private const System.Reflection.BindingFlags InstanceMembers = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
        private const System.Reflection.BindingFlags StaticMembers = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Reads Easting/Northing of each matched CogoPoint, finds the nearest alignment within the
        /// offset tolerance, and writes the alignment direction at that station into the point's
        /// LabelRotation.
        /// </summary>
        public static string ApplyLabelRotations(Transaction tr, Database db, PipeRequest request)
        {
            // The unit is only reported back as the drawing field of the result; no value is
            // converted with it.
            UnitDetector.LengthUnit lengthUnit = UnitDetector.GetLengthUnit(db);
            string unitName = UnitDetector.UnitName(lengthUnit);
            // A tolerance of zero or less falls back to 50 drawing units, the same units as the
            // offsets it is compared against. A positive request value is used exactly as given,
            // with no unit conversion.
            double maxDistanceMeters = request.OffsetTolerance > 0 ? request.OffsetTolerance : 50.0;
            string alignmentFilter = request.AlignmentNameForRotation;
            // Null when no numbers are given, meaning no number filter; a point must pass both
            // this filter and the group filter when both are set.
            HashSet<int> pointNumberFilter = request.PointNumbers != null && request.PointNumbers.Length > 0 ? new HashSet<int>(request.PointNumbers) : null;
            // Group names match ignoring case, e.g. "edge" selects a group named "EDGE".
            HashSet<string> groupFilter = request.PointGroupNames != null && request.PointGroupNames.Length > 0 ? new HashSet<string>(request.PointGroupNames, StringComparer.OrdinalIgnoreCase) : null;
            var logPointResults = new List<object>();
            var skippedPoints = new List<string>();
            var errors = new List<string>();
            try
            {
                // With a name filter, only alignments of that name (ignoring case) are candidates;
                // finding none ends the call with an error.
                List<Alignment> alignments = FindAlignments(tr, db, alignmentFilter);
                if (alignments.Count == 0) return Err("No alignments found in drawing.");

                Type documentType = FindType("Autodesk.Civil.ApplicationServices.CivilDocument");
                // CivilDocument is located by name among loaded assemblies and GetCivilDocument is
                // invoked reflectively for this Database; if either is missing, civilDocument is
                // null and so is cogoPoints.
                object civilDocument = documentType?.GetMethod("GetCivilDocument", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Database) }, null)?.Invoke(null, new object[] { db });
                object cogoPoints = GetProp(civilDocument, "CogoPoints");
                if (cogoPoints == null) return Err("CogoPoints collection not found — is AeccLandMgd loaded?");

                HashSet<uint> groupPointNumbers = null;
                if (groupFilter != null)
                {
                    // Starts empty, so if PointGroups cannot be read or no named group matches,
                    // every point is skipped by the group filter rather than let through.
                    groupPointNumbers = new HashSet<uint>();
                    var pointGroups = GetProp(civilDocument, "PointGroups");
                    if (pointGroups != null)
                    {
                        foreach (object entity in (System.Collections.IEnumerable)pointGroups)
                        {
                            try
                            {
                                var pgId = (ObjectId)entity;
                                var pgObj = tr.GetObject(pgId, OpenMode.ForRead);
                                string groupName = GetProp(pgObj, "Name") as string ?? "";
                                if (!groupFilter.Contains(groupName)) continue;
                                var numbersProperty = GetProp(pgObj, "PointNumbers") as System.Collections.IEnumerable;
                                // Numbers that fail to convert are dropped one by one, and a group
                                // that fails to open is skipped whole; duplicates across groups
                                // collapse in the set.
                                if (numbersProperty != null) foreach (object number in numbersProperty) { try { groupPointNumbers.Add(Convert.ToUInt32(number)); } catch { } }
                            }
                            catch { }
                        }
                    }
                }

                foreach (object entity in (System.Collections.IEnumerable)cogoPoints)
                {
                    try
                    {
                        var pointId = (ObjectId)entity;
                        var point = tr.GetObject(pointId, OpenMode.ForRead);
                        if (point == null) continue;
                        // A missing PointNumber reads as 0; the value is unboxed as uint, so a
                        // property of another type throws and is recorded as a point error.
                        uint pointNumber = (uint)(GetProp(point, "PointNumber") ?? 0u);
                        // The uint is cast to int to compare with the int filter.
                        if (pointNumberFilter != null && !pointNumberFilter.Contains((int)pointNumber)) { skippedPoints.Add($"#{pointNumber} (not in pointNumbers filter)"); continue; }
                        if (groupPointNumbers != null && !groupPointNumbers.Contains(pointNumber)) { skippedPoints.Add($"#{pointNumber} (not in pointGroupNames filter)"); continue; }

                        // Coordinates fall back from Easting to X and then to 0.0.
                        double pointEasting = (double)(GetProp(point, "Easting") ?? GetProp(point, "X") ?? 0.0);
                        double pointNorthing = (double)(GetProp(point, "Northing") ?? GetProp(point, "Y") ?? 0.0);

                        // Search state for the nearest alignment; bestAlignment staying null means
                        // no candidate was within tolerance.
                        double bestDistance = double.MaxValue;
                        double bestStation = 0.0;
                        string bestAlignment = null;
                        double bestBearingRadians = double.NaN;

                        foreach (Alignment alignment in alignments)
                        {
                            try
                            {
                                double stationFound = 0.0, offsetFound = 0.0;
                                // StationOffset projects the point onto the alignment; a throw
                                // here only drops this alignment as a candidate.
                                alignment.StationOffset(pointEasting, pointNorthing, ref stationFound, ref offsetFound);
                                double absoluteOffset = Math.Abs(offsetFound);
                                // An offset equal to the tolerance is excluded: with the default
                                // of 50, an offset of 49.9 qualifies and 50.0 does not.
                                if (absoluteOffset >= maxDistanceMeters) continue;
                                // Strict comparison keeps the first alignment in model-space order
                                // when two offsets tie. The bearing is computed only for a new
                                // best: offsets 12 then 4 compute it twice, and a later 7 does
                                // not.
                                if (absoluteOffset < bestDistance)
                                {
                                    bestDistance = absoluteOffset;
                                    bestStation = stationFound;
                                    bestAlignment = alignment.Name;
                                    bestBearingRadians = AlignBearing(alignment, stationFound);
                                }
                            }
                            catch { }
                        }

                        if (bestAlignment == null) { skippedPoints.Add($"#{pointNumber} (no alignment within {maxDistanceMeters} m)"); continue; }
                        if (double.IsNaN(bestBearingRadians)) { skippedPoints.Add($"#{pointNumber} (bearing computation failed)"); continue; }

                        // The point is opened for write only after a match, so skipped points are
                        // never upgraded.
                        var mutablePoint = (DBObject)tr.GetObject(pointId, OpenMode.ForWrite);
                        // LabelRotation is found on the runtime type, including non-public
                        // members, and is given the bearing in radians as is.
                        var rotationProperty = mutablePoint.GetType().GetProperty("LabelRotation", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (rotationProperty == null) { skippedPoints.Add($"#{pointNumber} (LabelRotation property not found)"); continue; }
                        rotationProperty.SetValue(mutablePoint, bestBearingRadians);

                        // Rounding is only for the report: station to 2 places, offset to 3,
                        // radians to 6; degrees are converted, e.g. 0.785398 rad gives 45.0.
                        logPointResults.Add(new { pointNumber, alignment = bestAlignment, stationM = Math.Round(bestStation, 2), offsetM = Math.Round(bestDistance, 3), radians = Math.Round(bestBearingRadians, 6), degrees = Math.Round(bestBearingRadians * 180.0 / Math.PI, 2) });
                    }
                    catch (System.Exception ex) { errors.Add("Point error: " + (ex.InnerException?.Message ?? ex.Message)); }
                }

                // ok is false only when some point threw and none was updated; skipped points
                // alone never make it false. Skip reasons are counted, not returned.
                return JsonConvert.SerializeObject(new { ok = errors.Count == 0 || logPointResults.Count > 0, drawing = unitName, pointsMatched = logPointResults.Count, pointsSkipped = skippedPoints.Count, points = logPointResults, errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>() });
            }
            catch (System.Exception ex) { return Err(ex.InnerException?.Message ?? ex.Message); }
        }

        /// <summary>
        /// Called only for a new best candidate; a station outside the alignment's range still gets
        /// a direction through the clamped fallback.
        /// </summary>
        private static double AlignBearing(Alignment alignment, double station)
        {
            // Prefer the resolved Entities (which carry real bearings for arcs/spirals). Fall back to
            // the direction between two points at the station when no entity yields a direction.
            try
            {
                object entities = alignment.GetType().GetProperty("Entities", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(alignment);
                if (entities != null)
                {
                    // Entities, Count, get_Item and each entity's members are all read by
                    // reflection. A missing piece skips that entity, and a throw ends the whole
                    // loop, so the fallback is used.
                    int entityCount = (int)(entities.GetType().GetProperty("Count")?.GetValue(entities) ?? 0);
                    for (int index = 0; index < entityCount; index++)
                    {
                        var entity = entities.GetType().GetMethod("get_Item")?.Invoke(entities, new object[] { index });
                        if (entity == null) continue;
                        var entityType = entity.GetType();
                        double? startStation = entityType.GetProperty("StartStation")?.GetValue(entity) as double?;
                        double? endStation = entityType.GetProperty("EndStation")?.GetValue(entity) as double?;
                        if (startStation == null || endStation == null) continue;
                        // A 0.01 margin lets a station at a boundary match, e.g. station 100.005
                        // matches an entity ending at 100.0. Entities are checked in index order
                        // and the first that spans the station is used.
                        if (station < startStation.Value - 0.01 || station > endStation.Value + 0.01) continue;
                        // A single Direction, as on a tangent, is returned directly.
                        var directionProperty = entityType.GetProperty("Direction");
                        if (directionProperty != null)
                        {
                            object direction = directionProperty.GetValue(entity);
                            // Direction may be a plain double or an object with a Radians
                            // property; either is accepted.
                            if (direction is double directionRadians) return directionRadians;
                            var radiansProperty = direction?.GetType().GetProperty("Radians");
                            if (radiansProperty != null && radiansProperty.GetValue(direction) is double nestedRadians) return nestedRadians;
                        }
                        // Entities with separate start and end directions, such as curves, get a
                        // direction interpolated by station.
                        var startDirectionProperty = entityType.GetProperty("StartDirection");
                        var endDirectionProperty = entityType.GetProperty("EndDirection");
                        if (startDirectionProperty != null && endDirectionProperty != null)
                        {
                            object startDirection = startDirectionProperty.GetValue(entity);
                            object endDirection = endDirectionProperty.GetValue(entity);
                            double? startRadians;
                            if (startDirection is double directionStart) startRadians = directionStart; else startRadians = startDirection?.GetType().GetProperty("Radians")?.GetValue(startDirection) as double?;
                            double? endRadians;
                            if (endDirection is double directionEnd) endRadians = directionEnd; else endRadians = endDirection?.GetType().GetProperty("Radians")?.GetValue(endDirection) as double?;
                            if (startRadians != null && endRadians != null)
                            {
                                double segmentLength = endStation.Value - startStation.Value;
                                // A length of 0.001 or less uses progress 0, giving the start
                                // direction.
                                double progressRatio = segmentLength > 0.001 ? (station - startStation.Value) / segmentLength : 0.0;
                                // Linear blend by station: start 0.5, end 0.7 and a station
                                // halfway along give 0.5 + 0.2 × 0.5 = 0.6.
                                return startRadians.Value + (endRadians.Value - startRadians.Value) * progressRatio;
                            }
                        }
                    }
                }
            }
            catch { }

            // Fallback: angle between the centreline point and the point offset by one unit at the same station.
            double startEasting = 0.0, startNorthing = 0.0, endEasting = 0.0, endNorthing = 0.0;
            // Clamping keeps PointLocation inside the alignment's station range, e.g. station 1050
            // on a 0–1000 alignment is evaluated at 1000.
            double clampedStation = Math.Max(alignment.StartingStation, Math.Min(alignment.EndingStation, station));
            alignment.PointLocation(clampedStation, 0.0, ref startEasting, ref startNorthing);
            alignment.PointLocation(clampedStation, 1.0, ref endEasting, ref endNorthing);
            // The 1-unit offset point lies perpendicular to the centreline. Swapping the deltas
            // and negating one rotates that perpendicular by 90° to lie along the travel
            // direction. Atan2 with northing first gives an angle from the X axis, as Direction.
            double eastingComponent = -(endNorthing - startNorthing);
            double northingComponent = endEasting - startEasting;
            // E.g. if the offset point lies at ΔE 0, ΔN 1, the components are −1 and 0 and Atan2
            // gives π.
            return Math.Atan2(northingComponent, eastingComponent);
        }

        /// <summary>
        /// Collects model-space alignments only; a blank or whitespace filter keeps all of them,
        /// otherwise names must equal it ignoring case.
        /// </summary>
        private static List<Alignment> FindAlignments(Transaction tr, Database db, string filter)
        {
            var results = new List<Alignment>();
            using (BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in modelSpace)
                {
                    try
                    {
                        // Objects that fail to open are skipped by the catch below, as are
                        // non-alignments here.
                        var alignment = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (alignment == null) continue;
                        if (!string.IsNullOrWhiteSpace(filter) && !string.Equals(alignment.Name, filter, StringComparison.OrdinalIgnoreCase)) continue;
                        results.Add(alignment);
                    }
                    catch { }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that defines it, or null.
        /// </summary>
        private static Type FindType(string name)
        {
            foreach (System.Reflection.Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies()) { Type type = assembly.GetType(name, throwOnError: false); if (type != null) return type; }
            return null;
        }

        private static object GetProp(object obj, string prop)
        {
            // Searches public and non-public instance properties. A null object, a missing
            // property or a getter that throws all give null, so calls can be chained on a null
            // result.
            try { return obj?.GetType().GetProperty(prop, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(obj); }
            catch { return null; }
        }

        /// <summary>
        /// The error shape shares ok and errors with the success result but has no point fields.
        /// </summary>
        private static string Err(string msg) => JsonConvert.SerializeObject(new { ok = false, errors = new[] { msg } });
    }
}
