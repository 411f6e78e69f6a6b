/*
 * Routes a JSON request by method name. For the one name it handles, it opens a graph file, writes
 * the supplied values into the graph's input nodes and then runs the graph. Opening and running
 * both go through one WorkspaceQueryHandler as small JSON requests. The open must report success
 * before any node is touched, and the reply to the run request is what the caller finally
 * receives.
 */
using System;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using App.Resources;
using Dynamo.Models;

namespace App.Json
{
    sealed class GraphFileLoader
    {
        /// <summary>
        /// One handler instance serves both the open request and the run request on every call.
        /// </summary>
        private readonly WorkspaceQueryHandler _queryHandler = new WorkspaceQueryHandler();

        public string Dispatch(JObject jsonObj,string methodName)
        {
            // The method name is lower-cased before the comparison, so matching ignores case. Any
            // other name gets an error reply that embeds the name.
            if (methodName.ToLowerInvariant() == StringTable.GetEntry288())
                return LoadGraph(jsonObj);

            return JsonHelpers.SerializeAction(StringTable.GetEntry289() + methodName + StringTable.GetEntry59(), methodName);
        }
        // 建立节点
        string LoadGraph(JObject jsonObj)
        {
            var Dynamo = ModelHost.GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            var path = JsonHelpers.GetString(jsonObj, StringTable.GetEntry122());
            if (string.IsNullOrWhiteSpace(path)) return JsonHelpers.SerializeAction(StringTable.GetEntry123(), StringTable.GetEntry288() );
            if (!System.IO.File.Exists(path)) return JsonHelpers.SerializeAction(StringTable.GetEntry124() + path, StringTable.GetEntry288() );
            
            var openRequest = new JObject { [StringTable.GetEntry122()] = path };
            var result = JObject.Parse(_queryHandler.Execute(openRequest, StringTable.GetEntry111()) );
            // A missing success flag counts as failure just like false, and in that case the open
            // reply is returned unchanged.
            var failed = result[StringTable.GetEntry290()]?.Value<bool>() != true;
            if (failed) return JsonHelpers.Serialize(result);

            var nodeValues = JsonHelpers.GetObject(jsonObj, StringTable.GetEntry153());
            if (nodeValues != null)
            {
                var Workspace = NodeHelpers.GetCurrentWorkspace();
                if (Workspace != null)
                {
                    foreach (var prop in nodeValues.Properties())
                    {
                        // Names are matched with no node id, so a node is found only through its
                        // name. A name that matches nothing, or that matches a non-input node, is
                        // skipped without any error.
                        var target = NodeHelpers.FindNode(Workspace, null, prop.Name);
                        if (target != null && NodeHelpers.IsInputNode(target))
                            NodeHelpers.ApplyJsonValue(target, prop.Value);
                    }
                    // The workspace is marked modified whenever the value object and a workspace
                    // exist, even if no node took a value.
                    NodeHelpers.MarkWorkspaceModified(Workspace);
                }
            }

            // When the request has no timeout, it defaults to 120 seconds.
            var timeoutSeconds = JsonHelpers.GetInt(jsonObj, StringTable.GetEntry128()) ?? 120;
            var runRequest = new JObject { [StringTable.GetEntry128()] = timeoutSeconds };
            return _queryHandler.Execute(runRequest, StringTable.GetEntry113() );
        }
    }
}
