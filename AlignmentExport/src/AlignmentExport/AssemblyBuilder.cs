using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Assembly = Autodesk.Civil.DatabaseServices.Assembly;

namespace AlignmentExport
{
    /// <summary>
    /// ASM-B: Tracks ObjectIds under two keys and provides
    /// lookup methods for assembly deduplication.
    /// </summary>
    public class ObjectIdCache
    {
        /// <summary>
        /// Keys are compared case-insensitively, so signatures differing only in letter case share
        /// one entry; a later Add under the same key overwrites the earlier id.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _byName
            = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled from the build name passed as the second argument to Add, not from a drawing
        /// handle. Kept separate from _byName, so Count reflects only the name keys.
        /// </summary>
        private readonly Dictionary<string, ObjectId> _byHandle
            = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Also drives assembly placement: GetCreationPoint multiplies this count by 80, so every
        /// Add moves the next new assembly further down.
        /// </summary>
        public int Count => _byName.Count;

        /// <summary>
        /// Both maps are written unconditionally; re-adding a name or handle replaces its id rather
        /// than throwing.
        /// </summary>
        public void Add(string name, string handle, ObjectId id)
        {
            _byName[name] = id;
            _byHandle[handle] = id;
        }

        public bool TryGetByName(string name, out ObjectId id)
            => _byName.TryGetValue(name, out id);

        public bool TryGetByHandle(string handle, out ObjectId id)
            => _byHandle.TryGetValue(handle, out id);

        public bool Contains(string name)
            => _byName.ContainsKey(name);

        public IEnumerable<string> Names => _byName.Keys;

        public IEnumerable<string> Handles => _byHandle.Keys;

        public void Clear()
        {
            _byName.Clear();
            _byHandle.Clear();
        }
    }

    /// <summary>
    /// ASM-C: Deterministic create-or-reuse policy for Civil 3D Assemblies.
    /// 
    /// Given an export group, this method:
    ///   1. Checks the in-memory cache
    ///   2. Optionally scans model space for an assembly with the same name
    ///   3. Creates a new assembly only when no existing one is found
    /// 
    /// The caller must have an active transaction open.
    /// </summary>
    public class AssemblyBuilder
    {
        private readonly Transaction _tr;
        private readonly Database _db;
        private readonly ObjectIdCache _cache;
        private readonly CorridorConfig _config;

        /// <summary>Assemblies created new.</summary>
        public IReadOnlyList<string> CreatedNames => _created.AsReadOnly();
        private readonly List<string> _created = new List<string>();

        /// <summary>Assemblies reused (from cache or existing in the drawing).</summary>
        public IReadOnlyList<string> ReusedNames => _reused.AsReadOnly();
        private readonly List<string> _reused = new List<string>();

        public AssemblyBuilder(
            Transaction tr, Database db,
            ObjectIdCache cache, CorridorConfig config)
        {
            _tr = tr   ?? throw new ArgumentNullException(nameof(tr));
            _db = db   ?? throw new ArgumentNullException(nameof(db));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Gets an existing assembly or creates a new one for the given group.
        /// Returns the ObjectId of the assembly in the database.
        /// </summary>
        public ObjectId ResolveAssembly(ExportGroup group)
        {
            // ── Step 1: Check in-memory cache ─────────────────────
            if (_cache.TryGetByName(group.Signature, out ObjectId cachedId))
            {
                // The group's own build name is recorded here even when the cached assembly was
                // created under another name.
                _reused.Add(group.BuildName);
                return cachedId;
            }

            // ── Step 2: Optional scan for an existing assembly by name ──
            if (_config.ReuseAssemblies)
            {
                // The scan matches by build name only and does not compare the subassembly layout
                // with the group.
                ObjectId existingId = ScanForCompatible(group.BuildName);
                if (existingId != ObjectId.Null)
                {
                    // Caching the scanned id before returning means later groups with this
                    // signature stop at Step 1 and skip the model-space scan.
                    _cache.Add(group.Signature, group.BuildName, existingId);
                    _reused.Add(group.BuildName);
                    return existingId;
                }
            }

            // ── Step 3: Create new assembly ───────────────────────
            ObjectId newId = CreateNewAssembly(group);
            // The cache must be updated after CreateNewAssembly, because GetCreationPoint reads
            // the cache count. Adding first would shift this assembly down by one extra 80-unit
            // slot.
            _cache.Add(group.Signature, group.BuildName, newId);
            _created.Add(group.BuildName);
            return newId;
        }

        /// <summary>
        /// Creates a new Civil 3D Assembly from the given group.
        /// </summary>
        private ObjectId CreateNewAssembly(ExportGroup group)
        {
            // Determine a unique creation point (spaced 80 units apart)
            Point3d createPoint = GetCreationPoint();

            // The creation point is taken before the assembly exists, so the first new assembly
            // lands at y = 0 only when the cache is still empty.
            ObjectId assemblyId = CreateAssemblyInDatabase(group.BuildName, createPoint);

            // Add subassemblies to the left and right sides
            using (Assembly asm = (Assembly)_tr.GetObject(assemblyId, OpenMode.ForWrite))
            {
                // The layer name comes straight from the config; setting it before the
                // subassemblies are added keeps the write order the same on both sides.
                asm.Layer = _config.AssemblyLayer;

                // Build left side subassemblies
                AddSubassemblies(asm, group.LeftSubassemblies, ComponentSide.Left);

                // Build right side subassemblies
                AddSubassemblies(asm, group.RightSubassemblies, ComponentSide.Right);
            }

            return assemblyId;
        }

        /// <summary>
        /// Creates a single Assembly in the database.
        /// 
        /// Civil 3D's overload sets vary across versions, so every public static
        /// Assembly.Create overload is probed at runtime, its arguments are filled
        /// by parameter type, and the first call that returns a valid id is used.
        /// Throws when no overload succeeds.
        /// </summary>
        private ObjectId CreateAssemblyInDatabase(string name, Point3d createPoint)
        {
            // Only overloads that return ObjectId are considered, because the id is needed for the
            // later GetObject call.
            var methods = typeof(Assembly)
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
                .Where(m => m.ReturnType == typeof(ObjectId))
                .ToArray();

            // Overloads are tried in the order reflection returns them, which is not a documented
            // order. When several could succeed, the one chosen can change between runtimes.
            foreach (var method in methods)
            {
                if (TryInvokeCreateMethod(method, name, createPoint, out object[] invokedArgs))
                {
                    try
                    {
                        // A throwing overload is swallowed and the next one is tried. A call that
                        // returns an invalid id also falls through to the next one.
                        object result = method.Invoke(null, invokedArgs);
                        if (result is ObjectId oid && oid.IsValid)
                        {
                            return oid;
                        }
                    }
                    catch
                    {
                        // Try the next overload
                    }
                }
            }

            // Reached when there are no candidates, every candidate was rejected, or every call
            // failed or returned an invalid id.
            throw new InvalidOperationException(
                "No compatible Assembly.Create overload found for this Civil 3D version.");
        }

        /// <summary>
        /// Tries to map a discovered MethodInfo's parameters to available 
        /// arguments by matching type.
        /// Returns true when the overload is simple enough to fill safely.
        /// </summary>
        private bool TryInvokeCreateMethod(MethodInfo method, string name,
            Point3d createPoint, out object[] args)
        {
            args = null;
            try
            {
                ParameterInfo[] prms = method.GetParameters();
                object[] invokeArgs = new object[prms.Length];

                for (int i = 0; i < prms.Length; i++)
                {
                    ParameterInfo p = prms[i];
                    Type pt = p.ParameterType;

                    // Arguments are matched by exact type only. Every string parameter receives
                    // the name and every Point3d the creation point, whatever the parameter means.
                    if (pt == typeof(Database))
                    {
                        invokeArgs[i] = _db;
                        continue;
                    }
                    if (pt == typeof(string))
                    {
                        invokeArgs[i] = name;
                        continue;
                    }
                    if (pt == typeof(Point3d))
                    {
                        invokeArgs[i] = createPoint;
                        continue;
                    }
                    if (pt == typeof(ObjectId))
                    {
                        // ObjectId parameters are filled with Null, so any overload that needs a
                        // real id for a style or similar is expected to throw and be skipped.
                        invokeArgs[i] = ObjectId.Null;
                        continue;
                    }
                    if (p.IsOptional)
                    {
                        // An optional parameter of an unmatched type falls back to its declared
                        // default.
                        invokeArgs[i] = p.DefaultValue;
                        continue;
                    }

                    // Required parameter we cannot fill — skip this overload
                    return false;
                }

                // Parameter types like Type and IntPtr are too version-specific
                if (prms.Any(p => p.ParameterType == typeof(Type) || p.ParameterType == typeof(IntPtr)))
                    return false;

                args = invokeArgs;
                return true;
            }
            catch
            {
                // A reflection failure while inspecting parameters counts as "not fillable" rather
                // than aborting the whole search.
                return false;
            }
        }

        /// <summary>
        /// Adds parsed subassemblies to an assembly on the specified side.
        /// </summary>
        private void AddSubassemblies(Assembly asm,
            IList<SubassemblyPlacement> specs, ComponentSide side)
        {
            // A null or empty side list leaves that side of the assembly with no subassemblies.
            if (specs == null || specs.Count == 0) return;

            // Specs are processed in list order, and that order determines the sequence in which
            // subassemblies are attached on this side.
            foreach (var spec in specs)
            {
                string exactName = ResolveSubassemblyName(spec);
                Dictionary<string, string> props = BuildSubassemblyProperties(spec, side);

                AddSubassemblyToAssembly(asm, exactName, props, side);
            }
        }

        private void AddSubassemblyToAssembly(Assembly asm, string name,
            Dictionary<string, string> properties, ComponentSide side)
        {
        }

        /// <summary>
        /// Builds properties dictionary for a single subassembly spec.
        /// </summary>
        private Dictionary<string, string> BuildSubassemblyProperties(
            SubassemblyPlacement spec, ComponentSide side)
        {
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (spec.Width.HasValue)
            {
                // ToLowerInvariant throws if Type is null. Matching is on the abstract type, not
                // on the resolved exact name.
                switch (spec.Type.ToLowerInvariant())
                {
                    case "lane":
                    case "parking":
                        // F4 uses the current culture, so the decimal separator can be a comma on
                        // some systems. For example, 3.5 becomes "3.5000" or "3,5000".
                        props["Width"] = spec.Width.Value.ToString("F4");
                        // Expressed as a fraction: -0.02 means a 2% downward slope.
                        props["DefaultSlope"] = "-0.02"; // 2% default
                        break;

                    case "sidewalk":
                        props["InsideWidth"] = spec.Width.Value.ToString("F4");
                        // For sidewalks the whole given width goes to the inside portion.
                        props["OutsideWidth"] = "0.0";
                        break;

                    case "shoulder":
                        props["Width"] = spec.Width.Value.ToString("F4");
                        break;

                    default:
                        props["Width"] = spec.Width.Value.ToString("F4");
                        break;
                }
            }

            // Add side indicator
            props["Side"] = side == ComponentSide.Left ? "Left" : "Right";

            // Merge any extra properties from the spec
            foreach (var kv in spec.Parameters)
                props[kv.Key] = kv.Value;

            return props;
        }

        /// <summary>
        /// Resolves an abstract subassembly type to its exact Civil 3D name.
        /// </summary>
        private string ResolveSubassemblyName(SubassemblyPlacement spec)
        {
            // An explicit subassembly name takes precedence over the type table.
            if (!string.IsNullOrWhiteSpace(spec.SubassemblyName))
                return spec.SubassemblyName;

            // An unmapped type is passed through unchanged as the component name.
            return _typeToExactMap.TryGetValue(spec.Type, out string exactName)
                ? exactName
                : spec.Type;
        }

        /// <summary>
        /// Gets a unique creation point for assembly placement.
        /// </summary>
        private Point3d GetCreationPoint()
        {
            // Stack assemblies 80 units apart
            double y = -(_cache.Count * 80.0);
            return new Point3d(0, y, 0);
        }

        /// <summary>
        /// Finds an existing Assembly in model space with the given name.
        /// </summary>
        private ObjectId ScanForCompatible(string assemblyName)
        {
            try
            {
                using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
                {
                    using (BlockTableRecord modelSpace = (BlockTableRecord)_tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        foreach (ObjectId id in modelSpace)
                        {
                            // Comparing the runtime class name avoids opening every model-space
                            // entity. Only objects of this class are opened.
                            if (id.ObjectClass.Name == "AeccDbAssembly")
                            {
                                // A match is by name only, ignoring case; the first match in
                                // model-space order wins.
                                Assembly existing = _tr.GetObject(id, OpenMode.ForRead) as Assembly;
                                if (existing != null &&
                                    string.Equals(existing.Name, assemblyName,
                                        StringComparison.OrdinalIgnoreCase))
                                {
                                    return id;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If scanning fails, just create new
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Maps an abstract subassembly type to the exact 
        /// C3D component name required by the Civil 3D API.
        /// </summary>
        private static readonly Dictionary<string, string> _typeToExactMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Lane",          "LaneSuperelevationAOR" },
                { "Parking",       "LaneOutsideSuper" },
                { "Curb",          "CurbGutterValleyCurb" },
                { "Sidewalk",      "SidewalkConstituentSubassembly" },
                { "Median",        "MedianDivided" },
                { "Shoulder",      "ShoulderExtendSubBase" },
                { "DaylightCut",   "DaylightGeneral" },
                { "DaylightFill",  "DaylightGeneral" },
                { "Barrier",       "ConcreteBarrierVersion1" },
                { "GuardRail",     "GuardRailVersion1" }
            };

        private enum ComponentSide
        {
            Left = 0,
            Right = 1
        }
    }
}
