/*
 * Answers a single host-description action with a JSON snapshot of the model host, the loaded
 * model and the current workspace. It returns an error result when no model is available or the
 * action does not match.
 */
using System;
using System.Linq;
using App.Resources;
using Newtonsoft.Json.Linq;

namespace App.Json;

/// <summary>Reports the host, the loaded model and the current workspace.</summary>
internal sealed class WorkspaceInfoHandler
{
    public string Execute(JObject args, string action)
    {
        string result;
        if (action.ToLowerInvariant() == StringTable.GetEntry139())
            result = DescribeHost();
        else
            result = JsonHelpers.SerializeAction(StringTable.GetEntry140() + action + StringTable.GetEntry59(), action);
        return result;
    }

    private static string DescribeHost()
    {
        var model = ModelHost.GetModel();
        if (model == null)
            return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
        // The workspace may be null even when a model is present. In that case its name and file
        // are null, has_unsaved_changes is false and node_count is 0. The environment field falls
        // back to a string-table default when the variable is unset.
        var workspace = model.CurrentWorkspace;
        return JsonHelpers.Serialize(new
        {
            ok = true,
            host = ModelHost.ModelName,
            model = ModelInfo.ReadModelName(model),
            loaded_model = ModelInfo.ReadLoadedModelName(),
            workspace_name = workspace?.Name,
            workspace_file = workspace?.FileName,
            has_unsaved_changes = workspace?.HasUnsavedChanges ?? false,
            node_count = workspace != null ? workspace.Nodes.Count() : 0,
            environment = Environment.GetEnvironmentVariable(StringTable.GetEntry107()) ?? StringTable.GetEntry108()
        });
    }
}
