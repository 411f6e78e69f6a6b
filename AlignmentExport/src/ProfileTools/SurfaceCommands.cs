/*
 * Runs surface commands on a Civil 3D drawing. Each public method reads its inputs from a
 * PipeRequest, works on objects opened through the caller's transaction, and returns a JSON string
 * built by ToJson with success set to true. Missing input and failed lookups throw exceptions,
 * while read errors on single items are swallowed or recorded in the reply. Surfaces are found by
 * name through FindSurfaceId. Creation and statistics members of the Civil API are reached through
 * reflection, so a missing overload or property falls back to another path or to default values.
 * None of the methods commits the transaction, so changes persist only if the caller commits it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AlignmentExport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace ProfileTools
{
    internal static class SurfaceCommands
    {
        /// <summary>
        /// Lists every id the civil document reports as a surface, with name, handle, runtime class
        /// name and description for each.
        /// </summary>
        public static string ListSurfaces(Transaction transaction, Database database, PipeRequest request)
        {
            CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
            List<object> surfaces = new List<object>();
            foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
            {
                // A surface that fails to open or read is skipped silently, so count reflects only
                // the entries listed and can be lower than the number of ids enumerated.
                try
                {
                    Surface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as Surface;
                    // An id that does not open as a Surface is skipped the same way.
                    if (surface == null) { continue; }
                    surfaces.Add(new
                    {
                        name = surface.Name,
                        handle = surface.Handle.ToString(),
                        type = surface.GetType().Name,
                        description = surface.Description
                    });
                }
                catch
                {
                }
            }
            return ToJson(new
            {
                success = true,
                operation = "list_surfaces",
                count = surfaces.Count,
                surfaces = surfaces
            });
        }

        /// <summary>
        /// Samples elevations on a named TIN surface at one or more XY positions.
        /// </summary>
        public static string GetSurfaceElevation(Transaction transaction, Database database, PipeRequest request)
        {
            ObjectId surfaceId = FindSurfaceId(transaction, database, request.SurfaceName);
            if (surfaceId.IsNull) { throw new Exception("Surface '" + request.SurfaceName + "' not found."); }
            // A surface that exists but is not a TinSurface fails here with its own message rather
            // than as not found.
            TinSurface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as TinSurface
                ?? throw new Exception("Surface '" + request.SurfaceName + "' is not a TIN surface.");
            // A 'points' array takes priority; the single 'x'/'y' pair is read only when the array
            // is missing or empty, and 'y' is read whenever 'x' is present.
            List<Point2d> points = ParsePoints(request.Data?["points"] as JArray);
            if (points.Count == 0)
            {
                if (request.Data?["x"] != null)
                {
                    points.Add(new Point2d(
                        request.Data["x"].Value<double>(),
                        request.Data["y"].Value<double>()));
                }
            }
            if (points.Count == 0) { throw new Exception("Provide 'points' array or 'x'/'y'."); }
            List<object> results = new List<object>();
            foreach (Point2d point in points)
            {
                double elevation = double.NaN;
                string error = null;
                // Each point is sampled on its own, so a point whose lookup throws records the
                // exception message and the loop goes on to the next point.
                try
                {
                    elevation = surface.FindElevationAtXY(point.X, point.Y);
                }
                catch (Exception ex) { error = ex.Message; }
                // A failed point is reported with a null elevation plus the error text; a
                // successful one carries only x, y and elevation, e.g. {x:10, y:20,
                // elevation:101.5}.
                results.Add(error != null ? (object)new { x = point.X, y = point.Y, elevation = (double?)null, error = error }
                                : (object)new { x = point.X, y = point.Y, elevation = elevation });
            }
            return ToJson(new
            {
                success = true,
                operation = "get_surface_elevation",
                surface = request.SurfaceName,
                results = results
            });
        }

        /// <summary>
        /// Reports the elevation range, the point count and, for TIN surfaces, the triangle count.
        /// </summary>
        public static string GetSurfaceStats(Transaction transaction, Database database, PipeRequest request)
        {
            ObjectId surfaceId = FindSurfaceId(transaction, database, request.SurfaceName);
            if (surfaceId.IsNull) { throw new Exception("Surface '" + request.SurfaceName + "' not found."); }
            Surface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as Surface;
            TinSurface tinSurface = surface as TinSurface;
            // These defaults are what the reply carries when a statistic cannot be read, so 0 or
            // null may mean unavailable.
            double minElevation = 0, maxElevation = 0;
            long pointsCount = 0;
            int? trianglesCount = null;
            try
            {
                // General properties are read through reflection and dynamic so that missing members do not
                // break the command. Each value falls back to 0 or null independently.
                MethodInfo statisticsProperty = surface.GetType().GetMethod("GetGeneralProperties", Type.EmptyTypes);
                if (statisticsProperty != null)
                {
                    object statistics = statisticsProperty.Invoke(surface, null);
                    try { minElevation = ((dynamic)statistics).MinimumElevation; } catch { }
                    try { maxElevation = ((dynamic)statistics).MaximumElevation; } catch { }
                    try { pointsCount = ((dynamic)statistics).NumberOfPoints; } catch { }
                }
                // Triangles are counted only for TIN surfaces, otherwise triangles_count stays
                // null; an exception from the Invoke above also skips this line, since both share
                // the outer catch.
                if (tinSurface != null) { trianglesCount = tinSurface.Triangles.Count; }
            }
            catch { }
            // average_elevation is the midpoint of the minimum and maximum, not a mean over the
            // points: a minimum of 100 and a maximum of 120 give 110.
            return ToJson(new
            {
                success = true,
                operation = "get_surface_stats",
                name = surface.Name,
                description = surface.Description,
                minimum_elevation = minElevation,
                maximum_elevation = maxElevation,
                average_elevation = (minElevation + maxElevation) / 2.0,
                points_count = pointsCount,
                triangles_count = trianglesCount
            });
        }

        /// <summary>
        /// Creates a TIN surface on a layer, optionally sets its description, and seeds it with
        /// vertices from Data's 'points' array.
        /// </summary>
        public static string CreateTinSurface(Transaction transaction, Database database, PipeRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.SurfaceName)) { throw new Exception("'surfaceName' is required."); }
            // LayerFilter supplies the target layer name here, defaulting to "C-TOPO"; the layer
            // is made to exist before the surface so the Layer assignment below names a real
            // layer.
            string layerName = request.LayerFilter ?? "C-TOPO";
            EnsureLayer(database, transaction, layerName);

            ObjectId surfaceId = ObjectId.Null;
            try
            {
                // The Create(Database, string) overload is tried first; if that overload is
                // missing or throws, surfaceId stays null and the code falls through to
                // Create(string).
                MethodInfo createMethod = typeof(TinSurface).GetMethod("Create",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Database), typeof(string) }, null);
                if (createMethod != null) { surfaceId = (ObjectId)createMethod.Invoke(null, new object[] { database, request.SurfaceName }); }
            }
            catch { }
            if (surfaceId.IsNull)
            {
                // Unlike the first attempt, exceptions from this overload are not caught and reach
                // the caller.
                MethodInfo fallbackCreateMethod = typeof(TinSurface).GetMethod("Create",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(string) }, null);
                if (fallbackCreateMethod != null) { surfaceId = (ObjectId)fallbackCreateMethod.Invoke(null, new object[] { request.SurfaceName }); }
            }
            if (surfaceId.IsNull) { throw new Exception("TinSurface.Create not found in this Civil 3D version."); }
            // Opened for write because the layer, the description and the vertices are changed
            // below.
            TinSurface tinSurface = (TinSurface)transaction.GetObject(surfaceId, OpenMode.ForWrite);
            tinSurface.Layer = layerName;
            if (!string.IsNullOrWhiteSpace(request.SurfaceDescription)) { tinSurface.Description = request.SurfaceDescription; }

            int verticesAdded = 0;
            JArray pointsArray = request.Data?["points"] as JArray;
            if (pointsArray != null)
            {
                List<Point3d> vertices = new List<Point3d>();
                foreach (JToken token in pointsArray)
                {
                    // Z comes from 'z', else 'elevation', else 0: {x:1, y:2, elevation:50} gives
                    // (1, 2, 50) and {x:1, y:2} gives (1, 2, 0). Every entry is read for 'x' and
                    // 'y'.
                    vertices.Add(new Point3d(
                        (double)token["x"],
                        (double)token["y"],
                        token["z"] != null ? (double)token["z"]
                            : token["elevation"] != null ? (double)token["elevation"] : 0));
                }
                // An empty array adds nothing, and vertices_added stays 0.
                if (vertices.Count > 0)
                {
                    tinSurface.AddVertices(new Point3dCollection(vertices.ToArray()));
                    verticesAdded = vertices.Count;
                }
            }
            return ToJson(new
            {
                success = true,
                operation = "create_tin_surface",
                name = tinSurface.Name,
                handle = tinSurface.Handle.ToString(),
                layer = layerName,
                vertices_added = verticesAdded
            });
        }

        /// <summary>
        /// Adds the entities named by hexadecimal handles to a named TIN surface as standard
        /// breaklines under one breakline definition.
        /// </summary>
        public static string AddSurfaceBreaklines(Transaction transaction, Database database, PipeRequest request)
        {
            ObjectId surfaceId = FindSurfaceId(transaction, database, request.SurfaceName);
            if (surfaceId.IsNull) { throw new Exception("TIN surface '" + request.SurfaceName + "' not found."); }
            TinSurface surface = (TinSurface)transaction.GetObject(surfaceId, OpenMode.ForWrite);
            // Handles come from Data's 'handles' array when present, otherwise from
            // request.Handles.
            string[] handles = (request.Data?["handles"] as JArray)?.ToObject<string[]>() ?? request.Handles;
            if (handles == null || handles.Length == 0)
            {
                throw new Exception("'handles' array of polyline entity handles is required.");
            }
            // The definition name defaults to "Breaklines" when Data has no 'name'.
            string definitionName = request.Data?["name"]?.Value<string>() ?? "Breaklines";
            ObjectIdCollection entityIds = new ObjectIdCollection();
            foreach (string handle in handles)
            {
                // A handle that fails to parse or resolve is dropped silently, so breaklines_added
                // counts only resolved ids: three handles with one unparseable give 2.
                try { entityIds.Add(GetObjectIdFromHandle(database, handle)); } catch { }
            }
            SurfaceDefinitionBreaklines breaklines = surface.BreaklinesDefinition;
            // Called through reflection, so the enum type of the third parameter is read from the
            // method signature and parsed from the name "Standard" instead of being named in code.
            MethodInfo addMethod = breaklines.GetType().GetMethod("AddStandardBreaklines",
                BindingFlags.Instance | BindingFlags.Public);
            if (addMethod == null) { throw new Exception("AddStandardBreaklines not available."); }
            object breaklineType = Enum.Parse(addMethod.GetParameters()[2].ParameterType, "Standard");
            // Reflection wraps failures in TargetInvocationException; rethrowing the inner
            // exception passes the API's own error message to the caller.
            try { addMethod.Invoke(breaklines, new object[] { entityIds, definitionName, breaklineType, 0.0, 0.0 }); }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
            return ToJson(new
            {
                success = true,
                operation = "add_surface_breaklines",
                surface = surface.Name,
                breakline_definition = definitionName,
                breaklines_added = entityIds.Count
            });
        }

        /// <summary>
        /// Builds a TIN volume surface from a base surface and a comparison surface, then reports
        /// cut, fill and net volumes.
        /// </summary>
        public static string ComputeVolumeBetweenSurfaces(Transaction transaction, Database database, PipeRequest request)
        {
            // The base name falls back to request.SurfaceName when Data has no 'baseSurface';
            // 'compSurface' has no fallback.
            string baseName = request.Data?["baseSurface"]?.Value<string>() ?? request.SurfaceName;
            string comparisonName = request.Data?["compSurface"]?.Value<string>()
                ?? throw new Exception("'compSurface' name is required.");
            ObjectId baseId = FindSurfaceId(transaction, database, baseName);
            ObjectId comparisonId = FindSurfaceId(transaction, database, comparisonName);
            if (baseId.IsNull) { throw new Exception("Base surface '" + baseName + "' not found."); }
            if (comparisonId.IsNull) { throw new Exception("Comparison surface '" + comparisonName + "' not found."); }
            // The default name joins both inputs: base "EG" and comparison "FG" give
            // "Vol_EG_vs_FG".
            string volumeName = request.Data?["volumeSurfaceName"]?.Value<string>() ?? "Vol_" + baseName + "_vs_" + comparisonName;

            ObjectId volumeId = ObjectId.Null;
            // Overloads are tried in this order, the one taking a Database first.
            Type[][] signatures = new Type[][]
            {
                new Type[] { typeof(Database), typeof(string), typeof(ObjectId), typeof(ObjectId) },
                new Type[] { typeof(string), typeof(ObjectId), typeof(ObjectId) }
            };
            foreach (Type[] signature in signatures)
            {
                MethodInfo createMethod = typeof(TinVolumeSurface).GetMethod("Create",
                    BindingFlags.Public | BindingFlags.Static, null, signature, null);
                if (createMethod == null) { continue; }
                object[] arguments = signature.Length == 4
                    ? new object[] { database, volumeName, baseId, comparisonId }
                    : new object[] { volumeName, baseId, comparisonId };
                // An overload that throws sends the loop on to the next signature; the first one
                // that returns without throwing ends the loop.
                try { volumeId = (ObjectId)createMethod.Invoke(null, arguments); }
                catch { continue; }
                break;
            }
            if (volumeId.IsNull) { throw new Exception("TinVolumeSurface.Create not available in this Civil 3D version."); }
            TinVolumeSurface volumeSurface = (TinVolumeSurface)transaction.GetObject(volumeId, OpenMode.ForRead);
            double cut = 0, fill = 0, net = 0;
            try
            {
                // Volume figures come from GetVolumeProperties when it exists, otherwise
                // from Statistics. Any member that cannot be read stays 0, so a 0 in the reply may
                // mean "unavailable".
                MethodInfo propertiesMethod = volumeSurface.GetType().GetMethod("GetVolumeProperties", Type.EmptyTypes);
                if (propertiesMethod != null)
                {
                    object properties = propertiesMethod.Invoke(volumeSurface, null);
                    try { cut = ((dynamic)properties).UnadjustedCutVolume; } catch { }
                    try { fill = ((dynamic)properties).UnadjustedFillVolume; } catch { }
                    try { net = ((dynamic)properties).UnadjustedNetVolume; } catch { }
                }
                else
                {
                    PropertyInfo statisticsProperty = volumeSurface.GetType().GetProperty("Statistics");
                    if (statisticsProperty != null)
                    {
                        object statistics = statisticsProperty.GetValue(volumeSurface);
                        try { cut = ((dynamic)statistics).Cut; } catch { }
                        try { fill = ((dynamic)statistics).Fill; } catch { }
                        // Net is derived here as fill minus cut: a fill of 500 and a cut of 200
                        // give 300, and if both reads fail net stays 0.
                        net = fill - cut;
                    }
                }
            }
            catch { }
            // Volumes are passed through without unit conversion, which is why the reply labels
            // them as cubic drawing units.
            return ToJson(new
            {
                success = true,
                operation = "compute_volume_between_surfaces",
                base_surface = baseName,
                comparison_surface = comparisonName,
                volume_surface_name = volumeName,
                volume_surface_handle = volumeSurface.Handle.ToString(),
                cut_volume = cut,
                fill_volume = fill,
                net_volume = net,
                units = "cubic drawing units"
            });
        }

        /// <summary>
        /// Returns the id of the first surface whose name matches case-insensitively, so "eg"
        /// matches "EG"; otherwise it returns ObjectId.Null.
        /// </summary>
        internal static ObjectId FindSurfaceId(Transaction transaction, Database database, string name)
        {
            // A blank name returns Null without touching the database, and callers report it as
            // not found.
            if (string.IsNullOrWhiteSpace(name)) { return ObjectId.Null; }
            // Any exception during enumeration also yields Null, so a read failure reaches callers
            // as a not-found result.
            try
            {
                CivilDocument civilDocument = CivilDocument.GetCivilDocument(database);
                foreach (ObjectId surfaceId in civilDocument.GetSurfaceIds())
                {
                    Surface surface = transaction.GetObject(surfaceId, OpenMode.ForRead) as Surface;
                    if (surface != null && string.Equals(surface.Name, name,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return surfaceId;
                    }
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Converts an array of {x, y} objects to 2D points. A null array yields an empty list,
        /// which callers treat as no points given.
        /// </summary>
        private static List<Point2d> ParsePoints(JArray array)
        {
            List<Point2d> points = new List<Point2d>();
            if (array == null) { return points; }
            foreach (JToken token in array)
            {
                points.Add(new Point2d((double)token["x"], (double)token["y"]));
            }
            return points;
        }

        private static ObjectId GetObjectIdFromHandle(Database database, string handleText)
        {
            // The text is parsed as hexadecimal, so "2A" becomes handle 42; malformed text throws
            // from Convert.ToInt64, and AddSurfaceBreaklines drops that handle.
            Handle handle = new Handle(Convert.ToInt64(handleText, 16));
            // The false argument asks the database not to create an id for a handle it does not
            // hold.
            return database.GetObjectId(false, handle, 0);
        }

        /// <summary>
        /// Adds a layer with default properties only when the name is missing; an existing layer is
        /// left as it is.
        /// </summary>
        private static void EnsureLayer(Database database, Transaction transaction, string layerName)
        {
            LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (!layerTable.Has(layerName))
            {
                // The table is opened for read and upgraded to write only when a record has to be
                // added.
                layerTable.UpgradeOpen();
                LayerTableRecord layer = new LayerTableRecord { Name = layerName };
                layerTable.Add(layer);
                // Registering the new record with the transaction ties it to that transaction's
                // commit or abort.
                transaction.AddNewlyCreatedDBObject(layer, true);
            }
        }

        /// <summary>
        /// Serializes with Json.NET default settings, so reply keys are the anonymous member names
        /// as written, such as points_count.
        /// </summary>
        private static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
