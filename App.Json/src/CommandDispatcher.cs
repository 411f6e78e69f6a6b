/*
 * Parses a JSON request, reads an action field and a tool field, and returns a JSON string from
 * the handler that the tool value selects. The ping action is answered directly with version and
 * model details, without looking at the tool. Each handler is created once with the dispatcher and
 * reused for every request.
 */
using System;
using App.Resources;
using Newtonsoft.Json.Linq;

namespace App.Json;

/// <summary>
/// Routes requests to the matching handler and returns a serialized result.
/// </summary>
internal sealed class CommandDispatcher
{
    /// <summary>
    /// Dispatches one request to the handler named by its tool field.
    /// </summary>
    public string Dispatch(string requestJson)
    {
        // Anything that throws inside this block is returned as a serialized error carrying the
        // exception message, including malformed JSON and exceptions from handlers.
        try
        {
            var request = JObject.Parse(requestJson);
            // A missing field becomes an empty string, so handlers never receive a null action and
            // the comparisons below never see null.
            var action = request[StringTable.GetEntry88()]?.ToString() ?? string.Empty;
            var tool = request[StringTable.GetEntry89()]?.ToString() ?? string.Empty;
            // This check runs before the tool is read, and it ignores case, so a ping request
            // succeeds whatever its tool value is.
            if (string.Equals(action, StringTable.GetEntry90(), StringComparison.OrdinalIgnoreCase))
            {
                return ExecutePing();
            }

            // The tool is lower-cased and then compared with plain equality, so a table key
            // matches only if it is itself lower case. The first matching arm wins. An unknown
            // tool produces an error that echoes the tool as it was sent.
            var toolName = tool.ToLowerInvariant();
            return toolName switch
            {
                _ when toolName == StringTable.GetEntry91() => _workspaceActions.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry92() => _workspaceQuery.Execute(request, action),
                _ when toolName == StringTable.GetEntry93() => _nodeQuery.Execute(request, action),
                _ when toolName == StringTable.GetEntry94() => _workspaceNodes.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry98() => _nodeCommands.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry100() => _packageScanner.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry95() => _graphFileLoader.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry96() => _nodeSearch.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry99() => _workspaceInfo.Execute(request, action),
                _ when toolName == StringTable.GetEntry101() => _workspaceExporter.Dispatch(request, action),
                _ when toolName == StringTable.GetEntry97() => _nodeSelection.Execute(request, action),
                _ => JsonHelpers.SerializeAction(
                    StringTable.GetEntry102() + tool + StringTable.GetEntry103(), null)
            };
        }
        catch (Exception exception)
        {
            return JsonHelpers.SerializeAction(StringTable.GetEntry104() + exception.Message, null);
        }
    }

    private static string ExecutePing()
    {
        // The model may be null; the null-conditional access then makes workspaceName null instead
        // of throwing. Each other field is read on its own.
        var model = ModelHost.GetModel();
        var data = new
        {
            success = true,
            message = StringTable.GetEntry105() + GetVersion() + StringTable.GetEntry106(),
            version = GetVersion(),
            loadedModel = ModelInfo.ReadLoadedModelName(),
            modelName = ModelHost.ModelName,
            dynamoVersion = ModelInfo.ReadModelName(model),
            workspaceName = model?.CurrentWorkspace?.Name,
            environment = Environment.GetEnvironmentVariable(StringTable.GetEntry107())
                ?? StringTable.GetEntry108()
        };
        return JsonHelpers.Serialize(data);
    }

    private static string GetVersion()
    {
        // This one table entry supplies both the version embedded in the ping message and the
        // separate version field.
        return StringTable.GetEntry109();
    }

    /// <summary>
    /// These handler instances are owned by the dispatcher and live as long as it does, so any
    /// state a handler keeps carries over between requests.
    /// </summary>
    private readonly WorkspaceActions _workspaceActions = new WorkspaceActions();
    private readonly WorkspaceQueryHandler _workspaceQuery = new WorkspaceQueryHandler();
    private readonly NodeQueryHandler _nodeQuery = new NodeQueryHandler();
    private readonly WorkspaceNodesQuery _workspaceNodes = new WorkspaceNodesQuery();
    private readonly NodeCommandHandler _nodeCommands = new NodeCommandHandler();
    private readonly PackageScanner _packageScanner = new PackageScanner();
    private readonly GraphFileLoader _graphFileLoader = new GraphFileLoader();
    private readonly NodeSearchHandler _nodeSearch = new NodeSearchHandler();
    private readonly WorkspaceInfoHandler _workspaceInfo = new WorkspaceInfoHandler();
    private readonly WorkspaceExporter _workspaceExporter = new WorkspaceExporter();
    private readonly NodeSelectionHandler _nodeSelection = new NodeSelectionHandler();
}
