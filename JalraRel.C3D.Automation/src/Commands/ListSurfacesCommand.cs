using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Collects the names of the drawing's surfaces and returns JSON of the form {success, surfaces,
    /// error}, the same shape list_alignments gives for alignments.
    /// </summary>
    internal static class ListSurfacesCommand
    {
        public static string Run(Transaction tr, Database db)
        {
            var list = new List<string>();
            try
            {
                foreach (ObjectId id in CivilDocument.GetCivilDocument(db).GetSurfaceIds())
                {
                    // Unnamed surfaces are left out.
                    if (tr.GetObject(id, OpenMode.ForRead) is Autodesk.Civil.DatabaseServices.Surface surface && !string.IsNullOrEmpty(surface.Name))
                        list.Add(surface.Name);
                }
                return BuildResponse(true, list);
            }
            catch (Exception ex)
            {
                // The names gathered before the failure are still returned.
                return BuildResponse(false, list, ex.Message);
            }
        }

        private static string BuildResponse(bool success, List<string> surfaces, string error = null) =>
            JsonConvert.SerializeObject(new { success, surfaces, error });
    }
}
