/*
 * Returns a JSON result listing the model-space entities near a picked point. The request is
 * parsed first, and a missing point returns an error result before the document is touched. Model
 * space is scanned under a document lock inside a read-only transaction, keeping every hit with
 * the area of its extents. The hits are then sorted by that area and capped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// select_at_point: a point-pick hit test in model space, no walk of any network. Every entity whose
    /// extents, grown by radius (default 1 drawing unit), hold point {x, y} is listed, smallest first (the
    /// most specific hit), up to maxResults (default 50).
    /// </summary>
    internal static class EntityProbe
    {
        public static string FindEntitiesAtPoint(Document doc, Database db, PipeRequest req)
        {
            // Data is used when present, otherwise RawJson is parsed. With neither, an empty
            // object is parsed, so the point check below returns the error result.
            var v = req.Data ?? JObject.Parse(req.RawJson ?? "{}");
            if (!(v["point"] is JObject pt) || pt["x"] == null || pt["y"] == null)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "point {x, y} is required." } });
            double x = pt["x"].Value<double>(), y = pt["y"].Value<double>();
            double radius = v["radius"]?.Value<double>() ?? 1.0;
            // A missing, zero or negative MaxResults falls back to 50.
            int max = req.MaxResults is int m && m > 0 ? m : 50;

            var hits = new List<(double Area, object Hit)>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    Extents3d ext;
                    // An entity whose extents cannot be computed is skipped instead of failing the
                    // whole scan.
                    try { ext = ent.GeometricExtents; } catch { continue; }
                    // For example, with extents (0,0) to (10,5) and radius 1, point (11,6) is kept
                    // but (11.5,2) is skipped.
                    if (x < ext.MinPoint.X - radius || x > ext.MaxPoint.X + radius || y < ext.MinPoint.Y - radius || y > ext.MaxPoint.Y + radius) continue;
                    // The area comes from the extents box, so a flat box (such as a horizontal or
                    // vertical line) has area 0 and sorts first. The name is null unless the
                    // entity has a string Name property.
                    hits.Add(((ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y), new
                    {
                        handle = ent.Handle.ToString(),
                        type = ent.GetType().Name,
                        layer = ent.Layer,
                        name = ent.GetType().GetProperty("Name")?.GetValue(ent, null) as string,
                    }));
                }
                tr.Commit();
            }

            // Sorting happens before Take, so the cap keeps the smallest hits.
            var entities = hits.OrderBy(h => h.Area).Take(max).Select(h => h.Hit).ToList();
            return JsonConvert.SerializeObject(new { success = true, action = "select_at_point", point = new { x, y }, radius, count = entities.Count, entities });
        }
    }
}
