// Stand-in for the host's civil geometry model (Bentley.CifNET.GeometryModel.SDK): not the real product.
// Alignments with stationing, profiles, superelevation and cant; terrains; corridors with template
// drops, point controls, key stations and end-condition exceptions; template libraries read from
// .itl files. The corridor is not solved: a cross section is the dropped template's points placed
// at the station on the baseline and its active profile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bentley.CifNET.LinearGeometry;
using Bentley.CifNET.SDK;
using Bentley.Civil.Subsurface.SDKNet;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.TerrainModelNET;

namespace Bentley.CifNET.GeometryModel.SDK
{
    public class GeometricModel : ConsensusItem
    {
        internal readonly List<Alignment> AlignmentList = new List<Alignment>();
        internal readonly List<TerrainSurface> TerrainList = new List<TerrainSurface>();
        internal readonly List<Corridor> CorridorList = new List<Corridor>();
        internal List<FeatureDefinition> FeatureDefinitionList { get; set; } = new List<FeatureDefinition>();
        internal List<AnnotationDefinition> AnnotationDefinitionList { get; set; } = new List<AnnotationDefinition>();
        internal List<AnnotationGroup> AnnotationGroupList { get; set; } = new List<AnnotationGroup>();
        internal SubsurfaceModel? Subsurface;

        public ConsensusConnection? Connection { get; internal set; }
        public IEnumerable<Alignment> Alignments => AlignmentList.ToList();
        public IEnumerable<TerrainSurface> TerrainSurfaces => TerrainList.ToList();
        public IEnumerable<Corridor> Corridors => CorridorList.ToList();
        public IEnumerable<FeatureDefinition> FeatureDefinitions => FeatureDefinitionList.ToList();
        public IEnumerable<AnnotationDefinition> AnnotationDefinitions => AnnotationDefinitionList.ToList();
        public IEnumerable<AnnotationGroup> AnnotationGroups => AnnotationGroupList.ToList();

        /// <summary>Each line string of the curve vector becomes a chain of lines, each arc a circular arc.</summary>
        public Alignment CreateAlignmentByCurveVector(CurveVector curves)
        {
            var parts = new List<LinearElement>();
            for (int i = 0; i < curves.Count; i++)
            {
                var prim = curves.GetPrimitive(i);
                var pts = new List<DPoint3d>();
                if (prim.TryGetLine(out var seg)) parts.Add(new Line(seg.StartPoint, seg.EndPoint));
                else if (prim.TryGetArc(out var e))
                    parts.Add(new CircularArc(e.Center, Math.Sqrt(e.Vector0.X * e.Vector0.X + e.Vector0.Y * e.Vector0.Y), e.StartRadians, e.SweepAngle.Radians));
                else if (prim.TryGetLineString(pts))
                    for (int k = 0; k + 1 < pts.Count; k++) parts.Add(new Line(pts[k], pts[k + 1]));
            }
            if (parts.Count == 0) throw new ArgumentException("Curve vector holds no geometry.");
            var alignment = new Alignment(this) { LinearGeometry = parts.Count == 1 ? parts[0] : new LinearComplex(parts.ToArray()) };
            AlignmentList.Add(alignment);
            return alignment;
        }
    }

    public class NamedModelEntity
    {
        public string Name { get; internal set; } = "";
    }

    public class FeatureDefinition
    {
        public string Name { get; internal set; } = "";
        public string Description { get; internal set; } = "";
    }

    public class AnnotationDefinition
    {
        public string AnnotationClassName { get; internal set; } = "";
        public string AnnotationSchemaName { get; internal set; } = "";
    }

    public class AnnotationGroup : NamedModelEntity
    {
        internal List<AnnotationDefinition> Definitions { get; set; } = new List<AnnotationDefinition>();
        public IEnumerable<AnnotationDefinition> AnnotationDefinitions => Definitions.ToList();
    }

    public class Stationing
    {
        public double StartStation { get; internal set; }
        public double DistanceAlong { get; internal set; }
    }

    public class Alignment
    {
        internal readonly GeometricModel Model;
        internal readonly List<Profile> ProfileList = new List<Profile>();
        internal Alignment(GeometricModel model) { Model = model; }

        public string Name { get; internal set; } = "";
        public string FeatureName { get; internal set; } = "";
        public string FeatureDescription { get; internal set; } = "";
        public bool IsFinalElement { get; internal set; } = true;
        public LinearElement? LinearGeometry { get; internal set; }
        public Stationing? Stationing { get; internal set; }
        public Profile? ActiveProfile { get; private set; }
        public IEnumerable<Profile> Profiles => ProfileList.ToList();
        internal List<SuperElevationSection> Sections { get; set; } = new List<SuperElevationSection>();
        internal List<Cant> CantList { get; set; } = new List<Cant>();
        public IEnumerable<SuperElevationSection> SuperElevationSections => Sections.ToList();
        public IEnumerable<Cant> Cants => CantList.ToList();

        public string SetName(string name) => Name = name;

        public void SetFeatureDefinition(string featureDefinition, string name)
        {
            FeatureName = featureDefinition;
            Name = name;
        }

        public void SetActiveProfile(Profile profile)
        {
            if (!ProfileList.Contains(profile)) throw new ArgumentException("Profile does not belong to this alignment.");
            ActiveProfile = profile;
        }

        public void AddStationing(double startStation, double distanceAlong, bool replace)
            => Stationing = new Stationing { StartStation = startStation, DistanceAlong = distanceAlong };

        public Profile CreateProfileByProfileElement(ProfileElement element, bool setActive, bool isTransient)
        {
            var profile = new Profile(this) { ProfileGeometry = element };
            ProfileList.Add(profile);
            if (setActive) ActiveProfile = profile;
            return profile;
        }

        internal void RemoveProfile(Profile profile)
        {
            ProfileList.Remove(profile);
            if (ActiveProfile == profile) ActiveProfile = null;
        }

        public Corridor CreateCorridorByAlignment(string name)
        {
            var corridor = new Corridor(this, name);
            Model.CorridorList.Add(corridor);
            return corridor;
        }
    }

    public class Profile
    {
        internal readonly Alignment Alignment;
        internal Profile(Alignment alignment) { Alignment = alignment; Element = new ProfileHostElement(this); }

        /// <summary>The profile's name is the one given with its feature definition.</summary>
        public string Name { get; internal set; } = "";
        public ProfileElement? ProfileGeometry { get; internal set; }
        public Element Element { get; }

        public void AssignGeometry(ProfileElement element) => ProfileGeometry = element;
        public void SetFeatureDefinition(string name) => Name = name;

        internal double? ElevationAt(double distance) => ProfileGeometry is ProfileElement pe
            && distance >= pe.StartPoint.Coordinates.X - 1e-9 && distance <= pe.EndPoint.Coordinates.X + 1e-9
            ? pe.GetPointAtDistanceOffset(distance - pe.StartPoint.Coordinates.X, 0)?.Coordinates.Y : null;

        /// <summary>The DGN element that carries the profile; deleting it deletes the profile.</summary>
        private sealed class ProfileHostElement : Element
        {
            private readonly Profile _profile;
            public ProfileHostElement(Profile profile) : base(null) { _profile = profile; }
            public override ElementType ElementType => ElementType.Curve;
            public override void DeleteFromModel() => _profile.Alignment.RemoveProfile(_profile);
        }
    }

    public class TerrainSurface
    {
        public string Name { get; internal set; } = "";
        public string FeatureName { get; internal set; } = "";
        public string FeatureDescription { get; internal set; } = "";
        public DTM? DTM { get; internal set; }
    }

    public class SuperElevationSection
    {
        public string Name { get; internal set; } = "";
        public double StartDistance { get; internal set; }
        public double EndDistance { get; internal set; }
        public double DesignSpeed { get; internal set; }
        public string PivotMethod { get; internal set; } = "";
        public string RuleFile { get; internal set; } = "";
        internal List<SuperElevation> Lanes { get; set; } = new List<SuperElevation>();
        public IEnumerable<SuperElevation> SuperElevations => Lanes.ToList();
    }

    public class SuperElevationTransition
    {
        public double Distance { get; internal set; }
        public double CrossSlope { get; internal set; }
        public string TransitionType { get; internal set; } = "Linear";
        public string PivotEdge { get; internal set; } = "";
    }

    public class SuperElevation
    {
        public string Name { get; internal set; } = "";
        public string SuperType { get; internal set; } = "";
        public string SideOfCenterline { get; internal set; } = "";
        public double StartDistance { get; internal set; }
        public double EndDistance { get; internal set; }
        public double NormalCrossSlope { get; internal set; }
        public double Width { get; internal set; }
        public double InsideEdgeOffset { get; internal set; }
        public double OutsideEdgeOffset { get; internal set; }
        internal List<SuperElevationTransition> Transitions { get; set; } = new List<SuperElevationTransition>();
        public IEnumerable<SuperElevationTransition> SuperElevationTransitions => Transitions.ToList();

        /// <summary>Cross slope interpolated linearly between transitions (normal slope before, after and without them).</summary>
        public bool ComputeSuperelevationAtStation(double station, ref double slope)
        {
            if (station < StartDistance || station > EndDistance) return false;
            var t = Transitions.OrderBy(x => x.Distance).ToList();
            if (t.Count == 0 || station <= t[0].Distance) slope = t.Count == 0 ? NormalCrossSlope : t[0].CrossSlope;
            else if (station >= t[t.Count - 1].Distance) slope = t[t.Count - 1].CrossSlope;
            else
            {
                int i = t.FindIndex(x => x.Distance >= station);
                double f = (station - t[i - 1].Distance) / (t[i].Distance - t[i - 1].Distance);
                slope = t[i - 1].CrossSlope + f * (t[i].CrossSlope - t[i - 1].CrossSlope);
            }
            return true;
        }
    }

    public class Cant
    {
        public string Name { get; internal set; } = "";
        public double StartStation { get; internal set; }
        public double StopStation { get; internal set; }
        public double AppliedConstant { get; internal set; }
        public double EquilibriumConstant { get; internal set; }
        public double CenterToCenter { get; internal set; }
        public string RotateAbout { get; internal set; } = "";
        public int DesignSpeedIndex { get; internal set; }
    }

    // ── templates ────────────────────────────────────────────────────────────

    /// <summary>
    /// A template library file (.itl): XML with nested Category elements holding Template elements;
    /// a template has Point (Name, Offset, Elevation) and Component (Name, Type, Description, Points)
    /// elements, and an end-condition component EndConditionTarget (TargetName, TargetType, ParentName)
    /// elements. Opened libraries are kept, so edits to their templates last for the session.
    /// </summary>
    public class TemplateLibrary
    {
        private static readonly Dictionary<string, TemplateLibrary> Opened = new Dictionary<string, TemplateLibrary>(StringComparer.OrdinalIgnoreCase);

        private TemplateLibrary(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            foreach (var t in XDocument.Load(Path).Descendants("Template"))
            {
                var categories = t.Ancestors("Category").Reverse().Select(c => (string)c.Attribute("Name"));
                var def = new TemplateDefinition(this, (string)t.Attribute("Name") ?? "", (string)t.Attribute("Description") ?? "", string.Join("\\", categories));
                foreach (var p in t.Elements("Point"))
                    def.PointList.Add(new TemplatePoint { Name = (string)p.Attribute("Name") ?? "", Offset = (double?)p.Attribute("Offset") ?? 0, Elevation = (double?)p.Attribute("Elevation") ?? 0 });
                foreach (var c in t.Elements("Component"))
                {
                    var component = new TemplateComponent
                    {
                        ComponentName = (string)c.Attribute("Name") ?? "",
                        Type = (string)c.Attribute("Type") ?? "",
                        Description = (string)c.Attribute("Description") ?? "",
                        PointNames = ((string)c.Attribute("Points") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries),
                    };
                    foreach (var e in c.Elements("EndConditionTarget"))
                        component.Targets.Add(new EndConditionTarget { TargetName = (string)e.Attribute("TargetName") ?? "", TargetTypeName = (string)e.Attribute("TargetType") ?? "", ParentName = (string)e.Attribute("ParentName") ?? "" });
                    def.ComponentList.Add(component);
                }
                Templates.Add(def);
            }
        }

        public static TemplateLibrary Open(string path)
        {
            string full = System.IO.Path.GetFullPath(path);
            lock (Opened)
            {
                if (!Opened.TryGetValue(full, out var library)) Opened[full] = library = new TemplateLibrary(full);
                return library;
            }
        }

        public string Path { get; }
        public List<TemplateDefinition> Templates { get; } = new List<TemplateDefinition>();
    }

    public class TemplateDefinition
    {
        internal readonly TemplateLibrary Library;
        internal readonly List<TemplatePoint> PointList = new List<TemplatePoint>();
        internal readonly List<TemplateComponent> ComponentList = new List<TemplateComponent>();

        internal TemplateDefinition(TemplateLibrary library, string name, string description, string categoryPath)
        { Library = library; Name = name; Description = description; CategoryPath = categoryPath; }

        public string Name { get; }
        public string Description { get; }
        /// <summary>Category names from the library root, joined with '\'.</summary>
        public string CategoryPath { get; }
        public IEnumerable<TemplatePoint> Points => PointList.ToList();
        public IEnumerable<TemplateComponent> Components => ComponentList.ToList();

        internal string ToXml() => new XElement("Template", new XAttribute("Name", Name),
            ComponentList.Select(c => new XElement("Component", new XAttribute("Name", c.ComponentName),
                c.Targets.Select(t => new XElement("EndConditionTarget", new XAttribute("TargetName", t.TargetName),
                    new XAttribute("TargetType", t.TargetTypeName), new XAttribute("ParentName", t.ParentName ?? "")))))).ToString();

        /// <summary>Area of the closed components (shoelace over their points), for corridor volumes.</summary>
        internal double ClosedArea => ComponentList.Where(c => c.Type == "Closed").Sum(c =>
        {
            var pts = c.PointNames.Select(n => PointList.First(p => p.Name == n)).ToList();
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
                a += pts[i].Offset * pts[(i + 1) % pts.Count].Elevation - pts[(i + 1) % pts.Count].Offset * pts[i].Elevation;
            return Math.Abs(a) / 2;
        });
    }

    public class TemplatePoint
    {
        public string Name { get; internal set; } = "";
        internal double Offset, Elevation;
    }

    public class TemplateComponent
    {
        internal string[] PointNames = new string[0];
        internal readonly List<EndConditionTarget> Targets = new List<EndConditionTarget>();

        public string ComponentName { get; internal set; } = "";
        public string Description { get; internal set; } = "";
        public string Type { get; internal set; } = "";

        /// <summary>Only end-condition components take targets.</summary>
        public bool SetEndConditionTarget(EndConditionTarget target)
        {
            if (Type != "EndCondition") return false;
            Targets.RemoveAll(t => string.Equals(t.TargetName, target.TargetName, StringComparison.OrdinalIgnoreCase));
            Targets.Add(target);
            return true;
        }
    }

    public enum EndConditionTargetType { Terrain, Elevation, FeatureXY, FeatureXYZ, AlignmentXY }
    public enum EndConditionDatumType { HorizontalAndVertical }

    public class EndConditionTarget
    {
        internal string TargetName = "", TargetTypeName = "";
        internal double VerticalOffset;
        internal int Priority;
        public string? ParentName { get; set; }

        /// <summary>
        /// Only the name, type, vertical offset and priority are kept in this stub; horizontal
        /// offset, slope, limits, alternate index, target slope and datum are dropped, whereas the
        /// host's target keeps them.
        /// </summary>
        public static EndConditionTarget Create(string targetName, double horizontalOffset, double verticalOffset, int alternateIndex,
            double slope, double minimum, double maximum, int priority, EndConditionTargetType type, bool useTargetSlope, EndConditionDatumType datum)
            => new EndConditionTarget { TargetName = targetName, TargetTypeName = type.ToString(), VerticalOffset = verticalOffset, Priority = priority };
    }

    /// <summary>A template as placed by a drop.</summary>
    public class Template
    {
        internal readonly TemplateDefinition Definition;
        internal Template(TemplateDefinition definition) { Definition = definition; }

        public string Name => Definition.Name;
        public string TemplatePath => string.IsNullOrEmpty(Definition.CategoryPath) ? Definition.Name : Definition.CategoryPath + "\\" + Definition.Name;
        public string FeatureName => "";
        public string FeatureDescription => Definition.Description;
        public string TemplateLibrary => Definition.Library.Path;
        public string XMLFragment => Definition.ToXml();
    }

    public class TemplateDropParameters
    {
        internal readonly TemplateDefinition Template;
        internal readonly double Start, End;
        public TemplateDropParameters(TemplateDefinition template, double startDistance, double endDistance)
        { Template = template; Start = startDistance; End = endDistance; }

        public double Interval { get; set; } = 5.0;
        public double MinStartTransition { get; set; }
        public double MinStopTransition { get; set; }
        public string Desription { get; set; } = "";
    }

    public class TemplateDrop
    {
        private readonly Corridor _corridor;
        private double _interval;
        internal TemplateDrop(Corridor corridor, TemplateDropParameters p)
        {
            _corridor = corridor;
            Template = new Template(p.Template);
            StartDistance = p.Start;
            EndDistance = p.End;
            _interval = p.Interval;
            Description = p.Desription;
        }

        public Template Template { get; }
        public Template GetTemplate() => Template;
        public string Name => Template.Name;
        public string Description { get; }
        public double StartDistance { get; }
        public double EndDistance { get; }
        /// <summary>
        /// Always false in this stub, whereas the host reports whether the dropped template was
        /// edited after the drop.
        /// </summary>
        public bool TemplateEdited => false;
        public double Interval
        {
            get => _interval;
            set { _interval = value; _corridor.Rebuild(); }
        }

        public void Delete() => _corridor.RemoveDrop(this);
    }

    // ── corridors ────────────────────────────────────────────────────────────

    public enum WhichFeatures { Centre, Top, Bottom, TopAndBottom, AlternateSurface, Selection }
    public enum PointControlMode { PointOnAlignment, XY, Elevation }
    public enum PointControlType { ControlledByPointValue }
    public enum EndConditionExceptionMode { OverrideLeft, OverrideRight, TransitionLeft, TransitionRight, BackboneOnlyLeftSide, BackboneOnlyRightSide }

    public class PointControlParameter
    {
        internal readonly Alignment Alignment;
        internal readonly Profile? Profile;
        internal readonly double Start, End;
        internal readonly PointControlMode Mode;
        public PointControlParameter(Alignment alignment, Profile? profile, double startDistance, double endDistance, PointControlMode mode, PointControlType type)
        { Alignment = alignment; Profile = profile; Start = startDistance; End = endDistance; Mode = mode; }
        public string PointName { get; set; } = "";
    }

    public class PointControl
    {
        internal PointControl(PointControlParameter parameter) { Parameter = parameter; }
        internal readonly PointControlParameter Parameter;
    }

    public class KeyStation
    {
        public double DistanceAlong { get; internal set; }
    }

    public class EndConditionExceptionParameter
    {
        internal readonly double Start, End;
        internal readonly string Description;
        internal readonly EndConditionExceptionMode Mode;
        public EndConditionExceptionParameter(double startDistance, double endDistance, string description, EndConditionExceptionMode mode)
        { Start = startDistance; End = endDistance; Description = description; Mode = mode; }
    }

    public class EndConditionException
    {
        public string Name { get; internal set; } = "";
        public string Description { get; internal set; } = "";
        public double StartDistance { get; internal set; }
        public double EndDistance { get; internal set; }
        public EndConditionExceptionMode Mode { get; internal set; }
        public bool Enabled { get; internal set; } = true;
    }

    public class CorridorSurface
    {
        public string Name { get; internal set; } = "";
        public string Type { get; internal set; } = "";
        public string Description { get; internal set; } = "";
        public double StartStation { get; internal set; }
        public double EndStation { get; internal set; }
        public bool IsTopMesh { get; internal set; }
        public bool IsBottomMesh { get; internal set; }
        public bool IsClosed { get; internal set; }
        public bool IsOverlay { get; internal set; }
        public double Depth { get; internal set; }
        public double Volume { get; internal set; }
        public string FeatureName { get; internal set; } = "";
    }

    public class XSCutPoint
    {
        public string CorridorName { get; internal set; } = "";
        /// <summary>X is the offset from the baseline (right positive), Y the elevation.</summary>
        public DPoint2d Point { get; internal set; }
        public DPoint3d PointOnPlan { get; internal set; }
        public string PointName { get; internal set; } = "";
        public string PointFeatureName { get; internal set; } = "";
        public string AlternateSurface { get; internal set; } = "";
        public bool IsTop { get; internal set; } = true;
        public bool IsBottom { get; internal set; }
    }

    public class Corridor
    {
        internal readonly Alignment Baseline;
        private readonly List<TemplateDrop> _drops = new List<TemplateDrop>();
        private readonly List<PointControl> _pointControls = new List<PointControl>();
        private readonly List<KeyStation> _keyStations = new List<KeyStation>();
        private readonly List<EndConditionException> _exceptions = new List<EndConditionException>();
        private List<CorridorSurface> _surfaces = new List<CorridorSurface>();
        private List<double> _sectionStations = new List<double>();
        internal List<Alignment> Clipping = new List<Alignment>();

        internal Corridor(Alignment baseline, string name)
        {
            Baseline = baseline;
            Name = name;
            EndDistance = baseline.LinearGeometry?.Length ?? 0;
        }

        public string Name { get; }
        public string FeatureName { get; set; } = "";
        public double StartDistance { get; }
        public double EndDistance { get; }
        public IEnumerable<TemplateDrop> TemplateDrops => _drops.ToList();
        public IEnumerable<Alignment> ClippingReferences => Clipping.ToList();
        public IEnumerable<KeyStation> KeyStations => _keyStations.ToList();
        public IEnumerable<EndConditionException> EndConditionExceptions => _exceptions.ToList();
        public IEnumerable<CorridorSurface> CorridorSurfaces => _surfaces.ToList();
        /// <summary>
        /// Both meshes are always null in this stub, unlike the host, which gives the corridor's
        /// inside and outside boundary meshes.
        /// </summary>
        public CorridorSurface? InsideMesh => null;
        public CorridorSurface? OutsideMesh => null;

        public string XmlFragment => new System.Xml.Linq.XElement("Corridor", new XAttribute("Name", Name),
            _drops.Select(d => new XElement("TemplateDrop", new XAttribute("TemplatePath", d.Template.TemplatePath),
                new XAttribute("TemplateLibrary", d.Template.TemplateLibrary), new XAttribute("StartDistance", d.StartDistance),
                new XAttribute("EndDistance", d.EndDistance)))).ToString();

        public TemplateDrop AddTemplateDrop(TemplateDropParameters parameters)
        {
            var drop = new TemplateDrop(this, parameters);
            _drops.Add(drop);
            Rebuild();
            return drop;
        }

        internal void RemoveDrop(TemplateDrop drop)
        {
            _drops.Remove(drop);
            Rebuild();
        }

        /// <summary>
        /// Point controls are only stored here: neither Rebuild nor GetXSCutPoints reads them,
        /// whereas in the host a point control moves the named template point along its alignment
        /// or profile.
        /// </summary>
        public PointControl AddPointControl(PointControlParameter parameter)
        {
            var control = new PointControl(parameter);
            _pointControls.Add(control);
            return control;
        }

        public KeyStation AddKeyStation(double distanceAlong)
        {
            var ks = new KeyStation { DistanceAlong = distanceAlong };
            _keyStations.Add(ks);
            Rebuild();
            return ks;
        }

        /// <summary>
        /// Exceptions are only stored in this stub and change no cross section or surface, whereas
        /// in the host an exception alters the end conditions over its station range.
        /// </summary>
        public EndConditionException AddEndConditionException(EndConditionExceptionParameter p)
        {
            var ex = new EndConditionException { Name = "Exception " + (_exceptions.Count + 1), Description = p.Description, StartDistance = p.Start, EndDistance = p.End, Mode = p.Mode };
            _exceptions.Add(ex);
            return ex;
        }

        /// <summary>
        /// Processes the corridor: cross sections at every drop interval and key station, and one top
        /// surface whose volume is each drop template's closed area times the drop length.
        /// </summary>
        public void Rebuild()
        {
            var stations = new List<double>(_keyStations.Select(k => k.DistanceAlong));
            foreach (var d in _drops)
            {
                for (double s = d.StartDistance; s < d.EndDistance - 1e-9 && d.Interval > 0; s += d.Interval) stations.Add(s);
                stations.Add(d.EndDistance);
            }
            _sectionStations = stations.Select(s => Math.Round(s, 6)).Distinct().OrderBy(s => s).ToList();
            _surfaces = _drops.Count == 0 ? new List<CorridorSurface>() : new List<CorridorSurface>
            {
                new CorridorSurface
                {
                    Name = Name + " Top", Type = "Mesh", Description = "Top mesh", FeatureName = FeatureName, IsTopMesh = true,
                    StartStation = _drops.Min(d => d.StartDistance), EndStation = _drops.Max(d => d.EndDistance),
                    Depth = _drops.Max(d => d.Template.Definition.PointList.Select(p => p.Elevation).DefaultIfEmpty().Max() - d.Template.Definition.PointList.Select(p => p.Elevation).DefaultIfEmpty().Min()),
                    Volume = _drops.Sum(d => d.Template.Definition.ClosedArea * (d.EndDistance - d.StartDistance)),
                }
            };
        }

        public double GetCrossSectionStation(int index) => _sectionStations[index];
        public void SetCrossSectionStation(int index, double station) => _sectionStations[index] = station;

        public XSCutPoint[] GetXSCutPoints(double station, double leftWidth, double rightWidth, double leftOffset, WhichFeatures which)
            => GetXSCutPoints(station, leftWidth, rightWidth, leftOffset, which, null);

        /// <summary>The template of the first drop covering the station, within the widths, on the baseline and its active profile.</summary>
        public XSCutPoint[] GetXSCutPoints(double station, double leftWidth, double rightWidth, double leftOffset, WhichFeatures which, string[]? pointNames)
        {
            var drop = _drops.FirstOrDefault(d => station >= d.StartDistance - 1e-9 && station <= d.EndDistance + 1e-9);
            var geometry = Baseline.LinearGeometry;
            if (drop == null || geometry == null) return new XSCutPoint[0];
            double grade = Baseline.ActiveProfile?.ElevationAt(station) ?? 0;
            return drop.Template.Definition.PointList
                .Where(p => p.Offset >= -leftWidth - 1e-9 && p.Offset <= rightWidth + 1e-9)
                .Where(p => pointNames == null || pointNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .Select(p =>
                {
                    var plan = geometry.GetPointAtDistanceOffset(station, p.Offset)!.Coordinates;
                    return new XSCutPoint
                    {
                        CorridorName = Name, PointName = p.Name, PointFeatureName = p.Name,
                        Point = new DPoint2d(p.Offset, grade + p.Elevation),
                        PointOnPlan = new DPoint3d(plan.X, plan.Y, grade + p.Elevation),
                    };
                }).ToArray();
        }
    }
}
