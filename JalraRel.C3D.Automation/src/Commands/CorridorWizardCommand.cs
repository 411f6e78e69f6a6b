/*
 * Runs a corridor workflow in Civil 3D from a request whose corridorAction picks one handler, and
 * each handler reports its outcome as a serialized JSON string with success and errors fields. The
 * handlers find alignments, profiles, assemblies and corridors by case-insensitive name in model
 * space. They can list what exists, preview which drawing entities a target rule would pick, audit
 * layers where LINE or ARC linework competes with polylines, create a one-region corridor, or
 * write subassembly targets into selected baseline regions. Target writing passes from
 * ApplyTargetsToRegions through IsRegionSelected, ApplyTargetsToRegionObject and
 * ResolveRuleTargetObjectIds, which gathers candidates from model space and xref blocks and ranks
 * them by distance from a point on the alignment. All reads and writes go through the caller's
 * transaction, and the region target API is reached by reflection so that missing members become
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Assemblies;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Corridors;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Signatures;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>Corridor create wizard — inspect alignments/profiles/assemblies, create corridor.</summary>
    public static class CorridorWizardCommand
    {
        /// <summary>
        /// The request carries fields for every action, and each branch passes on only the fields
        /// its handler reads. A new request field must therefore be threaded through the matching
        /// case to have any effect. An empty action is rejected before the switch. Unrecognized
        /// text falls to the default branch, which echoes the normalized action in its message.
        /// Example: " Create_Corridor " is normalized to "create_corridor" and reaches
        /// CreateCorridor.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            // The action is trimmed and lowercased, so matching ignores case and surrounding
            // spaces.
            var action = (req.CorridorAction ?? string.Empty).Trim().ToLowerInvariant();
            if (action.Length == 0)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorAction is required." } });

            switch (action)
            {
                case "list_alignments":      return ListAlignmentsCommand.Run(tr, db);
                case "list_profiles_and_assemblies": return ListProfilesAndAssemblies(tr, db, req.AlignmentName);
                // resolve_targets and audit_target_geometry only read the drawing. They locate an
                // alignment and candidate entities but never open a corridor.
                case "resolve_targets": return ResolveTargets(tr, db, req.AlignmentName, req.TargetRules, req.StationAt);
                case "audit_target_geometry": return AuditTargetLineGeometry(tr, db, req.AlignmentName, req.TargetRules, req.LayerNames, req.StationAt);
                // create_corridor and assign_targets are the branches that change the drawing.
                // Both end in ApplyTargetsToRegions, which opens the corridor for write.
                case "create_corridor":      return CreateCorridor(tr, db, req);
                case "assign_targets":       return AssignTargets(tr, db, req);
                case "list_region_targets":  return ListRegionTargets(tr, db, req);
                case "list_corridor_regions":return ListCorridorRegions(tr, db, req);
                // The diagnostic gets only the database and reports reflection data about the
                // Civil API types. It does not use the request or the transaction argument.
                case "diag_corridor_api":    return DiagCorridorApi(db);
                // Both names route to the same rebuild.
                case "rebuild_corridor":
                case "rebuild":
                    // The rebuild and list actions are handled by CorridorOpsCommand, which
                    // receives the whole request together with the same transaction.
                    return JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.RebuildCorridor(tr, db, req);
                case "list_corridors":
                    return JalraRel.C3D.Automation.Commands.CorridorOps.CorridorOpsCommand.ListCorridors(tr, db, req);
                // The message lists the accepted actions, so a new case also has to be added to
                // this text for callers to discover it.
                default:
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        errors = new[] { "Unknown corridorAction '" + action + "'. Use: list_alignments | list_profiles_and_assemblies | resolve_targets | audit_target_geometry | create_corridor | rebuild_corridor | list_corridors | assign_targets | list_region_targets | list_corridor_regions | diag_corridor_api." }
                    });
            }
        }

        /// <summary>
        /// Profiles come only from the named alignment, while assemblies come from all of model
        /// space whatever the alignment. Each listing has its own try block, so a failure in one
        /// still returns the other's names. Any error makes success false. Example: if profile
        /// reading throws but the assembly scan works, the response holds an empty profiles array,
        /// the assembly names, and one error beginning "Profile listing failed".
        /// </summary>
        private static string ListProfilesAndAssemblies(Transaction tr, Database db, string alignmentName)
        {
            // Both try blocks add to this list. The response's success flag is true only when it
            // stays empty.
            var errors = new List<string>();
            var profiles = new List<string>();
            var assemblies = new List<string>();

            if (string.IsNullOrWhiteSpace(alignmentName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });
            // The name is trimmed for the lookup, but the response echoes alignmentName exactly as
            // it was received.
            var alignId = FindAlignmentByName(tr, db, alignmentName.Trim());
            if (!alignId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });

            try
            {
                // Because of the as-cast, an object that is not an Alignment gives an empty
                // profile list and no error.
                var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                if (align != null)
                {
                    foreach (ObjectId pid in align.GetProfileIds())
                    {
                        var p = tr.GetObject(pid, OpenMode.ForRead) as Profile;
                        // A profile id that does not open as a Profile is skipped without an
                        // error.
                        if (p != null) profiles.Add(p.Name);
                    }
                }
            }
            catch (Exception ex) { errors.Add("Profile listing failed: " + ex.Message); }

            try
            {
                using (var bt  = (BlockTable)      tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var msp = (BlockTableRecord) tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in msp)
                    {
                        // The class name check uses Contains so that class names which only
                        // contain "AeccDbAssembly" are also matched.
                        if ((id.ObjectClass?.Name ?? "").Contains("AeccDbAssembly"))
                        {
                            var asm = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                            if (asm != null) assemblies.Add(asm.Name);
                        }
                    }
                }
            }
            catch (Exception ex) { errors.Add("Assembly listing failed: " + ex.Message); }

            // Names are de-duplicated case-insensitively and then sorted. The order follows the
            // default comparer, while duplicates are found ignoring case.
            profiles   = profiles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            assemblies = assemblies.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();

            // With no errors this returns success true even when both lists are empty, for example
            // on an alignment with no profiles in a drawing with no assemblies.
            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0,
                alignmentName,
                profiles   = profiles.ToArray(),
                assemblies = assemblies.ToArray(),
                errors     = errors.ToArray()
            });
        }

        /// <summary>
        /// Checks the three required names in order (alignment, profile, assembly) and returns on
        /// the first one that is missing or not found. It then builds a fixed AutomationConfig and
        /// hands one region covering the whole alignment to CorridorUpdater.ApplyRegions. The
        /// corridor id that comes back is used to apply any target rules from the same request. An
        /// exception during the build is caught and returned together with the names that were
        /// used.
        /// </summary>
        private static string CreateCorridor(Transaction tr, Database db, PipeRequest req)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(req.AlignmentName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });
            if (string.IsNullOrWhiteSpace(req.ProfileName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "profileName is required." } });

            // Only the first assembly name is used. Any others in the array are ignored.
            var assemblyName = req.AssemblyNames != null && req.AssemblyNames.Length > 0 ? req.AssemblyNames[0] : null;
            if (string.IsNullOrWhiteSpace(assemblyName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "assemblyName is required (pass as assemblyNames[0])." } });

            // These trimmed values are used for the lookups and are also echoed in both responses.
            var alignmentName = req.AlignmentName.Trim();
            var profileName   = req.ProfileName.Trim();
            // Without corridorName the default is "TT_CORR_" plus the alignment name. Repeated
            // calls then target the same corridor.
            var corridorName  = string.IsNullOrWhiteSpace(req.CorridorName) ? "TT_CORR_" + alignmentName : req.CorridorName.Trim();

            var alignId = FindAlignmentByName(tr, db, alignmentName);
            if (!alignId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            var alignment = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' could not be opened." } });

            // The profile must belong to this alignment, since only the alignment's own profile
            // ids are searched.
            var profId = FindProfileByName(tr, alignment, profileName);
            if (!profId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Profile '" + profileName + "' not found on alignment '" + alignmentName + "'." } });

            // Assemblies are searched in all of model space by class name containing
            // "AeccDbAssembly", and names are compared ignoring case. The first match wins.
            var asmId = FindAssemblyByName(tr, db, assemblyName);
            if (!asmId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Assembly '" + assemblyName + "' not found." } });

            try
            {
                // Only the three names come from the caller. The reuse and update flags, the
                // assembly prefix and both layers are fixed here and passed on to the factory and
                // updater.
                var cfg = new AutomationConfig
                {
                    AlignmentName          = alignmentName,
                    ProfileName            = profileName,
                    CorridorName           = corridorName,
                    ReuseAssemblies        = true,
                    UpdateExistingCorridor = true,
                    AssemblyPrefix         = "TT_ASSM_",
                    AssemblyLayer          = "C-ROAD-ASSM",
                    CorridorLayer          = "C-ROAD-CORR"
                };

                // A new cache and factory are built for each call, so nothing held in them carries
                // over from one request to the next.
                var cache  = new AssemblyCache();
                var asmFactory = new AssemblyFactory(tr, db, cache, cfg);

                // After ApplyRegions runs, the updater's Warnings, RegionsCreated and
                // RegionsMerged lists are copied into the response.
                var updater = new CorridorUpdater(tr, db, cfg, asmFactory);
                // Ends are pulled in by 0.001 so the region stays inside the alignment's station
                // range.
                var manualRegion = new StationRegion
                {
                    StartStation     = alignment.StartingStation + 0.001,
                    EndStation       = alignment.EndingStation   - 0.001,
                    Signature        = "MANUAL",
                    SignatureHash    = "MANUAL",
                    ShortLabel       = "MANUAL",
                    AssemblyName     = assemblyName,
                    StationCount     = 1
                };
                // One region is passed in. Example: for an alignment from 0 to 1200 it spans 0.001
                // to 1199.999. The returned id is not checked here; ApplyTargetsToRegions turns an
                // invalid id into a warning and zero counts.
                var corrId = updater.ApplyRegions(new[] { manualRegion }, alignId, profId);

                // Target rules are applied after the region is created. This path has no rebuild
                // call, unlike AssignTargets.
                var targetSummary = ApplyTargetsToRegions(
                    tr,
                    db,
                    corrId,
                    alignId,
                    req.TargetRules,
                    req.BaselineName,
                    req.RegionName,
                    req.RegionNames,
                    req.RegionIndex,
                    req.StationStart,
                    req.StationEnd
                );

                // When no targetRules are sent, the target fields come back as zeros and empty
                // arrays. errors is reported as an empty array on this path.
                return JsonConvert.SerializeObject(new
                {
                    success        = true,
                    alignmentName,
                    profileName,
                    assemblyName,
                    corridorName,
                    handle         = corrId.Handle.ToString(),
                    warnings       = updater.Warnings.ToArray(),
                    regionsCreated = updater.RegionsCreated.ToArray(),
                    regionsMerged  = updater.RegionsMerged.ToArray(),
                    targetsApplied = targetSummary.TargetsApplied,
                    regionsTouched = targetSummary.RegionsTouched,
                    targetEntityCatalog = targetSummary.ResolvedCatalog.ToArray(),
                    targetEntities = targetSummary.ResolvedEntities.ToArray(),
                    targetWarnings = targetSummary.Warnings.ToArray(),
                    errors         = errors.ToArray()
                });
            }
            catch (Exception ex)
            {
                // This catch reports only the exception message. Warnings that the updater
                // gathered before the failure are not included.
                return JsonConvert.SerializeObject(new
                {
                    success      = false,
                    alignmentName,
                    profileName,
                    assemblyName,
                    corridorName,
                    errors       = new[] { ex.Message }
                });
            }
        }

        /// <summary>
        /// Lists existing targets for a named corridor, with one row for each target parameter of
        /// each selected region. The corridor is opened for read only. Baselines are filtered by
        /// substring and regions by IsRegionSelected, the same way ApplyTargetsToRegions filters
        /// them.
        /// </summary>
        private static string ListRegionTargets(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.CorridorName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for list_region_targets." } });

            // Corridor names are compared ignoring case after trimming, and the first corridor in
            // model space with that name wins.
            var corrId = FindCorridorByName(tr, db, req.CorridorName.Trim());
            if (!corrId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + req.CorridorName + "' not found." } });

            var warnings = new List<string>();
            var rows = new List<object>();

            try
            {
                var corr = tr.GetObject(corrId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                if (corr == null || corr.Baselines == null)
                    return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor baselines." } });
                // These filters are normalized exactly as in ApplyTargetsToRegions. A list call
                // with the same request fields therefore shows the regions that an assign call
                // would touch.
                var baselineFilter = (req.BaselineName ?? string.Empty).Trim();
                var regionNameFilter = (req.RegionName ?? string.Empty).Trim();
                // Blank entries are dropped. An empty set turns the exact-name filter off in
                // IsRegionSelected.
                var regionNames = new HashSet<string>((req.RegionNames ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                foreach (Baseline baseline in corr.Baselines)
                {
                    if (baseline == null) continue;
                    var baselineName = GetBaselineName(baseline);
                    // The baseline filter matches a substring, case-insensitively. An empty filter
                    // keeps all baselines.
                    if (baselineFilter.Length > 0 && baselineName.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    if (baseline.BaselineRegions == null) continue;
                    // regionIndex is the position within this baseline. It is reported in each row
                    // and is the value the regionIndex filter compares against.
                    for (var regionIndex = 0; regionIndex < baseline.BaselineRegions.Count; regionIndex++)
                    {
                        var region = baseline.BaselineRegions[regionIndex];
                        if (!IsRegionSelected(region, regionIndex, regionNameFilter, regionNames, req.RegionIndex, req.StationStart, req.StationEnd))
                            continue;

                        // Targets are read through reflection so a runtime lacking GetTargets
                        // gives a warning instead of a load failure.
                        var getter = region.GetType().GetMethod("GetTargets", Type.EmptyTypes);
                        if (getter == null)
                        {
                            warnings.Add("Region does not expose GetTargets(): " + GetRegionName(region));
                            continue;
                        }

                        // Because of the as-cast, a return value of any other type is handled like
                        // null and produces the warning below.
                        var targets = getter.Invoke(region, null) as SubassemblyTargetInfoCollection;
                        if (targets == null)
                        {
                            warnings.Add("GetTargets returned null on region: " + GetRegionName(region));
                            continue;
                        }

                        // A region with no target parameters adds no rows and no warning.
                        foreach (var info in targets)
                        {
                            if (info == null) continue;
                            // subassemblyName is the first non-blank value of three property names
                            // that may or may not exist at runtime, and properties that are absent
                            // read as empty. targetIds holds handle text only for valid ids.
                            rows.Add(new
                            {
                                baselineName,
                                regionIndex,
                                regionName = GetRegionName(region),
                                startStation = region.StartStation,
                                endStation = region.EndStation,
                                subassemblyDisplayName = info.DisplayName ?? string.Empty,
                                subassemblyName = FirstNonEmpty(
                                    TryGetStringProperty(info, "SubassemblyName"),
                                    TryGetStringProperty(info, "SubassemblyDisplayName"),
                                    TryGetStringProperty(info, "OwningSubassemblyName")
                                ),
                                targetType = FirstNonEmpty(
                                    TryGetStringProperty(info, "TargetType"),
                                    TryGetStringProperty(info, "TypeName")
                                ),
                                targetIds = TryGetTargetIds(info)
                            });
                        }
                    }
                }

                // corridorName echoes the request untrimmed, and the handle comes from the id that
                // was found.
                return JsonConvert.SerializeObject(new
                {
                    success       = true,
                    corridorName  = req.CorridorName,
                    corridorHandle= corrId.Handle.ToString(),
                    rowCount      = rows.Count,
                    rows          = rows.ToArray(),
                    warnings      = warnings.ToArray(),
                    errors        = new string[0]
                });
            }
            catch (Exception ex)
            {
                // An exception discards all rows and warnings collected so far and returns only
                // the message.
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        /// <summary>
        /// Lists one row per selected region instead of one per target, adding the region's
        /// assembly handle and name and nesting its targets. The filters match ListRegionTargets
        /// and ApplyTargetsToRegions. The corridor is only read.
        /// </summary>
        private static string ListCorridorRegions(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.CorridorName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for list_corridor_regions." } });

            var corrId = FindCorridorByName(tr, db, req.CorridorName.Trim());
            if (!corrId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + req.CorridorName + "' not found." } });

            try
            {
                var corr = tr.GetObject(corrId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                if (corr == null || corr.Baselines == null)
                    return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor baselines." } });

                // The filters are normalized the same way as in the other region walkers, with
                // substring matching for baseline and region names and exact matching for the name
                // set.
                var baselineFilter = (req.BaselineName ?? string.Empty).Trim();
                var regionNameFilter = (req.RegionName ?? string.Empty).Trim();
                var regionNames = new HashSet<string>((req.RegionNames ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                var rows = new List<object>();
                var warnings = new List<string>();
                foreach (Baseline baseline in corr.Baselines)
                {
                    if (baseline == null) continue;
                    var baselineName = GetBaselineName(baseline);
                    if (baselineFilter.Length > 0 && baselineName.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (baseline.BaselineRegions == null) continue;

                    for (var regionIndex = 0; regionIndex < baseline.BaselineRegions.Count; regionIndex++)
                    {
                        var region = baseline.BaselineRegions[regionIndex];
                        if (!IsRegionSelected(region, regionIndex, regionNameFilter, regionNames, req.RegionIndex, req.StationStart, req.StationEnd))
                            continue;

                        // The assembly id is read by reflection. When it is not valid,
                        // assemblyHandle and assemblyName are both empty strings.
                        var assemblyId = TryGetRegionAssemblyId(region);
                        var assemblyName = TryGetAssemblyName(tr, assemblyId);

                        // targets comes from EnumerateRegionTargets, which gives an empty array
                        // when the region's targets cannot be read. Such a region still gets a
                        // row.
                        rows.Add(new
                        {
                            baselineName,
                            regionIndex,
                            regionName = GetRegionName(region),
                            startStation = region.StartStation,
                            endStation = region.EndStation,
                            assemblyHandle = assemblyId.IsValid ? assemblyId.Handle.ToString() : string.Empty,
                            assemblyName,
                            targets = EnumerateRegionTargets(region, baselineName, regionIndex).ToArray()
                        });
                    }
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    corridorName = req.CorridorName,
                    corridorHandle = corrId.Handle.ToString(),
                    rowCount = rows.Count,
                    rows = rows.ToArray(),
                    warnings = warnings.ToArray(),
                    errors = Array.Empty<string>()
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        /// <summary>
        /// Collects reflection findings into a case-insensitive dictionary: static Create overloads
        /// on Corridor, corridor-related CivilDocument properties and their Add or Create methods,
        /// Region or Add members of Baseline, and Target members of BaselineRegion. After that it
        /// adds the runtime types seen on the first corridor in the drawing. The dictionary is
        /// serialized as one flat JSON object, and the keys present depend on how far the scan got.
        /// </summary>
        private static string DiagCorridorApi(Database db)
        {
            // The keys ignore case, so writing "Success" and then "success" would replace the same
            // entry.
            var output = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Always false in this build; reported so callers can tell corridor API support is
                // compiled in.
                output["corridorApiDisabledAtCompileTime"] = false;

                // Each overload is listed as MethodInfo.ToString text, that is, the return type,
                // name and parameter types.
                var createMethods = typeof(Autodesk.Civil.DatabaseServices.Corridor)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
                    .Select(m => m.ToString())
                    .ToArray();
                output["corridorCreateMethods"] = createMethods;

                // If no CivilDocument is returned, the response stops here with only the keys
                // written so far, plus success and errors.
                var civilDoc = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
                if (civilDoc == null)
                {
                    output["success"] = false;
                    output["errors"] = new[] { "CivilDocument is null." };
                    return JsonConvert.SerializeObject(output);
                }

                var docType = civilDoc.GetType();
                output["civilDocumentType"] = docType.FullName;
                // The property names are filtered by substring, so any property containing
                // "corridor" in any case is listed together with its full type name.
                var docProps = docType
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Where(p => p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();
                output["civilDocumentCorridorProperties"] = docProps;

                var collectionsInfo = new List<object>();
                foreach (var p in docType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexed properties are skipped because GetValue with no index arguments
                    // cannot read them.
                    if (p.GetIndexParameters().Length != 0) continue;
                    if (p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object instance = null;
                    // A property getter that throws is skipped instead of failing the diagnostic.
                    try { instance = p.GetValue(civilDoc, null); } catch { }
                    if (instance == null) continue;
                    // Methods are read from the value's runtime type, which can be more derived
                    // than the declared property type shown earlier.
                    var methods = instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal) || string.Equals(m.Name, "Create", StringComparison.Ordinal))
                        .Select(m => m.ToString())
                        .ToArray();
                    collectionsInfo.Add(new
                    {
                        property = p.Name,
                        type = instance.GetType().FullName,
                        methods
                    });
                }
                output["civilDocumentCorridorCollectionCreateMethods"] = collectionsInfo.ToArray();

                // These lists use the compile-time Baseline and BaselineRegion types. The later
                // block reads the types of live objects, which can differ.
                var baselineType = typeof(Autodesk.Civil.DatabaseServices.Baseline);
                output["baselineRegionMethods"] = baselineType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0
                                || m.Name.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(m => m.ToString())
                    .ToArray();
                output["baselineRegionProperties"] = baselineType
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();

                var regionType = typeof(Autodesk.Civil.DatabaseServices.BaselineRegion);
                output["baselineRegionTargetMethods"] = regionType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(m => m.ToString())
                    .ToArray();
                output["baselineRegionTargetProperties"] = regionType
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();

                try
                {
                    var corridors = new List<Autodesk.Civil.DatabaseServices.Corridor>();
                    // This scan uses the active document's top transaction, not the given tr. It
                    // only samples the first corridor found. Any failure leaves the later keys
                    // absent while success stays true.
                    using (var bt = (BlockTable)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database
                               .TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForRead))
                    using (var msp = (BlockTableRecord)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database
                               .TransactionManager.TopTransaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        foreach (ObjectId id in msp)
                        {
                            if (id.ObjectClass?.Name != "AeccDbCorridor") continue;
                            var found = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database
                                .TransactionManager.TopTransaction.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                            if (found != null) corridors.Add(found);
                        }
                    }

                    // Only the first corridor, its first baseline and that baseline's first region
                    // are sampled.
                    var corr = corridors.FirstOrDefault();
                    if (corr != null && corr.Baselines != null && corr.Baselines.Count > 0)
                    {
                        var baseline = corr.Baselines[0];
                        var bProps = baseline.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(pp => pp.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToArray();
                        var bPropInfo = new List<object>();
                        foreach (var pp in bProps)
                        {
                            object val = null;
                            // A getter that throws leaves val null. The row is still added, with a
                            // null valueType and an empty methods list.
                            try { val = pp.GetValue(baseline, null); } catch { }
                            bPropInfo.Add(new
                            {
                                name = pp.Name,
                                type = pp.PropertyType.FullName,
                                valueType = val?.GetType().FullName,
                                methods = val == null ? Array.Empty<string>() :
                                    val.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                        .Where(mm => string.Equals(mm.Name, "Add", StringComparison.Ordinal)
                                                     || string.Equals(mm.Name, "Create", StringComparison.Ordinal)
                                                     || mm.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                                        .Select(mm => mm.ToString())
                                        .ToArray()
                            });
                        }
                        // One entry is added per Region-named property of the live baseline,
                        // showing the declared type, the actual value type and the Add, Create or
                        // Region methods on that value.
                        output["runtimeBaselineRegionCollections"] = bPropInfo.ToArray();

                        try
                        {
                            // A baseline with no regions leaves the runtimeBaselineRegion keys out
                            // of the output.
                            var sample = (baseline.BaselineRegions != null && baseline.BaselineRegions.Count > 0) ? baseline.BaselineRegions[0] : null;
                            if (sample != null)
                            {
                                var t = sample.GetType();
                                output["runtimeBaselineRegionType"] = t.FullName;
                                output["runtimeBaselineRegionTargetMethods"] = t.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                    .Where(mm => mm.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                                    .Select(mm => mm.ToString())
                                    .ToArray();
                                output["runtimeBaselineRegionTargetProperties"] = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                    .Where(pp => pp.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                                    .Select(pp => pp.Name + ":" + pp.PropertyType.FullName)
                                    .ToArray();
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // These keys are set after the runtime scan, so a failure inside that scan still
                // reports success true.
                output["success"] = true;
                output["errors"] = Array.Empty<string>();
                return JsonConvert.SerializeObject(output);
            }
            catch (Exception ex)
            {
                // This outer catch replaces all collected keys with just success and the message.
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        /// <summary>
        /// Holds one entity found by a candidate scan together with the opened Entity, so distance
        /// and side checks can read its geometry without opening it again. Source is "model" or
        /// "xref". XrefBlockName is empty for model-space entities.
        /// </summary>
        private sealed class TargetCandidate
        {
            public ObjectId Id;
            public Entity Entity;
            public string Name;
            public string Layer;
            public string ClassName;
            public string Source;
            public string XrefBlockName;
        }

        /// <summary>
        /// One surface found in model space. Only surfaces whose Name is non-blank are created, so
        /// name matching always has text to compare.
        /// </summary>
        private sealed class SurfaceCandidate
        {
            public ObjectId Id;
            public string Name;
        }

        /// <summary>
        /// Previews, for each rule, which entities FindMatches would pick, and flags layers where
        /// LINE or ARC linework sits without a polyline match. Nothing is written. Rows follow the
        /// rule order and skip entries that are not JSON objects. Errors from all rules go into one
        /// list, and any entry makes success false.
        /// </summary>
        private static string ResolveTargets(Transaction tr, Database db, string alignmentName, JArray targetRules, double? stationAt = null)
        {
            if (string.IsNullOrWhiteSpace(alignmentName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required for resolve_targets." } });
            // An empty array is rejected just like a missing one, so a preview always has at least
            // one rule.
            if (targetRules == null || targetRules.Count == 0)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "targetRules is required for resolve_targets." } });

            var alignId = FindAlignmentByName(tr, db, alignmentName.Trim());
            if (!alignId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            var alignment = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' could not be opened." } });

            var rows = new List<object>();
            var errors = new List<string>();
            var lineNotPolylineConflicts = new List<object>();
            // The reference point defaults to the alignment's midpoint. If stationAt cannot be
            // placed, the exception is swallowed and the midpoint is kept.
            var refPoint = GetAlignmentMidPoint(alignment);
            if (stationAt.HasValue)
            {
                try { refPoint = AlignmentPointHelper.GetPoint(alignment, stationAt.Value, 0); }
                catch { }
            }

            // Entries that are not JSON objects are skipped without a row or an error.
            foreach (JToken item in targetRules)
            {
                var rule = item as JObject;
                if (rule == null) continue;
                // component defaults to "unknown" for display only. Matching in
                // ApplyTargetsToRegionObject reads it separately.
                var component = (rule["component"]?.Value<string>() ?? "unknown") ?? "unknown";
                // domain is only echoed in the row here and plays no part in matching. In
                // assignment, domain text has to appear in the parameter display name.
                var domain = ((rule["domain"]?.Value<string>()) ?? "horizontal").Trim().ToLowerInvariant();
                var objectType = ((rule["objectType"]?.Value<string>()) ?? "polyline").Trim().ToLowerInvariant();
                // mode and objectType default to nearest_layer and polyline, the same defaults
                // used during assignment.
                var mode = (rule["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                // value is passed on untrimmed, whereas the assignment path trims it, so a layer
                // value with surrounding spaces can match here differently than it does when
                // assigning.
                var value = rule["value"]?.Value<string>() ?? string.Empty;
                // FindMatches adds its errors to the shared list. An unknown mode or an unresolved
                // handle in any rule therefore makes the whole response unsuccessful.
                var matches = FindMatches(tr, db, refPoint, objectType, mode, value, errors, rule);
                // The conflict check gets this rule's match count. Zero polyline matches together
                // with any LINE or ARC on the layer is reported.
                var lineConflict = DetectLineNotPolylineIssue(tr, db, refPoint, objectType, mode, value, rule, matches.Count);
                if (lineConflict != null)
                {
                    lineNotPolylineConflicts.Add(new
                    {
                        component,
                        domain,
                        objectType,
                        mode,
                        value,
                        lineConflict
                    });
                }

                rows.Add(new
                {
                    component,
                    domain,
                    objectType,
                    mode,
                    value,
                    matches = matches.ToArray()
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0,
                alignmentName,
                rows = rows.ToArray(),
                lineNotPolylineConflicts = lineNotPolylineConflicts.ToArray(),
                errors = errors.ToArray()
            });
        }

        /// <summary>
        /// Gathers layer names from explicit layerNames and from qualifying rules, then runs the
        /// LINE/ARC conflict check on each layer in distance mode. Once the alignment is found the
        /// response reports success true, and conflicts are listed in sorted layer order. Nothing
        /// is written.
        /// </summary>
        private static string AuditTargetLineGeometry(
            Transaction tr,
            Database db,
            string alignmentName,
            JArray targetRules,
            string[] layerNames,
            double? stationAt)
        {
            if (string.IsNullOrWhiteSpace(alignmentName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });

            // The set ignores case, so "Edge" and "EDGE" are checked once.
            var layerSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (layerNames != null)
            {
                foreach (var name in layerNames)
                {
                    if (!string.IsNullOrWhiteSpace(name))
                        layerSet.Add(name.Trim());
                }
            }

            if (targetRules != null)
            {
                foreach (var item in targetRules.OfType<JObject>())
                {
                    // These defaults match ResolveTargets, so a rule without mode or objectType
                    // counts as a nearest_layer polyline rule.
                    var mode = (item["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                    var objectType = (item["objectType"]?.Value<string>() ?? "polyline").Trim().ToLowerInvariant();
                    var value = (item["value"]?.Value<string>() ?? string.Empty).Trim();
                    // Only nearest_layer polyline rules add layers, since those are the rules
                    // where plain lines on the layer would be skipped.
                    if (mode == "nearest_layer" && objectType == "polyline" && !string.IsNullOrWhiteSpace(value))
                        layerSet.Add(value.Trim());
                }
            }

            // This check runs before the alignment lookup, so a request with no layers fails even
            // if the alignment name is wrong.
            if (layerSet.Count == 0)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Provide layerNames and/or targetRules with nearest_layer polyline rules." } });

            var alignId = FindAlignmentByName(tr, db, alignmentName.Trim());
            if (!alignId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            var alignment = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment could not be opened." } });

            // The reference point is the same as in ResolveTargets: the alignment midpoint, or
            // stationAt at offset 0 when that point can be placed.
            var refPoint = GetAlignmentMidPoint(alignment);
            if (stationAt.HasValue)
            {
                try { refPoint = AlignmentPointHelper.GetPoint(alignment, stationAt.Value, 0); }
                catch { }
            }

            var conflicts = new List<object>();
            // Layers are visited in case-insensitive alphabetical order, which also sets the order
            // of the conflicts array.
            foreach (var layerName in layerSet.OrderBy(l => l, StringComparer.OrdinalIgnoreCase))
            {
                // A count of -1 selects the distance comparison instead of the match-count test in
                // DetectLineNotPolylineIssue.
                var conflict = DetectLineNotPolylineIssue(tr, db, refPoint, "polyline", "nearest_layer", layerName, null, -1);
                if (conflict != null)
                    conflicts.Add(conflict);
            }

            // stationAt is echoed as null when it was not sent. refPoint shows the point actually
            // used, so a stationAt that could not be placed shows up as the midpoint.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "audit_target_geometry",
                alignmentName,
                stationAt,
                refPoint = new { x = refPoint.X, y = refPoint.Y },
                layersChecked = layerSet.OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToArray(),
                conflictCount = conflicts.Count,
                conflicts = conflicts.ToArray(),
                summary = conflicts.Count == 0
                    ? "No LINE/ARC-only target conflicts detected on checked layers."
                    : conflicts.Count + " layer(s) have LINE/ARC linework that corridor polyline targets will skip — convert to PLINE or join."
            });
        }
        /// <summary>
        /// Writes targets into an existing corridor. The alignment used for distances and sides
        /// comes from the corridor, not from the request's alignmentName. The rebuild runs after
        /// the targets are written. The response reports success true even when nothing was
        /// applied, so callers have to read targetsApplied and warnings.
        /// </summary>
        private static string AssignTargets(Transaction tr, Database db, PipeRequest req)
        {
            if (string.IsNullOrWhiteSpace(req.CorridorName))
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for assign_targets." } });

            var corrId = FindCorridorByName(tr, db, req.CorridorName.Trim());
            if (!corrId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + req.CorridorName + "' not found." } });

            // The corridor is opened for read here only to find its alignment.
            // ApplyTargetsToRegions opens it again for write.
            var corridor = tr.GetObject(corrId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
            // The alignment is read before the null check, which is safe because
            // GetCorridorAlignmentId returns Null for a null corridor.
            var alignId = GetCorridorAlignmentId(corridor);
            // A corridor whose alignment cannot be read through either reflection path is rejected
            // here, before any target is written.
            if (corridor == null || !alignId.IsValid)
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor/alignment context." } });

            var summary = ApplyTargetsToRegions(
                tr,
                db,
                corrId,
                alignId,
                req.TargetRules,
                req.BaselineName,
                req.RegionName,
                req.RegionNames,
                req.RegionIndex,
                req.StationStart,
                req.StationEnd
            );

            // The rebuild runs after the new targets are written, so the corridor geometry
            // reflects them. A failure is reported as a warning and does not abort the request.
            TryRebuildCorridor(tr, corrId, summary.Warnings);

            return JsonConvert.SerializeObject(new
            {
                success        = true,
                corridorName   = req.CorridorName,
                corridorHandle = corrId.Handle.ToString(),
                targetsApplied = summary.TargetsApplied,
                regionsTouched = summary.RegionsTouched,
                targetEntityCatalog = summary.ResolvedCatalog.ToArray(),
                targetEntities = summary.ResolvedEntities.ToArray(),
                warnings       = summary.Warnings.ToArray(),
                errors         = Array.Empty<string>()
            });
        }

        /// <summary>
        /// Returns ObjectId.Null when neither the corridor nor its first baseline gives a valid
        /// AlignmentId, and the callers treat that as missing context. Exceptions in either attempt
        /// are swallowed, so the second source is still tried.
        /// </summary>
        private static ObjectId GetCorridorAlignmentId(Autodesk.Civil.DatabaseServices.Corridor corr)
        {
            if (corr == null) return ObjectId.Null;

            try
            {
                // The corridor-level AlignmentId is tried first, then the first baseline's. Both
                // are read through reflection, so a missing property just falls through.
                var prop = corr.GetType().GetProperty("AlignmentId");
                // The property type check makes sure GetValue returns a boxed ObjectId before the
                // pattern match.
                if (prop != null && prop.PropertyType == typeof(ObjectId))
                {
                    var v = prop.GetValue(corr, null);
                    if (v is ObjectId oid && oid.IsValid) return oid;
                }
            }
            catch { }

            try
            {
                if (corr.Baselines != null && corr.Baselines.Count > 0)
                {
                    // Only the first baseline is consulted. In a corridor with several baselines,
                    // that baseline's alignment is used for every region's reference point and
                    // side test.
                    var b = corr.Baselines[0];
                    var prop = b.GetType().GetProperty("AlignmentId");
                    if (prop != null && prop.PropertyType == typeof(ObjectId))
                    {
                        var v = prop.GetValue(b, null);
                        if (v is ObjectId oid && oid.IsValid) return oid;
                    }
                }
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Shared by create_corridor and assign_targets. It opens the corridor for write, walks
        /// every baseline and region, applies the same filters as the list actions, records each
        /// selected region's existing targets, and applies all rules to it. It returns the applied
        /// count, the number of regions touched, warnings, the catalog rows and rows for the
        /// entities that were written. When there are no rules it returns zeros without a warning,
        /// while an invalid corridor id adds one.
        /// </summary>
        private static (int TargetsApplied, int RegionsTouched, List<string> Warnings, List<object> ResolvedCatalog, List<object> ResolvedEntities) ApplyTargetsToRegions(
            Transaction tr,
            Database db,
            ObjectId corridorId,
            ObjectId alignmentId,
            JArray targetRules,
            string baselineName,
            string regionName,
            string[] regionNames,
            int? regionIndex,
            double? stationStart,
            double? stationEnd)
        {
            var warnings = new List<string>();
            var resolvedEntities = new List<object>();
            var resolvedCatalog = new List<object>();

            if (targetRules == null || targetRules.Count == 0)
                return (0, 0, warnings, resolvedCatalog, resolvedEntities);
            if (!corridorId.IsValid)
            {
                warnings.Add("Invalid corridor id for target application.");
                return (0, 0, warnings, resolvedCatalog, resolvedEntities);
            }

            try
            {
                // The corridor is opened for write once here, so every selected region's
                // SetTargets runs on this open object.
                var corr = tr.GetObject(corridorId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Corridor;
                if (corr == null)
                {
                    warnings.Add("Corridor could not be opened for write.");
                    return (0, 0, warnings, resolvedCatalog, resolvedEntities);
                }
                if (corr.Baselines == null || corr.Baselines.Count == 0)
                {
                    warnings.Add("Corridor has no baselines.");
                    return (0, 0, warnings, resolvedCatalog, resolvedEntities);
                }

                var totalApplied = 0;
                var touchedRegionCount = 0;
                // The baseline and region-name filters are trimmed substrings that ignore case,
                // and an empty filter keeps everything.
                var baselineFilter = (baselineName ?? string.Empty).Trim();
                var regionNameFilter = (regionName ?? string.Empty).Trim();
                var regionNameSet = new HashSet<string>((regionNames ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                foreach (Baseline baseline in corr.Baselines)
                {
                    if (baseline == null) continue;
                    // A baseline whose name cannot be read gets an empty label and is dropped
                    // whenever a baseline filter is set.
                    var baselineLabel = GetBaselineName(baseline);
                    if (baselineFilter.Length > 0 &&
                        baselineLabel.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    if (baseline.BaselineRegions == null || baseline.BaselineRegions.Count == 0)
                        continue;

                    for (var regionIdx = 0; regionIdx < baseline.BaselineRegions.Count; regionIdx++)
                    {
                        var region = baseline.BaselineRegions[regionIdx];
                        if (!IsRegionSelected(region, regionIdx, regionNameFilter, regionNameSet, regionIndex, stationStart, stationEnd))
                            continue;

                        // A region counts as touched whenever it passes the selection filters,
                        // even if no rule applied to it.
                        touchedRegionCount++;
                        // The catalog lists the targets a region had before this call changes
                        // them.
                        resolvedCatalog.AddRange(EnumerateRegionTargets(region, baselineLabel, regionIdx));
                        // The warnings list is shared across regions, so a rule that finds nothing
                        // in three regions adds three warnings.
                        var applied = ApplyTargetsToRegionObject(region, tr, db, alignmentId, targetRules, warnings, baselineLabel, regionIdx);
                        // Item1 counts parameters whose TargetIds were set, not rules. Item2 holds
                        // one row per such parameter.
                        totalApplied += applied.Item1;
                        resolvedEntities.AddRange(applied.Item2);
                    }
                }

                return (totalApplied, touchedRegionCount, warnings, resolvedCatalog, resolvedEntities);
            }
            catch (Exception ex)
            {
                // Any exception discards the running totals and reports zero applied, although
                // earlier regions may already have been changed.
                warnings.Add("Target application failed: " + ex.Message);
                return (0, 0, warnings, resolvedCatalog, resolvedEntities);
            }
        }

        /// <summary>
        /// Reads the region's target collection once, runs every rule over it and sets TargetIds on
        /// each parameter that passes, then writes the whole collection back with a single
        /// SetTargets call. Rules run in array order, so a later rule that matches the same
        /// parameter replaces the earlier ids and is counted again. It returns the number of
        /// parameters set and one row for each of them.
        /// </summary>
        private static (int, List<object>) ApplyTargetsToRegionObject(
            Autodesk.Civil.DatabaseServices.BaselineRegion region,
            Transaction tr,
            Database db,
            ObjectId alignmentId,
            JArray targetRules,
            List<string> warnings,
            string baselineName,
            int regionIndex)
        {
            var resolvedEntities = new List<object>();
            if (region == null) return (0, resolvedEntities);

            var regionType = region.GetType();
            var getter = regionType.GetMethod("GetTargets", Type.EmptyTypes);
            // SetTargets has to accept exactly SubassemblyTargetInfoCollection. A runtime with a
            // different signature is reported as unavailable, and nothing is written for this
            // region.
            var setter = regionType.GetMethod("SetTargets", new[] { typeof(SubassemblyTargetInfoCollection) });
            if (getter == null || setter == null)
            {
                warnings.Add("BaselineRegion target API unavailable (GetTargets/SetTargets).");
                return (0, resolvedEntities);
            }

            var targets = getter.Invoke(region, null) as SubassemblyTargetInfoCollection;
            if (targets == null)
            {
                warnings.Add("GetTargets returned null.");
                return (0, resolvedEntities);
            }

            // The names are collected before any rule runs, for use in the no-match warning.
            var availableTargetNames = new List<string>();
            foreach (var info in targets)
            {
                if (info == null) continue;
                availableTargetNames.Add(info.DisplayName ?? string.Empty);
            }

            var appliedCount = 0;

            foreach (var rule in targetRules.OfType<JObject>())
            {
                var component = (rule["component"]?.Value<string>() ?? string.Empty).Trim();
                var targetParam = (rule["targetParam"]?.Value<string>() ?? string.Empty).Trim();
                var subassemblyMatch = (rule["subassemblyMatch"]?.Value<string>() ?? string.Empty).Trim();
                // domain has no default here, unlike ResolveTargets. A rule without domain
                // therefore applies no domain filter during assignment.
                var domain = ((rule["domain"]?.Value<string>()) ?? string.Empty).Trim().ToLowerInvariant();
                var objectTypeForTarget = ((rule["objectType"]?.Value<string>()) ?? "polyline").Trim().ToLowerInvariant();
                var mode = (rule["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                var value = ((rule["value"]?.Value<string>()) ?? string.Empty).Trim();
                var xrefBlockName = ((rule["xrefBlockName"]?.Value<string>()) ?? string.Empty).Trim();
                // Xrefs are searched unless the rule sets includeXrefs to false.
                var includeXrefs = (rule["includeXrefs"]?.Value<bool?>()) ?? true;
                // Both spellings clear targets. Clearing skips entity resolution and writes an
                // empty id collection to each matched parameter.
                var clearRequested = mode == "clear" || mode == "clear_targets";

                var compTrim = component;
                var paramTrim = targetParam;
                // A rule needs a component or a targetParam to pick parameters; without both it
                // would match every parameter.
                if (compTrim.Length == 0 && paramTrim.Length == 0)
                {
                    warnings.Add("Skipped rule with empty component/targetParam.");
                    continue;
                }

                var matchedForRule = false;
                // One rule can match several parameters across subassemblies. Each one that passes
                // the filters gets its own target set and is counted separately.
                foreach (var info in targets)
                {
                    if (info == null) continue;
                    var displayName = info.DisplayName ?? string.Empty;
                    // The owning subassembly name drives the subassemblyMatch and component
                    // filters and the side hint used in ResolveRuleTargetObjectIds.
                    var subassemblyName = FirstNonEmpty(
                        TryGetStringProperty(info, "SubassemblyName"),
                        TryGetStringProperty(info, "SubassemblyDisplayName"),
                        TryGetStringProperty(info, "OwningSubassemblyName")
                    );

                    // targetParam takes priority. The component is only matched against the
                    // display name when no targetParam is given.
                    if (paramTrim.Length > 0 && displayName.IndexOf(paramTrim, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (paramTrim.Length == 0 && compTrim.Length > 0 && displayName.IndexOf(compTrim, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // The domain text (for example "horizontal") must appear in the parameter's
                    // display name. An empty domain disables this filter. ResolveTargets, by
                    // contrast, defaults domain to "horizontal".
                    if (domain.Length > 0 && displayName.IndexOf(domain, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // subassemblyMatch uses the boundary rule in SubassemblyNameMatches, while the
                    // component check below is a plain substring test apart from the Lane case.
                    if (subassemblyMatch.Length > 0 && !SubassemblyNameMatches(subassemblyName, subassemblyMatch))
                        continue;
                    // component is tested twice: against the display name when there is no
                    // targetParam, and here against the subassembly name. A component-only rule
                    // must pass both.
                    if (compTrim.Length > 0 && !ComponentMatchesSubassembly(compTrim, subassemblyName))
                        continue;

                    ObjectIdCollection ids;
                    if (clearRequested)
                        ids = new ObjectIdCollection();
                    else
                        ids = ResolveRuleTargetObjectIds(tr, db, alignmentId, region, subassemblyName, objectTypeForTarget, mode, value, xrefBlockName, includeXrefs, warnings);

                    // An empty result leaves that parameter's existing targets untouched. Only
                    // clear mode writes an empty collection, which removes the targets.
                    if (!clearRequested && (ids == null || ids.Count == 0))
                        continue;

                    try
                    {
                        // The collection returned by GetTargets is changed in place. Nothing
                        // reaches the region until the single SetTargets call after every rule has
                        // run.
                        info.TargetIds = ids;
                        // appliedCount also counts clears, since an empty collection written in
                        // clear mode still reaches this point.
                        appliedCount++;
                        matchedForRule = true;
                        // targetParam in the row shows the rule's text (targetParam, or component
                        // when that is empty), while parameterName shows the display name that
                        // matched.
                        resolvedEntities.Add(new
                        {
                            baselineName = baselineName,
                            regionIndex = regionIndex,
                            regionName = GetRegionName(region),
                            startStation = region.StartStation,
                            endStation = region.EndStation,
                            subassemblyDisplayName = subassemblyName,
                            parameterName = displayName,
                            targetParam = paramTrim.Length > 0 ? paramTrim : compTrim,
                            targetHandles = ids.Cast<ObjectId>().Select(id => id.Handle.ToString()).ToArray()
                        });
                    }
                    catch
                    {
                    }
                }

                // Example warning: "No matching target parameter found for 'Width'. Available: "
                // followed by the distinct, non-blank display names of this region's parameters.
                if (!matchedForRule)
                    warnings.Add(
                        "No matching target parameter found for '" + (paramTrim.Length > 0 ? paramTrim : compTrim) +
                        "'. Available: " + string.Join(
                            ", ",
                            availableTargetNames
                                .Where(n => !string.IsNullOrWhiteSpace(n))
                                .Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            try
            {
                // SetTargets runs even when no rule matched, writing back the unchanged
                // collection.
                setter.Invoke(region, new object[] { targets });
            }
            catch (Exception ex)
            {
                // A failed write back leaves the region's stored targets unchanged, yet the count
                // and rows returned still include the parameters set in memory.
                warnings.Add("SetTargets failed: " + ex.Message);
            }

            return (appliedCount, resolvedEntities);
        }

        /// <summary>
        /// Returns one row per target parameter with the handles it currently holds. Any failure
        /// returns the rows gathered up to that point, or an empty list if the getter is missing,
        /// so callers never get an exception from it.
        /// </summary>
        private static List<object> EnumerateRegionTargets(
            Autodesk.Civil.DatabaseServices.BaselineRegion region,
            string baselineName,
            int regionIndex)
        {
            var outRows = new List<object>();
            if (region == null) return outRows;

            try
            {
                var getter = region.GetType().GetMethod("GetTargets", Type.EmptyTypes);
                if (getter == null) return outRows;
                var targets = getter.Invoke(region, null) as SubassemblyTargetInfoCollection;
                if (targets == null) return outRows;

                foreach (var info in targets)
                {
                    if (info == null) continue;
                    outRows.Add(new
                    {
                        baselineName = baselineName,
                        regionIndex = regionIndex,
                        regionName = GetRegionName(region),
                        startStation = region.StartStation,
                        endStation = region.EndStation,
                        subassemblyName = FirstNonEmpty(
                            TryGetStringProperty(info, "SubassemblyName"),
                            TryGetStringProperty(info, "SubassemblyDisplayName"),
                            TryGetStringProperty(info, "OwningSubassemblyName")
                        ),
                        parameterName = info.DisplayName ?? string.Empty,
                        targetHandles = TryGetTargetIds(info)
                    });
                }
            }
            catch
            {
            }

            return outRows;
        }

        /// <summary>
        /// The name is read by reflection, and any failure gives an empty string.
        /// </summary>
        private static string GetBaselineName(Autodesk.Civil.DatabaseServices.Baseline baseline)
        {
            try
            {
                // Name is read by reflection so a missing property gives an empty string and
                // matches only an empty filter.
                return baseline.GetType().GetProperty("Name")?.GetValue(baseline) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty region name fails every non-empty region-name filter and every non-empty name
        /// set.
        /// </summary>
        private static string GetRegionName(Autodesk.Civil.DatabaseServices.BaselineRegion region)
        {
            try
            {
                return region.GetType().GetProperty("Name")?.GetValue(region) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A region is selected only when every filter that is set passes: index, name substring,
        /// exact name set and station overlap. A null region is never selected.
        /// </summary>
        private static bool IsRegionSelected(
            Autodesk.Civil.DatabaseServices.BaselineRegion region,
            int index,
            string regionNameFilter,
            HashSet<string> regionNames,
            int? regionIndex,
            double? stationStart,
            double? stationEnd)
        {
            if (region == null) return false;
            // An index filter is the position within each baseline, so index 0 selects the first
            // region of every baseline that passes the baseline filter.
            if (regionIndex.HasValue && regionIndex.Value != index) return false;

            var actualName = GetRegionName(region);
            if (regionNameFilter.Length > 0 && actualName.IndexOf(regionNameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            // The name set needs an exact, case-insensitive match. RegionName matches by
            // substring. Both must pass when both are given.
            if (regionNames != null && regionNames.Count > 0 && !regionNames.Contains(actualName))
                return false;

            if (stationStart.HasValue || stationEnd.HasValue)
            {
                var regionStart = region.StartStation;
                var regionEnd = region.EndStation;
                // A missing bound falls back to the region's own extent, so a request with only
                // stationStart selects every region ending after that station. Example: region
                // 100..200 with stationStart 150 gives an overlap of 150..200, so the region is
                // selected.
                var rangeMin = stationStart ?? Math.Min(regionStart, regionEnd);
                var rangeMax = stationEnd ?? Math.Max(regionStart, regionEnd);

                // Example: stationStart 50 and stationEnd 120 against a region from 100 to 200
                // give an overlap from 100 to 120, which has positive length, so the region is
                // selected.
                var overlapMin = Math.Max(regionStart, rangeMin);
                var overlapMax = Math.Min(regionEnd, rangeMax);
                // Overlap must have positive length. Touching ranges (region ending at 100, filter
                // starting at 100) give an overlap of zero and the region is not selected.
                if (overlapMax <= overlapMin) return false;
            }

            return true;
        }

        /// <summary>
        /// A property that is missing, not a string, or throws from its getter all give an empty
        /// string, so callers can chain several property names through FirstNonEmpty.
        /// </summary>
        private static string TryGetStringProperty(object obj, string propName)
        {
            if (obj == null) return string.Empty;
            try
            {
                var prop = obj.GetType().GetProperty(propName);
                return prop?.GetValue(obj) as string ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, untrimmed. If every value is
        /// blank the result is an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Prevents PLINECOMPLEMENT matching PLINECOMPLEMENTET.
        /// </summary>
        private static bool SubassemblyNameMatches(string subassemblyName, string pattern)
        {
            // A blank pattern matches any name and a blank name fails any pattern. Only the first
            // occurrence is tested. Example: name "ABCX_ABC" with pattern "ABC" finds index 0, the
            // next character 'X' is a letter, so the result is false even though the later "ABC"
            // ends cleanly. "PLINECOMPLEMENT_L" passes, since '_' is neither a letter nor a digit.
            if (string.IsNullOrWhiteSpace(pattern)) return true;
            if (string.IsNullOrWhiteSpace(subassemblyName)) return false;

            var idx = subassemblyName.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return false;

            // The match is rejected only when the character right after the matched text is a
            // letter or digit. The start of the match is not checked, so "XPLINECOMPLEMENT" still
            // matches the pattern "PLINECOMPLEMENT".
            var afterEnd = idx + pattern.Length;
            if (afterEnd < subassemblyName.Length && char.IsLetterOrDigit(subassemblyName[afterEnd]))
                return false;

            return true;
        }

        /// <summary>
        /// A blank component matches anything, and a blank subassembly name fails any non-blank
        /// component. Example: component "Shoulder" matches "ShoulderExtendAll" by substring, while
        /// "Lane" only matches names containing one of the three listed fragments.
        /// </summary>
        private static bool ComponentMatchesSubassembly(string component, string subassemblyName)
        {
            if (string.IsNullOrWhiteSpace(component)) return true;
            if (string.IsNullOrWhiteSpace(subassemblyName)) return false;

            // "Lane" is special-cased to three name fragments. A plain substring test would also
            // catch any other subassembly whose name merely contains "Lane".
            if (component.Equals("Lane", StringComparison.OrdinalIgnoreCase))
            {
                return subassemblyName.IndexOf("LaneAOR", StringComparison.OrdinalIgnoreCase) >= 0
                    || subassemblyName.IndexOf("LaneOutside", StringComparison.OrdinalIgnoreCase) >= 0
                    || subassemblyName.IndexOf("LaneParabolic", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return subassemblyName.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns handle text for each valid id in TargetIds, or an empty array when the info is
        /// null, has no ids, or cannot be read.
        /// </summary>
        private static string[] TryGetTargetIds(SubassemblyTargetInfo info)
        {
            try
            {
                if (info?.TargetIds == null || info.TargetIds.Count == 0)
                    return Array.Empty<string>();

                var list = new List<string>();
                // Invalid ids are dropped, so the count of handles returned can be below
                // TargetIds.Count.
                foreach (ObjectId id in info.TargetIds)
                {
                    if (id.IsValid)
                        list.Add(id.Handle.ToString());
                }
                return list.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Both properties are read by reflection, and a missing property or one that throws falls
        /// through to the next attempt.
        /// </summary>
        private static ObjectId TryGetRegionAssemblyId(Autodesk.Civil.DatabaseServices.BaselineRegion region)
        {
            if (region == null) return ObjectId.Null;

            try
            {
                // AssemblyId is tried first, then AppliedAssemblyId. Null is returned when neither
                // gives a valid id.
                var prop = region.GetType().GetProperty("AssemblyId");
                var value = prop?.GetValue(region, null);
                if (value is ObjectId objectId && objectId.IsValid)
                    return objectId;
            }
            catch
            {
            }

            try
            {
                var prop = region.GetType().GetProperty("AppliedAssemblyId");
                var value = prop?.GetValue(region, null);
                if (value is ObjectId objectId && objectId.IsValid)
                    return objectId;
            }
            catch
            {
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// An invalid id, an object that is not an Assembly, or a failed open all give an empty
        /// string.
        /// </summary>
        private static string TryGetAssemblyName(Transaction tr, ObjectId assemblyId)
        {
            if (!assemblyId.IsValid) return string.Empty;

            try
            {
                var asm = tr.GetObject(assemblyId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                if (asm != null)
                    return asm.Name ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks are made in this order: handle mode first, then the alignment is opened, then
        /// surface rules are handed to ResolveSurfaceTargetObjectIds, then the layer modes, then
        /// the name modes. Any exception gives an empty collection, which the caller treats as no
        /// match, so that parameter keeps its previous targets.
        /// </summary>
        private static ObjectIdCollection ResolveRuleTargetObjectIds(
            Transaction tr,
            Database db,
            ObjectId alignmentId,
            Autodesk.Civil.DatabaseServices.BaselineRegion region,
            string subassemblyName,
            string objectType,
            string mode,
            string value,
            string xrefBlockName,
            bool includeXrefs,
            List<string> warnings)
        {
            try
            {
                if (mode == "handle")
                {
                    var idsByHandle = new ObjectIdCollection();
                    // Handle mode ignores objectType, xref settings and side hints, and returns at
                    // most one id.
                    if (TryResolveHandle(tr, db, value, out var byHandleId))
                        idsByHandle.Add(byHandleId);
                    return idsByHandle;
                }

                var align = tr.GetObject(alignmentId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                // A missing alignment gives no targets for every mode except handle, which returns
                // before this point.
                if (align == null) return new ObjectIdCollection();

                if (string.Equals(objectType, "surface", StringComparison.OrdinalIgnoreCase))
                {
                    return ResolveSurfaceTargetObjectIds(tr, db, mode, value, warnings);
                }

                // The reference point is the middle of the region's station range, not of the
                // whole alignment. This way each region picks the candidates closest to its own
                // stretch.
                GetAlignmentReference(align, region, out var refPoint, out var tangent);
                // The objectType filter and the xref settings are applied while gathering. The
                // layer and name tests below then run on that list.
                var all = GetTargetCandidates(tr, db, objectType, includeXrefs, xrefBlockName);
                // The hint is -1 for left, +1 for right and 0 when the name implies no side.
                var sideHint = GetSubassemblySideHint(subassemblyName);
                var ids = new ObjectIdCollection();

                if (mode == "nearest_layer")
                {
                    // Layer names are compared exactly, ignoring case, against the trimmed rule
                    // value.
                    var layerCandidates = all
                        .Where(c => string.Equals(c.Layer, value, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    if (layerCandidates.Count == 0)
                        return ids;

                    // A subassembly name that implies a side (Left/Right, _L/_R) limits candidates
                    // to that side of the alignment. If nothing lies on that side, a warning is
                    // added and the search falls back to the nearest candidate on the layer.
                    if (sideHint != 0)
                    {
                        var sideMatched = layerCandidates
                            .Where(c => GetCandidateSide(align, c, refPoint, tangent) == sideHint)
                            .ToList();

                        if (sideMatched.Count > 0)
                        {
                            var nearestById = sideMatched
                                .Select(c => new { Id = c.Id, D = DistanceTo(c, refPoint) })
                                .OrderBy(x => x.D)
                                .FirstOrDefault();
                            if (nearestById != null) ids.Add(nearestById.Id);
                            return ids;
                        }

                        warnings.Add(string.Format(
                            CultureInfo.InvariantCulture,
                            "No same-side target found for subassembly '{0}' on layer '{1}'. Falling back to nearest on layer.",
                            subassemblyName ?? string.Empty,
                            value));
                    }

                    // Only the single nearest candidate is kept. With a hint and no same-side
                    // match, this can pick linework on the opposite side, and the warning above
                    // records that.
                    var nearest = layerCandidates
                        .Select(c => new { Id = c.Id, D = DistanceTo(c, refPoint) })
                        .OrderBy(x => x.D)
                        .FirstOrDefault();
                    if (nearest != null) ids.Add(nearest.Id);
                    return ids;
                }

                if (mode == "all_layer")
                {
                    var layerCandidates = all
                        .Where(c => string.Equals(c.Layer, value, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // In all_layer mode the side filter is strict and has no fallback. If no
                    // candidate lies on the hinted side, the result is empty and the parameter is
                    // skipped.
                    if (sideHint != 0)
                    {
                        layerCandidates = layerCandidates
                            .Where(c => GetCandidateSide(align, c, refPoint, tangent) == sideHint)
                            .ToList();
                    }
                    // All layer entities are returned, nearest first, so the parameter gets
                    // several target ids.
                    foreach (var id in layerCandidates
                        .Select(c => new { Id = c.Id, D = DistanceTo(c, refPoint) })
                        .OrderBy(x => x.D)
                        .Select(x => x.Id))
                    {
                        ids.Add(id);
                    }
                    return ids;
                }

                // Default predicate rejects every name. It is only replaced for the three known
                // name modes, and any other mode returns before it is used.
                Func<string, bool> pred = _ => false;
                if (mode == "name_equals")
                    pred = n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase);
                else if (mode == "name_starts_with")
                    pred = n => n != null && n.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                else if (mode == "name_contains")
                    pred = n => n != null && n.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                else
                {
                    warnings.Add("Unknown target mode '" + mode + "'.");
                    return ids;
                }

                // Names fall back to handle text in GetEntityName, so name modes can match unnamed
                // entities by handle.
                var filtered = all.Where(c => pred(c.Name)).ToList();
                if (filtered.Count == 0) return ids;

                // In name modes a side match returns only the single nearest candidate. Without a
                // side match, every name match is returned, ordered by distance.
                if (sideHint != 0)
                {
                    var sideMatched = filtered
                        .Where(c => GetCandidateSide(align, c, refPoint, tangent) == sideHint)
                        .ToList();

                    if (sideMatched.Count > 0)
                    {
                        var nearestById = sideMatched
                            .Select(c => new { Id = c.Id, D = DistanceTo(c, refPoint) })
                            .OrderBy(x => x.D)
                            .FirstOrDefault();
                        if (nearestById != null) ids.Add(nearestById.Id);
                        return ids;
                    }
                }

                // Without a side hint, or when none of the matches lies on the hinted side, every
                // name match is returned, nearest first.
                foreach (var id in filtered
                    .Select(c => new { Id = c.Id, D = DistanceTo(c, refPoint) })
                    .OrderBy(x => x.D)
                    .Select(x => x.Id))
                {
                    ids.Add(id);
                }
                return ids;
            }
            catch
            {
                return new ObjectIdCollection();
            }
        }

        /// <summary>
        /// Surfaces ignore position and side. They are matched by name only and returned in
        /// case-insensitive name order. Any exception returns whatever ids were added before it.
        /// </summary>
        private static ObjectIdCollection ResolveSurfaceTargetObjectIds(
            Transaction tr,
            Database db,
            string mode,
            string value,
            List<string> warnings)
        {
            var ids = new ObjectIdCollection();
            try
            {
                var all = GetSurfaceCandidates(tr, db);
                if (all.Count == 0) return ids;

                // The mode is normalized again here, although the caller has already normalized
                // it.
                var m = (mode ?? string.Empty).Trim().ToLowerInvariant();
                if (m == "name_equals")
                {
                    foreach (var s in all
                        .Where(s => string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        ids.Add(s.Id);
                    }
                    return ids;
                }

                if (m == "name_starts_with")
                {
                    foreach (var s in all
                        .Where(s => s.Name != null && s.Name.StartsWith(value ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        ids.Add(s.Id);
                    }
                    return ids;
                }

                if (m == "name_contains")
                {
                    foreach (var s in all
                        .Where(s => s.Name != null && s.Name.IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        ids.Add(s.Id);
                    }
                    return ids;
                }

                // all_layer ignores value and returns every named surface in model space.
                if (m == "all_layer")
                {
                    foreach (var s in all.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                        ids.Add(s.Id);
                    return ids;
                }

                // nearest_layer and any unknown mode both match by exact name, since surfaces have
                // no layer-proximity search here. A warning is added only for modes other than
                // nearest_layer.
                if (m != "nearest_layer")
                    warnings.Add("Unsupported surface mode '" + mode + "', using name_equals.");

                foreach (var s in all
                    .Where(s => string.Equals(s.Name, value, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                {
                    ids.Add(s.Id);
                }
                return ids;
            }
            catch
            {
                return ids;
            }
        }

        /// <summary>
        /// Preview counterpart to ResolveRuleTargetObjectIds. It uses the same candidate scan but
        /// returns display rows, reports problems as errors rather than warnings, uses the
        /// reference point passed in, and applies no side hint. A null rule uses the defaults for
        /// includeXrefs and xrefBlockName.
        /// </summary>
        private static List<object> FindMatches(
            Transaction tr,
            Database db,
            Point3d refPoint,
            string objectType,
            string mode,
            string value,
            List<string> errors,
            JObject rule = null)
        {
            // includeXrefs defaults to true when the rule is missing or does not set it.
            var includeXrefs = (rule?["includeXrefs"]?.Value<bool?>()) ?? true;
            var xrefBlockName = ((rule?["xrefBlockName"]?.Value<string>()) ?? string.Empty).Trim();

            // Handle mode reports a blank value and an unknown handle as errors, and returns a row
            // whose distance is null.
            if (mode == "handle")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    errors.Add("handle mode requires value=entity handle.");
                    return new List<object>();
                }
                if (!TryResolveHandle(tr, db, value, out var byHandleId))
                {
                    errors.Add("Handle '" + value + "' not found.");
                    return new List<object>();
                }
                // A handle that resolves to a non-entity object gives no rows and no error.
                var ent = tr.GetObject(byHandleId, OpenMode.ForRead) as Entity;
                if (ent == null) return new List<object>();
                return new List<object>
                {
                    new
                    {
                        handle = byHandleId.Handle.ToString(),
                        name = GetEntityName(ent),
                        layer = ent.Layer ?? string.Empty,
                        className = byHandleId.ObjectClass?.Name ?? string.Empty,
                        source = "handle",
                        xrefBlockName = string.Empty,
                        distance = (double?)null
                    }
                };
            }

            // Candidates are gathered before the mode is checked, so an unknown mode still pays
            // for a full scan before it reports its error.
            var candidates = GetTargetCandidates(tr, db, objectType, includeXrefs, xrefBlockName);
            if (mode == "nearest_layer")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    errors.Add("nearest_layer requires value=layer name.");
                    return new List<object>();
                }

                // Only the single nearest candidate on the layer is returned. This preview ignores
                // side hints, which ResolveRuleTargetObjectIds applies.
                var best = candidates
                    .Where(c => string.Equals(c.Layer, value, StringComparison.OrdinalIgnoreCase))
                    .ToList()
                    .Select(c => new { c, d = DistanceTo(c, refPoint) })
                    .OrderBy(x => x.d)
                    .FirstOrDefault();
                if (best == null) return new List<object>();
                return new List<object> { ToDto(best.c, best.d) };
            }

            // Unlike the assignment path, value may be null here and is replaced with an empty
            // string for the starts-with and contains tests. An empty value in those modes matches
            // every candidate that has a name.
            Func<string, bool> pred = _ => false;
            if (mode == "name_equals")
                pred = n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase);
            else if (mode == "name_starts_with")
                pred = n => n != null && n.StartsWith(value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
            else if (mode == "name_contains")
                pred = n => n != null && n.IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
            else
            {
                errors.Add("Unknown mode '" + mode + "'.");
                return new List<object>();
            }

            // Name matches are sorted by name here. During assignment they are sorted by distance.
            return candidates
                .Where(c => pred(c.Name))
                .OrderBy(c => c.Name)
                .Select(c => ToDto(c, DistanceTo(c, refPoint)))
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// Shapes one candidate as a response row. Example: a distance of 12.34567 becomes 12.346,
        /// and NaN becomes null.
        /// </summary>
        private static object ToDto(TargetCandidate c, double distance)
        {
            return new
            {
                handle = c.Id.Handle.ToString(),
                name = c.Name,
                layer = c.Layer,
                className = c.ClassName,
                source = c.Source,
                xrefBlockName = c.XrefBlockName,
                distance = double.IsNaN(distance) ? (double?)null : Math.Round(distance, 3)
            };
        }

        /// <summary>
        /// Returns the distance from refPoint to the candidate. Curves use their closest point
        /// without extension, other entities use the centre of their extents, and NaN is returned
        /// when both attempts fail.
        /// </summary>
        private static double DistanceTo(TargetCandidate c, Point3d refPoint)
        {
            try
            {
                if (c.Entity is Curve curve)
                {
                    // Curves use the true closest point, not an extended curve. Other entities
                    // fall back to the center of their bounding box. NaN means neither worked and
                    // sorts first under OrderBy.
                    var p = curve.GetClosestPointTo(refPoint, false);
                    return p.DistanceTo(refPoint);
                }
            }
            catch { }

            try
            {
                // Example: extents from (0,0,0) to (10,4,0) give a centre of (5,2,0).
                var e = c.Entity.GeometricExtents;
                var center = new Point3d((e.MinPoint.X + e.MaxPoint.X) * 0.5, (e.MinPoint.Y + e.MaxPoint.Y) * 0.5, (e.MinPoint.Z + e.MaxPoint.Z) * 0.5);
                return center.DistanceTo(refPoint);
            }
            catch { }

            return double.NaN;
        }

        /// <summary>
        /// Only the three AutoCAD polyline types count. This is narrower than the class-name test
        /// in CollectCandidatesFromBtr, so a Civil object admitted there by class name counts as
        /// neither a polyline nor a line here.
        /// </summary>
        private static bool IsTruePolylineEntity(Entity ent)
        {
            if (ent == null) return false;
            return ent is Polyline || ent is Polyline2d || ent is Polyline3d;
        }

        private static bool IsLineLikeEntity(Entity ent)
        {
            if (ent == null) return false;
            return ent is Line || ent is Arc;
        }

        /// <summary>
        /// Gathers every polyline, LINE, ARC and feature line on one layer. The layer name is
        /// matched exactly, ignoring case.
        /// </summary>
        private static List<TargetCandidate> GetLayerEntities(
            Transaction tr,
            Database db,
            string layerName,
            bool includeXrefs,
            string xrefBlockNameFilter)
        {
            return GetTargetCandidates(tr, db, "all_linework", includeXrefs, xrefBlockNameFilter)
                .Where(c => string.Equals(c.Layer, layerName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Returns null unless the rule is a nearest_layer polyline rule with a value and the layer
        /// holds at least one LINE or ARC. Otherwise it compares the nearest line with the nearest
        /// true polyline and returns an anonymous object describing the issue, or null when the
        /// trigger condition does not hold.
        /// </summary>
        private static object DetectLineNotPolylineIssue(
            Transaction tr,
            Database db,
            Point3d refPoint,
            string objectType,
            string mode,
            string value,
            JObject rule,
            int polylineMatchCount)
        {
            if (!string.Equals(objectType, "polyline", StringComparison.OrdinalIgnoreCase))
                return null;
            if (!string.Equals(mode, "nearest_layer", StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var includeXrefs = (rule?["includeXrefs"]?.Value<bool?>()) ?? true;
            var xrefBlockName = ((rule?["xrefBlockName"]?.Value<string>()) ?? string.Empty).Trim();
            // All linework on the layer is gathered, including lines and arcs, so the plain lines
            // that polyline targets skip can be found.
            var onLayer = GetLayerEntities(tr, db, value.Trim(), includeXrefs, xrefBlockName);
            // The xref settings come from the rule, so a rule restricted to one xref block only
            // sees linework from model space and that block.
            var lineLike = onLayer.Where(c => IsLineLikeEntity(c.Entity)).ToList();
            if (lineLike.Count == 0)
                return null;

            var polylines = onLayer.Where(c => IsTruePolylineEntity(c.Entity)).ToList();
            // Distances come from DistanceTo, so NaN values sort first and can be chosen as
            // nearest.
            var nearestPolyline = polylines
                .Select(c => new { c, d = DistanceTo(c, refPoint) })
                .OrderBy(x => x.d)
                .FirstOrDefault();
            var nearestLine = lineLike
                .Select(c => new { c, d = DistanceTo(c, refPoint) })
                .OrderBy(x => x.d)
                .FirstOrDefault();

            if (nearestLine == null)
                return null;

            // With polylineMatchCount < 0 (the audit path, where no match count exists) the
            // warning fires when the layer has no polyline or a line is at least 0.001 closer than
            // the nearest polyline. With a real count it fires only when the rule found zero
            // polylines and the layer holds a LINE or ARC.
            var triggersWarning = polylineMatchCount < 0
                ? nearestPolyline == null || nearestLine.d + 0.001 < nearestPolyline.d
                : polylineMatchCount == 0 && nearestLine != null;

            // Example in audit mode: a line at 2.0 and a polyline at 3.5 trigger
            // "line_closer_than_polyline", while a line at 2.0 and a polyline at 2.0005 do not,
            // because 2.001 is not below 2.0005.
            if (!triggersWarning)
                return null;

            var lineHandle = nearestLine.c.Id.Handle.ToString();
            // issue and hint are both chosen by whether any true polyline exists on the layer. The
            // hint prints the line distance with one decimal.
            return new
            {
                issue = nearestPolyline == null ? "line_only_no_polyline" : "line_closer_than_polyline",
                layer = value,
                lineHandle = lineHandle,
                lineClass = nearestLine.c.ClassName,
                lineDistance = Math.Round(nearestLine.d, 3),
                polylineHandle = nearestPolyline != null ? nearestPolyline.c.Id.Handle.ToString() : (string)null,
                polylineClass = nearestPolyline?.c.ClassName,
                polylineDistance = nearestPolyline != null ? (double?)Math.Round(nearestPolyline.d, 3) : null,
                hint = nearestPolyline == null
                    ? "Layer '" + value + "' has LINE/ARC (handle " + lineHandle + ") but no polyline — corridor width targets need a PLINE."
                    : string.Format(
                        "Nearest on '{0}' is LINE (handle {1}, {2:F1}m) closer than polyline (handle {3}) — polyline target skipped.",
                        value,
                        lineHandle,
                        nearestLine.d,
                        nearestPolyline.c.Id.Handle)
            };
        }

        /// <summary>
        /// Scans model space first and then, if allowed, every xref block definition whose name
        /// contains the filter. Each entity that passes the objectType test becomes a candidate
        /// labelled with its source. The result keeps one candidate per ObjectId.
        /// </summary>
        private static List<TargetCandidate> GetTargetCandidates(
            Transaction tr,
            Database db,
            string objectType,
            bool includeXrefs = true,
            string xrefBlockNameFilter = null)
        {
            var outList = new List<TargetCandidate>();
            // Model-space candidates are added first, which is why they win the de-duplication
            // below.
            CollectCandidatesFromBtr(tr, db, GetModelSpaceId(tr, db), objectType, "model", string.Empty, outList);

            if (includeXrefs)
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    foreach (ObjectId btrId in bt)
                    {
                        // Only external-reference block definitions are scanned, and the filter
                        // matches part of the xref block name. Entity coordinates are read from
                        // the block definition as-is, with no insertion transform applied.
                        if (btrId == bt[BlockTableRecord.ModelSpace]) continue;
                        if (btrId == bt[BlockTableRecord.PaperSpace]) continue;
                        var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                        if (btr == null || !btr.IsFromExternalReference) continue;
                        var xrefName = btr.Name ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(xrefBlockNameFilter) &&
                            xrefName.IndexOf(xrefBlockNameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        CollectCandidatesFromBtr(tr, db, btrId, objectType, "xref", xrefName, outList);
                    }
                }
            }

            // Duplicates by ObjectId are removed, keeping the first occurrence. Model-space
            // entries therefore win over xref entries.
            return outList
                .GroupBy(c => c.Id)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Opens the block table to return the model-space record id.
        /// </summary>
        private static ObjectId GetModelSpaceId(Transaction tr, Database db)
        {
            using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                return bt[BlockTableRecord.ModelSpace];
            }
        }

        /// <summary>
        /// Opens every entity in one block table record for read and adds those that pass the
        /// objectType test. Recognized types are "polyline", "featureline", "all_linework" and
        /// "surface". Any other text admits polylines and feature lines.
        /// </summary>
        private static void CollectCandidatesFromBtr(
            Transaction tr,
            Database db,
            ObjectId btrId,
            string objectType,
            string source,
            string xrefBlockName,
            List<TargetCandidate> outList)
        {
            using (var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead))
            {
                foreach (ObjectId id in btr)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // The class name comes from the ObjectId, so Civil types can be recognized by
                    // name as well as by their .NET type.
                    var cls = id.ObjectClass?.Name ?? "";

                    // The class name test admits Civil 3D types whose class name contains
                    // "Polyline" even when they are not AutoCAD polyline types.
                    var isPolyline = ent is Polyline || ent is Polyline2d || ent is Polyline3d
                                     || cls.IndexOf("Polyline", StringComparison.OrdinalIgnoreCase) >= 0;
                    var isLinework = ent is Line || ent is Arc;
                    var isFeatureLine = cls.IndexOf("FeatureLine", StringComparison.OrdinalIgnoreCase) >= 0;

                    // "all_linework" is the only type that also admits LINE and ARC. The conflict
                    // audit uses it to see the linework that polyline targets skip.
                    if (objectType == "all_linework")
                    {
                        if (!isPolyline && !isLinework && !isFeatureLine) continue;
                    }
                    else if (objectType == "polyline" && !isPolyline)
                        continue;
                    else if (objectType == "featureline" && !isFeatureLine)
                        continue;
                    else if (objectType != "polyline" && objectType != "featureline" && objectType != "surface" &&
                             !isPolyline && !isFeatureLine)
                        continue;

                    outList.Add(new TargetCandidate
                    {
                        Id = id,
                        Entity = ent,
                        Name = GetEntityName(ent),
                        Layer = ent.Layer ?? string.Empty,
                        ClassName = cls,
                        Source = source,
                        XrefBlockName = xrefBlockName ?? string.Empty
                    });
                }
            }
        }

        /// <summary>
        /// Turns handle text into an ObjectId and returns true only when the id is valid and opens.
        /// On failure objectId may still hold the looked-up value, so callers read it only after a
        /// true result. Example: "1A3F" parses as hexadecimal to 6719.
        /// </summary>
        private static bool TryResolveHandle(Transaction tr, Database db, string handleText, out ObjectId objectId)
        {
            objectId = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(handleText)) return false;
            try
            {
                // The handle text is parsed as hexadecimal. Text that does not parse returns false
                // instead of throwing.
                if (!long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handleRaw))
                    return false;
                var handle = new Handle(handleRaw);
                // createIfNotFound is false, so an unknown handle does not add a new id.
                objectId = db.GetObjectId(false, handle, 0);
                if (!objectId.IsValid) return false;
                // This open only proves the object can be opened; an erased or unreadable object
                // throws and returns false.
                tr.GetObject(objectId, OpenMode.ForRead);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns named model-space objects whose class name contains "Surface", one per ObjectId.
        /// A scan failure returns those found before it.
        /// </summary>
        private static List<SurfaceCandidate> GetSurfaceCandidates(Transaction tr, Database db)
        {
            var outList = new List<SurfaceCandidate>();
            try
            {
                using (var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (var msp = (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in msp)
                    {
                        var cls = id.ObjectClass?.Name ?? string.Empty;
                        // Any model-space class whose name contains "Surface" is admitted, and
                        // unnamed ones are dropped so name matching always has text.
                        if (cls.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        var obj = tr.GetObject(id, OpenMode.ForRead);
                        if (obj == null) continue;
                        var name = TryGetStringProperty(obj, "Name");
                        if (string.IsNullOrWhiteSpace(name))
                            continue;
                        outList.Add(new SurfaceCandidate { Id = id, Name = name });
                    }
                }
            }
            catch
            {
                // Ignore surface scan failures.
            }

            return outList
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Reads a Name property by reflection when the entity has one. Its handle text is the
        /// fallback.
        /// </summary>
        private static string GetEntityName(Entity ent)
        {
            try
            {
                var prop = ent.GetType().GetProperty("Name");
                var name = prop?.GetValue(ent) as string;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
            catch { }
            // An entity without a usable Name falls back to its handle text, so name modes can
            // also match handles.
            return ent.Handle.ToString();
        }

        /// <summary>
        /// Returns the point on the alignment halfway between its start and end stations, with Z
        /// set to 0. Example: stations 0 to 1000 give the point at station 500. Exceptions from
        /// PointLocation are not caught here and reach the caller.
        /// </summary>
        private static Point3d GetAlignmentMidPoint(Alignment alignment)
        {
            var start = alignment.StartingStation;
            var end = alignment.EndingStation;
            var station = (start + end) * 0.5;

            double x = 0, y = 0;
            // Offset 0 places the point on the alignment itself, halfway between the start and end
            // stations.
            alignment.PointLocation(station, 0, ref x, ref y);
            return new Point3d(x, y, 0.0);
        }

        /// <summary>
        /// Produces the point the targets are measured from and a unit tangent at that point. The
        /// defaults are set before the try block, so a failure leaves the alignment midpoint and +X
        /// in place.
        /// </summary>
        private static void GetAlignmentReference(
            Alignment alignment,
            Autodesk.Civil.DatabaseServices.BaselineRegion region,
            out Point3d refPoint,
            out Vector3d tangent)
        {
            refPoint = GetAlignmentMidPoint(alignment);
            tangent = new Vector3d(1, 0, 0);

            try
            {
                var start = alignment.StartingStation;
                var end = alignment.EndingStation;
                var station = (start + end) * 0.5;
                if (region != null)
                {
                    var regionMin = Math.Min(region.StartStation, region.EndStation);
                    var regionMax = Math.Max(region.StartStation, region.EndStation);
                    // Example: a region from 400 back to 200 gives min 200 and max 400, so the
                    // station is 300 whichever way the stations run.
                    station = (regionMin + regionMax) * 0.5;
                }

                // The station is clamped to the alignment's range. The tangent sample is taken 1
                // unit ahead, or 1 unit behind when the station is at the end. Example: range
                // 0..500 with station 500 gives a sample at 499.
                station = Math.Max(start, Math.Min(end, station));
                // Clamping keeps both samples inside the range, so PointLocation is only asked for
                // stations on the alignment.
                var stationHalfDelta = Math.Max(start, Math.Min(end, station + 1.0));
                if (Math.Abs(stationHalfDelta - station) < 1e-6)
                    stationHalfDelta = Math.Max(start, Math.Min(end, station - 1.0));

                double xMid, yMid, xDelta, yDelta;
                xMid = yMid = xDelta = yDelta = 0;

                alignment.PointLocation(station, 0, ref xMid, ref yMid);
                alignment.PointLocation(stationHalfDelta, 0, ref xDelta, ref yDelta);

                refPoint = new Point3d(xMid, yMid, 0.0);
                var n = new Vector3d(xDelta - xMid, yDelta - yMid, 0.0);
                // A degenerate sample keeps the default +X tangent. GetCandidateSide does not use
                // the tangent anyway; side comes from the signed offset.
                if (n.Length > 1e-9)
                    tangent = n.GetNormal();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns -1 for left, +1 for right and 0 when the name gives no side. Matching ignores
        /// case. Examples: "Curb_R" gives +1, "Edge_L_01" gives -1, and "Median" gives 0.
        /// </summary>
        private static int GetSubassemblySideHint(string subassemblyName)
        {
            var name = (subassemblyName ?? string.Empty).Trim();
            if (name.Length == 0) return 0;

            // Left/Right are tested before the _L/_R suffixes. A name containing both "Left" and
            // "_R" is therefore treated as left.
            if (name.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0)
                return -1;
            if (name.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0)
                return +1;
            if (name.EndsWith("_L", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("_L_", StringComparison.OrdinalIgnoreCase) >= 0)
                return -1;
            if (name.EndsWith("_R", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("_R_", StringComparison.OrdinalIgnoreCase) >= 0)
                return +1;

            return 0;
        }

        /// <summary>
        /// Returns the sign of the candidate's offset from the alignment, or 0 when the offset is
        /// within 1e-6 or cannot be computed. The tangent argument is accepted but not read.
        /// </summary>
        private static int GetCandidateSide(Alignment alignment, TargetCandidate candidate, Point3d refPoint, Vector3d tangent)
        {
            try
            {
                // For curves this is the closest point to the reference point, so a long polyline
                // is judged by its nearest part rather than by its centre.
                var point = GetCandidateReferencePoint(candidate, refPoint);
                // StationOffset gives a signed offset. A point within 1e-6 of the alignment, or
                // one that throws, returns side 0 and never equals a nonzero side hint.
                double station = alignment.StartingStation;
                double offset = 0.0;
                alignment.StationOffset(point.X, point.Y, ref station, ref offset);

                // Signed offset: negative = one side, positive = the other.
                if (offset < -1e-6) return -1;
                if (offset > +1e-6) return +1;
            }
            catch
            {
            }

            // Fallback if offset cannot be resolved.
            return 0;
        }

        /// <summary>
        /// Opens the corridor for write, forces RebuildAutomatic on when that property exists, then
        /// calls the first parameterless rebuild-style method it finds. Only exceptions from the
        /// open or the rebuild call become warnings.
        /// </summary>
        private static void TryRebuildCorridor(Transaction tr, ObjectId corridorId, List<string> warnings)
        {
            if (!corridorId.IsValid) return;
            try
            {
                // A null corridor returns silently, without adding a warning.
                var corridor = tr.GetObject(corridorId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Corridor;
                if (corridor == null) return;

                try
                {
                    // RebuildAutomatic is forced on when present. This changes the corridor's
                    // setting beyond this request.
                    var autoRebuildProp = corridor.GetType().GetProperty("RebuildAutomatic");
                    if (autoRebuildProp != null && autoRebuildProp.CanWrite && autoRebuildProp.PropertyType == typeof(bool))
                        autoRebuildProp.SetValue(corridor, true, null);
                }
                catch
                {
                }

                // The first parameterless method found among Rebuild, RebuildCorridor and Update
                // is called. If none exists, nothing runs and no warning is given.
                var rebuildMethod = corridor.GetType().GetMethod("Rebuild", Type.EmptyTypes) ??
                                    corridor.GetType().GetMethod("RebuildCorridor", Type.EmptyTypes) ??
                                    corridor.GetType().GetMethod("Update", Type.EmptyTypes);
                rebuildMethod?.Invoke(corridor, null);
            }
            catch (Exception ex)
            {
                warnings.Add("Corridor rebuild attempt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the point used for the side test: the closest point on a curve, the centre of the
        /// extents otherwise, or refPoint itself. refPoint lies on the alignment, so that last
        /// fallback gives side 0.
        /// </summary>
        private static Point3d GetCandidateReferencePoint(TargetCandidate candidate, Point3d refPoint)
        {
            try
            {
                if (candidate.Entity is Curve curve)
                    return curve.GetClosestPointTo(refPoint, false);
            }
            catch { }

            try
            {
                var e = candidate.Entity.GeometricExtents;
                return new Point3d((e.MinPoint.X + e.MaxPoint.X) * 0.5,
                                   (e.MinPoint.Y + e.MaxPoint.Y) * 0.5,
                                   (e.MinPoint.Z + e.MaxPoint.Z) * 0.5);
            }
            catch { }

            return refPoint;
        }

        // ---- Finders ------------------------------

        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            // Scans all of model space on each call, comparing names with the exact class name
            // "AeccDbAlignment".
            using (var bt  = (BlockTable)      tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var msp = (BlockTableRecord) tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in msp)
                {
                    // Unlike the other finders, this one has no null check on ObjectClass. The
                    // first match ignoring case wins when names collide.
                    if (id.ObjectClass.Name != "AeccDbAlignment") continue;
                    var a = tr.GetObject(id, OpenMode.ForRead) as Alignment;
                    if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Finds a corridor by exact class name and case-insensitive name in model space, and
        /// returns ObjectId.Null when none matches.
        /// </summary>
        private static ObjectId FindCorridorByName(Transaction tr, Database db, string name)
        {
            using (var bt  = (BlockTable)      tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var msp = (BlockTableRecord) tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in msp)
                {
                    if (id.ObjectClass?.Name != "AeccDbCorridor") continue;
                    var c = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                    if (c != null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Only profiles attached to the given alignment are searched. Names are compared ignoring
        /// case and the first match wins.
        /// </summary>
        private static ObjectId FindProfileByName(Transaction tr, Alignment alignment, string profileName)
        {
            foreach (ObjectId pid in alignment.GetProfileIds())
            {
                var p = tr.GetObject(pid, OpenMode.ForRead) as Profile;
                if (p != null && string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    return pid;
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Uses the same Contains test on the class name as ListProfilesAndAssemblies, so a name
        /// listed there is found here.
        /// </summary>
        private static ObjectId FindAssemblyByName(Transaction tr, Database db, string assemblyName)
        {
            using (var bt  = (BlockTable)      tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (var msp = (BlockTableRecord) tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId id in msp)
                {
                    if (!(id.ObjectClass?.Name ?? "").Contains("AeccDbAssembly")) continue;
                    var a = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Assembly;
                    if (a != null && string.Equals(a.Name, assemblyName, StringComparison.OrdinalIgnoreCase))
                        return id;
                }
            }
            return ObjectId.Null;
        }
    }
}
