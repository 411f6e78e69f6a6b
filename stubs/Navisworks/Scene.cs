// Stand-in for the Navisworks .NET API: not the real product. The stand-in's own scene file, plain JSON,
// that a document is opened from and saved to (SaveFile). Shape (all lists optional):
// { "units": "Meters",
//   "models": [ { "file": "Structure.rvt", "name": "...", "items": [ <item> ] } ],
//     <item> = { "id": "<guid>", "name": "...", "class": "...", "box": [[minX,minY,minZ],[maxX,maxY,maxZ]],
//                "properties": { "<category>": { "<property>": "text" or number } }, "children": [ <item> ] }
//   "clashTests": [ { "name": "...", "tolerance": 0.01, "selectionA": ["<item id>"], "selectionB": [...] } ],  (run on opening)
//   "viewpoints": [ { "name": "...", "position": [x,y,z], "rotation": [a,b,c,d], "projection": "Perspective" } ],
//   "selectionSets": [ { "name": "...", "items": ["<item id>"] } ],
//   "grids": [ { "name": "...", "active": true, "x": [{"name":"A","at":0}], "y": [...], "levels": [{"name":"L1","elevation":0}] } ],
//   "tasks": [ { "name": "...", "type": "Construct", "plannedStart": "2025-01-06", "plannedEnd": "...",
//                "actualStart": "...", "actualEnd": "...", "children": [ <task> ] } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Timeliner;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Navisworks.Api
{
    internal static class Scene
    {
        internal class File
        {
            public string Units = "Meters";
            public List<ModelEntry> Models = new List<ModelEntry>();
            public List<TestEntry>? ClashTests;
            public List<ViewpointEntry>? Viewpoints;
            public List<SetEntry>? SelectionSets;
            public List<GridEntry>? Grids;
            public List<TaskEntry>? Tasks;
        }
        internal class ModelEntry { public string File = ""; public string? Id, Name, Class; public List<ItemEntry>? Items; }
        internal class ItemEntry
        {
            public string? Id, Class; public string Name = ""; public double[][]? Box;
            public Dictionary<string, Dictionary<string, JToken>>? Properties; public List<ItemEntry>? Children;
        }
        internal class TestEntry { public string Name = ""; public double Tolerance = 0.01; public List<string>? SelectionA, SelectionB; }
        internal class ViewpointEntry { public string Name = ""; public string? Id, Projection; public double[]? Position, Rotation; }
        internal class SetEntry { public string Name = ""; public string? Id; public List<string>? Items; }
        internal class GridEntry { public string Name = ""; public bool Active; public List<LineEntry>? X, Y; public List<LevelEntry>? Levels; }
        internal class LineEntry { public string Name = ""; public double At; }
        internal class LevelEntry { public string Name = ""; public double Elevation; }
        internal class TaskEntry
        {
            public string Name = ""; public string? Type;
            public DateTime? PlannedStart, PlannedEnd, ActualStart, ActualEnd; public List<TaskEntry>? Children;
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented,
        };

        private static Guid IdOf(string? id) => id == null ? Guid.NewGuid() : Guid.Parse(id);

        internal static Document Load(string path)
        {
            var file = JsonConvert.DeserializeObject<File>(System.IO.File.ReadAllText(path), Settings) ?? new File();
            var doc = new Document(path, (Units)Enum.Parse(typeof(Units), file.Units, true)) { Source = file };
            foreach (var m in file.Models)
            {
                var root = new ModelItem(IdOf(m.Id), m.Name ?? Path.GetFileName(m.File), m.Class ?? "File", null, null);
                foreach (var i in m.Items ?? new List<ItemEntry>()) AddItem(i, root);
                doc.Models.List.Add(new Model(m.File, root));
            }
            ModelItemCollection Items(List<string>? ids)
            {
                var c = new ModelItemCollection();
                foreach (var id in ids ?? new List<string>())
                    c.Add(doc.FindItem(Guid.Parse(id)) ?? throw new InvalidDataException("Scene refers to unknown item " + id));
                return c;
            }
            foreach (var v in file.Viewpoints ?? new List<ViewpointEntry>())
            {
                var vp = doc.CurrentViewpoint.CreateCopy();
                if (v.Position != null) vp.Position = new Point3D(v.Position[0], v.Position[1], v.Position[2]);
                if (v.Rotation != null) vp.Rotation = new Rotation3D(v.Rotation[0], v.Rotation[1], v.Rotation[2], v.Rotation[3]);
                if (v.Projection != null) vp.Projection = (ViewpointProjection)Enum.Parse(typeof(ViewpointProjection), v.Projection, true);
                doc.SavedViewpoints.List.Add(new SavedViewpoint(vp) { DisplayName = v.Name, Guid = IdOf(v.Id) });
            }
            foreach (var s in file.SelectionSets ?? new List<SetEntry>())
                doc.SelectionSets.Value.List.Add(new SelectionSet(Items(s.Items)) { DisplayName = s.Name, Guid = IdOf(s.Id) });
            foreach (var g in file.Grids ?? new List<GridEntry>())
            {
                var system = new GridSystem
                {
                    DisplayName = g.Name,
                    XLines = (g.X ?? new List<LineEntry>()).Select(l => new GridLine { Name = l.Name, At = l.At }).ToList(),
                    YLines = (g.Y ?? new List<LineEntry>()).Select(l => new GridLine { Name = l.Name, At = l.At }).ToList(),
                    Levels = (g.Levels ?? new List<LevelEntry>()).Select(l => new GridLevel { DisplayName = l.Name, Elevation = l.Elevation }).ToList(),
                };
                doc.Grids.SystemList.Add(system);
                if (g.Active) doc.Grids.ActiveSystem = system;
            }
            foreach (var t in file.ClashTests ?? new List<TestEntry>())
            {
                var test = new ClashTest { DisplayName = t.Name, Tolerance = t.Tolerance };
                test.SelectionA.Selection.CopyFrom(Items(t.SelectionA));
                test.SelectionB.Selection.CopyFrom(Items(t.SelectionB));
                doc.Clash.TestsData.Tests.List.Add(test);
                doc.Clash.TestsData.TestsRunTest(test);
            }
            doc.Timeliner.TaskList.AddRange((file.Tasks ?? new List<TaskEntry>()).Select(ToTask));
            return doc;
        }

        private static void AddItem(ItemEntry e, ModelItem parent)
        {
            BoundingBox3D? box = e.Box == null ? null
                : new BoundingBox3D(new Point3D(e.Box[0][0], e.Box[0][1], e.Box[0][2]), new Point3D(e.Box[1][0], e.Box[1][1], e.Box[1][2]));
            var item = new ModelItem(IdOf(e.Id), e.Name, e.Class ?? "", box, parent);
            foreach (var c in e.Properties ?? new Dictionary<string, Dictionary<string, JToken>>())
            {
                var category = new PropertyCategory(c.Key, c.Key);
                foreach (var p in c.Value)
                    category.Add(p.Key, p.Key, p.Value.Type == JTokenType.String ? VariantData.FromDisplayString((string)p.Value!) : VariantData.FromDouble((double)p.Value));
                item.AddCategory(category);
            }
            foreach (var child in e.Children ?? new List<ItemEntry>()) AddItem(child, item);
        }

        private static TimelinerTask ToTask(TaskEntry e)
        {
            var task = new TimelinerTask
            {
                DisplayName = e.Name, SimulationTaskTypeName = e.Type ?? "",
                PlannedStartDate = e.PlannedStart, PlannedEndDate = e.PlannedEnd, ActualStartDate = e.ActualStart, ActualEndDate = e.ActualEnd,
            };
            task.ChildList.AddRange((e.Children ?? new List<TaskEntry>()).Select(ToTask));
            return task;
        }

        /// <summary>Writes the document's current state; boxes are written where the transform overrides put them.</summary>
        internal static void Save(Document doc, string path)
        {
            double[] P(Point3D p) => new[] { p.X, p.Y, p.Z };
            List<string> Ids(IEnumerable<ModelItem> items) => items.Select(i => i.InstanceGuid.ToString()).ToList();
            ItemEntry ToEntry(ModelItem i) => new ItemEntry
            {
                Id = i.InstanceGuid.ToString(), Name = i.DisplayName, Class = i.ClassName,
                Box = i.PlacedBox == null ? null : new[] { P(i.PlacedBox.Min), P(i.PlacedBox.Max) },
                Properties = i.PropertyCategories.Skip(1).ToDictionary(c => c.DisplayName, c => c.Properties.ToDictionary(
                    p => p.DisplayName, p => p.Value.IsDisplayString ? (JToken)p.Value.ToString() : double.Parse(p.Value.ToString(), System.Globalization.CultureInfo.InvariantCulture))),
                Children = i.Children.Select(ToEntry).ToList(),
            };
            var file = new File
            {
                Units = doc.Units.ToString(),
                Models = doc.Models.Select(m => new ModelEntry
                {
                    File = m.FileName, Id = m.RootItem.InstanceGuid.ToString(), Name = m.RootItem.DisplayName, Class = m.RootItem.ClassName,
                    Items = m.RootItem.Children.Select(ToEntry).ToList(),
                }).ToList(),
                ClashTests = doc.Clash.TestsData.Tests.OfType<ClashTest>().Select(t => new TestEntry
                {
                    Name = t.DisplayName, Tolerance = t.Tolerance, SelectionA = Ids(t.SelectionA.Selection.Items), SelectionB = Ids(t.SelectionB.Selection.Items),
                }).ToList(),
                Viewpoints = doc.SavedViewpoints.OfType<SavedViewpoint>().Select(v => new ViewpointEntry
                {
                    Name = v.DisplayName, Id = v.Guid.ToString(), Position = P(v.Viewpoint.Position),
                    Rotation = new[] { v.Viewpoint.Rotation.A, v.Viewpoint.Rotation.B, v.Viewpoint.Rotation.C, v.Viewpoint.Rotation.D },
                    Projection = v.Viewpoint.Projection.ToString(),
                }).ToList(),
                SelectionSets = doc.SelectionSets.Value.OfType<SelectionSet>().Select(s => new SetEntry { Name = s.DisplayName, Id = s.Guid.ToString(), Items = Ids(s.Items) }).ToList(),
                // Grids and tasks are never changed by the code, so they are written as they were read.
                Grids = doc.Source?.Grids,
                Tasks = doc.Source?.Tasks,
            };
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(file, Settings));
        }
    }
}
