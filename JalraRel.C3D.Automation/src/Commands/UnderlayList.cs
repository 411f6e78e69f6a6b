using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// list_underlays: what the drawing shows from other files. The image underlays of model space (as
    /// overlay_attach places them: file, placement and size in drawing units) and the external references
    /// (the block names fix_xref_paths takes, with their paths and whether the file is found).
    /// </summary>
    internal static class UnderlayList
    {
        public static string Build(Transaction tr, Database db, PipeRequest req)
        {
            var images = new List<object>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is RasterImage img)) continue;
                string path = img.ImageDefId.IsNull ? null : ((RasterImageDef)tr.GetObject(img.ImageDefId, OpenMode.ForRead)).SourceFileName;
                var o = img.Orientation;
                images.Add(new
                {
                    handle = img.Handle.ToString(),
                    layer = img.Layer,
                    imagePath = path,
                    found = path != null && File.Exists(path),
                    origin = new { x = Math.Round(o.Origin.X, 4), y = Math.Round(o.Origin.Y, 4) },
                    widthModel = Math.Round(o.Xaxis.Length, 4),
                    heightModel = Math.Round(o.Yaxis.Length, 4),
                    rotationDeg = Math.Round(Math.Atan2(o.Xaxis.Y, o.Xaxis.X) * 180.0 / Math.PI, 4),
                });
            }

            var xrefs = new List<object>();
            foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (!btr.IsFromExternalReference) continue;
                xrefs.Add(new
                {
                    blockName = btr.Name,
                    path = btr.PathName,
                    overlay = btr.IsFromOverlayReference,
                    found = File.Exists(btr.PathName),
                    status = btr.XrefStatus.ToString(),
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "list_underlays",
                imageCount = images.Count,
                images,
                xrefCount = xrefs.Count,
                xrefs,
            });
        }
    }
}
