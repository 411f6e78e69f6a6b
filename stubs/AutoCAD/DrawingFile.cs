// Stand-in for the AutoCAD/Civil 3D drawing file: not the real product. The stand-in's drawings are
// plain JSON, points as {"x","y"[,"z"]}, angles in degrees:
// { "layers":   [ {"name","color"} ],
//   "entities": [ {"type":"line","start","end"} | {"type":"polyline","vertices":[{"x","y","bulge"}],"closed"}
//                 | {"type":"circle","center","radius"} | {"type":"arc","center","radius","startAngle","endAngle"}
//                 | {"type":"text","position","text","height","rotation"} ]   (each may have "layer"),
//   "alignments": [ {"name","startStation","vertices":[{"x","y","bulge"}],"profiles":[{"name","pvis":[{"station","elevation"}]}]} ],
//   "surfaces":   [ {"name","points":[{"x","y","z"}]} ] }
// (blocks, layouts and view frames: see Automation/Sheets.cs)
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Ac = Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static partial class StandInDrawingFile
    {
        public static void Read(Ac.Database db, string json)
        {
            var root = JObject.Parse(json);
            var layers = (Ac.LayerTable)db.LayerTableId.Obj;
            var ms = Civil.ApplicationServices.CivilDocument.ModelSpace(db);
            foreach (JObject l in root["layers"] as JArray ?? new JArray())
                layers.Add(new Ac.LayerTableRecord { Name = (string)l["name"], Color = Color.FromColorIndex(ColorMethod.ByAci, (short)((int?)l["color"] ?? 7)), LinetypeObjectId = ((Ac.LinetypeTable)db.LinetypeTableId.Obj)["Continuous"] });

            foreach (JObject e in root["entities"] as JArray ?? new JArray())
            {
                Ac.Entity entity;
                switch ((string)e["type"])
                {
                    case "line": entity = new Ac.Line(P(e["start"]), P(e["end"])); break;
                    case "circle": entity = new Ac.Circle(P(e["center"]), Vector3d.ZAxis, (double)e["radius"]); break;
                    case "arc": entity = new Ac.Arc(P(e["center"]), (double)e["radius"], Rad(e["startAngle"]), Rad(e["endAngle"])); break;
                    case "text": entity = new Ac.DBText { Position = P(e["position"]), TextString = (string)e["text"] ?? "", Height = (double?)e["height"] ?? 2.5, Rotation = Rad(e["rotation"]) }; break;
                    case "polyline":
                        var pl = new Ac.Polyline();
                        int i = 0;
                        foreach (JObject v in (JArray)e["vertices"]) pl.AddVertexAt(i++, new Point2d((double)v["x"], (double)v["y"]), (double?)v["bulge"] ?? 0, 0, 0);
                        pl.Closed = (bool?)e["closed"] ?? false;
                        entity = pl;
                        break;
                    default: throw new FormatException("Unknown entity type '" + e["type"] + "' in the drawing file.");
                }
                entity.Layer = EnsureLayer(db, (string)e["layer"] ?? "0");
                ms.AppendEntity(entity);
            }

            foreach (JObject a in root["alignments"] as JArray ?? new JArray())
            {
                var chain = new Ac.Polyline();
                int i = 0;
                foreach (JObject v in (JArray)a["vertices"]) chain.AddVertexAt(i++, new Point2d((double)v["x"], (double)v["y"]), (double?)v["bulge"] ?? 0, 0, 0);
                var alignment = new Alignment((string)a["name"], chain.StandInSegs) { StartingStation = (double?)a["startStation"] ?? 0, Layer = EnsureLayer(db, (string)a["layer"] ?? "0") };
                var id = ms.AppendEntity(alignment);
                foreach (JObject p in a["profiles"] as JArray ?? new JArray())
                {
                    var profile = new Profile((string)p["name"], id) { Layer = alignment.Layer };
                    foreach (JObject v in (JArray)p["pvis"]) profile.Points.Add(((double)v["station"], (double)v["elevation"]));
                    profile.Points.Sort((x, y) => x.Station.CompareTo(y.Station));
                    db.Register(profile, id);
                }
            }

            foreach (JObject s in root["surfaces"] as JArray ?? new JArray())
            {
                var surface = new TinSurface((string)s["name"]) { Layer = EnsureLayer(db, (string)s["layer"] ?? "0") };
                foreach (JObject v in (JArray)s["points"]) surface.AddPoint((double)v["x"], (double)v["y"], (double)v["z"]);
                ms.AppendEntity(surface);
            }
            ReadSheets(db, root);
        }

        private static string EnsureLayer(Ac.Database db, string name)
        {
            var layers = (Ac.LayerTable)db.LayerTableId.Obj;
            if (!layers.Has(name)) layers.Add(new Ac.LayerTableRecord { Name = name, LinetypeObjectId = ((Ac.LinetypeTable)db.LinetypeTableId.Obj)["Continuous"] });
            return name;
        }

        private static Point3d P(JToken t) => new Point3d((double)t["x"], (double)t["y"], (double?)t["z"] ?? 0);
        private static double Rad(JToken t) => t == null ? 0 : (double)t * Math.PI / 180;
    }
}
