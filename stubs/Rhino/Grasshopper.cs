// Stand-in for Grasshopper (Grasshopper.dll) and GH_IO: not the real product. A canvas holding one
// document of components and parameters joined by wires; solving computes each object from its inputs
// in wire order. The stand-in's components: Number Slider, Panel, Boolean Toggle, Value List, Number,
// Point, Addition, Construct Point, Deconstruct Vector and the Python 3 / C# Script components (which keep their code and
// output it as text: no script runs). Definitions are saved as the stand-in's own JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

// Namespaces the project imports without using a type from them.
namespace GH_IO { internal static class NamespaceMarker { } }
namespace Grasshopper.GUI { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Geometry { internal static class NamespaceMarker { } }
namespace Grasshopper.Kernel.Expressions { internal static class NamespaceMarker { } }

namespace Grasshopper
{
    public static class Instances
    {
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; set; }
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Canvas
    {
        public GH_Document Document { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    public interface IGH_InstanceDescription
    {
        string Name { get; }
        string NickName { get; }
        string Description { get; }
        string Category { get; }
        string SubCategory { get; }
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        bool Obsolete { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ComponentServer
    {
        private class Proxy : IGH_ObjectProxy, IGH_InstanceDescription
        {
            public string Name { get; set; }
            public string NickName { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            public string SubCategory { get; set; }
            public Func<IGH_DocumentObject> Create;
            public IGH_InstanceDescription Desc => this;
            public Guid Guid { get; set; }
            public bool Obsolete => false;
            public IGH_DocumentObject CreateInstance() => Create();
        }

        private static Proxy P(string name, string nick, string category, string sub, string description, Func<IGH_DocumentObject> create)
            => new Proxy { Name = name, NickName = nick, Category = category, SubCategory = sub, Description = description, Create = create, Guid = StableGuid(name) };

        /// <summary>
        /// Each id is an MD5 hash of the display name. It stays the same from run to run, but it is
        /// not the fixed id Grasshopper gives each component, so ids cannot be matched between the
        /// two.
        /// </summary>
        private static Guid StableGuid(string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create()) return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name)));
        }

        /// <summary>
        /// Only these eleven proxies exist, so Create returns null for any other name and Read
        /// skips such objects. Grasshopper's server lists every loaded component, obsolete ones
        /// included, while Obsolete is always false here.
        /// </summary>
        private readonly List<Proxy> proxies = new List<Proxy>
        {
            P("Number Slider", "Slider", "Params", "Input", "Numeric slider for single values", () => new GH_NumberSlider()),
            P("Panel", "Panel", "Params", "Input", "Custom text notes and text data", () => new GH_Panel()),
            P("Boolean Toggle", "Toggle", "Params", "Input", "Boolean (true/false) toggle", () => new GH_BooleanToggle()),
            P("Value List", "List", "Params", "Input", "Provides a list of preset values to choose from", () => new GH_ValueList()),
            P("Number", "Num", "Params", "Primitive", "Contains a collection of floating point numbers", () => new GH_Param("Number", "N")),
            P("Point", "Pt", "Params", "Geometry", "Contains a collection of three-dimensional points", () => new GH_Param("Point", "Pt")),
            P("Addition", "A+B", "Maths", "Operators", "Mathematical addition", () => new StandInComponent.Addition()),
            P("Construct Point", "Pt", "Vector", "Point", "Construct a point from {xyz} coordinates.", () => new StandInComponent.ConstructPoint()),
            P("Deconstruct Vector", "DeVec", "Vector", "Vector", "Deconstruct a vector into its component parts.", () => new StandInComponent.DeconstructVector()),
            P("Python 3 Script", "Py3", "Maths", "Script", "A Python 3 script component", () => new StandInComponent.Script("Python 3 Script", "Py3")),
            P("C# Script", "C#", "Maths", "Script", "A C# script component", () => new StandInComponent.Script("C# Script", "C#")),
        };

        public IEnumerable<IGH_ObjectProxy> ObjectProxies => proxies;
        internal IGH_DocumentObject Create(string name) => proxies.FirstOrDefault(p => p.Name == name)?.Create();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        IGH_Attributes GetTopLevel { get; }
        IGH_DocumentObject DocObject { get; }
    }

    internal class GH_Attributes : IGH_Attributes
    {
        internal IGH_Attributes Parent;
        public GH_Attributes(IGH_DocumentObject owner, IGH_Attributes parent) { DocObject = owner; Parent = parent; }
        public PointF Pivot { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public IGH_DocumentObject DocObject { get; }
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string Name { get; }
        string NickName { get; set; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        void CollectData();
        void ClearData();
        void AddVolatileData(GH_Path path, int index, object data);
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void ExpireDownStreamObjects();
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_BakeAwareObject
    {
        void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids);
    }

    public interface IGH_BakeAwareData
    {
        bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid);
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document Owner;
        protected GH_DocumentObject(string name, string nickName) { Name = name; NickName = nickName; }
        public Guid InstanceGuid { get; internal set; } = Guid.NewGuid();
        public string Name { get; }
        public string NickName { get; set; }
        public IGH_Attributes Attributes { get; internal set; }
        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this, null);
        /// <summary>
        /// With recompute false this stub does nothing, whereas Grasshopper still marks the object
        /// expired. With true it solves the whole owning document at once.
        /// </summary>
        public void ExpireSolution(bool recompute) { if (recompute) Owner?.NewSolution(false); }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel, string)> messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ActiveObject(string name, string nickName) : base(name, nickName) { }
        public GH_RuntimeMessageLevel RuntimeMessageLevel => messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : messages.Max(m => m.Item1);
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => messages.Where(m => m.Item1 == level).Select(m => m.Item2).ToList();
        internal void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));
        internal void ClearRuntimeMessages() => messages.Clear();
        /// <summary>Computes this object's data from its inputs (sources already computed).</summary>
        internal abstract void Compute();
        internal abstract IEnumerable<IGH_Param> Inputs { get; }
    }

    /// <summary>A parameter: standalone on the canvas, or an input/output of a component.</summary>
    public class GH_Param : GH_ActiveObject, IGH_Param, IGH_BakeAwareObject
    {
        internal GH_Structure Data = new GH_Structure();
        /// <summary>The data set while nothing is wired in: what the parameter holds again once unwired.</summary>
        internal GH_Structure Own;
        internal GH_ActiveObject Component;
        public GH_Param(string name, string nickName) : base(name, nickName) { Own = Data; }
        public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
        public void AddSource(IGH_Param source) { if (!Sources.Contains(source)) Sources.Add(source); }
        public void RemoveSource(IGH_Param source) => Sources.Remove(source);
        public void RemoveAllSources() => Sources.Clear();
        public void ClearData() { Data = new GH_Structure(); if (Sources.Count == 0) Own = Data; }
        public IGH_Structure VolatileData => Data;
        public int VolatileDataCount => Data.DataCount;
        public void AddVolatileData(GH_Path path, int index, object data) { Data.Set(path, index, data as IGH_Goo); if (Sources.Count == 0) Own = Data; }
        /// <summary>The stand-in's solution computes every object, so nothing downstream needs marking.</summary>
        public void ExpireDownStreamObjects() { }
        /// <summary>The items at {0} become its own data, what it holds while nothing is wired in.</summary>
        public void SetPersistentData(params object[] values)
        {
            Own = new GH_Structure();
            for (int i = 0; i < values.Length; i++) Own.Set(new GH_Path(0), i, values[i] as IGH_Goo);
        }

        /// <summary>Gathers the sources' data, branch by branch, in wire order (its own data when nothing is wired in).</summary>
        public void CollectData()
        {
            if (Sources.Count == 0) { Data = Own; return; }
            var d = new GH_Structure();
            foreach (var s in Sources)
                foreach (var p in s.VolatileData.Paths)
                    foreach (var item in s.VolatileData.get_Branch(p)) d.Append(p, item as IGH_Goo);
            Data = d;
        }

        internal override void Compute() { ClearRuntimeMessages(); CollectData(); }
        internal override IEnumerable<IGH_Param> Inputs => Sources;

        public void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            foreach (var p in Data.Paths)
                foreach (var item in Data.get_Branch(p))
                    if (item is IGH_BakeAwareData b && b.BakeGeometry(doc, att, out var id)) obj_ids.Add(id);
        }

        public override void CreateAttributes() => Attributes = new GH_Attributes(this, Component?.Attributes);
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickName) : base(name, nickName) { }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        internal override IEnumerable<IGH_Param> Inputs => Params.Input.SelectMany(p => p.Sources);

        protected GH_Param Input(string name, string nick, IGH_Goo initial)
        {
            var p = new GH_Param(name, nick) { Component = this };
            if (initial != null) p.AddVolatileData(new GH_Path(0), 0, initial);
            Params.Input.Add(p);
            return p;
        }

        protected GH_Param Output(string name, string nick)
        {
            var p = new GH_Param(name, nick) { Component = this };
            Params.Output.Add(p);
            return p;
        }

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            foreach (var p in Params.Input.Concat(Params.Output)) p.CreateAttributes();
        }

        /// <summary>
        /// Every branch of every input is flattened into one list, matched by longest list, and
        /// written to path {0}. Grasshopper instead matches data trees branch by branch, keeps
        /// their paths and honours each input's access mode.
        /// </summary>
        internal override void Compute()
        {
            ClearRuntimeMessages();
            foreach (var p in Params.Input) p.CollectData();
            foreach (var p in Params.Output) p.ClearData();
            var missing = Params.Input.FirstOrDefault(p => p.VolatileDataCount == 0);
            if (missing != null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data"); return; }
            var items = Params.Input.Select(p => p.VolatileData.Paths.SelectMany(path => p.VolatileData.get_Branch(path).Cast<IGH_Goo>()).ToList()).ToList();
            int n = items.Max(l => l.Count);
            for (int i = 0; i < n; i++)
            {
                var args = items.Select(l => l[Math.Min(i, l.Count - 1)]).ToList();
                var result = Solve(args);
                if (result == null) return;
                for (int k = 0; k < result.Length; k++) ((GH_Param)Params.Output[k]).Data.Append(new GH_Path(0), result[k]);
            }
        }

        /// <summary>One set of input items (longest list) to one item per output; null after an error message.</summary>
        internal abstract IGH_Goo[] Solve(IList<IGH_Goo> inputs);

        internal bool Number(IGH_Goo goo, out double value)
        {
            value = 0;
            switch (goo)
            {
                case GH_Number n: value = n.Value; return true;
                case GH_Integer i: value = i.Value; return true;
                case GH_Boolean b: value = b.Value ? 1 : 0; return true;
                case GH_String s when double.TryParse(s.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value): return true;
            }
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo?.TypeName ?? "Null"} to Number");
            return false;
        }
    }

    internal static class StandInComponent
    {
        internal sealed class Addition : GH_Component
        {
            public Addition() : base("Addition", "A+B") { Input("A", "A", new GH_Number(0)); Input("B", "B", new GH_Number(0)); Output("Result", "R"); }
            internal override IGH_Goo[] Solve(IList<IGH_Goo> i) => Number(i[0], out var a) && Number(i[1], out var b) ? new IGH_Goo[] { new GH_Number(a + b) } : null;
        }

        internal sealed class ConstructPoint : GH_Component
        {
            public ConstructPoint() : base("Construct Point", "Pt") { Input("X coordinate", "X", new GH_Number(0)); Input("Y coordinate", "Y", new GH_Number(0)); Input("Z coordinate", "Z", new GH_Number(0)); Output("Point", "Pt"); }
            internal override IGH_Goo[] Solve(IList<IGH_Goo> i) => Number(i[0], out var x) && Number(i[1], out var y) && Number(i[2], out var z) ? new IGH_Goo[] { new GH_Point(new Point3d(x, y, z)) } : null;
        }

        internal sealed class DeconstructVector : GH_Component
        {
            public DeconstructVector() : base("Deconstruct Vector", "DeVec") { Input("Vector", "V", new GH_Vector(new Vector3d(0, 0, 0))); Output("X component", "X"); Output("Y component", "Y"); Output("Z component", "Z"); }
            internal override IGH_Goo[] Solve(IList<IGH_Goo> i)
            {
                if (i[0] is GH_Vector v) return new IGH_Goo[] { new GH_Number(v.Value.X), new GH_Number(v.Value.Y), new GH_Number(v.Value.Z) };
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {i[0]?.TypeName ?? "Null"} to Vector");
                return null;
            }
        }

        /// <summary>Keeps its code and outputs it as text; the stand-in runs no script.</summary>
        internal sealed class Script : GH_Component
        {
            public Script(string name, string nick) : base(name, nick) { Input("x", "x", new GH_String("")); Output("out", "out"); }
            public string Code { get; set; } = "";
            internal override IGH_Goo[] Solve(IList<IGH_Goo> i) => new IGH_Goo[] { new GH_String(Code) };
        }
    }

    public class GH_Document : IDisposable
    {
        private readonly List<IGH_DocumentObject> list = new List<IGH_DocumentObject>();
        public IList<IGH_DocumentObject> Objects => list.AsReadOnly();
        public int ObjectCount => list.Count;
        public string FilePath { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>Finds a canvas object, or a parameter of a component on the canvas.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
            => list.FirstOrDefault(o => o.InstanceGuid == id)
               ?? list.OfType<IGH_Component>().SelectMany(c => c.Params.Input.Concat(c.Params.Output)).FirstOrDefault(p => p.InstanceGuid == id);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj.Attributes == null) obj.CreateAttributes();
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), obj);
            if (obj is GH_DocumentObject d) d.Owner = this;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes the object and the wires other objects draw from it.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!list.Remove(obj)) return false;
            var gone = obj is IGH_Component c ? c.Params.Output.Cast<IGH_Param>().ToList() : new List<IGH_Param> { obj as IGH_Param };
            foreach (var p in AllParams()) foreach (var g in gone) p.RemoveSource(g);
            if (update) NewSolution(false);
            return true;
        }

        internal IEnumerable<IGH_Param> AllParams()
            => list.OfType<IGH_Param>().Concat(list.OfType<IGH_Component>().SelectMany(c => c.Params.Input.Concat(c.Params.Output)));

        /// <summary>Computes every object once, upstream objects first (the whole document each time).</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // The expireAllObjects argument is ignored. Every active object is recomputed on each
            // call, where Grasshopper recomputes only expired objects.
            if (!Enabled) return;
            var done = new HashSet<IGH_ActiveObject>();
            void Run(GH_ActiveObject o)
            {
                if (!done.Add(o)) return;
                foreach (var src in o.Inputs.OfType<GH_Param>()) Run(src.Component ?? src);
                o.Compute();
            }
            foreach (var o in list.OfType<GH_ActiveObject>().ToList()) Run(o);
        }

        public void Dispose() => Enabled = false;
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(int index) { Indices = new[] { index }; }
        public GH_Path(params int[] indices) { Indices = indices.ToArray(); }
        public int[] Indices { get; }
        public int Length => Indices.Length;
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public override bool Equals(object obj) => obj is GH_Path p && p.Indices.SequenceEqual(Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++) if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        IList get_Branch(GH_Path path);
        int PathCount { get; }
        int DataCount { get; }
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>Branches of items by path, paths kept in sorted order.</summary>
    public class GH_Structure : IGH_Structure
    {
        private readonly SortedDictionary<GH_Path, List<IGH_Goo>> branches = new SortedDictionary<GH_Path, List<IGH_Goo>>();
        public IList<GH_Path> Paths => branches.Keys.ToList();
        public IList get_Branch(GH_Path path) => branches.TryGetValue(path, out var b) ? b : null;
        public int PathCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => branches.Values.SelectMany(b => b).Where(g => !skipNulls || g != null).ToList();

        internal void Append(GH_Path path, IGH_Goo item) => Branch(path).Add(item);

        /// <summary>Puts the item at that index of the branch, padding with nulls where the index lies past the end.</summary>
        internal void Set(GH_Path path, int index, IGH_Goo item)
        {
            var b = Branch(path);
            while (b.Count <= index) b.Add(null);
            b[index] = item;
        }

        private List<IGH_Goo> Branch(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var b)) branches[path] = b = new List<IGH_Goo>();
            return b;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        public abstract string TypeName { get; }
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class GH_Number : GH_Goo<double> { public GH_Number(double v) : base(v) { } public override string TypeName => "Number"; }
    public class GH_Integer : GH_Goo<int> { public GH_Integer(int v) : base(v) { } public override string TypeName => "Integer"; }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean(bool v) : base(v) { } public override string TypeName => "Boolean"; }
    public class GH_String : GH_Goo<string> { public GH_String(string v) : base(v) { } public override string TypeName => "Text"; }
    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector(Vector3d v) : base(v) { }
        public override string TypeName => "Vector";
        public override string ToString() => "{" + Value + "}";
    }

    public class GH_Point : GH_Goo<Point3d>, IGH_BakeAwareData
    {
        public GH_Point(Point3d v) : base(v) { }
        public override string TypeName => "Point";
        public override string ToString() => "{" + Value + "}";
        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            obj_guid = doc.Objects.AddPoint(Value, att);
            return obj_guid != Guid.Empty;
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; } = 0;
        public decimal Maximum { get; set; } = 10;
        public int DecimalPlaces { get; set; } = 2;
    }

    public class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider() : base("Number Slider", "Slider") { }
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        public decimal CurrentValue { get; private set; } = 5;

        /// <summary>Rounds to the slider's decimals and clamps to its range.</summary>
        public bool SetSliderValue(decimal value)
        {
            CurrentValue = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, Math.Round(value, Slider.DecimalPlaces)));
            return true;
        }

        internal override void Compute() { ClearData(); AddVolatileData(new GH_Path(0), 0, new GH_Number((double)CurrentValue)); }
    }

    /// <summary>Outputs its text when nothing is wired in, else the data it receives.</summary>
    public class GH_Panel : GH_Param
    {
        public GH_Panel() : base("Panel", "Panel") { }
        public string UserText { get; private set; } = "";
        public void SetUserText(string text) => UserText = text ?? "";

        internal override void Compute()
        {
            if (Sources.Count > 0) { CollectData(); return; }
            ClearData(); AddVolatileData(new GH_Path(0), 0, new GH_String(UserText));
        }
    }

    public class GH_BooleanToggle : GH_Param
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle") { }
        public bool Value { get; set; }
        internal override void Compute() { ClearData(); AddVolatileData(new GH_Path(0), 0, new GH_Boolean(Value)); }
    }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
    }

    /// <summary>Outputs the selected items' values (numbers where the expression is one, else text).</summary>
    public class GH_ValueList : GH_Param
    {
        public GH_ValueList() : base("Value List", "List")
        {
            ListItems.Add(new GH_ValueListItem("One", "1") { Selected = true });
            ListItems.Add(new GH_ValueListItem("Two", "2"));
            ListItems.Add(new GH_ValueListItem("Three", "3"));
        }
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        internal override void Compute()
        {
            // An expression is only parsed as a plain invariant-culture number and is otherwise
            // output as its raw text. Grasshopper evaluates it as an expression, so a quoted
            // string such as "\"a\"" keeps its quotes here but not there.
            ClearData();
            foreach (var it in ListItems.Where(i => i.Selected))
                Data.Append(new GH_Path(0), double.TryParse(it.Expression, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? new GH_Number(d) : (IGH_Goo)new GH_String(it.Expression));
        }
    }

    public class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group") { }
        public List<Guid> ObjectIDs { get; } = new List<Guid>();
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
    }

    /// <summary>A cluster holds its own inner document (not solved from the outer one in the stand-in).</summary>
    public class GH_Cluster : GH_DocumentObject
    {
        private GH_Document inner = new GH_Document();
        public GH_Cluster() : base("Cluster", "Cluster") { }
        /// <summary>
        /// The password is ignored, and the inner document is returned for any argument.
        /// </summary>
        public GH_Document Document(string password) => inner;
        internal void SetDocument(GH_Document d) => inner = d;
    }
}

namespace GH_IO.Serialization
{
    /// <summary>Holds documents by name; files are the stand-in's JSON (objects, their state, data and wires).</summary>
    public class GH_Archive
    {
        private JObject root = new JObject();

        public bool AppendObject(GH_Document doc, string name) { root[name] = Write(doc); return true; }

        /// <summary>
        /// The overwrite and createBackup flags are ignored: an existing file is always replaced
        /// and no backup is made. Grasshopper honours both flags and writes its own .gh or .ghx
        /// format, not this JSON.
        /// </summary>
        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            try { File.WriteAllText(path, root.ToString()); return true; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Only this stub's JSON parses. A Grasshopper .gh or .ghx file throws inside
        /// JObject.Parse, so this returns false and leaves the previous root unchanged.
        /// </summary>
        public bool ReadFromFile(string path)
        {
            try { root = JObject.Parse(File.ReadAllText(path)); return true; } catch (Exception) { return false; }
        }

        public bool ExtractObject(GH_Document doc, string name)
        {
            if (!(root[name] is JObject d)) return false;
            Read(d, doc);
            return true;
        }

        private static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject o)
            => o is IGH_Component c ? c.Params.Input.Concat(c.Params.Output) : o is IGH_Param p ? new[] { p } : Enumerable.Empty<IGH_Param>();

        private static JObject Write(GH_Document doc)
        {
            var objects = new JArray();
            foreach (var o in doc.Objects)
            {
                var j = new JObject { ["kind"] = o is GH_Group ? "Group" : o is GH_Cluster ? "Cluster" : o.Name, ["id"] = o.InstanceGuid, ["nickname"] = o.NickName };
                if (o.Attributes != null) j["pivot"] = new JArray(o.Attributes.Pivot.X, o.Attributes.Pivot.Y);
                switch (o)
                {
                    case GH_NumberSlider s: j["slider"] = new JArray(s.Slider.Minimum, s.Slider.Maximum, s.Slider.DecimalPlaces, s.CurrentValue); break;
                    case GH_Panel p: j["text"] = p.UserText; break;
                    case GH_BooleanToggle t: j["value"] = t.Value; break;
                    case GH_ValueList v: j["selected"] = new JArray(v.ListItems.Select(i => i.Selected)); break;
                    case StandInComponent.Script sc: j["code"] = sc.Code; break;
                    case GH_Group g: j["members"] = new JArray(g.ObjectIDs); j["colour"] = g.Colour.ToArgb(); break;
                    case GH_Cluster cl: j["document"] = Write(cl.Document("")); break;
                }
                j["params"] = new JArray(ParamsOf(o).Select(p => new JObject
                {
                    ["id"] = p.InstanceGuid,
                    ["sources"] = new JArray(p.Sources.Select(s => s.InstanceGuid)),
                    ["data"] = p.Sources.Count > 0 ? null : new JArray(p.VolatileData.Paths.Select(path => new JObject
                    {
                        ["path"] = path.ToString(),
                        ["items"] = new JArray(p.VolatileData.get_Branch(path).Cast<IGH_Goo>().Select(GooToJson)),
                    })),
                }));
                objects.Add(j);
            }
            return new JObject { ["objects"] = objects };
        }

        private static void Read(JObject d, GH_Document doc)
        {
            var byId = new Dictionary<Guid, IGH_Param>();
            var wires = new List<(IGH_Param, JArray)>();
            foreach (JObject j in d["objects"])
            {
                string kind = (string)j["kind"];
                var o = kind == "Group" ? new GH_Group() : kind == "Cluster" ? new GH_Cluster() : (GH_DocumentObject)Grasshopper.Instances.ComponentServer.Create(kind);
                if (o == null) continue;
                o.InstanceGuid = (Guid)j["id"]; o.NickName = (string)j["nickname"];
                o.CreateAttributes();
                if (j["pivot"] is JArray pv) o.Attributes.Pivot = new PointF((float)pv[0], (float)pv[1]);
                switch (o)
                {
                    case GH_NumberSlider s:
                        var a = (JArray)j["slider"];
                        s.Slider.Minimum = (decimal)a[0]; s.Slider.Maximum = (decimal)a[1]; s.Slider.DecimalPlaces = (int)a[2]; s.SetSliderValue((decimal)a[3]);
                        break;
                    case GH_Panel p: p.SetUserText((string)j["text"]); break;
                    case GH_BooleanToggle t: t.Value = (bool)j["value"]; break;
                    case GH_ValueList v: for (int i = 0; i < v.ListItems.Count; i++) v.ListItems[i].Selected = (bool)j["selected"][i]; break;
                    case StandInComponent.Script sc: sc.Code = (string)j["code"]; break;
                    case GH_Group g: foreach (var m in j["members"]) g.AddObject((Guid)m); g.Colour = Color.FromArgb((int)j["colour"]); break;
                    case GH_Cluster cl: var inner = new GH_Document(); Read((JObject)j["document"], inner); cl.SetDocument(inner); break;
                }
                var ps = ParamsOf(o).ToList();
                var pj = (JArray)j["params"];
                for (int i = 0; i < ps.Count && i < pj.Count; i++)
                {
                    var p = (GH_Param)ps[i];
                    p.InstanceGuid = (Guid)pj[i]["id"];
                    byId[p.InstanceGuid] = p;
                    wires.Add((p, (JArray)pj[i]["sources"]));
                    if (pj[i]["data"] is JArray data)
                    {
                        p.ClearData();
                        foreach (JObject b in data)
                        {
                            var path = new GH_Path(((string)b["path"]).Trim('{', '}').Split(';').Select(int.Parse).ToArray());
                            var items = (JArray)b["items"];
                            for (int k = 0; k < items.Count; k++) p.AddVolatileData(path, k, JsonToGoo(items[k]));
                        }
                    }
                }
                doc.AddObject(o, false, int.MaxValue);
            }
            foreach (var (p, sources) in wires)
                foreach (var s in sources) if (byId.TryGetValue((Guid)s, out var src)) p.AddSource(src);
        }

        private static JToken GooToJson(IGH_Goo goo)
        {
            switch (goo)
            {
                case GH_Number n: return new JObject { ["number"] = n.Value };
                case GH_Integer i: return new JObject { ["integer"] = i.Value };
                case GH_Boolean b: return new JObject { ["bool"] = b.Value };
                case GH_Point p: return new JObject { ["point"] = new JArray(p.Value.X, p.Value.Y, p.Value.Z) };
                case GH_Vector v: return new JObject { ["vector"] = new JArray(v.Value.X, v.Value.Y, v.Value.Z) };
                case null: return JValue.CreateNull();
                default: return new JObject { ["text"] = goo.ToString() };
            }
        }

        private static IGH_Goo JsonToGoo(JToken t)
        {
            if (!(t is JObject o)) return null;
            var p = o.Properties().First();
            switch (p.Name)
            {
                case "number": return new GH_Number((double)p.Value);
                case "integer": return new GH_Integer((int)p.Value);
                case "bool": return new GH_Boolean((bool)p.Value);
                case "point": return new GH_Point(new Point3d((double)p.Value[0], (double)p.Value[1], (double)p.Value[2]));
                case "vector": return new GH_Vector(new Vector3d((double)p.Value[0], (double)p.Value[1], (double)p.Value[2]));
                default: return new GH_String((string)p.Value);
            }
        }
    }
}
