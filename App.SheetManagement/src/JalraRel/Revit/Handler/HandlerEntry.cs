/*
 * Passes the raw request JSON and the Revit application to one shared router and returns its reply
 * unchanged.
 */
using Autodesk.Revit.UI;
using App.SheetManagement;
using Newtonsoft.Json;

namespace JalraRel.Revit.Handler;

public static class HandlerEntry
{
    private static readonly RequestRouter Router = new();

    public static string Handle(string requestJson, UIApplication uiApp)
    {
        return Router.Route(requestJson, uiApp);
    }
}
