/*
 * Turns a JSON command string into a request object for a sheet, layout or viewport operation,
 * filling in defaults for absent fields. Parse is the only code that sets the properties, so a
 * request is fixed once built. Callers then test the Is flags to decide which action to run.
 */
using System;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Sheets
{
    #region Request Class

    public class SheetRequest
    {
        public string Action { get; private set; }
        public string LayoutName { get; private set; }
        public string SheetNumber { get; private set; }
        public string SheetTitle { get; private set; }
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
        /// These comparisons are exact and case-sensitive. A request with no "action" key has a
        /// null Action, so every flag is false.
        /// </summary>
        public bool IsPing { get { return Action == "ping"; } }
        /// <summary>
        /// Two action spellings select the same listing branch.
        /// </summary>
        public bool IsListLayouts { get { return Action == "list_layouts" || Action == "list_sheets"; } }
        public bool IsCreateSheet { get { return Action == "create_sheet"; } }
        public bool IsDeleteSheet { get { return Action == "delete_sheet"; } }
        public bool IsCreateSheetSet { get { return Action == "create_sheet_set"; } }
        public bool IsListViewports { get { return Action == "list_viewports"; } }
        public bool IsAddViewport { get { return Action == "add_viewport"; } }

        /// <summary>
        /// Throws if the text is not valid JSON or its root is not an object. A generic "name" key
        /// is the fallback for LayoutName, SheetTitle and SetName. For example,
        /// {"action":"create_sheet","name":"A-101"} gives LayoutName and SheetTitle "A-101",
        /// PaperSize "ARCH_D", Orientation "landscape" and Scale 50.
        /// </summary>
        public static SheetRequest Parse(string json)
        {
            // Numeric fields present as JSON null fall back to their defaults, the same as absent
            // ones. ViewportScale tries "viewportScale", then "scale", then 50, so {"scale":100}
            // sets both scales to 100.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            return new SheetRequest
            {
                Action = (string)obj["action"],
                LayoutName = (string)obj["layoutName"] ?? (string)obj["name"],
                SheetNumber = (string)obj["number"] ?? (string)obj["sheetNumber"],
                SheetTitle = (string)obj["title"] ?? (string)obj["name"],
                PaperSize = (string)obj["paperSize"] ?? "ARCH_D",
                Orientation = (string)obj["orientation"] ?? "landscape",
                Scale = obj["scale"]?.Value<double?>() ?? 50.0,
                SetName = (string)obj["setName"] ?? (string)obj["name"],
                ProjectName = (string)obj["projectName"],
                ProjectNumber = (string)obj["projectNumber"],
                ClientName = (string)obj["clientName"],
                OutputPath = (string)obj["outputPath"],
                CenterX = obj["centerX"]?.Value<double?>() ?? 0,
                CenterY = obj["centerY"]?.Value<double?>() ?? 0,
                Width = obj["width"]?.Value<double?>() ?? 8.0,
                Height = obj["height"]?.Value<double?>() ?? 6.0,
                ModelX = obj["modelX"]?.Value<double?>() ?? 0,
                ModelY = obj["modelY"]?.Value<double?>() ?? 0,
                ViewportScale = obj["viewportScale"]?.Value<double?>() ?? obj["scale"]?.Value<double?>() ?? 50.0
            };
        }
    }

    #endregion
}
