/*
 * Reports the active document's pickfirst selection as JSON. SelectImplied returns the objects
 * that were selected before the command ran. Each one is opened read-only in a transaction that
 * this method starts and commits itself, and is described by handle, runtime type name, name and
 * layer through ParamsHelper.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using JalraRel.C3D.Automation.Commands.Params;

namespace JalraRel.C3D.Automation.Commands.Params
{
    internal static class GetActiveSelectionCommand
    {
        /// <summary>
        /// Return the objects in the current implied (pickfirst) selection.
        /// </summary>
        public static string Run(Document doc, Database db)
        {
            var selected = new List<object>();
            try
            {
                PromptSelectionResult pr = doc.Editor.SelectImplied();
                // Any status other than OK, such as nothing being selected, gives an empty list
                // with success still true.
                if (pr.Status == PromptStatus.OK)
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject so in pr.Value)
                        {
                            try
                            {
                                // An object that cannot be read, or is not a DBObject, causes an
                                // exception in the block below and is left out of the list.
                                var obj = tr.GetObject(so.ObjectId, OpenMode.ForRead) as DBObject;
                                selected.Add(new
                                {
                                    handle = ParamsHelper.HandleStr(so.ObjectId),
                                    type = obj.GetType().Name,
                                    name = ParamsHelper.GetObjectName(obj),
                                    layer = (obj as Entity)?.Layer ?? ""
                                });
                            }
                            catch { /* skip unreadable */ }
                        }
                        // Only reads happen here, so committing just ends the transaction
                        // normally.
                        tr.Commit();
                    }
                }
            }
            catch { /* empty selection */ }

            return ParamsHelper.Ok(new
            {
                success = true,
                action = "get_c3d_active_selection",
                count = selected.Count,
                selection = selected
            });
        }
    }
}
