using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using JalraRel.C3D.Automation.Commands;
using Newtonsoft.Json.Linq;

namespace C3DAutomation.Tests
{
    /// <summary>A stand-in drawing, empty or read from c3d-drawing.json (alignments Main St with profile FG
    /// and Cross St, surface EG with z = 100 + 0.004 x, two parcels), and the automation's
    /// HandleRequestDirect as the plug-in's loader calls it.</summary>
    public abstract class Automation
    {
        protected static readonly string DrawingFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "c3d-drawing.json");
        protected Document Doc { get; private set; }

        protected Automation(bool withDrawingFile = false)
        {
            Doc = StandInHost.OpenDrawing("Test.dwg", withDrawingFile ? DrawingFile : null);
        }

        protected JObject Call(string action, object args = null)
        {
            var req = args == null ? new JObject() : JObject.FromObject(args);
            req["action"] = action;
            return JObject.Parse(McpServerCommand.HandleRequestDirect(Doc, req.ToString()));
        }
    }
}
