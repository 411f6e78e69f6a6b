/*
 * Handles pipe requests that list feature lines, create them and set their elevations in a Civil
 * 3D drawing. Each public method takes an open transaction, the drawing database and a request
 * whose Data JSON holds the options, and returns a serialized JSON result string. Create and
 * CreateFromPolyline follow one path: find or create the named site, pick the first feature line
 * style, make sure the layer exists, create the line through a reflected Create overload, then
 * append points one at a time. The private helpers find API members by reflection at run time and
 * fall back to another member name or parameter order when one is absent. All database work runs
 * inside the caller's transaction, and no method here commits it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.FeatureLine
{
    internal static class FeatureLineCommands
    {
        /// <summary>
        /// Walks every site and every feature line in each site, applying the optional site and
        /// name filters. An object that fails to open or read is skipped without error, so count
        /// only covers lines that were read.
        /// </summary>
        public static string List(Transaction tr, Database db, PipeRequest req)
        {
            CivilDocument civDoc = CivilDocument.GetCivilDocument(db);
            var results = new List<object>();
            // A missing Data object or key leaves the filter null, which turns that filter off.
            string nameFilter = (string)req.Data?["name"];
            string siteFilter = (string)req.Data?["site"];

            foreach (ObjectId siteId in civDoc.GetSiteIds())
            {
                try
                {
                    Site site = (Site)tr.GetObject(siteId, OpenMode.ForRead);
                    // Site names are compared case-insensitively, so "site 1" matches "Site 1".
                    if (!string.IsNullOrWhiteSpace(siteFilter) &&
                        !string.Equals(site.Name, siteFilter, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (ObjectId flId in site.GetFeatureLineIds())
                    {
                        try
                        {
                            Autodesk.Civil.DatabaseServices.FeatureLine fl =
                                (Autodesk.Civil.DatabaseServices.FeatureLine)tr.GetObject(flId, OpenMode.ForRead);
                            // The name filter is a case-sensitive substring test: "Curb" matches
                            // "Main Curb" but not "curb edge".
                            if (!string.IsNullOrWhiteSpace(nameFilter) &&
                                !fl.Name.Contains(nameFilter))
                                continue;

                            results.Add(new
                            {
                                name = fl.Name,
                                handle = fl.Handle.ToString(),
                                site = site.Name,
                                layer = fl.Layer,
                                length = fl.Length2D
                            });
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return Ok(new { success = true, command = "list_feature_lines", count = results.Count, data = results });
        }

        /// <summary>
        /// Builds a new feature line on a site, creating the site if it is missing, and appends any
        /// points given in Data.points in array order.
        /// </summary>
        public static string Create(Transaction tr, Database db, PipeRequest req)
        {
            // Each option falls back to its default when Data or the key is missing.
            string flName  = (string)req.Data?["name"]  ?? "Feature Line";
            string siteName = (string)req.Data?["site"] ?? "Site 1";
            string layName  = (string)req.Data?["layer"] ?? "C-TOPO-FEAT";
            CivilDocument civDoc = CivilDocument.GetCivilDocument(db);

            ObjectId    siteId = GetOrCreateSite(tr, db, siteName);
            Site site          = (Site)tr.GetObject(siteId, OpenMode.ForRead);
            // This can be ObjectId.Null when no style collection or style is found, and that value
            // is passed to Create as is.
            ObjectId    styleId= GetFirstStyle(civDoc, "FeatureLineStyles");

            EnsureLayer(db, tr, layName);
            ObjectId    flId   = CreateFeatureLine(siteId, flName, styleId);
            Autodesk.Civil.DatabaseServices.FeatureLine fl = (Autodesk.Civil.DatabaseServices.FeatureLine)tr.GetObject(flId, OpenMode.ForWrite);
            fl.Layer = layName;

            int ptCount = 0;
            // When points is absent or not an array, the line is created with no points and the
            // reported count is 0.
            if (req.Data?["points"] is JArray pts)
            {
                foreach (JToken pt in pts)
                {
                    // A point without x or y makes the cast throw part-way through, after the
                    // earlier points were already added.
                    double x = (double)pt["x"], y = (double)pt["y"];
                    // A missing z defaults to 0, so {x:10, y:20} becomes (10, 20, 0).
                    double z = pt["z"] != null ? (double)pt["z"] : 0;
                    InvokeAddPI(fl, new Point3d(x, y, z));
                    ptCount++;
                }
            }

            return Ok(new { success = true, command = "create_feature_line",
                            name = fl.Name, handle = fl.Handle.ToString(), site = site.Name,
                            layer = layName, points = ptCount });
        }

        /// <summary>
        /// Creates a feature line and copies a polyline's vertices into it as points, in vertex
        /// order. The polyline handle is required.
        /// </summary>
        public static string CreateFromPolyline(Transaction tr, Database db, PipeRequest req)
        {
            string polyHandle = (string)req.Data?["polylineHandle"]
                                ?? throw new Exception("'polylineHandle' is required.");
            string flName = (string)req.Data?["name"] ?? "Feature Line";
            string siteName = (string)req.Data?["site"] ?? "Site 1";
            string layName = (string)req.Data?["layer"] ?? "C-TOPO-FEAT";
            CivilDocument civDoc = CivilDocument.GetCivilDocument(db);

            ObjectId siteId = GetOrCreateSite(tr, db, siteName);
            Site site = (Site)tr.GetObject(siteId, OpenMode.ForRead);
            ObjectId styleId = GetFirstStyle(civDoc, "FeatureLineStyles");
            EnsureLayer(db, tr, layName);

            ObjectId polyId = ParseHandle(db, polyHandle);
            // The type check runs before the feature line is created, so a wrong handle throws
            // before any new line exists.
            if (!(tr.GetObject(polyId, OpenMode.ForRead) is Polyline)) throw new Exception($"Handle {polyHandle} is not a Polyline.");
            ObjectId flId = CreateFeatureLine(siteId, flName, styleId);
            Autodesk.Civil.DatabaseServices.FeatureLine fl = (Autodesk.Civil.DatabaseServices.FeatureLine)tr.GetObject(flId, OpenMode.ForWrite);
            fl.Layer = layName;

            // The handle was checked above to refer to a Polyline.
            Polyline poly = tr.GetObject(polyId, OpenMode.ForRead) as Polyline;
            if (poly != null)
            {
                // GetPoint3dAt returns each vertex as a 3D point, so the vertices keep the
                // polyline's elevation as their Z.
                for (int i = 0; i < poly.NumberOfVertices; i++)
                    InvokeAddPI(fl, poly.GetPoint3dAt(i));
            }

            return Ok(new
            {
                success = true,
                command = "create_feature_line_from_polyline",
                name = fl.Name,
                handle = fl.Handle.ToString(),
                site = site.Name,
                length = fl.Length2D
            });
        }

        /// <summary>
        /// Checks the elevation modes in a fixed order (surface, then elevations array, then single
        /// elevation) and runs only the first one present. req.Handle takes precedence over
        /// Data.handle.
        /// </summary>
        public static string SetElevations(Transaction tr, Database db, PipeRequest req)
        {
            string handle = req.Handle ?? (string)req.Data?["handle"]
                            ?? throw new Exception("'handle' is required.");
            ObjectId flId = ParseHandle(db, handle);
            Autodesk.Civil.DatabaseServices.FeatureLine fl =
                tr.GetObject(flId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.FeatureLine
                ?? throw new Exception($"Handle {handle} is not a FeatureLine.");

            // Option 1: assign from surface
            string surfName = (string)req.Data?["surface"];
            if (!string.IsNullOrWhiteSpace(surfName))
            {
                // Surfaces are searched in the active Civil document, not the one obtained from
                // db. The first name match, compared case-insensitively, is used and returns at
                // once.
                foreach (ObjectId surfId in CivilApplication.ActiveDocument.GetSurfaceIds())
                {
                    Autodesk.Civil.DatabaseServices.Surface surf = tr.GetObject(surfId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                    if (surf != null && string.Equals(surf.Name, surfName, StringComparison.OrdinalIgnoreCase))
                    {
                        double offset = req.Data?["offset"]?.Value<double>() ?? 0;
                        fl.AssignElevationsFromSurface(surfId, true);
                        // The offset is added after the surface values are assigned. For example,
                        // a point draped at 100.0 with offset 0.5 ends at 100.5.
                        if (offset != 0) BumpAllElevations(fl, offset);
                        return Ok(new { success = true, command = "set_feature_line_elevations",
                                        handle, surface = surfName, offset });
                    }
                }
                // Reached only when a surface name was given but no surface matched, so the later
                // modes are not tried.
                throw new Exception($"Surface '{surfName}' not found.");
            }

            // Option 2: explicit elevations array
            JArray elevs = req.Data?["elevations"] as JArray;
            if (elevs != null)
            {
                // Entries map by position to point indexes starting at 0. If the array is shorter
                // than the point count, the remaining points are left unchanged.
                for (int i = 0; i < elevs.Count; i++)
                    SetElevationAtIndex(fl, i, (double)elevs[i]);
                return Ok(new { success = true, command = "set_feature_line_elevations",
                                handle, count = elevs.Count });
            }

            // Option 3: single constant elevation
            double? elev = req.Data?["elevation"]?.Value<double>();
            if (elev == null) throw new Exception("Provide 'surface', 'elevations' array, or single 'elevation'.");
            // If the count cannot be determined, it is 0, so no elevations are set and pointsSet
            // reports 0.
            int ptCount = GetPiCount(fl);
            for (int i = 0; i < ptCount; i++) SetElevationAtIndex(fl, i, elev.Value);
            return Ok(new { success = true, command = "set_feature_line_elevations",
                            handle, elevation = elev.Value, pointsSet = ptCount });
        }

        // ---- Reflection helpers ----

        private static void InvokeAddPI(Autodesk.Civil.DatabaseServices.FeatureLine fl, Point3d pt)
        {
            // Prefers AddPI(Point3d). Otherwise it uses InsertPI at an index equal to the current
            // point count, which appends the point.
            MethodInfo method = fl.GetType().GetMethod("AddPI",
                BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(Point3d) }, null);
            if (method != null) { method.Invoke(fl, new object[] { pt }); return; }

            method = fl.GetType().GetMethod("InsertPI",
                BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(int), typeof(Point3d) }, null);
            if (method != null)
            {
                // For example, with 3 existing points the new point is inserted at index 3 and
                // becomes the fourth.
                int idx = GetPiCount(fl);
                method.Invoke(fl, new object[] { idx, pt });
                return;
            }
            throw new Exception("No suitable AddPI/InsertPI method found.");
        }

        /// <summary>
        /// Tries a PICount or PointCount property first, then counts the collection returned by
        /// GetPoints for the PIPoint option. Any exception on these paths yields 0.
        /// </summary>
        private static int GetPiCount(Autodesk.Civil.DatabaseServices.FeatureLine fl)
        {
            try
            {
                PropertyInfo prop = fl.GetType().GetProperty("PICount")
                                 ?? fl.GetType().GetProperty("PointCount");
                if (prop != null) return (int)prop.GetValue(fl);

                MethodInfo m = fl.GetType().GetMethod("GetPoints");
                if (m != null)
                {
                    // The enum type comes from GetPoints' first parameter. If that type is not an
                    // enum or has no PIPoint value, Parse throws and the catch returns 0.
                    var ptsOption = Enum.Parse(m.GetParameters()[0].ParameterType, "PIPoint");
                    var result = m.Invoke(fl, new[] { ptsOption });
                    if (result != null)
                        return (int)result.GetType().GetProperty("Count").GetValue(result);
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Tries SetElevationAt, then SetPointElevationAt, both taking (int, double). If neither
        /// exists, the method returns without changing anything, and callers still report success.
        /// </summary>
        private static void SetElevationAtIndex(Autodesk.Civil.DatabaseServices.FeatureLine fl, int idx, double elev)
        {
            MethodInfo m = fl.GetType().GetMethod("SetElevationAt",
                               BindingFlags.Public | BindingFlags.Instance,
                               null, new[] { typeof(int), typeof(double) }, null)
                        ?? fl.GetType().GetMethod("SetPointElevationAt",
                               BindingFlags.Public | BindingFlags.Instance,
                               null, new[] { typeof(int), typeof(double) }, null);
            if (m == null) return;
            m.Invoke(fl, new object[] { idx, elev });
        }

        private static void BumpAllElevations(Autodesk.Civil.DatabaseServices.FeatureLine fl, double delta)
        {
            int count = GetPiCount(fl);
            for (int i = 0; i < count; i++)
            {
                // If GetElevationAt is missing, the loop stops on its first pass, before any
                // elevation is changed.
                MethodInfo get = fl.GetType().GetMethod("GetElevationAt",
                    BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int) }, null);
                if (get == null) break;
                double currentElev = (double)get.Invoke(fl, new object[] { i });
                SetElevationAtIndex(fl, i, currentElev + delta);
            }
        }

        /// <summary>
        /// Tries Create(name, siteId, styleId), then Create(siteId, name, styleId), and invokes
        /// whichever overload the loaded assembly exposes.
        /// </summary>
        private static ObjectId CreateFeatureLine(ObjectId siteId, string name, ObjectId styleId)
        {
            MethodInfo m1 = typeof(Autodesk.Civil.DatabaseServices.FeatureLine).GetMethod("Create",
                BindingFlags.Static | BindingFlags.Public,
                null, new[] { typeof(string), typeof(ObjectId), typeof(ObjectId) }, null);
            if (m1 != null) return (ObjectId)m1.Invoke(null, new object[] { name, siteId, styleId });

            MethodInfo m2 = typeof(Autodesk.Civil.DatabaseServices.FeatureLine).GetMethod("Create",
                BindingFlags.Static | BindingFlags.Public,
                null, new[] { typeof(ObjectId), typeof(string), typeof(ObjectId) }, null);
            if (m2 != null) return (ObjectId)m2.Invoke(null, new object[] { siteId, name, styleId });

            throw new Exception("FeatureLine.Create signature not found in this Civil 3D version.");
        }

        /// <summary>
        /// Returns the existing site whose name matches case-insensitively. Otherwise it creates
        /// the site through the first Site.Create overload that exists and succeeds; a blank name
        /// becomes "Site 1".
        /// </summary>
        private static ObjectId GetOrCreateSite(Transaction tr, Database db, string siteName)
        {
            if (string.IsNullOrWhiteSpace(siteName)) siteName = "Site 1";
            CivilDocument civDoc = CivilDocument.GetCivilDocument(db);

            foreach (ObjectId sid in civDoc.GetSiteIds())
            {
                Site site = tr.GetObject(sid, OpenMode.ForRead) as Site;
                if (site != null && string.Equals(site.Name, siteName, StringComparison.OrdinalIgnoreCase))
                    return sid;
            }

            Type[][] signatures = new Type[][]
            {
                new[] { civDoc.GetType(), typeof(string) },
                new[] { typeof(Database), typeof(string) }
            };

            foreach (var sig in signatures)
            {
                MethodInfo m = typeof(Site).GetMethod("Create",
                    BindingFlags.Static | BindingFlags.Public, null, sig, null);
                if (m == null) continue;

                // Passes db or civDoc to match the first parameter type of the overload found.
                object contextArg = sig[0] == typeof(Database) ? (object)db : civDoc;
                try
                {
                    return (ObjectId)m.Invoke(null, new[] { contextArg, siteName });
                }
                catch { continue; }
            }

            throw new Exception("Site.Create signature not found in this Civil 3D version.");
        }

        private static ObjectId GetFirstStyle(CivilDocument civDoc, string collName)
        {
            try
            {
                // Reads the style collection by property name from the Styles object, then takes
                // Count and index 0 dynamically. Any failure, or an empty collection, gives
                // ObjectId.Null.
                PropertyInfo coll = civDoc.Styles.GetType().GetProperty(collName);
                if (coll != null)
                {
                    dynamic c = coll.GetValue(civDoc.Styles);
                    if (c != null && c.Count > 0) return (ObjectId)c[0];
                }
            }
            catch { }
            return ObjectId.Null;
        }

        private static ObjectId ParseHandle(Database db, string hex)
        {
            // The handle string is read as hexadecimal, so "1A3" becomes handle 419.
            Autodesk.AutoCAD.DatabaseServices.Handle h =
                new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(hex, 16));
            // Passing false asks the database not to create an entry for an unknown handle.
            return db.GetObjectId(false, h, 0);
        }

        private static void EnsureLayer(Database db, Transaction tr, string name)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The table is opened for write only when the layer has to be added. The new layer
            // keeps default properties apart from its name.
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord { Name = name };
                lt.Add(ltr);
                // Registers the new record with the transaction, so it is committed or aborted
                // along with the caller's other changes.
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// <summary>
        /// Serializes the anonymous result objects, keeping their property names as written.
        /// </summary>
        private static string Ok(object data) => Newtonsoft.Json.JsonConvert.SerializeObject(data);
    }
}
