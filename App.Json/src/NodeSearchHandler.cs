/*
 * Routes search requests against the live Dynamo model to one of three handlers and serializes
 * each answer to JSON. Dispatch lowercases the requested method and compares it with table
 * entries. A free-text search and a category-prefix search both turn matching elements into
 * records through the shared helpers. The type-details call picks one best match and builds it as
 * a node to read its ports. Every handler fetches the model itself and returns an error action
 * when none is loaded, so nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dynamo.Models;
using Dynamo.Search;
using Dynamo.Search.SearchElements;

namespace App.Json
{
    sealed class NodeSearchHandler
    {
        public string Dispatch(JObject jsonObj,string methodName)
        {
            // Only the caller's name is lowercased; the unknown-method reply below echoes the
            // original spelling.
            var method = methodName.ToLowerInvariant();
            if (method == StringTable.GetEntry291())
                return Search(jsonObj);
            if (method == StringTable.GetEntry292())
                return SearchAll(jsonObj);
            if (method == StringTable.GetEntry293())
                return GetTypeDetails(jsonObj);
            return JsonHelpers.SerializeAction(StringTable.GetEntry294() + methodName + StringTable.GetEntry59(), methodName);
        }
        // 搜索节点类型
        static string Search(JObject jsonObj)
        {
            var Dynamo = ModelHost.GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            // The second key is used only when the first is absent; an empty string under the
            // first key is kept and then rejected by the blank check.
            var q = JsonHelpers.GetString(jsonObj, StringTable.GetEntry295()) ?? JsonHelpers.GetString(jsonObj, StringTable.GetEntry296());
            if (string.IsNullOrWhiteSpace(q)) return JsonHelpers.SerializeAction(StringTable.GetEntry297(), StringTable.GetEntry291() );
            // The limit passed to the search defaults to 25 when the request gives none; SearchAll
            // uses 50.
            var max = JsonHelpers.GetInt(jsonObj, StringTable.GetEntry298()) ?? 25;
            var result = NodeSearchHelpers.SearchNodes(Dynamo, q, max);
            var list = result.Select(NodeSearchHelpers.ToSearchRecord).ToList();
            // The reported count comes from the converted list, so it always equals the number of
            // records returned.
            return JsonHelpers.Serialize(new NodeSearchResult2<bool, string, int, List<object>>(true, q, list.Count, list));
        }
        static string SearchAll(JObject jsonObj)
        {
            var Dynamo = ModelHost.GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            var q = JsonHelpers.GetString(jsonObj, StringTable.GetEntry299());
            if (string.IsNullOrWhiteSpace(q)) return JsonHelpers.SerializeAction(StringTable.GetEntry300(), StringTable.GetEntry292());
            var max = JsonHelpers.GetInt(jsonObj, StringTable.GetEntry298()) ?? 50;
            // Matches by category prefix rather than free text, and reads its query from a
            // different key than Search does.
            var result = NodeSearchHelpers.SearchByCategoryPrefix(Dynamo, q, max);
            var list = result.Select(NodeSearchHelpers.ToSearchRecord).ToList();
            return JsonHelpers.Serialize(new NodeSearchAllResult<bool, string, int, List<object>>(true, q, list.Count, list));
        }
        // 类型详情
        static string GetTypeDetails(JObject jsonObj)
        {
            var Dynamo = ModelHost.GetModel();
            if (Dynamo == null) return JsonHelpers.SerializeAction(StringTable.GetEntry121(), null);
            var typeName = JsonHelpers.GetString(jsonObj, StringTable.GetEntry219() );
            if (string.IsNullOrWhiteSpace(typeName))
                return JsonHelpers.SerializeAction(StringTable.GetEntry301(), StringTable.GetEntry293() );
            var found = NodeSearchHelpers.FindBestMatch(Dynamo, typeName);
            if (found == null)
                return JsonHelpers.Serialize(new FailureResult<bool, string>(false,$"{StringTable.GetEntry302()}{typeName}{StringTable.GetEntry303()}"));
            // A node is built from the element only to read its port names; each port record pairs
            // a name with its position, so the second input gets index 1.
            NodeModel model = ConnectorReflection.CreateNodeFromElement(found);
            var inputs = model?.InPorts.Select((p, i) => new PortRecord<string, int>(p.Name, i)).ToList();
            var outputs = model?.OutPorts.Select((p, i) => new PortRecord<string, int>(p.Name, i)).ToList();
            return JsonHelpers.Serialize(new Tuple7<bool, string,
                    string, string, List<PortRecord<string, int>>,
                    List<PortRecord<string, int>>, string>(true,
                found.Name,
                found.FullCategoryName,
                found.CreationName,
                inputs, outputs,
                inputs!=null? $"{StringTable.GetEntry304()}{found.Name}{StringTable.GetEntry305()}{inputs.Count}{StringTable.GetEntry306()}{outputs?.Count ?? 0}{StringTable.GetEntry307()}":$"{StringTable.GetEntry308()}{found.Name}{StringTable.GetEntry309()}"
                ));
        }
    }
}
