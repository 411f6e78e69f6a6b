using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using App.Localization;

namespace App.SheetManagement;

internal sealed partial class MepElementImporter
{
    /// <summary>
    /// Lists the element types of class T (duct, pipe or conduit types). The key names the list in
    /// the reply, as in ListCategorySymbols.
    /// </summary>
    private static string ListElementTypes<T>(UIApplication app, string key) where T : ElementType
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var types = new FilteredElementCollector(document)
            .OfClass(typeof(T))
            .Cast<T>()
            .Select(o => new FamilySymbolEntry<long, string, string>(o.Id.Value, o.FamilyName, o.Name))
            .ToList();

        return JsonHelper.SerializeObject(new Dictionary<string, object>
        {
            [StringTable.GetString429()] = true,
            [StringTable.GetString430()] = types.Count,
            [key] = types,
        });
    }
}
