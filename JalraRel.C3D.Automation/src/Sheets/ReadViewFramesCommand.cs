using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// read_view_frames: the plan production view frames of model space, each with what create_pp_layout
    /// takes (its handle as viewFrameHandle) and what a sheet is made for: the frame name, its alignment
    /// and station range, its centre, extents and rotation (the angle of its X axis, as create_pp_layout
    /// reads it).
    /// </summary>
    internal static class ReadViewFramesCommand
    {
        public static string Run(Transaction tr, Database db)
        {
            var frames = new List<object>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is ViewFrame vf)) continue;
                var ext = vf.GeometricExtents;
                string alignmentName = vf.AlignmentId.IsNull ? "" : ((Alignment)tr.GetObject(vf.AlignmentId, OpenMode.ForRead)).Name;
                frames.Add(new
                {
                    handle = vf.Handle.ToString(),
                    name = vf.Name,
                    alignmentName,
                    startStation = Math.Round(vf.StartStation, 3),
                    endStation = Math.Round(vf.EndStation, 3),
                    center = new { x = Math.Round((ext.MinPoint.X + ext.MaxPoint.X) / 2, 4), y = Math.Round((ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 4) },
                    extents = new { minX = Math.Round(ext.MinPoint.X, 4), minY = Math.Round(ext.MinPoint.Y, 4), maxX = Math.Round(ext.MaxPoint.X, 4), maxY = Math.Round(ext.MaxPoint.Y, 4) },
                    rotationDeg = Math.Round(Math.Atan2(vf.Ocs.Xaxis.Y, vf.Ocs.Xaxis.X) * 180.0 / Math.PI, 4),
                    layer = vf.Layer,
                });
            }
            return JsonConvert.SerializeObject(new { success = true, action = "read_view_frames", count = frames.Count, frames });
        }
    }
}
