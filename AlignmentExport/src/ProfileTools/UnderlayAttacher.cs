/*
 * Places a raster image in model space so that it exactly covers a given view window, for use as a
 * drawing underlay. The request's data supplies the image path, a viewExtents block (centre, model
 * width and height, view twist) and an optional layer. After validation, the window is turned into
 * an origin and two edge vectors. One transaction under a document lock then creates the image
 * definition, the layer if needed, and the image entity. Every outcome is returned as JSON, with
 * failures in the shape produced by OverlayError.
 */
using System;
using System.IO;
using AlignmentExport;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace ProfileTools;

internal static class UnderlayAttacher
{
    public static string AttachImageUnderlay(Document doc, Database db, PipeRequest request)
    {
        if (doc == null)
            return OverlayError("No active document.");

        JObject data = request.Data;
        var imagePath = data?["imagePath"]?.ToString();
        if (string.IsNullOrWhiteSpace(imagePath))
            return OverlayError("imagePath is required.");
        if (!File.Exists(imagePath))
            return OverlayError($"imagePath not found: {imagePath}");

        JToken extents = data?["viewExtents"];
        if (extents == null)
            return OverlayError("viewExtents is required (use the block returned by viewport_capture).");

        // A viewExtents value that is not an object leaves every field at 0, which the size check
        // below then rejects. A field that cannot be read as a number is reported as a parse
        // error.
        double centerX, centerY, widthModel, heightModel, viewTwistDeg;
        try
        {
            var ext = extents as JObject;
            centerX = extents is JObject ? ((JObject)extents).Value<double>("centerX") : 0;
            centerY = ext?.Value<double>("centerY") ?? 0;
            widthModel = ext?.Value<double>("widthModel") ?? 0;
            heightModel = ext?.Value<double>("heightModel") ?? 0;
            viewTwistDeg = ext?.Value<double>("viewTwistDeg") ?? 0;
        }
        catch (Exception ex)
        {
            return OverlayError($"Could not parse viewExtents fields: {ex.Message}");
        }
        if (widthModel <= 0 || heightModel <= 0)
            return OverlayError($"viewExtents.widthModel and heightModel must be positive (got {widthModel} × {heightModel}).");

        var overlayLayer = data?["layer"]?.ToString();
        if (string.IsNullOrWhiteSpace(overlayLayer)) overlayLayer = "PELVOVEL-UNDERLAY";

        // u runs along the image width and v along its height, both turned by the view twist. With
        // twist 0, centre (100, 50), width 40 and height 20, u is (40, 0), v is (0, 20) and the
        // origin is (80, 40). With twist 90, the same window gives u (0, 40), v (-20, 0) and
        // origin (110, 30).
        var twistRad = viewTwistDeg * Math.PI / 180.0;
        var cosT = Math.Cos(twistRad);
        var sinT = Math.Sin(twistRad);
        var uStepX = widthModel * cosT;
        var uStepY = widthModel * sinT;
        var vStepX = -heightModel * sinT;
        var vStepY = heightModel * cosT;

        var uVec = new Vector3d(uStepX, uStepY, 0);
        var vVec = new Vector3d(vStepX, vStepY, 0);
        // Stepping back half of each vector from the centre gives the corner where the image's own
        // origin is placed.
        var origin = new Point3d(
            centerX - 0.5 * uVec.X - 0.5 * vVec.X,
            centerY - 0.5 * uVec.Y - 0.5 * vVec.Y,
            0.0);

        // The GUID suffix makes the image dictionary key unique for each attach, so attaching the
        // same file again adds a new definition instead of replacing the existing entry.
        var blockName = $"PELVOVEL_{Path.GetFileNameWithoutExtension(imagePath).Replace(" ", "_")}_{Guid.NewGuid():N}";

        try
        {
            using DocumentLock dl = doc.LockDocument();
            using Transaction tr = db.TransactionManager.StartTransaction();

            ObjectId rdDict = RasterImageDef.GetImageDictionary(db);
            // The image dictionary is created on demand when the drawing has none yet.
            if (rdDict == ObjectId.Null) rdDict = RasterImageDef.CreateImageDictionary(db);
            var rdDictObj = (DBDictionary)tr.GetObject(rdDict, OpenMode.ForWrite);
            var rasterDef = new RasterImageDef();
            rasterDef.SourceFileName = imagePath;
            // Load reads the image file. If it throws, the catch below reports the error and the
            // transaction is disposed without a commit, so nothing is added.
            rasterDef.Load();
            ObjectId rdId = rdDictObj.SetAt(blockName, rasterDef);
            tr.AddNewlyCreatedDBObject(rasterDef, true);

            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // A missing layer is created with default properties; an existing one is reused as is.
            if (!lt.Has(overlayLayer))
            {
                lt.UpgradeOpen();
                var layerRec = new LayerTableRecord { Name = overlayLayer };
                lt.Add(layerRec);
                tr.AddNewlyCreatedDBObject(layerRec, true);
            }

            // The image is placed directly in model space, spanning the supplied view window.
            var rasterImage = new RasterImage();
            rasterImage.ImageDefId = rdId;
            // Orientation sets both placement and size: the image spans from origin to origin + u
            // + v, so no separate scaling is needed.
            rasterImage.Orientation = new CoordinateSystem3d(origin, uVec, vVec);
            rasterImage.ShowImage = true;
            rasterImage.Layer = overlayLayer;
            var modelSpace = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            ObjectId imageId = modelSpace.AppendEntity(rasterImage);
            tr.AddNewlyCreatedDBObject(rasterImage, true);

            // These calls link the image entity to its definition before the transaction commits.
            RasterImage.EnableReactors(true);
            rasterImage.AssociateRasterDef(rasterDef);

            tr.Commit();

            // The handle identifies the new image for later commands. The placement values are
            // echoed back rounded to four decimals.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                success = true,
                action = "overlay_attach",
                handle = imageId.Handle.ToString(),
                layer = overlayLayer,
                imagePath,
                origin = new { x = Math.Round(origin.X, 4), y = Math.Round(origin.Y, 4) },
                widthModel = Math.Round(widthModel, 4),
                heightModel = Math.Round(heightModel, 4),
                viewTwistDeg = Math.Round(viewTwistDeg, 4),
                recommendedNextTool = "c3d.draft.*",
                nextStep = "Underlay is attached. Draw CAD geometry over it using the proposal as a visual reference. The underlay uses only real engineering parameters — never read measurements off the image pixels."
            });
        }
        catch (Exception ex)
        {
            return OverlayError($"Failed to attach image underlay: {ex.Message}");
        }
    }

    /// <summary>
    /// Single-message failure JSON, shared by every early return and the catch above.
    /// </summary>
    private static string OverlayError(string message) =>
        Newtonsoft.Json.JsonConvert.SerializeObject(new { success = false, errors = new[] { message } });
}
