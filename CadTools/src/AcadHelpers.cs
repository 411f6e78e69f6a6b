using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadTools
{
    /// <summary>The active drawing, handles and layers, as the handlers use them.</summary>
    internal static class AcadHelpers
    {
        public static Database ActiveDatabase() =>
            AcApp.DocumentManager.MdiActiveDocument?.Database ?? throw new InvalidOperationException("No active drawing.");

        public static Editor ActiveEditor() =>
            AcApp.DocumentManager.MdiActiveDocument?.Editor ?? throw new InvalidOperationException("No active drawing.");

        /// <summary>The handle as hex text, e.g. "2A3F".</summary>
        public static string HandleFromId(ObjectId id) => id.Handle.ToString();

        public static ObjectId IdFromHandle(string handle)
        {
            if (!long.TryParse(handle?.Trim(), System.Globalization.NumberStyles.HexNumber, null, out long value))
                throw new ArgumentException($"'{handle}' is not a hex handle.");
            try { return ActiveDatabase().GetObjectId(false, new Handle(value), 0); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { throw new ArgumentException($"Handle {handle} is not in the active drawing."); }
        }

        public static Point3d ToPoint3d(JsonPoint p) => new Point3d(p.X, p.Y, p.Z);

        /// <summary>Puts the entity on the layer, creating the layer if the drawing has none of that name; a blank name leaves it as it is.</summary>
        public static void AssignLayer(Entity entity, string layer, Transaction tr)
        {
            if (string.IsNullOrWhiteSpace(layer)) return;
            var table = (LayerTable)tr.GetObject(ActiveDatabase().LayerTableId, OpenMode.ForRead);
            if (!table.Has(layer))
            {
                table.UpgradeOpen();
                var record = new LayerTableRecord { Name = layer };
                table.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            entity.Layer = layer;
        }

        /// <summary>The objects a request names: "handles" (array) or "handle".</summary>
        public static List<ObjectId> CollectSelection(JObject p)
        {
            var handles = new List<string>(JsonArgs.GetStringArray(p, "handles"));
            string single = JsonArgs.GetString(p, "handle");
            if (handles.Count == 0 && !string.IsNullOrWhiteSpace(single)) handles.Add(single);
            if (handles.Count == 0) throw new ArgumentException("handles required");
            var ids = new List<ObjectId>();
            foreach (var h in handles)
                if (!string.IsNullOrWhiteSpace(h)) ids.Add(IdFromHandle(h));
            return ids;
        }
    }
}
