/*
 * Turns one JSON request string into a read-only set of command values, filling absent keys from
 * alternative keys or fixed defaults. Callers build an instance only through Parse, then use the
 * Is methods to pick the command before reading the fields it needs.
 */
using Newtonsoft.Json.Linq;

namespace AlignmentExport;

public class ActionRequest
{
    public string Action { get; private set; }

    public string LayoutName { get; private set; }

    public string SheetNumber { get; private set; }

    public string Title { get; private set; }

    public string PaperSize { get; private set; }

    public string Orientation { get; private set; }

    public double Scale { get; private set; }

    public string SetName { get; private set; }

    public string ProjectName { get; private set; }

    public string ProjectNumber { get; private set; }

    public string ClientName { get; private set; }

    public string OutputPath { get; private set; }

    public double CenterX { get; private set; }

    public double CenterY { get; private set; }

    public double Width { get; private set; }

    public double Height { get; private set; }

    public double ModelX { get; private set; }

    public double ModelY { get; private set; }

    public double ViewportScale { get; private set; }

    /// <summary>
    /// Action comparisons are exact and case-sensitive. A request without "action" leaves Action
    /// null, so every Is check returns false.
    /// </summary>
    public bool IsPing() => Action == "ping";

    /// <summary>
    /// The two action names select the same operation.
    /// </summary>
    public bool IsListLayoutsOrSheets() => Action == "list_layouts" || Action == "list_sheets";

    public bool IsCreateSheet() => Action == "create_sheet";

    public bool IsDeleteSheet() => Action == "delete_sheet";

    public bool IsCreateSheetSet() => Action == "create_sheet_set";

    public bool IsListViewports() => Action == "list_viewports";

    public bool IsAddViewport() => Action == "add_viewport";

    /// <summary>
    /// JObject.Parse throws on malformed JSON or when the root is not an object, so no partial
    /// instance is returned.
    /// </summary>
    public static ActionRequest Parse(string a)
    {
        JObject b = JObject.Parse(a);
        // A single "name" key fills LayoutName, Title and SetName whenever their own keys are
        // absent, so {"name":"A1"} sets all three to "A1". ViewportScale falls back to "scale" and
        // then to 50, so {"scale":20} gives Scale and ViewportScale both 20.
        return new ActionRequest
        {
            Action = b["action"]?.Value<string>(),
            LayoutName = b["layoutName"]?.Value<string>() ?? b["name"]?.Value<string>(),
            SheetNumber = b["number"]?.Value<string>() ?? b["sheetNumber"]?.Value<string>(),
            Title = b["title"]?.Value<string>() ?? b["name"]?.Value<string>(),
            PaperSize = b["paperSize"]?.Value<string>() ?? "ARCH_D",
            Orientation = b["orientation"]?.Value<string>() ?? "landscape",
            Scale = b["scale"]?.Value<double?>() ?? 50.0,
            SetName = b["setName"]?.Value<string>() ?? b["name"]?.Value<string>(),
            ProjectName = b["projectName"]?.Value<string>(),
            ProjectNumber = b["projectNumber"]?.Value<string>(),
            ClientName = b["clientName"]?.Value<string>(),
            OutputPath = b["outputPath"]?.Value<string>(),
            CenterX = b["centerX"]?.Value<double?>() ?? 0.0,
            CenterY = b["centerY"]?.Value<double?>() ?? 0.0,
            Width = b["width"]?.Value<double?>() ?? 8.0,
            Height = b["height"]?.Value<double?>() ?? 6.0,
            ModelX = b["modelX"]?.Value<double?>() ?? 0.0,
            ModelY = b["modelY"]?.Value<double?>() ?? 0.0,
            ViewportScale = b["viewportScale"]?.Value<double?>() ?? b["scale"]?.Value<double?>() ?? 50.0
        };
    }
}
