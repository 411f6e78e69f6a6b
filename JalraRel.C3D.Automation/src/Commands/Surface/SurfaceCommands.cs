/*
 * Serves surface requests arriving through the pipe against a Civil 3D drawing. It lists surfaces,
 * samples TIN elevations, reports surface statistics, creates TIN surfaces, adds breaklines and
 * computes cut and fill through a TIN volume surface. Each public method takes the caller's open
 * Transaction, the Database and a PipeRequest, resolves surfaces by name through
 * FindSurfaceByName, and returns a JSON string built by Ok. Bad or missing input is raised as an
 * exception rather than returned as JSON. Several Civil 3D members are found by reflection and
 * tried in turn, and objects created or modified here persist only if the caller commits the
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalraRel.C3D.Automation.Pipes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.Surface
{
    internal static class SurfaceCommands
    {
        /// <summary>
        /// Collects name, hex handle, runtime type name and description for each surface id in the
        /// document. The count in the result covers only surfaces that opened successfully.
        /// </summary>
        public static string ListSurfaces(Transaction tr, Database db, PipeRequest req)
        {
            CivilDocument cdoc = CivilDocument.GetCivilDocument(db);
            var list = new List<object>();
            foreach (ObjectId id in cdoc.GetSurfaceIds())
            {
                // An id that fails to open, or is not a Surface, is skipped silently, so one bad
                // object does not abort the whole listing.
                try
                {
                    var s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (s == null) continue;
                    list.Add(new { name = s.Name, handle = s.Handle.ToString(), type = s.GetType().Name, description = s.Description });
                }
                catch { }
            }
            return Ok(new { success = true, query = "list_surfaces", count = list.Count, items = list });
        }

        /// <summary>
        /// Requires the named surface to exist and to be a TIN surface, then samples the elevation
        /// at one or more XY points and returns one result per point, in input order.
        /// </summary>
        public static string GetElevation(Transaction tr, Database db, PipeRequest req)
        {
            ObjectId surfId = FindSurfaceByName(tr, db, req.SurfaceName);
            if (surfId.IsNull) throw new Exception("Surface '" + req.SurfaceName + "' not found.");
            var tin = tr.GetObject(surfId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.TinSurface
                      ?? throw new Exception("Surface '" + req.SurfaceName + "' is not a TIN surface.");

            var pointsArr = req.Data?["points"] as JArray;
            List<Point2d> probe = ParsePoints(pointsArr);
            // A non-empty "points" array takes precedence, and single "x"/"y" values are read only
            // when the array yields nothing and "x" is present.
            if (probe.Count == 0)
            {
                if (req.Data?["x"] != null)
                    probe.Add(new Point2d(req.Data["x"].Value<double>(), req.Data["y"].Value<double>()));
            }
            if (probe.Count == 0) throw new Exception("Provide 'points' array or 'x'/'y'.");

            var results = new List<object>();
            foreach (var p in probe)
            {
                // Each point is sampled on its own: a failure at one point, such as a location
                // outside the surface, records the exception message with a null z instead of
                // aborting the remaining points.
                double z = double.NaN;
                string err = null;
                try { z = tin.FindElevationAtXY(p.X, p.Y); }
                catch (Exception ex) { err = ex.Message; }
                results.Add(err != null
                    ? (object)new { x = p.X, y = p.Y, z = (double?)null, error = err }
                    : new { x = p.X, y = p.Y, z = z });
            }
            return Ok(new { success = true, query = "get_surface_elevation", surface = req.SurfaceName, results = results });
        }

        /// <summary>
        /// Reports the name, description, elevation range, point count and, for TIN surfaces only,
        /// the triangle count. Any value that cannot be read is left at 0, or at null for the
        /// triangle count.
        /// </summary>
        public static string GetStats(Transaction tr, Database db, PipeRequest req)
        {
            ObjectId surfId = FindSurfaceByName(tr, db, req.SurfaceName);
            if (surfId.IsNull) throw new Exception("Surface '" + req.SurfaceName + "' not found.");
            var s = tr.GetObject(surfId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
            var tin = s as Autodesk.Civil.DatabaseServices.TinSurface;

            double min = 0, max = 0;
            long points = 0;
            int? tris = null;
            try
            {
                // General properties are looked up by reflection and read dynamically; each field is read
                // separately so one missing member leaves only that value at 0.
                var stats = s.GetType().GetMethod("GetGeneralProperties", Type.EmptyTypes);
                if (stats != null)
                {
                    dynamic st = stats.Invoke(s, null);
                    try { min = (double)st.MinimumElevation; } catch { }
                    try { max = (double)st.MaximumElevation; } catch { }
                    try { points = (long)st.NumberOfPoints; } catch { }
                }
                // Non-TIN surfaces leave tris as null, so trianglesCount serialises as null for
                // them.
                if (tin != null) tris = tin.Triangles.Count;
            }
            catch { }

            // avgElevation is the midpoint of min and max rather than a mean over the points: min
            // 100 and max 120 give 110. When neither value could be read, all three are 0.
            return Ok(new
            {
                success = true,
                query = "get_surface_stats",
                surface = s.Name,
                description = s.Description,
                minElevation = min,
                maxElevation = max,
                avgElevation = (min + max) / 2.0,
                pointsCount = points,
                trianglesCount = tris
            });
        }

        /// <summary>
        /// Creates a named TIN surface on a layer, which is created first if missing, and
        /// optionally seeds it with vertices from Data "points".
        /// </summary>
        public static string CreateTinSurface(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.SurfaceName))
                throw new Exception("'surfaceName' is required.");

            // The request's LayerFilter is used as the target layer here, defaulting to "C-TOPO".
            // EnsureLayer runs first so that the layer exists before tin.Layer is set.
            string layer = req.LayerFilter ?? "C-TOPO";
            EnsureLayer(db, tr, layer);

            ObjectId surfId = ObjectId.Null;
            // The Create(Database, string) overload is tried first; a missing overload or any
            // exception leaves surfId null, which triggers the fallback below.
            try
            {
                var createMethod = typeof(Autodesk.Civil.DatabaseServices.TinSurface)
                    .GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(Database), typeof(string) }, null);
                if (createMethod != null)
                    surfId = (ObjectId)createMethod.Invoke(null, new object[] { db, req.SurfaceName });
            }
            catch { }
            if (surfId.IsNull)
            {
                var createMethod2 = typeof(Autodesk.Civil.DatabaseServices.TinSurface)
                    .GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null,
                        new Type[] { typeof(string) }, null);
                if (createMethod2 != null)
                    surfId = (ObjectId)createMethod2.Invoke(null, new object[] { req.SurfaceName });
            }

            // Reached when neither Create overload exists, or when the one that was called
            // returned a null id.
            if (surfId.IsNull)
                throw new Exception("TinSurface.Create not found in this Civil 3D version.");

            var tin = (Autodesk.Civil.DatabaseServices.TinSurface)tr.GetObject(surfId, OpenMode.ForWrite);
            tin.Layer = layer;
            if (!string.IsNullOrWhiteSpace(req.SurfaceDescription))
                tin.Description = req.SurfaceDescription;

            int pointsAdded = 0;
            var pts = req.Data?["points"] as JArray;
            if (pts != null)
            {
                var pointList = new List<Point3d>();
                foreach (var p in pts)
                {
                    // z comes from "z", then "elevation", then 0.0: {"x":10,"y":5,"elevation":42}
                    // becomes (10,5,42), and a point without either key sits at elevation 0.
                    double z = p["z"] != null ? (double)p["z"]
                             : (p["elevation"] != null ? (double)p["elevation"] : 0.0);
                    pointList.Add(new Point3d((double)p["x"], (double)p["y"], z));
                }
                // All vertices are added in a single AddVertices call, and pointsAdded reports how
                // many were passed in.
                if (pointList.Count > 0)
                {
                    tin.AddVertices(new Point3dCollection(pointList.ToArray()));
                    pointsAdded = pointList.Count;
                }
            }

            return Ok(new
            {
                success = true,
                query = "create_tin_surface",
                name = tin.Name,
                handle = tin.Handle.ToString(),
                layer = layer,
                pointsAdded = pointsAdded
            });
        }

        /// <summary>
        /// Adds the entities given by hex handles as standard breaklines on the named surface. The
        /// hard cast throws if that surface is not a TIN.
        /// </summary>
        public static string AddBreaklines(Transaction tr, Database db, PipeRequest req)
        {
            ObjectId surfId = FindSurfaceByName(tr, db, req.SurfaceName);
            if (surfId.IsNull) throw new Exception("TIN surface '" + req.SurfaceName + "' not found.");

            var tin = (Autodesk.Civil.DatabaseServices.TinSurface)tr.GetObject(surfId, OpenMode.ForWrite);
            // A "handles" array in Data takes precedence over req.Handles.
            string[] handles = (req.Data?["handles"] as JArray)?.ToObject<string[]>() ?? req.Handles;
            if (handles == null || handles.Length == 0)
                throw new Exception("'handles' array of polyline entity handles is required.");
            // bName is only echoed back in the response.
            string bName = req.Data?["name"]?.Value<string>() ?? "Breaklines";

            var ids = new ObjectIdCollection();
            foreach (var h in handles)
            {
                // Handles that fail to parse or resolve are dropped silently. segmentsAdded
                // therefore counts the resolved entities, not the handles supplied.
                try { ids.Add(ParseHandle(db, h)); } catch { }
            }

            var def = tin.BreaklinesDefinition;
            var method = def.GetType().GetMethod("AddStandardBreaklines",
                new[] { typeof(ObjectIdCollection), typeof(double), typeof(double), typeof(double), typeof(double) });
            if (method == null)
                throw new Exception("AddStandardBreaklines not available.");

            try
            {
                // After the entities: the mid-ordinate distance for arcs, then the maximum distance
                // between points, the weeding distance and the weeding angle, where zero adds and
                // weeds no points.
                method.Invoke(def, new object[] { ids, 1.0, 0.0, 0.0, 0.0 });
            }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                // Unwraps the reflection wrapper so the caller sees the Civil 3D exception message
                // itself.
                throw tie.InnerException;
            }

            return Ok(new
            {
                success = true,
                query = "add_surface_breaklines",
                surface = tin.Name,
                breaklineName = bName,
                segmentsAdded = ids.Count
            });
        }

        /// <summary>
        /// Builds a TIN volume surface between a base and a comparison surface, then reads cut,
        /// fill and net volumes from it, in drawing units cubed.
        /// </summary>
        public static string ComputeVolume(Transaction tr, Database db, PipeRequest req)
        {
            // The base surface comes from Data "baseSurface", falling back to req.SurfaceName;
            // "compSurface" has no fallback.
            string baseName = req.Data?["baseSurface"]?.Value<string>() ?? req.SurfaceName;
            string compName = req.Data?["compSurface"]?.Value<string>()
                              ?? throw new Exception("'compSurface' name is required.");

            ObjectId baseId = FindSurfaceByName(tr, db, baseName);
            ObjectId compId = FindSurfaceByName(tr, db, compName);
            if (baseId.IsNull) throw new Exception("Base surface '" + baseName + "' not found.");
            if (compId.IsNull) throw new Exception("Comparison surface '" + compName + "' not found.");

            // When no name is supplied it is derived from both inputs: base "EG" and comparison
            // "FG" give "Vol_EG_vs_FG".
            string volSurfName = req.Data?["volumeSurfaceName"]?.Value<string>()
                                 ?? ("Vol_" + baseName + "_vs_" + compName);

            ObjectId volId = ObjectId.Null;
            var createTypes = new[]
            {
                new[] { typeof(Database), typeof(string), typeof(ObjectId), typeof(ObjectId) },
                new[] { typeof(string), typeof(ObjectId), typeof(ObjectId) }
            };
            // Tries the four-argument Create, then the three-argument one. A missing overload or a
            // throwing call moves on to the next, and the first success stops the loop.
            foreach (var t in createTypes)
            {
                var m = typeof(Autodesk.Civil.DatabaseServices.TinVolumeSurface)
                        .GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, t, null);
                if (m == null) continue;
                object[] args = t.Length == 4
                    ? new object[] { db, volSurfName, baseId, compId }
                    : new object[] { volSurfName, baseId, compId };
                try { volId = (ObjectId)m.Invoke(null, args); } catch { continue; }
                break;
            }

            if (volId.IsNull)
                throw new Exception("TinVolumeSurface.Create not available in this Civil 3D version.");

            var vol = (Autodesk.Civil.DatabaseServices.TinVolumeSurface)tr.GetObject(volId, OpenMode.ForRead);
            double cut = 0.0, fill = 0.0, net = 0.0;
            try
            {
                // Unadjusted values from GetVolumeProperties are preferred; each field is read
                // separately, so one missing member leaves only that value at 0.
                var genProp = vol.GetType().GetMethod("GetVolumeProperties", Type.EmptyTypes);
                if (genProp != null)
                {
                    dynamic gp = genProp.Invoke(vol, null);
                    try { cut = (double)gp.UnadjustedCutVolume; } catch { }
                    try { fill = (double)gp.UnadjustedFillVolume; } catch { }
                    try { net = (double)gp.UnadjustedNetVolume; } catch { }
                }
                else
                {
                    // The fallback Statistics route derives net as fill minus cut: cut 30 and fill
                    // 50 give net 20. If neither route exists, all three values stay 0.
                    var stats = vol.GetType().GetProperty("Statistics");
                    if (stats != null)
                    {
                        dynamic st = stats.GetValue(vol);
                        try { cut = (double)st.Cut; } catch { }
                        try { fill = (double)st.Fill; } catch { }
                        net = fill - cut;
                    }
                }
            }
            catch { }

            return Ok(new
            {
                success = true,
                query = "compute_volume_between_surfaces",
                baseSurface = baseName,
                compSurface = compName,
                volumeSurfaceName = volSurfName,
                volumeSurfaceHandle = vol.Handle.ToString(),
                cutCubicDrawingUnits = cut,
                fillCubicDrawingUnits = fill,
                netCubicDrawingUnits = net,
                unit = "cubic drawing units"
            });
        }

        /// <summary>
        /// Matches names case-insensitively and returns the first match. A blank name, no match, or
        /// any exception while scanning returns ObjectId.Null, which callers treat as not found.
        /// </summary>
        internal static ObjectId FindSurfaceByName(Transaction tr, Database db, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return ObjectId.Null;
            try
            {
                CivilDocument cdoc = CivilDocument.GetCivilDocument(db);
                foreach (ObjectId id in cdoc.GetSurfaceIds())
                {
                    var s = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (s == null) continue;
                    if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// A null array yields an empty list so GetElevation can fall back to single x/y. Every
        /// element must carry both "x" and "y".
        /// </summary>
        private static List<Point2d> ParsePoints(JArray arr)
        {
            var list = new List<Point2d>();
            if (arr == null) return list;
            foreach (var p in arr)
                list.Add(new Point2d((double)p["x"], (double)p["y"]));
            return list;
        }

        /// <summary>
        /// Parses the handle as base-16, so "2A3" becomes 675, and resolves it without creating an
        /// id when it is absent. Non-hex text makes Convert throw.
        /// </summary>
        private static ObjectId ParseHandle(Database db, string hex)
        {
            var h = new Handle(Convert.ToInt64(hex, 16));
            return db.GetObjectId(false, h, 0);
        }

        /// <summary>
        /// The layer table is upgraded to write only when the layer is missing. The new record
        /// keeps default properties and is registered with the caller's transaction.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var rec = new LayerTableRecord { Name = name };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }

        /// <summary>
        /// Serialises the anonymous result object, so the JSON property names are exactly the
        /// member names declared at each call site.
        /// </summary>
        private static string Ok(object data)
        {
            return JsonConvert.SerializeObject(data);
        }
    }
}
