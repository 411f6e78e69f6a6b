// Stand-in for the Revit host program itself (not part of the real API and not the real product):
// starts the application, loads add-ins from their .addin manifest, opens documents from the stand-in's own
// plain JSON scene and family files, and runs the main thread that serves ExternalEvent and Idling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.StandIn
{
    public static class StandInHost
    {
        private static readonly BlockingCollection<ExternalEvent> Raised = new BlockingCollection<ExternalEvent>();
        private static ControlledApplication _controlled = new ControlledApplication();

        public static Application Application { get; private set; } = new Application();
        public static UIControlledApplication UIControlledApplication { get; private set; } = new UIControlledApplication(_controlled);

        /// <summary>A fresh application with no documents, as when the host starts.</summary>
        public static Application Start()
        {
            Application = new Application();
            _controlled = new ControlledApplication();
            UIControlledApplication = new UIControlledApplication(_controlled);
            while (Raised.TryTake(out _)) { }
            return Application;
        }

        /// <summary>Opens an empty document and makes it the active one.</summary>
        public static Document OpenDocument(string title, bool isFamily = false)
        {
            var document = new Document(Application, title, isFamily);
            Application.OpenDocuments.Add(document);
            Application.Active = document;
            return document;
        }

        public static void Activate(Document document) => Application.Active = document;

        /// <summary>Creates the external application an .addin manifest names, loading its assembly from beside the manifest.</summary>
        public static IExternalApplication LoadAddIn(string addinPath)
        {
            var addIn = XDocument.Load(addinPath).Root!.Elements("AddIn").First(e => (string?)e.Attribute("Type") == "Application");
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(addinPath))!, (string)addIn.Element("Assembly")!);
            var type = Assembly.LoadFrom(assemblyPath).GetType((string)addIn.Element("FullClassName")!, true)!;
            return (IExternalApplication)Activator.CreateInstance(type)!;
        }

        /// <summary>Raised once the application is up, with the application as sender.</summary>
        public static void RaiseApplicationInitialized() => _controlled.RaiseApplicationInitialized(Application);

        internal static ExternalEventRequest Post(ExternalEvent externalEvent)
        {
            lock (externalEvent)
            {
                if (externalEvent.Disposed) return ExternalEventRequest.Denied;
                if (externalEvent.Pending) return ExternalEventRequest.Pending;
                externalEvent.Pending = true;
            }
            Raised.Add(externalEvent);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>
        /// The host's main thread until stop is set: runs each raised external event's Execute, and
        /// raises Idling whenever nothing is waiting (about every 50 ms).
        /// </summary>
        public static void RunMainThread(WaitHandle stop)
        {
            while (!stop.WaitOne(0))
            {
                if (Raised.TryTake(out var externalEvent, 50))
                {
                    lock (externalEvent) externalEvent.Pending = false;
                    if (!externalEvent.Disposed) externalEvent.Handler.Execute(new UIApplication(Application));
                    continue;
                }
                EventHandler<IdlingEventArgs>[] handlers;
                lock (Application.IdlingHandlers) handlers = Application.IdlingHandlers.ToArray();
                foreach (var handler in handlers) handler(new UIApplication(Application), new IdlingEventArgs());
            }
        }

        /// <summary>
        /// Opens a project from a scene file of the stand-in's own JSON: "title", "levels" [{name, elevation}],
        /// "types" [{class, name, ...}], "families" [family file content], "views" [{name, level, viewType, template, active}],
        /// "phases" [names]. See README.
        /// </summary>
        public static Document LoadScene(string scenePath)
        {
            var scene = JObject.Parse(File.ReadAllText(scenePath));
            var document = OpenDocument((string?)scene["title"] ?? Path.GetFileNameWithoutExtension(scenePath));
            document.Loading = true;
            try
            {
                foreach (var l in scene["levels"] ?? new JArray())
                    document.Add(new Level { Elevation = (double?)l["elevation"] ?? 0 }).Name = (string)l["name"]!;
                foreach (var t in scene["types"] ?? new JArray())
                    document.Add(NewType(t)).Name = (string)t["name"]!;
                foreach (var f in scene["families"] ?? new JArray())
                    FamilyFile.Add(document, (JObject)f, null);
                foreach (string? p in scene["phases"] ?? new JArray())
                    document.Add(new Phase()).Name = p!;
                foreach (var v in scene["views"] ?? new JArray())
                {
                    var level = document.All<Level>().FirstOrDefault(l => l.Name == (string?)v["level"]);
                    var view = new ViewPlan { GenLevel = level, ViewType = Enum.TryParse((string?)v["viewType"], out ViewType vt) ? vt : ViewType.FloorPlan, IsTemplate = (bool?)v["template"] ?? false };
                    if (level != null) view.Origin = new XYZ(0, 0, level.Elevation);
                    document.Add(view).Name = (string)v["name"]!;
                    view.InitRange();
                    if ((bool?)v["active"] == true) document.ActiveView = view;
                }
            }
            finally { document.Loading = false; }
            return document;
        }

        private static ElementType NewType(JToken t)
        {
            string cls = (string)t["class"]!;
            switch (cls)
            {
                case nameof(ViewFamilyType): return new ViewFamilyType { ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)t["viewFamily"]!) };
                case nameof(WallType): return new WallType { Kind = Enum.TryParse((string?)t["kind"], out WallKind k) ? k : WallKind.Basic, Width = (double?)t["width"] ?? 0.5, CategoryValue = BuiltInCategory.OST_Walls };
                case nameof(WallFoundationType): return new WallFoundationType { CategoryValue = BuiltInCategory.OST_StructuralFoundation };
                case nameof(DimensionType): return new DimensionType { StyleType = Enum.TryParse((string?)t["styleType"], out DimensionStyleType st) ? st : DimensionStyleType.Linear, CategoryValue = BuiltInCategory.OST_Dimensions };
                case nameof(DuctType): return new DuctType { CategoryValue = BuiltInCategory.OST_DuctCurves };
                case nameof(PipeType): return new PipeType { CategoryValue = BuiltInCategory.OST_PipeCurves };
                case nameof(ConduitType): return new ConduitType { CategoryValue = BuiltInCategory.OST_Conduit };
                case nameof(MechanicalSystemType): return new MechanicalSystemType();
                case nameof(PipingSystemType): return new PipingSystemType();
                case nameof(ElementType): return new ElementType { FamilyName = (string?)t["familyName"] ?? "" };
                default: throw new InvalidDataException("Unknown type class in scene: " + cls);
            }
        }
    }

    /// <summary>
    /// A family file of the stand-in's own JSON: {"name", "category" (a BuiltInCategory name or a number),
    /// "types": [{"name", "size": [width, depth, height]}]}.
    /// </summary>
    internal static class FamilyFile
    {
        /// <summary>The loaded family, or null when a family of that name is already loaded or the type is not in the file.</summary>
        public static Family? Load(Document document, string path, string? onlySymbol)
            => Add(document, JObject.Parse(File.ReadAllText(path)), onlySymbol);

        public static Family? Add(Document document, JObject content, string? onlySymbol)
        {
            string name = (string)content["name"]!;
            var categoryToken = content["category"]!;
            var category = categoryToken.Type == JTokenType.Integer ? (BuiltInCategory)(long)categoryToken : (BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)categoryToken!);
            var types = (content["types"] as JArray ?? new JArray()).Where(t => onlySymbol == null || (string?)t["name"] == onlySymbol).ToList();
            if (types.Count == 0 || document.All<Family>().Any(f => f.Name == name)) return null;
            var family = document.Add(new Family { FamilyCategoryValue = category });
            family.Name = name;
            foreach (var t in types)
            {
                var size = t["size"] as JArray;
                var symbol = document.Add(new FamilySymbol { FamilyId = family.Id, CategoryValue = category, Size = size == null ? new XYZ(1, 1, 1) : new XYZ((double)size[0], (double)size[1], (double)size[2]) });
                symbol.Name = (string)t["name"]!;
                family.SymbolIds.Add(symbol.Id);
            }
            return family;
        }
    }
}
