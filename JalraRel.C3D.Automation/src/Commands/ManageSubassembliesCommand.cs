/*
 * Gathers the subassemblies of the chosen assemblies and either lists them or edits them,
 * returning a JSON result each time. Run opens every assembly for read, narrows them by
 * assemblyNames, then collects each (assembly, group, subassembly) triple whose name matches
 * subassemblyMatch. The chosen action works only on that collected list. Edits reopen a
 * subassembly for write inside the caller's transaction, so committing or aborting stays with the
 * caller. Contains, Replace and Set hold the shared matching, text and value rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// manage_subassemblies over the subassemblies of assemblyNames (all assemblies when none),
    /// filtered by subassemblyMatch (part of the name). subassemblyAction:
    ///   list            — each subassembly with its side, parameters and point codes;
    ///   rename          — searchText replaced by replaceText in the names;
    ///   search_replace  — the same in the names (renameSubassemblyNames, default true) and in the
    ///                     point codes (renameCodes, default false);
    ///   parameter_updates — parameterUpdates [{code, parameters: {name: value}}]: each entry sets the
    ///                     parameters of the subassemblies whose name contains code.
    /// </summary>
    internal static class ManageSubassembliesCommand
    {
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            // A null action becomes "", which falls to the default case and fails as an unknown
            // action.
            var action = (req.SubassemblyAction ?? "").Trim().ToLowerInvariant();
            var civil = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db);
            var assemblies = new List<Assembly>();
            // Every assembly is opened before any filtering, so the name check below can compare
            // against the whole drawing.
            foreach (ObjectId id in civil.AssemblyCollection) assemblies.Add((Assembly)tr.GetObject(id, OpenMode.ForRead));
            if (req.AssemblyNames != null && req.AssemblyNames.Length > 0)
            {
                // Any requested name with no assembly fails the whole request before anything is
                // read or changed.
                var missing = req.AssemblyNames.FirstOrDefault(n => !assemblies.Any(a => string.Equals(a.Name, n?.Trim(), StringComparison.OrdinalIgnoreCase)));
                if (missing != null) return Fail("Assembly '" + missing + "' not found.");
                // The kept assemblies stay in drawing order, and a name requested twice does not
                // add an assembly twice.
                assemblies = assemblies.Where(a => req.AssemblyNames.Any(n => string.Equals(a.Name, n?.Trim(), StringComparison.OrdinalIgnoreCase))).ToList();
            }
            // Filled once and shared by every action, so all actions see the same filtered set.
            var subs = new List<(Assembly Asm, AssemblyGroup Group, Subassembly Sub)>();
            foreach (var a in assemblies)
                foreach (var g in a.Groups)
                    foreach (ObjectId id in g.GetSubassemblyIds())
                        if (tr.GetObject(id, OpenMode.ForRead) is Subassembly s && Contains(s.Name, req.SubassemblyMatch))
                            subs.Add((a, g, s));

            switch (action)
            {
                case "list":
                    return JsonConvert.SerializeObject(new { success = true, action, count = subs.Count, subassemblies = subs.Select(x => Row(x.Asm, x.Group, x.Sub)).ToArray() });
                case "rename":
                case "search_replace":
                    if (string.IsNullOrEmpty(req.SearchText)) return Fail("searchText is required for " + action + ".");
                    // rename always edits names; search_replace edits names unless
                    // renameSubassemblyNames is explicitly false, and edits codes only when
                    // renameCodes is explicitly true.
                    bool names = action == "rename" || req.RenameSubassemblyNames != false, codes = action == "search_replace" && req.RenameCodes == true;
                    var changes = new List<object>();
                    foreach (var (asm, _, sub) in subs)
                    {
                        var w = (Subassembly)tr.GetObject(sub.ObjectId, OpenMode.ForWrite);
                        if (names && Contains(w.Name, req.SearchText))
                        {
                            var old = w.Name;
                            // A missing replaceText deletes the matches; for example, "Lane_Left"
                            // with search "lane" and replace "Road" becomes "Road_Left".
                            w.Name = Replace(old, req.SearchText, req.ReplaceText ?? "");
                            changes.Add(new { assemblyName = asm.Name, handle = w.Handle.ToString(), what = "name", from = old, to = w.Name });
                        }
                        // The codes are copied to a list before renaming, so the renames do not
                        // change the sequence being walked.
                        if (codes)
                            foreach (var code in w.Points.SelectMany(p => p.Codes).Where(c => Contains(c, req.SearchText)).ToList())
                            {
                                w.RenameCode(code, Replace(code, req.SearchText, req.ReplaceText ?? ""));
                                // "to" is computed with the same Replace call as the rename, so it
                                // reports the value that was passed to RenameCode.
                                changes.Add(new { assemblyName = asm.Name, handle = w.Handle.ToString(), what = "code", from = code, to = Replace(code, req.SearchText, req.ReplaceText ?? "") });
                            }
                    }
                    // Succeeds even when nothing matched, with changeCount 0.
                    return JsonConvert.SerializeObject(new { success = true, action, changeCount = changes.Count, changes });
                case "parameter_updates":
                    if (req.ParameterUpdates == null || req.ParameterUpdates.Count == 0) return Fail("parameterUpdates is required: [{code, parameters: {name: value}}].");
                    var results = new List<object>();
                    // Entries that are not JSON objects are skipped without a result row.
                    foreach (var u in req.ParameterUpdates.OfType<JObject>())
                    {
                        // A missing code becomes "", and Contains treats an empty part as
                        // matching, so the entry applies to every collected subassembly.
                        var code = (string)u["code"] ?? "";
                        var parameters = u["parameters"] as JObject;
                        // A bad entry adds an error row, and the remaining entries are still
                        // applied.
                        if (parameters == null) { results.Add(new { code, error = "parameters is required." }); continue; }
                        foreach (var (asm, _, sub) in subs.Where(x => Contains(x.Sub.Name, code)))
                        {
                            var w = (Subassembly)tr.GetObject(sub.ObjectId, OpenMode.ForWrite);
                            // One result row is added per parameter per subassembly, and set tells
                            // whether the value was applied.
                            foreach (var p in parameters.Properties())
                                results.Add(new { code, assemblyName = asm.Name, handle = w.Handle.ToString(), parameter = p.Name, value = p.Value.ToString(), set = Set(w, p.Name, p.Value) });
                        }
                    }
                    // updateCount counts every row, including the error rows.
                    return JsonConvert.SerializeObject(new { success = true, action, updateCount = results.Count, updates = results });
                default:
                    return Fail("Unknown subassemblyAction '" + action + "'. Use: list | rename | search_replace | parameter_updates.");
            }
        }

        /// <summary>Sets a double parameter of that name, or a whole-number long one; false when the
        /// subassembly has neither or the value is not a number.</summary>
        private static bool Set(Subassembly sub, string name, JToken value)
        {
            // The token's text is parsed with the invariant culture: 3.5 parses, but a JSON true
            // ("True") is rejected.
            if (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return false;
            var d = sub.ParamsDouble.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // A double parameter takes precedence over a long parameter of the same name.
            if (d != null) { d.Value = v; return true; }
            var l = sub.ParamsLong.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            // Whole values only: 2.0 sets 2, while 2.5 leaves the long unchanged and returns
            // false.
            if (l != null && Math.Abs(v - Math.Round(v)) < 1e-9) { l.Value = (long)Math.Round(v); return true; }
            return false;
        }

        /// <summary>
        /// One list row: parameters merges the double and long parameters into a single
        /// name-to-value map, and codes flattens every point's codes.
        /// </summary>
        private static object Row(Assembly asm, AssemblyGroup g, Subassembly s) => new
        {
            assemblyName = asm.Name,
            groupName = g.Name,
            groupSide = g.Side,
            handle = s.Handle.ToString(),
            name = s.Name,
            side = s.Side,
            parameters = s.ParamsDouble.ToDictionary(p => p.Name, p => (object)p.Value).Concat(s.ParamsLong.ToDictionary(p => p.Name, p => (object)p.Value)).ToDictionary(p => p.Key, p => p.Value),
            codes = s.Points.SelectMany(p => p.Codes).ToArray(),
        };

        /// <summary>
        /// Case-insensitive substring test where a null or empty part matches anything and a null
        /// text counts as empty.
        /// </summary>
        private static bool Contains(string text, string part) => string.IsNullOrEmpty(part) || (text ?? "").IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>Every occurrence of search, case ignored.</summary>
        private static string Replace(string text, string search, string replacement) =>
            System.Text.RegularExpressions.Regex.Replace(text, System.Text.RegularExpressions.Regex.Escape(search), replacement.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// The same {success, errors} shape as the other commands' failures.
        /// </summary>
        private static string Fail(string msg) => JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
    }
}
