/*
 * Erases drawing entities named by hex handle strings, all in one transaction. EraseEntities reads
 * the handle list through ParseHandles. It tries each handle with TryErase and records every
 * handle that fails instead of stopping. It commits whatever succeeded, refreshes the graphics and
 * reports the erased handles alongside the per-handle errors. The result is success=true whenever
 * at least one handle was supplied, even if none of them could be erased.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    internal static class IntersectionCurbReturnPlaceCommand
    {
        public static string EraseEntities(Document doc, Database db, PipeRequest req)
        {
            // When the request has no parsed data, the raw JSON is parsed instead, and a missing
            // body becomes an empty object that yields no handles.
            var data = req.Data ?? Newtonsoft.Json.Linq.JObject.Parse(req.RawJson ?? "{}");
            var handles = ParseHandles(data);
            if (handles.Count == 0)
                return Err("handles[] required (hex strings).");

            var erased = new List<string>();
            var errors = new List<object>();
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Each handle is attempted on its own, so one bad handle does not stop the rest
                // from being erased.
                foreach (var h in handles)
                {
                    if (TryErase(tr, db, h))
                        erased.Add(h);
                    else
                        errors.Add(new { handle = h, error = "not found or not erasable" });
                }
                // The commit happens even when some handles failed, so partial erasures always
                // persist.
                tr.Commit();
            }

            GraphicsRefresh.AfterEntityEdit(doc, req);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "erase_entities",
                erased = erased.Count,
                handles = erased,
                errors
            });
        }

        /// <summary>
        /// eraseHandles takes priority, and handles is used only when eraseHandles is absent or is
        /// not an array. Blank entries are dropped and duplicates are kept; a repeated handle is
        /// reported as an error on its second pass, because the entity is already erased by then.
        /// </summary>
        private static List<string> ParseHandles(Newtonsoft.Json.Linq.JObject data)
        {
            var list = new List<string>();
            var arr = data["eraseHandles"] as Newtonsoft.Json.Linq.JArray
                      ?? data["handles"] as Newtonsoft.Json.Linq.JArray;
            if (arr != null)
            {
                foreach (var tok in arr)
                {
                    var h = tok?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(h)) list.Add(h);
                }
            }
            return list;
        }

        private static bool TryErase(Transaction tr, Database db, string handleHex)
        {
            // The handle is parsed as hexadecimal, so "2A3" becomes 675. Text that is not hex is
            // reported as not found.
            if (!long.TryParse(handleHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hv))
                return false;
            ObjectId id;
            try
            {
                // Any exception from the handle lookup is treated as a missing object rather than
                // allowed to abort the whole batch.
                id = db.GetObjectId(false, new Handle(hv), 0);
            }
            catch
            {
                return false;
            }
            if (!id.IsValid) return false;
            try
            {
                // Objects that are not entities, such as dictionaries or table records, are
                // refused and count as errors.
                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                if (ent == null || ent.IsErased) return false;
                ent.Erase();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The error shape here is a single error string, unlike the errors array used by the other
        /// commands.
        /// </summary>
        private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, error = msg });
    }
}
