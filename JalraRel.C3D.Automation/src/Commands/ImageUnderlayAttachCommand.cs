/*
 * Attaches a raster image to model space so that it covers a given view rectangle, rotated by the
 * view twist. Run first validates the image path and the viewExtents object. It then works out the
 * image's lower-left corner and its two edge vectors from the centre, size and twist. Inside one
 * locked transaction it registers a uniquely named image definition, makes sure the target layer
 * exists, appends the image and links it to its definition. Every outcome is returned as a JSON
 * string, and failures go through Err as success=false with an errors array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Attach a model-space image underlay (raster screenshot) bound to real view extents (overlay_attach).
    /// </summary>
    internal static class ImageUnderlayAttachCommand
    {
        public static string Run(Document doc, Database db, PipeRequest req)
        {
            if (doc == null) return Err("No active document.");
            var data = req.Data;
            var imagePath = data?["imagePath"]?.ToString();
            if (string.IsNullOrWhiteSpace(imagePath))
                return Err("imagePath is required.");
            if (!File.Exists(imagePath))
                return Err("imagePath not found: " + imagePath);

            // viewExtents must be present, but only when it is a JSON object are its fields read;
            // any other token leaves every value at 0, which the positive-size check below then
            // rejects.
            var extToken = data?["viewExtents"];
            if (extToken == null)
                return Err("viewExtents is required (use the block returned by viewport_capture).");

            double cx, cy, w, h, twist;
            try
            {
                var extObj = extToken as JObject;
                cx = (extToken as JObject)?.Value<double>("centerX") ?? 0;
                cy = extObj?.Value<double>("centerY") ?? 0;
                w = extObj?.Value<double>("widthModel") ?? 0;
                h = extObj?.Value<double>("heightModel") ?? 0;
                twist = extObj?.Value<double>("viewTwistDeg") ?? 0;
            }
            catch (Exception ex)
            {
                // A field whose value cannot be converted to double throws here and is turned into
                // a JSON error instead of escaping the command.
                return Err("Could not parse viewExtents fields: " + ex.Message);
            }
            if (w <= 0 || h <= 0)
                return Err($"viewExtents.widthModel and heightModel must be positive (got {w} × {h}).");

            var layer = data?["layer"]?.ToString();
            if (string.IsNullOrWhiteSpace(layer))
                layer = "PELVOVEL-UNDERLAY";

            // uX runs along the image width and uY along its height, both turned by the twist. For
            // example, width 20, height 10 and twist 90 give uX=(0,20) and uY=(-10,0).
            var twistRad = twist * Math.PI / 180.0;
            var cos = Math.Cos(twistRad);
            var sin = Math.Sin(twistRad);
            var uX = new Vector3d(w * cos, w * sin, 0);
            var uY = new Vector3d(-h * sin, h * cos, 0);
            // The origin is the centre moved back by half of each edge vector. With centre
            // (100,50), size 20×10 and twist 0 this gives (90,45); with twist 90 it gives
            // (105,40).
            var origin = new Point3d(
                cx - 0.5 * uX.X - 0.5 * uY.X,
                cy - 0.5 * uX.Y - 0.5 * uY.Y,
                0.0);

            // The GUID in "N" format adds 32 hex digits, so attaching the same file again gets a
            // new dictionary key instead of meeting an existing entry.
            var defName = $"PELVOVEL_{Path.GetFileNameWithoutExtension(imagePath).Replace(" ", "_")}_{Guid.NewGuid():N}";

            try
            {
                // The document lock is held for the whole transaction, because the database is
                // written from a request rather than from an interactive command.
                using (var doc_lock = doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // A drawing with no image dictionary yet reports ObjectId.Null, so the
                    // dictionary is created on the first attach.
                    var dictId = RasterImageDef.GetImageDictionary(db);
                    var imageDict = dictId == ObjectId.Null
                        ? RasterImageDef.CreateImageDictionary(db)
                        : dictId;

                    var nod = (DBDictionary)tr.GetObject(imageDict, OpenMode.ForWrite);
                    var def = new RasterImageDef { SourceFileName = imagePath };
                    // Load reads the image file, so a file that exists but cannot be read as an
                    // image fails here and ends in the catch below, before anything is committed.
                    def.Load();
                    var defId = nod.SetAt(defName, def);
                    tr.AddNewlyCreatedDBObject(def, true);

                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    // The layer is created only when missing; an existing layer is used with its
                    // current settings.
                    if (!lt.Has(layer))
                    {
                        lt.UpgradeOpen();
                        var ltr = new LayerTableRecord { Name = layer };
                        lt.Add(ltr);
                        tr.AddNewlyCreatedDBObject(ltr, true);
                    }

                    // The CoordinateSystem3d from origin, uX and uY fixes both the placement and
                    // the size in model units, so the pixel dimensions of the image play no part.
                    var img = new RasterImage
                    {
                        ImageDefId = defId,
                        Orientation = new CoordinateSystem3d(origin, uX, uY),
                        ShowImage = true,
                        Layer = layer
                    };
                    var btr = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                    var imgId = btr.AppendEntity(img);
                    tr.AddNewlyCreatedDBObject(img, true);

                    // Reactors are enabled before the image is associated with its definition, so
                    // the definition tracks that this entity refers to it.
                    RasterImage.EnableReactors(true);
                    img.AssociateRasterDef(def);

                    tr.Commit();

                    var result = new Dictionary<string, object>
                    {
                        ["success"] = true,
                        ["action"] = "overlay_attach",
                        ["handle"] = imgId.Handle.ToString(),
                        ["layer"] = layer,
                        ["imagePath"] = imagePath,
                        ["origin"] = new { x = Math.Round(origin.X, 4), y = Math.Round(origin.Y, 4) },
                        ["widthModel"] = Math.Round(w, 4),
                        ["heightModel"] = Math.Round(h, 4),
                        ["viewTwistDeg"] = Math.Round(twist, 4),
                        ["recommendedNextTool"] = "c3d.draft.*",
                        ["nextStep"] = "Underlay is attached. Draw CAD geometry over it using the proposal as a visual reference. The underlay uses only real engineering parameters — never read measurements off the image pixels."
                    };
                    // Returning inside the using blocks disposes the transaction only after Commit
                    // has run.
                    return JsonConvert.SerializeObject(result);
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the block leaves the transaction uncommitted, so disposing
                // it discards the definition, the layer and the entity together.
                return Err("Failed to attach image underlay: " + ex.Message);
            }
        }

        private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
