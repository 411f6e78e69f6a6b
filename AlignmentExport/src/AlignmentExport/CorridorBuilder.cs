/*
 * Builds or refreshes a Civil 3D corridor from a list of ExportGroup entries, working inside a
 * transaction that the caller supplies. BuildCorridor looks up a model-space corridor by its
 * configured name. Unless UpdateExistingCorridor is set, it erases that corridor and creates a new
 * one. It then takes the first baseline and either clears it and re-adds every entry, or merges
 * each entry into the existing region it overlaps most, and rebuilds the corridor at the end.
 * Nearly every Civil 3D call is made through reflection: candidate method and property names are
 * tried in turn, and arguments are filled by parameter type and name. Most failures are recorded
 * as strings in the report lists, while empty input or a failed corridor creation throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.ApplicationServices;

namespace AlignmentExport
{
    /// <summary>
    /// A single instance keeps adding to its three report lists across every BuildCorridor call,
    /// because nothing here ever clears them.
    /// </summary>
    public class CorridorBuilder
    {
        /// <summary>
        /// Every object opened by this class goes through this transaction, and the class never
        /// commits or aborts it, so that stays with the caller.
        /// </summary>
        private readonly Autodesk.AutoCAD.DatabaseServices.Transaction _transaction;
        private readonly Database _database;
        private readonly CorridorConfig _config;
        private readonly AssemblyBuilder _assemblyBuilder;

        // 记录每个区域的添加结果（供 CLI 报告）
        public IReadOnlyList<string> CreatedRegions() { return _createdRegions.AsReadOnly(); }      // 成功
        /// <summary>
        /// Merged entries carry a " (replaced)" suffix when the in-place update failed and the
        /// region was removed and added again.
        /// </summary>
        public IReadOnlyList<string> MergedRegions() { return _mergedRegions.AsReadOnly(); }      // 已复用/更新
        public IReadOnlyList<string> Errors() { return _errors.AsReadOnly(); }      // 失败
        /// <summary>
        /// Entries are formatted as "dmk [dmf–dmg]" with two decimals, e.g. "X [150.00–300.00]", in
        /// the order the regions were handled.
        /// </summary>
        private readonly List<string> _createdRegions = new List<string>(); // 成功
        private readonly List<string> _mergedRegions = new List<string>(); // 已复用/更新
        /// <summary>
        /// Each message starts with a bracketed tag naming the step that failed, e.g.
        /// "[CreateRegion]" or "[MergeRegions]".
        /// </summary>
        private readonly List<string> _errors = new List<string>(); // 失败

        /// <summary>
        /// All four dependencies are required; a null argument throws ArgumentNullException
        /// carrying the parameter name.
        /// </summary>
        public CorridorBuilder(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database db, CorridorConfig config, AssemblyBuilder assemblyFactory)
        {
            _transaction = tr ?? throw new ArgumentNullException("tr");
            _database = db ?? throw new ArgumentNullException("db");
            _config = config ?? throw new ArgumentNullException("config");
            _assemblyBuilder = assemblyFactory ?? throw new ArgumentNullException("assemblyFactory");
        }

        /// <summary>
        /// Returns the id of the corridor it built or reused. A returned id does not mean every
        /// region went in; failed regions appear only in Errors().
        /// </summary>
        public ObjectId BuildCorridor(IList<ExportGroup> regions, ObjectId alignmentId, ObjectId profileId)
        {
            // The check runs before any database change, so with empty input no existing corridor
            // is erased and none is created.
            if (regions == null || regions.Count == 0)
                throw new ArgumentException("No regions provided.", "regions");

            // In replace mode this erases any same-named corridor and creates a new one. Its
            // regions are therefore already gone before ClearRegions runs.
            ObjectId corridorId = GetOrCreateCorridor(alignmentId, profileId);
            using (Corridor corridor = (Corridor)_transaction.GetObject(corridorId, OpenMode.ForWrite))
            {
                // Only the first baseline receives regions; any other baselines on a reused
                // corridor are left as they are.
                Baseline firstBaseline = GetOrCreateBaseline(corridor, alignmentId, profileId);

                // 默认先清空现有区域，再加入相邻区。否则后续区域会基于“叠加后的 assembly 状态”计算，
                // 例如 A(150-300) + B(290-410) 会在后续继续叠加前一个 C/PAVE1 区，形成 C/PAVE1。
                // 如需保留原有区域再叠加，可配置 config.UpdateExistingCorridor=true。
                if (_config.UpdateExistingCorridor)
                {
                    // Merge mode keeps existing regions and adjusts them, so it only makes sense
                    // together with the reused corridor returned by GetOrCreateCorridor.
                    MergeRegions(firstBaseline, regions);
                }
                else
                {
                    // Clearing must come before adding. Otherwise the new regions would sit next
                    // to the old ones on the same baseline.
                    ClearRegions(firstBaseline);
                    AddRegions(firstBaseline, regions);
                }
                // Rebuild runs once, after all regions are placed. It runs even when some regions
                // failed and were only logged.
                corridor.Rebuild();
            }

            return corridorId;
        }

        /// <summary>
        /// The result depends on UpdateExistingCorridor. When true, a same-named corridor is
        /// returned as is; when false, it is erased and recreated. When no corridor with that name
        /// exists, a new one is created.
        /// </summary>
        private ObjectId GetOrCreateCorridor(ObjectId alignmentId, ObjectId profileId)
        {
            string corridorName = _config.EffectiveCorridorName();
            ObjectId existingCorridor = FindCorridorByName(corridorName);
            if (existingCorridor != ObjectId.Null)
            {
                if (_config.UpdateExistingCorridor)
                {
                    // The reused corridor keeps its baselines and regions, which MergeRegions then
                    // matches against.
                    return existingCorridor;
                }

                // 测试/重复执行模式：默认重建走廊，避免重复区域或旧 assembly 状态继续叠加。
                using (Corridor oldCorridor = (Corridor)_transaction.GetObject(existingCorridor, OpenMode.ForWrite))
                {
                    // The erase happens inside the caller's transaction, so aborting that
                    // transaction brings the old corridor back.
                    oldCorridor.Erase();
                }
                return CreateCorridor(corridorName, alignmentId, profileId);
            }

            return CreateCorridor(corridorName, alignmentId, profileId);
        }

        /// <summary>
        /// Creation and the layer change are separate steps: the new object is opened for write
        /// again just to set CorridorLayer.
        /// </summary>
        private ObjectId CreateCorridor(string corridorName, ObjectId alignmentId, ObjectId profileId)
        {
            ObjectId corridorId = CreateCorridorObject(corridorName, alignmentId, profileId);

            using (Corridor corridor = (Corridor)_transaction.GetObject(corridorId, OpenMode.ForWrite))
            {
                corridor.Layer = _config.CorridorLayer;
            }

            return corridorId;
        }

        /// <summary>
        /// Scans only model space and returns the first corridor whose name matches ignoring case,
        /// so "Main" matches "MAIN". Any exception is logged and treated as not found, which leads
        /// the caller to create a new corridor.
        /// </summary>
        private ObjectId FindCorridorByName(string corridorName)
        {
            try
            {
                using (BlockTable blockTable = (BlockTable)_transaction.GetObject(_database.BlockTableId, OpenMode.ForRead))
                using (BlockTableRecord space = (BlockTableRecord)_transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                {
                    foreach (ObjectId id in space)
                    {
                        // Filtering on the runtime class name means only corridor entities get
                        // opened, not every entity in model space.
                        if (id.ObjectClass.Name != "AeccDbCorridor") continue;
                        Corridor corridor = _transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Corridor;
                        if (corridor != null && string.Equals(corridor.Name, corridorName, StringComparison.OrdinalIgnoreCase))
                            return id;
                    }
                }
            }
            catch (Exception ex)
            {
                _errors.Add("[FindCorridorByName] " + ex.Message);
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns baseline 0 when the corridor already has one. This includes a baseline made by a
        /// creation overload that adds "Baseline-1". Otherwise it adds a baseline named "Baseline"
        /// on the given alignment and profile.
        /// </summary>
        private Baseline GetOrCreateBaseline(Corridor corridor, ObjectId alignmentId, ObjectId profileId)
        {
            if (corridor.Baselines != null && corridor.Baselines.Count > 0)
                return corridor.Baselines[0];

            return corridor.Baselines.Add("Baseline", alignmentId, profileId);
        }

        /// <summary>
        /// Each entry is handled on its own. AddRegion catches its own exceptions, so one failing
        /// entry does not stop the ones after it.
        /// </summary>
        private void AddRegions(Baseline baseline, IList<ExportGroup> regions)
        {
            // 同一 StationRange 相邻多区：用补丁区(host)+主墙(foreign)共存；其余不相交区独立叠加。
            // 逐区调用单区处理，避免 region.Create 把相邻区合并成同一个顶层区。
            foreach (ExportGroup region in regions)
                AddRegion(baseline, region);
        }

        // Merge mode: update the best-overlapping existing region; add a new region where none overlaps.
        private void MergeRegions(Baseline baseline, IList<ExportGroup> regions)
        {
            // The existing regions are read once up front. Regions added inside this loop
            // therefore never become match candidates for later entries.
            List<object> existing = GetExistingRegions(baseline);
            // Tracks regions already matched, so two entries can never update the same existing
            // region.
            HashSet<object> usedExisting = new HashSet<object>();

            foreach (ExportGroup region in regions)
            {
                object bestMatch = null;
                // Starting at zero with a strict comparison means only a positive overlap can
                // match. Ranges that merely touch, such as 150–300 and 300–450, overlap by 0 and
                // lead to a new region.
                double bestOverlap = 0.0;

                foreach (object candidate in existing)
                {
                    if (usedExisting.Contains(candidate)) continue;

                    double startValue;
                    double endValue;
                    // Candidates whose stations cannot be read through reflection are skipped
                    // rather than treated as zero-length.
                    if (!TryGetStations(candidate, out startValue, out endValue)) continue;

                    double overlap = OverlapLength(startValue, endValue, region.dmf(), region.dmg());
                    // On a tie the earlier candidate wins. Example: entry 290–410 against existing
                    // 150–300 (overlap 10) and 300–450 (overlap 110) picks the second.
                    if (overlap <= bestOverlap) continue;

                    bestOverlap = overlap;
                    bestMatch = candidate;
                }

                if (bestMatch == null || bestOverlap <= 0.0)
                {
                    AddRegion(baseline, region);
                    continue;
                }

                // The match is marked used before the update is tried. Even if both update and
                // removal fail, later entries will not pick this region.
                usedExisting.Add(bestMatch);
                ObjectId assemblyId = _assemblyBuilder.ResolveAssembly(region);
                string updateError;

                // dmf() and dmg() become the new start and end stations, and dmk() becomes the
                // assembly name where the region exposes one.
                if (TryUpdateRegion(bestMatch, region.dmf(), region.dmg(), assemblyId, region.dmk(), out updateError))
                {
                    _mergedRegions.Add($"{region.dmk()} [{region.dmf():F2}–{region.dmg():F2}]");
                    continue;
                }

                string removeError;
                // If in-place update fails, the region is removed so the replacement does not
                // stack on top of it. If removal also fails, nothing is added for this entry.
                if (!TryRemoveRegion(baseline, bestMatch, out removeError))
                {
                    _errors.Add("[MergeRegions] Could not update or remove region: " + updateError + "; remove: " + removeError);
                    continue;
                }

                try
                {
                    // The replacement uses the same fixed region name "Region-1" and the same add
                    // path that AddRegion uses.
                    AddBaselineRegion(
                        baseline,
                        "Region-1",
                        region.dmf(),
                        region.dmg(),
                        assemblyId,
                        region.dmk());

                    _mergedRegions.Add($"{region.dmk()} [{region.dmf():F2}–{region.dmg():F2}] (replaced)");
                }
                catch (Exception replaceEx)
                {
                    _errors.Add("[MergeRegions] Replace fallback failed: " + replaceEx.Message);
                }
            }
        }

        /// <summary>
        /// Normalises each pair with Min/Max so reversed ranges still work. Example: (300,150)
        /// against (290,410) gives start max(150,290)=290 and end min(300,410)=300, so the overlap
        /// is 10. Disjoint ranges produce a negative difference, which is clamped to 0.
        /// </summary>
        private static double OverlapLength(double aStart, double aEnd, double bStart, double bEnd)
        {
            double overlapStart = Math.Max(Math.Min(aStart, aEnd), Math.Min(bStart, bEnd));
            double overlapEnd = Math.Min(Math.Max(aStart, aEnd), Math.Max(bStart, bEnd));
            return Math.Max(0.0, overlapEnd - overlapStart);
        }

        /// <summary>
        /// Tries "BaselineRegions" and then "Regions", returning the first non-empty collection
        /// with nulls filtered out. An empty first collection still lets the second name be tried.
        /// Any exception is swallowed, and the result is an empty list when nothing is found or the
        /// baseline is null.
        /// </summary>
        private List<object> GetExistingRegions(Baseline baseline)
        {
            List<object> regions = new List<object>();
            if (baseline == null) return regions;

            Type baselineType = baseline.GetType();
            string[] candidateNames = { "BaselineRegions", "Regions" };

            foreach (string name in candidateNames)
            {
                try
                {
                    PropertyInfo prop = baselineType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    System.Collections.IEnumerable col = prop?.GetValue(baseline, null) as System.Collections.IEnumerable;
                    if (col == null) continue;

                    regions = col.Cast<object>().Where(x => x != null).ToList();
                    if (regions.Count > 0) return regions;
                }
                catch { }
            }

            return regions;
        }

        private bool TryGetStations(object region, out double startValue, out double endValue)
        {
            startValue = 0.0;
            endValue = 0.0;
            if (region == null) return false;

            try
            {
                Type type = region.GetType();
                PropertyInfo startProp = type.GetProperty("StartStation", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo endProp = type.GetProperty("EndStation", BindingFlags.Public | BindingFlags.Instance);
                if (startProp == null || endProp == null) return false;

                startValue = Convert.ToDouble(startProp.GetValue(region, null));
                endValue = Convert.ToDouble(endProp.GetValue(region, null));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the stations, at most one assembly-id property and at most one assembly-name
        /// property, each only if it is writable. Success means at least one write happened, so a
        /// region whose only writable properties are the stations still returns true.
        /// </summary>
        private bool TryUpdateRegion(object region, double startValue, double endValue, ObjectId assemblyId, string assemblyName, out string error)
        {
            error = string.Empty;
            if (region == null)
            {
                error = "Region is null.";
                return false;
            }

            try
            {
                bool changed = false;
                Type type = region.GetType();
                PropertyInfo startProp = type.GetProperty("StartStation", BindingFlags.Public | BindingFlags.Instance);
                if (startProp != null && startProp.CanWrite)
                {
                    startProp.SetValue(region, startValue, null);
                    changed = true;
                }

                PropertyInfo endProp = type.GetProperty("EndStation", BindingFlags.Public | BindingFlags.Instance);
                if (endProp != null && endProp.CanWrite)
                {
                    endProp.SetValue(region, endValue, null);
                    changed = true;
                }

                // Only the first writable ObjectId-typed property among these names is set; the
                // break stops it from also setting the second.
                string[] assemblyIdNames = { "AssemblyId", "AppliedAssemblyId" };
                foreach (string name in assemblyIdNames)
                {
                    PropertyInfo prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(ObjectId))
                    {
                        prop.SetValue(region, assemblyId, null);
                        changed = true;
                        break;
                    }
                }

                // A property of another type with one of these names is passed over, because of
                // the exact typeof(string) check.
                string[] assemblyNameNames = { "AssemblyName", "AppliedAssemblyName" };
                foreach (string name in assemblyNameNames)
                {
                    PropertyInfo prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(region, assemblyName, null);
                        changed = true;
                        break;
                    }
                }

                if (!changed)
                {
                    error = "No writable station/assembly properties found.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Tries three ways in order: a Remove overload that takes the region's exact runtime type,
        /// then an index search plus RemoveAt, then a direct Erase. Erase hides its own failures,
        /// so a true result after that last step only means removal was attempted.
        /// </summary>
        private bool TryRemoveRegion(Baseline baseline, object region, out string error)
        {
            error = string.Empty;
            if (baseline == null || region == null)
            {
                error = "baseline/region null.";
                return false;
            }

            try
            {
                Type baselineType = baseline.GetType();
                string[] candidateProps = { "BaselineRegions", "Regions" };

                foreach (string propName in candidateProps)
                {
                    PropertyInfo prop = baselineType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    object col = prop?.GetValue(baseline, null);
                    if (col == null) continue;

                    Type colType = col.GetType();
                    // The overload is looked up by the exact runtime type of the region, so a
                    // Remove that takes only a base type may not be found by this lookup.
                    MethodInfo remove = colType.GetMethod("Remove", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { region.GetType() }, null);
                    if (remove != null)
                    {
                        remove.Invoke(col, new object[] { region });
                        return true;
                    }

                    PropertyInfo countProp = colType.GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
                    MethodInfo getItem = colType.GetMethod("get_Item", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
                    MethodInfo removeAt = colType.GetMethod("RemoveAt", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
                    if (countProp != null && getItem != null && removeAt != null)
                    {
                        int count = Convert.ToInt32(countProp.GetValue(col, null));
                        // Matching is by reference identity, not Equals, so only the same wrapper
                        // instance that was read earlier counts as a match.
                        for (int i = 0; i < count; i++)
                        {
                            object item = getItem.Invoke(col, new object[] { i });
                            if (!ReferenceEquals(item, region)) continue;
                            removeAt.Invoke(col, new object[] { i });
                            return true;
                        }
                    }
                }

                // This step is reached only when neither collection property yielded a usable
                // Remove or index method. It also runs when the region was not found by the index
                // search.
                Erase(region);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Any exception while clearing is logged, and BuildCorridor still goes on to add the new
        /// regions.
        /// </summary>
        private void ClearRegions(Baseline baseline)
        {
            try
            {
                RemoveAllRegions(baseline);
            }
            catch (Exception ex)
            {
                _errors.Add("[ClearRegions] " + ex.Message);
            }
        }

        /// <summary>
        /// Assembly resolution sits inside the try, so a failure there is logged for this entry
        /// just like a failure to add the region.
        /// </summary>
        private void AddRegion(Baseline baseline, ExportGroup region)
        {
            try
            {
                ObjectId assemblyId = _assemblyBuilder.ResolveAssembly(region);

                AddBaselineRegion(
                    baseline,
                    "Region-1",
                    region.dmf(),
                    region.dmg(),
                    assemblyId,
                    region.dmk());

                _createdRegions.Add($"{region.dmk()} [{region.dmf():F2}–{region.dmg():F2}]");
            }
            catch (Exception ex)
            {
                string msg = "[CreateRegion] Failed for " + region.dmk() + ": " + ex.Message;
                _errors.Add(msg);
            }
        }

        /// <summary>
        /// Tries public static Corridor.Create overloads that return ObjectId, in reflection order.
        /// The first one whose arguments can be built and that returns a valid id wins. If none
        /// does, it falls back to the document's corridor collections, and throws only when that
        /// also fails.
        /// </summary>
        private ObjectId CreateCorridorObject(string corridorName, ObjectId alignmentId, ObjectId profileId)
        {
            foreach (MethodInfo method in typeof(Corridor).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => string.Equals(m.Name, "Create", StringComparison.Ordinal))
                .Where(m => m.ReturnType == typeof(ObjectId))
                .ToArray())
            {
                object[] args;
                if (!TryBuildCorridorArgs(method, corridorName, alignmentId, profileId, out args))
                    continue;

                try
                {
                    object result = method.Invoke(null, args);
                    if (result is ObjectId)
                    {
                        ObjectId corridorId = (ObjectId)result;
                        // An overload that runs but returns an invalid id is treated like a
                        // failure, and the next overload is tried.
                        if (corridorId.IsValid) return corridorId;
                    }
                }
                catch
                {
                    // try next overload
                }
            }

            ObjectId createdByDocument = CreateCorridorViaDocument(corridorName, alignmentId, profileId);
            if (createdByDocument.IsValid) return createdByDocument;

            throw new InvalidOperationException("No compatible Corridor.Create overload found for this Civil 3D version.");
        }

        /// <summary>
        /// Fills each parameter by its type. Example: Create(Database db, string name, ObjectId
        /// alignmentId, ObjectId profileId) gets [_database, corridorName, alignmentId, profileId].
        /// Every string parameter receives corridorName. A required parameter of any type not
        /// handled below makes the overload unusable.
        /// </summary>
        private bool TryBuildCorridorArgs(MethodInfo method, string corridorName, ObjectId alignmentId, ObjectId profileId, out object[] args)
        {
            args = null;
            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];

                for (int i = 0; i < parameters.Length; i++)
                {
                    ParameterInfo p = parameters[i];
                    Type pt = p.ParameterType;
                    string pn = (p.Name ?? string.Empty).ToLowerInvariant();

                    if (pt == typeof(Database))
                    {
                        values[i] = _database;
                        continue;
                    }

                    if (pt == typeof(string))
                    {
                        values[i] = corridorName;
                        continue;
                    }

                    if (pt == typeof(ObjectId))
                    {
                        // The match is on a lowercase substring, so a parameter named
                        // "baseAlignmentId" gets the alignment. An ObjectId parameter matching
                        // neither name gets ObjectId.Null.
                        if (pn.Contains("align")) values[i] = alignmentId;
                        else if (pn.Contains("profile")) values[i] = profileId;
                        else values[i] = ObjectId.Null;
                        continue;
                    }

                    if (pt == typeof(bool))
                    {
                        // Optional parameters keep their declared default; required ones get
                        // false, 0 or 0.0 in the branches below.
                        values[i] = p.IsOptional ? p.DefaultValue : false;
                        continue;
                    }

                    if (pt == typeof(int))
                    {
                        values[i] = p.IsOptional ? p.DefaultValue : 0;
                        continue;
                    }

                    if (pt == typeof(double))
                    {
                        values[i] = p.IsOptional ? p.DefaultValue : 0.0;
                        continue;
                    }

                    if (pt.IsEnum)
                    {
                        // For a required enum parameter, Activator.CreateInstance gives the enum's
                        // zero value.
                        values[i] = p.IsOptional ? p.DefaultValue : Activator.CreateInstance(pt);
                        continue;
                    }

                    if (p.IsOptional)
                    {
                        values[i] = p.DefaultValue;
                        continue;
                    }

                    return false;
                }

                args = values;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks at CivilDocument properties that have "Corridor" in their name and no index
        /// parameters. Each value whose type name contains "CorridorCollection" first goes through
        /// the fixed-signature matcher. Then any Add or Create method on the value is tried with
        /// the generic argument builder. A result counts when it is a valid ObjectId or a Corridor
        /// with a valid id.
        /// </summary>
        private ObjectId CreateCorridorViaDocument(string corridorName, ObjectId alignmentId, ObjectId profileId)
        {
            try
            {
                CivilDocument civilDoc = CivilDocument.GetCivilDocument(_database);
                if (civilDoc == null) return ObjectId.Null;

                PropertyInfo[] docProps = civilDoc.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Where(p => p.Name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToArray();

                foreach (PropertyInfo docProp in docProps)
                {
                    object collection = null;
                    try
                    {
                        // A property getter that throws is skipped, so one broken property does
                        // not stop the search.
                        collection = docProp.GetValue(civilDoc, null);
                    }
                    catch
                    {
                        continue;
                    }

                    if (collection == null) continue;

                    string collectionTypeName = collection.GetType().FullName ?? string.Empty;
                    if (collectionTypeName.IndexOf("CorridorCollection", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        ObjectId result = AddToCorridorCollection(collection, corridorName, alignmentId, profileId);
                        if (result.IsValid) return result;
                    }

                    MethodInfo[] methods = collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal) || string.Equals(m.Name, "Create", StringComparison.Ordinal))
                        .ToArray();

                    foreach (MethodInfo mi in methods)
                    {
                        object[] args;
                        if (!TryBuildCorridorArgs(mi, corridorName, alignmentId, profileId, out args))
                            continue;

                        try
                        {
                            object result = mi.Invoke(collection, args);
                            if (result is ObjectId)
                            {
                                ObjectId id = (ObjectId)result;
                                if (id.IsValid) return id;
                            }

                            Corridor corridor = result as Corridor;
                            if (corridor != null && corridor.ObjectId.IsValid)
                                return corridor.ObjectId;
                        }
                        catch
                        {
                            // try next method
                        }
                    }
                }
            }
            catch
            {
                // ignore and return Null
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Only Add overloads with one of five exact signatures are tried; any other signature is
        /// skipped. The baseline is named "Baseline-1" and the region "Region-1", and the region
        /// gets ObjectId.Null as its assembly.
        /// </summary>
        private ObjectId AddToCorridorCollection(object collection, string corridorName, ObjectId alignmentId, ObjectId profileId)
        {
            try
            {
                MethodInfo[] methods = collection.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => string.Equals(m.Name, "Add", StringComparison.Ordinal))
                    .ToArray();

                foreach (MethodInfo m in methods)
                {
                    ParameterInfo[] pars = m.GetParameters();
                    object[] args = null;

                    if (pars.Length == 1 && pars[0].ParameterType == typeof(string))
                    {
                        args = new object[] { corridorName };
                    }
                    else if (pars.Length == 3 && pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(string) && pars[2].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId };
                    }
                    else if (pars.Length == 4 && pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(string) && pars[2].ParameterType == typeof(ObjectId) && pars[3].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId, profileId };
                    }
                    else if (pars.Length == 5 && pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(string) && pars[2].ParameterType == typeof(ObjectId) && pars[3].ParameterType == typeof(string) && pars[4].ParameterType == typeof(ObjectId))
                    {
                        // This five-argument form supplies no profile, so profileId goes unused on
                        // this path.
                        args = new object[] { corridorName, "Baseline-1", alignmentId, "Region-1", ObjectId.Null };
                    }
                    else if (pars.Length == 6 && pars[0].ParameterType == typeof(string) && pars[1].ParameterType == typeof(string) && pars[2].ParameterType == typeof(ObjectId) && pars[3].ParameterType == typeof(ObjectId) && pars[4].ParameterType == typeof(string) && pars[5].ParameterType == typeof(ObjectId))
                    {
                        args = new object[] { corridorName, "Baseline-1", alignmentId, profileId, "Region-1", ObjectId.Null };
                    }

                    if (args == null) continue;

                    try
                    {
                        object result = m.Invoke(collection, args);
                        if (result is ObjectId)
                        {
                            ObjectId id = (ObjectId)result;
                            if (id.IsValid) return id;
                        }

                        Corridor corridor = result as Corridor;
                        if (corridor != null && corridor.ObjectId.IsValid)
                            return corridor.ObjectId;
                    }
                    catch
                    {
                        // try next method
                    }
                }
            }
            catch
            {
                // ignore and return Null
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Prefers RegionCount with GetRegion(int) and erases from the last index down, so erasing
        /// does not shift the indices still to be visited. Otherwise it tries, on the first usable
        /// collection property, Clear, then RemoveAt from the end, then erasing each item.
        /// </summary>
        private void RemoveAllRegions(Baseline baseline)
        {
            if (baseline == null) return;

            Type baselineType = baseline.GetType();
            try
            {
                PropertyInfo countProp = baselineType.GetProperty("RegionCount");
                MethodInfo getNth = baselineType.GetMethod("GetRegion", new Type[] { typeof(int) });

                if (countProp != null && getNth != null)
                {
                    int count = Convert.ToInt32(countProp.GetValue(baseline));
                    for (int i = count - 1; i >= 0; i--)
                    {
                        object region = getNth.Invoke(baseline, new object[] { i });
                        Erase(region);
                    }
                    // This return skips the collection fallback even when RegionCount is 0.
                    return;
                }
            }
            catch
            {
                // fallback below
            }

            string[] candidateProps = { "BaselineRegions", "Regions" };
            foreach (string propName in candidateProps)
            {
                try
                {
                    PropertyInfo prop = baselineType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    object col = prop?.GetValue(baseline, null);
                    if (col == null) continue;

                    Type colType = col.GetType();
                    MethodInfo clear = colType.GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (clear != null)
                    {
                        clear.Invoke(col, null);
                        break;
                    }

                    PropertyInfo countProp = colType.GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
                    MethodInfo removeAt = colType.GetMethod("RemoveAt", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
                    if (countProp != null && removeAt != null)
                    {
                        int count = Convert.ToInt32(countProp.GetValue(col, null));
                        // Going from high to low keeps each remaining index valid: with three
                        // items it removes index 2, then 1, then 0.
                        for (int i = count - 1; i >= 0; i--)
                            removeAt.Invoke(col, new object[] { i });
                        break;
                    }

                    System.Collections.IEnumerable enumerable = col as System.Collections.IEnumerable;
                    if (enumerable == null) continue;
                    // ToList takes a snapshot first, so erasing items does not change the
                    // collection while it is being enumerated.
                    foreach (object r in enumerable.Cast<object>().ToList())
                        Erase(r);
                }
                catch
                {
                    // try next property
                    continue;
                }

                // Stops after the first collection handled without an exception. Null or
                // non-enumerable values, and ones that threw, move on to the next name.
                break;
            }
        }

        /// <summary>
        /// Tries the baseline's own RegionAdd, AddRegion and AddBaselineRegion overloads in that
        /// order. Then it tries Add, Create, AddRegion and RegionAdd on the region-collection
        /// properties. The first invocation that does not throw ends the search. Each failed
        /// invocation is recorded, and at the end an exception lists them.
        /// </summary>
        private void AddBaselineRegion(Baseline baseline, string regionName, double startStation, double endStation, ObjectId assemblyId, string assemblyName)
        {
            Type baselineType = baseline.GetType();
            List<string> attempts = new List<string>();

            // Prefer explicit Baseline APIs. A corridor-level Add/Create can also exist, but it is not
            // guaranteed to put the region into the baseline's BaselineRegions list, which later makes
            // RebuildStationRanges look for an assembly that was never attached.
            string[] preferredMethodNames = new string[] { "RegionAdd", "AddRegion", "AddBaselineRegion" };
            for (int pass = 0; pass < preferredMethodNames.Length; pass++)
            {
                string methodName = preferredMethodNames[pass];

                MethodInfo[] addMethods = baselineType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where((MethodInfo m) => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                    .ToArray();

                for (int i = 0; i < addMethods.Length; i++)
                {
                    MethodInfo m = addMethods[i];
                    object[] args;
                    // Overloads whose parameters BuildArgs cannot fill are skipped without being
                    // recorded as attempts.
                    if (!BuildArgs(m, regionName, startStation, endStation, assemblyId, assemblyName, out args))
                        continue;

                    try
                    {
                        m.Invoke(baseline, args);
                        return;
                    }
                    catch (Exception ex0)
                    {
                        // Invoke wraps the called method's exception in a
                        // TargetInvocationException, so the inner message is the API's own error
                        // text.
                        string inner0 = ex0.InnerException != null ? ex0.InnerException.Message : ex0.Message;
                        attempts.Add(methodName + " -> " + m + " args=[" + string.Join(", ", args.Select(DescribeArg)) + "] :: " + inner0);
                    }
                }
            }

            // Collection fallback: some APIs attach regions through a region collection rather than a direct Add.
            string[] candidateProps = new string[] { "BaselineRegions", "Regions", "RegionCollection", "CorridorRegions" };
            for (int i = 0; i < candidateProps.Length; i++)
            {
                string propName = candidateProps[i];

                try
                {
                    PropertyInfo prop = baselineType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    object col = prop?.GetValue(baseline, null);
                    if (col == null) continue;

                    MethodInfo[] addMethods = col.GetType()
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where((MethodInfo m) =>
                            string.Equals(m.Name, "Add", StringComparison.Ordinal) ||
                            string.Equals(m.Name, "Create", StringComparison.Ordinal) ||
                            string.Equals(m.Name, "AddRegion", StringComparison.Ordinal) ||
                            string.Equals(m.Name, "RegionAdd", StringComparison.Ordinal))
                        .ToArray();

                    for (int j = 0; j < addMethods.Length; j++)
                    {
                        MethodInfo m = addMethods[j];
                        object[] args;
                        if (!BuildArgs(m, regionName, startStation, endStation, assemblyId, assemblyName, out args))
                            continue;

                        try
                        {
                            object created = m.Invoke(col, args);
                            // Collection-level adds may not take an assembly argument, so the
                            // assembly is set on the returned object afterwards if it exposes a
                            // writable id.
                            AttachAssemblyIfPossible(created, assemblyId);
                            return;
                        }
                        catch (Exception ex1)
                        {
                            string inner1 = ex1.InnerException != null ? ex1.InnerException.Message : ex1.Message;
                            attempts.Add(propName + "." + m.Name + " -> " + m + " args=[" + string.Join(", ", args.Select(DescribeArg)) + "] :: " + inner1);
                        }
                    }
                }
                catch (Exception exOuter)
                {
                    attempts.Add("Property " + propName + " :: " + exOuter.Message);
                }
            }

            // Take(8) keeps the message bounded. When every overload was skipped, or no collection
            // was found, only the generic text remains.
            string summary = attempts.Count == 0
                ? "No invocation attempts succeeded."
                : string.Join(" | ", attempts.Take(8));

            throw new InvalidOperationException("No compatible baseline region-add API found. " + summary);
        }

        /// <summary>
        /// Valid ids are shown by their handle, and null or invalid ids as fixed text, so the error
        /// summary can be read without opening objects.
        /// </summary>
        private static string DescribeArg(object value)
        {
            if (value == null) return "null";
            if (value is ObjectId)
            {
                ObjectId id = (ObjectId)value;
                return id.IsValid ? "ObjectId(" + id.Handle + ")" : "ObjectId(Null)";
            }

            return value.ToString();
        }

        /// <summary>
        /// Fills strings by parameter name. A name containing "assembly" gets assemblyName, or
        /// regionName when that is blank. One containing "baseline" gets "Baseline-1", and one
        /// containing "region" or "name" gets regionName. Example: RegionAdd(string regionName,
        /// string assemblyName, double startStation, double endStation) gets ["Region-1", dmk,
        /// start, end].
        /// </summary>
        private bool BuildArgs(MethodInfo method, string regionName, double startStation, double endStation, ObjectId assemblyId, string assemblyName, out object[] args)
        {
            args = null;
            try
            {
                ParameterInfo[] pars = method.GetParameters();
                object[] values = new object[pars.Length];

                int stringCount = 0;
                int doubleCount = 0;
                int assemblyIdCount = 0;

                for (int i = 0; i < pars.Length; i++)
                {
                    ParameterInfo p = pars[i];
                    Type pt = p.ParameterType;
                    string pn = (p.Name ?? string.Empty).ToLowerInvariant();

                    if (pt == typeof(string))
                    {
                        if (pn.Contains("assembly")) values[i] = string.IsNullOrWhiteSpace(assemblyName) ? regionName : assemblyName;
                        else if (pn.Contains("baseline")) values[i] = "Baseline-1";
                        else if (pn.Contains("region") || pn.Contains("name")) values[i] = regionName;
                        else values[i] = stringCount++ == 0 ? regionName : (string.IsNullOrWhiteSpace(assemblyName) ? "Baseline-1" : assemblyName);
                        continue;
                    }

                    if (pt == typeof(double))
                    {
                        if (pn.Contains("start")) values[i] = startStation;
                        else if (pn.Contains("end")) values[i] = endStation;
                        else values[i] = doubleCount++ == 0 ? startStation : endStation;
                        continue;
                    }

                    if (pt == typeof(ObjectId))
                    {
                        // A parameter named for an assembly always gets assemblyId, even if it is
                        // null. Otherwise only the first unnamed ObjectId can get it, and only
                        // when valid. The counter increments either way, so later unnamed ids get
                        // Null.
                        if (pn.Contains("assembly")) values[i] = assemblyId;
                        else values[i] = (assemblyIdCount++ == 0 && assemblyId.IsValid) ? assemblyId : ObjectId.Null;
                        continue;
                    }

                    if (pt == typeof(int))
                    {
                        values[i] = p.IsOptional ? p.DefaultValue : 0;
                        continue;
                    }

                    if (pt == typeof(bool))
                    {
                        values[i] = p.IsOptional ? p.DefaultValue : false;
                        continue;
                    }

                    if (pt.IsEnum)
                    {
                        values[i] = p.IsOptional ? p.DefaultValue : Activator.CreateInstance(pt);
                        continue;
                    }

                    if (p.IsOptional)
                    {
                        values[i] = p.DefaultValue;
                        continue;
                    }

                    return false;
                }

                args = values;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the first writable ObjectId property named AssemblyId or AppliedAssemblyId. It does
        /// nothing for a null target or an invalid id, and ignores any failure.
        /// </summary>
        private void AttachAssemblyIfPossible(object target, ObjectId assemblyId)
        {
            if (target == null || !assemblyId.IsValid) return;

            try
            {
                Type t = target.GetType();

                string[] assemblyIdNames = { "AssemblyId", "AppliedAssemblyId" };
                foreach (string propName in assemblyIdNames)
                {
                    PropertyInfo prop = t.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanWrite && prop.PropertyType == typeof(ObjectId))
                    {
                        prop.SetValue(target, assemblyId, null);
                        return;
                    }
                }
            }
            catch
            {
                // best-effort only
            }
        }

        /// <summary>
        /// Tries a public parameterless Erase through reflection first. Calling it on an object not
        /// open for write throws, and the fallback then opens the object for write through the
        /// transaction and erases it there.
        /// </summary>
        private void Erase(object dbObject)
        {
            if (dbObject == null) return;

            // Prefer in-transaction Erase so AutoCAD handles close/commit safely.
            try
            {
                MethodInfo erase = dbObject.GetType().GetMethod("Erase", Type.EmptyTypes);
                if (erase != null)
                {
                    erase.Invoke(dbObject, null);
                    return;
                }
            }
            catch
            {
                // fallthrough
            }

            // Fallback: re-open for write in the current transaction, then Erase.
            try
            {
                DBObject db = dbObject as DBObject;
                if (db == null) return;

                // Passing openErased false means an object that is already erased is not opened
                // again. Any resulting exception is swallowed like the others.
                DBObject writable = _transaction.GetObject(db.ObjectId, OpenMode.ForWrite, false);
                writable?.Erase();
            }
            catch
            {
                // best-effort only
            }
        }
    }
}
