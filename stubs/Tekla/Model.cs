// Stand-in for the Tekla Structures Open API (Tekla.Structures.Model, .Model.UI, .Model.Operations):
// not the real product. Objects live in StandInHost's in-memory model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ModelInfo
    {
        public string ModelName = "";
        public string ModelPath = "";
    }

    public class Model
    {
        public bool GetConnectionStatus() => StandInHost.IsOpen;
        public ModelInfo GetInfo() => new ModelInfo { ModelName = StandInHost.ModelName, ModelPath = StandInHost.ModelPath };
        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector();
        /// <summary>
        /// In this stub CommitChanges only reports whether the host is open and pushes nothing. In
        /// Tekla it commits pending changes to the model.
        /// </summary>
        public bool CommitChanges() => StandInHost.IsOpen;

        public ModelObject? SelectModelObject(Identifier id)
        {
            lock (StandInHost.Objects)
                return StandInHost.Objects.TryGetValue(id.ID, out var o) ? o : null;
        }

        public PhaseCollection GetPhases()
        {
            lock (StandInHost.Objects) return new PhaseCollection(StandInHost.Phases.Values.ToList());
        }
    }

    public class ModelObjectEnumerator : StandInEnumerator<ModelObject>
    {
        internal ModelObjectEnumerator(IEnumerable<ModelObject> items) : base(items) { }
    }

    public class ModelObjectSelector
    {
        private static List<ModelObject> Snapshot()
        {
            lock (StandInHost.Objects) return StandInHost.Objects.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
        }

        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(Snapshot());

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum type)
            => new ModelObjectEnumerator(Snapshot().Where(o => o.Kind == type));
    }

    public abstract class ModelObject
    {
        public enum ModelObjectEnum { UNKNOWN, BEAM, POLYBEAM, CONTOURPLATE, SINGLEREBAR, REBARGROUP, REBARMESH, WELD, BOLT_ARRAY, ASSEMBLY }

        public Identifier Identifier { get; set; } = new Identifier();
        internal abstract ModelObjectEnum Kind { get; }
        private readonly Dictionary<string, object> _userProperties = new Dictionary<string, object>();
        private int _phase = 1;

        internal bool IsInserted
        {
            get { lock (StandInHost.Objects) return StandInHost.Objects.TryGetValue(Identifier.ID, out var o) && ReferenceEquals(o, this); }
        }

        public virtual bool Insert()
        {
            if (!StandInHost.IsOpen || IsInserted) return false;
            lock (StandInHost.Objects)
            {
                Identifier = new Identifier(++StandInHost.NextId);
                StandInHost.Objects[Identifier.ID] = this;
            }
            return true;
        }

        public virtual bool Modify() => StandInHost.IsOpen && IsInserted;

        public virtual bool Delete()
        {
            if (!IsInserted) return false;
            lock (StandInHost.Objects)
            {
                StandInHost.Objects.Remove(Identifier.ID);
                StandInHost.Selection.Remove(this);
            }
            return true;
        }

        public bool GetUserProperty(string name, ref string value)
        {
            if (_userProperties.TryGetValue(name, out var v) && v is string s) { value = s; return true; }
            return false;
        }

        public bool SetUserProperty(string name, string value) { _userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, int value) { _userProperties[name] = value; return true; }
        public bool SetUserProperty(string name, double value) { _userProperties[name] = value; return true; }

        public bool GetIntegerUserProperties(ref Hashtable values)
        {
            foreach (var kv in _userProperties)
                if (kv.Value is int) values[kv.Key] = kv.Value;
            return true;
        }

        public bool GetPhase(out Phase phase)
        {
            lock (StandInHost.Objects)
                phase = StandInHost.Phases.TryGetValue(_phase, out var p) ? p : new Phase(_phase, "", "");
            return true;
        }

        /// <summary>Puts the object in the phase; a number the model does not hold yet is added to it.</summary>
        public bool SetPhase(Phase phase)
        {
            lock (StandInHost.Objects)
                if (!StandInHost.Phases.ContainsKey(phase.PhaseNumber))
                    StandInHost.Phases[phase.PhaseNumber] = new Phase(phase.PhaseNumber, $"Phase {phase.PhaseNumber}", "");
            _phase = phase.PhaseNumber;
            return true;
        }
    }

    public class Profile { public string ProfileString = ""; }
    public class Material { public string MaterialString = ""; }

    public abstract class Part : ModelObject
    {
        public string Name { get; set; } = "";
        public string Class { get; set; } = "";
        public string Finish { get; set; } = "";
        public Profile Profile { get; set; } = new Profile();
        public Material Material { get; set; } = new Material();
        internal Assembly? OwnAssembly;

        /// <summary>A part is inserted with its own assembly, as Tekla does; it needs a profile and a material.</summary>
        public override bool Insert()
        {
            if (string.IsNullOrWhiteSpace(Profile.ProfileString) || string.IsNullOrWhiteSpace(Material.MaterialString)) return false;
            if (!base.Insert()) return false;
            OwnAssembly = new Assembly(this);
            OwnAssembly.Insert();
            return true;
        }

        public override bool Modify()
            => !string.IsNullOrWhiteSpace(Profile.ProfileString) && !string.IsNullOrWhiteSpace(Material.MaterialString) && base.Modify();

        public override bool Delete()
        {
            if (!base.Delete()) return false;
            OwnAssembly?.Delete();
            return true;
        }
    }

    public class Beam : Part
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.BEAM;
        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
    }

    public class ContourPoint : Point { }

    public class Contour
    {
        public ArrayList ContourPoints { get; set; } = new ArrayList();
        public void AddContourPoint(ContourPoint point) => ContourPoints.Add(point);
    }

    public class ContourPlate : Part
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.CONTOURPLATE;
        public Contour Contour { get; set; } = new Contour();

        public override bool Insert() => Contour.ContourPoints.Count >= 3 && base.Insert();
    }

    public class NumberingSeries
    {
        public string Prefix = "";
        public int StartNumber;
        public NumberingSeries() { }
        public NumberingSeries(string prefix, int startNumber) { Prefix = prefix; StartNumber = startNumber; }
    }

    public class Assembly : ModelObject
    {
        internal override ModelObjectEnum Kind => ModelObjectEnum.ASSEMBLY;
        private readonly Part? _mainPart;
        private readonly ArrayList _secondaries = new ArrayList();
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries("A", 1);

        public Assembly() { }
        internal Assembly(Part mainPart) { _mainPart = mainPart; }

        public ModelObject? GetMainPart() => _mainPart;
        /// <summary>
        /// The secondaries list is never filled in this stub, so this always returns an empty copy.
        /// Tekla's GetSecondaries lists the assembly's secondary parts.
        /// </summary>
        public ArrayList GetSecondaries() => new ArrayList(_secondaries);
    }

    public class Phase
    {
        public int PhaseNumber { get; set; }
        public string PhaseName { get; set; } = "";
        public string PhaseComment { get; set; } = "";
        public Phase() { }
        public Phase(int number, string name, string comment) { PhaseNumber = number; PhaseName = name; PhaseComment = comment; }
    }

    public class PhaseCollection : IEnumerable
    {
        private readonly List<Phase> _phases;
        internal PhaseCollection(List<Phase> phases) { _phases = phases; }
        public int Count => _phases.Count;
        public IEnumerator GetEnumerator() => _phases.GetEnumerator();
    }
}

namespace Tekla.Structures.Model.UI
{
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetSelectedObjects()
        {
            lock (StandInHost.Objects) return new ModelObjectEnumerator(StandInHost.Selection.ToList());
        }

        public bool Select(ArrayList objects)
        {
            lock (StandInHost.Objects)
            {
                StandInHost.Selection.Clear();
                StandInHost.Selection.AddRange(objects.OfType<ModelObject>().Where(o => o.IsInserted));
            }
            return true;
        }
    }
}

namespace Tekla.Structures.Model.Operations
{
    /// <summary>Reports: the stand-in writes one line per object (id, type, name, profile, material) under the template name.</summary>
    public static class Operation
    {
        public static bool CreateReportFromAll(string templateName, string fileName, string title1, string title2, string title3)
        {
            List<ModelObject> all;
            lock (StandInHost.Objects) all = StandInHost.Objects.OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            return WriteReport(templateName, fileName, all, title1, title2, title3);
        }

        public static bool CreateReportFromSelected(string templateName, string fileName, string title1, string title2, string title3)
        {
            List<ModelObject> selected;
            lock (StandInHost.Objects) selected = StandInHost.Selection.ToList();
            return WriteReport(templateName, fileName, selected, title1, title2, title3);
        }

        private static bool WriteReport(string template, string fileName, List<ModelObject> objects, params string[] titles)
        {
            if (!StandInHost.IsOpen) return false;
            var lines = new List<string> { template, string.Join(" ", titles).Trim() };
            foreach (var o in objects)
                lines.Add(o is Part p
                    ? $"{o.Identifier.ID}\t{o.GetType().Name}\t{p.Name}\t{p.Profile.ProfileString}\t{p.Material.MaterialString}"
                    : $"{o.Identifier.ID}\t{o.GetType().Name}");
            File.WriteAllLines(fileName, lines);
            return true;
        }
    }
}
