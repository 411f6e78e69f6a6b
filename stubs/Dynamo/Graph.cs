// Stand-in for Dynamo's graph API (Dynamo.Graph.Nodes, .Connectors, .Workspaces) and ProtoCore's
// MirrorData/ElementResolver: not the real product. A workspace keeps its nodes in memory; nodes
// have ports joined by connectors and compute their value from their inputs when the model runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;
using ProtoCore.Namespace;

namespace ProtoCore.Mirror
{
    /// <summary>A node's computed value.</summary>
    public sealed class MirrorData
    {
        public MirrorData(object? data) { Data = data; }
        public object? Data { get; }
        public bool IsNull => Data == null;
        public bool IsCollection => Data is IList;
        public IEnumerable<MirrorData> GetElements() => ((IList)Data!).Cast<object?>().Select(o => new MirrorData(o));
    }
}

namespace ProtoCore.Namespace
{
    /// <summary>Resolves short class names in code blocks; the stand-in's code has none to resolve.</summary>
    public sealed class ElementResolver { }
}

namespace Dynamo.Graph.Nodes
{
    public enum ElementState { Active, Warning, Error }

    public enum LacingStrategy { Shortest, Longest, CrossProduct, Disabled }

    public sealed class NodeInfo
    {
        public NodeInfo(string message, ElementState state) { Message = message; State = state; }
        public string Message { get; }
        public ElementState State { get; }
    }

    public sealed class PortModel
    {
        internal PortModel(NodeModel owner, string name, int index) { Owner = owner; Name = name; Index = index; }
        public NodeModel Owner { get; }
        public string Name { get; }
        public int Index { get; internal set; }
        public List<ConnectorModel> Connectors { get; } = new List<ConnectorModel>();
    }

    /// <summary>A node: ports, position, state and the value of the last run.</summary>
    public abstract class NodeModel
    {
        protected NodeModel(string name, params string[] inputs)
        {
            Name = name;
            for (int i = 0; i < inputs.Length; i++) InPorts.Add(new PortModel(this, inputs[i], i));
            OutPorts.Add(new PortModel(this, "out", 0));
        }

        public Guid GUID { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public ElementState State { get; internal set; } = ElementState.Active;
        public List<NodeInfo> NodeInfos { get; } = new List<NodeInfo>();
        /// <summary>
        /// The stub's run never reads ArgumentLacing and passes a list input to a node as one
        /// value, whereas Dynamo repeats a node over list inputs as its lacing directs.
        /// </summary>
        public LacingStrategy ArgumentLacing { get; internal set; }
        public List<PortModel> InPorts { get; } = new List<PortModel>();
        public List<PortModel> OutPorts { get; } = new List<PortModel>();
        public MirrorData CachedValue { get; internal set; } = new MirrorData(null);

        /// <summary>Tells the views the position changed; the stand-in has no views.</summary>
        public void ReportPosition() { }

        internal string CreationName { get; set; } = "";

        /// <summary>The value a graph file keeps for this node (code, input value), or null.</summary>
        internal virtual JToken? SavedValue { get => null; set { } }

        /// <summary>Computes the node's value from its inputs (one per in-port, in order).</summary>
        internal abstract object? Evaluate(object?[] inputs);

        internal static double Number(object? value) => value == null
            ? throw new InvalidOperationException("null input")
            : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    /// <summary>An input node whose value is set by the user.</summary>
    public abstract class ValueNode<T> : NodeModel
    {
        protected ValueNode(string name, T value) : base(name) { Value = value; }
        public T Value { get; set; }
        internal override JToken? SavedValue { get => JToken.FromObject(Value!); set { if (value != null) Value = value.ToObject<T>()!; } }
        internal override object? Evaluate(object?[] inputs) => Value;
    }

    public sealed class DoubleSlider : ValueNode<double>
    {
        public DoubleSlider() : base("Number Slider", 1) { }
        public double Min { get; set; }
        public double Max { get; set; } = 100;
        public double Step { get; set; } = 0.1;
    }

    public sealed class DoubleInput : ValueNode<double> { public DoubleInput() : base("Number", 0) { } }

    public sealed class StringInput : ValueNode<string> { public StringInput() : base("String", "") { } }

    public sealed class BoolSelector : ValueNode<bool> { public BoolSelector() : base("Boolean", false) { } }

    /// <summary>Shows the value fed to its one input.</summary>
    public sealed class Watch : NodeModel
    {
        public Watch() : base("Watch", "input") { }
        internal override object? Evaluate(object?[] inputs) => inputs[0];
    }

    /// <summary>A two-input arithmetic function.</summary>
    public sealed class DSFunction : NodeModel
    {
        private readonly char _op;
        public DSFunction(string name, char op) : base(name, "x", "y") { _op = op; }
        internal override object? Evaluate(object?[] inputs)
        {
            double x = Number(inputs[0]), y = Number(inputs[1]);
            return _op == '+' ? x + y : _op == '-' ? x - y : _op == '*' ? x * y : x / y;
        }
    }

    /// <summary>
    /// A code block holding one expression: numbers, "strings", true/false, + - * / and brackets.
    /// Each name in the code becomes an in-port whose input the name stands for.
    /// </summary>
    public sealed class CodeBlockNodeModel : NodeModel
    {
        public CodeBlockNodeModel() : base("Code Block") { }

        public string Code { get; private set; } = "";

        internal override JToken? SavedValue { get => Code; set => SetCodeContent((string?)value ?? "", new ElementResolver()); }

        public void SetCodeContent(string code, ElementResolver resolver)
        {
            Code = code;
            var names = Regex.Matches(Regex.Replace(code, "\"[^\"]*\"", ""), @"(?<![\w.])[A-Za-z_]\w*")
                .Cast<Match>().Select(m => m.Value).Where(n => n != "true" && n != "false").Distinct().ToList();
            foreach (var gone in InPorts.Where(p => !names.Contains(p.Name)).ToList())
                foreach (var c in gone.Connectors.ToList()) c.Delete();
            var ports = names.Select(n => InPorts.FirstOrDefault(p => p.Name == n) ?? new PortModel(this, n, 0)).ToList();
            InPorts.Clear();
            for (int i = 0; i < ports.Count; i++) { ports[i].Index = i; InPorts.Add(ports[i]); }
        }

        internal override object? Evaluate(object?[] inputs)
        {
            var vars = InPorts.ToDictionary(p => p.Name, p => inputs[p.Index]);
            return new Expression(Code.Trim().TrimEnd(';'), vars).Run();
        }

        private sealed class Expression
        {
            private readonly string _s;
            private readonly Dictionary<string, object?> _vars;
            private int _i;

            public Expression(string s, Dictionary<string, object?> vars) { _s = s; _vars = vars; }

            public object? Run()
            {
                if (_s.Trim().Length == 0) return null;
                var v = Sum();
                if (Peek() != '\0') throw new FormatException($"unexpected '{Peek()}' in code");
                return v;
            }

            private char Peek()
            {
                while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
                return _i < _s.Length ? _s[_i] : '\0';
            }

            private bool Eat(char c) { if (Peek() != c) return false; _i++; return true; }

            private object? Sum()
            {
                var v = Product();
                while (true)
                {
                    if (Eat('+')) { var r = Product(); v = v is string || r is string ? $"{v}{r}" : (object)(Number(v) + Number(r)); }
                    else if (Eat('-')) v = Number(v) - Number(Product());
                    else return v;
                }
            }

            private object? Product()
            {
                var v = Unary();
                while (true)
                {
                    if (Eat('*')) v = Number(v) * Number(Unary());
                    else if (Eat('/')) v = Number(v) / Number(Unary());
                    else return v;
                }
            }

            private object? Unary() => Eat('-') ? -Number(Unary()) : Atom();

            private object? Atom()
            {
                char c = Peek();
                if (Eat('('))
                {
                    var v = Sum();
                    return Eat(')') ? v : throw new FormatException("missing ')' in code");
                }
                int start = _i;
                if (c == '"')
                {
                    int end = _s.IndexOf('"', start + 1);
                    if (end < 0) throw new FormatException("unclosed string in code");
                    _i = end + 1;
                    return _s.Substring(start + 1, end - start - 1);
                }
                if (char.IsDigit(c) || c == '.')
                {
                    while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.')) _i++;
                    return double.Parse(_s.Substring(start, _i - start), CultureInfo.InvariantCulture);
                }
                if (char.IsLetter(c) || c == '_')
                {
                    while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_')) _i++;
                    string name = _s.Substring(start, _i - start);
                    if (name == "true" || name == "false") return name == "true";
                    return _vars[name];
                }
                throw new FormatException(c == '\0' ? "code ends too early" : $"unexpected '{c}' in code");
            }
        }
    }
}

namespace Dynamo.Graph.Connectors
{
    /// <summary>A wire from one node's out-port to another node's in-port.</summary>
    public sealed class ConnectorModel
    {
        private ConnectorModel(PortModel start, PortModel end) { Start = start; End = end; }

        public Guid GUID { get; } = Guid.NewGuid();
        public PortModel Start { get; }
        public PortModel End { get; }

        public static ConnectorModel ByNodesAndIndices(NodeModel start, NodeModel end, int startIndex, int endIndex)
        {
            var connector = new ConnectorModel(start.OutPorts[startIndex], end.InPorts[endIndex]);
            connector.Start.Connectors.Add(connector);
            connector.End.Connectors.Add(connector);
            return connector;
        }

        public void Delete()
        {
            Start.Connectors.Remove(this);
            End.Connectors.Remove(this);
        }
    }
}

namespace Dynamo.Graph.Workspaces
{
    /// <summary>A graph: its nodes (connectors hang on their ports), name, file and dirty flag.</summary>
    public class WorkspaceModel
    {
        private readonly List<NodeModel> _nodes = new List<NodeModel>();

        public WorkspaceModel(string name) { Name = name; }

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public string? FileName { get; internal set; }
        public bool HasUnsavedChanges { get; set; }
        public ElementResolver ElementResolver { get; } = new ElementResolver();
        public IEnumerable<NodeModel> Nodes => _nodes;
        public IEnumerable<ConnectorModel> Connectors => _nodes.SelectMany(n => n.OutPorts).SelectMany(p => p.Connectors);

        internal void AddNode(NodeModel node) { _nodes.Add(node); HasUnsavedChanges = true; }

        internal void RemoveNode(NodeModel node)
        {
            foreach (var c in node.InPorts.Concat(node.OutPorts).SelectMany(p => p.Connectors).ToList()) c.Delete();
            _nodes.Remove(node);
            HasUnsavedChanges = true;
        }

        /// <summary>Writes the graph in the stand-in's own JSON: nodes by creation name, then connectors by node id and port index.</summary>
        public void Save(string path, bool isBackup, EngineController engine)
        {
            var json = new JObject
            {
                ["name"] = Name,
                ["nodes"] = new JArray(_nodes.Select(n => new JObject
                {
                    ["id"] = n.GUID.ToString(), ["type"] = n.CreationName, ["name"] = n.Name,
                    ["x"] = n.X, ["y"] = n.Y, ["value"] = n.SavedValue
                })),
                ["connectors"] = new JArray(Connectors.Select(c => new JObject
                {
                    ["start"] = c.Start.Owner.GUID.ToString(), ["startIndex"] = c.Start.Index,
                    ["end"] = c.End.Owner.GUID.ToString(), ["endIndex"] = c.End.Index
                }))
            };
            File.WriteAllText(path, json.ToString());
            if (isBackup) return;
            FileName = path;
            HasUnsavedChanges = false;
        }
    }
}
