/*
 * Handles corridor_action requests against an open drawing. One entry method reads a PipeRequest,
 * switches on its corridorAction text, and each action method in this class returns its answer as
 * a JSON string built with Newtonsoft.Json, carrying success, errors and usually warnings.
 * Read-only actions list alignments, profiles, assemblies, corridor regions and their subassembly
 * targets, preview which drawing entities a target rule would pick, and audit layers for LINE or
 * ARC linework. Write actions build a corridor through CorridorBuilder, push target rules into
 * matching baseline regions through GetTargets and SetTargets found by reflection, and attempt a
 * rebuild. All work runs in the caller's transaction, and entity picking shares one path: collect
 * linework from model space and xref definitions, filter it by layer or name, then rank it by
 * distance to a point on the alignment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Assembly = Autodesk.Civil.DatabaseServices.Assembly;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace AlignmentExport
{
    /// <summary>
    /// Corridor discovery, creation, target resolution and target assignment for the corridor_action command.
    /// </summary>
    public static class CorridorActions
    {
        /// <summary>
        /// Entry point for every corridor action. The action text is trimmed and lower-cased before
        /// the switch, so ' Assign_Targets ' dispatches to assign_targets. An empty or null action
        /// returns an error object without reading the drawing. Three actions are handed to other
        /// classes, and the spellings rebuild_corridor and rebuild share one branch. Any unmatched
        /// text returns success=false with the list of accepted names.
        /// </summary>
        public static string ExecuteCorridorAction(Transaction tx, Database db, PipeRequest q)
        {
            string action = (q.CorridorAction ?? string.Empty).Trim().ToLowerInvariant();
            if (action.Length == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorAction is required." } });
            }

            switch (action)
            {
                case "list_alignments":
                    return AlignmentNameExporter.ListAlignmentNames(tx, db);
                case "list_profiles_and_assemblies":
                    return ListProfilesAndAssemblies(tx, db, q.AlignmentName);
                case "resolve_targets":
                    return ResolveTargets(tx, db, q.AlignmentName, q.TargetRules, q.StationAt);
                case "audit_target_geometry":
                    return AuditTargetGeometry(tx, db, q.AlignmentName, q.TargetRules, q.LayerNames, q.StationAt);
                case "create_corridor":
                    return CreateCorridor(tx, db, q);
                case "assign_targets":
                    return AssignTargets(tx, db, q);
                case "list_region_targets":
                    return ListRegionTargets(tx, db, q);
                case "list_corridor_regions":
                    return ListCorridorRegions(tx, db, q);
                case "diag_corridor_api":
                    return DiagnoseCorridorApi(db);
                case "rebuild_corridor":
                case "rebuild":
                    return ProfileTools.CorridorCommands.RebuildCorridor(tx, db, q);
                case "list_corridors":
                    return ProfileTools.CorridorCommands.ListCorridors(tx, db, q);
                default:
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        errors = new[]
                        {
                            "Unknown corridorAction '" + action + "'. Use: list_alignments | list_profiles_and_assemblies | "
                            + "resolve_targets | audit_target_geometry | create_corridor | rebuild_corridor | list_corridors | "
                            + "assign_targets | list_region_targets | list_corridor_regions | diag_corridor_api."
                        }
                    });
            }
        }

        /// <summary>
        /// Lists the profile names on one alignment and the assembly names found in model space.
        /// The two lookups sit in separate try blocks, so a failure in one still returns whatever
        /// the other collected. Each failure adds a warning, and any warning turns success to
        /// false.
        /// </summary>
        private static string ListProfilesAndAssemblies(Transaction tx, Database db, string alignmentName)
        {
            List<string> warnings = new List<string>();
            List<string> profiles = new List<string>();
            List<string> assemblies = new List<string>();
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });
            }

            // The trimmed name is matched against model-space alignments ignoring case, while
            // error messages echo the name exactly as it was passed.
            ObjectId aid = FindAlignmentByName(tx, db, alignmentName.Trim());
            if (!aid.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            }

            try
            {
                Alignment al = tx.GetObject(aid, OpenMode.ForRead) as Alignment;
                if (al != null)
                {
                    foreach (ObjectId pid in al.GetProfileIds())
                    {
                        Profile p = tx.GetObject(pid, OpenMode.ForRead) as Profile;
                        if (p != null) { profiles.Add(p.Name); }
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Profile listing failed: " + ex.Message);
            }

            try
            {
                using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId oid in ms)
                    {
                        // Assemblies are picked by object class name rather than by .NET type, so
                        // the cast below only runs on entries whose class name contains
                        // AeccDbAssembly; an entry whose cast yields null is skipped.
                        if ((oid.ObjectClass?.Name ?? "").Contains("AeccDbAssembly"))
                        {
                            Assembly a = tx.GetObject(oid, OpenMode.ForRead) as Assembly;
                            if (a != null) { assemblies.Add(a.Name); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Assembly listing failed: " + ex.Message);
            }

            // Names are de-duplicated ignoring case, keeping the first spelling seen, then sorted
            // with the default string comparer, so 'Prof A' and 'PROF A' collapse into one entry.
            profiles = profiles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p).ToList();
            assemblies = assemblies.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a).ToList();

            return JsonConvert.SerializeObject(new
            {
                success = warnings.Count == 0,
                alignmentName = alignmentName,
                profiles = profiles.ToArray(),
                assemblies = assemblies.ToArray(),
                warnings = warnings.ToArray()
            });
        }

        /// <summary>
        /// Creates or updates a corridor for one alignment, profile and assembly, then applies any
        /// target rules to its regions. Validation runs in order: alignment name, profile name,
        /// assembly name, then lookup of the alignment, the profile on that alignment and the
        /// assembly. The first failure returns early with a single error and nothing is built.
        /// </summary>
        private static string CreateCorridor(Transaction tx, Database db, PipeRequest q)
        {
            List<string> errors = new List<string>();
            if (string.IsNullOrWhiteSpace(q.AlignmentName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });
            }
            if (string.IsNullOrWhiteSpace(q.ProfileName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "profileName is required." } });
            }

            // Only assemblyNames[0] is read; further entries are ignored. A null array, an empty
            // array and a blank first entry all fail with the same message.
            string assemblyName = q.AssemblyNames != null && q.AssemblyNames.Length != 0 ? q.AssemblyNames[0] : null;
            if (string.IsNullOrWhiteSpace(assemblyName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "assemblyName is required (pass as assemblyNames[0])." } });
            }

            string alignmentName = q.AlignmentName.Trim();
            string profileName = q.ProfileName.Trim();
            // With no corridorName the name is built from the trimmed alignment name: alignment
            // 'Main' gives 'TT_CORR_Main'.
            string corridorName = string.IsNullOrWhiteSpace(q.CorridorName) ? "TT_CORR_" + alignmentName : q.CorridorName.Trim();

            ObjectId alignmentId = FindAlignmentByName(tx, db, alignmentName);
            if (!alignmentId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            }

            Alignment alignment = tx.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' could not be opened." } });
            }

            ObjectId profileId = FindProfileByName(tx, alignment, profileName);
            if (!profileId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Profile '" + profileName + "' not found on alignment '" + alignmentName + "'." } });
            }

            // The assembly is only checked for existence here; its id is not kept, and the builder
            // receives the assembly through the name set on the export group.
            if (!FindAssemblyByName(tx, db, assemblyName).IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Assembly '" + assemblyName + "' not found." } });
            }

            try
            {
                // These settings are passed to the assembly and corridor builders; on this path
                // the prefixes, layers and the reuse and update flags are fixed values, not taken
                // from the request.
                CorridorConfig config = new CorridorConfig
                {
                    AlignmentName = alignmentName,
                    ProfileName = profileName,
                    CorridorName = corridorName,
                    ReuseAssemblies = true,
                    UpdateExistingCorridor = true,
                    AssemblyPrefix = "TT_ASSM_",
                    AssemblyLayer = "C-ROAD-ASSM",
                    CorridorLayer = "C-ROAD-CORR"
                };
                // A new ObjectIdCache is created for every call, so nothing in it carries over
                // between create_corridor requests.
                ObjectIdCache cache = new ObjectIdCache();
                AssemblyBuilder assemblyBuilder = new AssemblyBuilder(tx, db, cache, config);
                CorridorBuilder builder = new CorridorBuilder(tx, db, config, assemblyBuilder);
                // One manual region spanning the alignment is requested, inset by 0.001 at each
                // end: an alignment running from station 0 to 1000 gives a region from 0.001 to
                // 999.999.
                ExportGroup group = new ExportGroup
                {
                    StartStation = alignment.StartingStation + 0.001,
                    EndStation = alignment.EndingStation - 0.001,
                    RegionMode = "MANUAL",
                    TargetMode = "MANUAL",
                    FrequencyMode = "MANUAL",
                    AssemblyName = assemblyName,
                    RegionCount = 1
                };

                // Target rules run against the corridor id BuildCorridor returns, with the same
                // baseline, region, index and station filters as assign_targets. With no rules the
                // apply step returns zero counts and empty lists. No rebuild is forced afterwards
                // on this path, unlike AssignTargets.
                ObjectId corridorId = builder.BuildCorridor(new[] { group }, alignmentId, profileId);
                var applyResult = ApplyTargetRulesToRegions(tx, db, corridorId, alignmentId, q.TargetRules, q.BaselineName, q.RegionName, q.RegionNames, q.RegionIndex, q.StationStart, q.StationEnd);

                // success is true whenever building returns without throwing. Builder problems
                // appear in builderErrors and rule problems in warnings, while errors stays empty
                // on this path. Any exception instead yields success=false with only the exception
                // message.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    alignmentName = alignmentName,
                    profileName = profileName,
                    assemblyName = assemblyName,
                    corridorName = corridorName,
                    corridorHandle = corridorId.Handle.ToString(),
                    builderErrors = builder.Errors().ToArray(),
                    createdRegions = builder.CreatedRegions().ToArray(),
                    mergedRegions = builder.MergedRegions().ToArray(),
                    regionsUpdated = applyResult.regionsUpdated,
                    regionsMatched = applyResult.regionsMatched,
                    targets = applyResult.results.ToArray(),
                    audit = applyResult.audit.ToArray(),
                    warnings = applyResult.warnings.ToArray(),
                    errors = errors.ToArray()
                });
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    alignmentName = alignmentName,
                    profileName = profileName,
                    assemblyName = assemblyName,
                    corridorName = corridorName,
                    errors = new[] { ex.Message }
                });
            }
        }

        /// <summary>
        /// Reports through reflection which corridor, baseline and baseline-region members the
        /// loaded Civil 3D API exposes, for troubleshooting target assignment. It only reads:
        /// static Corridor.Create overloads, corridor-named properties of the CivilDocument with
        /// their Add and Create methods, then region and target members of Baseline and
        /// BaselineRegion, first by declared type and then on live objects from the first corridor
        /// in model space.
        /// </summary>
        private static string DiagnoseCorridorApi(Database db)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                result["corridorApiDisabledAtCompileTime"] = false;
                // Public static methods named exactly Create are listed by their signature text,
                // so the reply shows each creation overload the loaded assembly offers.
                var methods = typeof(Corridor).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
                    .Select(m => m.ToString())
                    .ToArray();
                result["corridorCreateMethods"] = methods;

                // A null CivilDocument ends the report early with success=false, but the Create
                // overload list gathered above is still included.
                CivilDocument doc = CivilDocument.GetCivilDocument(db);
                if (doc == null)
                {
                    result["success"] = false;
                    result["errors"] = new[] { "CivilDocument is null." };
                    return JsonConvert.SerializeObject(result);
                }

                var docType = doc.GetType();
                result["civilDocumentType"] = docType.FullName;
                var corridorProps = docType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Where(p => p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();
                result["civilDocumentCorridorProperties"] = corridorProps;

                var collectionMembers = new List<object>();
                foreach (var p in docType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (p.GetIndexParameters().Length != 0) { continue; }
                    if (p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) < 0) { continue; }

                    object value = null;
                    // A property getter that throws is treated like a null value and skipped, so
                    // one failing property does not abort the report.
                    try { value = p.GetValue(doc, null); } catch { }
                    if (value == null) { continue; }

                    var methodSet = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal)
                            || string.Equals(m.Name, "Create", StringComparison.Ordinal))
                        .Select(m => m.ToString())
                        .ToArray();
                    collectionMembers.Add(new
                    {
                        propertyName = p.Name,
                        propertyType = value.GetType().FullName,
                        createMethods = methodSet
                    });
                }
                result["civilDocumentCorridorCollectionCreateMethods"] = collectionMembers.ToArray();

                // Baseline region APIs (for setting targets)
                Type baselineType = typeof(Baseline);
                // Members are matched by substring ignoring case, so names such as AddRegion or
                // BaselineRegions both appear; the Target members listed for BaselineRegion
                // include the GetTargets and SetTargets that assign_targets looks up by name.
                result["baselineRegionMethods"] = baselineType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0
                        || m.Name.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(m => m.ToString())
                    .ToArray();
                result["baselineRegionProperties"] = baselineType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();

                Type regionType = typeof(BaselineRegion);
                result["baselineRegionTargetMethods"] = regionType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(m => m.ToString())
                    .ToArray();
                result["baselineRegionTargetProperties"] = regionType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                    .ToArray();

                // The runtime sample opens objects through the active document's top transaction
                // instead of the tx argument. Any failure in this block, including no active
                // document or no open transaction, is swallowed, leaving the runtime keys out
                // while success is still reported as true.
                try
                {
                    List<Corridor> corridors = new List<Corridor>();
                    using (BlockTable bt = (BlockTable)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.TopTransaction.GetObject(db.BlockTableId, OpenMode.ForRead))
                    using (BlockTableRecord ms = (BlockTableRecord)Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.TopTransaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        foreach (ObjectId oid in ms)
                        {
                            if (oid.ObjectClass?.Name != "AeccDbCorridor") { continue; }
                            Corridor corridor = (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.TopTransaction.GetObject(oid, OpenMode.ForRead)) as Corridor;
                            if (corridor != null) { corridors.Add(corridor); }
                        }
                    }

                    // Only the first corridor found and its first baseline are sampled; with no
                    // corridor or no baselines the runtime keys are absent from the reply.
                    Corridor first = corridors.FirstOrDefault();
                    if (first != null && first.Baselines != null && first.Baselines.Count > 0)
                    {
                        Baseline baseline = first.Baselines[0];
                        var runtimeBaselineMembers = baseline.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                            .ToArray();
                        var runtimeList = new List<object>();
                        foreach (PropertyInfo p in runtimeBaselineMembers)
                        {
                            object val = null;
                            try { val = p.GetValue(baseline, null); } catch { }
                            runtimeList.Add(new
                            {
                                propertyName = p.Name,
                                propertyType = p.PropertyType.FullName,
                                valueType = val?.GetType().FullName,
                                valueMethods = val == null
                                    ? Array.Empty<string>()
                                    : val.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                        .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal)
                                            || string.Equals(m.Name, "Create", StringComparison.Ordinal)
                                            || m.Name.IndexOf("Region", StringComparison.OrdinalIgnoreCase) >= 0)
                                        .Select(m => m.ToString())
                                        .ToArray()
                            });
                        }
                        result["runtimeBaselineRegionCollections"] = runtimeList.ToArray();

                        // Sample the actual runtime BaselineRegion object for SetTargets usage.
                        try
                        {
                            // GetType on a live region returns its runtime type, which can be a
                            // subclass of the declared BaselineRegion, so its Target members are
                            // listed separately from the static ones above.
                            BaselineRegion sampleRegion = baseline.BaselineRegions != null && baseline.BaselineRegions.Count > 0
                                ? baseline.BaselineRegions[0]
                                : null;
                            if (sampleRegion != null)
                            {
                                Type runtimeRegionType = sampleRegion.GetType();
                                result["runtimeBaselineRegionType"] = runtimeRegionType.FullName;
                                result["runtimeBaselineRegionTargetMethods"] = runtimeRegionType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                    .Where(m => m.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                                    .Select(m => m.ToString())
                                    .ToArray();
                                result["runtimeBaselineRegionTargetProperties"] = runtimeRegionType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                    .Where(p => p.Name.IndexOf("Target", StringComparison.OrdinalIgnoreCase) >= 0)
                                    .Select(p => p.Name + ":" + p.PropertyType.FullName)
                                    .ToArray();
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                result["success"] = true;
                result["errors"] = Array.Empty<string>();
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { ex.Message } });
            }
        }

        // ---------------------------
        // Target resolution
        // ---------------------------

        private static string ResolveTargets(
            Transaction tx,
            Database db,
            string alignmentName,
            JArray targetRules,
            double? previewStation = null)
        {
            // Previews, without changing anything, which entities each target rule would pick, and
            // flags LINE/ARC conflicts. Both alignmentName and a non-empty targetRules array are
            // required. Rule fields default to domain horizontal, objectType polyline and mode
            // nearest_layer. Any warning raised while resolving candidates makes success false,
            // though every row is still returned.
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required for resolve_targets." } });
            }
            if (targetRules == null || targetRules.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "targetRules is required for resolve_targets." } });
            }

            ObjectId aid = FindAlignmentByName(tx, db, alignmentName.Trim());
            if (!aid.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            }

            Alignment alignment = tx.GetObject(aid, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' could not be opened." } });
            }

            List<object> rows = new List<object>();
            List<string> warnings = new List<string>();
            List<object> selections = new List<object>();

            // All distances are measured to one reference point: the alignment midpoint at zero
            // offset, or the point AlignmentPointLocator returns for previewStation. If locating
            // the preview station throws, the midpoint is kept without a warning.
            Point3d alignmentRef = GetAlignmentReferencePoint(alignment);
            if (previewStation.HasValue)
            {
                try { alignmentRef = AlignmentPointLocator.LocatePoint(alignment, previewStation.Value, 0.0); } catch { }
            }
            foreach (JToken token in targetRules)
            {
                JObject ruleObj = token as JObject;
                // Entries in targetRules that are not JSON objects are skipped without a row or a
                // warning.
                if (ruleObj == null) { continue; }

                string component = ruleObj["component"]?.Value<string>() ?? "unknown";
                string domain = (ruleObj["domain"]?.Value<string>() ?? "horizontal").Trim().ToLowerInvariant();
                string objectType = (ruleObj["objectType"]?.Value<string>() ?? "polyline").Trim().ToLowerInvariant();
                string mode = (ruleObj["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                string value = ruleObj["value"]?.Value<string>() ?? string.Empty;

                List<object> candidates = ResolveTargetCandidates(tx, db, alignmentRef, objectType, mode, value, warnings, ruleObj);

                // The candidate count is passed on, so a selections entry appears only for a
                // polyline nearest_layer rule that found no polyline on its layer while LINE or
                // ARC entities exist there.
                object selected = DetectLineConflict(tx, db, alignmentRef, objectType, mode, value, ruleObj, candidates.Count);
                if (selected != null)
                {
                    selections.Add(new
                    {
                        component = component,
                        domain = domain,
                        objectType = objectType,
                        mode = mode,
                        value = value,
                        selected = selected
                    });
                }

                rows.Add(new
                {
                    component = component,
                    domain = domain,
                    objectType = objectType,
                    mode = mode,
                    value = value,
                    candidates = candidates.ToArray()
                });
            }

            return JsonConvert.SerializeObject(new
            {
                success = warnings.Count == 0,
                alignmentName = alignmentName,
                results = rows.ToArray(),
                selections = selections.ToArray(),
                warnings = warnings.ToArray()
            });
        }

        /// <summary>
        /// Checks layers for LINE or ARC linework that a polyline target would not pick. Layers
        /// come from layerNames plus the value of each nearest_layer polyline rule, merged ignoring
        /// case, so 'EP' and 'ep' count once. With neither source the call fails before the
        /// alignment is opened. Nothing in the drawing is changed.
        /// </summary>
        private static string AuditTargetGeometry(
            Transaction tx,
            Database db,
            string alignmentName,
            JArray ruleGroups,
            string[] layerNames,
            double? previewStation)
        {
            if (string.IsNullOrWhiteSpace(alignmentName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "alignmentName is required." } });
            }

            HashSet<string> candidateLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (layerNames != null)
            {
                foreach (string layer in layerNames)
                {
                    if (!string.IsNullOrWhiteSpace(layer)) { candidateLayers.Add(layer.Trim()); }
                }
            }

            if (ruleGroups != null)
            {
                foreach (JObject rule in ruleGroups.OfType<JObject>())
                {
                    string mode = (rule["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                    string objectType = (rule["objectType"]?.Value<string>() ?? "polyline").Trim().ToLowerInvariant();
                    string value = rule["value"]?.Value<string>() ?? string.Empty;

                    if (mode == "nearest_layer" && objectType == "polyline" && !string.IsNullOrWhiteSpace(value))
                    {
                        candidateLayers.Add(value.Trim());
                    }
                }
            }

            if (candidateLayers.Count == 0)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Provide layerNames and/or targetRules with nearest_layer polyline rules." } });
            }

            ObjectId aid = FindAlignmentByName(tx, db, alignmentName.Trim());
            if (!aid.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment '" + alignmentName + "' not found." } });
            }

            Alignment alignment = tx.GetObject(aid, OpenMode.ForRead) as Alignment;
            if (alignment == null)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Alignment could not be opened." } });
            }

            Point3d alignmentRef = GetAlignmentReferencePoint(alignment);
            if (previewStation.HasValue)
            {
                try { alignmentRef = AlignmentPointLocator.LocatePoint(alignment, previewStation.Value, 0.0); } catch { }
            }
            List<object> conflicts = new List<object>();
            // Passing -1 as the candidate count switches DetectLineConflict to its distance test,
            // and a null rule means xrefs are searched with no xref name filter. Layers are
            // checked in case-insensitive name order, so conflicts come out in that order.
            foreach (string layer in candidateLayers.OrderBy(l => l, StringComparer.OrdinalIgnoreCase))
            {
                object item = DetectLineConflict(tx, db, alignmentRef, "polyline", "nearest_layer", layer, null, -1);
                if (item != null)
                {
                    conflicts.Add(item);
                }
            }

            // Each checked layer yields at most one conflict item, so the count in the message is
            // the number of layers with a reported conflict.
            string recommendation = conflicts.Count != 0
                ? conflicts.Count.ToString() + " layer(s) have LINE/ARC linework that corridor polyline targets will skip — convert to PLINE or join."
                : "No LINE/ARC-only target conflicts detected on checked layers.";

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "audit_target_geometry",
                alignmentName = alignmentName,
                previewStation = previewStation,
                alignmentReference = new { x = alignmentRef.X, y = alignmentRef.Y },
                checkedLayers = candidateLayers.OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToArray(),
                conflictCount = conflicts.Count,
                conflicts = conflicts.ToArray(),
                recommendation = recommendation
            });
        }

        // ---------------------------
        // Region target assignment
        // ---------------------------

        private static string AssignTargets(Transaction tx, Database db, PipeRequest q)
        {
            // Applies target rules to regions of an existing corridor found by name in model
            // space, then attempts a rebuild. success stays true even when rules matched nothing
            // or failed; those outcomes appear only in warnings.
            if (string.IsNullOrWhiteSpace(q.CorridorName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for assign_targets." } });
            }

            ObjectId corridorId = FindCorridorByName(tx, db, q.CorridorName.Trim());
            if (!corridorId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + q.CorridorName + "' not found." } });
            }

            // ResolveCorridorAlignmentId returns ObjectId.Null for a null corridor, so the
            // combined check below covers both an unopenable corridor and one with no readable
            // alignment.
            Corridor corridor = tx.GetObject(corridorId, OpenMode.ForRead) as Corridor;
            ObjectId alignmentId = ResolveCorridorAlignmentId(corridor);
            if (corridor == null || !alignmentId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor/alignment context." } });
            }

            // regionsUpdated in the reply is the sum of per-target assignments, not a count of
            // regions: one region where three targets were set adds three.
            var applyResult = ApplyTargetRulesToRegions(tx, db, corridorId, alignmentId, q.TargetRules, q.BaselineName, q.RegionName, q.RegionNames, q.RegionIndex, q.StationStart, q.StationEnd);
            // The rebuild is attempted even when no rule applied, and its failure only adds a
            // warning to the same list.
            ForceCorridorRebuildForTargetState(tx, corridorId, applyResult.warnings);

            return JsonConvert.SerializeObject(new
            {
                success = true,
                corridorName = q.CorridorName,
                corridorHandle = corridorId.Handle.ToString(),
                regionsUpdated = applyResult.regionsUpdated,
                regionsMatched = applyResult.regionsMatched,
                targets = applyResult.results.ToArray(),
                audit = applyResult.audit.ToArray(),
                warnings = applyResult.warnings.ToArray(),
                errors = Array.Empty<string>()
            });
        }

        /// <summary>
        /// Lists the current target assignments of matching regions without changing them. Baseline
        /// and region name filters are case-insensitive substrings, regionNames must equal a region
        /// name exactly while ignoring case, and regionIndex and the station range narrow the set
        /// further, all through RegionMatches.
        /// </summary>
        private static string ListRegionTargets(Transaction tx, Database db, PipeRequest q)
        {
            if (string.IsNullOrWhiteSpace(q.CorridorName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for list_region_targets." } });
            }

            ObjectId corridorId = FindCorridorByName(tx, db, q.CorridorName.Trim());
            if (!corridorId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + q.CorridorName + "' not found." } });
            }

            List<string> warnings = new List<string>();
            List<object> rows = new List<object>();
            try
            {
                Corridor corridor = tx.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                if (corridor == null || corridor.Baselines == null)
                {
                    return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor baselines." } });
                }

                string baselineFilter = (q.BaselineName ?? string.Empty).Trim();
                string regionFilter = (q.RegionName ?? string.Empty).Trim();
                var componentFilter = new HashSet<string>((q.RegionNames ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                foreach (Baseline baseline in corridor.Baselines)
                {
                    if (baseline == null) { continue; }
                    string baselineName = GetNameProperty(baseline);
                    if (baselineFilter.Length > 0 && baselineName.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (baseline.BaselineRegions == null) { continue; }
                    for (int regionIndex = 0; regionIndex < baseline.BaselineRegions.Count; regionIndex++)
                    {
                        BaselineRegion region = baseline.BaselineRegions[regionIndex];
                        if (!RegionMatches(region, regionIndex, regionFilter, componentFilter, q.RegionIndex, q.StationStart, q.StationEnd))
                        {
                            continue;
                        }

                        // GetTargets is looked up by reflection with no parameters; a region type
                        // without it is reported in warnings and skipped rather than failing the
                        // whole listing.
                        MethodInfo getTargets = region.GetType().GetMethod("GetTargets", Type.EmptyTypes);
                        if (getTargets == null)
                        {
                            warnings.Add("Region does not expose GetTargets(): " + GetNameProperty(region));
                            continue;
                        }

                        SubassemblyTargetInfoCollection infos = getTargets.Invoke(region, null) as SubassemblyTargetInfoCollection;
                        if (infos == null)
                        {
                            warnings.Add("GetTargets returned null on region: " + GetNameProperty(region));
                            continue;
                        }

                        foreach (SubassemblyTargetInfo info in infos)
                        {
                            if (info == null) { continue; }
                            // Each target becomes one row. The component is the first non-blank of
                            // three subassembly name properties and objectType the first non-blank
                            // of TargetType or TypeName, each read by reflection and empty when
                            // the property is absent.
                            rows.Add(new
                            {
                                baseline = baselineName,
                                regionIndex = regionIndex,
                                region = GetNameProperty(region),
                                startStation = region.StartStation,
                                endStation = region.EndStation,
                                targetName = info.DisplayName ?? string.Empty,
                                component = GetFirstNonEmpty(new[]
                                {
                                    GetStringProperty(info, "SubassemblyName"),
                                    GetStringProperty(info, "SubassemblyDisplayName"),
                                    GetStringProperty(info, "OwningSubassemblyName")
                                }),
                                objectType = GetFirstNonEmpty(new[]
                                {
                                    GetStringProperty(info, "TargetType"),
                                    GetStringProperty(info, "TypeName")
                                }),
                                targetIds = GetTargetIdsForDisplay(info)
                            });
                        }
                    }
                }

                // regionsMatched here counts target rows, one per target, so a region with four
                // targets adds four and a region with none adds nothing.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    corridorName = q.CorridorName,
                    corridorHandle = corridorId.Handle.ToString(),
                    regionsMatched = rows.Count,
                    targets = rows.ToArray(),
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
        /// Lists matching regions with their assembly and current targets, one entry per region
        /// even when it has no targets. Filtering follows the same rules as list_region_targets.
        /// </summary>
        private static string ListCorridorRegions(Transaction tx, Database db, PipeRequest q)
        {
            if (string.IsNullOrWhiteSpace(q.CorridorName))
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "corridorName is required for list_corridor_regions." } });
            }

            ObjectId corridorId = FindCorridorByName(tx, db, q.CorridorName.Trim());
            if (!corridorId.IsValid)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Corridor '" + q.CorridorName + "' not found." } });
            }

            try
            {
                Corridor corridor = tx.GetObject(corridorId, OpenMode.ForRead) as Corridor;
                if (corridor == null || corridor.Baselines == null)
                {
                    return JsonConvert.SerializeObject(new { success = false, errors = new[] { "Could not open corridor baselines." } });
                }

                string baselineFilter = (q.BaselineName ?? string.Empty).Trim();
                string regionFilter = (q.RegionName ?? string.Empty).Trim();
                var componentFilter = new HashSet<string>((q.RegionNames ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                var regions = new List<object>();
                var warnings = new List<string>();

                foreach (Baseline baseline in corridor.Baselines)
                {
                    if (baseline == null) { continue; }
                    string baselineName = GetNameProperty(baseline);
                    if (baselineFilter.Length > 0 && baselineName.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (baseline.BaselineRegions == null) { continue; }
                    for (int regionIndex = 0; regionIndex < baseline.BaselineRegions.Count; regionIndex++)
                    {
                        BaselineRegion region = baseline.BaselineRegions[regionIndex];
                        if (!RegionMatches(region, regionIndex, regionFilter, componentFilter, q.RegionIndex, q.StationStart, q.StationEnd))
                        {
                            continue;
                        }

                        // The assembly id is read by reflection from AssemblyId, then
                        // AppliedAssemblyId; when neither gives a valid id, the handle and the
                        // name are empty strings.
                        ObjectId assemblyId = GetRegionAssemblyId(region);
                        string assemblyName = GetAssemblyNameFromId(tx, assemblyId);
                        regions.Add(new
                        {
                            baseline = baselineName,
                            regionIndex = regionIndex,
                            regionName = GetNameProperty(region),
                            startStation = region.StartStation,
                            endStation = region.EndStation,
                            assemblyHandle = assemblyId.IsValid ? assemblyId.Handle.ToString() : string.Empty,
                            assemblyName = assemblyName,
                            targets = GetTargetsFromRegion(region, baselineName, regionIndex).ToArray()
                        });
                    }
                }

                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    corridorName = q.CorridorName,
                    corridorHandle = corridorId.Handle.ToString(),
                    regionCount = regions.Count,
                    regions = regions.ToArray(),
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
        /// Finds the alignment a corridor is built on, first from an AlignmentId property on the
        /// corridor, then from the same property on its first baseline. Both reads go through
        /// reflection and must yield a valid ObjectId; an exception or an invalid id falls through
        /// to the next source and finally to ObjectId.Null.
        /// </summary>
        private static ObjectId ResolveCorridorAlignmentId(Corridor corridor)
        {
            if (corridor == null)
            {
                return ObjectId.Null;
            }

            try
            {
                PropertyInfo p = corridor.GetType().GetProperty("AlignmentId");
                if (p != null && p.PropertyType == typeof(ObjectId))
                {
                    object v = p.GetValue(corridor, null);
                    if (v is ObjectId) { ObjectId id = (ObjectId)v; if (id.IsValid) { return id; } }
                }
            }
            catch { }

            try
            {
                if (corridor.Baselines != null && corridor.Baselines.Count > 0)
                {
                    Baseline baseline = corridor.Baselines[0];
                    PropertyInfo p = baseline.GetType().GetProperty("AlignmentId");
                    if (p != null && p.PropertyType == typeof(ObjectId))
                    {
                        object v = p.GetValue(baseline, null);
                        if (v is ObjectId) { ObjectId id = (ObjectId)v; if (id.IsValid) { return id; } }
                    }
                }
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Walks every baseline and region of the corridor and applies the rules to each region
        /// RegionMatches accepts. Returns the target assignments made, the regions matched,
        /// warnings, target rows read before changes, and audit rows. No rules, an invalid id, an
        /// unopenable corridor or no baselines each return zero counts, the last three with a
        /// warning. An exception part way through also returns zero counts, with its message in
        /// warnings.
        /// </summary>
        private static (int regionsUpdated, int regionsMatched, List<string> warnings, List<object> results, List<object> audit) ApplyTargetRulesToRegions(
            Transaction tx,
            Database db,
            ObjectId cid,
            ObjectId aid,
            JArray targetRules,
            string baselineName,
            string regionName,
            string[] componentFilter,
            int? regionIndex,
            double? startStationFrom,
            double? endStationTo)
        {
            var warnings = new List<string>();
            var resultRows = new List<object>();
            var audits = new List<object>();
            if (targetRules == null || targetRules.Count == 0)
            {
                return (0, 0, warnings, resultRows, audits);
            }

            if (!cid.IsValid)
            {
                warnings.Add("Invalid corridor id for target application.");
                return (0, 0, warnings, resultRows, audits);
            }

            try
            {
                // Opened for write so that setting targets on its regions can change the corridor;
                // the caller's transaction must allow this.
                Corridor corridor = tx.GetObject(cid, OpenMode.ForWrite) as Corridor;
                if (corridor == null)
                {
                    warnings.Add("Corridor could not be opened for write.");
                    return (0, 0, warnings, resultRows, audits);
                }

                if (corridor.Baselines == null || corridor.Baselines.Count == 0)
                {
                    warnings.Add("Corridor has no baselines.");
                    return (0, 0, warnings, resultRows, audits);
                }

                int modifiedRegions = 0;
                int matchedRegions = 0;

                string baselineFilter = (baselineName ?? string.Empty).Trim();
                string regionFilter = (regionName ?? string.Empty).Trim();
                // Blank entries are dropped from the region-name set and comparison ignores case;
                // an empty set disables that filter.
                var componentSet = new HashSet<string>((componentFilter ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

                foreach (Baseline baseline in corridor.Baselines)
                {
                    if (baseline == null) { continue; }

                    string currentBaselineName = GetNameProperty(baseline);
                    if (baselineFilter.Length > 0 && currentBaselineName.IndexOf(baselineFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (baseline.BaselineRegions == null || baseline.BaselineRegions.Count == 0) { continue; }

                    for (int i = 0; i < baseline.BaselineRegions.Count; i++)
                    {
                        BaselineRegion region = baseline.BaselineRegions[i];
                        if (!RegionMatches(region, i, regionFilter, componentSet, regionIndex, startStationFrom, endStationTo))
                        {
                            continue;
                        }

                        matchedRegions++;
                        // Current targets are captured before the rules run, so the results rows
                        // show each region's targets as they were before this call.
                        resultRows.AddRange(GetTargetsFromRegion(region, currentBaselineName, i));
                        var pair = ApplyTargetRulesToRegion(region, tx, db, aid, targetRules, warnings, currentBaselineName, i);
                        modifiedRegions += pair.Item1;
                        audits.AddRange(pair.Item2);
                    }
                }

                return (modifiedRegions, matchedRegions, warnings, resultRows, audits);
            }
            catch (Exception ex)
            {
                warnings.Add("Target application failed: " + ex.Message);
                return (0, 0, warnings, resultRows, audits);
            }
        }

        /// <summary>
        /// Applies every rule to one region's target collection and writes the collection back
        /// once. GetTargets and SetTargets are found by reflection; if either is missing or
        /// GetTargets returns null, nothing changes and a warning explains why. Returns the number
        /// of targets assigned and one audit row per assignment.
        /// </summary>
        private static ValueTuple<int, List<object>> ApplyTargetRulesToRegion(
            BaselineRegion region,
            Transaction tx,
            Database db,
            ObjectId alignmentId,
            JArray targetRules,
            List<string> warnings,
            string baselineName,
            int regionIndex)
        {
            var audits = new List<object>();
            if (region == null) { return (0, audits); }

            MethodInfo getTargets = region.GetType().GetMethod("GetTargets", Type.EmptyTypes);
            MethodInfo setTargets = region.GetType().GetMethod("SetTargets", new[] { typeof(SubassemblyTargetInfoCollection) });
            if (getTargets == null || setTargets == null)
            {
                warnings.Add("BaselineRegion target API unavailable (GetTargets/SetTargets).");
                return (0, audits);
            }

            SubassemblyTargetInfoCollection info = getTargets.Invoke(region, null) as SubassemblyTargetInfoCollection;
            if (info == null)
            {
                warnings.Add("GetTargets returned null.");
                return (0, audits);
            }

            // The display names are kept only to list what was available when a rule matches no
            // target.
            List<string> availableNames = new List<string>();
            foreach (SubassemblyTargetInfo item in info)
            {
                if (item == null) { continue; }
                availableNames.Add(item.DisplayName ?? string.Empty);
            }

            int applied = 0;
            foreach (JObject rule in targetRules.OfType<JObject>())
            {
                string component = (rule["component"]?.Value<string>() ?? string.Empty).Trim();
                string targetParam = (rule["targetParam"]?.Value<string>() ?? string.Empty).Trim();
                string subassemblyMatch = (rule["subassemblyMatch"]?.Value<string>() ?? string.Empty).Trim();
                string domain = (rule["domain"]?.Value<string>() ?? string.Empty).Trim().ToLowerInvariant();
                string rawObjectType = (rule["objectType"]?.Value<string>() ?? "polyline").Trim().ToLowerInvariant();
                string mode = (rule["mode"]?.Value<string>() ?? "nearest_layer").Trim().ToLowerInvariant();
                string value = (rule["value"]?.Value<string>() ?? string.Empty).Trim();
                string xrefBlockName = (rule["xrefBlockName"]?.Value<string>() ?? string.Empty).Trim();
                // includeXrefs defaults to true when absent or null. The modes clear and
                // clear_targets assign an empty id collection instead of resolving entities.
                bool includeXrefs = rule["includeXrefs"]?.Value<bool?>() ?? true;
                bool isClear = mode == "clear" || mode == "clear_targets";

                // A rule needs a component or a targetParam; with both empty the name tests below
                // would all be skipped and the rule could match every target.
                if (component.Length == 0 && targetParam.Length == 0)
                {
                    warnings.Add("Skipped rule with empty component/targetParam.");
                    continue;
                }

                bool matched = false;
                // Every target in the region is tested, so one rule can set several targets. Any
                // failing test skips the target: targetParam must appear in the display name;
                // without targetParam, component must appear there; a domain must also appear
                // there; subassemblyMatch must occur as a token in the subassembly name; component
                // must match that name. For example targetParam 'Width' with component 'Shoulder'
                // needs 'Width' in the display name and 'Shoulder' in the subassembly name.
                foreach (SubassemblyTargetInfo target in info)
                {
                    if (target == null) { continue; }
                    string targetName = target.DisplayName ?? string.Empty;
                    string candidateMatch = GetFirstNonEmpty(new[]
                    {
                        GetStringProperty(target, "SubassemblyName"),
                        GetStringProperty(target, "SubassemblyDisplayName"),
                        GetStringProperty(target, "OwningSubassemblyName")
                    });

                    if (targetParam.Length > 0 && targetName.IndexOf(targetParam, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (targetParam.Length == 0 && component.Length > 0 && targetName.IndexOf(component, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (domain.Length > 0 && targetName.IndexOf(domain, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    if (subassemblyMatch.Length > 0 && !ContainsToken(candidateMatch, subassemblyMatch))
                    {
                        continue;
                    }

                    if (component.Length > 0 && !ComponentMatchesName(component, candidateMatch))
                    {
                        continue;
                    }

                    // The subassembly name, not the rule component, is handed to the resolver, so
                    // its Left or Right wording decides which side of the alignment is searched. A
                    // non-clear rule that resolves no entities leaves the target untouched and
                    // does not count as matched.
                    ObjectIdCollection ids = isClear ? new ObjectIdCollection() : ResolveCorridorTargetIds(tx, db, alignmentId, region, candidateMatch, rawObjectType, mode, value, xrefBlockName, includeXrefs, warnings);
                    if (!isClear && (ids == null || ids.Count == 0))
                    {
                        continue;
                    }

                    try
                    {
                        // Setting TargetIds changes the item in the collection read above; it
                        // reaches the region only through the SetTargets call after all rules. An
                        // exception here is swallowed, so that target counts as neither applied
                        // nor matched.
                        target.TargetIds = ids;
                        applied++;
                        matched = true;
                        audits.Add(new
                        {
                            baseline = baselineName,
                            regionIndex = regionIndex,
                            region = GetNameProperty(region),
                            startStation = region.StartStation,
                            endStation = region.EndStation,
                            component = candidateMatch,
                            targetName = targetName,
                            targetParam = targetParam.Length > 0 ? targetParam : component,
                            resolvedHandles = ids.Cast<ObjectId>().Select(x => x.Handle.ToString()).ToArray()
                        });
                    }
                    catch { }
                }

                // The warning lists each distinct non-blank display name once, ignoring case, so
                // the caller can see which names a targetParam could match.
                if (!matched)
                {
                    warnings.Add("No matching target parameter found for '" + (targetParam.Length > 0 ? targetParam : component) + "'. Available: " + string.Join(", ", availableNames.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)));
                }
            }

            // SetTargets is invoked once with the whole collection after every rule has changed
            // its items, whether or not any rule applied. A failure here is only a warning, and
            // the returned count still includes the assignments made above.
            try { setTargets.Invoke(region, new object[] { info }); }
            catch (Exception ex) { warnings.Add("SetTargets failed: " + ex.Message); }

            return (applied, audits);
        }

        /// <summary>
        /// Reads one region's targets into display rows with baseline, region index, stations,
        /// subassembly name, target name and target handles. Any failure, including a missing
        /// GetTargets, returns the rows gathered so far, possibly none.
        /// </summary>
        private static List<object> GetTargetsFromRegion(
            BaselineRegion region,
            string baselineName,
            int regionIndex)
        {
            var outItems = new List<object>();
            if (region == null) { return outItems; }

            try
            {
                MethodInfo getTargets = region.GetType().GetMethod("GetTargets", Type.EmptyTypes);
                SubassemblyTargetInfoCollection infos = getTargets?.Invoke(region, null) as SubassemblyTargetInfoCollection;
                if (infos == null) { return outItems; }

                foreach (SubassemblyTargetInfo info in infos)
                {
                    if (info == null) { continue; }

                    outItems.Add(new
                    {
                        baseline = baselineName,
                        regionIndex = regionIndex,
                        region = GetNameProperty(region),
                        startStation = region.StartStation,
                        endStation = region.EndStation,
                        componentName = GetFirstNonEmpty(new[]
                        {
                            GetStringProperty(info, "SubassemblyName"),
                            GetStringProperty(info, "SubassemblyDisplayName"),
                            GetStringProperty(info, "OwningSubassemblyName")
                        }),
                        targetName = info.DisplayName ?? string.Empty,
                        targetHandles = GetTargetIdsForDisplay(info)
                    });
                }
            }
            catch { }

            return outItems;
        }

        /// <summary>
        /// Baseline names come from a Name property found by reflection; a missing property, a
        /// non-string value or an exception gives an empty string, which never contains a non-empty
        /// baseline filter.
        /// </summary>
        private static string GetNameProperty(Baseline baseline)
        {
            try { return (baseline.GetType().GetProperty("Name")?.GetValue(baseline) as string) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The same reflection read for a region; an empty result fails any non-empty region-name
        /// filter and any non-empty regionNames set.
        /// </summary>
        private static string GetNameProperty(BaselineRegion region)
        {
            try { return (region.GetType().GetProperty("Name")?.GetValue(region) as string) ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Decides whether a region passes every filter: index equality, name substring, exact
        /// membership in the region-name set, and station overlap. A null region never matches.
        /// </summary>
        private static bool RegionMatches(
            BaselineRegion region,
            int regionIndex,
            string regionName,
            HashSet<string> componentFilter,
            int? regionIndexFilter,
            double? startStationFrom,
            double? endStationTo)
        {
            if (region == null) { return false; }
            if (regionIndexFilter.HasValue && regionIndexFilter.Value != regionIndex) { return false; }
            string currentRegionName = GetNameProperty(region);
            if (regionName.Length > 0 && currentRegionName.IndexOf(regionName, StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }

            // The set is compared to the whole region name ignoring case, unlike the single region
            // name, which only needs to appear as a substring.
            if (componentFilter != null && componentFilter.Count > 0 && !componentFilter.Contains(currentRegionName))
            {
                return false;
            }

            // A missing bound takes the region's own extent, and the overlap must be positive.
            // Region 100 to 200 with stationStart 150: a=150, b=200, min(200,200)=200 is greater
            // than max(100,150)=150, so it matches. With stationStart 200 both sides equal 200 and
            // the region is rejected, so regions that only touch the range are excluded.
            if (startStationFrom.HasValue || endStationTo.HasValue)
            {
                double startStation = region.StartStation;
                double endStation = region.EndStation;
                double a = startStationFrom ?? Math.Min(startStation, endStation);
                double b = endStationTo ?? Math.Max(startStation, endStation);
                if (Math.Min(endStation, b) <= Math.Max(startStation, a))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads a string property by name through reflection, so it works across types that share
        /// a property name without a common interface. Null input, a missing property, a non-string
        /// value or a throwing getter all give an empty string.
        /// </summary>
        private static string GetStringProperty(object value, string propertyName)
        {
            if (value == null) { return string.Empty; }
            try
            {
                return (value.GetType().GetProperty(propertyName)?.GetValue(value) as string) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or an empty string;
        /// callers list their property reads in priority order.
        /// </summary>
        private static string GetFirstNonEmpty(params string[] values)
        {
            foreach (string v in values)
            {
                if (!string.IsNullOrWhiteSpace(v)) { return v; }
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the token ignoring case and rejects the match when a letter or digit follows it.
        /// Only the first occurrence is examined and nothing before the token is checked: 'Curb' in
        /// 'Curb_R' passes because the underscore ends the token, while 'Curb' in 'Curb2' fails.
        /// </summary>
        private static bool ContainsToken(string value, string token)
        {
            if (string.IsNullOrWhiteSpace(token)) { return true; }
            if (string.IsNullOrWhiteSpace(value)) { return false; }

            int idx = value.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) { return false; }

            // Prevent "Shoulder" from matching "ShoulderReverseLeft".
            int after = idx + token.Length;
            if (after < value.Length && char.IsLetterOrDigit(value[after])) { return false; }
            return true;
        }

        /// <summary>
        /// Matches a rule component against a subassembly name by case-insensitive substring. A
        /// blank component matches every name and a blank name matches no component. A component
        /// equal to 'Lane' is narrowed to the families checked below, so a candidate named 'LaneX'
        /// fails it although a plain substring test would pass.
        /// </summary>
        private static bool ComponentMatchesName(string component, string candidateName)
        {
            if (string.IsNullOrWhiteSpace(component)) { return true; }
            if (string.IsNullOrWhiteSpace(candidateName)) { return false; }

            // "Lane" matches the LaneAOR, LaneOutside and LaneParabolic families.
            if (component.Equals("Lane", StringComparison.OrdinalIgnoreCase))
            {
                return candidateName.IndexOf("LaneAOR", StringComparison.OrdinalIgnoreCase) >= 0
                    || candidateName.IndexOf("LaneOutside", StringComparison.OrdinalIgnoreCase) >= 0
                    || candidateName.IndexOf("LaneParabolic", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            return candidateName.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lists the handles of valid ids in a target's TargetIds. Null info, no ids or any
        /// exception give an empty array, and invalid ids are left out.
        /// </summary>
        private static string[] GetTargetIdsForDisplay(SubassemblyTargetInfo info)
        {
            try
            {
                if (info?.TargetIds == null || info.TargetIds.Count == 0)
                {
                    return Array.Empty<string>();
                }

                List<string> handles = new List<string>();
                foreach (ObjectId id in info.TargetIds)
                {
                    if (!id.IsValid) { continue; }
                    handles.Add(id.Handle.ToString());
                }

                return handles.ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Tries AssemblyId, then AppliedAssemblyId, by reflection and returns the first that is a
        /// valid ObjectId; exceptions fall through to ObjectId.Null.
        /// </summary>
        private static ObjectId GetRegionAssemblyId(BaselineRegion region)
        {
            if (region == null) { return ObjectId.Null; }

            try
            {
                object v = region.GetType().GetProperty("AssemblyId")?.GetValue(region, null);
                if (v is ObjectId) { ObjectId id = (ObjectId)v; if (id.IsValid) { return id; } }
            }
            catch { }

            try
            {
                object v = region.GetType().GetProperty("AppliedAssemblyId")?.GetValue(region, null);
                if (v is ObjectId) { ObjectId id = (ObjectId)v; if (id.IsValid) { return id; } }
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Opens the assembly for read in the caller's transaction; an invalid id, an object of
        /// another type or any exception gives an empty name.
        /// </summary>
        private static string GetAssemblyNameFromId(Transaction tx, ObjectId id)
        {
            if (!id.IsValid) { return string.Empty; }

            try
            {
                Assembly asm = tx.GetObject(id, OpenMode.ForRead) as Assembly;
                if (asm != null) { return asm.Name ?? string.Empty; }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Turns one rule into the entity ids to assign to a target. A surface objectType goes to
        /// surface lookup. Otherwise linework is collected, and the region's mid-station point and
        /// the side named in the subassembly name steer the pick. Any exception returns an empty
        /// collection, which the caller treats as no match.
        /// </summary>
        private static ObjectIdCollection ResolveCorridorTargetIds(Transaction tx, Database db, ObjectId alignmentId, BaselineRegion baselineRegion, string component, string objectType, string mode, string value, string xrefBlockName, bool includeXrefs, List<string> warnings)
        {
            try
            {
                if (mode == "handle")
                {
                    var collection = new ObjectIdCollection();
                    // Handle mode ignores objectType, the alignment and sides: the result holds
                    // the one entity whose handle parses and opens, or nothing.
                    if (TryResolveHandleToObjectId(tx, db, value, out ObjectId handleId)) { collection.Add(handleId); }
                    return collection;
                }

                Alignment alignment = tx.GetObject(alignmentId, OpenMode.ForRead) as Alignment;
                if (alignment == null) { return new ObjectIdCollection(); }

                if (string.Equals(objectType, "surface", StringComparison.OrdinalIgnoreCase))
                {
                    return ResolveSurfaceTargetIds(tx, db, mode, value, warnings);
                }

                // The reference point is the alignment point at the region's mid-station, so one
                // layer can yield a different nearest entity for each region.
                GetRegionReferenceContext(alignment, baselineRegion, out Point3d refPoint, out Vector3d tangent);
                List<LinearCandidate> records = CollectCandidates(tx, db, objectType, includeXrefs, xrefBlockName);
                // side is -1, 0 or 1 from the subassembly name; 0 turns off side filtering in
                // every mode below.
                int side = NormalizeRegionSideName(component);
                var picked = new ObjectIdCollection();
                // nearest_layer returns at most one id: the closest same-side entity on the layer
                // when one exists, otherwise, with a warning, the closest on the layer regardless
                // of side. Layer names must match whole, ignoring case.
                if (mode == "nearest_layer")
                {
                    var candidates = records.Where(r => string.Equals(r.LayerName, value, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (candidates.Count == 0) { return picked; }

                    if (side != 0)
                    {
                        var sameSide = candidates.Where(r => GetRecordLateralSide(alignment, r, refPoint, tangent) == side).ToList();
                        if (sameSide.Count > 0)
                        {
                            var pickedSideRow = sameSide
                                .Select(r => new { Id = r.EntityId, d = GetRecordDistanceToRef(r, refPoint) })
                                .OrderBy(x => x.d)
                                .FirstOrDefault();
                            if (pickedSideRow != null) { picked.Add(pickedSideRow.Id); }
                            return picked;
                        }
                        warnings.Add("No same-side target found for subassembly '" + (component ?? string.Empty) + "' on layer '" + value + "'. Falling back to nearest on layer.");
                    }

                    var nearest = candidates
                        .Select(r => new { Id = r.EntityId, d = GetRecordDistanceToRef(r, refPoint) })
                        .OrderBy(x => x.d)
                        .FirstOrDefault();
                    if (nearest != null) { picked.Add(nearest.Id); }
                    return picked;
                }
                // all_layer returns every entity on the layer, nearest first. With a known side it
                // keeps only that side and has no fallback, so the result can be empty even when
                // the layer has entities on the other side.
                if (mode == "all_layer")
                {
                    var all = records.Where(r => string.Equals(r.LayerName, value, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (side != 0)
                    {
                        all = all.Where(r => GetRecordLateralSide(alignment, r, refPoint, tangent) == side).ToList();
                    }

                    var ordered = all
                        .Select(r => new { Id = r.EntityId, d = GetRecordDistanceToRef(r, refPoint) })
                        .OrderBy(x => x.d)
                        .Select(x => x.Id);
                    foreach (ObjectId id in ordered) { picked.Add(id); }
                    return picked;
                }

                // The name modes compare against EntityName, which is the entity's Name property
                // or, without one, its handle text. With a side, the single nearest same-side
                // match is returned; with no side, or no same-side match, every match is returned
                // nearest first. Unknown modes add a warning and return nothing.
                Func<string, bool> match = n => false;
                if (mode == "name_equals") { match = n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase); }
                else if (mode == "name_starts_with") { match = n => n != null && n.StartsWith(value, StringComparison.OrdinalIgnoreCase); }
                else if (mode == "name_contains") { match = n => n != null && n.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0; }
                else { warnings.Add("Unknown target mode '" + mode + "'."); return picked; }

                var matched = records.Where(r => match(r.EntityName)).ToList();
                if (matched.Count == 0) { return picked; }

                if (side != 0)
                {
                    var sameSide = matched.Where(r => GetRecordLateralSide(alignment, r, refPoint, tangent) == side).ToList();
                    if (sameSide.Count > 0)
                    {
                        var sidedPick = sameSide
                            .Select(r => new { Id = r.EntityId, d = GetRecordDistanceToRef(r, refPoint) })
                            .OrderBy(x => x.d)
                            .FirstOrDefault();
                        if (sidedPick != null) { picked.Add(sidedPick.Id); }
                        return picked;
                    }
                }
                var orderedMatches = matched
                    .Select(r => new { Id = r.EntityId, d = GetRecordDistanceToRef(r, refPoint) })
                    .OrderBy(x => x.d)
                    .Select(x => x.Id);
                foreach (ObjectId id in orderedMatches) { picked.Add(id); }
                return picked;
            }
            catch
            {
                return new ObjectIdCollection();
            }
        }

        /// <summary>
        /// Picks surfaces by name. name_equals, name_starts_with and name_contains compare ignoring
        /// case; all_layer takes every collected surface; nearest_layer and unknown modes fall back
        /// to name_equals, with a warning only for unknown modes. Matches are added in
        /// case-insensitive name order, and an exception keeps whatever was added before it.
        /// </summary>
        private static ObjectIdCollection ResolveSurfaceTargetIds(
            Transaction tx,
            Database db,
            string surfaceMode,
            string surfaceValue,
            List<string> warnings)
        {
            var result = new ObjectIdCollection();
            try
            {
                string mode = (surfaceMode ?? string.Empty).Trim().ToLowerInvariant();
                List<SurfaceCandidate> surfaces = CollectSurfaces(tx, db);
                if (surfaces.Count == 0) { return result; }

                Func<string, bool> match;
                if (mode == "name_equals")
                {
                    match = n => string.Equals(n, surfaceValue, StringComparison.OrdinalIgnoreCase);
                }
                else if (mode == "name_starts_with")
                {
                    match = n => n != null && n.StartsWith(surfaceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                }
                else if (mode == "name_contains")
                {
                    match = n => n != null && n.IndexOf(surfaceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else if (mode == "all_layer")
                {
                    match = _ => true;
                }
                else
                {
                    if (mode != "nearest_layer")
                    {
                        warnings.Add("Unsupported surface mode '" + surfaceMode + "', using name_equals.");
                    }
                    match = n => string.Equals(n, surfaceValue, StringComparison.OrdinalIgnoreCase);
                }

                foreach (SurfaceCandidate row in surfaces.Where(r => match(r.SurfaceName)).OrderBy(r => r.SurfaceName, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(row.SurfaceId);
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds preview rows for ResolveTargets, giving handle, name, layer, class, source, xref
        /// and distance for each candidate. includeXrefs and xrefBlockName come from the rule
        /// object, defaulting to true and no filter. There is no side filtering here, only distance
        /// to the reference point.
        /// </summary>
        private static List<object> ResolveTargetCandidates(
            Transaction tx,
            Database db,
            Point3d refPoint,
            string objectType,
            string mode,
            string value,
            List<string> warnings,
            JObject ruleObj = null)
        {
            bool includeXrefs = ruleObj?["includeXrefs"]?.Value<bool?>() ?? true;
            string xrefBlockName = (ruleObj?["xrefBlockName"]?.Value<string>() ?? string.Empty).Trim();
            // Handle mode reports the entity without measuring it, so its row carries source
            // 'handle' and a null distance; an empty, unparsable or unknown handle adds a warning
            // and returns no rows.
            if (mode == "handle")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    warnings.Add("handle mode requires value=entity handle.");
                    return new List<object>();
                }

                if (!TryResolveHandleToObjectId(tx, db, value, out ObjectId entId)) { warnings.Add("Handle '" + value + "' not found."); return new List<object>(); }
                Entity ent = tx.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null) { return new List<object>(); }

                return new List<object>
                {
                    new
                    {
                        entityHandle = entId.Handle.ToString(),
                        objectName = GetEntityNameOrHandle(ent),
                        layer = ent.Layer ?? string.Empty,
                        objectClass = entId.ObjectClass?.Name ?? string.Empty,
                        source = "handle",
                        xref = string.Empty,
                        distance = (double?)null
                    }
                };
            }

            List<LinearCandidate> records = CollectCandidates(tx, db, objectType, includeXrefs, xrefBlockName);
            // nearest_layer yields at most one row: the closest entity of the requested objectType
            // on the layer. An empty value adds a warning; a layer with no such entities returns
            // no rows without a warning.
            if (mode == "nearest_layer")
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    warnings.Add("nearest_layer requires value=layer name.");
                    return new List<object>();
                }

                var layerRecords = records.Where(r => string.Equals(r.LayerName, value, StringComparison.OrdinalIgnoreCase)).ToList();

                var best = layerRecords
                    .Select(r => new { c = r, d = GetRecordDistanceToRef(r, refPoint) })
                    .OrderBy(x => x.d)
                    .FirstOrDefault();
                if (best == null) { return new List<object>(); }

                return new List<object> { FormatCandidate(best.c, best.d) };
            }

            // The name modes return every match, sorted by name with the default comparer rather
            // than by distance. Any other mode, all_layer included, adds a warning and returns no
            // rows.
            Func<string, bool> match = n => false;
            if (mode == "name_equals") { match = n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase); }
            else if (mode == "name_starts_with") { match = n => n != null && n.StartsWith(value ?? string.Empty, StringComparison.OrdinalIgnoreCase); }
            else if (mode == "name_contains") { match = n => n != null && n.IndexOf(value ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0; }
            else { warnings.Add("Unknown mode '" + mode + "'."); return new List<object>(); }

            var chosen = records
                .Where(r => match(r.EntityName))
                .OrderBy(r => r.EntityName)
                .Select(r => FormatCandidate(r, GetRecordDistanceToRef(r, refPoint)))
                .Cast<object>()
                .ToList();

            return chosen;
        }

        /// <summary>
        /// Turns a candidate into a preview row. A NaN distance, meaning no geometry could be
        /// measured, becomes null; other distances are rounded to three decimals, so 12.34567 gives
        /// 12.346.
        /// </summary>
        private static object FormatCandidate(LinearCandidate record, double distance)
        {
            string handle = record.EntityId.Handle.ToString();
            string name = record.EntityName;
            string layer = record.LayerName;
            string objectClass = record.ObjectClassName;
            string source = record.SourceLayerKind;
            string xref = record.XrefName;
            return new
            {
                entityHandle = handle,
                objectName = name,
                layer = layer,
                objectClass = objectClass,
                source = source,
                xref = xref,
                distance = double.IsNaN(distance) ? (double?)null : Math.Round(distance, 3)
            };
        }

        /// <summary>
        /// Measures from the reference point to the closest point on a curve, without extending the
        /// curve. Non-curves, or curves whose closest-point call throws, fall back to the centre of
        /// their geometric extents; if that throws too, the result is NaN.
        /// </summary>
        private static double GetRecordDistanceToRef(LinearCandidate record, Point3d refPoint)
        {
            try
            {
                Curve curve = record.Entity as Curve;
                if (curve != null)
                {
                    Point3d closest = curve.GetClosestPointTo(refPoint, false);
                    return closest.DistanceTo(refPoint);
                }
            }
            catch { }

            try
            {
                Extents3d ext = record.Entity.GeometricExtents;
                Point3d mid = new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
                return mid.DistanceTo(refPoint);
            }
            catch { }

            return double.NaN;
        }

        /// <summary>
        /// Tests by .NET type only, covering lightweight, 2D and 3D polylines. Entities that
        /// CollectFromContainer accepts only through a class name containing 'Polyline' count as
        /// neither polyline nor line here.
        /// </summary>
        private static bool IsPolylineEntity(Entity ent)
        {
            if (ent == null) { return false; }
            return (ent is Polyline) || (ent is Polyline2d) || (ent is Polyline3d);
        }

        /// <summary>
        /// Only Line and Arc count, so feature lines and other curves on the layer take no part in
        /// the conflict check.
        /// </summary>
        private static bool IsLineOrArcEntity(Entity ent)
        {
            if (ent == null) { return false; }
            return (ent is Line) || (ent is Arc);
        }

        /// <summary>
        /// Collects polylines, lines, arcs and feature lines from model space and the permitted
        /// xrefs, then keeps those on the given layer, compared whole and ignoring case.
        /// </summary>
        private static List<LinearCandidate> CollectLayerLinework(Transaction tx, Database db, string layerName, bool includeXrefs, string xrefBlockName)
        {
            return CollectCandidates(tx, db, "all_linework", includeXrefs, xrefBlockName)
                .Where(r => string.Equals(r.LayerName, layerName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Reports when a layer holds LINE or ARC entities that a polyline nearest_layer target
        /// would not use. Only polyline nearest_layer rules with a value are checked; other rules,
        /// and layers without lines or arcs, return null.
        /// </summary>
        private static object DetectLineConflict(
            Transaction tx,
            Database db,
            Point3d refPoint,
            string objectType,
            string mode,
            string value,
            JObject rule,
            int candidateCount)
        {
            if (!string.Equals(objectType, "polyline", StringComparison.OrdinalIgnoreCase)) { return null; }
            if (!string.Equals(mode, "nearest_layer", StringComparison.OrdinalIgnoreCase)) { return null; }
            if (string.IsNullOrWhiteSpace(value)) { return null; }

            bool includeXrefs = rule?["includeXrefs"]?.Value<bool?>() ?? true;
            string xrefBlockName = (rule?["xrefBlockName"]?.Value<string>() ?? string.Empty).Trim();
            List<LinearCandidate> records = CollectLayerLinework(tx, db, value.Trim(), includeXrefs, xrefBlockName);
            List<LinearCandidate> lines = records.Where(r => IsLineOrArcEntity(r.Entity)).ToList();
            if (lines.Count == 0) { return null; }

            List<LinearCandidate> polylines = records.Where(r => IsPolylineEntity(r.Entity)).ToList();
            var nearestLine = lines
                .Select(r => new { c = r, d = GetRecordDistanceToRef(r, refPoint) })
                .OrderBy(x => x.d)
                .FirstOrDefault();
            var nearestPolyline = polylines
                .Select(r => new { c = r, d = GetRecordDistanceToRef(r, refPoint) })
                .OrderBy(x => x.d)
                .FirstOrDefault();
            if (nearestLine == null) { return null; }

            // The candidate count chooses the test. From the audit (-1), a conflict is reported
            // when the layer has no polyline or the nearest line is closer than the nearest
            // polyline by more than 0.001: line at 4.2 against polyline at 6.0 is reported, 4.2
            // against 4.2005 is not. From ResolveTargets it is reported only when the rule found
            // zero candidates.
            bool report = candidateCount < 0
                ? nearestPolyline == null || nearestLine.d + 0.001 < nearestPolyline.d
                : candidateCount == 0;
            if (!report) { return null; }

            string lineHandle = nearestLine.c.EntityId.Handle.ToString();
            return new
            {
                issue = nearestPolyline == null ? "line_only_no_polyline" : "line_closer_than_polyline",
                layer = value,
                lineHandle = lineHandle,
                lineClass = nearestLine.c.ObjectClassName,
                lineDistance = Math.Round(nearestLine.d, 3),
                polylineHandle = nearestPolyline != null ? nearestPolyline.c.EntityId.Handle.ToString() : null,
                polylineClass = nearestPolyline?.c.ObjectClassName,
                polylineDistance = nearestPolyline == null ? (double?)null : Math.Round(nearestPolyline.d, 3),
                message = nearestPolyline == null
                    ? $"Layer '{value}' has LINE/ARC (handle {lineHandle}) but no polyline — corridor width targets need a PLINE."
                    : $"Nearest on '{value}' is LINE (handle {lineHandle}, {nearestLine.d:F1}m) closer than polyline (handle {nearestPolyline.c.EntityId.Handle}) — polyline target skipped."
            };
        }

        /// <summary>
        /// Gathers linework matching objectType from model space and, when includeXrefs is true,
        /// from each block definition marked as an external reference whose name contains
        /// xrefBlockName, ignoring case. Entries are de-duplicated by ObjectId, keeping the first,
        /// so model-space entries come ahead of xref ones.
        /// </summary>
        private static List<LinearCandidate> CollectCandidates(
            Transaction tx,
            Database db,
            string objectType,
            bool includeXrefs = true,
            string xrefBlockName = null)
        {
            List<LinearCandidate> list = new List<LinearCandidate>();

            // Model space is always searched; xref definitions are searched only when includeXrefs
            // is true.
            CollectFromContainer(tx, db, GetModelSpaceId(tx, db), objectType, "model", string.Empty, list);

            if (includeXrefs)
            {
                using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    foreach (ObjectId id in bt)
                    {
                        // Model space was read above and paper space is excluded; the
                        // IsFromExternalReference check below then keeps only xref definitions.
                        if (id == bt[BlockTableRecord.ModelSpace]) { continue; }
                        if (id == bt[BlockTableRecord.PaperSpace]) { continue; }

                        BlockTableRecord rec = tx.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        if (rec == null || !rec.IsFromExternalReference) { continue; }

                        string declaredName = rec.Name ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(xrefBlockName) && !(declaredName.IndexOf(xrefBlockName, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            continue;
                        }

                        CollectFromContainer(tx, db, id, objectType, "xref", declaredName, list);
                    }
                }
            }

            return list.GroupBy(r => r.EntityId).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Opens the block table for read in the caller's transaction and returns the model space
        /// record id.
        /// </summary>
        private static ObjectId GetModelSpaceId(Transaction tx, Database db)
        {
            using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                return bt[BlockTableRecord.ModelSpace];
            }
        }

        /// <summary>
        /// Adds each entity of one block table record that fits objectType. An entity counts as
        /// polyline by .NET type or by a class name containing 'Polyline', and as feature line by
        /// class name. all_linework keeps polylines, lines, arcs and feature lines; polyline and
        /// featureline keep only their kind; surface keeps every entity; any other value keeps
        /// polylines and feature lines.
        /// </summary>
        private static void CollectFromContainer(
            Transaction tx,
            Database db,
            ObjectId containerId,
            string objectType,
            string sourceKind,
            string xrefName,
            List<LinearCandidate> list)
        {
            using (BlockTableRecord container = (BlockTableRecord)tx.GetObject(containerId, OpenMode.ForRead))
            {
                foreach (ObjectId id in container)
                {
                    Entity ent = tx.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) { continue; }

                    string cls = id.ObjectClass?.Name ?? "";
                    bool isPolyline = ent is Polyline || ent is Polyline2d || ent is Polyline3d
                        || cls.IndexOf("Polyline", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isLineOrArc = ent is Line || ent is Arc;
                    bool isFeatureLine = cls.IndexOf("FeatureLine", StringComparison.OrdinalIgnoreCase) >= 0;

                    if (objectType == "all_linework")
                    {
                        if (!isPolyline && !isLineOrArc && !isFeatureLine) { continue; }
                    }
                    else if ((objectType == "polyline" && !isPolyline)
                        || (objectType == "featureline" && !isFeatureLine)
                        || (objectType != "polyline" && objectType != "featureline" && objectType != "surface" && !isPolyline && !isFeatureLine))
                    {
                        continue;
                    }

                    // Each candidate holds the opened Entity, which is valid only while the
                    // caller's transaction is open; distance and side are measured from it later.
                    list.Add(new LinearCandidate
                    {
                        EntityId = id,
                        Entity = ent,
                        EntityName = GetEntityNameOrHandle(ent),
                        LayerName = ent.Layer ?? string.Empty,
                        ObjectClassName = cls,
                        SourceLayerKind = sourceKind,
                        XrefName = xrefName ?? string.Empty
                    });
                }
            }
        }

        /// <summary>
        /// Parses the text as hexadecimal, so '1A3F' becomes 6719, and looks that handle up in this
        /// database; a '0x' prefix is not accepted by the parse. The id is then opened for read to
        /// confirm it exists. A parse failure, an unknown handle or a failed open all return false.
        /// </summary>
        private static bool TryResolveHandleToObjectId(Transaction tx, Database db, string handleText, out ObjectId id)
        {
            id = ObjectId.Null;
            if (string.IsNullOrWhiteSpace(handleText)) { return false; }

            try
            {
                if (!long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
                {
                    return false;
                }

                id = db.GetObjectId(false, new Handle(value), 0);
                if (!id.IsValid) { return false; }

                tx.GetObject(id, OpenMode.ForRead);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects model-space objects whose class name contains 'Surface' and whose Name
        /// property, read by reflection, is not blank. An exception stops the scan and keeps what
        /// was found; the final grouping removes duplicate ids.
        /// </summary>
        private static List<SurfaceCandidate> CollectSurfaces(Transaction tx, Database db)
        {
            var list = new List<SurfaceCandidate>();
            try
            {
                using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in ms)
                    {
                        string cls = (id.ObjectClass?.Name ?? string.Empty);
                        if (cls.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) < 0) { continue; }

                        DBObject obj = tx.GetObject(id, OpenMode.ForRead);
                        if (obj == null) { continue; }

                        string name = GetStringProperty(obj, "Name");
                        if (string.IsNullOrWhiteSpace(name)) { continue; }

                        list.Add(new SurfaceCandidate
                        {
                            SurfaceId = id,
                            SurfaceName = name
                        });
                    }
                }
            }
            catch { }

            return list.GroupBy(x => x.SurfaceId).Select(x => x.First()).ToList();
        }

        /// <summary>
        /// Uses a Name property when the entity type has one with a non-blank value; otherwise
        /// returns the handle as hexadecimal text, so the name modes can also match an unnamed
        /// entity by its handle.
        /// </summary>
        private static string GetEntityNameOrHandle(Entity ent)
        {
            try
            {
                object n = ent.GetType().GetProperty("Name")?.GetValue(ent);
                if (n is string s && !string.IsNullOrWhiteSpace(s)) { return s; }
            }
            catch { }
            return ent.Handle.ToString();
        }

        /// <summary>
        /// Returns the alignment point at the middle station and zero offset, with Z set to 0. For
        /// stations 0 to 1000 that is the point at station 500.
        /// </summary>
        private static Point3d GetAlignmentReferencePoint(Alignment alignment)
        {
            double sta0 = alignment.StartingStation;
            double sta1 = alignment.EndingStation;
            double mid = (sta0 + sta1) * 0.5;
            double x = 0.0, y = 0.0;
            alignment.PointLocation(mid, 0.0, ref x, ref y);
            return new Point3d(x, y, 0.0);
        }

        /// <summary>
        /// Computes a reference point and a unit direction for one region. The defaults, the
        /// alignment midpoint and +X, stay in place if anything throws. The region's mid-station is
        /// clamped into the alignment's range, and the direction runs to a point one station
        /// further on.
        /// </summary>
        private static void GetRegionReferenceContext(Alignment alignment, BaselineRegion region, out Point3d refPoint, out Vector3d tangent)
        {
            refPoint = GetAlignmentReferencePoint(alignment);
            tangent = new Vector3d(1.0, 0.0, 0.0);

            try
            {
                double sta0 = alignment.StartingStation;
                double sta1 = alignment.EndingStation;
                double stationMid = (sta0 + sta1) * 0.5;

                if (region != null)
                {
                    double rs = Math.Min(region.StartStation, region.EndStation);
                    double re = Math.Max(region.StartStation, region.EndStation);
                    stationMid = (rs + re) * 0.5;
                }

                stationMid = Math.Max(sta0, Math.Min(sta1, stationMid));
                double stationNext = Math.Max(sta0, Math.Min(sta1, stationMid + 1.0));
                // At the alignment's end the next station clamps onto the mid station, so the step
                // goes one station back instead: with stations 0 to 500 and mid 500, the second
                // point is taken at 499 and the direction points back along the alignment.
                if (Math.Abs(stationNext - stationMid) < 1e-6)
                {
                    stationNext = Math.Max(sta0, Math.Min(sta1, stationMid - 1.0));
                }

                double x0 = 0.0;
                double y0 = 0.0;
                double x1 = 0.0;
                double y1 = 0.0;
                alignment.PointLocation(stationMid, 0.0, ref x0, ref y0);
                alignment.PointLocation(stationNext, 0.0, ref x1, ref y1);

                refPoint = new Point3d(x0, y0, 0.0);
                Vector3d v = new Vector3d(x1 - x0, y1 - y0, 0.0);
                if (v.Length > 1e-9)
                {
                    tangent = v.GetNormal();
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a subassembly name to a side: -1 for left, 1 for right, 0 when no side can be read.
        /// 'Left' is tested before 'Right' anywhere in the name, then the suffixes and infixes _L
        /// and _R. For example 'Shoulder_R' gives 1, 'Curb_L_Back' gives -1 and 'Median' gives 0.
        /// </summary>
        private static int NormalizeRegionSideName(string sideName)
        {
            string s = (sideName ?? string.Empty).Trim();
            if (s.Length == 0) { return 0; }

            if (s.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0) { return -1; }
            if (s.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0) { return 1; }
            if (s.EndsWith("_L", StringComparison.OrdinalIgnoreCase) || s.IndexOf("_L_", StringComparison.OrdinalIgnoreCase) >= 0) { return -1; }
            if (s.EndsWith("_R", StringComparison.OrdinalIgnoreCase) || s.IndexOf("_R_", StringComparison.OrdinalIgnoreCase) >= 0) { return 1; }

            return 0;
        }

        /// <summary>
        /// Gives a candidate's side from the sign of its offset from the alignment, measured at its
        /// point nearest the reference point. Negative offsets give -1, the value
        /// NormalizeRegionSideName gives 'Left'; offsets within 1e-6 of zero, or a failed
        /// StationOffset call, give 0, which no side filter accepts.
        /// </summary>
        private static int GetRecordLateralSide(Alignment alignment, LinearCandidate record, Point3d refPoint, Vector3d tangent)
        {
            try
            {
                Point3d p = GetRecordPointForMetrics(record, refPoint);
                double station = alignment.StartingStation;
                double offset = 0.0;
                alignment.StationOffset(p.X, p.Y, ref station, ref offset);
                if (offset < -1e-6) { return -1; }
                if (offset > 1e-6) { return 1; }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Opens the corridor for write. Only a writable bool property named RebuildAutomatic is
        /// set, and only a parameterless Rebuild, RebuildCorridor or Update is invoked, the first
        /// found in that order. Any exception from the open or the invoked method becomes a
        /// warning; a failure while setting the property is ignored.
        /// </summary>
        private static void ForceCorridorRebuildForTargetState(Transaction tx, ObjectId cid, List<string> warnings)
        {
            if (!cid.IsValid) { return; }

            try
            {
                Corridor corridor = tx.GetObject(cid, OpenMode.ForWrite) as Corridor;
                if (corridor == null) { return; }

                // Try to enable auto rebuild first, then explicit rebuild.
                try
                {
                    PropertyInfo rebuildAuto = corridor.GetType().GetProperty("RebuildAutomatic");
                    if (rebuildAuto != null && rebuildAuto.CanWrite && rebuildAuto.PropertyType == typeof(bool))
                    {
                        rebuildAuto.SetValue(corridor, true, null);
                    }
                }
                catch { }

                MethodInfo rebuild = corridor.GetType().GetMethod("Rebuild", Type.EmptyTypes) ??
                                     corridor.GetType().GetMethod("RebuildCorridor", Type.EmptyTypes) ??
                                     corridor.GetType().GetMethod("Update", Type.EmptyTypes);
                if (rebuild != null)
                {
                    rebuild.Invoke(corridor, null);
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Corridor rebuild attempt failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the point used to judge a candidate's side: the closest point on a curve, else the
        /// centre of its extents, else the reference point itself. That last fallback lies on the
        /// alignment at zero offset, so such a candidate gets side 0 and is dropped by any side
        /// filter.
        /// </summary>
        private static Point3d GetRecordPointForMetrics(LinearCandidate record, Point3d refPoint)
        {
            try
            {
                Curve curve = record.Entity as Curve;
                if (curve != null)
                {
                    return curve.GetClosestPointTo(refPoint, false);
                }
            }
            catch { }

            try
            {
                Extents3d ext = record.Entity.GeometricExtents;
                return new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    (ext.MinPoint.Z + ext.MaxPoint.Z) * 0.5);
            }
            catch { }

            return refPoint;
        }

        /// <summary>
        /// Returns the first model-space alignment whose name equals the given name ignoring case,
        /// or ObjectId.Null when none does.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tx, Database db, string name)
        {
            using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId oid in ms)
                {
                    if (oid.ObjectClass.Name != "AeccDbAlignment") { continue; }
                    Alignment a = tx.GetObject(oid, OpenMode.ForRead) as Alignment;
                    if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return oid;
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first model-space corridor whose name equals the given name ignoring case,
        /// or ObjectId.Null when none does.
        /// </summary>
        private static ObjectId FindCorridorByName(Transaction tx, Database db, string name)
        {
            using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId oid in ms)
                {
                    if (oid.ObjectClass?.Name != "AeccDbCorridor") { continue; }
                    Corridor cor = tx.GetObject(oid, OpenMode.ForRead) as Corridor;
                    if (cor != null && string.Equals(cor.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return oid;
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Searches only the profiles attached to the given alignment; the first case-insensitive
        /// name match wins.
        /// </summary>
        private static ObjectId FindProfileByName(Transaction tx, Alignment alignment, string name)
        {
            foreach (ObjectId pid in alignment.GetProfileIds())
            {
                Profile p = tx.GetObject(pid, OpenMode.ForRead) as Profile;
                if (p != null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pid;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Matches assemblies by a class name containing AeccDbAssembly, as
        /// ListProfilesAndAssemblies does, so any name that listing reports can be found here.
        /// </summary>
        private static ObjectId FindAssemblyByName(Transaction tx, Database db, string name)
        {
            using (BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead))
            using (BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                foreach (ObjectId oid in ms)
                {
                    if (!(oid.ObjectClass?.Name ?? "").Contains("AeccDbAssembly")) { continue; }
                    Assembly a = tx.GetObject(oid, OpenMode.ForRead) as Assembly;
                    if (a != null && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return oid;
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// One entity that could become a target, with what is needed to filter, rank and report
        /// it. SourceLayerKind is 'model' or 'xref', and XrefName is the xref block name, or empty
        /// for model space.
        /// </summary>
        private sealed class LinearCandidate
        {
            public ObjectId EntityId;
            public Entity Entity;
            public string EntityName;
            public string LayerName;
            public string ObjectClassName;
            public string SourceLayerKind;
            public string XrefName;
        }

        /// <summary>
        /// A surface found in model space: its id and its non-blank name, used for name matching
        /// and sorting.
        /// </summary>
        private sealed class SurfaceCandidate
        {
            public ObjectId SurfaceId;
            public string SurfaceName;
        }
    }
}
