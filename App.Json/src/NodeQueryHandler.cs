/*
 * Routes node commands on the current workspace. Execute picks one of three private operations
 * from the action name. Each operation fetches the workspace through NodeHelpers and returns a
 * JSON string built by JsonHelpers. Listing serializes only the nodes that NodeHelpers treats as
 * inputs. The single and batch setters find nodes by id or name, apply a JSON value and mark the
 * workspace modified. Failures the code checks for come back as serialized error results.
 */
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Newtonsoft.Json.Linq;

namespace App.Json;

/// <summary>Lists input nodes of the current workspace and sets their values.</summary>
internal sealed class NodeQueryHandler
{
    public string Execute(JObject args, string action)
    {
        string result;
        // The action is lowercased with the invariant culture and then compared with string-table
        // entries. An action that matches none of them yields an error result that embeds the
        // action text as it was received.
        var key = action.ToLowerInvariant();
        if (key == StringTable.GetEntry141())
            result = ListInputs();
        else if (key == StringTable.GetEntry142())
            result = SetValue(args);
        else if (key == StringTable.GetEntry143())
            result = SetValues(args);
        else
            result = JsonHelpers.SerializeAction(StringTable.GetEntry144() + action + StringTable.GetEntry59(), action);
        return result;
    }

    private static string ListInputs()
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        // Nodes are serialized with false as the second argument, the same form the workspace
        // description uses, and count equals the number of serialized inputs.
        var inputs = workspace.Nodes.Where(NodeHelpers.IsInputNode).Select(n => NodeHelpers.SerializeNode(n, false)).ToList();
        return JsonHelpers.Serialize(new { ok = true, inputs, count = inputs.Count });
    }

    private static string SetValue(JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        // Both id and name are read and passed to FindNode together, which decides how they are
        // used. Neither is required here, but a missing value is rejected before any lookup.
        var id = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var name = JsonHelpers.GetString(args, StringTable.GetEntry146());
        var value = JsonHelpers.GetToken(args, StringTable.GetEntry147());
        if (value == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry148(), StringTable.GetEntry142());
        var node = NodeHelpers.FindNode(workspace, id, name);
        if (node == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry149(), StringTable.GetEntry142());
        // If the node cannot take the value, the error names the node's runtime type and the
        // workspace is left unmarked.
        if (!NodeHelpers.ApplyJsonValue(node, value))
            return JsonHelpers.SerializeAction(StringTable.GetEntry150() + node.GetType().Name + StringTable.GetEntry59(), StringTable.GetEntry142());
        // This is only reached after a successful apply. The reply echoes the value read back from
        // the node through GetNodeValue rather than the JSON that was sent.
        NodeHelpers.MarkWorkspaceModified(workspace);
        return JsonHelpers.Serialize(new
        {
            ok = true,
            id = node.GUID.ToString(),
            name = node.Name,
            value = NodeHelpers.GetNodeValue(node),
            message = StringTable.GetEntry151() + node.Name + StringTable.GetEntry152()
        });
    }

    private static string SetValues(JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
        var items = JsonHelpers.GetArray(args, StringTable.GetEntry153());
        // A missing or empty array is rejected before anything is changed or marked.
        if (items == null || items.Count == 0)
            return JsonHelpers.SerializeAction(StringTable.GetEntry154(), StringTable.GetEntry143());
        var updated = new List<object>();
        var errors = new List<string>();
        // Each entry is handled on its own. A non-object, a missing value, an unknown node or a
        // rejected value adds an error and the loop moves on, so the other entries still apply.
        foreach (var item in items)
        {
            if (item is not JObject entry)
            {
                errors.Add(StringTable.GetEntry155());
            }
            else
            {
                var id = JsonHelpers.GetString(entry, StringTable.GetEntry145());
                var name = JsonHelpers.GetString(entry, StringTable.GetEntry146());
                var value = JsonHelpers.GetToken(entry, StringTable.GetEntry147());
                if (value == null)
                {
                    errors.Add(StringTable.GetEntry156() + (id ?? name ?? StringTable.GetEntry54()) + StringTable.GetEntry126());
                }
                else
                {
                    var node = NodeHelpers.FindNode(workspace, id, name);
                    if (node == null)
                        errors.Add(StringTable.GetEntry157() + (id ?? name) + StringTable.GetEntry126());
                    else if (!NodeHelpers.ApplyJsonValue(node, value))
                        errors.Add(StringTable.GetEntry158() + (id ?? name) + StringTable.GetEntry126());
                    else
                        updated.Add(new { id = node.GUID.ToString(), name = node.Name, value = NodeHelpers.GetNodeValue(node) });
                }
            }
        }
        // The workspace is marked after the loop whatever the outcome, and updates already applied
        // stay in place even when errors exist. For three entries with one unknown node, updated
        // holds two, errors holds one, and ok is false.
        NodeHelpers.MarkWorkspaceModified(workspace);
        return JsonHelpers.Serialize(new
        {
            ok = errors.Count == 0,
            updated,
            errors,
            message = StringTable.GetEntry159() + updated.Count + StringTable.GetEntry160()
        });
    }
}
