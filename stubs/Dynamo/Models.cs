// Stand-in for Dynamo's model API (Dynamo.Models, Dynamo.Search, Dynamo.Search.SearchElements):
// not the real product. One model with a current home workspace, the node commands, a run that
// computes every node's value and raises EvaluationCompleted, graph files in the stand-in's own
// JSON (see WorkspaceModel.Save) and a small node library to search.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Search;
using Dynamo.Search.SearchElements;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;

namespace Dynamo.Models
{
    public sealed class EvaluationCompletedEventArgs : EventArgs { }

    public sealed class EngineController { }

    public sealed class PathManager
    {
        internal PathManager(string dataFolder)
        {
            PackagesDirectories = new[] { Directory.CreateDirectory(Path.Combine(dataFolder, "packages")).FullName };
            DefinitionDirectories = new[] { Directory.CreateDirectory(Path.Combine(dataFolder, "definitions")).FullName };
        }

        public IEnumerable<string> PackagesDirectories { get; }
        public IEnumerable<string> DefinitionDirectories { get; }
    }

    public class DynamoModel
    {
        /// <summary>Starts with an empty home workspace; packages and definitions sit under dataFolder.</summary>
        public DynamoModel(string hostName, string dataFolder)
        {
            HostName = hostName;
            PathManager = new PathManager(dataFolder);
            AddHomeWorkspace();
        }

        public string HostName { get; }
        public WorkspaceModel CurrentWorkspace { get; private set; } = null!;
        public PathManager PathManager { get; }
        public EngineController EngineController { get; } = new EngineController();
        public NodeSearchModel SearchModel { get; } = new NodeSearchModel();

        public event EventHandler<EvaluationCompletedEventArgs>? EvaluationCompleted;

        public void AddHomeWorkspace() => CurrentWorkspace = new WorkspaceModel("Home");

        public void ExecuteCommand(RecordableCommand command) => command.Execute(this);

        /// <summary>Reads a graph written by WorkspaceModel.Save into a new current workspace.</summary>
        public void OpenFileFromPath(string path, bool forceManualExecutionMode = false)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var ws = new WorkspaceModel((string?)json["name"] ?? Path.GetFileNameWithoutExtension(path));
            var byId = new Dictionary<string, NodeModel>();
            foreach (JObject n in json["nodes"] ?? new JArray())
            {
                var node = SearchModel.Find((string)n["type"]!)?.CreateNode()
                    ?? throw new InvalidDataException($"unknown node type '{n["type"]}' in {path}");
                node.GUID = Guid.Parse((string)n["id"]!);
                node.Name = (string?)n["name"] ?? node.Name;
                node.X = (double?)n["x"] ?? 0;
                node.Y = (double?)n["y"] ?? 0;
                if (n["value"] is JToken v && v.Type != JTokenType.Null) node.SavedValue = v;
                byId[node.GUID.ToString()] = node;
                ws.AddNode(node);
            }
            foreach (JObject c in json["connectors"] ?? new JArray())
                ConnectorModel.ByNodesAndIndices(byId[(string)c["start"]!], byId[(string)c["end"]!], (int)c["startIndex"]!, (int)c["endIndex"]!);
            ws.FileName = path;
            ws.HasUnsavedChanges = false;
            // forceManualExecutionMode is ignored here; in Dynamo it opens the graph in manual run
            // mode, so the graph is not run on opening.
            CurrentWorkspace = ws;
        }

        /// <summary>Computes every node of the current workspace from its inputs, then raises EvaluationCompleted.</summary>
        private void Run()
        {
            var done = new Dictionary<NodeModel, object?>();
            foreach (var node in CurrentWorkspace.Nodes) Evaluate(node, done, new HashSet<NodeModel>());
            EvaluationCompleted?.Invoke(this, new EvaluationCompletedEventArgs());
        }

        private static object? Evaluate(NodeModel node, Dictionary<NodeModel, object?> done, HashSet<NodeModel> path)
        {
            if (done.TryGetValue(node, out var known)) return known;
            if (!path.Add(node)) throw new InvalidOperationException("the graph has a cycle");
            node.NodeInfos.Clear();
            node.State = ElementState.Active;
            object? value = null;
            var open = node.InPorts.Where(p => p.Connectors.Count == 0).Select(p => p.Name).ToList();
            try
            {
                var inputs = node.InPorts.Select(p => p.Connectors.Count == 0 ? null : Evaluate(p.Connectors[0].Start.Owner, done, path)).ToArray();
                if (open.Count > 0)
                {
                    node.State = ElementState.Warning;
                    node.NodeInfos.Add(new NodeInfo("input not connected: " + string.Join(", ", open), ElementState.Warning));
                }
                else value = node.Evaluate(inputs);
            }
            catch (Exception ex)
            {
                node.State = ElementState.Error;
                node.NodeInfos.Add(new NodeInfo(ex.Message, ElementState.Error));
            }
            path.Remove(node);
            node.CachedValue = new MirrorData(value);
            return done[node] = value;
        }

        public abstract class RecordableCommand
        {
            internal abstract void Execute(DynamoModel model);
        }

        public sealed class CreateNodeCommand : RecordableCommand
        {
            private readonly string? _id, _name;
            private readonly NodeModel? _node;
            private readonly double _x, _y;

            /// <summary>Creates a library node by its creation name, with the given id.</summary>
            public CreateNodeCommand(string nodeId, string nodeName, double x, double y, bool defaultPosition, bool transformCoordinates)
            { _id = nodeId; _name = nodeName; _x = x; _y = y; }

            /// <summary>Adds a node already made.</summary>
            public CreateNodeCommand(NodeModel node, double x, double y, bool defaultPosition, bool transformCoordinates)
            { _node = node; _x = x; _y = y; }

            internal override void Execute(DynamoModel model)
            {
                var node = _node ?? model.SearchModel.Find(_name!)?.CreateNode();
                if (node == null) return;
                if (_id != null) node.GUID = Guid.Parse(_id);
                // The node always takes the given x and y here, and defaultPosition and
                // transformCoordinates are ignored; in Dynamo, a command made with defaultPosition
                // true places the node at a default spot instead.
                node.X = _x;
                node.Y = _y;
                model.CurrentWorkspace.AddNode(node);
            }
        }

        /// <summary>Sets a node's public property by name from text; an unknown name changes nothing.</summary>
        public sealed class UpdateModelValueCommand : RecordableCommand
        {
            private readonly Guid _id;
            private readonly string _name, _value;

            public UpdateModelValueCommand(Guid modelGuid, string name, string value) { _id = modelGuid; _name = name; _value = value; }

            internal override void Execute(DynamoModel model)
            {
                var node = model.CurrentWorkspace.Nodes.FirstOrDefault(n => n.GUID == _id);
                var prop = node?.GetType().GetProperty(_name);
                if (prop == null || !prop.CanWrite) return;
                prop.SetValue(node, Convert.ChangeType(_value, prop.PropertyType, CultureInfo.InvariantCulture));
                model.CurrentWorkspace.HasUnsavedChanges = true;
            }
        }

        public sealed class DeleteModelCommand : RecordableCommand
        {
            private readonly Guid _id;
            public DeleteModelCommand(Guid modelGuid) { _id = modelGuid; }

            internal override void Execute(DynamoModel model)
            {
                // Only nodes are searched here, so the id of a connector or any other model
                // matches nothing; Dynamo's command can delete other models by id too.
                var node = model.CurrentWorkspace.Nodes.FirstOrDefault(n => n.GUID == _id);
                if (node != null) model.CurrentWorkspace.RemoveNode(node);
            }
        }

        public sealed class RunCancelCommand : RecordableCommand
        {
            private readonly bool _cancel;
            public RunCancelCommand(bool showErrors, bool cancelRun) { _cancel = cancelRun; }

            internal override void Execute(DynamoModel model)
            {
                // A cancel request does nothing here, because the run completes synchronously
                // inside ExecuteCommand; in Dynamo, cancelRun stops an evaluation that is in
                // progress.
                if (!_cancel) model.Run();
            }
        }
    }
}

namespace Dynamo.Search.SearchElements
{
    public enum ElementTypes { BuiltIn }

    /// <summary>One entry of the node library.</summary>
    public sealed class NodeSearchElement
    {
        private readonly Func<NodeModel> _make;

        internal NodeSearchElement(string name, string category, string description, string creationName, Func<NodeModel> make, params string[] keywords)
        {
            Name = name; FullCategoryName = category; Description = description; CreationName = creationName; _make = make; SearchKeywords = keywords;
        }

        public string Name { get; }
        public string FullCategoryName { get; }
        public string Description { get; }
        public string CreationName { get; }
        public IEnumerable<string> SearchKeywords { get; }
        public ElementTypes ElementType => ElementTypes.BuiltIn;

        public NodeModel CreateNode()
        {
            var node = _make();
            node.CreationName = CreationName;
            return node;
        }
    }
}

namespace Dynamo.Search
{
    /// <summary>The node library: a few input, view and arithmetic nodes.</summary>
    public sealed class NodeSearchModel
    {
        public IEnumerable<NodeSearchElement> SearchEntries { get; } = new[]
        {
            new NodeSearchElement("Code Block", "Core.Input", "Evaluates one expression; each name in it is an input", "Code Block", () => new CodeBlockNodeModel(), "code", "expression"),
            new NodeSearchElement("Number Slider", "Core.Input", "A number chosen on a slider", "Number Slider", () => new DoubleSlider(), "slider", "number"),
            new NodeSearchElement("Number", "Core.Input", "A number", "Number", () => new DoubleInput(), "number", "double"),
            new NodeSearchElement("String", "Core.Input", "A text", "String", () => new StringInput(), "string", "text"),
            new NodeSearchElement("Boolean", "Core.Input", "True or false", "Boolean", () => new BoolSelector(), "bool", "toggle"),
            new NodeSearchElement("Watch", "Core.View", "Shows the value of its input", "Watch", () => new Watch(), "watch", "output"),
            new NodeSearchElement("Add", "Math.Operators", "x + y", "Math.Add", () => new DSFunction("Add", '+'), "+", "plus", "sum"),
            new NodeSearchElement("Subtract", "Math.Operators", "x - y", "Math.Subtract", () => new DSFunction("Subtract", '-'), "-", "minus"),
            new NodeSearchElement("Multiply", "Math.Operators", "x * y", "Math.Multiply", () => new DSFunction("Multiply", '*'), "*", "times", "product"),
            new NodeSearchElement("Divide", "Math.Operators", "x / y", "Math.Divide", () => new DSFunction("Divide", '/'), "/", "quotient"),
        };

        internal NodeSearchElement? Find(string creationName) => SearchEntries.FirstOrDefault(e => e.CreationName == creationName);
    }
}
