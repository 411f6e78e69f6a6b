/*
 * Routes tool calls, by name, to handlers that read and change the nodes of the current Dynamo
 * workspace, and returns every outcome as a JSON string. Dispatch lowercases the tool name and
 * picks one private static handler. Each handler takes its workspace from NodeHelpers or
 * ModelHost, reads its arguments from the JObject through JsonHelpers and finds nodes with
 * NodeHelpers.FindNode. On success it either makes the change or reads back node data. Any missing
 * input, lookup miss or refused change ends the handler early with a JsonHelpers.SerializeAction
 * error payload, so no later step runs.
 */
namespace App.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;

/// <summary>
/// 工具调用处理器（含节点创建、连接、参数设置、视图、搜索等）
/// </summary>
internal sealed class NodeCommandHandler
{
    /// <summary>
    /// 根据工具名称分发处理
    /// </summary>
    public string Dispatch(Newtonsoft.Json.Linq.JObject args, string toolName)
    {
        // toolName must not be null, because ToLowerInvariant is called on it; the lowercased copy
        // is compared and the original spelling is kept for the unknown-tool message.
        var lowerName = toolName.ToLowerInvariant();
        // The guards are tested from top to bottom and the first equal entry wins. Comparison is
        // plain string equality with the lowercased name, so a table entry can only match if it is
        // itself lowercase. A name that matches no entry produces an error action that embeds the
        // caller's original toolName.
        return lowerName switch
        {
            _ when lowerName == StringTable.GetEntry205() => ListNodes(args),
            _ when lowerName == StringTable.GetEntry207() => GetNodeDetails(args),
            _ when lowerName == StringTable.GetEntry209() => SetNodeValue(args),
            _ when lowerName == StringTable.GetEntry208() => CreateNode(args),
            _ when lowerName == StringTable.GetEntry211() => DeleteNode(args),
            _ when lowerName == StringTable.GetEntry214() => ConnectNodes(args),
            _ when lowerName == StringTable.GetEntry215() => DisconnectNodes(args),
            _ when lowerName == StringTable.GetEntry210() => MoveNode(args),
            _ when lowerName == StringTable.GetEntry212() => LayoutNodes(args),
            _ when lowerName == StringTable.GetEntry206() => SetLacing(args),
            _ when lowerName == StringTable.GetEntry217() => SetCodeBlock(args),
            _ when lowerName == StringTable.GetEntry216() => SetSliderRange(args),
            _ when lowerName == StringTable.GetEntry213() => RenameNode(args),
            _ => JsonHelpers.SerializeAction($"{StringTable.GetEntry218()}{toolName}{StringTable.GetEntry59()}", toolName)
        };
    }

    /// <summary>
    /// Returns the current workspace's nodes, optionally narrowed by a type filter and a name
    /// filter, with the number of nodes returned. When there is no workspace it returns the shared
    /// error action with a null second argument, as most handlers here do.
    /// </summary>
    private static string ListNodes(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var typeFilter = JsonHelpers.GetString(args, StringTable.GetEntry219());
        var nameFilter = JsonHelpers.GetString(args, StringTable.GetEntry118());

        // The query is built lazily, and the Where clauses run only when ToList enumerates it, so
        // the result reflects the node collection at that moment.
        IEnumerable<Dynamo.Graph.Nodes.NodeModel> nodes = workspace.Nodes.AsEnumerable();

        // A missing, empty or whitespace-only filter is skipped. When both filters are given they
        // combine as AND: a node must pass each one.
        if (!string.IsNullOrWhiteSpace(typeFilter))
        {
            // Case-insensitive substring match on the runtime class name, so a filter of "node"
            // would match a class named "NumberNode".
            nodes = nodes.Where(node => node.GetType().Name.IndexOf(typeFilter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (!string.IsNullOrWhiteSpace(nameFilter))
        {
            // Nodes with a null Name are dropped whenever a name filter is set, and are kept when
            // it isn't.
            nodes = nodes.Where(node => node.Name != null && node.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        var serialized = nodes.Select(node => NodeHelpers.SerializeNode(node, true)).ToList();
        // The count is taken from the materialized list, so it always equals the number of
        // serialized entries.
        return JsonHelpers.Serialize(new QueryResult<bool, List<Dictionary<string, object>>, int>(true, serialized, serialized.Count));
    }

    /// <summary>
    /// Looks up one node by id or name and returns its serialized form, with a display name and
    /// status messages added.
    /// </summary>
    private static string GetNodeDetails(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var nodeName = JsonHelpers.GetString(args, StringTable.GetEntry146());

        // Both id and name are passed, and FindNode decides which one is used. The miss error is
        // tagged with this tool's table entry.
        var node = NodeHelpers.FindNode(workspace, nodeId, nodeName);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry220(), StringTable.GetEntry207());

        var details = NodeHelpers.SerializeNode(node, true);
        var displayName = NodeHelpers.GetNodeName(node);
        // The display-name key is written only when GetNodeName returns a value, so it is absent
        // rather than null otherwise.
        if (displayName != null)
            details[StringTable.GetEntry221()] = displayName;
        // Each NodeInfo becomes a (message, state name) pair. If NodeInfos is null, the
        // null-conditional makes the stored value null instead of an empty list.
        details[StringTable.GetEntry222()] = node.NodeInfos?.Select(info => new NodeInfoPair<string, string>(info.Message, info.State.ToString())).ToList();

        return JsonHelpers.Serialize(new NodeDataResult<bool, Dictionary<string, object>>(true, details));
    }

    /// <summary>
    /// Writes a value into an existing node found by id, then marks the workspace modified.
    /// </summary>
    private static string SetNodeValue(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var value = JsonHelpers.GetString(args, StringTable.GetEntry223());

        // The id check runs before the value check, so a call missing both reports only the
        // missing id.
        if (string.IsNullOrWhiteSpace(nodeId)) return JsonHelpers.SerializeAction(StringTable.GetEntry224(), StringTable.GetEntry209());
        // Only a missing value is refused: an empty or whitespace string still reaches
        // ApplyJsonValue, unlike the id, which must contain text.
        if (value is null) return JsonHelpers.SerializeAction(StringTable.GetEntry225(), StringTable.GetEntry209());

        // The name argument is null here, so this handler can find a node only by its id.
        var node = NodeHelpers.FindNode(workspace, nodeId, null);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry226() + nodeId + StringTable.GetEntry227(), StringTable.GetEntry209());

        var applied = NodeHelpers.ApplyJsonValue(node, value);
        // A false result means the node did not accept the value. The error names the node's
        // class, and the workspace is not marked modified.
        if (!applied)
        {
            var typeName = node.GetType().Name;
            return JsonHelpers.SerializeAction($"{StringTable.GetEntry226()}{node.Name}{StringTable.GetEntry228()}{typeName}{StringTable.GetEntry106()}", StringTable.GetEntry209());
        }

        NodeHelpers.MarkWorkspaceModified(workspace);
        return JsonHelpers.Serialize(new NodeResult<bool, string, string, string>(true, node.GUID.ToString(), node.Name, StringTable.GetEntry229() + node.Name + StringTable.GetEntry59()));
    }

    /// <summary>
    /// Creates a node from a search query at a chosen or resolved position. It returns the new
    /// node's data, or search suggestions when creation fails.
    /// </summary>
    private static string CreateNode(Newtonsoft.Json.Linq.JObject args)
    {
        var model = ModelHost.GetModel();
        if (model is null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);

        // The first key that is present wins. A present but blank value stops the fallback and is
        // then rejected by the whitespace check below.
        var query = JsonHelpers.GetString(args, StringTable.GetEntry219()) ?? JsonHelpers.GetString(args, StringTable.GetEntry230()) ?? JsonHelpers.GetString(args, StringTable.GetEntry173());
        if (string.IsNullOrWhiteSpace(query)) return JsonHelpers.SerializeAction(StringTable.GetEntry231(), StringTable.GetEntry208());

        var workspace = model.CurrentWorkspace;
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), StringTable.GetEntry208());

        // Either coordinate may be absent (null). ResolvePosition gets both nullable values and
        // returns the final position to use.
        var requestedX = JsonHelpers.GetDouble(args, StringTable.GetEntry175());
        var requestedY = JsonHelpers.GetDouble(args, StringTable.GetEntry176());
        var (x, y) = NodePositioning.ResolvePosition(workspace, requestedX, requestedY);

        var node = NodeSearchHelpers.CreateNodeFromSearch(model, query, x, y);
        // A failed creation is reported with a SearchResult marked false, not with
        // SerializeAction. This lets the response carry alternatives for the same query.
        if (node is null)
        {
            // Each search hit is converted by ToSearchRecord and boxed to object so the list fits
            // the List<object> slot of the result.
            var suggestions = NodeSearchHelpers.SearchNodes(model, query, 5).Select(element => (object)NodeSearchHelpers.ToSearchRecord(element)).ToList();
            return JsonHelpers.Serialize(new SearchResult<bool, string, List<object>>(false, StringTable.GetEntry232() + query + StringTable.GetEntry59(), suggestions));
        }

        const bool success = true;
        var nodeData = NodeHelpers.SerializeNode(node, true);
        string message = $"{StringTable.GetEntry233()}{node.Name}{StringTable.GetEntry234()}{node.GetType().Name}{StringTable.GetEntry106()}";
        return JsonHelpers.Serialize(new NodeDetailsResult<bool, Dictionary<string, object>, string>(success, nodeData, message));
    }

    /// <summary>
    /// Removes a node found by id or name through NodeSearchHelpers.DeleteNode, which needs the
    /// model as well as the node.
    /// </summary>
    private static string DeleteNode(Newtonsoft.Json.Linq.JObject args)
    {
        var model = ModelHost.GetModel();
        // The model check comes first, so a null model is reported even when a workspace would be
        // available.
        if (model is null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);

        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var nodeName = JsonHelpers.GetString(args, StringTable.GetEntry146());

        var node = NodeHelpers.FindNode(workspace, nodeId, nodeName);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry220(), StringTable.GetEntry211());

        // GUID and name are captured before deletion so the response can still report them once
        // the node is gone.
        var guid = node.GUID.ToString();
        var name = node.Name;

        NodeSearchHelpers.DeleteNode(model, node);
        return JsonHelpers.Serialize(new NodeResult<bool, string, string, string>(true, guid, name, StringTable.GetEntry235() + name + StringTable.GetEntry59()));
    }

    /// <summary>
    /// Wires an output port of a source node to an input port of a target node and reports the new
    /// connector's details.
    /// </summary>
    private static string ConnectNodes(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var sourceId = JsonHelpers.GetString(args, StringTable.GetEntry236());
        var sourceName = JsonHelpers.GetString(args, StringTable.GetEntry237());
        var targetId = JsonHelpers.GetString(args, StringTable.GetEntry238());
        var targetName = JsonHelpers.GetString(args, StringTable.GetEntry239());

        // Both lookups run before the null test, so either node missing gives the same combined
        // error.
        var source = NodeHelpers.FindNode(workspace, sourceId, sourceName);
        var target = NodeHelpers.FindNode(workspace, targetId, targetName);

        if (source is null || target is null) return JsonHelpers.SerializeAction(StringTable.GetEntry240(), StringTable.GetEntry214());

        // Each port name has a primary and an alternate argument key. Both may be absent, in which
        // case null goes to ConnectPorts.
        var outPort = JsonHelpers.GetString(args, StringTable.GetEntry241()) ?? JsonHelpers.GetString(args, StringTable.GetEntry242());
        var inPort = JsonHelpers.GetString(args, StringTable.GetEntry243()) ?? JsonHelpers.GetString(args, StringTable.GetEntry244());

        var connector = NodeSearchHelpers.ConnectPorts(workspace, source, target, outPort, inPort);
        // A null connector means no connection was made, and the call fails with the connect
        // tool's error entry.
        if (connector is null) return JsonHelpers.SerializeAction(StringTable.GetEntry245(), StringTable.GetEntry214());

        const bool success = true;
        var sourceGuid = source.GUID.ToString();
        var targetGuid = target.GUID.ToString();
        // Start and End are read with null-conditionals, so the reported port names may be null.
        var startPortName = connector.Start?.Name;
        var endPortName = connector.End?.Name;
        var connectorGuid = connector.GUID.ToString();
        string message = $"{StringTable.GetEntry246()}{source.Name}{StringTable.GetEntry247()}{target.Name}{StringTable.GetEntry59()}";

        return JsonHelpers.Serialize(new ConnectorResult<bool, string, string, string, string, string, string>(success, sourceGuid, targetGuid, startPortName, endPortName, connectorGuid, message));
    }

    /// <summary>
    /// Removes the connection between a source and a target node. It uses the same argument keys
    /// and lookups as ConnectNodes.
    /// </summary>
    private static string DisconnectNodes(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var sourceId = JsonHelpers.GetString(args, StringTable.GetEntry236());
        var sourceName = JsonHelpers.GetString(args, StringTable.GetEntry237());
        var targetId = JsonHelpers.GetString(args, StringTable.GetEntry238());
        var targetName = JsonHelpers.GetString(args, StringTable.GetEntry239());

        var source = NodeHelpers.FindNode(workspace, sourceId, sourceName);
        var target = NodeHelpers.FindNode(workspace, targetId, targetName);

        if (source is null || target is null) return JsonHelpers.SerializeAction(StringTable.GetEntry240(), StringTable.GetEntry215());

        var outPort = JsonHelpers.GetString(args, StringTable.GetEntry241()) ?? JsonHelpers.GetString(args, StringTable.GetEntry242());
        var inPort = JsonHelpers.GetString(args, StringTable.GetEntry243()) ?? JsonHelpers.GetString(args, StringTable.GetEntry244());

        // DisconnectPorts reports success as a bool, and false returns an error before any success
        // data is built.
        if (!NodeSearchHelpers.DisconnectPorts(source, target, outPort, inPort)) return JsonHelpers.SerializeAction(StringTable.GetEntry248(), StringTable.GetEntry215());

        const bool success = true;
        var sourceGuid = source.GUID.ToString();
        var targetGuid = target.GUID.ToString();
        string message = $"{StringTable.GetEntry249()}{source.Name}{StringTable.GetEntry247()}{target.Name}{StringTable.GetEntry59()}";

        return JsonHelpers.Serialize(new ConnectionCheckResult<bool, string, string, string>(success, sourceGuid, targetGuid, message));
    }

    /// <summary>
    /// Moves a node found by id or name to an explicit position and reports where it ended up.
    /// </summary>
    private static string MoveNode(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var nodeName = JsonHelpers.GetString(args, StringTable.GetEntry146());

        var node = NodeHelpers.FindNode(workspace, nodeId, nodeName);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry220(), StringTable.GetEntry210());

        var requestedX = JsonHelpers.GetDouble(args, StringTable.GetEntry175());
        var requestedY = JsonHelpers.GetDouble(args, StringTable.GetEntry176());

        // Both coordinates are required. Unlike CreateNode, there is no resolved fallback
        // position.
        if (!requestedX.HasValue || !requestedY.HasValue)
            return JsonHelpers.SerializeAction(StringTable.GetEntry250(), StringTable.GetEntry210());

        NodeSearchHelpers.PlaceNode(node, requestedX.Value, requestedY.Value);

        // The reported coordinates are read back from the node after PlaceNode runs, not echoed
        // from the request.
        var (x, y) = NodePositioning.GetNodePosition(node);
        const bool success = true;
        var guid = node.GUID.ToString();
        var name = node.Name;
        string message = $"{StringTable.GetEntry251()}{node.Name}{StringTable.GetEntry252()}{x}{StringTable.GetEntry253()}{y}{StringTable.GetEntry106()}";

        return JsonHelpers.Serialize(new NodeMoveResult<bool, string, string, double, double, string>(success, guid, name, x, y, message));
    }

    /// <summary>
    /// Arranges the workspace's nodes with a named layout and reports how many were placed.
    /// </summary>
    private static string LayoutNodes(Newtonsoft.Json.Linq.JObject args)
    {
        if (ModelHost.GetModel() is null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);

        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        // When no layout name is supplied, the default from table entry 255 is used and also
        // echoed in the result.
        var layout = JsonHelpers.GetString(args, StringTable.GetEntry254()) ?? StringTable.GetEntry255();

        var placed = NodePositioning.LayoutWorkspaceNodes(workspace, layout);
        const bool success = true;
        var count = placed.Count;
        string message = $"{StringTable.GetEntry256()}{placed.Count}{StringTable.GetEntry257()}{layout}{StringTable.GetEntry106()}";

        // The placed list goes into the result as-is, and its Count is reported both as a field
        // and in the message.
        return JsonHelpers.Serialize(new NodeSearchResult<bool, string, List<object>, int, string>(success, layout, placed, count, message));
    }

    /// <summary>
    /// Sets a node's argument lacing from a text value and reports the lacing the node holds
    /// afterwards.
    /// </summary>
    private static string SetLacing(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var lacing = JsonHelpers.GetString(args, StringTable.GetEntry258());

        if (string.IsNullOrWhiteSpace(nodeId)) return JsonHelpers.SerializeAction(StringTable.GetEntry224(), StringTable.GetEntry206());
        if (string.IsNullOrWhiteSpace(lacing)) return JsonHelpers.SerializeAction(StringTable.GetEntry259(), StringTable.GetEntry206());

        var node = NodeHelpers.FindNode(workspace, nodeId, null);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry226() + nodeId + StringTable.GetEntry227(), StringTable.GetEntry206());

        // A false result from SetLacingStrategy means the text was not applied, and the error
        // echoes the rejected text.
        if (!NodeHelpers.SetLacingStrategy(node, lacing)) return JsonHelpers.SerializeAction(StringTable.GetEntry260() + lacing + StringTable.GetEntry261(), StringTable.GetEntry206());

        NodeHelpers.MarkWorkspaceModified(workspace);
        // The reported lacing is the enum name read back from the node, so it can differ in
        // spelling from the text that was sent.
        var appliedLacing = node.ArgumentLacing.ToString();
        const bool success = true;
        var guid = node.GUID.ToString();
        var name = node.Name;
        string message = $"{StringTable.GetEntry262()}{appliedLacing}{StringTable.GetEntry263()}{node.Name}{StringTable.GetEntry59()}";

        return JsonHelpers.Serialize(new LacingResult<bool, string, string, string, string>(success, guid, name, appliedLacing, message));
    }

    /// <summary>
    /// Replaces the content of a node found by id through SetCodeBlockContent. The code is read
    /// from the same argument key as SetNodeValue's value.
    /// </summary>
    private static string SetCodeBlock(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        var code = JsonHelpers.GetString(args, StringTable.GetEntry223());

        if (string.IsNullOrWhiteSpace(nodeId)) return JsonHelpers.SerializeAction(StringTable.GetEntry224(), StringTable.GetEntry217());
        // As in SetNodeValue, only a missing code argument is refused, and empty text is passed
        // on.
        if (code is null) return JsonHelpers.SerializeAction(StringTable.GetEntry225(), StringTable.GetEntry217());

        var node = NodeHelpers.FindNode(workspace, nodeId, null);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry226() + nodeId + StringTable.GetEntry227(), StringTable.GetEntry217());

        // The workspace is passed along with the node and code. False means the node did not
        // accept the content, and its class name goes into the error.
        var applied = NodeHelpers.SetCodeBlockContent(node, code, workspace);
        if (!applied)
        {
            var typeName = node.GetType().Name;
            return JsonHelpers.SerializeAction($"{StringTable.GetEntry226()}{node.Name}{StringTable.GetEntry264()}{typeName}{StringTable.GetEntry106()}", StringTable.GetEntry217());
        }

        NodeHelpers.MarkWorkspaceModified(workspace);
        return JsonHelpers.Serialize(new NodeResult<bool, string, string, string>(true, node.GUID.ToString(), node.Name, StringTable.GetEntry265() + node.Name + StringTable.GetEntry59()));
    }

    /// <summary>
    /// Sets minimum, maximum and an optional step on a node found by id, after checking the range
    /// and the node's class name.
    /// </summary>
    private static string SetSliderRange(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        if (string.IsNullOrWhiteSpace(nodeId)) return JsonHelpers.SerializeAction(StringTable.GetEntry224(), StringTable.GetEntry216());

        var min = JsonHelpers.GetDouble(args, StringTable.GetEntry266());
        var max = JsonHelpers.GetDouble(args, StringTable.GetEntry267());
        var step = JsonHelpers.GetDouble(args, StringTable.GetEntry268());

        // Min and max are both required, and the range check runs before the node lookup, so a bad
        // range is reported even for an unknown id.
        if (!min.HasValue || !max.HasValue) return JsonHelpers.SerializeAction(StringTable.GetEntry269(), StringTable.GetEntry216());
        // The range must be strictly increasing: min 0 and max 10 pass, while min 5 and max 5 are
        // refused.
        if (min.Value >= max.Value) return JsonHelpers.SerializeAction(StringTable.GetEntry270(), StringTable.GetEntry216());

        var node = NodeHelpers.FindNode(workspace, nodeId, null);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry226() + nodeId + StringTable.GetEntry227(), StringTable.GetEntry216());

        var typeName = node.GetType().Name;
        // The node's class name must contain the table entry 168 text, ignoring case. Otherwise
        // the call fails before any limits are written.
        if (typeName.IndexOf(StringTable.GetEntry168(), StringComparison.OrdinalIgnoreCase) < 0)
            return JsonHelpers.SerializeAction($"{StringTable.GetEntry226()}{node.Name}{StringTable.GetEntry271()}{typeName}{StringTable.GetEntry106()}", StringTable.GetEntry216());

        // Step stays nullable here, so an absent step is passed on as null.
        NodeHelpers.SetSliderLimits(node, min.Value, max.Value, step);
        NodeHelpers.MarkWorkspaceModified(workspace);

        const bool success = true;
        var guid = node.GUID.ToString();
        var name = node.Name;
        // When no step was given, the response puts the table entry 272 text in the step field
        // instead of a number, which is why the field is typed object.
        var stepValue = step.HasValue ? (object)step.Value : StringTable.GetEntry272();
        string message = $"{StringTable.GetEntry273()}{min.Value}{StringTable.GetEntry253()}{max.Value}{StringTable.GetEntry274()}{node.Name}{StringTable.GetEntry59()}";

        return JsonHelpers.Serialize(new SliderResult<bool, string, string, double, double, object, string>(success, guid, name, min.Value, max.Value, stepValue, message));
    }

    /// <summary>
    /// Gives a node found by id a new name and reports both the old and the new name.
    /// </summary>
    private static string RenameNode(Newtonsoft.Json.Linq.JObject args)
    {
        var workspace = NodeHelpers.GetCurrentWorkspace();
        if (workspace is null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);

        var nodeId = JsonHelpers.GetString(args, StringTable.GetEntry145());
        // The new name is read from the same key that CreateNode uses as its last query fallback.
        var newName = JsonHelpers.GetString(args, StringTable.GetEntry173());

        if (string.IsNullOrWhiteSpace(nodeId)) return JsonHelpers.SerializeAction(StringTable.GetEntry224(), StringTable.GetEntry213());
        if (string.IsNullOrWhiteSpace(newName)) return JsonHelpers.SerializeAction(StringTable.GetEntry275(), StringTable.GetEntry213());

        var node = NodeHelpers.FindNode(workspace, nodeId, null);
        if (node is null) return JsonHelpers.SerializeAction(StringTable.GetEntry226() + nodeId + StringTable.GetEntry227(), StringTable.GetEntry213());

        // The old name is saved before the assignment, because afterwards node.Name holds only the
        // new value.
        var oldName = node.Name;
        node.Name = newName;

        NodeHelpers.MarkWorkspaceModified(workspace);
        const bool success = true;
        var guid = node.GUID.ToString();
        // The name in the result is read back from the node after the assignment, not taken from
        // the argument.
        var name = node.Name;
        string message = $"{StringTable.GetEntry276()}{oldName}{StringTable.GetEntry247()}{node.Name}{StringTable.GetEntry59()}";

        return JsonHelpers.Serialize(new RenameResult<bool, string, string, string, string>(success, guid, name, oldName, message));
    }
}
