/*
 * Runs named data-tree actions against one parameter in the document of the active Grasshopper
 * canvas. Execute picks the action. Each action looks up the document, resolves the target
 * parameter with ResolveParam from id, paramName and side, and then reads or rewrites its
 * VolatileData. The restructuring actions copy the existing items into a flat path/item list with
 * Snapshot, rebuild that list, and write it back with StuffTree. Every action that changes data
 * then expires downstream objects and starts a new solution so dependents recompute. Results and
 * errors come back as JSON strings built by JsonArgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace App.Serialization
{
    /// <summary>
    /// Tree and data management tools.
    ///
    /// Supports get/set/append/clear/graft/flatten/simplify/get_branch/tree_stats
    /// against an input or output parameter on an existing component or a standalone
    /// parameter. Setting and appending is only allowed on unconnected parameters.
    /// </summary>
    internal sealed class TreeService
    {
        public string Execute(JObject payload, string action)
        {
            // Action names are lowercased with the invariant culture, so "Get_Tree" and "get_tree"
            // both match. Any other name returns a failure with no action field.
            switch (action.ToLowerInvariant())
            {
                case "get_tree":     return GetTree(payload);
                case "tree_stats":   return TreeStats(payload);
                case "get_branch":   return GetBranch(payload);
                case "set_tree":     return SetTree(payload);
                case "set_branch":   return SetBranch(payload);
                case "append_items": return AppendItems(payload);
                case "clear_tree":   return ClearTree(payload);
                case "flatten":      return Flatten(payload);
                case "graft":        return Graft(payload);
                case "simplify":     return Simplify(payload);
                default:             return JsonArgs.Failure($"TreeService: unknown action '{action}'.");
            }
        }

        // --- shared helpers -------------------------------------------------

        private static GH_Document? Doc()
            => Instances.ActiveCanvas?.Document;

        /// <summary>Resolves an IGH_Param via id + paramName (with side hint).</summary>
        private static IGH_Param? ResolveParam(GH_Document doc, JObject payload, out string? error)
        {
            error = null;
            string? id    = JsonArgs.GetString(payload, "id");
            string? pname = JsonArgs.GetString(payload, "paramName");
            // Side defaults to "output". Only "input", in any letter case, selects the input list;
            // every other value falls back to outputs.
            string  side  = JsonArgs.GetString(payload, "side") ?? "output";

            if (string.IsNullOrEmpty(id))    { error = "'id' is required.";    return null; }
            if (string.IsNullOrEmpty(pname)) { error = "'paramName' is required."; return null; }

            // The id must parse as a GUID before the document is searched.
            if (!Guid.TryParse(id, out var gid)) { error = $"Invalid GUID: '{id}'."; return null; }
            var obj = doc.FindObject(gid, true);
            if (obj == null) { error = $"Object '{id}' not found."; return null; }

            // A standalone parameter is matched directly and side is ignored, but the given name
            // still has to match it.
            if (obj is IGH_Param single)
            {
                if (!MatchesName(single, pname!)) { error = $"Param '{pname}' not found."; return null; }
                return single;
            }
            if (obj is IGH_Component comp)
            {
                var list = string.Equals(side, "input", StringComparison.OrdinalIgnoreCase)
                    ? comp.Params.Input
                    : comp.Params.Output;
                // The first parameter on the chosen side whose name or nickname matches wins, so a
                // duplicated name always resolves to the earlier parameter.
                var found = list.FirstOrDefault(p => MatchesName(p, pname!));
                if (found == null)
                {
                    // The failure lists the real parameter names on that side so the caller can
                    // correct the request.
                    var available = string.Join(", ", list.Select(p => p.Name));
                    error = $"Param '{pname}' not found on {side}. Available: {available}";
                    return null;
                }
                return found;
            }
            error = $"Object '{id}' is not a component or parameter.";
            return null;
        }

        /// <summary>
        /// Compares without regard to case against both the full name and the nickname. For
        /// example, "pts" matches a parameter nicknamed "Pts".
        /// </summary>
        private static bool MatchesName(IGH_Param p, string name)
            => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase);

        /// <summary>Stuffs an entire tree (path → items) into a param's VolatileData.</summary>
        private static void StuffTree(IGH_Param p, List<(GH_Path path, IGH_Goo goo)> entries)
        {
            // Existing data is cleared first, so the entries become the whole tree rather than
            // being added to it.
            p.ClearData();
            var pathCount = new Dictionary<GH_Path, int>();
            foreach (var (path, goo) in entries)
            {
                // A counter per path gives each item the next free index in its branch, in entry
                // order. For example, A at {0}, B at {1}, C at {0} are stored as {0}[0]=A,
                // {0}[1]=C, {1}[0]=B.
                int branchIdx = pathCount.TryGetValue(path, out var c) ? c : 0;
                p.AddVolatileData(path, branchIdx, goo);
                pathCount[path] = branchIdx + 1;
            }
        }

        /// <summary>Snapshots a structure as a flat path/goo list.</summary>
        private static List<(GH_Path, IGH_Goo)> Snapshot(IGH_Structure s)
        {
            // Builds a separate list, so callers can clear the parameter with StuffTree after
            // taking the snapshot without losing the items.
            var acc = new List<(GH_Path, IGH_Goo)>();
            foreach (var path in s.Paths)
            {
                var branch = s.get_Branch(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    // Only IGH_Goo items are kept. Null entries are dropped, so a rebuild keeps
                    // each branch's item order but not its original positions.
                    if (branch[i] is IGH_Goo goo) acc.Add((path, goo));
                }
            }
            return acc;
        }

        // --- actions --------------------------------------------------------

        private static string GetTree(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // The id and paramName in the reply are echoed from the payload, not read from the
            // resolved parameter.
            return JsonArgs.Serialize(new
            {
                success  = true,
                id       = JsonArgs.GetString(payload, "id"),
                paramName= JsonArgs.GetString(payload, "paramName"),
                tree     = DataTreeConverter.ToSerializable(p.VolatileData),
            });
        }

        private static string TreeStats(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            return JsonArgs.Serialize(new
            {
                success = true,
                stats   = DataTreeConverter.ToSummary(p.VolatileData),
            });
        }

        private static string GetBranch(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // An omitted path means branch {0}.
            string pathStr = JsonArgs.GetString(payload, "path") ?? "{0}";
            var path = DataTreeConverter.ParsePath(pathStr);
            var branch = p.VolatileData.get_Branch(path);
            if (branch == null) return JsonArgs.Failure($"Branch '{pathStr}' not found.");

            // Items that are not goo become null in place, so the list keeps the branch's
            // positions and count includes them.
            var items = Enumerable.Range(0, branch.Count)
                .Select(i => branch[i] is IGH_Goo goo ? DataTreeConverter.GooToSerializable(goo) : null)
                .ToList();
            return JsonArgs.Serialize(new
            {
                success = true,
                path    = pathStr,
                count   = items.Count,
                data    = items,
            });
        }

        private static string SetTree(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // A parameter with any source wire is refused, since its data would come from
            // upstream.
            if (p.Sources.Count > 0)
                return JsonArgs.Failure("Cannot set tree on a wired input — disconnect first.");

            var treeToken = payload["tree"];
            if (treeToken == null) return JsonArgs.Failure("'tree' is required.");

            // The parameter and the raw tree token are handed to DataTreeConverter.FromJson. The
            // reply count is read back from the parameter afterwards.
            DataTreeConverter.FromJson(p, treeToken);
            p.ExpireDownStreamObjects();
            // Downstream objects are expired first, then NewSolution(false) recomputes the
            // solution without asking for every object to expire.
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                count   = p.VolatileDataCount,
                message = $"Tree set on '{p.Name}' ({p.VolatileDataCount} items).",
            });
        }

        private static string SetBranch(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            if (p.Sources.Count > 0)
                return JsonArgs.Failure("Cannot set branch on a wired input — disconnect first.");

            string pathStr = JsonArgs.GetString(payload, "path") ?? "{0}";
            var path = DataTreeConverter.ParsePath(pathStr);
            var items = payload["items"] as JArray;
            if (items == null) return JsonArgs.Failure("'items' array is required.");

            // Snapshot existing, replace the target branch, restuff.
            var snap = Snapshot(p.VolatileData).Where(t => !t.Item1.Equals(path)).ToList();
            // The new items are added after all other branches' items, so the replaced branch is
            // restuffed last. Items that JsonToGoo turns into null are skipped, while the reply's
            // count still reports the array length.
            for (int i = 0; i < items.Count; i++)
            {
                var goo = DataTreeConverter.JsonToGoo(items[i]);
                if (goo != null) snap.Add((path, goo));
            }
            StuffTree(p, snap);
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                path    = pathStr,
                count   = items.Count,
                message = $"Branch '{pathStr}' updated.",
            });
        }

        private static string AppendItems(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            if (p.Sources.Count > 0)
                return JsonArgs.Failure("Cannot append to a wired input — disconnect first.");

            string pathStr = JsonArgs.GetString(payload, "path") ?? "{0}";
            var path = DataTreeConverter.ParsePath(pathStr);
            var items = payload["items"] as JArray;
            if (items == null) return JsonArgs.Failure("'items' array is required.");

            // New items start after the branch's current length, or at 0 when the branch does not
            // exist. For example, a branch with 3 items receiving 2 more gets indices 3 and 4.
            int baseIdx = p.VolatileData.get_Branch(path)?.Count ?? 0;
            for (int i = 0; i < items.Count; i++)
            {
                var goo = DataTreeConverter.JsonToGoo(items[i]);
                // The index is built from the array position, including positions whose item
                // JsonToGoo skipped. The reply reports the array length, not the number of items
                // stored.
                if (goo != null) p.AddVolatileData(path, baseIdx + i, goo);
            }
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                path    = pathStr,
                appended= items.Count,
            });
        }

        private static string ClearTree(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // Clearing does not check for source wires, unlike set and append.
            p.ClearData();
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new
            {
                success = true,
                message = $"Cleared tree on '{p.Name}'.",
            });
        }

        private static string Flatten(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // Every item moves to path {0} in snapshot order. For example, {0;0}[a,b] and {0;1}[c]
            // become {0}[a,b,c].
            var flat = new List<(GH_Path, IGH_Goo)>();
            int i = 0;
            foreach (var (_, goo) in Snapshot(p.VolatileData))
            {
                flat.Add((new GH_Path(0), goo));
                i++;
            }
            StuffTree(p, flat);
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            // The doubled braces print the literal text "{0}" inside the interpolated string.
            return JsonArgs.Serialize(new { success = true, message = $"Tree flattened to {{0}}." });
        }

        private static string Graft(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            // Each item gets its own single-index path numbered from 0 in snapshot order, and the
            // original path indices are not kept. For example, {0}[a,b] and {1}[c] become {0}[a],
            // {1}[b], {2}[c].
            var grafted = new List<(GH_Path, IGH_Goo)>();
            int p0 = 0;
            foreach (var (_, goo) in Snapshot(p.VolatileData))
            {
                grafted.Add((new GH_Path(p0++), goo));
            }
            StuffTree(p, grafted);
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new { success = true, count = grafted.Count, message = "Tree grafted." });
        }

        private static string Simplify(JObject payload)
        {
            var doc = Doc();
            if (doc == null) return JsonArgs.Failure("No active Grasshopper document.");

            var p = ResolveParam(doc, payload, out var err);
            if (p == null) return JsonArgs.Failure(err!);

            var s = p.VolatileData;
            // The paths are copied into a list before the rewrite below clears the parameter's
            // data.
            var allPaths = s.Paths.ToList();
            var uniquePaths = new Dictionary<GH_Path, GH_Path>();
            foreach (var path in allPaths)
            {
                var indices = path.Indices.ToList();
                // Trailing zero indices are removed, but at least one index is always kept. For
                // example, {1;0;0} becomes {1}, {0;0} becomes {0}, and {0;2} is unchanged.
                while (indices.Count > 1 && indices[indices.Count - 1] == 0)
                    indices.RemoveAt(indices.Count - 1);
                uniquePaths[path] = new GH_Path(indices.ToArray());
            }

            var simplified = new List<(GH_Path, IGH_Goo)>();
            // Paths that reduce to the same result merge into one branch. For example, {1} and
            // {1;0} both map to {1}, and StuffTree's counter appends their items in snapshot
            // order.
            foreach (var (path, goo) in Snapshot(s))
            {
                // Every snapshot path comes from s.Paths, so the dictionary always has an entry
                // for it.
                simplified.Add((uniquePaths[path], goo));
            }
            StuffTree(p, simplified);
            p.ExpireDownStreamObjects();
            doc.NewSolution(false);

            return JsonArgs.Serialize(new { success = true, message = "Tree simplified." });
        }
    }
}
