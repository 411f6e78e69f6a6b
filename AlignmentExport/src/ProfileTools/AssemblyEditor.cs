/*
 * Dispatches EditAssembly requests that list, add, remove or change subassemblies of a Civil 3D
 * assembly, all inside the caller's transaction. Each request gets back an indented JSON string,
 * or a compact error JSON from Error. ExecuteAction routes on the normalized action. Each handler
 * reads its inputs from request.Data, finds the assembly by name through FindAssemblyId, and
 * reaches subassemblies through reflection over the Groups, ParamsDouble, ParamsLong and Points
 * members. Adding imports a stock subassembly, tries three ways to attach it, then writes Side and
 * either Width or slope values through SetParam. Problems that don't stop an action are collected
 * as warning lines and returned with success true.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AlignmentExport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assembly = Autodesk.Civil.DatabaseServices.Assembly;

namespace ProfileTools
{
    /// <summary>
    /// Handles EditAssembly tool actions: list_assembly_subassemblies,
    /// add_subassembly, remove_subassembly, set_subassembly_param.
    /// </summary>
    public static class AssemblyEditor
    {
        /// <summary>
        /// Routes one request to its handler. Every handler reads and writes through tr and none of
        /// them commits, so the caller must commit or abort the transaction afterwards.
        /// </summary>
        public static string ExecuteAction(
            Transaction tr, Database db, PipeRequest request)
        {
            // The action is trimmed and lowercased first, so " Add_Subassembly " selects
            // add_subassembly. A null action becomes empty and falls to the default error.
            string action = (request.Action ?? string.Empty).Trim()
                .ToLowerInvariant();
            switch (action)
            {
                case "list_assembly_subassemblies":
                    return ListSubassemblies(tr, db, request);
                case "add_subassembly":
                    return AddSubassembly(tr, db, request);
                case "remove_subassembly":
                    return RemoveSubassembly(tr, db, request);
                case "set_subassembly_param":
                    return SetSubassemblyParam(tr, db, request);
                default:
                    // The message echoes the normalized action, not the raw text the client sent.
                    return Error(
                        $"Unknown EditAssembly action '{action}'.");
            }
        }

        // ================ list_assembly_subassemblies ================

        private static string ListSubassemblies(
            Transaction tr, Database db, PipeRequest request)
        {
            // A missing Data object, a missing key or whitespace all end up null or empty here and
            // are rejected on the next line.
            string assemblyName = request.Data?["assemblyName"]
                ?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Error("assemblyName is required.");

            // FindAssemblyId matches the name case-insensitively and skips erased assemblies. It
            // returns ObjectId.Null both when nothing matches and when the lookup throws, so both
            // cases report "not found".
            var assemblyId = FindAssemblyId(tr, db, assemblyName);
            if (assemblyId.IsNull)
                return Error(
                    $"CivilAssembly '{assemblyName}' not found.");

            var assembly = tr.GetObject(assemblyId, OpenMode.ForRead)
                as Assembly;
            if (assembly == null)
                return Error(
                    "Could not open assembly.");

            var items = new List<object>();
            // CollectSubassemblyInfo swallows its own failures. A group that can't be read just
            // yields fewer items, possibly none, and the reply still says success with that count.
            CollectSubassemblyInfo(tr, assembly, items);

            // The handles in items are the same hex text that remove_subassembly and
            // set_subassembly_param accept back.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                assemblyName = assemblyName,
                assemblyHandle = assemblyId.Handle.ToString(),
                count = items.Count,
                items = items
            }, Formatting.Indented);
        }

        // ================ add_subassembly ================

        private static string AddSubassembly(
            Transaction tr, Database db, PipeRequest request)
        {
            string assemblyName = request.Data?["assemblyName"]
                ?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Error("assemblyName is required.");

            // The code can arrive under either key, and "code" wins when both are present. It is
            // empty when neither is given, which is rejected below.
            string code = (request.Data?["code"]?.Value<string>()
                ?? request.Data?["subassemblyCode"]?.Value<string>()
                ?? "").Trim();
            // element defaults to the code. It is only used to decide whether the subassembly is a
            // daylight type and is echoed in the reply.
            string element = (request.Data?["element"]?.Value<string>()
                ?? code).Trim();
            // After lowercasing, any side other than exactly "right" (for example "l" or "center")
            // is treated as left from here on.
            string side = (request.Data?["side"]?.Value<string>()
                ?? "right").ToLowerInvariant().Trim();
            // The defaults of width 3.0, cutSlope 2.0 and fillSlope 4.0 apply only when the key is
            // absent from Data.
            double width = request.Data?["width"]?.Value<double>()
                ?? 3.0;
            double cutSlope = request.Data?["cutSlope"]?.Value<double>()
                ?? 2.0;
            double fillSlope = request.Data?["fillSlope"]?.Value<double>()
                ?? 4.0;
            string attachAfterHandle = request.Data?["attachAfterHandle"]
                ?.Value<string>()?.Trim();

            // All inputs are read before validation, but nothing in the drawing changes until the
            // code and assembly checks have passed.
            if (string.IsNullOrWhiteSpace(code))
                return Error(
                    "code (or subassemblyCode) is required.");

            // When the mapping exists, Item1 becomes the name prefix and Item2 is handed to
            // ImportStockSubassembly.
            var mapping = AssemblyBuilder.LookupSubassemblyMapping(code);
            if (mapping == null)
                return Error(
                    $"No subassembly mapping for '{code}'. Check supported codes.");

            var assemblyId = FindAssemblyId(tr, db, assemblyName);
            if (assemblyId.IsNull)
                return Error(
                    $"CivilAssembly '{assemblyName}' not found.");

            // The CivilDocument is fetched again here because the import goes through its
            // SubassemblyCollection, not through the assembly.
            var civilDoc = CivilDocument
                .GetCivilDocument(db);
            if (civilDoc == null)
                return Error(
                    "Could not get CivilDocument.");

            var warn = new List<string>();

            bool isR = side == "right";
            // The name is the prefix, R or L, and five hex digits from the current tick count
            // modulo 100000. For example, a remainder of 4660 gives "01234". The largest
            // remainder, 99999, is 1869F, which is still five digits.
            string uname = $"{mapping.Value.Item1}_{(side == "right" ? "R" : "L")}_{DateTime.Now.Ticks % 100000:X5}";
            // Truncation keeps the first 31 characters, so a long prefix can lose the side letter
            // and the hex suffix.
            if (uname.Length > 31)
                uname = uname.Substring(0, 31);

            ObjectId localId;
            try
            {
                // The new subassembly is created at the origin as a standalone object. It joins
                // the assembly only through one of the AddSubassembly calls below.
                localId = civilDoc.SubassemblyCollection
                    .ImportStockSubassembly(
                        uname,
                        mapping.Value.Item2,
                        Point3d.Origin);
            }
            catch (System.Exception ex)
            {
                return Error(
                    $"ImportStockSubassembly failed: {ex.Message}");
            }

            // The assembly is opened for write only after the import has succeeded.
            var asm = tr.GetObject(
                assemblyId, OpenMode.ForWrite)
                as Assembly;
            if (asm == null)
                return Error(
                    "Cannot open CivilAssembly for write.");

            // Reflection looks for a public two-argument AddSubassembly whose first parameter is
            // ObjectId and whose second is neither Point3d nor int. That second parameter's type
            // is later used to pick connector points. If no overload qualifies, addOvl stays null,
            // both chaining attempts are skipped, and only the bare add remains.
            MethodInfo addOvl = null;
            Type idParamType = null;
            foreach (var mi in asm.GetType()
                .GetMethods(BindingFlags.Public
                    | BindingFlags.Instance)
                .Where(m => m.Name
                    == "AddSubassembly"))
            {
                var ps = mi.GetParameters();
                if (ps.Length == 2
                    && ps[0].ParameterType ==
                        typeof(ObjectId)
                    && ps[1].ParameterType !=
                        typeof(Point3d)
                    && ps[1].ParameterType != typeof(int))
                {
                    addOvl = mi;
                    idParamType = ps[1].ParameterType;
                    break;
                }
            }

            // Each later attach attempt runs only while this is still false, so at most one attach
            // call succeeds.
            bool added = false;

            // First attempt: attach after the subassembly given by attachAfterHandle, at that
            // subassembly's point farthest from offset zero. A handle that doesn't resolve moves
            // on to the next attempt without adding a warning.
            if (!string.IsNullOrWhiteSpace(attachAfterHandle))
            {
                var afterId = ResolveHandle(db, attachAfterHandle);
                if (!afterId.IsNull
                    && addOvl != null)
                {
                    // Only points whose runtime type equals the overload's second parameter type
                    // are considered. When no such point exists, the result is null and this
                    // attempt is skipped.
                    object afterParam = FindOutermostConnector(
                        tr, afterId,
                        idParamType, warn);
                    if (afterParam != null)
                    {
                        try
                        {
                            // A failure here is only logged, so the outermost-subassembly attempt
                            // still gets a chance.
                            addOvl.Invoke(asm,
                                new object[] {
                                    localId, afterParam });
                            warn.Add(
                                $"Attached after handle {attachAfterHandle}.");
                            added = true;
                        }
                        catch (System.Exception ex)
                        {
                            warn.Add(
                                $"attachAfter failed: {ex.Message}");
                        }
                    }
                }
            }

            // Second attempt: find the subassembly that owns the point with the largest absolute
            // offset on the requested side, then attach after that subassembly's outermost
            // connector.
            if (!added)
            {
                var outer = FindOutermostSubassembly(tr, asm, isR, warn);
                if (outer != ObjectId.Null
                    && addOvl != null)
                {
                    object outerParam = FindOutermostConnector(tr, outer, idParamType, warn);
                    if (outerParam != null)
                    {
                        try
                        {
                            addOvl.Invoke(asm,
                                new object[] {
                                    localId,
                                    outerParam });
                            warn.Add(
                                $"Attached after outermost sub {outer.Handle} on {side} side.");
                            added = true;
                        }
                        catch (System.Exception ex)
                        {
                            warn.Add(
                                $"Outer-chain failed: {ex.Message}");
                        }
                    }
                }
            }

            // Last resort: AddSubassembly with the id alone. A failure here is the only attach
            // failure that aborts the action with an error.
            if (!added)
            {
                try
                {
                    asm.AddSubassembly(localId);
                    warn.Add(
                        "Fallback: bare AddSubassembly.");
                    added = true;
                }
                catch (System.Exception ex)
                {
                    return Error(
                        $"AddSubassembly failed: {ex.Message}");
                }
            }

            // This is a case-insensitive substring test on element or code. An element such as
            // "DaylightBasic" chooses the slope parameters instead of Width.
            bool isDaylight = element.IndexOf(
                "daylight",
                StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf(
                    "daylight",
                    StringComparison.OrdinalIgnoreCase) >= 0;
            // Side encoding is 0 for right and 1 for left. ReadSubassemblyParams decodes 0 as
            // Right and any other value as Left.
            long sideVal = isR ? 0L : 1L;

            SetParam(tr, localId, "ParamsLong",
                "Side", sideVal, warn);

            // A non-daylight subassembly gets only Width. For a daylight one, both slope spellings
            // are tried. Each name the subassembly lacks adds a "not found" line to the warnings,
            // which does not fail the action.
            if (!isDaylight)
            {
                SetParam(tr, localId, "ParamsDouble",
                    "Width", width, warn);
            }
            else
            {
                SetParam(tr, localId, "ParamsDouble",
                    "CutSlope", cutSlope, warn);
                SetParam(tr, localId, "ParamsDouble",
                    "FillSlope", fillSlope, warn);
                SetParam(tr, localId, "ParamsDouble",
                    "Cut_Slope", cutSlope, warn);
                SetParam(tr, localId, "ParamsDouble",
                    "Fill_Slope", fillSlope, warn);
            }

            // The warnings show which attach path ran and the outcome of each parameter write.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "add_subassembly",
                assemblyName = assemblyName,
                code = code,
                element = element,
                side = side,
                subassemblyHandle = localId.Handle.ToString(),
                attachedAfter = added,
                warnings = warn.ToArray()
            }, Formatting.Indented);
        }

        // ================ remove_subassembly ================

        private static string RemoveSubassembly(
            Transaction tr, Database db, PipeRequest request)
        {
            string assemblyName = request.Data?["assemblyName"]
                ?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Error("assemblyName is required.");

            // The handle is accepted under two keys, with subassemblyHandle preferred. Missing
            // keys end up as empty text.
            string handleText = (request.Data?["subassemblyHandle"]
                ?.Value<string>()
                ?? request.Data?["subassemblyId"]
                    ?.Value<string>()
                ?? "").Trim();
            string nameFilter = request.Data?["subassemblyName"]
                ?.Value<string>()?.Trim();
            // At least one selector is needed. When both are given, a subassembly qualifies by
            // matching either one.
            if (string.IsNullOrWhiteSpace(handleText)
                && string.IsNullOrWhiteSpace(nameFilter))
                return Error(
                    "subassemblyHandle or subassemblyName is required.");

            var assemblyId = FindAssemblyId(tr, db, assemblyName);
            if (assemblyId.IsNull)
                return Error(
                    $"CivilAssembly '{assemblyName}' not found.");

            // The assembly is only read. Each subassembly is reopened for write on its own in the
            // erase loop.
            var asm = tr.GetObject(assemblyId, OpenMode.ForRead)
                as Assembly;
            if (asm == null)
                return Error(
                    "Could not open assembly.");

            var subs = new List<ObjectId>();
            // Ids are gathered from every group in group order. A reflection failure leaves a
            // partial list, so some subassemblies may not be found.
            CollectSubassemblyIds(tr, asm, subs);

            var toRemove = new List<
                (ObjectId id, string handle, string name)>();

            // The handle is compared as text against Handle.ToString(), case-insensitively, with
            // no hex parsing. So "1a3f" matches handle 1A3F.
            foreach (ObjectId s in subs)
            {
                if (!string.IsNullOrWhiteSpace(handleText)
                    && s.Handle.ToString().Equals(handleText,
                        StringComparison.OrdinalIgnoreCase))
                {
                    toRemove.Add((s,
                        s.Handle.ToString(),
                        GetSubassemblyName(tr, s)));
                    // continue stops a subassembly that already matched by handle from being added
                    // a second time by the name test.
                    continue;
                }

                // The name filter is a case-insensitive substring, so "Lane" can select several
                // subassemblies at once. GetSubassemblyName falls back to handle text, so that
                // text can also match.
                if (!string.IsNullOrWhiteSpace(nameFilter))
                {
                    string subName = GetSubassemblyName(tr, s);
                    if (subName.IndexOf(nameFilter,
                        StringComparison.OrdinalIgnoreCase)
                        >= 0)
                        toRemove.Add((s,
                            s.Handle.ToString(), subName));
                }
            }

            // The error echoes both selectors, so an empty one shows as ''.
            if (toRemove.Count == 0)
                return Error(
                    $"No subassembly matching handle='{handleText}' name='{nameFilter}' found in '{assemblyName}'.");

            var results = new List<object>();
            // Each erase is independent. A failure is recorded in that entry's error field, the
            // rest still proceed, and the reply still reports success true.
            foreach (var (id, handle, name) in toRemove)
            {
                try
                {
                    var obj = tr.GetObject(
                        id, OpenMode.ForWrite);
                    // Erase(true) marks the object erased within the transaction. Whether that
                    // lasts depends on the caller committing.
                    obj.Erase(true);
                    results.Add(new
                    {
                        handle,
                        name
                    });
                }
                catch (System.Exception ex)
                {
                    results.Add(new
                    {
                        handle,
                        name,
                        error = ex.Message
                    });
                }
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "remove_subassembly",
                assemblyName = assemblyName,
                removed = results
            }, Formatting.Indented);
        }

        // ================ set_subassembly_param ================

        private static string SetSubassemblyParam(
            Transaction tr, Database db, PipeRequest request)
        {
            // When a handle is given, it is resolved directly against the database and takes
            // precedence. assemblyName and subassemblyName are then ignored, and the object is not
            // checked against any assembly.
            string handleText = request.Data?["subassemblyHandle"]
                ?.Value<string>()?.Trim()
                ?? request.Data?["subassemblyId"]
                    ?.Value<string>()?.Trim();
            string assemblyName = request.Data?["assemblyName"]
                ?.Value<string>()?.Trim();
            string nameFilter = request.Data?["subassemblyName"]
                ?.Value<string>()?.Trim();
            string paramName = request.Data?["paramName"]
                ?.Value<string>()?.Trim();
            // The value can come under "paramValue" or "value", with paramValue preferred.
            JToken paramValue = request.Data?["paramValue"]
                ?? request.Data?["value"];

            if (string.IsNullOrWhiteSpace(paramName))
                return Error("paramName is required.");
            if (paramValue == null)
                return Error("paramValue is required.");

            // Target precedence is the handle first, then the named assembly with an optional name
            // filter, otherwise an error.
            var targets = new List<ObjectId>();

            if (!string.IsNullOrWhiteSpace(handleText))
            {
                var sid = ResolveHandle(db, handleText);
                if (!sid.IsNull)
                    targets.Add(sid);
                else
                    return Error(
                        $"Handle '{handleText}' not found.");
            }
            else if (!string.IsNullOrWhiteSpace(assemblyName))
            {
                var assemblyId = FindAssemblyId(tr, db, assemblyName);
                if (assemblyId.IsNull)
                    return Error(
                        $"CivilAssembly '{assemblyName}' not found.");

                var asm = tr.GetObject(
                    assemblyId, OpenMode.ForRead)
                    as Assembly;
                if (asm == null)
                    return Error(
                        "Could not open assembly.");

                var subs = new List<ObjectId>();
                CollectSubassemblyIds(tr, asm, subs);

                if (!string.IsNullOrWhiteSpace(nameFilter))
                {
                    targets.AddRange(subs.Where(s =>
                        GetSubassemblyName(tr, s).IndexOf(nameFilter,
                            StringComparison
                                .OrdinalIgnoreCase) >= 0));
                }
                else
                {
                    // Without a name filter, every subassembly in every group of the assembly
                    // becomes a target.
                    targets.AddRange(subs);
                }
            }
            else
            {
                return Error(
                    "Provide subassemblyHandle, or assemblyName (+ optional subassemblyName).");
            }

            if (targets.Count == 0)
                return Error(
                    "No matching subassembly found.");

            var results = new List<object>();
            foreach (ObjectId s in targets)
            {
                var writeResults = new List<string>();

                // The value is turned into text, so a JSON number 2 and the string "2" go through
                // the same parsing below.
                string raw = paramValue?.Value<string>() ?? "";
                double dv;
                // Parsing uses the invariant culture, so "1.5" means one and a half on any
                // machine. For example, "2" gives 2.0, which is whole, so it is written to
                // ParamsDouble and also as 2 to ParamsLong. "2.5" goes only to ParamsDouble.
                // Whichever collection lacks the name logs "not found" in writeResults.
                if (double.TryParse(raw,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo
                        .InvariantCulture,
                    out dv))
                {
                    SetParam(tr, s, "ParamsDouble",
                        paramName, dv, writeResults);
                    // The 1e-9 tolerance decides whether the parsed double counts as whole before
                    // it is also written as a long.
                    if (Math.Abs(
                        dv - Math.Round(dv)) < 1e-9)
                        SetParam(tr, s, "ParamsLong",
                            paramName, (long)Math.Round(dv),
                            writeResults);
                }
                else
                {
                    // When the text is not a float, a long parse with the current culture is
                    // tried. If that fails too, nothing is written for this target and its
                    // writeResults stays empty.
                    string raw2 = paramValue?.Value<string>() ?? "";
                    long lv;
                    if (long.TryParse(raw2,
                        System.Globalization.NumberStyles.Integer,
                        null, out lv))
                        SetParam(tr, s, "ParamsLong",
                            paramName, lv, writeResults);
                }

                // The name is read after the writes, from the same transaction.
                results.Add(new
                {
                    handle = s.Handle.ToString(),
                    name = GetSubassemblyName(tr, s),
                    writeResults = writeResults.ToArray()
                });
            }

            // success is true whenever targets were found, even if every write failed. The
            // per-target writeResults show what actually happened.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                action = "set_subassembly_param",
                paramName = paramName,
                paramValue = paramValue?.ToString(),
                updated = results
            }, Formatting.Indented);
        }

        // ================ Helpers ================

        private static ObjectId FindAssemblyId(
            Transaction tr, Database db,
            string name)
        {
            // Walks AssemblyCollection in its own order and returns the first non-erased assembly
            // whose name matches case-insensitively. Any exception while opening objects ends the
            // search and returns ObjectId.Null.
            var civilDoc = CivilDocument
                .GetCivilDocument(db);
            if (civilDoc == null)
                return ObjectId.Null;

            try
            {
                foreach (ObjectId id in
                    civilDoc.AssemblyCollection)
                {
                    if (tr.GetObject(id,
                        OpenMode.ForRead)
                        is Assembly assembly
                        && !assembly.IsErased
                        && string.Equals(assembly.Name,
                            name,
                            StringComparison
                                .OrdinalIgnoreCase))
                        return id;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Appends to ids without clearing it. Groups are read from the Groups property by
        /// reflection, and each group's parameterless GetSubassemblyIds is invoked. Groups without
        /// that method, or whose result isn't IEnumerable&lt;ObjectId&gt;, are skipped. An
        /// exception stops collection and keeps whatever was already appended.
        /// </summary>
        private static void CollectSubassemblyIds(
            Transaction tr,
            Assembly assembly,
            List<ObjectId> ids)
        {
            try
            {
                var groups = ((object)assembly).GetType()
                       .GetProperty("Groups",
                           BindingFlags.Public
                               | BindingFlags.Instance)
                       ?.GetValue((object)assembly)
                    as IEnumerable;
                if (groups == null)
                    return;
                foreach (object obj in groups)
                {
                    if (obj == null)
                        continue;
                    var typ = obj.GetType();
                    var getIds = typ.GetMethod(
                        "GetSubassemblyIds",
                        BindingFlags.Public
                            | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                    if (getIds == null)
                        continue;
                    if (getIds.Invoke(obj, null)
                        is IEnumerable<ObjectId> groupIds)
                        ids.AddRange(groupIds);
                }
            }
            catch { }
        }

        /// <summary>
        /// Follows the same reflection path as CollectSubassemblyIds, but adds one anonymous record
        /// per subassembly. Each record holds its group, side, 1-based position, handle, name and
        /// the values from ReadSubassemblyParams.
        /// </summary>
        private static void CollectSubassemblyInfo(
            Transaction tr,
            Assembly assembly,
            List<object> items)
        {
            try
            {
                var groups = ((object)assembly)
                       .GetType()
                       .GetProperty("Groups",
                           BindingFlags.Public
                               | BindingFlags.Instance)
                       ?.GetValue((object)assembly)
                    as IEnumerable;
                if (groups == null)
                    return;
                // gi counts only non-null groups, so unnamed groups get fallback names Group1,
                // Group2 and so on, in enumeration order.
                int gi = 0;
                foreach (object obj in groups)
                {
                    if (obj == null)
                        continue;
                    gi++;
                    var typ = obj.GetType();
                    string gn = typ.GetProperty("Name")
                        ?.GetValue(obj)?.ToString()
                        ?? $"Group{gi}";
                    // The group side is taken from a Side property, then from GroupSide. It is "?"
                    // when neither exists or either yields null.
                    string gs = (typ.GetProperty("Side")
                        ?? typ.GetProperty("GroupSide"))
                        ?.GetValue(obj)?.ToString()
                        ?? "?";

                    var getIds = typ.GetMethod(
                        "GetSubassemblyIds",
                        BindingFlags.Public
                            | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                    if (getIds == null)
                        continue;
                    if (getIds.Invoke(obj, null)
                        is IEnumerable<ObjectId>
                        sids)
                    {
                        // si restarts at 1 in each group, so index is the position within the
                        // group, not within the assembly.
                        int si = 0;
                        foreach (ObjectId sid in sids)
                        {
                            si++;
                            var so = tr.GetObject(
                                sid, OpenMode.ForRead);
                            string sn = so?.GetType()
                                .GetProperty("Name")
                                ?.GetValue(so)?.ToString()
                                ?? "?";

                            // ReadSubassemblyParams reopens the same subassembly and never throws,
                            // so a record is still added with nulls and "?" when its parameters
                            // can't be read.
                            var pi = ReadSubassemblyParams(tr, sid);
                            items.Add(new
                            {
                                group = gn,
                                side = gs,
                                index = si,
                                handle = sid.Handle.ToString(),
                                name = sn,
                                width = pi.widthValue,
                                sideOfSub = pi.side,
                                cutSlope = pi.cutSlopeValue,
                                fillSlope = pi.fillSlopeValue,
                                paramsDouble = pi.paramsDict
                            });
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns width, side text, both slopes and every readable ParamsDouble entry as text.
        /// Anything unavailable stays null, or "?" for side. Any exception is swallowed, and
        /// whatever was read before it is returned.
        /// </summary>
        private static (
            double? widthValue, string side,
            double? cutSlopeValue,
            double? fillSlopeValue,
            Dictionary<string, string> paramsDict)
            ReadSubassemblyParams(Transaction tr, ObjectId id)
        {
            double? width = null;
            double? cutSlope = null;
            double? fillSlope = null;
            string side = "?";
            var paramsDict = new Dictionary<string, string>();

            try
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                if (o == null)
                    return (width, side, cutSlope, fillSlope, paramsDict);

                var pd = ((object)o).GetType()
                    .GetProperty("ParamsDouble")
                    ?.GetValue((object)o);
                if (pd != null)
                {
                    // Each entry is read through its Name and Value properties. Every named entry
                    // with a non-null value is stored under its name, and a later duplicate name
                    // overwrites the earlier one.
                    var items =(pd as IEnumerable)?.Cast<object>();
                    if (items != null)
                    {
                        foreach (object p in items)
                        {
                            var pt = p.GetType();
                            string pn = pt.GetProperty("Name")
                                ?.GetValue(p)?.ToString()
                                ?? "";
                            object pv = pt.GetProperty("Value")
                                ?.GetValue(p);
                            if (!string.IsNullOrEmpty(pn)
                                && pv != null)
                            {
                                paramsDict[pn] = pv.ToString();
                                // These double.TryParse calls use the current culture, unlike
                                // SetSubassemblyParam. If both CutSlope and Cut_Slope are present,
                                // the one enumerated later wins, and the same holds for the fill
                                // slopes.
                                if (pn.Equals("Width",
                                    StringComparison.OrdinalIgnoreCase)
                                    && double.TryParse(
                                        pv.ToString(), out var wd))
                                    width = wd;
                                if (pn.Equals("CutSlope",
                                    StringComparison.OrdinalIgnoreCase)
                                    || pn.Equals("Cut_Slope",
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    if (double.TryParse(
                                        pv.ToString(), out var cv))
                                        cutSlope = cv;
                                }
                                if (pn.Equals("FillSlope",
                                    StringComparison.OrdinalIgnoreCase)
                                    || pn.Equals("Fill_Slope",
                                    StringComparison.OrdinalIgnoreCase))
                                {
                                    if (double.TryParse(
                                        pv.ToString(), out var fv))
                                        fillSlope = fv;
                                }
                            }
                        }
                    }

                    if (width == null)
                    {
                        var pi = pd.GetType().GetProperty("Item",
                            new[] { typeof(string) });
                        if (pi != null)
                        {
                            try
                            {
                                var w2 = pi.GetValue(pd,
                                    new object[] { "Width" });
                                if (w2 != null)
                                    width = Convert.ToDouble(
                                        w2.GetType()
                                            .GetProperty("Value")
                                            ?.GetValue(w2));
                            }
                            catch { }
                        }
                    }
                }

                // Side comes from ParamsLong["Side"]: 0 reads as "Right" and any other number as
                // "Left", matching the encoding AddSubassembly writes.
                var pl = ((object)o).GetType()
                    .GetProperty("ParamsLong")
                    ?.GetValue((object)o);
                if (pl != null)
                {
                    var pi = pl.GetType().GetProperty("Item",
                        new[] { typeof(string) });
                    if (pi != null)
                    {
                        try
                        {
                            var sv = pi.GetValue(pl,
                                new object[] { "Side" });
                            var sv2 = sv?.GetType()
                                .GetProperty("Value")
                                ?.GetValue(sv);
                            if (sv2 != null)
                                side = Convert.ToInt64(sv2)
                                    == 0L ? "Right"
                                          : "Left";
                        }
                        catch { }
                    }
                }

                // Only when ParamsLong gave no answer is the object's own Side property used, as
                // its ToString text.
                if (side == "?")
                {
                    var sv = ((object)o).GetType()
                        .GetProperty("Side")
                        ?.GetValue((object)o);
                    if (sv != null)
                        side = sv.ToString();
                }
            }
            catch { }

            return (width, side, cutSlope, fillSlope, paramsDict);
        }

        /// <summary>
        /// Never throws. It returns the object's Name property, or the hex handle text when there
        /// is no name, the object is null, or opening it fails.
        /// </summary>
        private static string GetSubassemblyName(
            Transaction tr, ObjectId id)
        {
            try
            {
                var o = tr.GetObject(id, OpenMode.ForRead);
                return o?.GetType()
                    .GetProperty("Name")
                    ?.GetValue(o)?.ToString()
                    ?? id.Handle.ToString();
            }
            catch
            {
                return id.Handle.ToString();
            }
        }

        /// <summary>
        /// Among the subassembly's Points whose exact runtime type equals pointType, picks the one
        /// with the largest absolute Offset, or X when there is no Offset. The sign is ignored and
        /// ties keep the first point seen. For example, offsets -3.5, 2.0 and 3.5 pick the -3.5
        /// point. Returns null when pointType is null, nothing qualifies, or reading fails, and the
        /// caller then skips that attach attempt.
        /// </summary>
        private static object FindOutermostConnector(
            Transaction tr, ObjectId subId,
            Type pointType, List<string> log)
        {
            if (subId.IsNull || pointType == null)
                return null;
            try
            {
                var o = tr.GetObject(subId, OpenMode.ForRead);
                if (((object)o)
                    ?.GetType()
                    .GetProperty("Points")
                    ?.GetValue(o)
                    is not IEnumerable pts)
                    return null;

                object outermost = null;
                // Starting at -1 lets a point with offset exactly 0 still be chosen when it is the
                // only candidate.
                double maxAbs = -1;

                foreach (object pt in pts
                    .Cast<object>()
                    .Where(p => p != null
                        && p.GetType() == pointType))
                {
                    var offProp = pt.GetType()
                        .GetProperty("Offset")
                        ?? pt.GetType()
                        .GetProperty("X");
                    if (offProp == null)
                        continue;

                    double off = 0;
                    try
                    {
                        // A point whose offset can't be converted to double is skipped instead of
                        // ending the search.
                        off = Convert.ToDouble(
                            offProp.GetValue(pt));
                    }
                    catch { continue; }

                    if (Math.Abs(off) > maxAbs)
                    {
                        maxAbs = Math.Abs(off);
                        outermost = pt;
                    }
                }

                // The log line is added only when a point was found, so an empty result leaves no
                // trace in the warnings.
                if (outermost != null)
                    log.Add(
                        $"  Outermost connector on {subId.Handle}: offset={maxAbs:F3}");

                return outermost;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scans every point of every subassembly in the assembly. A point counts as right when its
        /// offset is above 0, so an offset of exactly 0 counts as left. Returns the subassembly
        /// owning the largest absolute offset on the requested side. For example, on the right
        /// side, with points at 2.0 on A, 5.5 on B and -6.0 on C, the result is B.
        /// </summary>
        private static ObjectId FindOutermostSubassembly(
            Transaction tr,
            Assembly assembly,
            bool rightSide,
            List<string> log)
        {
            var sids = new List<ObjectId>();
            CollectSubassemblyIds(tr, assembly, sids);

            ObjectId best = ObjectId.Null;
            double maxAbs = -1;

            foreach (ObjectId sid in sids)
            {
                // A subassembly that can't be opened or read is skipped, and the rest are still
                // scanned.
                try
                {
                    var o = tr.GetObject(
                        sid, OpenMode.ForRead);
                    if (((object)o)
                        ?.GetType()
                        .GetProperty("Points")
                        ?.GetValue(o)
                        is not IEnumerable pts)
                        continue;

                    foreach (object pt in pts
                        .Cast<object>()
                        .Where(p => p != null))
                    {
                        var offProp = pt.GetType()
                            .GetProperty("Offset")
                            ?? pt.GetType()
                            .GetProperty("X");
                        if (offProp == null)
                            continue;

                        double off = 0;
                        try
                        {
                            off = Convert.ToDouble(
                                offProp.GetValue(pt));
                        }
                        catch { continue; }

                        bool isR = off > 0;
                        if (rightSide != isR)
                            continue;

                        if (Math.Abs(off) > maxAbs)
                        {
                            maxAbs = Math.Abs(off);
                            best = sid;
                        }
                    }
                }
                catch { }
            }

            // Returns ObjectId.Null when no point lies on the requested side. AddSubassembly then
            // goes straight to the bare add.
            if (!best.IsNull)
                log.Add(
                    $"  Outermost sub on {(rightSide ? "right" : "left")}: {best.Handle} (abs={maxAbs:F3})");

            return best;
        }

        /// <summary>
        /// Parses the text as hexadecimal. For example, "1A3F" gives handle 6719. Text that isn't
        /// valid hex, overflows a long, or names no object in the database returns ObjectId.Null.
        /// </summary>
        private static ObjectId ResolveHandle(
            Database db, string handleText)
        {
            try
            {
                var h = new Handle(
                    Convert.ToInt64(handleText, 16));
                if (db.TryGetObjectId(h, out var oid))
                    return oid;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Opens the subassembly for write and follows the path collection property, then string
        /// indexer Item, then the parameter's Value property. Each outcome, whether success or the
        /// step that failed, adds exactly one line to log, and the method never throws.
        /// </summary>
        private static void SetParam(
            Transaction tr,
            ObjectId subId,
            string collectionName,
            string paramName,
            object value,
            List<string> log)
        {
            try
            {
                var o = tr.GetObject(
                    subId, OpenMode.ForWrite);
                var cp = ((object)o)?.GetType()
                    .GetProperty(collectionName)
                    ?.GetValue((object)o);
                if (cp == null)
                {
                    log.Add($"  {collectionName} not found.");
                    return;
                }

                // Only the string indexer is looked up, so a collection that can only be indexed
                // by number is reported as having no string indexer.
                var ix = cp.GetType().GetProperty(
                    "Item", new[] { typeof(string) });
                if (ix == null)
                {
                    log.Add($"  {collectionName} has no string indexer.");
                    return;
                }

                var param = ix.GetValue(cp,
                    new object[] { paramName });
                if (param == null)
                {
                    log.Add($"  {collectionName}[{paramName}] not found.");
                    return;
                }

                var vp = param.GetType().GetProperty(
                    "Value",
                    BindingFlags.Public
                        | BindingFlags.Instance);
                if (vp == null || !vp.CanWrite)
                {
                    log.Add(
                        $"  {collectionName}[{paramName}].Value not writable.");
                    return;
                }

                // The value is converted to the Value property's type, so a long 1 written into a
                // double Value becomes 1.0. A conversion failure is caught below and logged.
                var conv = Convert.ChangeType(
                    value, vp.PropertyType);
                vp.SetValue(param, conv);
                log.Add($"  {collectionName}[{paramName}] = {value} ✓");
            }
            catch (System.Exception ex)
            {
                log.Add(
                    $"  {collectionName}[{paramName}] set failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Failures always come back as success false with error as an array of one message. Unlike
        /// the success replies, this JSON is not indented.
        /// </summary>
        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(
                new { success = false, error = new[] { message } });
        }
    }
}
