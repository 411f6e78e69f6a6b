/*
 * Gathers the names of the pipe networks in a drawing's Civil document and returns them as a JSON
 * string. Each network is opened read-only through the caller's transaction, which must be active
 * on the same database. Errors come back as JSON with success false rather than as exceptions.
 */
#nullable disable

namespace ProfileTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using System.Runtime.CompilerServices;

    using Ap = Autodesk.Civil.ApplicationServices;
    using DB = Autodesk.Civil.DatabaseServices;
    using Ed = Autodesk.AutoCAD.EditorInput;
    using Comp = Autodesk.Civil.ApplicationServices;
    using CivObjStat = Autodesk.Civil.DatabaseServices.Styles;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Colors;

    using Autodesk.Civil.ApplicationServices;
    using Autodesk.Civil.Settings;

    public static class NetworkCatalog
    {
        /// <summary>
        /// Returns all pipe network names in the current drawing.
        /// </summary>
        public static string ListPipeNetworkNames(Transaction transaction, Autodesk.AutoCAD.DatabaseServices.Database database)
        {
            // Declared outside the try so the failure result can still carry any names collected
            // before the error.
            List<string> nameList = new List<string>();
            try
            {
                ObjectIdCollection ids = CivilDocument.GetCivilDocument(database).GetPipeNetworkIds();
                if (ids != null)
                {
                    foreach (ObjectId id in ids)
                    {
                        // An id that fails to open is skipped, so one bad entry does not abort the
                        // whole list.
                        try
                        {
                            DB.Network network = transaction.GetObject(id, OpenMode.ForRead) as DB.Network;
                            // Networks with a null or empty name are left out, so the list can be
                            // shorter than the id collection.
                            if (network != null && !string.IsNullOrEmpty(network.Name))
                                nameList.Add(network.Name);
                        }
                        catch { }
                    }
                }

                // For example, two named networks give {"success":true,"networks":["A","B"]}.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    networks = nameList
                });
            }
            catch (Exception ex)
            {
                // The error message is sent in the JSON instead of the exception being rethrown.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    networks = nameList,
                    error = ex.Message
                });
            }
        }
    }
}
