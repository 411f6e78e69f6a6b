/*
 * Runs a multi-step export request by calling other handlers in a fixed order and parsing their
 * JSON replies. Dispatch accepts one method name and returns a failure message for any other.
 * Export opens a file or a new graph first and stops if that fails. It then imports and places
 * nodes, wires connections, applies value pairs, can run the graph with a timeout, collects output
 * node values, can save, and returns one Tuple6 reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Dynamo.Graph;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.Json
{
    sealed class WorkspaceExporter
    {
        /// <summary>
        /// Each handler is created once per exporter and reused for every step of an export.
        /// </summary>
        private readonly WorkspaceQueryHandler _workspaceQuery = new WorkspaceQueryHandler();
        private readonly NodeCommandHandler _nodeCommands = new NodeCommandHandler();
        private readonly NodeQueryHandler _nodeQuery = new NodeQueryHandler();

        public string Dispatch(JObject jsonObj,string methodName)
        {
            if (methodName.ToLowerInvariant() == StringTable.GetEntry310())
                return Export(jsonObj);

            // For any other method, the message is entry 311, the method name and entry 59 joined,
            // with the method name passed as the second argument.
            return JsonHelpers.SerializeAction(StringTable.GetEntry311() + methodName + StringTable.GetEntry59(), methodName);
        }
        string Export(JObject jsonObj)
        {
            var Dynamo = ModelHost.GetModel();
            // Without a model nothing runs, and the entry 121 message is returned with a null
            // second argument.
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            var path = JsonHelpers.GetString(jsonObj, StringTable.GetEntry122());
            var newGraph = JsonHelpers.GetBool(jsonObj, StringTable.GetEntry312(), false);
            // A path takes precedence: when both a path and the new-graph flag are set, only the
            // file is opened.
            if (!string.IsNullOrWhiteSpace(path))
            {
                var openRequest = new JObject { [StringTable.GetEntry122()] = path };
                var result = JObject.Parse(_workspaceQuery.Execute(openRequest, StringTable.GetEntry111()) );
                // Failure means the entry 290 value is missing or not true. The sub-handler's
                // reply is then returned unchanged, so the caller sees that handler's error.
                var failed = result[StringTable.GetEntry290()]?.Value<bool>() != true;
                if (failed) return JsonHelpers.Serialize(result);
            }
            else if (newGraph)
            {
                var result = JObject.Parse(new WorkspaceActions().Dispatch(new JObject(), StringTable.GetEntry313()) );
                var failed = result[StringTable.GetEntry290()]?.Value<bool>() != true;
                if (failed) return JsonHelpers.Serialize(result);
            }

            var importedNodes = new List<object>();
            var importNodes = JsonHelpers.GetArray(jsonObj, StringTable.GetEntry314());
            if (importNodes != null)
            {
                foreach (var token in importNodes)
                {
                    // Entries that are not JSON objects are skipped without an error.
                    if (!(token is JObject node)) continue;
                    var x = JsonHelpers.GetDouble(node, StringTable.GetEntry175());
                    var y = JsonHelpers.GetDouble(node, StringTable.GetEntry176());
                    // Each entry is passed whole to the node command for entry 208. A node is
                    // recorded only when that reply's entry 290 is true and entry 98 holds an
                    // object.
                    var queryResult = JObject.Parse(_nodeCommands.Dispatch(node, StringTable.GetEntry208()) );
                    var found = queryResult[StringTable.GetEntry290()]?.Value<bool>() == true;
                    if (!found) continue;
                    if (!(queryResult[StringTable.GetEntry98()] is JObject target)) continue;
                    importedNodes.Add(target);

                    // A move happens only when both coordinates were given. The node stays in
                    // importedNodes even when a missing id skips the move.
                    if (x.HasValue && y.HasValue)
                    {
                        var targetNodeId = target[StringTable.GetEntry145()]?.ToString();
                        if (string.IsNullOrWhiteSpace(targetNodeId)) continue;
                        var moveObj = new JObject
                        {
                            [StringTable.GetEntry145()] = targetNodeId,
                            [StringTable.GetEntry175()] = x.Value,
                            [StringTable.GetEntry176()] = y.Value
                        };
                        // The move reply is not parsed, so a failed move does not change the
                        // result.
                        _nodeCommands.Dispatch(moveObj, StringTable.GetEntry210() );
                    }
                }
            }

            var connections = JsonHelpers.GetArray(jsonObj, StringTable.GetEntry315());
            if (connections != null)
            {
                foreach (var token in connections)
                {
                    if (!(token is JObject node)) continue;
                    // Connection replies are ignored in the same way.
                    _nodeCommands.Dispatch(node, StringTable.GetEntry214() );
                }
            }

            var pairsToken = JsonHelpers.GetArray(jsonObj, StringTable.GetEntry153());
            // The array form wins; the object form below is read only when the array key is absent
            // or empty.
            if (pairsToken != null && pairsToken.Count > 0)
            {
                var syncObj = new JObject { [StringTable.GetEntry153()] = pairsToken };
                _nodeQuery.Execute(syncObj, StringTable.GetEntry143() );
            }
            else
            {
                var pairsObj = JsonHelpers.GetObject(jsonObj, StringTable.GetEntry316());
                if (pairsObj != null)
                {
                    var arr = new JArray();
                    // Each property becomes one pair, e.g. {"a": 1} becomes [{entry146: "a",
                    // entry147: 1}].
                    foreach (var prop in pairsObj.Properties())
                    {
                        arr.Add(new JObject
                        {
                            [StringTable.GetEntry146()] = prop.Name,
                            [StringTable.GetEntry147()] = prop.Value
                        });
                    }
                    var syncObj = new JObject { [StringTable.GetEntry153()] = arr };
                    _nodeQuery.Execute(syncObj, StringTable.GetEntry143() );
                }
            }

            // The run happens unless the flag reads as false; the default passed here is true.
            var runGraph = JsonHelpers.GetBool(jsonObj, StringTable.GetEntry317(),true);
            JObject afterResult = null;
            if (runGraph)
            {
                // The timeout is 60 when absent and is otherwise forwarded as given.
                var timeoutSeconds = JsonHelpers.GetInt(jsonObj, StringTable.GetEntry128()) ?? 60;
                var runRequest = new JObject { [StringTable.GetEntry128()] = timeoutSeconds };
                afterResult = JObject.Parse(_workspaceQuery.Execute(runRequest, StringTable.GetEntry113() ));
            }

            // Values are collected after the run and from output nodes only; with no current
            // workspace the list is empty.
            var ws = NodeHelpers.GetCurrentWorkspace();
            var currentNodes = ws != null
                ? ws.Nodes.Where(NodeHelpers.IsOutputNode)
                    .Select(n => (object)new NodeDataRecord<string, string, object>(n.GUID.ToString(), n.Name, NodeHelpers.GetCachedValue(n))).ToList<object>()
                : new List<object>();

            var savePath = JsonHelpers.GetString(jsonObj, StringTable.GetEntry318());
            JObject saveResult = null;
            if (!string.IsNullOrWhiteSpace(savePath))
            {
                var saveRequest = new JObject { [StringTable.GetEntry122()] = savePath };
                saveResult = JObject.Parse(_workspaceQuery.Execute(saveRequest, StringTable.GetEntry114()) );
            }

            // success is always true here. Failures after the open step show only inside
            // afterResult or saveResult, or as imported nodes that are missing.
            return JsonHelpers.Serialize(new Tuple6<bool, List<object>,
                          object, List<object>,
                          object, string>(
                true,
                importedNodes,
                afterResult,
                currentNodes,
                saveResult,
                StringTable.GetEntry319()
            ));
        }
    }
}
