/*
 * Routes a request to one of four actions that read or change the subassemblies of a Civil 3D
 * assembly found by name, and returns each outcome as a JSON string. Every handler reads its
 * inputs from the request's JSON data and runs inside the caller's transaction. The assembly is
 * looked up through the civil document. Groups, subassembly IDs, parameter collections and
 * connector points are reached by reflection, and a failure at those steps mostly ends the lookup
 * quietly rather than throwing. Adding a subassembly imports a stock definition, then attaches it
 * by one of three routes in turn, then writes side and geometry parameters, keeping a running list
 * of notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands.AssemblyCmds
{
    /// <summary>
    /// Edit and inspect subassemblies inside an assembly.
    /// Actions: list_assembly_subassemblies, add_subassembly,
    /// remove_subassembly, set_subassembly_param.
    /// </summary>
    public static class EditAssemblyCommand
    {
        /// <summary>
        /// Entry point: turns the request's action into a handler call and returns that handler's
        /// JSON result, or a failure JSON when the action is unknown.
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            // A null action becomes empty. The action is trimmed and lower-cased, so "
            // Add_Subassembly " selects add_subassembly and an empty action goes to the default
            // branch.
            string action = (req.Action ?? string.Empty).Trim().ToLowerInvariant();
            switch (action)
            {
                case "list_assembly_subassemblies":
                    return ListSubassemblies(tr, db, req);
                case "add_subassembly":
                    return AddSubassembly(tr, db, req);
                case "remove_subassembly":
                    return RemoveSubassembly(tr, db, req);
                case "set_subassembly_param":
                    return SetSubassemblyParam(tr, db, req);
                default:
                    // The error message echoes the normalized action, not the raw input.
                    return Fail("Unknown EditAssembly action '" + action + "'.");
            }
        }

        // =================================================================
        // List subassemblies in an assembly
        // =================================================================
        private static string ListSubassemblies(Transaction tr, Database db, PipeRequest req)
        {
            // The assembly name is required and is matched case-insensitively by FindAssembly,
            // which also skips erased assemblies.
            string assemblyName = req.Data?["assemblyName"]?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Fail("assemblyName is required.");

            ObjectId asmId = FindAssembly(tr, db, assemblyName);
            if (asmId.IsNull) return Fail("CivilAssembly '" + assemblyName + "' not found.");

            var asm = tr.GetObject(asmId, OpenMode.ForRead) as Assembly;
            if (asm == null) return Fail("Could not open assembly.");

            var subs = new List<object>();
            // EnumerateSubassemblies swallows its own exceptions, so a count of zero can mean
            // either an empty assembly or a failed reflective read.
            EnumerateSubassemblies(tr, asm, subs);

            // The reported assemblyName is the trimmed request value, not the casing stored in the
            // drawing.
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                assemblyName,
                assemblyHandle = asmId.Handle.ToString(),
                subassemblyCount = subs.Count,
                subassemblies = subs,
            }, Formatting.Indented);
        }

        // =================================================================
        // Add subassembly
        // =================================================================
        private static string AddSubassembly(Transaction tr, Database db, PipeRequest req)
        {
            string assemblyName = req.Data?["assemblyName"]?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Fail("assemblyName is required.");

            // Accept both 'code' and 'subassemblyCode' as input key
            string code = req.Data?["code"]?.Value<string>()
                       ?? req.Data?["subassemblyCode"]?.Value<string>()
                       ?? "";
            // The 'code' key takes priority over 'subassemblyCode'. With neither present the
            // result is empty and is rejected further down.
            code = code.Trim();

            // The element defaults to the trimmed code. It is used only to detect daylight
            // subassemblies and is echoed back in the result.
            string element = req.Data?["element"]?.Value<string>() ?? code;
            element = element.Trim();

            // Only the exact value "right" picks the right side; any other value, including a
            // typo, is handled as left for both the name suffix and the Side parameter.
            string side = (req.Data?["side"]?.Value<string>() ?? "right")
                          .ToLowerInvariant().Trim();

            // These are defaults used when a key is absent. Width is applied only to non-daylight
            // subassemblies, and the two slopes only to daylight ones.
            double width   = req.Data?["width"]?.Value<double>()    ?? 3.0;
            double cutSlope  = req.Data?["cutSlope"]?.Value<double>()  ?? 2.0;
            double fillSlope = req.Data?["fillSlope"]?.Value<double>() ?? 4.0;

            // Optional: attach after a specific existing subassembly
            string attachAfter = req.Data?["attachAfterHandle"]?.Value<string>()?.Trim();

            // The code is checked only after all inputs are read, so a missing code fails before
            // any drawing lookup.
            if (string.IsNullOrWhiteSpace(code))
                return Fail("code (or subassemblyCode) is required.");

            // Resolve AutoCAD-safe stock code via existing mapping
            var stock = AssemblyCommand.MapStockPublic(code);
            // MapStockPublic yields a nullable pair: Item1 becomes the prefix of the new name and
            // Item2 is passed to the stock import.
            if (!stock.HasValue)
                return Fail("No subassembly mapping for '" + code + "'. Check supported codes.");

            // The assembly must exist before anything is imported, so a bad name leaves the
            // drawing untouched.
            ObjectId asmId = FindAssembly(tr, db, assemblyName);
            if (asmId.IsNull)
                return Fail("CivilAssembly '" + assemblyName + "' not found.");

            // CivilDocument is required for ImportStockSubassembly
            var civDoc = CivilDocument.GetCivilDocument(db);
            if (civDoc == null) return Fail("Could not get CivilDocument.");

            // Notes gather diagnostics from the attach and parameter steps and are returned to the
            // caller even when the add succeeds.
            var notes = new List<string>();
            bool wantRight = (side == "right");

            // Guarantee unique name per add
            string uniqueName = $"{stock.Value.Item1}_{(side == "right" ? "R" : "L")}_{DateTime.Now.Ticks % 100000:X5}";
            // Name is Item1, then _R_ or _L_, then Ticks mod 100000 as five uppercase hex digits;
            // for example a remainder of 43981 gives the suffix 0ABCD. Cutting the name to 31
            // characters keeps its start, so with a prefix longer than 23 characters the hex part
            // is shortened.
            if (uniqueName.Length > 31) uniqueName = uniqueName.Substring(0, 31);

            // Import the stock subassembly definition into the drawing
            ObjectId subDefId;
            try
            {
                // The definition is imported at the origin before the assembly is opened for
                // write; its ObjectId is what gets attached and parameterized afterwards.
                subDefId = civDoc.SubassemblyCollection.ImportStockSubassembly(
                    uniqueName, stock.Value.Item2, Autodesk.AutoCAD.Geometry.Point3d.Origin);
            }
            catch (System.Exception ex)
            {
                // An import error is returned as a failure, and nothing has been attached at that
                // point.
                return Fail("ImportStockSubassembly failed: " + ex.Message);
            }

            // Write access is needed because the attach calls below change the assembly.
            var asm = tr.GetObject(asmId, OpenMode.ForWrite) as Assembly;
            if (asm == null) return Fail("Cannot open CivilAssembly for write.");

            // Locate AddSubassembly(ObjectId, <connector point>) — direct connector attachment
            var ptMethod = asm.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(mi => mi.Name == "AddSubassembly")
                .FirstOrDefault(mi =>
                {
                    // Keeps the first public AddSubassembly overload with exactly two parameters
                    // whose first is an ObjectId and whose second is neither Point3d nor int. That
                    // second parameter type later decides which entries of a subassembly's Points
                    // collection count as connectors.
                    var args = mi.GetParameters();
                    return args.Length == 2
                        && args[0].ParameterType == typeof(ObjectId)
                        && args[1].ParameterType != typeof(Autodesk.AutoCAD.Geometry.Point3d)
                        && args[1].ParameterType != typeof(int);
                });

            System.Type ptArgType = null;
            if (ptMethod != null)
            {
                var ptArgs = ptMethod.GetParameters();
                // When no such overload exists, ptArgType stays null, GetOutermostConnector
                // returns null, and both connector routes are skipped.
                ptArgType = ptArgs[1].ParameterType;
            }

            // Set by whichever of the three attach routes succeeds first: the explicit handle,
            // then the outermost subassembly on the chosen side, then the bare add.
            bool attached = false;

            // Primary path: attach directly from an EXISTING subassembly connector.
            // If a specific subassembly is requested via attachAfterHandle, attach from it.
            // Otherwise, find the outermost subassembly on the requested side.
            if (!string.IsNullOrWhiteSpace(attachAfter))
            {
                // An unparsable or unknown handle gives ObjectId.Null, which skips this route
                // without a note and moves on to the side search.
                var priorSubId = HandleToObjectId(db, attachAfter);
                if (!priorSubId.IsNull && ptMethod != null)
                {
                    // Picks the connector of the matching type that has the largest absolute
                    // offset on the prior subassembly.
                    var priorConn = GetOutermostConnector(tr, priorSubId, ptArgType, notes);
                    if (priorConn != null)
                    {
                        try
                        {
                            // An exception from the reflected call is only noted; attached stays
                            // false, so the side search below still runs.
                            ptMethod.Invoke(asm, new object[] { subDefId, priorConn });
                            notes.Add($"Attached after handle {attachAfter}.");
                            attached = true;
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add("attachAfter failed: " + ex.Message);
                        }
                    }
                }
            }

            if (!attached)
            {
                // Find the outermost existing subassembly on the requested side.
                var outermostSubId = FindOutermostSubassemblyOnSide(tr, asm, wantRight, notes);
                // The side search runs when there was no handle or the handle route failed. It
                // fails over to the bare add if no subassembly has a point on that side.
                if (outermostSubId != ObjectId.Null && ptMethod != null)
                {
                    // Same connector choice as the handle route, applied to the subassembly found
                    // on the requested side.
                    var priorConn = GetOutermostConnector(tr, outermostSubId, ptArgType, notes);
                    if (priorConn != null)
                    {
                        try
                        {
                            ptMethod.Invoke(asm, new object[] { subDefId, priorConn });
                            notes.Add($"Attached after outermost sub {outermostSubId.Handle} on {side} side.");
                            attached = true;
                        }
                        catch (System.Exception ex)
                        {
                            notes.Add("Outer-chain failed: " + ex.Message);
                        }
                    }
                }
            }

            // Last route: the one-argument overload, with no connector given.
            if (!attached)
            {
                // Final fallback: bare single-arg AddSubassembly(ObjectId)
                try
                {
                    // If this throws, the request fails and the notes gathered so far are not
                    // returned.
                    asm.AddSubassembly(subDefId);
                    notes.Add("Fallback: bare AddSubassembly.");
                    attached = true;
                }
                catch (System.Exception ex)
                {
                    return Fail("AddSubassembly failed: " + ex.Message);
                }
            }

            // Apply geometric params
            bool isDaylight = element.IndexOf("daylight", System.StringComparison.OrdinalIgnoreCase) >= 0
                           || code.IndexOf("daylight", System.StringComparison.OrdinalIgnoreCase) >= 0;

            // 0 = right, 1 = left — force as long regardless of enum cast quirks
            long sideParamVal = wantRight ? 0L : 1L;
            // A subassembly counts as daylight when "daylight" appears, case-insensitively, in
            // either element or code. Side is always written as a long, 0 for right and 1 for
            // left, before the geometry parameters.
            SetParam(tr, subDefId, "ParamsLong", "Side", sideParamVal, notes);

            if (!isDaylight)
            {
                // A missing Width parameter only adds a note, because SetParam never throws.
                SetParam(tr, subDefId, "ParamsDouble", "Width", width, notes);
            }
            else
            {
                // Daylight drawing lines use CutSlope + FillSlope (no Width).
                // Different templates name these differently, so try every plausible
                // spelling — SetParam silently no-ops on names that don't exist.
                SetParam(tr, subDefId, "ParamsDouble", "CutSlope",   cutSlope,  notes);
                SetParam(tr, subDefId, "ParamsDouble", "FillSlope",  fillSlope, notes);
                // Some flavors of the DL stock subassembly use these alt spellings:
                SetParam(tr, subDefId, "ParamsDouble", "Cut_Slope",  cutSlope,  notes);
                SetParam(tr, subDefId, "ParamsDouble", "Fill_Slope", fillSlope, notes);
            }

            // The returned handle belongs to the imported definition and can be passed as
            // subassemblyHandle to the remove and set-parameter actions.
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                action = "add_subassembly",
                assemblyName,
                code,
                element,
                side,
                subassemblyHandle = subDefId.Handle.ToString(),
                attached,
                notes = notes.ToArray(),
            }, Formatting.Indented);
        }

        // =================================================================
        // Remove subassembly by handle or name
        // =================================================================
        private static string RemoveSubassembly(Transaction tr, Database db, PipeRequest req)
        {
            // Removal needs the assembly name plus a handle or a name filter; only subassemblies
            // reached through the assembly's groups are candidates.
            string assemblyName = req.Data?["assemblyName"]?.Value<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(assemblyName))
                return Fail("assemblyName is required.");

            // The 'subassemblyHandle' key takes priority over 'subassemblyId'.
            string subHandle = req.Data?["subassemblyHandle"]?.Value<string>()?.Trim()
                            ?? req.Data?["subassemblyId"]?.Value<string>()?.Trim();
            string subName   = req.Data?["subassemblyName"]?.Value<string>()?.Trim();

            // At least one filter is required, because without one the matching loop would select
            // nothing.
            if (string.IsNullOrWhiteSpace(subHandle) && string.IsNullOrWhiteSpace(subName))
                return Fail("subassemblyHandle or subassemblyName is required.");

            ObjectId asmId = FindAssembly(tr, db, assemblyName);
            if (asmId.IsNull) return Fail("CivilAssembly '" + assemblyName + "' not found.");

            var asm = tr.GetObject(asmId, OpenMode.ForRead) as Assembly;
            if (asm == null) return Fail("Could not open assembly.");

            var subIds = new List<ObjectId>();
            // Collects IDs from every group through reflection; a reflection failure leaves the
            // list partial or empty, which ends as the "no match" failure.
            CollectSubassemblyIds(tr, asm, subIds);

            // Resolve targets
            var toRemove = new List<(ObjectId id, string handle, string name)>();
            // Each ID is tested against the handle first, case-insensitively. Only when that does
            // not match is the name filter tried, so with both given a subassembly can match by
            // either.
            foreach (var sid in subIds)
            {
                if (!string.IsNullOrWhiteSpace(subHandle) &&
                    sid.Handle.ToString().Equals(subHandle, System.StringComparison.OrdinalIgnoreCase))
                {
                    // GetSubName falls back to the handle text when no Name can be read.
                    toRemove.Add((sid, sid.Handle.ToString(), GetSubName(tr, sid)));
                }
                else if (!string.IsNullOrWhiteSpace(subName))
                {
                    string sName = GetSubName(tr, sid);
                    // Name matching is a case-insensitive substring test, so a filter such as
                    // "Lane" can select several subassemblies at once.
                    if (sName.IndexOf(subName, System.StringComparison.OrdinalIgnoreCase) >= 0)
                        toRemove.Add((sid, sid.Handle.ToString(), sName));
                }
            }

            // Both filters are echoed, and an unused one appears empty in the message.
            if (toRemove.Count == 0)
                return Fail($"No subassembly matching handle='{subHandle}' name='{subName}' found in '{assemblyName}'.");

            var removed = new List<object>();
            // Each target is erased separately. A per-item exception is recorded on that entry
            // instead of stopping the loop, so ok stays true even when every erase fails.
            foreach (var (id, handle, name) in toRemove)
            {
                try
                {
                    // Opening for write is needed before Erase; the true argument marks the object
                    // erased.
                    var obj = tr.GetObject(id, OpenMode.ForWrite);
                    obj.Erase(true);
                    removed.Add(new { handle, name });
                }
                catch (System.Exception ex)
                {
                    removed.Add(new { handle, name, error = ex.Message });
                }
            }

            return JsonConvert.SerializeObject(new
            {
                ok = true,
                action = "remove_subassembly",
                assemblyName,
                removed,
            }, Formatting.Indented);
        }

        // =================================================================
        // Set parameter on subassembly
        // =================================================================
        private static string SetSubassemblyParam(Transaction tr, Database db, PipeRequest req)
        {
            // The handle keys take priority in the same order as in removal.
            string subHandle  = req.Data?["subassemblyHandle"]?.Value<string>()?.Trim()
                             ?? req.Data?["subassemblyId"]?.Value<string>()?.Trim();
            string assemblyName = req.Data?["assemblyName"]?.Value<string>()?.Trim();
            string subName    = req.Data?["subassemblyName"]?.Value<string>()?.Trim();
            string paramName  = req.Data?["paramName"]?.Value<string>()?.Trim();
            // The 'paramValue' key wins over 'value'. The token is kept raw so the response can
            // echo it unchanged.
            var    valTok     = req.Data?["paramValue"] ?? req.Data?["value"];

            if (string.IsNullOrWhiteSpace(paramName)) return Fail("paramName is required.");
            if (valTok == null) return Fail("paramValue is required.");

            var targetIds = new List<ObjectId>();

            // A handle bypasses the assembly lookup completely, so assemblyName is not consulted
            // when a handle is given.
            if (!string.IsNullOrWhiteSpace(subHandle))
            {
                var oid = HandleToObjectId(db, subHandle);
                // A handle that cannot be resolved fails at once, unlike the add action, which
                // falls through.
                if (!oid.IsNull) targetIds.Add(oid);
                else return Fail($"Handle '{subHandle}' not found.");
            }
            else if (!string.IsNullOrWhiteSpace(assemblyName))
            {
                var asmId = FindAssembly(tr, db, assemblyName);
                if (asmId.IsNull) return Fail("CivilAssembly '" + assemblyName + "' not found.");
                var asm = tr.GetObject(asmId, OpenMode.ForRead) as Assembly;
                if (asm == null) return Fail("Could not open assembly.");

                var subIds = new List<ObjectId>();
                CollectSubassemblyIds(tr, asm, subIds);

                // With a name filter, targets are the subassemblies whose names contain it;
                // without one, the parameter goes to every subassembly in the assembly.
                if (!string.IsNullOrWhiteSpace(subName))
                    targetIds.AddRange(subIds.Where(sid =>
                        GetSubName(tr, sid).IndexOf(subName, System.StringComparison.OrdinalIgnoreCase) >= 0));
                else
                    targetIds.AddRange(subIds); // apply to all subs
            }
            else
            {
                return Fail("Provide subassemblyHandle, or assemblyName (+ optional subassemblyName).");
            }

            // Reached when the assembly has no subassemblies or the name filter matched none.
            if (targetIds.Count == 0) return Fail("No matching subassembly found.");

            var results = new List<object>();
            foreach (var sid in targetIds)
            {
                var notes = new List<string>();
                // The value is read as a string, so JSON numbers and numeric strings both go
                // through the same parsing.
                string raw = valTok?.Value<string>() ?? "";
                // Parsed with the invariant culture. A whole value also goes to ParamsLong: "2"
                // sets ParamsDouble 2.0 and ParamsLong 2, while "2.5" sets only ParamsDouble. A
                // non-numeric value sets nothing and leaves the notes empty.
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
                {
                    SetParam(tr, sid, "ParamsDouble", paramName, dv, notes);
                    if (System.Math.Abs(dv - System.Math.Round(dv)) < 1e-9)
                        SetParam(tr, sid, "ParamsLong", paramName, (long)System.Math.Round(dv), notes);
                }
                else if (long.TryParse(raw, NumberStyles.Integer, null, out long lv))
                {
                    SetParam(tr, sid, "ParamsLong", paramName, lv, notes);
                }
                // Every target gets a result row, and the outcome of each write is visible only in
                // its notes.
                results.Add(new { handle = sid.Handle.ToString(), name = GetSubName(tr, sid), notes = notes.ToArray() });
            }

            // ok is true whenever targets were found, whatever the individual writes did.
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                action = "set_subassembly_param",
                paramName,
                paramValue = valTok?.ToString(),
                results,
            }, Formatting.Indented);
        }

        // =================================================================
        // Helpers
        // =================================================================

        private static ObjectId FindAssembly(Transaction tr, Database db, string name)
        {
            // Returns ObjectId.Null when there is no civil document, no match, or any exception,
            // and callers report all three as "not found".
            var civDoc = CivilDocument.GetCivilDocument(db);
            if (civDoc == null) return ObjectId.Null;
            try
            {
                // The first non-erased assembly whose name matches case-insensitively wins.
                foreach (ObjectId oid in civDoc.AssemblyCollection)
                {
                    var asm = tr.GetObject(oid, OpenMode.ForRead) as Assembly;
                    if (asm != null && !asm.IsErased &&
                        string.Equals(asm.Name, name, System.StringComparison.OrdinalIgnoreCase))
                        return oid;
                }
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Appends, and never clears, the IDs of every group's subassemblies, found through a
        /// public Groups property and a parameterless GetSubassemblyIds method.
        /// </summary>
        private static void CollectSubassemblyIds(Transaction tr, Assembly asm, List<ObjectId> result)
        {
            try
            {
                // Reflection is used for Groups, and a missing property returns with the list
                // unchanged.
                var groupsProp = asm.GetType().GetProperty("Groups",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var groups = groupsProp?.GetValue(asm) as System.Collections.IEnumerable;
                if (groups == null) return;

                foreach (var group in groups)
                {
                    if (group == null) continue;
                    var getIds = group.GetType().GetMethod("GetSubassemblyIds",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, System.Type.EmptyTypes, null);
                    if (getIds == null) continue;
                    // The result is taken only when it is an IEnumerable of ObjectId; groups
                    // returning anything else are skipped.
                    if (getIds.Invoke(group, null) is System.Collections.Generic.IEnumerable<ObjectId> ids)
                        result.AddRange(ids);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds one row per subassembly, grouped by assembly group. Rows added before an
        /// exception are kept, because the catch ends the walk quietly.
        /// </summary>
        private static void EnumerateSubassemblies(Transaction tr, Assembly asm, List<object> rows)
        {
            try
            {
                var groupsProp = asm.GetType().GetProperty("Groups",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var groups = groupsProp?.GetValue(asm) as System.Collections.IEnumerable;
                if (groups == null) return;

                int gi = 0;
                foreach (var group in groups)
                {
                    if (group == null) continue;
                    gi++;
                    var gType = group.GetType();
                    // gi counts only non-null groups, so unnamed groups are labeled Group1, Group2
                    // and so on in order.
                    string grpName = gType.GetProperty("Name")?.GetValue(group)?.ToString()
                                  ?? $"Group{gi}";
                    // The Side property is tried first, then GroupSide. When neither exists the
                    // side is shown as "?".
                    var sideProp = gType.GetProperty("Side") ?? gType.GetProperty("GroupSide");
                    string grpSide = sideProp?.GetValue(group)?.ToString() ?? "?";

                    var getIds = gType.GetMethod("GetSubassemblyIds",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                        null, System.Type.EmptyTypes, null);
                    if (getIds == null) continue;
                    var ids = getIds.Invoke(group, null) as System.Collections.Generic.IEnumerable<ObjectId>;
                    if (ids == null) continue;

                    int si = 0;
                    // si restarts at 1 in every group, so itemNumber is the position within its
                    // group.
                    foreach (ObjectId sid in ids)
                    {
                        si++;
                        var subDef = tr.GetObject(sid, OpenMode.ForRead);
                        string subFullName  = subDef?.GetType().GetProperty("Name")?.GetValue(subDef)?.ToString() ?? "?";

                        // width, side and the slopes stay null or "?" when they cannot be read,
                        // and every readable double parameter also appears in the parameters
                        // dictionary.
                        var (width, widthSide, cutSlope, fillSlope, rawParams) = ReadCommonParams(tr, sid);

                        rows.Add(new
                        {
                            groupName = grpName,
                            groupSide = grpSide,
                            itemNumber = si,
                            handle = sid.Handle.ToString(),
                            fullName = subFullName,
                            width,
                            side = widthSide,
                            cutSlope,
                            fillSlope,
                            parameters = rawParams,
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>Read the most useful geometric params off a SubassemblyDef.</summary>
        private static (double? width, string side, double? cutSlope, double? fillSlope,
                        Dictionary<string, string> raw)
            ReadCommonParams(Transaction tr, ObjectId subId)
        {
            // Returns nulls and "?" for anything it cannot read; any exception keeps whatever was
            // filled in before it.
            double? width = null, cutSlope = null, fillSlope = null;
            string side  = "?";
            var rawParams = new Dictionary<string, string>();

            try
            {
                var subDef = tr.GetObject(subId, OpenMode.ForRead);
                // A null object returns an empty dictionary and no values.
                if (subDef == null) return (null, "?", null, null, rawParams);

                // ParamsDouble: Width, CutSlope (or Cut_Slope), FillSlope (or Fill_Slope)
                var dblCol = subDef.GetType().GetProperty("ParamsDouble")?.GetValue(subDef);
                // The ParamsDouble collection is walked as name/value items. Items with an empty
                // name or a null value are skipped, and a repeated name overwrites its earlier
                // entry.
                if (dblCol != null)
                {
                    var items = (dblCol as System.Collections.IEnumerable)?.Cast<object>();
                    if (items != null)
                    {
                        foreach (var item in items)
                        {
                            var iType = item.GetType();
                            string pName  = iType.GetProperty("Name")?.GetValue(item)?.ToString() ?? "";
                            var    pValue = iType.GetProperty("Value")?.GetValue(item);
                            if (string.IsNullOrEmpty(pName) || pValue == null) continue;
                            rawParams[pName] = pValue.ToString();
                            // These TryParse calls use the current culture, unlike the invariant
                            // parsing in SetSubassemblyParam.
                            if (pName.Equals("Width", System.StringComparison.OrdinalIgnoreCase))
                                if (double.TryParse(pValue.ToString(), out double w)) width = w;
                            if (pName.Equals("CutSlope", System.StringComparison.OrdinalIgnoreCase) ||
                                pName.Equals("Cut_Slope", System.StringComparison.OrdinalIgnoreCase))
                                if (double.TryParse(pValue.ToString(), out double cs)) cutSlope = cs;
                            if (pName.Equals("FillSlope", System.StringComparison.OrdinalIgnoreCase) ||
                                pName.Equals("Fill_Slope", System.StringComparison.OrdinalIgnoreCase))
                                if (double.TryParse(pValue.ToString(), out double fs)) fillSlope = fs;
                        }
                    }

                    // Fallback: dblCol[key] indexer
                    if (width == null)
                    {
                        // When enumeration produced no Width, a string indexer is tried with the
                        // key "Width"; its errors are ignored.
                        var indexerP = dblCol.GetType().GetProperty("Item", new[] { typeof(string) });
                        if (indexerP != null)
                        {
                            try
                            {
                                var wParam = indexerP.GetValue(dblCol, new object[] { "Width" });
                                if (wParam != null)
                                    width = System.Convert.ToDouble(
                                        wParam.GetType().GetProperty("Value")?.GetValue(wParam));
                            }
                            catch { }
                        }
                    }
                }

                // ParamsLong: Side (0=right, otherwise left)
                var lngCol = subDef.GetType().GetProperty("ParamsLong")?.GetValue(subDef);
                if (lngCol != null)
                {
                    // Side comes from ParamsLong["Side"]: 0 reads as Right and any other value as
                    // Left, the same encoding the add action writes.
                    var indexerP = lngCol.GetType().GetProperty("Item", new[] { typeof(string) });
                    if (indexerP != null)
                    {
                        try
                        {
                            // A missing key or an unreadable value leaves side as "?" and moves on
                            // to the next fallback.
                            var sideParam = indexerP.GetValue(lngCol, new object[] { "Side" });
                            var sideVal   = sideParam?.GetType().GetProperty("Value")?.GetValue(sideParam);
                            if (sideVal != null)
                                side = System.Convert.ToInt64(sideVal) == 0 ? "Right" : "Left";
                        }
                        catch { }
                    }
                }

                // Fallback to a top-level Side property, reported as that value's ToString text.
                if (side == "?")
                {
                    var sideTop = subDef.GetType().GetProperty("Side")?.GetValue(subDef);
                    if (sideTop != null) side = sideTop.ToString();
                }
            }
            catch { }

            return (width, side, cutSlope, fillSlope, rawParams);
        }

        /// <summary>
        /// Returns the object's Name through reflection, or the handle text when the object,
        /// property or value is missing or any exception occurs.
        /// </summary>
        private static string GetSubName(Transaction tr, ObjectId subId)
        {
            try
            {
                var obj = tr.GetObject(subId, OpenMode.ForRead);
                return obj?.GetType().GetProperty("Name")?.GetValue(obj)?.ToString() ?? subId.Handle.ToString();
            }
            catch { return subId.Handle.ToString(); }
        }

        /// <summary>
        /// Returns the connector point of type ptArgType on a subassembly
        /// with the largest |Offset|, i.e. the outermost connector.
        /// Returns null if no suitable connector point can be found.
        /// </summary>
        private static object GetOutermostConnector(
            Transaction tr, ObjectId subId, System.Type ptArgType, List<string> notes)
        {
            // Returns null when there is no subassembly, no connector type, no Points collection,
            // or any exception.
            if (subId.IsNull || ptArgType == null) return null;
            try
            {
                var subDef = tr.GetObject(subId, OpenMode.ForRead);
                var ptsCol = subDef?.GetType().GetProperty("Points")?.GetValue(subDef) as System.Collections.IEnumerable;
                if (ptsCol == null) return null;

                object best = null;
                double bestAbs = -1;

                // Only points whose runtime type equals ptArgType exactly are considered, so
                // subclasses and other point kinds are ignored.
                foreach (var p in ptsCol.Cast<object>().Where(p => p != null && p.GetType() == ptArgType))
                {
                    // Offset is read first and X is the fallback; a point with neither, or one
                    // whose value cannot be converted to double, is skipped.
                    var offsetP = p.GetType().GetProperty("Offset") ?? p.GetType().GetProperty("X");
                    if (offsetP == null) continue;
                    double v = 0;
                    try { v = System.Convert.ToDouble(offsetP.GetValue(p)); } catch { continue; }
                    // Starting from -1 lets even a zero offset be picked, and the strict
                    // comparison keeps the first point on ties; for offsets -4.2 and 3.0, the -4.2
                    // point wins.
                    if (Math.Abs(v) > bestAbs) { bestAbs = Math.Abs(v); best = p; }
                }

                if (best != null)
                    notes.Add($"  Outermost connector on {subId.Handle}: offset={bestAbs:F3}");

                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the subassembly whose point sits farthest outboard (largest |Offset|)
        /// on the requested side. Returns ObjectId.Null if none exist on that side.
        /// </summary>
        private static ObjectId FindOutermostSubassemblyOnSide(
            Transaction tr, Assembly asm, bool wantRight, List<string> notes)
        {
            // Scans every point of every subassembly and returns the subassembly that owns the
            // point farthest out on the requested side.
            var allIds = new List<ObjectId>();
            CollectSubassemblyIds(tr, asm, allIds);

            ObjectId best = ObjectId.Null;
            double bestAbs = -1;

            foreach (var sid in allIds)
            {
                try
                {
                    var subDef = tr.GetObject(sid, OpenMode.ForRead);
                    var ptsCol = subDef?.GetType().GetProperty("Points")?.GetValue(subDef) as System.Collections.IEnumerable;
                    if (ptsCol == null) continue;

                    // Unlike the connector search, this one considers points of any type.
                    foreach (var p in ptsCol.Cast<object>().Where(p => p != null))
                    {
                        var offsetP = p.GetType().GetProperty("Offset") ?? p.GetType().GetProperty("X");
                        if (offsetP == null) continue;
                        double v = 0;
                        try { v = System.Convert.ToDouble(offsetP.GetValue(p)); } catch { continue; }

                        // Only a positive offset counts as right, so a point at exactly 0 counts
                        // as left.
                        bool isRight = (v > 0);
                        if (wantRight != isRight) continue;

                        // Ties keep the earlier subassembly. For a right-side search over points
                        // at 2.0 on A and 3.5 on B, B is returned with abs 3.500.
                        if (Math.Abs(v) > bestAbs)
                        {
                            bestAbs = Math.Abs(v);
                            best = sid;
                        }
                    }
                }
                catch { /* non-fatal */ }
            }

            // The note is added only when a subassembly was found.
            if (!best.IsNull)
                notes.Add($"  Outermost sub on {(wantRight ? "right" : "left")}: {best.Handle} (abs={bestAbs:F3})");

            return best;
        }

        /// <summary>
        /// Parses the handle as hexadecimal, so "1A3" becomes 419. Bad text or an unknown handle
        /// returns ObjectId.Null.
        /// </summary>
        private static ObjectId HandleToObjectId(Database db, string handle)
        {
            try
            {
                long val = System.Convert.ToInt64(handle, 16);
                // TryGetObjectId reports failure through its return value, and the catch only
                // guards the hex parse.
                if (db.TryGetObjectId(new Handle(val), out ObjectId oid)) return oid;
            }
            catch { }
            return ObjectId.Null;
        }

        /// <summary>
        /// Sets a named parameter in the given parameter collection
        /// (ParamsDouble or ParamsLong) of a subassembly via reflection,
        /// recording the outcome in notes.
        /// </summary>
        private static void SetParam(
            Transaction tr, ObjectId subId,
            string collName, string paramName, object value, List<string> notes)
        {
            // Never throws: every failure, including a missing collection, indexer, parameter or
            // writable Value, becomes a note, which is why callers can try alternative parameter
            // names freely.
            try
            {
                // Opening for write happens before existence is checked, so even a parameter name
                // that is never found opens the subassembly for write.
                var subDef = tr.GetObject(subId, OpenMode.ForWrite);
                var collProp = subDef?.GetType().GetProperty(collName);
                var coll = collProp?.GetValue(subDef);
                if (coll == null) { notes.Add($"  {collName} not found."); return; }

                var indexer = coll.GetType().GetProperty("Item", new[] { typeof(string) });
                if (indexer == null) { notes.Add($"  {collName} has no string indexer."); return; }

                var param = indexer.GetValue(coll, new object[] { paramName });
                if (param == null) { notes.Add($"  {collName}[{paramName}] not found."); return; }

                var valProp = param.GetType().GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (valProp == null || !valProp.CanWrite) { notes.Add($"  {collName}[{paramName}].Value not writable."); return; }

                // Converts the given value to the parameter's own Value type, so a long Side of 1
                // still fits a property of another numeric type; a conversion error becomes a
                // note.
                object converted = System.Convert.ChangeType(value, valProp.PropertyType);
                valProp.SetValue(param, converted);
                // The note shows the value as passed in, not the converted value.
                notes.Add($"  {collName}[{paramName}] = {value} ✓");
            }
            catch (System.Exception ex)
            {
                notes.Add($"  {collName}[{paramName}] set failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Failure responses carry ok false and a one-element errors array, serialized without the
        /// indentation used for success results.
        /// </summary>
        private static string Fail(string msg) =>
            JsonConvert.SerializeObject(new { ok = false, errors = new[] { msg } });
    }
}
