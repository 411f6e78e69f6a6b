using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Commands.Params;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands.PipeNetwork
{
    /// <summary>
    /// get_parts_list_catalog: the drawing's parts lists with their part families (pipe or
    /// structure) and the size names of each, i.e. what add_pipe / add_structure accept as
    /// pipeFamily/pipeSize and structureFamily/structureSize. partsListName picks one list and
    /// partType ("Pipe" or "Structure") one domain. Unlike list_parts, which reports the parts the
    /// networks use, this reads the parts lists themselves.
    /// </summary>
    internal static class GetPartsListCatalogCommand
    {
        public static string Run(Transaction tr, Database db, PipeNetworkRequest req)
        {
            try
            {
                var filter = (req.PartType ?? "").Trim();
                var lists = new List<object>();
                foreach (ObjectId listId in CivilDocument.GetCivilDocument(db).Styles.PartsListSet)
                {
                    if (!(tr.GetObject(listId, OpenMode.ForRead) is PartsList list)) continue;
                    if (!string.IsNullOrWhiteSpace(req.PartsListName) && !string.Equals(list.Name, req.PartsListName, StringComparison.OrdinalIgnoreCase)) continue;

                    var families = new List<object>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (!(tr.GetObject(list[i], OpenMode.ForRead) is PartFamily family)) continue;
                        if (filter.Length > 0 && !string.Equals(family.Domain.ToString(), filter, StringComparison.OrdinalIgnoreCase)) continue;
                        var sizes = new List<string>();
                        for (int j = 0; j < family.SizeCount; j++)
                            if (tr.GetObject(family[j], OpenMode.ForRead) is PartSize size) sizes.Add(size.Name);
                        families.Add(new { name = family.Name, domain = family.Domain.ToString(), handle = ParamsHelper.HandleStr(family.ObjectId), sizes });
                    }
                    lists.Add(new { name = list.Name, handle = ParamsHelper.HandleStr(listId), families });
                }

                if (lists.Count == 0 && !string.IsNullOrWhiteSpace(req.PartsListName))
                    return JsonConvert.SerializeObject(new { success = false, error = "Parts list '" + req.PartsListName + "' not found." });
                return JsonConvert.SerializeObject(new { success = true, partsLists = lists });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
        }
    }
}
