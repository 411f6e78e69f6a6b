// Stand-in for RhinoCommon's application side (Rhino.RhinoApp, Rhino.PlugIns, Rhino.ApplicationSettings)
// and the host's own part (StandInHost: what Rhino does to start a document, a UI thread and a plug-in):
// not the real product.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

// Namespaces the project imports without using a type from them.
namespace Rhino.Commands { internal static class NamespaceMarker { } }
namespace Rhino.Collections { internal static class NamespaceMarker { } }

namespace Rhino.PlugIns
{
    /// <summary>
    /// Imitates RhinoCommon's application, plug-in and settings classes. StandInHost adds what
    /// Rhino itself would do: it opens and closes the active document together with a Grasshopper
    /// canvas, loads and shuts down plug-ins, and pumps the UI queue on the caller's thread.
    /// StandInFile stores objects as JSON for the -Export and -Import script commands.
    /// </summary>
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        /// <summary>
        /// These flags are only stored in this stub; in Rhino they change how the modelling aids
        /// behave.
        /// </summary>
        public static bool GridSnap { get; set; }
        public static bool Ortho { get; set; }
        public static bool Planar { get; set; }
        public static bool Osnap { get; set; } = true;
        public static bool ProjectSnapToCPlane { get; set; }
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

        /// <summary>Queues the call for the UI thread that StandInHost.RunUiThread pumps.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) => StandInHost.UiQueue.Add(() => method.DynamicInvoke(args));

        private static readonly Dictionary<string, string> DisplayModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["_Wireframe"] = "Wireframe", ["_Shade"] = "Shaded", ["_Rendered"] = "Rendered", ["_Ghosted"] = "Ghosted", ["_XRay"] = "X-Ray",
            ["_Artistic"] = "Artistic", ["_Pen"] = "Pen", ["_Technical"] = "Technical", ["_FlatShade"] = "Flat Shade",
        };

        /// <summary>Runs the commands the stand-in knows: display modes, _ShowGrid/_HideGrid, _CPlane _Previous,
        /// -Export/-Import "path" _Enter (stand-in file format), _SelAll, _SelNone. Anything else fails.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;
            var tokens = Regex.Matches(script, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value).ToList();
            var vp = doc.Views.ActiveView.ActiveViewport;
            for (int i = 0; i < tokens.Count; i++)
            {
                string t = tokens[i];
                string Arg() => i + 1 < tokens.Count ? tokens[++i].Trim('"') : null;
                if (DisplayModes.TryGetValue(t, out var mode)) vp.DisplayMode = new Display.DisplayModeDescription { EnglishName = mode };
                else if (t.Equals("_ShowGrid", StringComparison.OrdinalIgnoreCase) || t.Equals("_HideGrid", StringComparison.OrdinalIgnoreCase)) vp.ShowGrid = t.Equals("_ShowGrid", StringComparison.OrdinalIgnoreCase);
                else if (t.Equals("_CPlane", StringComparison.OrdinalIgnoreCase)) { if (!string.Equals(Arg(), "_Previous", StringComparison.OrdinalIgnoreCase) || !vp.RestorePrevious()) return false; }
                else if (t.Equals("-Export", StringComparison.OrdinalIgnoreCase))
                {
                    var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
                    if (!StandInFile.Write(Arg(), selected.Count > 0 ? selected : doc.Objects.ToList())) return false;
                }
                else if (t.Equals("-Import", StringComparison.OrdinalIgnoreCase))
                {
                    var read = StandInFile.Read(Arg());
                    if (read == null) return false;
                    foreach (var (g, a) in read) doc.Objects.Add(g, a);
                }
                else if (t.Equals("_SelAll", StringComparison.OrdinalIgnoreCase)) { foreach (var o in doc.Objects) doc.Objects.Select(o.Id, true); }
                else if (t.Equals("_SelNone", StringComparison.OrdinalIgnoreCase)) doc.Objects.UnselectAll();
                else if (!t.Equals("_Enter", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }
    }

    /// <summary>The host's part, as Rhino plays it: a document, an open Grasshopper canvas, the UI thread,
    /// loading and shutting down a plug-in.</summary>
    public static class StandInHost
    {
        internal static readonly BlockingCollection<Action> UiQueue = new BlockingCollection<Action>();

        /// <summary>Opens a new empty document (the active one) and an open Grasshopper canvas with an empty definition.</summary>
        public static RhinoDoc NewDocument(string name, string path)
        {
            RhinoDoc.ActiveDoc = new RhinoDoc(name, path);
            Grasshopper.Instances.ActiveCanvas = new Grasshopper.GUI.Canvas.GH_Canvas { Document = new Grasshopper.Kernel.GH_Document() };
            return RhinoDoc.ActiveDoc;
        }

        /// <summary>Closes the document and the Grasshopper canvas: no document is active.</summary>
        public static void CloseDocument()
        {
            RhinoDoc.ActiveDoc = null;
            Grasshopper.Instances.ActiveCanvas = null;
        }

        public static LoadReturnCode LoadPlugIn(PlugIn plugIn, out string errorMessage)
        {
            errorMessage = "";
            return plugIn.Load(ref errorMessage);
        }

        public static void ShutdownPlugIn(PlugIn plugIn) => plugIn.Shutdown();

        /// <summary>Runs the calls queued by RhinoApp.InvokeOnUiThread on the calling thread until stop is set.</summary>
        public static void RunUiThread(WaitHandle stop)
        {
            while (!stop.WaitOne(0))
                if (UiQueue.TryTake(out var action, 50)) action();
        }
    }

    /// <summary>The stand-in's own file format: the objects' geometry and attributes as JSON (every field kept).</summary>
    internal static class StandInFile
    {
        private class FieldResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (type.Assembly != typeof(StandInFile).Assembly) return base.CreateProperties(type, memberSerialization);
                var props = new List<JsonProperty>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var p = CreateProperty(f, memberSerialization);
                        p.PropertyName = t.Name + "." + f.Name; p.Readable = p.Writable = true;
                        props.Add(p);
                    }
                return props;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(), TypeNameHandling = TypeNameHandling.Auto,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor, ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        private class Entry { public GeometryBase Geometry; public ObjectAttributes Attributes; }

        public static bool Write(string path, IEnumerable<RhinoObject> objects)
        {
            try
            {
                var entries = objects.Select(o => new Entry { Geometry = o.Geometry, Attributes = o.Attributes }).ToList();
                File.WriteAllText(path, JsonConvert.SerializeObject(entries, Formatting.Indented, Settings));
                return true;
            }
            catch (Exception) { return false; }
        }

        public static List<(GeometryBase, ObjectAttributes)> Read(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(path), Settings).Select(e => (e.Geometry, e.Attributes)).ToList();
            }
            catch (Exception) { return null; }
        }
    }
}
