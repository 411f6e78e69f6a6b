// Stand-in for the AutoCAD .NET API (Editor.Command): not the real product.
// The commands the stand-in knows, run on the active drawing with their prompt answers:
//   FILLET ["R" radius] [options] handle1 handle2   - two lines meet with a tangent arc (radius 0: a corner)
//   CHAMFER ["D" distance [distance2]] [options] handle1 handle2 - two lines meet with a bevel line at those distances
// A selection is an ObjectId or, as typed at the console, a hex handle; the Polyline option ("P") is not served.
// Each line keeps its part away from where the two meet. Any other name runs the [CommandMethod]
// of that name in the loaded assemblies' [CommandClass] types (in an assembly that names none, its
// public types), as the host runs a plug-in's command
// (the stand-in's own host commands read their prompt answers from Running); a name nothing defines
// is echoed as unknown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    internal static class StandInCommands
    {
        /// <summary>The editor and arguments (prompt answers) of the [CommandMethod] running on this thread.</summary>
        [ThreadStatic] internal static Tuple<Editor, object[]> Running;

        public static void Run(Editor ed, object[] args)
        {
            if (args == null || args.Length == 0) return;
            string name = Convert.ToString(args[0], CultureInfo.InvariantCulture).TrimStart('_', '.').ToUpperInvariant();
            ed.WriteMessage("\nCommand: " + string.Join(" ", Array.ConvertAll(args, a => Convert.ToString(a, CultureInfo.InvariantCulture))));
            if (name != "FILLET" && name != "CHAMFER")
            {
                var command = FindCommand(name);
                if (command == null) { ed.WriteMessage("\nUnknown command \"" + name + "\"."); return; }
                Running = Tuple.Create(ed, args);
                try { command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null); }
                finally { Running = null; }
                return;
            }
            double size = 0, size2 = double.NaN;
            var picked = new List<Line>();
            var db = ed.Document.Database;
            for (int i = 1; i < args.Length; i++)
            {
                string token = Convert.ToString(args[i], CultureInfo.InvariantCulture);
                if ((token.Equals("R", StringComparison.OrdinalIgnoreCase) || token.Equals("D", StringComparison.OrdinalIgnoreCase)) && i + 1 < args.Length)
                {
                    size = Convert.ToDouble(args[++i], CultureInfo.InvariantCulture);
                    // CHAMFER's Distance option asks for a second distance next (default: the first).
                    if (token.Equals("D", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length && !(args[i + 1] is ObjectId)
                        && double.TryParse(Convert.ToString(args[i + 1], CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double d2))
                    { size2 = d2; i++; }
                    continue;
                }
                // The Polyline option takes one 2D polyline; the stand-in fillets and chamfers lines only.
                if (token.Equals("P", StringComparison.OrdinalIgnoreCase)) { ed.WriteMessage("\n*Invalid selection*: the Polyline option takes a 2D polyline."); return; }
                if (args[i] is ObjectId id)
                {
                    if (id.Obj is Line line && !line.IsErased) picked.Add(line); else { ed.WriteMessage("\n*Invalid selection*"); return; }
                    continue;
                }
                if (token.Length > 1 && long.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h))
                {
                    try { if (db.GetObjectId(false, new Handle(h), 0).Obj is Line line && !line.IsErased) picked.Add(line); else { ed.WriteMessage("\n*Invalid selection* " + token); return; } }
                    catch (Runtime.Exception) { ed.WriteMessage("\n*Invalid selection* " + token); return; }
                }
            }
            if (picked.Count != 2) { ed.WriteMessage("\n*Invalid selection*: select two lines."); return; }
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var a = (Line)tr.GetObject(picked[0].ObjectId, OpenMode.ForWrite);
                var b = (Line)tr.GetObject(picked[1].ObjectId, OpenMode.ForWrite);
                var hits = new Point3dCollection();
                a.IntersectWith(b, Intersect.ExtendBoth, hits, IntPtr.Zero, IntPtr.Zero);
                if (hits.Count == 0) { ed.WriteMessage("\nLines are parallel."); return; }
                var x = hits[0];
                var ua = Away(a, x); var ub = Away(b, x);
                double half = Math.Acos(Math.Max(-1, Math.Min(1, ua.DotProduct(ub)))) / 2;
                Entity added = null;
                if (name == "FILLET")
                {
                    double t = size / Math.Tan(half);
                    Point3d ta = x + ua * t, tb = x + ub * t;
                    Trim(a, x, ta); Trim(b, x, tb);
                    if (size > 0)
                    {
                        var c = x + (ua + ub).GetNormal() * (size / Math.Sin(half));
                        double a1 = Math.Atan2(ta.Y - c.Y, ta.X - c.X), a2 = Math.Atan2(tb.Y - c.Y, tb.X - c.X);
                        added = StandInCurveMath.Norm(a2 - a1) <= Math.PI ? new Arc(c, size, a1, a2) : new Arc(c, size, a2, a1);
                    }
                }
                else
                {
                    Point3d ca = x + ua * size, cb = x + ub * (double.IsNaN(size2) ? size : size2);
                    Trim(a, x, ca); Trim(b, x, cb);
                    if (size > 0) added = new Line(ca, cb);
                }
                if (added != null)
                {
                    added.CopyPropertiesFrom(a);
                    ((BlockTableRecord)tr.GetObject(a.OwnerId, OpenMode.ForWrite)).AppendEntity(added);
                    tr.AddNewlyCreatedDBObject(added, true);
                }
                tr.Commit();
            }
        }

        private static MethodInfo FindCommand(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var classes = Array.ConvertAll(asm.GetCustomAttributes(typeof(Runtime.CommandClassAttribute), false), cc => ((Runtime.CommandClassAttribute)cc).Type);
                // An assembly of the API's users that names no command class has its commands in any of its public types.
                if (classes.Length == 0 && !asm.IsDynamic && Array.Exists(asm.GetReferencedAssemblies(), r => r.Name == typeof(Editor).Assembly.GetName().Name))
                    classes = asm.GetExportedTypes();
                foreach (var type in classes)
                    foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                        foreach (Runtime.CommandMethodAttribute a in m.GetCustomAttributes(typeof(Runtime.CommandMethodAttribute), false))
                            if (string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)) return m;
            }
            return null;
        }

        /// <summary>Unit vector from the meeting point along the part of the line that is kept (towards its far end).</summary>
        private static Vector3d Away(Line l, Point3d x) =>
            (l.StartPoint.DistanceTo(x) > l.EndPoint.DistanceTo(x) ? l.StartPoint - x : l.EndPoint - x).GetNormal();

        private static void Trim(Line l, Point3d x, Point3d to)
        {
            if (l.StartPoint.DistanceTo(x) > l.EndPoint.DistanceTo(x)) l.EndPoint = to; else l.StartPoint = to;
        }
    }
}
