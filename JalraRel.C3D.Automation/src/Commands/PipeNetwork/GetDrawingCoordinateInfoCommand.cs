using System;
using Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// get_drawing_coordinate_info: what a client needs to place its coordinates in this drawing,
    /// read from the database alone (no lock, no transaction): the drawing units as the other
    /// commands detect them, how many drawing units make one metre, the INSUNITS value, and the
    /// extents of model space (null for an empty drawing).
    /// </summary>
    internal static class GetDrawingCoordinateInfoCommand
    {
        public static string Run(Database db)
        {
            try
            {
                var units = DrawingUnitsHelper.GetUnitType(db);
                Autodesk.AutoCAD.Geometry.Point3d min = db.Extmin, max = db.Extmax;
                bool empty = min.X > max.X || min.Y > max.Y;
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    drawingUnits = DrawingUnitsHelper.Label(units),
                    unitsDiagnostics = DrawingUnitsHelper.Diagnose(db),
                    unitsPerMeter = DrawingUnitsHelper.Scale(1.0, units),
                    insunits = db.Insunits.ToString(),
                    extents = empty ? null : new
                    {
                        min = new { x = min.X, y = min.Y, z = min.Z },
                        max = new { x = max.X, y = max.Y, z = max.Z },
                    },
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
        }
    }
}
