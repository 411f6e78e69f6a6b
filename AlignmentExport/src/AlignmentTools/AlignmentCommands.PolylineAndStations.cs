/*
 * Builds Civil 3D alignments from polylines by probing Alignment.Create through reflection, orders
 * 3D points by station on an alignment or along their 2D principal axis, and answers
 * request-driven alignment queries as JSON. The query methods take a Transaction, Database and
 * PipeRequest. They resolve the alignment through FindAlignmentByName's model-space scan and
 * return SerializeToJson output. Per-point failures in the queries become result entries with null
 * values and an error message rather than ending the request. The creation routine writes every
 * attempt to an optional string list and returns ObjectId.Null when nothing succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlignmentExport;

namespace AlignmentTools
{
    internal static partial class AlignmentCommands
    {
        /// <summary>
        /// Create an alignment from an existing polyline, trying the available
        /// Alignment.Create overloads through reflection.
        /// </summary>
        private static ObjectId CreatePolylineAlignment(CivilDocument a, ObjectId b, string c, string d, ObjectId e, ObjectId f, List<string> g)
        {
            // The runtime type of a is the exact first parameter type used to look up the two
            // preferred Create overloads, and the reference type for screening overloads in the
            // final loop. Every attempt, success or failure, is appended to g when g is not null.
            var type = a.GetType();
            // PolylineOptions is found by simple name among all types in the assembly that defines
            // Alignment. If it is absent, the method returns ObjectId.Null before any creation
            // attempt.
            var poType = typeof(Alignment).Assembly.GetTypes().FirstOrDefault(t => t.Name == "PolylineOptions");
            if (poType == null)
            {
                g?.Add("PolylineOptions type not found in assembly.");
                return ObjectId.Null;
            }
            // The public properties and constructor signatures are written to the log only as
            // diagnostics; they do not steer the steps that follow.
            var poProps = string.Join(", ", poType.GetProperties(BindingFlags.Instance | BindingFlags.Public).Select(p => p.Name));
            var poCtors = string.Join(", ", poType.GetConstructors().Select(c2 => "(" + string.Join(",", c2.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")"));
            g?.Add($"PolylineOptions props: [{poProps}]  ctors: [{poCtors}]");

            // Try ctor(ObjectId)
            object po = null;
            // Construction is tried in a fixed order: a constructor taking b, then a parameterless
            // one followed by setting a property, then a constructor taking b and false.
            // Exceptions from each try are swallowed so the next form gets its turn.
            try { po = Activator.CreateInstance(poType, new object[] { b }); } catch { }
            if (po == null)
            {
                try { po = Activator.CreateInstance(poType); } catch { }
                if (po != null)
                {
                    // Candidate names are checked in this order, and only the first public,
                    // writable ObjectId property receives b. If none matches, po is still kept, so
                    // later Create calls run with an options object whose polyline was not set,
                    // and only the log records this.
                    var setProps = new[] { "PlineId", "EntityId", "PolylineId", "ObjId", "Id", "PolylineEntityId" };
                    bool setOk = false;
                    foreach (var pn in setProps)
                    {
                        var pi = poType.GetProperty(pn, BindingFlags.Instance | BindingFlags.Public);
                        if (pi != null && pi.CanWrite && pi.PropertyType == typeof(ObjectId))
                        {
                            if (poType.IsValueType) { var b2 = po; pi.SetValue(b2, b); po = b2; } else { pi.SetValue(po, b); }
                            setOk = true;
                            g?.Add($"Set PolylineOptions.{pn} = {b}");
                            break;
                        }
                    }
                    if (!setOk) g?.Add("PolylineOptions: no matching ObjectId property found to set polyline.");
                }
            }
            if (po == null)
            {
                // Reached only when both earlier forms left po null.
                try { po = Activator.CreateInstance(poType, new object[] { b, false }); } catch { }
            }
            if (po == null) { g?.Add("Could not construct PolylineOptions."); return ObjectId.Null; }

            // Resolve default alignment name / labelset name by enumerating the
            // appropriate style collection and reading .Name on the first entry.
            string stName = "";
            string lsName = "";
            {
                // Each style name is read from the first entry of its collection through a
                // reflected Name property. An empty collection, a missing property or any
                // exception leaves the name as an empty string, which is then passed to Create
                // unchanged.
                try
                {
                    var oid = a.Styles.AlignmentStyles[0];
                    var ent = oid.GetObject(OpenMode.ForRead);
                    stName = ent.GetType().GetProperty("Name")?.GetValue(ent) as string ?? "";
                }
                catch { }
                try
                {
                    var oid = a.Styles.LabelSetStyles.AlignmentLabelSetStyles[0];
                    var ent = oid.GetObject(OpenMode.ForRead);
                    lsName = ent.GetType().GetProperty("Name")?.GetValue(ent) as string ?? "";
                }
                catch { }
            }

            // Try (CivilDocument, PolylineOptions, string, string, string, string, string)
            try
            {
                // The string overload receives c as the third argument, an empty string as the
                // fourth, d as the fifth, and the two resolved style names last. If the overload
                // is not found, control falls through silently. If it throws, the inner
                // exception's message is logged when present, since Invoke wraps the target's
                // exception.
                var minfo = typeof(Alignment).GetMethod("Create",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { type, poType, typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) }, null);
                if (minfo != null)
                {
                    var res = (ObjectId)minfo.Invoke(null, new object[] { a, po, c, "", d, stName, lsName });
                    g?.Add("Created via PolylineOptions string overload.");
                    return res;
                }
            }
            catch (Exception ex) { g?.Add($"PolylineOptions string overload failed: " + (ex.InnerException?.Message ?? ex.Message)); }

            // Try (CivilDocument, PolylineOptions, string, ObjectId, ObjectId, ObjectId, ObjectId)
            try
            {
                // This overload takes e and f in the fifth and sixth positions, with ObjectId.Null
                // in the fourth and seventh.
                var minfo = typeof(Alignment).GetMethod("Create",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { type, poType, typeof(string), typeof(ObjectId), typeof(ObjectId), typeof(ObjectId), typeof(ObjectId) }, null);
                if (minfo != null)
                {
                    var res = (ObjectId)minfo.Invoke(null, new object[] { a, po, c, ObjectId.Null, e, f, ObjectId.Null });
                    g?.Add("Created via PolylineOptions ObjectId overload.");
                    return res;
                }
            }
            catch (Exception ex) { g?.Add($"PolylineOptions ObjectId overload failed: " + (ex.InnerException?.Message ?? ex.Message)); }

            // Final fallback: try every Create overload on Alignment
            var allOverloads = typeof(Alignment).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "Create").ToArray();
            // The full list of Create signatures is logged before probing, so a total failure
            // still records which shapes were available.
            g?.Add($"Alignment.Create overloads ({allOverloads.Length}): " + string.Join(" | ",
                allOverloads.Select(o => "(" + string.Join(",", o.GetParameters().Select(p => p.ParameterType.Name)) + ")")));
            foreach (var m in allOverloads)
            {
                var ps = m.GetParameters();
                // An overload qualifies only if it has at least three parameters, a first
                // parameter whose type is the runtime type of a or derives from it, and a second
                // parameter that is ObjectId or PolylineOptions. The second argument is then b or
                // po to match.
                if (ps.Length < 3) continue;
                if (!type.IsAssignableFrom(ps[0].ParameterType)) continue;
                var secondParam = ps[1].ParameterType;
                if (secondParam != typeof(ObjectId) && secondParam != poType) continue;
                try
                {
                    var args = new object[ps.Length];
                    args[0] = a;
                    args[1] = secondParam == typeof(ObjectId) ? (object)b : po;
                    for (int i = 2; i < ps.Length; i++)
                    {
                        var pt = ps[i].ParameterType;
                        // Strings get c at index 2, d at index 4 and empty strings elsewhere.
                        // ObjectIds get e at index 5, f at index 6 and ObjectId.Null elsewhere.
                        // Any other value type gets its default, and a reference type gets null.
                        // For example, (CivilDocument, ObjectId, string, ObjectId, ObjectId,
                        // ObjectId, ObjectId) receives a, b, c, Null, Null, e, f.
                        if (pt == typeof(string)) { args[i] = i == 2 ? c : (i == 3 ? "" : (i == 4 ? d : "")); }
                        else if (pt == typeof(ObjectId)) { args[i] = i == 5 ? e : (i == 6 ? f : ObjectId.Null); }
                        else { args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null; }
                    }
                    // The first overload that returns without throwing wins. Candidates are tried
                    // in the order GetMethods returns them, which .NET does not promise to be
                    // stable.
                    var res = (ObjectId)m.Invoke(null, args);
                    g?.Add("Created via fallback overload (" + string.Join(",", ps.Select(p2 => p2.ParameterType.Name)) + ").");
                    return res;
                }
                catch (Exception ex) { g?.Add($"Overload (" + string.Join(",", ps.Select(p2 => p2.ParameterType.Name)) + $") failed: " + (ex.InnerException?.Message ?? ex.Message)); continue; }
            }
            // Null signals failure to the caller; the reasons are recorded only in g.
            g?.Add("All PolylineOptions/ObjectId Create overloads exhausted.");
            return ObjectId.Null;
        }

        /// <summary>
        /// Sort points by their station along the given alignment. Points that
        /// cannot be projected onto the alignment are placed last.
        /// </summary>
        private static List<(double x, double y, double z)> SortPointsByStation(List<(double x, double y, double z)> pts, Alignment a)
        {
            // Each point's station comes from StationOffset; the offset is computed but discarded.
            var sorted = new List<(double sta, double x, double y, double z)>();
            foreach (var pt in pts)
            {
                double station = 0, offset = 0;
                // A point that makes StationOffset throw gets double.MaxValue as its station, so
                // it sorts after every projectable point.
                try { a.StationOffset(pt.x, pt.y, ref station, ref offset); }
                catch { station = double.MaxValue; }
                sorted.Add((station, pt.x, pt.y, pt.z));
            }
            // List.Sort is not stable, so points with equal stations, including several
            // unprojectable ones, may come out in any order relative to each other.
            sorted.Sort((p, q) => p.sta.CompareTo(q.sta));
            return sorted.ConvertAll(p => (p.x, p.y, p.z));
        }

        /// <summary>
        /// Simple PCA sort in 2D: orders the points along their principal axis.
        /// </summary>
        private static List<(double x, double y, double z)> SortPointsByPrincipalAxis(List<(double x, double y, double z)> pts)
        {
            double cx = 0, cy = 0;
            foreach (var pt in pts) { cx += pt.x; cy += pt.y; }
            // With an empty list the centroid divides by zero and becomes NaN, but no later loop
            // body runs and an empty list is returned.
            cx /= pts.Count; cy /= pts.Count;

            // sxx, sxy and syy are the unnormalised entries of the 2x2 covariance matrix of x and
            // y. The z value plays no part in the ordering and is only carried through.
            double sxx = 0, sxy = 0, syy = 0;
            foreach (var pt in pts)
            {
                var dx = pt.x - cx; var dy = pt.y - cy;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }
            // Closed-form 2x2 symmetric eigendecomposition for the principal direction.
            double theta = Math.Atan2(2 * sxy, (sxx - syy)) / 2;
            // Theta is half the angle of the vector (sxx - syy, 2sxy), which gives the direction
            // of the larger eigenvalue. For points (0,0) and (2,2), the centroid is (1,1) and sxx
            // = sxy = syy = 2. That gives atan2(4, 0) = pi/2, so theta = pi/4.
            double cos = Math.Cos(theta), sin = Math.Sin(theta);

            var scored = new List<(double sta, double x, double y, double z)>();
            foreach (var pt in pts)
            {
                var dx = pt.x - cx; var dy = pt.y - cy;
                // The sort key is the signed projection onto (cos theta, sin theta). In the
                // example above the points score -sqrt(2) and +sqrt(2), so (0,0) comes first. The
                // direction of travel is set by the sign convention of theta.
                scored.Add(((dx * cos + dy * sin), pt.x, pt.y, pt.z));
            }
            scored.Sort((p, q) => p.sta.CompareTo(q.sta));
            return scored.ConvertAll(p => (p.x, p.y, p.z));
        }

        // ------------------------------------------------------------------
        // Station/offset queries and alignment listing
        // ------------------------------------------------------------------

        public static string GetStationOffsets(Transaction a, Database b, PipeRequest c)
        {
            // A missing or blank alignment name also reaches this throw, because
            // FindAlignmentByName returns null for it.
            var aln = FindAlignmentByName(a, b, c.AlignmentName) ?? throw new Exception($"Alignment '{c.AlignmentName}' not found.");
            var pts = ParsePointList(c.Data?["points"] as JArray);
            if (pts.Count == 0)
            {
                // The single x/y pair is used only when the points array yields nothing; when both
                // are supplied, x and y are ignored.
                if (c.Data?["x"] != null)
                    pts.Add(new Point2d((double)c.Data["x"], (double)c.Data["y"]));
            }
            if (pts.Count == 0) throw new Exception("Provide 'points' array or 'x'/'y'.");
            var results = new List<object>();
            // Each point is projected independently. A failure is stored as a result with null
            // station and offset plus the exception message, and the response still reports
            // success.
            foreach (var pt in pts)
            {
                double sta = 0, off = 0;
                try
                {
                    aln.StationOffset(pt.X, pt.Y, ref sta, ref off);
                    results.Add(new { x = pt.X, y = pt.Y, station = sta, offset = off });
                }
                catch (Exception ex)
                {
                    results.Add(new { x = pt.X, y = pt.Y, station = (double?)null, offset = (double?)null, error = ex.Message });
                }
            }
            return SerializeToJson(new { success = true, action = "get_station_offset",
                            alignment = aln.Name, results });
        }

        public static string GetPointsAtStations(Transaction a, Database b, PipeRequest c)
        {
            var aln = FindAlignmentByName(a, b, c.AlignmentName) ?? throw new Exception($"Alignment '{c.AlignmentName}' not found.");
            var qs = c.Data?["queries"] as JArray;
            // Without a queries array, a single query is built from station and an optional offset
            // defaulting to 0, so the loop below handles both request forms alike.
            if (qs == null)
            {
                double? staIn = c.Data?["station"]?.Value<double>();
                if (!staIn.HasValue) throw new Exception("'station' is required.");
                double offIn = c.Data?["offset"]?.Value<double>() ?? 0;
                qs = new JArray(new JObject(new JProperty("station", staIn.Value),
                                            new JProperty("offset", offIn)));
            }
            var results = new List<object>();
            foreach (var q in qs)
            {
                // Each query must carry a station, and its offset defaults to 0. PointLocation
                // fills x and y through its ref arguments.
                double sta = (double)q["station"];
                double off = q["offset"] != null ? (double)q["offset"] : 0;
                double x = 0, y = 0;
                try
                {
                    aln.PointLocation(sta, off, ref x, ref y);
                    results.Add(new { station = sta, offset = off, x, y });
                }
                catch (Exception ex)
                {
                    results.Add(new { station = sta, offset = off, x = (double?)null, y = (double?)null, error = ex.Message });
                }
            }
            return SerializeToJson(new { success = true, action = "get_point_at_station",
                            alignment = aln.Name, results });
        }

        public static string ListAlignments(Transaction a, Database b, PipeRequest c)
        {
            var results = new List<object>();
            // Only entities directly in model space are examined. The class-name check skips
            // everything but alignments before any object is opened.
            using (var bt = (BlockTable)a.GetObject(b.BlockTableId, OpenMode.ForRead))
            using (var ms = (BlockTableRecord)a.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    // An alignment that fails to open or cast is silently left out, so count
                    // reflects only the alignments actually read.
                    try
                    {
                        var aln = (Alignment)a.GetObject(id, OpenMode.ForRead);
                        string name = aln.Name;
                        results.Add(new
                        {
                            name,
                            handle = aln.Handle.ToString(),
                            length = aln.Length,
                            starting_station = aln.StartingStation,
                            ending_station = aln.EndingStation,
                            layer = aln.Layer,
                        });
                    }
                    catch { }
                }
            }
            return SerializeToJson(new { success = true, action = "list_alignments",
                            count = results.Count, alignments = results });
        }

        // ------------------------------------------------------------------
        // Helper: locate alignment by name via model-space scan
        // ------------------------------------------------------------------
        internal static Alignment FindAlignmentByName(Transaction a, Database b, string c)
        {
            // Matching ignores case and returns the first hit in model-space iteration order.
            // Among alignments whose names repeat or differ only by case, just one is reachable by
            // name.
            if (string.IsNullOrWhiteSpace(c)) return null;
            using (var bt = (BlockTable)a.GetObject(b.BlockTableId, OpenMode.ForRead))
            using (var ms = (BlockTableRecord)a.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    try
                    {
                        var aln = (Alignment)a.GetObject(id, OpenMode.ForRead);
                        if (string.Equals(aln.Name, c, StringComparison.OrdinalIgnoreCase))
                            return aln;
                    }
                    catch { }
                }
            }
            return null;
        }
    }
}
