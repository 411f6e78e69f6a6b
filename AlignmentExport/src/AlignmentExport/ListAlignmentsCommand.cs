/*
 * Collects the names of alignments in model space through the caller's transaction. It returns
 * them as a JSON string with success, alignments and error fields, and reports failures in that
 * JSON rather than throwing.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalraRel.C3D.Automation.Commands
{
    public static class ListAlignmentsCommand
    {
        public static string Run(Transaction transaction, Database database)
        {
            List<string> list = new List<string>();
            try
            {
                using (BlockTable bt = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                {
                    using (BlockTableRecord btr = (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        foreach (ObjectId item in btr)
                        {
                            // The runtime class name is checked before opening, so other entities
                            // are not opened; alignments with empty names are left out.
                            if (!(item.ObjectClass.Name != "AeccDbAlignment"))
                            {
                                if (transaction.GetObject(item, OpenMode.ForRead) is Alignment alignment && !string.IsNullOrEmpty(alignment.Name))
                                {
                                    list.Add(alignment.Name);
                                }
                            }
                        }
                    }
                }
                return BuildResponse(success: true, list);
            }
            catch (Exception ex)
            {
                // Names gathered before the exception stay in the response, with success false and
                // the exception message.
                return BuildResponse(success: false, list, ex.Message);
            }
        }

        /// <summary>
        /// Newtonsoft includes null members by default, so a success looks like
        /// {"success":true,"alignments":["Main"],"error":null}.
        /// </summary>
        private static string BuildResponse(bool success, List<string> alignments, string error = null)
        {
            return JsonConvert.SerializeObject(new
            { 
                success = success, 
                alignments = alignments ?? new List<string>(), 
                error = error 
            });
        }
    }
}
