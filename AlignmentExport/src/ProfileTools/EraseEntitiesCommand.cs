/*
 * Erases drawing entities named by hex handle strings in a JSON request, then reports which
 * handles were erased and which failed. Execute gets the handle list from ReadHandles and passes
 * each handle to TryErase inside one document lock and one transaction. A failed handle is
 * recorded and the loop moves on, so only an empty handle list produces an error response. After
 * the commit, the view is regenerated and the counts are serialized.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlignmentExport;

namespace ProfileTools;

internal static class EraseEntitiesCommand
{
    public static string Execute(Document doc, Database db, PipeRequest cmd)
    {
        // Already-parsed request data is used when present; otherwise the raw JSON is parsed, and
        // missing raw text is treated as an empty object.
        JObject parsed = cmd.Data ?? JObject.Parse(cmd.GetRawJson() ?? "{}");
        List<string> hexList = ReadHandles(parsed);
        if (hexList.Count == 0)
            return Error("handles[] required (hex strings).");

        List<string> erased = new List<string>();
        List<object> failures = new List<object>();

        using (doc.LockDocument())
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (string hex in hexList)
                {
                    if (TryErase(tr, db, hex))
                        erased.Add(hex);
                    else
                        failures.Add(new { handle = hex, error = "not found or not erasable" });
                }
                // The commit runs even when some or all handles failed, so every successful erase
                // is kept regardless of failures.
                tr.Commit();
            }
        }

        // The regen runs after the lock and transaction are released.
        ViewRegen.RegenIfNeeded(doc, cmd);

        return JsonConvert.SerializeObject(new
        {
            success = true,
            command = "erase_entities",
            erasedCount = erased.Count,
            erasedHandles = erased,
            failures = failures
        });
    }

    private static List<string> ReadHandles(JObject parsed)
    {
        List<string> list = new List<string>();
        // "eraseHandles" is used only when it is an array; otherwise "handles" is tried, and if
        // neither is an array the list is empty.
        JArray? eh = parsed["eraseHandles"] as JArray ?? parsed["handles"] as JArray;
        if (eh != null)
        {
            foreach (JToken t in eh)
            {
                // Tokens are converted with ToString and trimmed; blank entries are dropped but
                // duplicates are kept.
                string? hex = t?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(hex))
                    list.Add(hex);
            }
        }
        return list;
    }

    private static bool TryErase(Transaction tr, Database db, string hexHandle)
    {
        // For example, "2A3F" parses to 10815, but text with a "0x" prefix fails HexNumber parsing
        // and counts as a failure.
        if (!long.TryParse(hexHandle, NumberStyles.HexNumber, null, out long value))
            return false;

        ObjectId id;
        try
        {
            // Any exception from the handle lookup becomes a failure result rather than aborting
            // the batch.
            id = db.GetObjectId(false, new Handle(value), 0);
        }
        catch
        {
            return false;
        }

        if (!id.IsValid)
            return false;

        Entity? ent;
        try
        {
            // Objects that are not entities come back null from the cast, and open errors are
            // caught, so both count as failures.
            ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
        }
        catch
        {
            return false;
        }
        // An already-erased entity fails here, so a handle repeated in the list is reported once
        // as erased and then as a failure.
        if (ent == null || ent.IsErased)
            return false;

        ent.Erase();
        return true;
    }

    private static string Error(string message)
    {
        return JsonConvert.SerializeObject(new { success = false, error = message });
    }
}
