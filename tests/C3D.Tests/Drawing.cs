using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using CadTools;
using Newtonsoft.Json.Linq;

namespace C3D.Tests
{
    /// <summary>A fresh stand-in drawing (c3d-drawing.json: alignments Main St with profile FG and Cross St,
    /// surface EG with z = 100 + 0.004 x, two parcels) and the plug-in's DomainRouter as the pipes call it.</summary>
    public abstract class Drawing
    {
        protected static readonly string DrawingFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "c3d-drawing.json");
        private readonly DomainRouter _router = new DomainRouter();

        protected Drawing() { StandInHost.OpenDrawing("Test.dwg", DrawingFile); }

        protected JObject Call(string domain, string action, object args = null)
        {
            var req = args == null ? new JObject() : JObject.FromObject(args);
            if (domain != null) req["domain"] = domain;
            req["action"] = action;
            return JObject.Parse(_router.Route(req.ToString()));
        }

        protected JObject Draft(string action, object args = null) => Call("drafting", action, args);

        protected JObject Geometry(string handle) => (JObject)Draft("get_object_geometry", new { handle })["entities"][0];

        protected string Line(double x1, double y1, double x2, double y2, string layer = null) =>
            (string)Draft("draw_line", new { start = new { x = x1, y = y1 }, end = new { x = x2, y = y2 }, layer })["entityId"];

        protected static object Pt(double x, double y) => new { x, y };
    }
}
