/*
 * Base class for the Revit job tests. Each test instance starts StandInHost, loads the scene,
 * wraps the application in a UIApplication, and looks up the ids of the Level and the ViewPlan
 * named "Level 1". Call turns an anonymous argument object into the JSON request and passes it
 * straight to HandlerEntry.Handle, parsing the reply; Ok adds a success check. The remaining
 * helpers build points, load families, and create grids and ducts through Ok, returning ids as
 * longs.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using JalraRel.Revit.Handler;
using Newtonsoft.Json.Linq;

namespace Revit.Tests
{
    /// <summary>
    /// Opens the start's scene in a fresh stand-in Revit and calls HandlerEntry.Handle as the plug-in's loader does.
    /// Keys are the hidden table members' placeholder names: "edt" action, "eds" command, and so on.
    /// </summary>
    public abstract class RevitTest
    {
        protected static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        protected readonly Document Doc;
        protected readonly UIApplication App;
        protected readonly long Level1, Plan;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a freshly loaded
        /// scene and fresh Level1 and Plan ids.
        /// </summary>
        protected RevitTest()
        {
            StandInHost.Start();
            Doc = StandInHost.LoadScene(Path.Combine(Dir, "revit", "scene.json"));
            App = new UIApplication(StandInHost.Application);
            Level1 = Id<Level>("Level 1");
            Plan = Id<ViewPlan>("Level 1");
        }

        /// <summary>
        /// JObject.FromObject turns the anonymous object's property names into keys. Action and
        /// command are written afterwards, so they overwrite any same-named keys in args.
        /// </summary>
        protected JObject Call(string action, string command, object? args = null)
        {
            var request = args == null ? new JObject() : JObject.FromObject(args);
            request["edt"] = action;
            request["eds"] = command;
            return JObject.Parse(HandlerEntry.Handle(request.ToString(), App));
        }

        /// <summary>Calls and checks success; returns the reply.</summary>
        protected JObject Ok(string action, string command, object? args = null)
        {
            var reply = Call(action, command, args);
            // Handlers report success under different keys, and a missing key falls through to the
            // next one. If none is present, or the value found is null or false, the test fails
            // with the whole reply in the message; a reply with only Found true passes.
            if ((bool?)(reply["success"] ?? reply["getstring429"] ?? reply["Success"] ?? reply["Selected"] ?? reply["Found"]) != true)
                throw new Xunit.Sdk.XunitException($"{action}/{command} failed: {reply}");
            return reply;
        }

        /// <summary>
        /// First throws when no element of type T has exactly this name, so a typo fails the test
        /// here rather than later.
        /// </summary>
        protected long Id<T>(string name) where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).First(e => e.Name == name).Id.Value;
        /// <summary>
        /// z defaults to 0, so plan points need only x and y.
        /// </summary>
        protected static object P(double x, double y, double z = 0) => new { getstring380 = x, getstring381 = y, getstring382 = z };

        /// <summary>
        /// Takes the first type listed in the reply, so the family file must yield at least one
        /// type.
        /// </summary>
        protected long LoadFamily(string file) => (long)Ok("eey", "family", new { path = Path.Combine(Dir, "revit", file) })["types"]![0]!["id"]!;

        protected long Grid(double x1, double y1, double x2, double y2, string? name = null)
            => (long)Ok("eev", "getstring1040", new { getstring302 = P(x1, y1), getstring303 = P(x2, y2), getstring290 = name })["gridId"]!;

        /// <summary>
        /// Runs along X from the origin at height 9 on Level 1; Duct(10) ends at (10, 0, 9).
        /// </summary>
        protected long Duct(double length) => (long)Ok("eex", "getstring715", new { getstring298 = Level1, getstring302 = P(0, 0, 9), getstring303 = P(length, 0, 9) })["ductId"]!;
    }
}
