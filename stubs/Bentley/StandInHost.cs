// Stand-in host (not the real product): opens a design file in memory, optionally filled from a scene
// file of this stand-in's own plain JSON (see README), and loads add-ins as the host does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.CifNET.SDK.Edit;
using Bentley.Civil.Subsurface.SDKNet;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.TerrainModelNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Bentley.MstnPlatformNET
{
    /// <summary>
    /// Builds an in-memory session from a scene JSON file. OpenSceneFile looks for the design file
    /// in the scene's own folder, using the scene's "file" entry or, failing that, the scene's name
    /// with .dgn. OpenDesignFile loads the active model, then each reference model as an
    /// attachment, into a new connection, and only afterwards replaces the session and the current
    /// connection. LoadAddIn requires exactly one [AddIn]-marked type in the assembly, creates it
    /// and calls its Run. Element coordinates are scaled by uorPerMaster, while terrain and
    /// alignment coordinates are read as given.
    /// </summary>
    public static class StandInHost
    {
        /// <summary>Opens a scene file; the design file is its "file" (default: the scene's name with .dgn) beside it.</summary>
        public static void OpenSceneFile(string scenePath)
        {
            var scene = JObject.Parse(File.ReadAllText(scenePath));
            string dir = Path.GetDirectoryName(Path.GetFullPath(scenePath))!;
            OpenDesignFile(Path.Combine(dir, (string?)scene["file"] ?? Path.GetFileNameWithoutExtension(scenePath) + ".dgn"), scene);
        }

        /// <summary>Opens a design file (empty, or holding the scene) as the active file of a new session.</summary>
        public static void OpenDesignFile(string fileName, JObject? scene = null)
        {
            scene ??= new JObject();
            var connection = new ConsensusConnectionEdit();
            var active = LoadModel(fileName, scene, connection);
            connection.Active = active;
            connection.All.Add(active);
            foreach (JObject r in scene["references"] ?? new JArray())
            {
                string refFile = Path.Combine(Path.GetDirectoryName(fileName) ?? "", (string?)r["file"] ?? "reference.dgn");
                var gm = LoadModel(refFile, r, connection);
                gm.DgnModel!.Attachment = new DgnAttachment { AttachFileName = refFile, AttachModelName = gm.DgnModel.ModelName, AttachDescription = (string?)r["description"] ?? "" };
                connection.All.Add(gm);
            }
            Session.Instance = new Session { ActiveFile = active.DgnModel!.GetDgnFile(), ActiveModel = active.DgnModel };
            ConsensusConnectionEdit.Current = connection;
        }

        public static void CloseDesignFile()
        {
            ConsensusConnectionEdit.Current = null;
            if (Session.Instance != null) Session.Instance = new Session();
        }

        /// <summary>Creates the assembly's [AddIn] class with a descriptor handle and calls its Run, as the host loads an add-in.</summary>
        public static AddIn LoadAddIn(Assembly assembly, params string[] commandLine)
        {
            Session.Instance ??= new Session();
            var type = assembly.GetTypes().Single(t => t.GetCustomAttribute<AddInAttribute>() != null);
            // Passes a zero descriptor handle, where the real host passes the add-in's own
            // descriptor.
            var addIn = (AddIn)Activator.CreateInstance(type, new object[] { IntPtr.Zero });
            addIn.RunByHost(commandLine);
            return addIn;
        }

        public static void UnloadAddIn(AddIn addIn) => addIn.UnloadByHost();

        // ── scene reading (coordinates in master units) ──────────────────────

        private static readonly JsonSerializer Reader = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new AllPropertiesResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
        });

        /// <summary>Fills every property that has a setter, public or not, from the key of the same name.</summary>
        private sealed class AllPropertiesResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
                => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.GetSetMethod(true) != null).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Writable = p.Readable = true;
                return p;
            }
        }

        private static List<T> ListOf<T>(JToken? token) => token?.ToObject<List<T>>(Reader) ?? new List<T>();
        private static DPoint3d Point(JToken t, double scale = 1) => new DPoint3d((double)t[0]! * scale, (double)t[1]! * scale, t.Count() > 2 ? (double)t[2]! * scale : 0);

        private static GeometricModel LoadModel(string fileName, JObject s, ConsensusConnectionEdit connection)
        {
            var file = new DgnFile(fileName);
            var model = new DgnModel(file, (string?)s["model"] ?? "Default");
            double uor = model.Info.UorPerMaster = (double?)s["uorPerMaster"] ?? 1.0;
            model.Info.MasterUnit.Label = (string?)s["masterUnit"] ?? "m";
            foreach (var level in s["levels"] ?? new JArray()) file.Levels.CreateLevel((string)level!);
            foreach (JObject e in s["elements"] ?? new JArray()) AddElement(model, e, uor);

            var gm = new GeometricModel
            {
                DgnModel = model, Connection = connection,
                FeatureDefinitionList = ListOf<FeatureDefinition>(s["featureDefinitions"]),
                AnnotationDefinitionList = ListOf<AnnotationDefinition>(s["annotationDefinitions"]),
                AnnotationGroupList = ListOf<AnnotationGroup>(s["annotationGroups"]),
            };
            if (s["drainage"] is JObject d)
            {
                gm.Subsurface = new SubsurfaceModel();
                gm.Subsurface.Nodes.AddRange(ListOf<Node>(d["nodes"]));
                gm.Subsurface.Links.AddRange(ListOf<Link>(d["links"]));
                gm.Subsurface.Reaches.AddRange(ListOf<Reach>(d["reaches"]));
            }
            foreach (JObject t in s["terrains"] ?? new JArray())
            {
                var dtm = new DTM();
                dtm.Points.AddRange(t["points"]!.Select(p => Point(p)));
                dtm.Triangles.AddRange(t["triangles"]!.Select(x => x.ToObject<int[]>()!));
                gm.TerrainList.Add(new TerrainSurface { Name = (string?)t["name"] ?? "", FeatureName = (string?)t["featureName"] ?? "", FeatureDescription = (string?)t["featureDescription"] ?? "", DTM = dtm });
            }
            foreach (JObject a in s["alignments"] ?? new JArray()) LoadAlignment(gm, a);
            return gm;
        }

        private static void AddElement(DgnModel model, JObject e, double uor)
        {
            var pts = (e["points"] ?? new JArray()).Select(p => Point(p, uor)).ToArray();
            Element element;
            switch ((string?)e["type"])
            {
                case "line": element = new LineElement(model, null, new DSegment3d(pts[0], pts[1])); break;
                case "linestring": element = new LineStringElement(model, null, pts); break;
                case "arc":
                    double r = (double)e["radius"]! * uor, sweep = ((double?)e["sweepDeg"] ?? 360) * Math.PI / 180;
                    var ellipse = new DEllipse3d { Center = Point(e["center"]!, uor), Vector0 = new DVector3d(r, 0, 0), Vector90 = new DVector3d(0, r, 0), StartRadians = ((double?)e["startDeg"] ?? 0) * Math.PI / 180, SweepAngle = new Angle { Radians = sweep } };
                    element = ellipse.IsFull() ? new EllipseElement(model, ellipse) : (Element)new ArcElement(model, ellipse);
                    break;
                case "text":
                    var style = new DgnTextStyle("Standard", model.File);
                    style.SetProperty(TextStyleProperty.Height, ((double?)e["height"] ?? 2.5) * uor);
                    style.SetProperty(TextStyleProperty.Width, ((double?)e["height"] ?? 2.5) * uor);
                    var block = new TextBlock(style, model);
                    block.AppendText((string)e["text"]!);
                    block.SetUserOrigin(Point(e["origin"]!, uor));
                    element = TextHandlerBase.CreateElement(null, block);
                    break;
                default: throw new InvalidDataException("Unknown scene element type: " + e["type"]);
            }
            if (e["level"] != null) element.LevelId = (model.File.Levels.GetLevelByName((string)e["level"]!) ?? model.File.Levels.CreateLevel((string)e["level"]!)).LevelId;
            element.AddToModel();
        }

        private static void LoadAlignment(GeometricModel gm, JObject a)
        {
            var cv = new CurveVector { Boundary = CurveVector.BoundaryType.Open };
            if (a["points"] is JArray pts) cv.Primitives.Add(new CurvePrimitive { Points = pts.Select(p => Point(p)).ToList() });
            foreach (JObject g in a["geometry"] ?? new JArray())
            {
                if (g["line"] is JArray line) cv.Primitives.Add(new CurvePrimitive { Line = new DSegment3d(Point(line[0]), Point(line[1])) });
                if (g["arc"] is JObject arc)
                {
                    double r = (double)arc["radius"]!;
                    cv.Primitives.Add(new CurvePrimitive { Arc = new DEllipse3d { Center = Point(arc["center"]!), Vector0 = new DVector3d(r, 0, 0), Vector90 = new DVector3d(0, r, 0), StartRadians = (double)arc["startDeg"]! * Math.PI / 180, SweepAngle = new Angle { Radians = (double)arc["sweepDeg"]! * Math.PI / 180 } } });
                }
            }
            var al = gm.CreateAlignmentByCurveVector(cv);
            al.SetFeatureDefinition((string?)a["featureName"] ?? "", (string?)a["name"] ?? "");
            al.FeatureDescription = (string?)a["featureDescription"] ?? "";
            al.IsFinalElement = (bool?)a["isFinal"] ?? true;
            if (a["startStation"] != null) al.AddStationing((double)a["startStation"]!, 0, true);
            foreach (JObject p in a["profiles"] ?? new JArray())
            {
                var v = p["points"]!.Select(x => Point(x)).ToList();
                var lines = Enumerable.Range(0, v.Count - 1).Select(i => (ProfileElement)new ProfileLine(v[i], v[i + 1])).ToArray();
                var profile = al.CreateProfileByProfileElement(lines.Length == 1 ? lines[0] : new ProfileComplex(lines), (bool?)p["active"] ?? false, false);
                profile.SetFeatureDefinition((string?)p["name"] ?? "");
            }
            al.Sections = ListOf<SuperElevationSection>(a["superElevationSections"]);
            al.CantList = ListOf<Cant>(a["cants"]);
        }
    }
}
