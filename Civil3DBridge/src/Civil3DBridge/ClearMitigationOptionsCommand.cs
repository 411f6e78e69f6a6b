/*
 * Goes through the options array once, resolving each option's marker handles in the drawing.
 * Objects of the option whose index equals chosenIndex are moved onto a green layer, which is
 * created the first time it is needed. Objects of every other option are erased. Run works inside
 * the caller's transaction and sends kept objects through MarkChosen, which calls EnsureLayer. It
 * returns a JSON summary with counts, and any exception becomes a JSON error instead of
 * propagating.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork;

public static class ClearMitigationOptionsCommand
{
    // Erases non-chosen option markers (their index doesn't match
    // chosenIndex) and moves the chosen one onto layer TT_CLASH_CHOSEN.
    public static string Run(Transaction tr, Database db, int chosenIndex, JArray options)
    {
        try
        {
            var removed = 0;
            var chosenObjects = 0;
            foreach (var optToken in options)
            {
                // Tokens that are not objects are skipped without counting anything.
                if (optToken is not JObject opt) continue;
                // An option without an index becomes -1, so its markers are erased unless
                // chosenIndex is also -1.
                var idx = opt["index"]?.Value<int>() ?? -1;
                // chosen option's marker objects (both the polyline and the
                // label) are moved to the chosen layer; every other option's
                // objects are erased.
                var handles = new List<string>();
                // show_mitigation_options writes them as entityHandle / labelHandle.
                var ptHandle = (opt["polyline_handle"] ?? opt["entityHandle"])?.Value<string>();
                var lblHandle = (opt["label_handle"] ?? opt["labelHandle"])?.Value<string>();
                if (!string.IsNullOrEmpty(ptHandle)) handles.Add(ptHandle);
                if (!string.IsNullOrEmpty(lblHandle)) handles.Add(lblHandle);

                foreach (var h in handles)
                {
                    // Handles are hex strings, for example "1A3F" parses to 6719; strings that do
                    // not parse are skipped.
                    if (!long.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var l)) continue;
                    // Handles with no object in this database are ignored rather than failing the
                    // whole run.
                    if (!db.TryGetObjectId(new Handle(l), out var id)) continue;
                    if (!id.IsValid) continue;
                    if (idx == chosenIndex)
                    {
                        MarkChosen(tr, db, id, "TT_CLASH_CHOSEN", 3); // green
                        // This counts resolved handles, even when MarkChosen returns early because
                        // the entity is already erased.
                        chosenObjects++;
                    }
                    else
                    {
                        // Erased objects are opened too, and the IsErased check keeps removed
                        // counting only new erasures.
                        var ent = tr.GetObject(id, OpenMode.ForWrite, true) as Entity;
                        if (ent != null && !ent.IsErased)
                        {
                            ent.Erase();
                            removed++;
                        }
                    }
                }
            }
            return JsonConvert.SerializeObject(new
            {
                success = true, chosenIndex, removed, chosenObjectsRecolored = chosenObjects,
                message = $"Removed {removed} option marker(s). " + $"Option {chosenIndex} retained on layer TT_CLASH_CHOSEN as audit trail."
            });
        }
        catch (System.Exception ex)
        {
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
        }
    }

    // move an existing entity onto the chosen marker layer.
    private static void MarkChosen(Transaction tr, Database db, ObjectId id, string chosenLayerName, int chosenColorIndex)
    {
        // This runs once per chosen object, and after the first call the layer exists, so Has
        // returns early.
        EnsureLayer(tr, db, chosenLayerName, chosenColorIndex);
        var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
        if (ent == null || ent.IsErased) return;
        ent.Layer = chosenLayerName;
    }

    private static void EnsureLayer(Transaction tr, Database db, string name, int colorIndex)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (lt.Has(name)) return;
        // The table is opened for write only when a layer actually has to be added.
        lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex) };
        lt.Add(rec);
        // Registering the record with the transaction ties its creation to the commit or abort of
        // that transaction.
        tr.AddNewlyCreatedDBObject(rec, true);
    }
}
