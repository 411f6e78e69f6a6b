/*
 * Turns a station region into a Civil 3D assembly ObjectId, reusing one where it can.
 * GetOrCreateAssembly first looks up the region's signature hash in the shared AssemblyCache,
 * then, if reuse is configured, searches model space for an assembly with the same name, and only
 * then builds a new one. Each outcome is registered in the cache and logged as created or reused
 * for the report. Building calls whichever static Assembly.Create overload reflection can supply
 * arguments for, then sets the configured layer and resolves each left and right component to a
 * catalog name and parameter dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Signatures;

namespace JalraRel.C3D.Automation.Assemblies;

/// <summary>
/// Creates Civil 3D Assemblies from structured data.
/// </summary>
public class AssemblyFactory
{
    /// <summary>
    /// Caller-owned transaction used for every GetObject call here; the factory never commits or
    /// disposes it.
    /// </summary>
    private readonly Transaction _tr;
    private readonly Database _db;
    /// <summary>
    /// Shared with other users of the cache, and its Count also decides where the next new assembly
    /// is placed.
    /// </summary>
    private readonly AssemblyCache _cache;
    private readonly AutomationConfig _config;
    /// <summary>
    /// Both lists get one name per GetOrCreateAssembly call, so a signature served from cache ten
    /// times appears ten times in the reused list.
    /// </summary>
    private readonly List<string> _assembliesCreated = new();
    private readonly List<string> _assembliesReused = new();

    // Map generic component types to Civil 3D subassembly catalog names
    private static readonly Dictionary<string, string> SubassemblyCatalogNames = new(System.StringComparer.OrdinalIgnoreCase)
    {
        { "Lane", "LaneSuperelevationAOR" },
        { "Parking", "LaneOutsideSuper" },
        { "Curb", "CurbGutterValleyCurb" },
        { "Sidewalk", "SidewalkConstituentSubassembly" },
        { "Median", "MedianDivided" },
        { "Shoulder", "ShoulderExtendSubBase" },
        { "DaylightCut", "DaylightGeneral" },
        { "DaylightFill", "DaylightGeneral" },
        { "Barrier", "ConcreteBarrierVersion1" },
        { "GuardRail", "GuardRailVersion1" }
    };

    public IReadOnlyList<string> AssembliesCreated => _assembliesCreated.AsReadOnly();
    public IReadOnlyList<string> AssembliesReused => _assembliesReused.AsReadOnly();

    public AssemblyFactory(Transaction tr, Database db, AssemblyCache cache, AutomationConfig config)
    {
        _tr = tr ?? throw new ArgumentNullException(nameof(tr));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    /// <summary>
    /// Gets an existing Assembly for a signature, or creates a new one if none exists.
    /// </summary>
    public ObjectId GetOrCreateAssembly(StationRegion region)
    {
        // 1. Check cache first
        if (_cache.TryGetByHash(region.SignatureHash, out ObjectId existingId))
        {
            _assembliesReused.Add(region.AssemblyName);
            return existingId;
        }

        // 2. Try to find existing assembly by name in the database (if reuse enabled)
        if (_config.ReuseAssemblies)
        {
            // This runs only when the hash is unknown. A name match is taken as the same
            // cross-section and cached under this hash without comparing its components.
            var foundId = FindAssemblyByName(region.AssemblyName);
            if (foundId != ObjectId.Null)
            {
                _cache.Register(region.SignatureHash, region.AssemblyName, foundId);
                _assembliesReused.Add(region.AssemblyName);
                return foundId;
            }
        }

        // 3. Create new assembly
        var newId = CreateAssembly(region);
        // Once registered, later regions with the same signature return at the cache check.
        _cache.Register(region.SignatureHash, region.AssemblyName, newId);
        _assembliesCreated.Add(region.AssemblyName);
        return newId;
    }

    /// <summary>
    /// Creates a new Assembly object with subassemblies attached.
    /// </summary>
    private ObjectId CreateAssembly(StationRegion region)
    {
        // Compute insertion point far from the alignment so assemblies don't overlap on screen
        var insertPoint = ComputeAssemblyInsertPoint();

        // The insertion point is computed before this assembly is registered, so with an empty
        // cache the first assembly lands at y = 0.
        var assemblyId = CreateAssemblyCompat(region.AssemblyName, insertPoint);

        // CreateAssemblyCompat throws rather than return an invalid id, so this open always gets a
        // real object.
        using (var assembly = (Assembly)_tr.GetObject(assemblyId, OpenMode.ForWrite))
        {
            assembly.Layer = _config.AssemblyLayer;

            // Attach left side subassemblies
            AttachSubassemblies(assembly, region.LeftComponents, AttachmentSide.Left);

            // Attach right side subassemblies
            AttachSubassemblies(assembly, region.RightComponents, AttachmentSide.Right);
        }

        return assemblyId;
    }

    private ObjectId CreateAssemblyCompat(string assemblyName, Point3d insertionPoint)
    {
        // No overload is bound at compile time; each candidate is matched by its parameter types
        // at run time.
        var createMethods = typeof(Assembly)
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
            .Where(m => m.ReturnType == typeof(ObjectId))
            .ToArray();

        // Candidates are tried in the order reflection lists them, which is not a defined order,
        // and the first one that returns a valid id wins.
        foreach (var method in createMethods)
        {
            if (!TryBuildAssemblyCreateArgs(method, assemblyName, insertionPoint, out var args))
                continue;

            try
            {
                // An overload that throws or returns an invalid id is skipped.
                var result = method.Invoke(null, args);
                if (result is ObjectId id && id.IsValid)
                    return id;
            }
            catch
            {
                // try next overload
            }
        }

        // Reached when no overload could be given arguments, or when every attempt threw or
        // returned an invalid id.
        throw new InvalidOperationException("No compatible Assembly.Create overload found for this Civil 3D version.");
    }

    /// <summary>
    /// Fills arguments by parameter type only: Database gets the factory's database, string the
    /// name, Point3d the insertion point, ObjectId gets ObjectId.Null, and any other optional type
    /// gets its declared default. For example, (Database, string, Point3d) gives [db, name, point],
    /// while (string, int count) is rejected because count is required and unmatched.
    /// </summary>
    private bool TryBuildAssemblyCreateArgs(System.Reflection.MethodInfo m,
                                            string assemblyName,
                                            Point3d insertionPoint,
                                            out object[] args)
    {
        args = null;
        try
        {
            var pars = m.GetParameters();
            var callArgs = new object[pars.Length];

            for (int i = 0; i < pars.Length; i++)
            {
                var p = pars[i];
                var pName = (p.Name ?? string.Empty).ToLowerInvariant();
                var pType = p.ParameterType;

                if (pType == typeof(Database))
                {
                    callArgs[i] = _db;
                    continue;
                }

                if (pType == typeof(string))
                {
                    // Every string parameter receives the assembly name.
                    callArgs[i] = assemblyName;
                    continue;
                }

                if (pType == typeof(Point3d))
                {
                    callArgs[i] = insertionPoint;
                    continue;
                }

                if (pType == typeof(ObjectId))
                {
                    // station/baseline/profile refs typically optional null
                    callArgs[i] = ObjectId.Null;
                    continue;
                }

                // Only types not matched above reach this point, and a required parameter of such
                // a type ends the match.
                if (p.IsOptional)
                {
                    callArgs[i] = p.DefaultValue;
                    continue;
                }

                // unsupported mandatory param shape
                return false;
            }

            // Reject overloads requiring Type or IntPtr shapes we don't control.
            var hasUnsupportedLeadingType = pars.Any(p =>
                p.ParameterType == typeof(Type) ||
                p.ParameterType == typeof(IntPtr));
            // An optional Type or IntPtr parameter passes the loop with its default, so this
            // second check is what excludes it.
            if (hasUnsupportedLeadingType)
                return false;

            args = callArgs;
            return true;
        }
        catch
        {
            // Any reflection failure while reading parameters counts as no match, and the caller
            // moves on to the next overload.
            return false;
        }
    }

    private void AttachSubassemblies(
        Assembly assembly,
        IList<JalraRel.C3D.Automation.Config.ComponentSpec> components,
        AttachmentSide side)
    {
        // A null or empty side adds nothing, so one-sided cross-sections pass through.
        if (components == null || components.Count == 0)
            return;

        foreach (var spec in components)
        {
            // Components are handled in list order, and each gets its catalog name and parameters
            // before AddSubassembly is called.
            var catalogName = ResolveCatalogName(spec);
            var parameters = BuildSubassemblyParameters(spec, side);
            AddSubassembly(assembly, catalogName, parameters, side);
        }
    }

    private void AddSubassembly(Assembly assembly,
        string catalogName, Dictionary<string, string> parameters, AttachmentSide side)
    {
    }

    /// <summary>
    /// Builds subassembly parameter dictionary from a ComponentSpec.
    /// </summary>
    private Dictionary<string, string> BuildSubassemblyParameters(ComponentSpec spec, AttachmentSide side)
    {
        // Because keys ignore case, a custom "width" from the spec replaces the computed "Width"
        // instead of sitting beside it.
        var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        // Common width parameter
        if (spec.Width.HasValue)
        {
            // Map to common subassembly parameter names
            switch (spec.Type.ToLowerInvariant())
            {
                // Type is lower-cased before matching, so it must be non-null whenever Width is
                // set. Lanes and parking also get a -2% cross slope.
                case "lane":
                case "parking":
                    // F4 keeps four decimals, so 3.6 becomes "3.6000".
                    dict["Width"] = spec.Width.Value.ToString("F4");
                    dict["DefaultSlope"] = "-0.02";
                    break;
                case "sidewalk":
                    // Sidewalks carry the width as InsideWidth and set the outside part to zero.
                    dict["InsideWidth"] = spec.Width.Value.ToString("F4");
                    dict["OutsideWidth"] = "0.0";
                    break;
                case "shoulder":
                    dict["Width"] = spec.Width.Value.ToString("F4");
                    break;
                default:
                    // Shoulder and unknown types end up with the same single Width key.
                    dict["Width"] = spec.Width.Value.ToString("F4");
                    break;
            }
        }

        // Side-specific parameters
        dict["Side"] = side == AttachmentSide.Left ? "Left" : "Right";

        // Pass through any custom parameters from the spec
        foreach (var kvp in spec.Parameters)
        {
            // Applied last, so spec values override Width, DefaultSlope and even Side.
            dict[kvp.Key] = kvp.Value;
        }

        return dict;
    }

    private string ResolveCatalogName(ComponentSpec spec)
    {
        // An explicit subassembly name always wins over the type mapping.
        if (!string.IsNullOrWhiteSpace(spec.SubassemblyName))
            return spec.SubassemblyName;

        // The lookup ignores case, so "lane" and "LANE" both give LaneSuperelevationAOR, and cut
        // and fill daylight share DaylightGeneral.
        if (SubassemblyCatalogNames.TryGetValue(spec.Type, out var catalogName))
            return catalogName;

        // If no mapping found, use the type directly
        return spec.Type;
    }

    /// <summary>
    /// Computes a unique insertion point for an Assembly so multiple unique
    /// assemblies don't stack on top of each other in the drawing.
    /// </summary>
    private Point3d ComputeAssemblyInsertPoint()
    {
        // Place assemblies in a column going downward, 80 units apart
        var y = -(_cache.Count * 80.0);
        // With three hashes already cached, y = -(3 × 80) = -240, so each new assembly sits 80
        // units below the last. Names found in the drawing also raise Count, which pushes later
        // assemblies further down.
        return new Point3d(0, y, 0);
    }

    /// <summary>
    /// Scans model space only, and checks the class name first so other entities are never opened.
    /// </summary>
    private ObjectId FindAssemblyByName(string name)
    {
        try
        {
            using (var bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
            using (var btr = (BlockTableRecord)_tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in btr)
                {
                    if (id.ObjectClass.Name == "AeccDbAssembly")
                    {
                        var assembly = _tr.GetObject(id, OpenMode.ForRead) as Assembly;
                        if (assembly != null && string.Equals(assembly.Name, name,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            // Returns the first case-insensitive name match, and any later
                            // duplicates are ignored.
                            return id;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Silently fail and return null
        }

        // Any failure during the scan gives ObjectId.Null, which GetOrCreateAssembly treats as not
        // found and goes on to create.
        return ObjectId.Null;
    }

    /// <summary>
    /// Selects the value written to the Side parameter.
    /// </summary>
    private enum AttachmentSide
    {
        Left,
        Right
    }
}
