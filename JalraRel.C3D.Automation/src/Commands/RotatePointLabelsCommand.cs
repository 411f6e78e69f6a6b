/*
 * Rotates Civil 3D COGO point labels to follow the nearest alignment and returns a JSON report.
 * Run loads the model-space alignments (or one alignment by name) and reaches the CogoPoints and
 * PointGroups collections through reflection. It filters points by number and by group membership.
 * For each remaining point it picks the alignment with the smallest absolute offset below a
 * tolerance. AlignmentBearingAt turns that alignment and station into a bearing in radians, which
 * is written to the point's LabelRotation through reflection inside the caller's transaction.
 * Filtered or unplaceable points are listed as skipped and per-point exceptions as errors; any
 * failure outside the point loop returns a single-error JSON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Assembly = System.Reflection.Assembly;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Sets LabelRotation on COGO points to the bearing of the nearest
    /// alignment at each point's station.
    /// </summary>
    public static class RotatePointLabelsCommand
    {
        /// <summary>
        /// Binding flags for reflective lookups that accept both public and non-public members.
        /// </summary>
        const BindingFlags InstAny   = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags StaticAny = BindingFlags.Static   | BindingFlags.Public | BindingFlags.NonPublic;

        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            var units    = DrawingUnitsHelper.GetUnitType(db);
            string label = DrawingUnitsHelper.Label(units);
            // A positive OffsetTolerance from the request wins. Zero or a negative value falls
            // back to whatever DrawingUnitsHelper.Scale derives from 50 and the drawing's unit
            // type.
            double tol   = req.OffsetTolerance > 0
                ? req.OffsetTolerance
                : DrawingUnitsHelper.Scale(50, units);

            string alignName = req.AlignmentNameForRotation;

            // A null or empty filter array means no filtering. Group names compare
            // case-insensitively, and when both filters are given a point must pass both.
            HashSet<int> numFilter  = req.PointNumbers != null && req.PointNumbers.Length > 0
                ? new HashSet<int>(req.PointNumbers) : null;
            HashSet<string> groupFilter = req.PointGroupNames != null && req.PointGroupNames.Length > 0
                ? new HashSet<string>(req.PointGroupNames, StringComparer.OrdinalIgnoreCase) : null;

            var results = new List<object>();
            var skipped = new List<string>();
            var errors  = new List<string>();

            try
            {
                // Pre-collect alignments once
                var alignments = LoadAlignments(tr, db, alignName);
                // An unmatched AlignmentNameForRotation also ends here, because LoadAlignments
                // then returns nothing.
                if (alignments.Count == 0)
                    return Error("No alignments found in drawing.");

                // CivilDocument is found by name among the loaded assemblies, and its static
                // GetCivilDocument(Database) is invoked reflectively. Any missing step yields
                // null, which the CogoPoints check reports.
                var cogoType = FindType("Autodesk.Civil.ApplicationServices.CivilDocument");
                var getCivilMeth = cogoType?.GetMethod("GetCivilDocument", StaticAny,
                    null, new Type[] { typeof(Database) }, null);
                object civDoc = getCivilMeth?.Invoke(null, new object[] { db });
                object cogoCol = GetProp(civDoc, "CogoPoints");
                if (cogoCol == null) return Error("CogoPoints collection not found — is AeccLandMgd loaded?");

                // Build point-number set from group filter
                HashSet<uint> pointsInGroups = null;
                // Gathers every point number of every matching group as a uint. A group filter
                // that matches no group leaves the set empty, so every point is then skipped.
                if (groupFilter != null)
                {
                    pointsInGroups = new HashSet<uint>();
                    var pgCol = GetProp(civDoc, "PointGroups");
                    if (pgCol != null)
                        foreach (object pgObj in (System.Collections.IEnumerable)pgCol)
                        {
                            try
                            {
                                // A group that cannot be opened or read is ignored, as is any
                                // number that Convert.ToUInt32 rejects.
                                var pgId = (ObjectId)pgObj;
                                var pg = tr.GetObject(pgId, OpenMode.ForRead);
                                string pgName = GetProp(pg, "Name") as string ?? "";
                                if (!groupFilter.Contains(pgName)) continue;
                                var pnCol = GetProp(pg, "PointNumbers") as System.Collections.IEnumerable;
                                if (pnCol != null)
                                    foreach (object pn in pnCol)
                                        try { pointsInGroups.Add(Convert.ToUInt32(pn)); } catch { }
                            }
                            catch { }
                        }
                }

                // Iterate CogoPoints
                foreach (object cogoObj in (System.Collections.IEnumerable)cogoCol)
                {
                    try
                    {
                        var cogoId = (ObjectId)cogoObj;
                        var cogoPt = tr.GetObject(cogoId, OpenMode.ForRead);
                        if (cogoPt == null) continue;

                        // The boxed PointNumber is unboxed as uint, and a missing property gives
                        // 0. A value of another type throws and is recorded under errors for that
                        // point.
                        uint pn = (uint)(GetProp(cogoPt, "PointNumber") ?? 0u);

                        // Apply num/group filter
                        if (numFilter != null && !numFilter.Contains((int)pn)) { skipped.Add($"#{pn} (not in pointNumbers filter)"); continue; }
                        if (pointsInGroups != null && !pointsInGroups.Contains(pn)) { skipped.Add($"#{pn} (not in pointGroupNames filter)"); continue; }

                        // Easting and Northing are tried first, then X and Y, then 0.0 if neither
                        // exists.
                        double easting  = (double)(GetProp(cogoPt, "Easting")  ?? GetProp(cogoPt, "X") ?? 0.0);
                        double northing = (double)(GetProp(cogoPt, "Northing") ?? GetProp(cogoPt, "Y") ?? 0.0);

                        // Find closest alignment + station
                        double bestSta = 0, bestOff = double.MaxValue;
                        // bestOff starts at double.MaxValue so the first alignment within
                        // tolerance always wins. bestBearing stays NaN until one does.
                        double bestBearing = double.NaN;
                        string bestAlignName = null;

                        // Only offsets strictly below tol compete; the smallest absolute offset
                        // wins, and a tie keeps the earlier alignment. Example with tol 15:
                        // offsets -4 and 9 pick the first alignment, while offsets 15 and 20 pick
                        // none. An alignment that throws is skipped.
                        foreach (var a in alignments)
                        {
                            try
                            {
                                double sta = 0, off = 0;
                                a.StationOffset(easting, northing, ref sta, ref off);
                                double absOff = Math.Abs(off);
                                if (absOff >= tol) continue;
                                if (absOff < bestOff)
                                {
                                    bestOff = absOff;
                                    bestSta = sta;
                                    bestAlignName = a.Name;
                                    // Compute alignment bearing at this station
                                    bestBearing = AlignmentBearingAt(a, sta);
                                }
                            }
                            catch { }
                        }

                        // Nothing was within tolerance of this point, so its label is left as it
                        // was.
                        if (bestAlignName == null)
                        {
                            skipped.Add($"#{pn} (no alignment within {tol} m)");
                            continue;
                        }

                        if (double.IsNaN(bestBearing))
                        {
                            skipped.Add($"#{pn} (bearing computation failed)");
                            continue;
                        }

                        // Set CogoPoint.LabelRotation to the computed bearing (radians).
                        var cogoEdit = tr.GetObject(cogoId, OpenMode.ForWrite);
                        // The point is reopened for write only after a usable bearing is found, so
                        // skipped points are never opened for write. LabelRotation is looked up on
                        // the runtime type and receives the unrounded bearing in radians.
                        var labelRotProp = cogoEdit.GetType().GetProperty("LabelRotation", InstAny);
                        if (labelRotProp == null) { skipped.Add($"#{pn} (LabelRotation property not found)"); continue; }

                        labelRotProp.SetValue(cogoEdit, bestBearing);

                        // Values are rounded for the report only: station to 2 places, offset to
                        // 3, bearing to 6 places in radians and 2 in degrees. For example,
                        // 1.570796 rad is reported as 90 degrees.
                        results.Add(new
                        {
                            pointNumber     = pn,
                            alignmentName   = bestAlignName,
                            station         = Math.Round(bestSta,  2),
                            offset          = Math.Round(bestOff,  3),
                            bearingRad      = Math.Round(bestBearing, 6),
                            bearingDeg      = Math.Round(bestBearing * 180.0 / Math.PI, 2)
                        });
                    }
                    catch (Exception ex)
                    {
                        // The inner exception's message is preferred because reflective SetValue
                        // and Invoke wrap the real failure in a TargetInvocationException.
                        errors.Add($"Point error: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // success is false only when at least one point failed and none was rotated. Two
                // errors with one rotation still report true, and skips never affect it.
                return JsonConvert.SerializeObject(new
                {
                    success        = errors.Count == 0 || results.Count > 0,
                    unitType       = label,
                    rotatedCount   = results.Count,
                    skippedCount   = skipped.Count,
                    results        = results,
                    errors         = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
                });
            }
            catch (Exception ex)
            {
                return Error(ex.InnerException?.Message ?? ex.Message);
            }
        }

        // -------------------------------------------------------
        // Compute alignment bearing at a given station.
        // Primary: direction of the alignment entity containing the station.
        // Fallback: derives from PointLocation offset-0/offset-1 pair.
        // Returns radians.
        // -------------------------------------------------------
        static double AlignmentBearingAt(Alignment alignment, double station)
        {
            // Try to get the direction from alignment entities (arc/line segments)
            try
            {
                // Reads Entities reflectively and indexes it through get_Item from 0 to Count-1.
                // The first entity whose StartStation..EndStation range, widened by 0.01 at each
                // end, contains the station decides the bearing. An entity with no usable
                // direction lets the loop move on to the next one.
                var entsProp = alignment.GetType().GetProperty("Entities", InstAny);
                var entsColl = entsProp?.GetValue(alignment);
                if (entsColl != null)
                {
                    var cnt = entsColl.GetType().GetProperty("Count")?.GetValue(entsColl);
                    int n = (int)(cnt ?? 0);
                    for (int i = 0; i < n; i++)
                    {
                        var ent = entsColl.GetType().GetMethod("get_Item")
                            ?.Invoke(entsColl, new object[] { i });
                        if (ent == null) continue;
                        var entType = ent.GetType();
                        var staStart = entType.GetProperty("StartStation")?.GetValue(ent) as double?;
                        var staEnd   = entType.GetProperty("EndStation")?.GetValue(ent) as double?;
                        if (staStart == null || staEnd == null) continue;
                        // Example: an entity spanning stations 100 to 200 accepts any station from
                        // 99.99 to 200.01.
                        if (station < staStart.Value - 0.01 || station > staEnd.Value + 0.01) continue;

                        // Try Direction
                        var dirProp = entType.GetProperty("Direction");
                        if (dirProp != null)
                        {
                            var dir = dirProp.GetValue(ent);
                            // A Direction value is used as is, whether a plain
                            // double or an object exposing Radians.
                            if (dir is double d) return d;
                            // Otherwise try .Radians
                            var radProp = dir?.GetType().GetProperty("Radians");
                            if (radProp != null)
                            {
                                var rv = radProp.GetValue(dir);
                                if (rv is double rd) return rd;
                            }
                        }

                        // Fallback: StartDirection + EndDirection interpolation
                        var sDir = entType.GetProperty("StartDirection");
                        var eDir = entType.GetProperty("EndDirection");
                        if (sDir != null && eDir != null)
                        {
                            var sv = sDir.GetValue(ent);
                            var ev = eDir.GetValue(ent);

                            double? s = sv is double sd ? sd
                                : sv?.GetType().GetProperty("Radians")?.GetValue(sv) as double?;
                            double? e = ev is double ed ? ed
                                : ev?.GetType().GetProperty("Radians")?.GetValue(ev) as double?;
                            if (s.HasValue && e.HasValue)
                            {
                                // Interpolates linearly by station: start 1.0 rad and end 1.4 rad
                                // over stations 0 to 100 give 1.1 at station 25. A range of 0.001
                                // or less uses the start direction alone.
                                double range = staEnd.Value - staStart.Value;
                                double frac = range > 0.001 ? (station - staStart.Value) / range : 0;
                                double brg = s.Value + (e.Value - s.Value) * frac;
                                return brg;
                            }
                        }
                    }
                }
            }
            catch { }

            // Fallback: compute from PointLocation offset-0 vs offset-1 points
            double cx = 0, cy = 0, ox = 0, oy = 0;
            // Clamp station to valid range
            double staClamp = Math.Max(alignment.StartingStation,
                               Math.Min(alignment.EndingStation, station));

            // Reached when no entity gave a direction or the entity walk threw. The station is
            // clamped first (for example, 520 on an alignment ending at 500 becomes 500), then the
            // points at offsets 0 and +1 are located.
            alignment.PointLocation(staClamp, 0.0, ref cx, ref cy);
            alignment.PointLocation(staClamp, 1.0, ref ox, ref oy);

            // Perpendicular offset vector at +1m
            double dx_tang = ox - cx, dy_tang = oy - cy;
            // Bearing: atan2(dx_perp, -dy_perp) where (dx_perp, dy_perp) is the +1m offset to the
            // right; turned 90 degrees left it runs along the line, e.g. eastbound gives 0.
            double bearing = Math.Atan2(dx_tang, -dy_tang);
            // The angle runs counter-clockwise from east. A northbound alignment puts its +1 point
            // at (+1, 0) from the centre, so atan2(1, 0) gives π/2.
            return bearing;
        }

        // -------------------------------------------------------
        // Load alignments from model space
        // -------------------------------------------------------
        static List<Alignment> LoadAlignments(Transaction tr, Database db, string nameFilter)
        {
            // Scans only model space; entities that are not alignments, or that fail to open, are
            // passed over. A blank name filter keeps every alignment; otherwise names match
            // case-insensitively, and every alignment sharing that name is kept.
            var result = new List<Alignment>();
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var btr = (BlockTableRecord)tr.GetObject(
                   bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in btr)
                {
                    try
                    {
                        var a = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                        if (a == null) continue;
                        if (!string.IsNullOrWhiteSpace(nameFilter) &&
                            !string.Equals(a.Name, nameFilter, StringComparison.OrdinalIgnoreCase))
                            continue;
                        result.Add(a);
                    }
                    catch { }
                }
            }
            return result;
        }

        static Type FindType(string fullName)
        {
            // Assemblies are searched in the order the AppDomain returns them, and the first match
            // wins. Returns null when no assembly defines the type.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        static object GetProp(object obj, string name)
        {
            // A null object, a missing property and a throwing getter all return null, so callers
            // test for null instead of catching.
            try { return obj?.GetType().GetProperty(name, InstAny)?.GetValue(obj); }
            catch { return null; }
        }

        /// <summary>
        /// The shape shared by every early failure: success false and a one-element errors array.
        /// </summary>
        static string Error(string msg) =>
            JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
