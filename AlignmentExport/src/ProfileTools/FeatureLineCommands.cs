/*
 * Handles feature-line requests against a Civil 3D drawing: it lists feature lines by site,
 * creates them from JSON points or from a lightweight polyline's vertices, and sets their
 * elevations from a surface, an array or one value. Each public command takes an open transaction,
 * the database and a request whose Data JSON holds its arguments, and returns a JSON string from
 * ToJson. Creation runs GetOrCreateSite, GetFirstStyleId and EnsureLayer, then
 * CreateFeatureLineObject, and adds points last. Most FeatureLine and Site calls are found by
 * reflection, which tries more than one name or signature and uses the first one found.
 */
using AlignmentExport;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Entity = Autodesk.Civil.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace ProfileTools
{
    internal static class FeatureLineCommands
    {
        // ── H.1  list ──────────────────────────────────────────────────────────

        public static string ListFeatureLines(Transaction a, Database b, PipeRequest c)
        {
            CivilDocument caseCivilDocument = CivilDocument.GetCivilDocument(b);
            var caseList = new List<object>();
            // The name filter is a case-sensitive substring match, while the site filter below is
            // a case-insensitive exact match.
            string caseName = c.Data?["name"]?.Value<string>();
            string caseSite = c.Data?["site"]?.Value<string>();
            foreach (ObjectId oid in caseCivilDocument.GetSiteIds())
            {
                // A failure while opening a site or reading its feature-line ids silently skips
                // that whole site.
                try
                {
                    var caseSite2 = (Site)(object)a.GetObject(oid, OpenMode.ForRead);
                    if (!string.IsNullOrWhiteSpace(caseSite) && !string.Equals(((Entity)caseSite2).Name, caseSite, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (ObjectId foid in caseSite2.GetFeatureLineIds())
                    {
                        // A failure here drops only this one feature line, so the list may be
                        // shorter than the drawing's real contents.
                        try
                        {
                            var caseFeatureLine = (FeatureLine)(object)a.GetObject(foid, OpenMode.ForRead);
                            if (!string.IsNullOrWhiteSpace(caseName) && !((Entity)caseFeatureLine).Name.Contains(caseName)) continue;
                            caseList.Add(new { name = ((Entity)caseFeatureLine).Name, handle = ((DBObject)caseFeatureLine).Handle.ToString(), site = ((Entity)caseSite2).Name, layer = ((Entity)caseFeatureLine).Layer, length = caseFeatureLine.Length2D });
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return ToJson(new { success = true, ftype = "list_feature_lines", count = caseList.Count, feaLines = caseList });
        }

        // ── H.2  create ────────────────────────────────────────────────────────

        public static string CreateFeatureLine(Transaction a, Database b, PipeRequest c)
        {
            // Missing values fall back to defaults, so a request with no Data still creates an
            // empty feature line in "Site 1".
            string caseName = c.Data?["name"]?.Value<string>() ?? "Feature Line",  caseSite = c.Data?["site"]?.Value<string>() ?? "Site 1",  caseLayer = c.Data?["layer"]?.Value<string>() ?? "C-TOPO-FEAT";
            // An existing site is matched by name, ignoring case, before any new site is created.
            ObjectId caseSiteId = GetOrCreateSite(a, b, caseSite);
            var caseSite2 = (Site)(object)a.GetObject(caseSiteId, OpenMode.ForRead);
            // This can be ObjectId.Null when no style is found, and it is passed on unchanged.
            ObjectId caseStyleId = GetFirstStyleId(CivilDocument.GetCivilDocument(b), "FeatureLineStyles");
            // The layer must exist before it is assigned to the new feature line a few lines
            // below.
            EnsureLayer(b, a, caseLayer);
            ObjectId caseFlId = CreateFeatureLineObject(caseSiteId, caseName, caseStyleId);
            var caseFeatureLine = (FeatureLine)(object)a.GetObject(caseFlId, OpenMode.ForWrite);
            ((Entity)caseFeatureLine).Layer = caseLayer;
            // This counts the points actually added and is reported as pointCount.
            int caseIndex = 0;
            if (c.Data?["points"] is JArray caseArray)
                foreach (JToken caseToken in caseArray)
                {
                    // A point with no x or y makes this cast throw, and any points added before it
                    // stay on the feature line.
                    double caseNum = (double)caseToken["x"];
                    double caseNum2 = (double)caseToken["y"];
                    // A point with no z is placed at elevation 0.0.
                    double caseNum3 = ((caseToken["z"] != null) ? ((double)caseToken["z"]) : 0.0);
                    AddPoint(caseFeatureLine, new Point3d(caseNum, caseNum2, caseNum3));
                    caseIndex++;
                }
            return ToJson(new { success = true, ftype = "create_feature_line", name = ((Entity)caseFeatureLine).Name, handle = ((DBObject)caseFeatureLine).Handle.ToString(), site = ((Entity)caseSite2).Name, layer = caseLayer, pointCount = caseIndex });
        }

        // ── H.3  create_from_polyline ──────────────────────────────────────────

        public static string CreateFeatureLineFromPolyline(Transaction a, Database b, PipeRequest c)
        {
            // The handle is required, but name, site and layer fall back to the same defaults as
            // plain creation.
            string caseHandle = c.Data?["polylineHandle"]?.Value<string>() ?? throw new Exception("'polylineHandle' is required.");
            string caseName = c.Data?["name"]?.Value<string>() ?? "Feature Line";
            string caseSite = c.Data?["site"]?.Value<string>() ?? "Site 1";
            string caseLayer = c.Data?["layer"]?.Value<string>() ?? "C-TOPO-FEAT";
            ObjectId caseSiteId = GetOrCreateSite(a, b, caseSite);
            var caseSite2 = (Site)(object)a.GetObject(caseSiteId, OpenMode.ForRead);
            ObjectId caseStyleId = GetFirstStyleId(CivilDocument.GetCivilDocument(b), "FeatureLineStyles");
            EnsureLayer(b, a, caseLayer);
            ObjectId causerEntityId = GetObjectIdFromHandle(b, caseHandle);
            // Only a lightweight Polyline is accepted, and this check runs before the feature line
            // is created, so a wrong handle leaves no empty feature line behind.
            if (!(a.GetObject(causerEntityId, OpenMode.ForRead) is Polyline)) throw new Exception("Handle " + caseHandle + " is not a Polyline.");
            ObjectId caseFlId = CreateFeatureLineObject(caseSiteId, caseName, caseStyleId);
            var caseFeatureLine = (FeatureLine)(object)a.GetObject(caseFlId, OpenMode.ForWrite);
            ((Entity)caseFeatureLine).Layer = caseLayer;
                        // The handle was checked above to refer to a lightweight Polyline.
                        if (a.GetObject(causerEntityId, OpenMode.ForRead) is Polyline poly)
            {
                // One point is added per vertex, in vertex order; only vertex positions are
                // passed, so arc bulges between vertices are not carried over.
                for (int caseIndex = 0; caseIndex < poly.NumberOfVertices; caseIndex++)
                {
                    AddPoint(caseFeatureLine, poly.GetPoint3dAt(caseIndex));
                }
            }
            // The reported length is the 2D plan length.
            return ToJson(new { success = true, ftype = "create_feature_line_from_polyline", name = ((Entity)caseFeatureLine).Name, handle = ((DBObject)caseFeatureLine).Handle.ToString(), site = ((Entity)caseSite2).Name, length = caseFeatureLine.Length2D });
        }

        // ── H.4  set_elevations ────────────────────────────────────────────────

        public static string SetFeatureLineElevations(Transaction a, Database b, PipeRequest c)
        {
            // A top-level request handle takes precedence over one in Data.
            string caseHandle = c.Handle ?? c.Data?["handle"]?.Value<string>() ?? throw new Exception("'handle' is required.");
            ObjectId caseEntityId = GetObjectIdFromHandle(b, caseHandle);
            // It is opened for write because every branch below changes elevations.
            FeatureLine caseFeatureLine = ((FeatureLine)(object)a.GetObject(caseEntityId, OpenMode.ForWrite)) ?? throw new Exception("Handle " + caseHandle + " is not a FeatureLine.");

            // A. Surface sample
            string caseSurface = c.Data?["surface"]?.Value<string>();
            // The three sources are tried in a fixed order: a surface name wins over an elevations
            // array, and an array wins over a single elevation.
            if (!string.IsNullOrWhiteSpace(caseSurface))
            {
                foreach (ObjectId csurfaceId in CivilApplication.ActiveDocument.GetSurfaceIds())
                {
                    var caseSurface2 = a.GetObject(csurfaceId, OpenMode.ForRead) as Surface;
                    // The first surface whose name matches, ignoring case, is used.
                    if (caseSurface2 != null && string.Equals(((Entity)caseSurface2).Name, caseSurface, StringComparison.OrdinalIgnoreCase))
                    {
                        double caseOffset = c.Data?["offset"]?.Value<double>() ?? 0.0;
                        caseFeatureLine.AssignElevationsFromSurface(csurfaceId, true);
                        // The offset is added after sampling; for example, a sampled elevation of
                        // 100.0 with offset -0.5 becomes 99.5.
                        if (caseOffset != 0.0) OffsetElevations(caseFeatureLine, caseOffset);
                        return ToJson(new { success = true, ftype = "set_feature_line_elevations", handle = caseHandle, surface = caseSurface, offset = caseOffset });
                    }
                }
                // A named surface that cannot be found throws here instead of falling through to
                // the other sources.
                throw new Exception("Surface '" + caseSurface + "' not found.");
            }

            // B. Explicit array
            JArray caseArray = (c.Data?["elevations"] as JArray);
            if (caseArray != null)
            {
                // Array entry i sets point i, so a shorter array leaves the remaining points
                // unchanged.
                for (int caseIndex = 0; caseIndex < caseArray.Count; caseIndex++)
                    SetPointElevation(caseFeatureLine, caseIndex, (double)caseArray[caseIndex]);
                // The count reports the array length, not the number of points that actually
                // changed.
                return ToJson(new { success = true, ftype = "set_feature_line_elevations", handle = caseHandle, count = caseArray.Count });
            }

            // C. Scalar
            double? caseScalar = c.Data?["elevation"]?.Value<double>() ?? throw new Exception("Provide 'surface', 'elevations' array, or single 'elevation'.");
            // If the point count cannot be found, it is 0, no point changes, and success is still
            // reported.
            int caseCount = GetPointCount(caseFeatureLine);
            for (int caseIndex = 0; caseIndex < caseCount; caseIndex++)
                SetPointElevation(caseFeatureLine, caseIndex, caseScalar.Value);
            return ToJson(new { success = true, ftype = "set_feature_line_elevations", handle = caseHandle, elevation = caseScalar.Value, count = caseCount });
        }

        /// <summary>
        /// Appends a point by calling AddPI(Point3d) if it exists, or else InsertPI(int, Point3d)
        /// at the current point count; with 3 points, the new one is inserted at index 3, the end.
        /// </summary>
        private static void AddPoint(FeatureLine a, Point3d b)
        {
            System.Reflection.MethodInfo caseAddPi = ((object)a).GetType().GetMethod("AddPI", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(Point3d) }, null);
            if (caseAddPi != null) { caseAddPi.Invoke(a, new object[] { b }); return; }
            var caseInsertPi = ((object)a).GetType().GetMethod("InsertPI", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(int), typeof(Point3d) }, null);
            if (caseInsertPi != null) { int caseCount = GetPointCount(a); caseInsertPi.Invoke(a, new object[] { caseCount, b }); return; }
            // Throws when neither method exists, ending the calling command.
            throw new Exception("No suitable AddPI/InsertPI method found.");
        }

        /// <summary>
        /// Finds the point count from a PICount or PointCount property, or else from the Count of
        /// what GetPoints returns for the enum value named PIPoint; any exception gives 0.
        /// </summary>
        private static int GetPointCount(FeatureLine a)
        {
            try
            {
                System.Reflection.PropertyInfo caseProp = ((object)a).GetType().GetProperty("PICount") ?? ((object)a).GetType().GetProperty("PointCount");
                if (caseProp != null) return (int)caseProp.GetValue(a);
                System.Reflection.MethodInfo caseMi = ((object)a).GetType().GetMethod("GetPoints");
                // The enum value is parsed by name from the type of GetPoints' first parameter, so
                // no enum type is named at compile time.
                if (caseMi != null) { object caseEnum = Enum.Parse(caseMi.GetParameters()[0].ParameterType, "PIPoint"); object pts = caseMi.Invoke(a, new object[] { caseEnum }); if (pts != null) return (int)pts.GetType().GetProperty("Count").GetValue(pts); }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Sets one point's elevation through SetElevationAt or SetPointElevationAt, both taking
        /// (int, double).
        /// </summary>
        private static void SetPointElevation(FeatureLine a, int b, double c)
        {
            var caseSetPi1 = ((((object)a).GetType().GetMethod("SetElevationAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(int), typeof(double) }, null)) ?? ((object)a).GetType().GetMethod("SetPointElevationAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(int), typeof(double) }, null));
            // When neither method exists, this returns without changing anything or reporting it.
            if (caseSetPi1 == null) return;
            caseSetPi1.Invoke(a, new object[] { b, c });
        }

        /// <summary>
        /// Shifts every point by the same amount by reading each elevation with GetElevationAt and
        /// writing back the value plus the offset.
        /// </summary>
        private static void OffsetElevations(FeatureLine a, double b)
        {
            int caseCount = GetPointCount(a);
            for (int caseIndex = 0; caseIndex < caseCount; caseIndex++)
            {
                System.Reflection.MethodInfo caseGetElev = ((object)a).GetType().GetMethod("GetElevationAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(int) }, null);
                // Without a getter the loop stops, so elevations keep their sampled values.
                if (caseGetElev == null) break;
                double caseNum = (double)caseGetElev.Invoke(a, new object[] { caseIndex });
                SetPointElevation(a, caseIndex, caseNum + b);
            }
        }

        /// <summary>
        /// Calls FeatureLine.Create with either (name, siteId, styleId) or (siteId, name, styleId),
        /// reordering the arguments to match whichever form is found.
        /// </summary>
        private static ObjectId CreateFeatureLineObject(ObjectId a, string b, ObjectId c)
        {
            var caseMi = typeof(FeatureLine).GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new[] { typeof(string), typeof(ObjectId), typeof(ObjectId) }, null);
            if (caseMi != null) return (ObjectId)caseMi.Invoke(null, new object[] { b, a, c });
            var caseMi2 = typeof(FeatureLine).GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new[] { typeof(ObjectId), typeof(string), typeof(ObjectId) }, null);
            if (caseMi2 != null) return (ObjectId)caseMi2.Invoke(null, new object[] { a, b, c });
            throw new Exception("FeatureLine.Create signature not found in this Civil 3D version.");
        }

        /// <summary>
        /// Returns the id of the site whose name matches ignoring case, or creates one through
        /// Site.Create.
        /// </summary>
        private static ObjectId GetOrCreateSite(Transaction a, Database b, string c)
        {
            // A blank name is replaced with "Site 1" before matching or creating.
            if (string.IsNullOrWhiteSpace(c)) c = "Site 1";
            CivilDocument caseCivilDocument = CivilDocument.GetCivilDocument(b);
            foreach (ObjectId caseSiteId in caseCivilDocument.GetSiteIds())
            {
                var caseSite = a.GetObject(caseSiteId, OpenMode.ForRead) as Site;
                if (caseSite != null && string.Equals(((Entity)caseSite).Name, c, StringComparison.OrdinalIgnoreCase)) return caseSiteId;
            }
            // Two Create signatures are tried in turn: one taking the civil document's runtime
            // type and one taking the Database, each with the name.
            foreach (Type[] casePair in new Type[][] { new Type[2] { ((object)caseCivilDocument).GetType(), typeof(string) }, new Type[2] { typeof(Database), typeof(string) } })
            {
                var caseMi = typeof(Site).GetMethod("Create", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, casePair, null);
                if (!(caseMi == null))
                {
                    // The first argument is chosen to match the parameter type of the signature
                    // being tried.
                    object caseArg = ((casePair[0] == typeof(Database)) ? ((object)b) : ((object)caseCivilDocument));
                    // An exception from one signature is swallowed so the next can be tried; if
                    // both fail, the throw below is reached.
                    try { return (ObjectId)caseMi.Invoke(null, new object[] { caseArg, c }); }
                    catch { }
                }
            }
            throw new Exception("Site.Create signature not found in this Civil 3D version.");
        }

        /// <summary>
        /// Reads the style collection named by b from the document's Styles through reflection and
        /// returns its first entry.
        /// </summary>
        private static ObjectId GetFirstStyleId(CivilDocument a, string b)
        {
            try
            {
                var caseProp = ((object)a.Styles).GetType().GetProperty(b);
                if (caseProp != null)
                {
                    dynamic caseVal = caseProp.GetValue(a.Styles);
                    // dynamic is used for Count and the indexer because the collection's type is
                    // only known at run time.
                    if (caseVal != null && caseVal.Count > 0) return (ObjectId)caseVal[0];
                }
            }
            catch { }
            // ObjectId.Null is returned for a missing property, an empty collection or any error.
            return ObjectId.Null;
        }

        /// <summary>
        /// The handle is parsed as hexadecimal, so "2A3" becomes 675; false means no object is
        /// created when the handle is unknown, and text that is not hex makes Convert throw.
        /// </summary>
        private static ObjectId GetObjectIdFromHandle(Database a, string b) => a.GetObjectId(false, new Handle(Convert.ToInt64(b, 16)), 0);

        /// <summary>
        /// Opens the layer table for read and upgrades it only when the layer is missing; the new
        /// layer gets default properties apart from its name.
        /// </summary>
        private static void EnsureLayer(Database a, Transaction b, string c)
        {
            var caseLt = (LayerTable)b.GetObject(a.LayerTableId, OpenMode.ForRead);
            if (!((SymbolTable)caseLt).Has(c))
            {
                ((DBObject)caseLt).UpgradeOpen();
                var caseLtr = new LayerTableRecord { Name = c };
                ((SymbolTable)caseLt).Add(caseLtr);
                // Registering the record with the transaction means it is committed or rolled back
                // along with the rest of the command.
                b.AddNewlyCreatedDBObject((DBObject)caseLtr, true);
            }
        }

        /// <summary>
        /// Uses default serializer settings, so the anonymous objects' property names appear
        /// exactly as written.
        /// </summary>
        private static string ToJson(object a)
        {
            return JsonConvert.SerializeObject(a);
        }
    }
}
