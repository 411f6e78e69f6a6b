/*
 * Answers node queries on the current workspace: it either lists the nodes NodeHelpers treats as
 * outputs or describes one node found by id or name. Each reply carries the node's GUID, display
 * name, runtime type name and the cached value from NodeHelpers. A missing workspace or node
 * yields an error action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Dynamo.Graph.Nodes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Json
{
    sealed class WorkspaceNodesQuery
    {
        public string Dispatch(JObject jsonObj,string methodName)
        {
            var method = methodName.ToLowerInvariant();
            if (method == StringTable.GetEntry277())
                return GetOutputNodes();
            if (method == StringTable.GetEntry278())
                return GetNode(jsonObj);
            return JsonHelpers.SerializeAction(StringTable.GetEntry279() + methodName + StringTable.GetEntry59(), methodName);
        }
        static string GetOutputNodes()
        {
            var ws = NodeHelpers.GetCurrentWorkspace();
            if (ws == null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
            // Nodes are filtered, converted and materialized in one pass, so the returned count
            // matches the list; a workspace with no output nodes gives an empty list and a count
            // of 0, not an error.
            var infos = ws.Nodes
                .Where(NodeHelpers.IsOutputNode)
                .Select(n => new NodeRecord<string, string, string, object>(n.GUID.ToString(), n.Name, n.GetType().Name, NodeHelpers.GetCachedValue(n)))
                .ToList();
            return JsonHelpers.Serialize(new NodesResult<bool, List<NodeRecord<string, string, string, object>>, int>(true, infos, infos.Count));
        }
        static string GetNode(JObject jsonObj)
        {
            var ws = NodeHelpers.GetCurrentWorkspace();
            if (ws == null) return JsonHelpers.SerializeAction(StringTable.GetEntry60(), null);
            var nodeId = JsonHelpers.GetString(jsonObj, StringTable.GetEntry145());
            var nodeName = JsonHelpers.GetString(jsonObj, StringTable.GetEntry146());
            // Both the id and the name are passed on; FindNode decides which one wins when both
            // are given.
            var target = NodeHelpers.FindNode(ws, nodeId, nodeName);
            if (target == null) return JsonHelpers.SerializeAction(StringTable.GetEntry280(), StringTable.GetEntry278());
            return JsonHelpers.Serialize(new NodeDetailsResult2<bool, string, string, string, object>(true,
                target.GUID.ToString(),
                target.Name,
                target.GetType().Name,
                NodeHelpers.GetCachedValue(target)));
        }
    }
}
