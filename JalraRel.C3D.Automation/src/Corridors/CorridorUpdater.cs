/*
 * Creates or reuses a named Civil 3D corridor, writes a list of station regions onto its first
 * baseline, and then rebuilds the corridor. ApplyRegions is the entry point. It finds or creates
 * the corridor and ensures a baseline. It then either clears the baseline and adds every region,
 * or merges each incoming region into the existing region it overlaps most. Most helpers reach the
 * corridor, baseline and region APIs through reflection: they probe candidate property and method
 * names, try each overload in turn, and fill arguments from parameter types and names. Most
 * failures are not thrown but collected as text in the warnings list. All objects are opened
 * through the one transaction passed in, which this class never commits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Assemblies;
using JalraRel.C3D.Automation.Config;
using JalraRel.C3D.Automation.Signatures;

namespace JalraRel.C3D.Automation.Corridors
{
    /// <summary>
    /// Creates or updates a Corridor in the drawing according to the computed
    /// <see cref="StationRegion"/> regions.
    ///
    /// ── Design notes ────────────────────────────────────────────────────────
    /// Corridor/assembly-region APIs differ slightly by Civil 3D version, so
    /// method invocation uses runtime resolution.
    /// </summary>
    public class CorridorUpdater
    {
        /// <summary>
        /// Every GetObject call goes through this transaction. The class never commits or disposes
        /// it, so the changes persist only if its owner commits it.
        /// </summary>
        private readonly Transaction             _tr;
        /// <summary>
        /// Provides the block table searched for corridors and the CivilDocument used by the
        /// creation fallback, and is passed to any creation overload that takes a Database.
        /// </summary>
        private readonly Database                _db;
        /// <summary>
        /// Supplies the corridor name, the corridor layer, and UpdateExistingCorridor, which
        /// selects merge mode or replace mode in both ApplyRegions and FindOrCreateCorridor.
        /// </summary>
        private readonly AutomationConfig        _config;
        /// <summary>
        /// Called once for each region that is created or merged, to obtain the ObjectId of its
        /// assembly before the region is added or updated.
        /// </summary>
        private readonly AssemblyFactory         _assemblyFactory;
        /// <summary>
        /// Holds labels of the form "AssemblyName [start–end]" with stations to two decimals, such
        /// as "A [100.00–250.50]". A label is added only after the region-add call returns without
        /// throwing.
        /// </summary>
        private readonly List<string>            _regionsCreated = new List<string>();
        /// <summary>
        /// Holds labels of regions updated in place. A label ends in " (replaced)" when the matched
        /// region was removed and a new one added instead.
        /// </summary>
        private readonly List<string>            _regionsMerged  = new List<string>();
        /// <summary>
        /// Holds messages prefixed with the bracketed name of the method that caught the error. All
        /// three lists grow across calls on the same instance and are never cleared.
        /// </summary>
        private readonly List<string>            _warnings       = new List<string>();

        /// <summary>
        /// Read-only wrappers over the live lists, so they also show entries added by later calls.
        /// </summary>
        public IReadOnlyList<string> RegionsCreated => _regionsCreated.AsReadOnly();
        public IReadOnlyList<string> RegionsMerged  => _regionsMerged.AsReadOnly();
        public IReadOnlyList<string> Warnings       => _warnings.AsReadOnly();

        /// <summary>
        /// All four dependencies are required, and each null argument throws ArgumentNullException
        /// before the instance can be used.
        /// </summary>
        public CorridorUpdater(
            Transaction      tr,
            Database         db,
            AutomationConfig config,
            AssemblyFactory  assemblyFactory)
        {
            _tr              = tr ?? throw new ArgumentNullException(nameof(tr));
            _db              = db ?? throw new ArgumentNullException(nameof(db));
            _config          = config ?? throw new ArgumentNullException(nameof(config));
            _assemblyFactory = assemblyFactory ?? throw new ArgumentNullException(nameof(assemblyFactory));
        }

        // ── Public entry point ────────────────────────────────────────────

        /// <summary>
        /// Finds or creates the corridor, then injects (or replaces) region
        /// definitions for each station segment.
        /// </summary>
        /// <param name="regions">Computed station regions.</param>
        /// <param name="alignmentId">Object ID of the source alignment.</param>
        /// <param name="profileId">Object ID of the single NG or design profile.</param>
        /// <returns>Object ID of the corridor.</returns>
        public ObjectId ApplyRegions(
            IList<StationRegion> regions,
            ObjectId             alignmentId,
            ObjectId             profileId)
        {
            // An empty list is rejected before anything is done, so a call with no regions never
            // creates, erases or clears a corridor.
            if (regions == null || regions.Count == 0)
                throw new ArgumentException("No regions provided.", nameof(regions));

            // In replace mode this has already erased any corridor of the same name and created a
            // fresh one before any region is touched.
            ObjectId corridorId = FindOrCreateCorridor(alignmentId, profileId);

            using (Corridor corridor = (Corridor)_tr.GetObject(corridorId, OpenMode.ForWrite))
            {
                // Only the first baseline is ever used. A corridor with no baselines gets one
                // built from the alignment and profile passed in.
                Baseline baseline = EnsureBaseline(corridor, alignmentId, profileId);
                // In this mode FindOrCreateCorridor reused any existing corridor, so the baseline
                // may already hold regions that the merge has to match against.
                if (_config.UpdateExistingCorridor)
                {
                    // Non-destructive mode:
                    // merge/update overlapping regions, append non-overlapping,
                    // keep all unrelated existing regions untouched.
                    MergeRegions(baseline, regions);
                }
                else
                {
                    // Destructive mode: replace everything.
                    ClearRegions(baseline);
                    // Each region failure is caught inside CreateRegion and recorded as a warning,
                    // so the rebuild below still runs with whichever regions were added.
                    BuildRegions(baseline, regions);
                }

                // Rebuild the corridor to propagate changes.
                corridor.Rebuild();
            }

            // The ID is returned even when some or all regions failed, so callers must check
            // Warnings to know whether every region was applied.
            return corridorId;
        }

        // ── Corridor lifecycle ────────────────────────────────────────────

        private ObjectId FindOrCreateCorridor(ObjectId alignmentId, ObjectId profileId)
        {
            // The lookup compares names case-insensitively, so a corridor whose name differs only
            // in case counts as the same corridor.
            string corridorName = _config.ResolvedCorridorName;

            // Search for an existing corridor by name.
            ObjectId existing = FindCorridorByName(corridorName);

            // If found, erase and recreate when UpdateExistingCorridor=false;
            // otherwise reuse it.
            if (existing != ObjectId.Null && !_config.UpdateExistingCorridor)
            {
                // Replace mode discards the old corridor as a whole, including all its baselines
                // and regions, instead of clearing its regions.
                using (Corridor c = (Corridor)_tr.GetObject(existing, OpenMode.ForWrite))
                    c.Erase();
                return CreateCorridor(corridorName, alignmentId, profileId);
            }

            // Merge mode reuses the corridor as found. Its layer is left unchanged, because only
            // CreateCorridor assigns the configured layer.
            if (existing != ObjectId.Null)
                return existing;

            return CreateCorridor(corridorName, alignmentId, profileId);
        }

        /// <summary>
        /// The configured layer is set only on newly created corridors. If no creation route works,
        /// CreateCorridorCompat throws InvalidOperationException, and ApplyRegions does not catch
        /// it.
        /// </summary>
        private ObjectId CreateCorridor(string name, ObjectId alignmentId, ObjectId profileId)
        {
            ObjectId id = CreateCorridorCompat(name, alignmentId, profileId);

            using (Corridor corridor = (Corridor)_tr.GetObject(id, OpenMode.ForWrite))
                corridor.Layer = _config.CorridorLayer;

            return id;
        }

        /// <summary>
        /// Scans model space and returns the first corridor whose name matches. Any exception
        /// becomes a warning and ObjectId.Null, which the caller treats as not found, so a failed
        /// search leads to a new corridor being created.
        /// </summary>
        private ObjectId FindCorridorByName(string name)
        {
            try
            {
                using (BlockTable bt = (BlockTable)_tr.GetObject(_db.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord ms = (BlockTableRecord)_tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    foreach (ObjectId id in ms)
                    {
                        // Reads the runtime class name from the ID without opening the object, so
                        // only corridor entities are opened in the next step.
                        if (id.ObjectClass.Name != "AeccDbCorridor") continue;
                        Corridor c = _tr.GetObject(id, OpenMode.ForRead) as Corridor;
                        if (c != null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                }
            }
            catch (Exception ex)
            {
                _warnings.Add($"[FindCorridorByName] {ex.Message}");
            }

            return ObjectId.Null;
        }

        // ── Baseline ──────────────────────────────────────────────────────

        private Baseline EnsureBaseline(Corridor corridor, ObjectId alignmentId, ObjectId profileId)
        {
            // An existing first baseline is returned as is, even when it refers to a different
            // alignment or profile than the ones passed to ApplyRegions.
            if (corridor.Baselines != null && corridor.Baselines.Count > 0)
                return corridor.Baselines[0];

            // The new baseline is named "Baseline" and uses the alignment and profile given to
            // ApplyRegions.
            return corridor.Baselines.Add("Baseline", alignmentId, profileId);
        }

        // ── Region creation ───────────────────────────────────────────────

        private void BuildRegions(Baseline baseline, IList<StationRegion> regions)
        {
            // Regions are added in list order. A failing region is logged and skipped, and the
            // regions after it are still added.
            foreach (StationRegion sr in regions)
                CreateRegion(baseline, sr);
        }

        /// <summary>
        /// Matches greedily. Each incoming region, in list order, takes the unused existing region
        /// it overlaps most. That region is updated, or removed and re-added if updating fails.
        /// Incoming regions with no overlap are appended, and existing regions that match nothing
        /// are left untouched.
        /// </summary>
        private void MergeRegions(Baseline baseline, IList<StationRegion> regions)
        {
            // Captured once, before any change, so regions appended or replaced during this loop
            // are never candidates for later incoming regions.
            var existing = GetBaselineRegionsSnapshot(baseline);
            // Holds the snapshot objects already matched, so no existing region is claimed by two
            // incoming regions.
            var used = new HashSet<object>();

            foreach (StationRegion incoming in regions)
            {
                // Find best overlapping existing region (largest overlap wins).
                object best = null;
                // Starting at zero with a strict comparison means ranges that only touch (overlap
                // 0) never match. When overlaps tie, the earlier region in snapshot order wins.
                double bestOverlap = 0.0;

                foreach (object er in existing)
                {
                    if (used.Contains(er)) continue;
                    // A region whose stations cannot be read through reflection is never matched,
                    // so a merge never updates or removes it.
                    if (!TryGetRegionRange(er, out double s0, out double s1)) continue;

                    // Example: for incoming 80–150, existing 0–100 overlaps by 20 and existing
                    // 90–200 overlaps by 60, so the 90–200 region is chosen.
                    double ov = OverlapLength(s0, s1, incoming.StartStation, incoming.EndStation);
                    if (ov > bestOverlap)
                    {
                        bestOverlap = ov;
                        best = er;
                    }
                }

                // No overlap: create a new region (append).
                if (best == null || bestOverlap <= 0.0)
                {
                    // An appended region is recorded in RegionsCreated, not in RegionsMerged.
                    CreateRegion(baseline, incoming);
                    continue;
                }

                // The region is marked used before the update is tried, so even if both update and
                // removal fail, no later incoming region can match it.
                used.Add(best);

                // Ensure incoming assembly exists and update matched region.
                ObjectId asmId = _assemblyFactory.GetOrCreateAssembly(incoming);
                // The matched region's range is overwritten with the incoming range, not widened
                // to their union: an existing 0–100 merged with 80–150 becomes 80–150.
                if (TryUpdateRegionCompat(best, incoming.StartStation, incoming.EndStation, asmId, incoming.AssemblyName, out string updateReason))
                {
                    _regionsMerged.Add($"{incoming.AssemblyName} [{incoming.StartStation:F2}–{incoming.EndStation:F2}]");
                    continue;
                }

                // Last-resort fallback: remove then create replacement.
                if (TryRemoveRegionCompat(baseline, best, out string removeReason))
                {
                    try
                    {
                        // The replacement takes the fixed name "Region-1", as CreateRegion also
                        // does, and is logged only in RegionsMerged.
                        AddRegionCompat(baseline, "Region-1", incoming.StartStation, incoming.EndStation, asmId, incoming.AssemblyName);
                        _regionsMerged.Add($"{incoming.AssemblyName} [{incoming.StartStation:F2}–{incoming.EndStation:F2}] (replaced)");
                    }
                    catch (Exception ex)
                    {
                        _warnings.Add($"[MergeRegions] Replace fallback failed: {ex.Message}");
                    }
                }
                else
                {
                    // Reached only when the in-place update failed and the removal also threw. The
                    // message carries both reasons.
                    _warnings.Add($"[MergeRegions] Could not update or remove region: {updateReason}; remove: {removeReason}");
                }
            }
        }

        /// <summary>
        /// Returns the length of the intersection of two station ranges. Endpoints are sorted
        /// first, so reversed ranges work. Example: a=(100,0) and b=(50,150) give left=max(0,50)=50
        /// and right=min(100,150)=100, so the result is 50. Disjoint ranges give a negative
        /// difference, which is clamped to 0.
        /// </summary>
        private static double OverlapLength(double a0, double a1, double b0, double b1)
        {
            double left = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            double right = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            return Math.Max(0.0, right - left);
        }

        /// <summary>
        /// Copies the baseline's regions into a new list, dropping nulls. BaselineRegions is tried
        /// first and then Regions. The first non-empty result is returned; otherwise the last list
        /// read, or an empty list, comes back. Because it is a copy, later removals do not disturb
        /// iteration over it.
        /// </summary>
        private List<object> GetBaselineRegionsSnapshot(Baseline baseline)
        {
            var snapshot = new List<object>();
            if (baseline == null) return snapshot;

            Type btp = baseline.GetType();
            foreach (string propName in new[] { "BaselineRegions", "Regions" })
            {
                try
                {
                    PropertyInfo pi = btp.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                    // A missing property, a null value or a non-enumerable value skips to the next
                    // property name.
                    if (!(pi?.GetValue(baseline) is System.Collections.IEnumerable enumerable)) continue;

                    snapshot = enumerable
                        .Cast<object>()
                        .Where(x => x != null)
                        .ToList();
                    if (snapshot.Count > 0) return snapshot;
                }
                catch
                {
                    // Continue trying other properties.
                }
            }

            return snapshot;
        }

        private bool TryGetRegionRange(object region, out double startStation, out double endStation)
        {
            startStation = 0.0;
            endStation = 0.0;
            if (region == null) return false;

            try
            {
                Type rt = region.GetType();
                PropertyInfo spi = rt.GetProperty("StartStation", BindingFlags.Instance | BindingFlags.Public);
                PropertyInfo epi = rt.GetProperty("EndStation", BindingFlags.Instance | BindingFlags.Public);

                if (spi == null || epi == null) return false;

                startStation = Convert.ToDouble(spi.GetValue(region));
                endStation = Convert.ToDouble(epi.GetValue(region));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes each writable property it finds, in turn, and counts success if any single one
        /// was written. A region with writable stations but no assembly property therefore counts
        /// as updated. If a setter throws after earlier writes, those writes stay, false is
        /// returned, and the caller removes the region.
        /// </summary>
        private bool TryUpdateRegionCompat(
            object           region,
            double           startStation,
            double           endStation,
            ObjectId         assemblyId,
            string           assemblyName,
            out string       reason)
        {
            reason = string.Empty;
            if (region == null)
            {
                reason = "Region is null.";
                return false;
            }

            try
            {
                bool updated = false;
                Type rt = region.GetType();

                PropertyInfo spi = rt.GetProperty("StartStation", BindingFlags.Instance | BindingFlags.Public);
                if (spi != null && spi.CanWrite)
                {
                    spi.SetValue(region, startStation);
                    updated = true;
                }

                PropertyInfo epi = rt.GetProperty("EndStation", BindingFlags.Instance | BindingFlags.Public);
                if (epi != null && epi.CanWrite)
                {
                    epi.SetValue(region, endStation);
                    updated = true;
                }

                // Only the first writable ObjectId-typed property is set, with AssemblyId tried
                // before AppliedAssemblyId.
                string[] idProps = new[] { "AssemblyId", "AppliedAssemblyId" };
                foreach (string p in idProps)
                {
                    PropertyInfo pi = rt.GetProperty(p, BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null && pi.CanWrite && pi.PropertyType == typeof(ObjectId))
                    {
                        pi.SetValue(region, assemblyId);
                        updated = true;
                        break;
                    }
                }

                // Only the first writable string property is set. The assembly name is written as
                // given, even when empty.
                string[] nameProps = new[] { "AssemblyName", "AppliedAssemblyName" };
                foreach (string p in nameProps)
                {
                    PropertyInfo pi = rt.GetProperty(p, BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null && pi.CanWrite && pi.PropertyType == typeof(string))
                    {
                        pi.SetValue(region, assemblyName);
                        updated = true;
                        break;
                    }
                }

                // Reached only when the type exposes none of the six properties as writable with
                // the expected type.
                if (!updated)
                {
                    reason = "No writable station/assembly properties found.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// For each region collection property, it tries a Remove overload that takes the region's
        /// exact runtime type, then an index scan using Count, the indexer and RemoveAt. If neither
        /// removes the region, it erases the region object directly. Exceptions give false with the
        /// message as the reason.
        /// </summary>
        private bool TryRemoveRegionCompat(Baseline baseline, object region, out string reason)
        {
            reason = string.Empty;
            if (baseline == null || region == null)
            {
                reason = "baseline/region null.";
                return false;
            }

            try
            {
                Type bt = baseline.GetType();
                foreach (string propName in new[] { "BaselineRegions", "Regions" })
                {
                    PropertyInfo pi = bt.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                    object coll = pi?.GetValue(baseline);
                    if (coll == null) continue;

                    Type ct = coll.GetType();
                    // The overload is looked up by the region's exact runtime type, so a Remove
                    // declared only for a base type or interface is not found here.
                    MethodInfo remove = ct.GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public, null, new[] { region.GetType() }, null);
                    if (remove != null)
                    {
                        remove.Invoke(coll, new[] { region });
                        return true;
                    }

                    PropertyInfo countPi = ct.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
                    MethodInfo getItem = ct.GetMethod("get_Item", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                    MethodInfo removeAt = ct.GetMethod("RemoveAt", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                    if (countPi != null && getItem != null && removeAt != null)
                    {
                        // Count is read once. The loop returns right after a single RemoveAt, so
                        // the shift in indices after removal never matters.
                        int count = Convert.ToInt32(countPi.GetValue(coll));
                        for (int i = 0; i < count; i++)
                        {
                            object item = getItem.Invoke(coll, new object[] { i });
                            // Items are matched by reference identity, not by Equals.
                            if (!ReferenceEquals(item, region)) continue;
                            removeAt.Invoke(coll, new object[] { i });
                            return true;
                        }
                    }
                }

                // Broad fallback: erase region object itself.
                EraseRegionObject(region);
                // Returns true here whether or not EraseRegionObject erased anything, because that
                // method swallows its own failures.
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Clearing matters even for a newly created corridor, because some creation overloads add
        /// an initial "Region-1". An exception becomes a warning, and BuildRegions then adds to
        /// whatever regions remain.
        /// </summary>
        private void ClearRegions(Baseline baseline)
        {
            try
            {
                ClearRegionsCompat(baseline);
            }
            catch (Exception ex)
            {
                _warnings.Add($"[ClearRegions] {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the assembly, then adds a region named "Region-1" over the region's station range.
        /// A failure in either the assembly factory or the add is logged with the assembly name,
        /// and no label is recorded.
        /// </summary>
        private void CreateRegion(Baseline baseline, StationRegion stationRegion)
        {
            try
            {
                // Ensure the assembly block record exists.
                ObjectId asmId = _assemblyFactory.GetOrCreateAssembly(stationRegion);

                AddRegionCompat(
                    baseline,
                    regionName:   "Region-1",
                    startStation: stationRegion.StartStation,
                    endStation:   stationRegion.EndStation,
                    assemblyId:   asmId,
                    assemblyName: stationRegion.AssemblyName);

                _regionsCreated.Add(
                    $"{stationRegion.AssemblyName} [{stationRegion.StartStation:F2}–{stationRegion.EndStation:F2}]");
            }
            catch (Exception ex)
            {
                string msg = $"[CreateRegion] Failed for {stationRegion.AssemblyName}: {ex.Message}";
                _warnings.Add(msg);
            }
        }

        /// <summary>
        /// Tries every public static Corridor.Create overload that returns ObjectId, in reflection
        /// order, with arguments from TryBuildCorridorCreateArgs. The first call returning a valid
        /// ID wins, and thrown exceptions are swallowed. It then tries the CivilDocument collection
        /// probe, and throws if both routes fail.
        /// </summary>
        private ObjectId CreateCorridorCompat(string name, ObjectId alignmentId, ObjectId profileId)
        {
            // Preferred: Corridor.Create(...)
            foreach (MethodInfo m in typeof(Corridor)
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
                .Where(m => m.ReturnType == typeof(ObjectId))
                .ToArray())
            {
                if (!TryBuildCorridorCreateArgs(m, name, alignmentId, profileId, out object[] args))
                    continue;

                try
                {
                    // A static method, so the target passed to Invoke is null.
                    object created = m.Invoke(null, args);
                    if (created is ObjectId oid && oid.IsValid) return oid;
                }
                catch
                {
                    // Try next overload.
                }
            }

            // Fallback: _db.CivilDocument.CorridorCollection.Add(...) style.
            ObjectId created2 = TryCreateCorridorFromCivilDocumentCollection(name, alignmentId, profileId);
            if (created2.IsValid) return created2;

            throw new InvalidOperationException("No compatible Corridor.Create overload found for this Civil 3D version.");
        }

        /// <summary>
        /// Builds arguments from parameter types. A Database gets _db, every string gets the
        /// corridor name, and an ObjectId goes by its name hint. Bool, int, double and enum
        /// parameters get their declared default or zero, and any other optional parameter gets its
        /// default. Any other required type rejects the overload. Example: Create(Database db,
        /// string name, ObjectId alignmentId, ObjectId profileId) gives [_db, name, alignmentId,
        /// profileId].
        /// </summary>
        private bool TryBuildCorridorCreateArgs(
            MethodInfo               m,
            string                   name,
            ObjectId                 alignmentId,
            ObjectId                 profileId,
            out object[]             args)
        {
            args = null;
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                object[] a = new object[ps.Length];

                for (int i = 0; i < ps.Length; i++)
                {
                    ParameterInfo p = ps[i];
                    Type pt = p.ParameterType;
                    // Names are lowercased so that hints such as "alignmentId" or "profileId"
                    // match the substrings checked below.
                    string pn = (p.Name ?? string.Empty).ToLowerInvariant();

                    if (pt == typeof(Database)) { a[i] = _db; continue; }
                    if (pt == typeof(string)) { a[i] = name; continue; }
                    if (pt == typeof(ObjectId))
                    {
                        // Prefer semantic slots when parameter names hint at intent.
                        if (pn.Contains("align"))       { a[i] = alignmentId; continue; }
                        if (pn.Contains("profile"))     { a[i] = profileId; continue; }
                        // An ObjectId parameter whose name hints at neither alignment nor profile,
                        // such as "assemblyId", receives ObjectId.Null.
                        a[i] = ObjectId.Null;
                        continue;
                    }
                    if (pt == typeof(bool))  { a[i] = p.IsOptional ? p.DefaultValue : false; continue; }
                    if (pt == typeof(int))   { a[i] = p.IsOptional ? p.DefaultValue : 0;     continue; }
                    if (pt == typeof(double)){ a[i] = p.IsOptional ? p.DefaultValue : 0.0;   continue; }
                    // Activator.CreateInstance on an enum type yields its zero value.
                    if (pt.IsEnum)           { a[i] = p.IsOptional ? p.DefaultValue : Activator.CreateInstance(pt); continue; }
                    if (p.IsOptional)        { a[i] = p.DefaultValue; continue; }

                    // Unsupported required parameter type for this overload.
                    return false;
                }

                args = a;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the CivilDocument for the database and looks at each public non-indexed property
        /// with "Corridor" in its name. For a value whose type name contains "CorridorCollection",
        /// the fixed Add signatures are tried first. Then every Add or Create method is tried with
        /// the generic argument builder. An ObjectId or Corridor result is accepted, and any other
        /// outcome returns ObjectId.Null.
        /// </summary>
        private ObjectId TryCreateCorridorFromCivilDocumentCollection(
            string   name,
            ObjectId alignmentId,
            ObjectId profileId)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(_db);
                if (doc == null) return ObjectId.Null;

                // Probe for known collection-like properties via reflection.
                PropertyInfo[] props = doc.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .ToArray();

                foreach (PropertyInfo cp in props.Where(p => p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    object coll = null;
                    try
                    {
                        coll = cp.GetValue(doc);
                    }
                    catch
                    {
                        // Some collection getters are unavailable in certain API versions/contexts.
                        continue;
                    }

                    if (coll == null) continue;

                    Type collType = coll.GetType();
                    string collTypeName = collType.FullName ?? string.Empty;
                    // A value of a known collection type gets exact-signature matching before the
                    // looser name-and-type argument building below.
                    if (collTypeName.IndexOf("CorridorCollection", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ObjectId forCollection = TryCreateViaCorridorCollectionAdd(coll, name, alignmentId, profileId);
                        if (forCollection.IsValid) return forCollection;
                    }

                    MethodInfo[] methods = collType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                        .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal) ||
                                    string.Equals(m.Name, "Create", StringComparison.Ordinal))
                        .ToArray();

                    foreach (MethodInfo m in methods)
                    {
                        if (!TryBuildCorridorCreateArgs(m, name, alignmentId, profileId, out object[] args))
                            continue;
                        try
                        {
                            object created = m.Invoke(coll, args);
                            if (created is ObjectId oid && oid.IsValid) return oid;
                            if (created is Corridor corridor && corridor.ObjectId.IsValid) return corridor.ObjectId;
                        }
                        catch
                        {
                            // Try next method.
                        }
                    }
                }
            }
            catch
            {
                // Caller handles final failure.
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Calls only Add overloads whose parameter types exactly match one of five shapes, filling
        /// fixed names: "Baseline-1" for the baseline and "Region-1" for the region, with
        /// ObjectId.Null as the assembly. Example: (string, string, ObjectId, ObjectId) receives
        /// (name, "Baseline-1", alignmentId, profileId). Overloads of any other shape are skipped.
        /// </summary>
        private ObjectId TryCreateViaCorridorCollectionAdd(
            object   corridorCollection,
            string   corridorName,
            ObjectId alignmentId,
            ObjectId profileId)
        {
            try
            {
                Type collType = corridorCollection.GetType();
                MethodInfo[] addMethods = collType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal))
                    .ToArray();

                foreach (MethodInfo m in addMethods)
                {
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = null;

                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string))
                    {
                        args = new object[] { corridorName };
                    }
                    else if (ps.Length == 3 &&
                             ps[0].ParameterType == typeof(string) &&
                             ps[1].ParameterType == typeof(string) &&
                             ps[2].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId };
                    }
                    else if (ps.Length == 4 &&
                             ps[0].ParameterType == typeof(string) &&
                             ps[1].ParameterType == typeof(string) &&
                             ps[2].ParameterType == typeof(ObjectId) &&
                             ps[3].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId, profileId };
                    }
                    else if (ps.Length == 5 &&
                             ps[0].ParameterType == typeof(string) &&
                             ps[1].ParameterType == typeof(string) &&
                             ps[2].ParameterType == typeof(ObjectId) &&
                             ps[3].ParameterType == typeof(string) &&
                             ps[4].ParameterType == typeof(ObjectId))
                    {
                        // This shape has no profile slot; the trailing ObjectId receives Null.
                        args = new object[] { corridorName, "Baseline-1", alignmentId, "Region-1", ObjectId.Null };
                    }
                    else if (ps.Length == 6 &&
                             ps[0].ParameterType == typeof(string) &&
                             ps[1].ParameterType == typeof(string) &&
                             ps[2].ParameterType == typeof(ObjectId) &&
                             ps[3].ParameterType == typeof(ObjectId) &&
                             ps[4].ParameterType == typeof(string) &&
                             ps[5].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId, profileId, "Region-1", ObjectId.Null };
                    }

                    if (args == null) continue;

                    try
                    {
                        object created = m.Invoke(corridorCollection, args);
                        if (created is ObjectId oid && oid.IsValid) return oid;
                        if (created is Corridor corridor && corridor.ObjectId.IsValid) return corridor.ObjectId;
                    }
                    catch
                    {
                        // Try next signature.
                    }
                }
            }
            catch
            {
                // Caller handles overall fallback failure.
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Tries three routes in order and stops after the first that runs. First, RegionCount with
        /// GetRegion(int), erasing each region. Second, the region collection's parameterless
        /// Clear. Third, RemoveAt by index, or erasing each enumerated item. Erase failures are
        /// swallowed, so a route can finish with regions still present.
        /// </summary>
        private void ClearRegionsCompat(Baseline baseline)
        {
            if (baseline == null) return;

            Type bt = baseline.GetType();

            // Remove regions from baseline by index if possible.
            try
            {
                PropertyInfo riPi = bt.GetProperty("RegionCount");
                MethodInfo getRi = bt.GetMethod("GetRegion", new[] { typeof(int) });
                if (riPi != null && getRi != null)
                {
                    int count = Convert.ToInt32(riPi.GetValue(baseline));
                    // Walks from the highest index down, so if erasing shrinks the list, the lower
                    // indices still to be read stay valid.
                    for (int i = count - 1; i >= 0; i--)
                    {
                        object region = getRi.Invoke(baseline, new object[] { i });
                        EraseRegionObject(region);
                    }
                    // Returns even when the count is 0, so the collection routes are skipped
                    // whenever RegionCount and GetRegion exist.
                    return;
                }
            }
            catch
            {
                // Continue to alternate reflection path.
            }

            // Collection removal fallback for object-model variants
            string[] props = new[] { "BaselineRegions", "Regions" };
            foreach (string p in props)
            {
                try
                {
                    PropertyInfo pi = bt.GetProperty(p, BindingFlags.Instance | BindingFlags.Public);
                    object regionsObj = pi?.GetValue(baseline);
                    if (regionsObj == null) continue;

                    Type r = regionsObj.GetType();
                    MethodInfo clear = r.GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                    if (clear != null)
                    {
                        clear.Invoke(regionsObj, null);
                        return;
                    }

                    PropertyInfo cpi = r.GetProperty("Count", BindingFlags.Instance | BindingFlags.Public);
                    MethodInfo removeAt = r.GetMethod("RemoveAt", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                    if (cpi != null && removeAt != null)
                    {
                        int count = Convert.ToInt32(cpi.GetValue(regionsObj));
                        // Removes from the end: with a count of 3 it removes indices 2, 1 and 0,
                        // so each index is still in range when removed.
                        for (int i = count - 1; i >= 0; i--)
                            removeAt.Invoke(regionsObj, new object[] { i });
                        return;
                    }

                    // Last resort: enumerate snapshot and erase each item object.
                    if (regionsObj is System.Collections.IEnumerable enumerable)
                    {
                        // The items are copied into a list first, so erasing does not change the
                        // sequence being enumerated.
                        var snapshot = enumerable.Cast<object>().ToList();
                        foreach (object region in snapshot)
                            EraseRegionObject(region);
                        return;
                    }
                }
                catch
                {
                    // Try next property
                }
            }
        }

        /// <summary>
        /// First tries every baseline overload of RegionAdd, AddRegion and AddBaselineRegion, in
        /// that order. It then tries Add, Create, AddRegion and RegionAdd on each of four
        /// collection properties. The first call that does not throw ends the search. Overloads the
        /// argument builder rejects are skipped silently, and only calls that threw are listed in
        /// the final exception.
        /// </summary>
        private void AddRegionCompat(
            Baseline baseline,
            string   regionName,
            double   startStation,
            double   endStation,
            ObjectId assemblyId,
            string   assemblyName)
        {
            Type bt = baseline.GetType();
            var failures = new List<string>();

            string[] candidates = new[]
            {
                "RegionAdd",
                "AddRegion",
                "AddBaselineRegion",
            };

            foreach (string methodName in candidates)
            {
                foreach (MethodInfo m in bt.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(mm => string.Equals(mm.Name, methodName, StringComparison.Ordinal))
                    .ToArray())
                {
                    if (!TryBuildRegionAddArgs(
                            m,
                            regionName,
                            startStation,
                            endStation,
                            assemblyId,
                            assemblyName,
                            out object[] args))
                        continue;

                    try
                    {
                        m.Invoke(baseline, args);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Reflection wraps exceptions from the invoked method in another
                        // exception, so the inner message carries the API's own error.
                        string reason = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                        failures.Add($"{methodName} -> {m} args=[{string.Join(", ", args.Select(FormatArg))}] :: {reason}");
                    }
                }
            }

            // Try collection add when baseline exposes a region collection property.
            foreach (string propName in new[] { "BaselineRegions", "Regions", "RegionCollection", "CorridorRegions" })
            {
                try
                {
                    PropertyInfo pi = bt.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
                    object coll = pi?.GetValue(baseline);
                    if (coll == null) continue;

                    Type ct = coll.GetType();
                    foreach (MethodInfo m in ct.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(mm => string.Equals(mm.Name, "Add", StringComparison.Ordinal) ||
                                     string.Equals(mm.Name, "Create", StringComparison.Ordinal) ||
                                     string.Equals(mm.Name, "AddRegion", StringComparison.Ordinal) ||
                                     string.Equals(mm.Name, "RegionAdd", StringComparison.Ordinal))
                        .ToArray())
                    {
                        if (!TryBuildRegionAddArgs(
                                m,
                                regionName,
                                startStation,
                                endStation,
                                assemblyId,
                                assemblyName,
                                out object[] args))
                            continue;

                        try
                        {
                            object created = m.Invoke(coll, args);
                            // The returned object, if any, gets the assembly ID set afterwards,
                            // which covers overloads where no parameter received the assembly. A
                            // null or non-region return is ignored.
                            TrySetRegionAssemblyId(created, assemblyId);
                            return;
                        }
                        catch (Exception ex)
                        {
                            string reason = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                            failures.Add($"{propName}.{m.Name} -> {m} args=[{string.Join(", ", args.Select(FormatArg))}] :: {reason}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    failures.Add($"Property {propName} :: {ex.Message}");
                }
            }

            // At most eight failures are joined, keeping the message bounded. The fallback text
            // appears when no overload got as far as being invoked.
            string details = failures.Count == 0
                ? "No invocation attempts succeeded."
                : string.Join(" | ", failures.Take(8));
            throw new InvalidOperationException("No compatible baseline region-add API found. " + details);
        }

        /// <summary>
        /// Formats arguments for failure messages. A valid ObjectId shows its handle, and an
        /// invalid one shows as ObjectId(Null).
        /// </summary>
        private static string FormatArg(object arg)
        {
            if (arg == null) return "null";
            if (arg is ObjectId oid) return oid.IsValid ? $"ObjectId({oid.Handle})" : "ObjectId(Null)";
            return arg.ToString();
        }

        /// <summary>
        /// Maps parameters by type, then by name hint, and otherwise by position among same-typed
        /// parameters without a hint. Example: (string a, string b, double x, double y, ObjectId z)
        /// gives a=regionName, b=assemblyName (or "Baseline-1" if it is blank), x=startStation,
        /// y=endStation, and z=assemblyId if valid, else Null.
        /// </summary>
        private bool TryBuildRegionAddArgs(
            MethodInfo         m,
            string             regionName,
            double             startStation,
            double             endStation,
            ObjectId           assemblyId,
            string             assemblyName,
            out object[]       args)
        {
            args = null;
            try
            {
                ParameterInfo[] ps = m.GetParameters();
                object[] a = new object[ps.Length];
                int stringUsed = 0;
                int doubleUsed = 0;
                int objectIdUsed = 0;

                for (int i = 0; i < ps.Length; i++)
                {
                    ParameterInfo p = ps[i];
                    Type pt = p.ParameterType;
                    string pn = (p.Name ?? string.Empty).ToLowerInvariant();

                    if (pt == typeof(string))
                    {
                        // Prefer semantic mapping: the first "name/region" string
                        // gets the region name; a second string → baseline name or
                        // assembly name depending on context.
                        if (pn.Contains("assembly"))
                            a[i] = string.IsNullOrWhiteSpace(assemblyName) ? regionName : assemblyName;
                        else if (pn.Contains("baseline"))
                            a[i] = "Baseline-1";
                        else if (pn.Contains("region") || pn.Contains("name"))
                            a[i] = regionName;
                        else
                            a[i] = stringUsed++ == 0 ? regionName : (string.IsNullOrWhiteSpace(assemblyName) ? "Baseline-1" : assemblyName);
                        // The counter advances only for strings without a hint, so a hinted
                        // parameter such as "regionName" does not use up the first positional
                        // slot.
                        continue;
                    }

                    if (pt == typeof(double))
                    {
                        if (pn.Contains("start")) { a[i] = startStation; continue; }
                        if (pn.Contains("end"))   { a[i] = endStation;   continue; }
                        // With no hint, the first double gets the start station and every later
                        // one gets the end station.
                        a[i] = doubleUsed++ == 0 ? startStation : endStation;
                        continue;
                    }

                    if (pt == typeof(ObjectId))
                    {
                        if (pn.Contains("assembly"))
                            a[i] = assemblyId;
                        else
                            a[i] = (objectIdUsed++ == 0 && assemblyId.IsValid) ? assemblyId : ObjectId.Null;
                        continue;
                    }

                    // Provide safe defaults for common non-core parameters.
                    if (pt == typeof(int))  { a[i] = p.IsOptional ? p.DefaultValue : 0; continue; }
                    if (pt == typeof(bool)) { a[i] = p.IsOptional ? p.DefaultValue : false; continue; }
                    if (pt.IsEnum)          { a[i] = p.IsOptional ? p.DefaultValue : Activator.CreateInstance(pt); continue; }
                    if (p.IsOptional)       { a[i] = p.DefaultValue; continue; }

                    // Rejecting the overload lets the caller move on to the next candidate without
                    // invoking it.
                    return false; // Unsupported required parameter type for this overload.
                }

                args = a;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the first writable ObjectId property among AssemblyId and AppliedAssemblyId. It
        /// does nothing for a null region or an invalid ID, and ignores any exception.
        /// </summary>
        private void TrySetRegionAssemblyId(object region, ObjectId assemblyId)
        {
            if (region == null || !assemblyId.IsValid) return;
            try
            {
                Type rt = region.GetType();
                string[] idProps = new[] { "AssemblyId", "AppliedAssemblyId" };
                foreach (string p in idProps)
                {
                    PropertyInfo pi = rt.GetProperty(p, BindingFlags.Instance | BindingFlags.Public);
                    if (pi != null && pi.CanWrite && pi.PropertyType == typeof(ObjectId))
                    {
                        pi.SetValue(region, assemblyId);
                        return;
                    }
                }
            }
            catch
            {
                // Leave as-is when property cannot be set.
            }
        }

        /// <summary>
        /// Invokes a public parameterless Erase found by reflection. If none exists or it throws,
        /// and the region is a DBObject, it reopens the object for write through the transaction
        /// and erases it. All exceptions are swallowed, so callers cannot tell whether the region
        /// was actually erased.
        /// </summary>
        private void EraseRegionObject(object region)
        {
            if (region == null) return;

            // Primary: object exposes an Erase() method
            try
            {
                MethodInfo erase = region.GetType().GetMethod("Erase", Type.EmptyTypes);
                if (erase != null)
                {
                    erase.Invoke(region, null);
                    return;
                }
            }
            catch
            {
                // Continue with DBObject fallback.
            }

            // Fallback: erase via transaction-acquired DBObject
            try
            {
                if (region is DBObject dbObj)
                {
                    // The false argument means an already erased object is not opened, and that
                    // case ends in the catch below.
                    DBObject fresh = _tr.GetObject(dbObj.ObjectId, OpenMode.ForWrite, false) as DBObject;
                    fresh?.Erase();
                }
            }
            catch
            {
                // If erase is unsupported on this object/version, leave as-is.
            }
        }

    }
}
