/*
 * Creates Civil 3D alignments from polylines, orders 3D points along an alignment or along their
 * best-fit line, and answers requests for station/offset, point-at-station and alignment listings.
 * Polyline conversion works by reflection: it builds whatever PolylineOptions object the loaded
 * Civil assembly allows, then tries Alignment.Create overloads until one returns, writing each
 * attempt to the optional notes list. The public handlers take a Transaction, Database and
 * PipeRequest, find the alignment through ResolveAlignment, and pass an anonymous result object to
 * Ok. A failure on one point or query becomes an error entry in the results rather than ending the
 * whole request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        /// <summary>
        /// Tries three strategies in a fixed order: the string-name overload, then the ObjectId
        /// overload, then every public static Create whose second parameter is ObjectId or the
        /// options type. The first Create call that does not throw decides the result. notes may be
        /// null because every write uses ?.; ObjectId.Null means no strategy worked.
        /// </summary>
        static ObjectId TryCreateAlignmentFromPolyline(CivilDocument civDoc,
            ObjectId polyId, string name, string layer,
            ObjectId styleId, ObjectId labelSetId, List<string> notes)
        {
            var civDocType = civDoc.GetType();

            // Find the polyline options type in the exact assembly where Alignment lives
            var alignmentAsm = typeof(Autodesk.Civil.DatabaseServices.Alignment).Assembly;
            // Matches on the simple type name only, so the first type named PolylineOptions in the
            // assembly is used, whatever its namespace.
            var optType = alignmentAsm.GetTypes().FirstOrDefault(t => t.Name == "PolylineOptions");
            if (optType == null)
            {
                notes?.Add("PolylineOptions type not found in assembly.");
                return ObjectId.Null;
            }

            // Log available properties for diagnosis
            var props = optType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Select(p => p.Name + ":" + p.PropertyType.Name).ToArray();
            // Diagnostic only; the property and constructor lists feed nothing but the notes text.
            var ctorNames = optType.GetConstructors()
                .Select(c => "ctor(" + string.Join(",", c.GetParameters().Select(p => p.ParameterType.Name)) + ")").ToArray();
            notes?.Add("PolylineOptions props: [" + string.Join(", ", props) + "]  ctors: [" + string.Join(", ", ctorNames) + "]");

            // Construct with polyline ObjectId directly when possible
            object opt = null;
            // A missing (ObjectId) constructor throws, and the empty catch lets the next
            // construction strategy run.
            try { opt = Activator.CreateInstance(optType, new object[] { polyId }); }
            catch { }
            if (opt == null)
            {
                // Try parameterless ctor then set the polyline ObjectId via property
                try { opt = Activator.CreateInstance(optType); }
                catch { }
                if (opt != null)
                {
                    // Look for a setter that accepts ObjectId
                    bool polySet = false;
                    // Candidate names are tried in this order; the first public writable property
                    // of type ObjectId takes polyId and ends the search.
                    foreach (var pName in new[] { "PlineId", "EntityId", "PolylineId", "ObjId", "Id", "PolylineEntityId" })
                    {
                        var prop = optType.GetProperty(pName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        if (prop != null && prop.CanWrite && prop.PropertyType == typeof(ObjectId))
                        {
                            // structs are boxed copies — set on the box and keep it
                            if (optType.IsValueType) { object boxed = opt; prop.SetValue(boxed, polyId); opt = boxed; }
                            else prop.SetValue(opt, polyId);
                            polySet = true;
                            notes?.Add($"Set PolylineOptions.{pName} = {polyId}");
                            break;
                        }
                    }
                    if (!polySet)
                        notes?.Add("PolylineOptions: no matching ObjectId property found to set polyline.");
                }
            }
            // Reached only when the parameterless constructor also failed; if it succeeded but no
            // property matched, opt stays non-null and goes on without the polyline set.
            if (opt == null)
            {
                // try (polyId, bool) ctor
                try { opt = Activator.CreateInstance(optType, new object[] { polyId, false }); }
                catch { }
            }
            if (opt == null)
            {
                notes?.Add("Could not construct PolylineOptions.");
                return ObjectId.Null;
            }

            // Resolve first alignment/label-set styles as string names
            string alStyleName = "";
            string labelSetName = "";
            try
            {
                ObjectId alId = civDoc.Styles.AlignmentStyles[0];
                var alObj = alId.GetObject(OpenMode.ForRead);
                // Name is read by reflection, so any style object exposing a string Name property
                // works.
                alStyleName = alObj.GetType().GetProperty("Name")?.GetValue(alObj) as string ?? "";
            }
            catch { }
            try
            {
                ObjectId lsId = civDoc.Styles.LabelSetStyles.AlignmentLabelSetStyles[0];
                var lsObj = lsId.GetObject(OpenMode.ForRead);
                labelSetName = lsObj.GetType().GetProperty("Name")?.GetValue(lsObj) as string ?? "";
            }
            catch { }

            // Overload A: (CivilDocument, PolylineOptions, string name, string, string layer, string alStyle, string labelSet)
            try
            {
                // GetMethod with exact parameter types returns null when no such overload exists,
                // which sends control to overload B without an exception.
                var m = typeof(Autodesk.Civil.DatabaseServices.Alignment).GetMethod("Create",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                    null, new[] { civDocType, optType, typeof(string), typeof(string), typeof(string), typeof(string), typeof(string) },
                    null);
                if (m != null)
                {
                    // Uses the first style names in the document, not the styleId/labelSetId
                    // arguments; those reach only overload B and the fallback loop. Errors thrown
                    // inside Create arrive wrapped by Invoke, so the catch below prefers
                    // InnerException's message.
                    var alId = (ObjectId)m.Invoke(null, new object[] { civDoc, opt, name, "", layer, alStyleName, labelSetName });
                    notes?.Add("Created via PolylineOptions string overload.");
                    return alId;
                }
            }
            catch (Exception srex) { notes?.Add($"PolylineOptions string overload failed: {srex.InnerException?.Message ?? srex.Message}"); }

            // Overload B: (CivilDocument, PolylineOptions, string name, ObjectId site, ObjectId layer, ObjectId style, ObjectId labelSet)
            try
            {
                var m = typeof(Autodesk.Civil.DatabaseServices.Alignment).GetMethod("Create",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public,
                    null, new[] { civDocType, optType, typeof(string), typeof(ObjectId), typeof(ObjectId), typeof(ObjectId), typeof(ObjectId) },
                    null);
                if (m != null)
                {
                    ObjectId layerId = ObjectId.Null;
                    try
                    {
                        // The layer is looked up in the polyline's own database; an empty or
                        // unknown name leaves layerId as ObjectId.Null, and the site argument is
                        // always Null here.
                        var lt = (LayerTable)polyId.Database.LayerTableId.GetObject(OpenMode.ForRead);
                        if (!string.IsNullOrEmpty(layer) && lt.Has(layer)) layerId = lt[layer];
                    }
                    catch { }
                    var alId = (ObjectId)m.Invoke(null, new object[] { civDoc, opt, name, ObjectId.Null, layerId, styleId, labelSetId });
                    notes?.Add("Created via PolylineOptions ObjectId overload.");
                    return alId;
                }
            }
            catch (Exception oex) { notes?.Add($"PolylineOptions ObjectId overload failed: {oex.InnerException?.Message ?? oex.Message}"); }

            // Log all Create overloads so we can see what's available
            var candidates = typeof(Autodesk.Civil.DatabaseServices.Alignment).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                .Where(m2 => m2.Name == "Create").ToArray();
            notes?.Add($"Alignment.Create overloads ({candidates.Length}): " +
                       string.Join(" | ", candidates.Select(m2 => "(" + string.Join(",", m2.GetParameters().Select(p => p.ParameterType.Name)) + ")")));
            foreach (var m in candidates)
            {
                var pars = m.GetParameters();
                // Needs at least three parameters, and the first parameter type must be the
                // document's runtime type or derived from it.
                if (pars.Length >= 3 && civDocType.IsAssignableFrom(pars[0].ParameterType))
                {
                    var t2 = pars[1].ParameterType;
                    if (t2 == typeof(ObjectId) || t2 == optType)
                    {
                        try
                        {
                            object[] a2 = new object[pars.Length];
                            a2[0] = civDoc;
                            // arg2: ObjectId overload takes polyId; options-type overload takes polyline options
                            a2[1] = (t2 == typeof(ObjectId)) ? (object)polyId : opt;
                            for (int i = 2; i < pars.Length; i++)
                            {
                                var pt = pars[i].ParameterType;
                                // Arguments are filled by position. For (CivilDocument, ObjectId,
                                // string, ObjectId, ObjectId, ObjectId, ObjectId) this gives
                                // polyId, name, Null at index 3 and Null at index 4, then styleId
                                // at 5 and labelSetId at 6. Any other type gets its default value
                                // (a new struct, or null).
                                if (pt == typeof(string)) a2[i] = i == 2 ? name : i == 3 ? "" : i == 4 ? layer : "";
                                else if (pt == typeof(ObjectId)) a2[i] = i == 5 ? styleId : (i == 6 ? labelSetId : ObjectId.Null);
                                else a2[i] = pt.IsValueType ? Activator.CreateInstance(pt) : (object)null;
                            }
                            // The first fallback overload that does not throw returns its id; a
                            // failing one is noted and the loop moves on.
                            var alId = (ObjectId)m.Invoke(null, a2);
                            notes?.Add($"Created via fallback overload ({string.Join(",", pars.Select(p => p.ParameterType.Name))}).");
                            return alId;
                        }
                        catch (Exception ex2)
                        {
                            notes?.Add($"Overload ({string.Join(",", pars.Select(p => p.ParameterType.Name))}) failed: {ex2.InnerException?.Message ?? ex2.Message}");
                        }
                    }
                }
            }
            notes?.Add("All PolylineOptions/ObjectId Create overloads exhausted.");
            return ObjectId.Null;
        }

        // ── Internal helpers ────────────────────────────────────────────────

        static List<(double X, double Y, double Z)> SortByStation(
            List<(double X, double Y, double Z)> pts, Alignment align)
        {
            // Pairs each point with its station so one sort orders all points. A point where
            // StationOffset throws gets double.MaxValue and lands at the end. List.Sort is
            // unstable, so points with equal stations may come back in any order.
            var rich = new List<(double Station, double X, double Y, double Z)>();
            foreach (var p in pts)
            {
                double station = 0, off = 0;
                try { align.StationOffset(p.X, p.Y, ref station, ref off); }
                catch { station = double.MaxValue; }
                rich.Add((station, p.X, p.Y, p.Z));
            }
            rich.Sort((a, b) => a.Station.CompareTo(b.Station));
            return rich.ConvertAll(t => (t.X, t.Y, t.Z));
        }

        /// <summary>
        /// Orders points by signed distance along the major axis of their XY scatter; Z is carried
        /// along but ignored. An empty list returns empty, because the projection loop never runs.
        /// </summary>
        static List<(double X, double Y, double Z)> SortByPrincipalDirection(
            List<(double X, double Y, double Z)> pts)
        {
            // Linear-regression axis: project each point onto the principal direction.
            int n = pts.Count;
            double mx = 0, my = 0;
            foreach (var p in pts) { mx += p.X; my += p.Y; }
            mx /= n; my /= n;

            double sxx = 0, sxy = 0, syy = 0;
            foreach (var p in pts)
            {
                double dx = p.X - mx, dy = p.Y - my;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }

            // Half of atan2(2·sxy, sxx−syy) is the orientation of the covariance major axis. For
            // (0,0),(1,1),(2,2): the mean is (1,1), sxx = syy = sxy = 2, atan2(4, 0) = π/2, and
            // halving gives π/4 (45°).
            double angle = Math.Atan2(2 * sxy, sxx - syy) / 2;
            double cosA = Math.Cos(angle), sinA = Math.Sin(angle);

            var rich = new List<(double Proj, double X, double Y, double Z)>();
            foreach (var p in pts)
                rich.Add(((p.X - mx) * cosA + (p.Y - my) * sinA, p.X, p.Y, p.Z));

            rich.Sort((a, b) => a.Proj.CompareTo(b.Proj));
            return rich.ConvertAll(t => (t.X, t.Y, t.Z));
        }

        // ── Commands ────────────────────────────────────────────────────────

        public static string GetStationOffset(Transaction tr, Database db, PipeRequest req)
        {
            var align = ResolveAlignment(tr, db, req.AlignmentName)
                ?? throw new Exception($"Alignment '{req.AlignmentName}' not found.");

            // The points array takes priority; the single x/y pair is used only when the array
            // yields no points.
            var pts = ParsePoints(req.Data?["points"] as JArray);
            if (pts.Count == 0 && req.Data?["x"] != null)
                pts.Add(new Point2d((double)req.Data["x"], (double)req.Data["y"]));
            if (pts.Count == 0) throw new Exception("Provide 'points' array or 'x'/'y'.");

            var arr = new System.Collections.Generic.List<object>();
            foreach (var pt in pts)
            {
                double st = 0, off = 0;
                try
                {
                    // Each point is tried on its own; if StationOffset throws, the entry keeps x/y
                    // with null station and offset plus the message, and later points still run.
                    align.StationOffset(pt.X, pt.Y, ref st, ref off);
                    arr.Add(new { x = pt.X, y = pt.Y, station = st, offset = off });
                }
                catch (Exception ex)
                {
                    arr.Add(new { x = pt.X, y = pt.Y, station = (double?)null, offset = (double?)null, error = ex.Message });
                }
            }
            return Ok(new { success = true, operation = "get_station_offset",
                            alignment = align.Name, results = arr });
        }

        public static string GetPointAtStation(Transaction tr, Database db, PipeRequest req)
        {
            var align = ResolveAlignment(tr, db, req.AlignmentName)
                ?? throw new Exception($"Alignment '{req.AlignmentName}' not found.");

            // Accepts either a single {station, offset} or an array of {station, offset}
            var queries = req.Data?["queries"] as JArray;
            if (queries == null)
            {
                // Single mode requires station and defaults offset to 0. Wrapping it in a
                // one-element array lets one loop handle both request shapes.
                double sta = (double?)req.Data?["station"] ?? throw new Exception("'station' is required.");
                double off = (double?)req.Data?["offset"]  ?? 0;
                queries = new JArray(new JObject { ["station"]=sta, ["offset"]=off });
            }

            var results = new System.Collections.Generic.List<object>();
            foreach (var q in queries)
            {
                // The station cast sits outside the try, so a query entry without station throws
                // out of the whole command rather than producing an error entry.
                double sta = (double)q["station"];
                double off = q["offset"] != null ? (double)q["offset"] : 0;
                double northing = 0, easting = 0;
                try
                {
                    // PointLocation returns easting (X) then northing (Y); the results keep both
                    // names explicit to avoid swapping X and Y.
                    align.PointLocation(sta, off, ref easting, ref northing);
                    results.Add(new { station=sta, offset=off,
                                      northing=northing, easting=easting });
                }
                catch (Exception ex)
                {
                    results.Add(new { station=sta, offset=off,
                                      northing=(double?)null, easting=(double?)null, error=ex.Message });
                }
            }
            return Ok(new { success = true, operation = "get_point_at_station",
                            alignment = align.Name, results = results });
        }

        public static string ListAlignments(Transaction tr, Database db, PipeRequest req)
        {
            var list = new System.Collections.Generic.List<object>();
            // Scans model space only; alignments owned by other block records are not listed.
            using (BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                       bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    // Checks the runtime class name before opening, so other entities are skipped
                    // without a GetObject call.
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    try
                    {
                        // An id that fails to open or cast is silently left out of the list and
                        // count.
                        var al = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                        list.Add(new {
                            name          = al.Name,
                            handle        = al.Handle.ToString(),
                            length        = al.Length,
                            startStation  = al.StartingStation,
                            endStation    = al.EndingStation,
                            layer         = al.Layer
                        });
                    }
                    catch { }
                }
            }
            return Ok(new { success = true, operation = "list_alignments",
                            count = list.Count, alignments = list });
        }

        /// <summary>
        /// Returns the first model-space alignment whose name matches ignoring case, so with
        /// duplicate names the iteration order decides. A blank name returns null without scanning.
        /// The alignment is opened for read through tr and is valid only while that transaction is
        /// open.
        /// </summary>
        internal static Alignment ResolveAlignment(Transaction tr, Database db, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            using (BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                       bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    try
                    {
                        var al = (Alignment)tr.GetObject(id, OpenMode.ForRead);
                        if (string.Equals(al.Name, name, StringComparison.OrdinalIgnoreCase))
                            return al;
                    }
                    catch { }
                }
            }
            return null;
        }
    }
}
