/*
 * Searches a Dynamo model's node library by free text or by category prefix, ranks the hits, and
 * uses the best hit to create, place, delete and wire nodes in the current workspace. Search
 * entries are pulled out of the search model by reflection; SearchNodes filters them with
 * MatchesQuery and orders them by Score, FindBestMatch keeps the top one, and CreateNodeFromSearch
 * turns it into a node. Port lookups accept a blank name, an index or a partial name, and
 * ConnectPorts and DisconnectPorts pass the resolved ports to ConnectorReflection.
 * ConnectorReflection finds Dynamo members by name at runtime and falls back to editing connector
 * lists directly when those members are not found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Models;
using Dynamo.Search;
using Dynamo.Search.SearchElements;

namespace App.Json
{
    internal static class NodeSearchHelpers
    {
        /// <summary>
        /// Scans the public instance properties of the search model's runtime type and returns the
        /// first usable collection of elements. GetProperties returns properties in no guaranteed
        /// order. A property already typed as IEnumerable&lt;NodeSearchElement&gt; is returned as
        /// is, even when empty, and this ends the scan.
        /// </summary>
        private static IEnumerable<NodeSearchElement> GetSearchElements(NodeSearchModel searchModel)
        {
            foreach (PropertyInfo property in ((object)searchModel).GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Strings are skipped because string implements IEnumerable and would be
                // enumerated as characters.
                if (!typeof(IEnumerable).IsAssignableFrom(property.PropertyType) ||
                    property.PropertyType == typeof(string))
                {
                    continue;
                }

                // Getters that throw are swallowed so the scan moves on to the next property. An
                // indexer is one example, since GetValue without index arguments throws.
                try
                {
                    object value = property.GetValue(searchModel);
                    if (value is IEnumerable<NodeSearchElement> typed)
                    {
                        return typed;
                    }

                    if (value is IEnumerable enumerable)
                    {
                        List<NodeSearchElement> list = new List<NodeSearchElement>();
                        foreach (object item in enumerable)
                        {
                            if (item is NodeSearchElement element)
                            {
                                list.Add(element);
                            }
                        }

                        // An untyped collection is accepted only if it yielded at least one
                        // element. This stops a collection of some other item type from ending the
                        // scan.
                        if (list.Count > 0)
                        {
                            return list;
                        }
                    }
                }
                catch
                {
                }
            }

            return Enumerable.Empty<NodeSearchElement>();
        }

        public static IEnumerable<NodeSearchElement> SearchNodes(DynamoModel model, string query, int limit = 25)
        {
            // A null model, a null SearchModel or a blank query returns nothing without touching
            // the search model.
            if (model?.SearchModel == null || string.IsNullOrWhiteSpace(query))
            {
                return Enumerable.Empty<NodeSearchElement>();
            }

            // The query is split on spaces only, so Trim strips tabs and other whitespace from
            // each piece, and Where drops pieces left empty. For example, "  list  sort " gives
            // ["list", "sort"].
            string[] tokens = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .ToArray();

            // The query is lazy and runs when the result is enumerated. OrderByDescending is
            // stable, so elements with equal scores keep their source order. Math.Max means a
            // limit of zero or less still yields up to one element.
            return GetSearchElements(model.SearchModel)
                .Where(element => MatchesQuery(element, query, tokens))
                .OrderByDescending(element => Score(element, query, tokens))
                .Take(Math.Max(1, limit));
        }

        /// <summary>
        /// An element matches if the whole query appears anywhere in the space-joined name,
        /// category, description and keywords, or else if every token appears somewhere in that
        /// text. For example, "sort list" fails the first test on "List.Sort" but passes the
        /// second. Null fields count as empty.
        /// </summary>
        private static bool MatchesQuery(NodeSearchElement element, string query, string[] tokens)
        {
            string name = element.Name ?? string.Empty;
            string category = element.FullCategoryName ?? string.Empty;
            string description = element.Description ?? string.Empty;
            string keywords = string.Join(" ", element.SearchKeywords ?? Enumerable.Empty<string>());
            string haystack = string.Join(" ", name, category, description, keywords);

            if (haystack.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return tokens.All(token => haystack.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Only the name and category affect the rank. For the query "sort list", a node named
        /// "List.Sort" in "Core.List" scores 0 for the whole phrase, 20 for "sort" in the name, and
        /// 20 plus 5 for "list" in the name and category, giving 45. A node named exactly "Sort"
        /// queried with "sort" scores 100 + 20 = 120.
        /// </summary>
        private static int Score(NodeSearchElement element, string query, string[] tokens)
        {
            int score = 0;
            string name = element.Name ?? string.Empty;
            string category = element.FullCategoryName ?? string.Empty;

            if (name.Equals(query, StringComparison.OrdinalIgnoreCase))
            {
                score += 100;
            }
            else if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score += 60;
            }

            foreach (string token in tokens)
            {
                if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }

                if (category.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 5;
                }
            }

            return score;
        }

        /// <summary>
        /// Returns null when the model is null, the query is blank or nothing matches.
        /// </summary>
        public static NodeSearchElement FindBestMatch(DynamoModel model, string query)
        {
            return SearchNodes(model, query, 1).FirstOrDefault();
        }

        /// <summary>
        /// Matches a case-insensitive prefix of the full category name and drops elements with no
        /// category. Results are sorted by category and then by name with the default culture-aware
        /// string comparer, and the limit follows the same Math.Max rule as SearchNodes.
        /// </summary>
        public static IEnumerable<NodeSearchElement> SearchByCategoryPrefix(DynamoModel model, string category, int limit = 50)
        {
            if (model?.SearchModel == null || string.IsNullOrWhiteSpace(category))
            {
                return Enumerable.Empty<NodeSearchElement>();
            }

            return GetSearchElements(model.SearchModel)
                .Where(element => element.FullCategoryName != null &&
                                  element.FullCategoryName.StartsWith(category, StringComparison.OrdinalIgnoreCase))
                .OrderBy(element => element.FullCategoryName)
                .ThenBy(element => element.Name)
                .Take(Math.Max(1, limit));
        }

        /// <summary>
        /// Returns null if there is no match or no current workspace. A null model also ends up
        /// here as null, because FindBestMatch returns nothing for it.
        /// </summary>
        public static NodeModel CreateNodeFromSearch(DynamoModel model, string query, double x, double y)
        {
            NodeSearchElement match = FindBestMatch(model, query);
            if (match == null)
            {
                return null;
            }

            var workspace = model.CurrentWorkspace;
            if (workspace == null)
            {
                return null;
            }

            // The GUIDs present before the command are recorded so the added node can be found
            // afterwards by difference, whatever GUID it ends up with.
            HashSet<Guid> beforeIds = new HashSet<Guid>(workspace.Nodes.Select(node => node.GUID));

            // Elements without a creation name fall back to their display name.
            string creationName = match.CreationName ?? match.Name;

            try
            {
                model.ExecuteCommand(new DynamoModel.CreateNodeCommand(Guid.NewGuid().ToString(), creationName, x, y, false, false));
            }
            catch
            {
                // If the command throws, a node instance is built directly from the search element
                // by reflection and submitted instead. Null is returned when that cannot be done.
                NodeModel fallback = ConnectorReflection.CreateNodeFromElement(match);
                if (fallback == null)
                {
                    return null;
                }

                fallback.X = x;
                fallback.Y = y;
                model.ExecuteCommand(new DynamoModel.CreateNodeCommand(fallback, x, y, false, false));
            }

            // Picks the first node not present before the command. This is null if nothing was
            // added.
            NodeModel created = workspace.Nodes.FirstOrDefault(node => !beforeIds.Contains(node.GUID));
            if (created != null)
            {
                // The node is moved explicitly after creation, in addition to the coordinates
                // given to the command.
                NodePositioning.MoveNode(model, created, x, y);
            }

            return created;
        }

        /// <summary>
        /// Always returns true; exceptions from the command propagate, and the node must not be
        /// null.
        /// </summary>
        public static bool DeleteNode(DynamoModel model, NodeModel node)
        {
            model.ExecuteCommand(new DynamoModel.DeleteModelCommand(node.GUID));
            return true;
        }

        /// <summary>
        /// Resolution order: no ports gives null, a blank name gives port 0, an in-range integer
        /// gives that port, then the first port whose name contains the text ignoring case, then
        /// port 0. On a node with two outputs, "1" gives the second port and "5" falls through to
        /// name matching.
        /// </summary>
        public static PortModel GetOutPort(NodeModel node, string portName)
        {
            if (node.OutPorts.Count == 0)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(portName))
            {
                return node.OutPorts[0];
            }

            int index;
            if (int.TryParse(portName, out index) && index >= 0 && index < node.OutPorts.Count)
            {
                return node.OutPorts[index];
            }

            return node.OutPorts.FirstOrDefault(port => port.Name != null &&
                                                        port.Name.IndexOf(portName, StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? node.OutPorts[0];
        }

        /// <summary>
        /// Follows the same resolution order as GetOutPort, applied to the input ports.
        /// </summary>
        public static PortModel GetInPort(NodeModel node, string portName)
        {
            if (node.InPorts.Count == 0)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(portName))
            {
                return node.InPorts[0];
            }

            int index;
            if (int.TryParse(portName, out index) && index >= 0 && index < node.InPorts.Count)
            {
                return node.InPorts[index];
            }

            return node.InPorts.FirstOrDefault(port => port.Name != null &&
                                                       port.Name.IndexOf(portName, StringComparison.OrdinalIgnoreCase) >= 0)
                   ?? node.InPorts[0];
        }

        public static ConnectorModel ConnectPorts(
            Dynamo.Graph.Workspaces.WorkspaceModel workspace,
            NodeModel fromNode,
            NodeModel toNode,
            string fromPort,
            string toPort)
        {
            PortModel outPort = GetOutPort(fromNode, fromPort);
            PortModel inPort = GetInPort(toNode, toPort);

            if (outPort == null || inPort == null)
            {
                return null;
            }

            // Existing wires into the target input are removed first, so the input ends up fed
            // only by the new connector. If CreateConnector then returns null, those wires stay
            // removed.
            DisconnectInput(inPort);

            // Uses each port's own Index property rather than its position in the list that was
            // searched.
            ConnectorModel connector = ConnectorReflection.CreateConnector(
                fromNode,
                toNode,
                outPort.Index,
                inPort.Index);

            if (connector == null)
            {
                return null;
            }

            ConnectorReflection.AddConnector(workspace, connector);
            NodeHelpers.MarkWorkspaceModified(workspace);

            return connector;
        }

        public static bool DisconnectPorts(NodeModel fromNode, NodeModel toNode, string fromPort, string toPort)
        {
            PortModel outPort = GetOutPort(fromNode, fromPort);
            PortModel inPort = GetInPort(toNode, toPort);

            if (outPort == null || inPort == null)
            {
                return false;
            }

            // Keeps only connectors whose end is the resolved input port, compared by reference.
            var connectors = outPort.Connectors
                .Where(connector => connector.End != null && connector.End == inPort)
                .ToList();

            // When both port names are blank and no direct wire exists, every connector on the
            // target's first input is removed, whatever its source.
            if (connectors.Count == 0 && string.IsNullOrWhiteSpace(fromPort) && string.IsNullOrWhiteSpace(toPort))
            {
                connectors = inPort.Connectors.ToList();
            }

            if (connectors.Count == 0)
            {
                return false;
            }

            foreach (ConnectorModel connector in connectors)
            {
                ConnectorReflection.RemoveConnector(connector);
            }

            // Marks the workspace returned by NodeHelpers as modified, not one taken from the
            // nodes themselves.
            var workspace = NodeHelpers.GetCurrentWorkspace();
            if (workspace != null)
            {
                NodeHelpers.MarkWorkspaceModified(workspace);
            }

            return true;
        }

        private static void DisconnectInput(PortModel inPort)
        {
            // The list is copied first because RemoveConnector can modify inPort.Connectors during
            // the loop.
            foreach (ConnectorModel connector in inPort.Connectors.ToList())
            {
                ConnectorReflection.RemoveConnector(connector);
            }
        }

        /// <summary>
        /// Does nothing when ModelHost has no model.
        /// </summary>
        public static void PlaceNode(NodeModel node, double x, double y)
        {
            DynamoModel model = ModelHost.GetModel();
            if (model == null)
            {
                return;
            }

            NodePositioning.MoveNode(model, node, x, y);
        }

        /// <summary>
        /// Flattens an element into a record. Keywords are copied into a new list, or an empty list
        /// when absent, while the other string fields may be null.
        /// </summary>
        public static object ToSearchRecord(NodeSearchElement element)
        {
            string name = element.Name;
            string category = element.FullCategoryName;
            string description = element.Description;
            string creationName = element.CreationName;
            string elementType = element.ElementType.ToString();
            List<string> keywords = element.SearchKeywords?.ToList() ?? new List<string>();

            return new SearchElementRecord<string, string, string, string, string, List<string>>(
                name,
                category,
                description,
                creationName,
                elementType,
                keywords);
        }
    }

    /// <summary>
    /// Each method tries a named Dynamo member through reflection, falls back to a second option
    /// when the member is not found, and returns null or does nothing if neither works.
    /// </summary>
    internal static class ConnectorReflection
    {
        /// <summary>
        /// Tries a parameterless CreateNode method, then Create, and returns null if neither exists
        /// or the result is not a NodeModel. GetMethod by name alone throws AmbiguousMatchException
        /// if overloads share that name.
        /// </summary>
        public static NodeModel CreateNodeFromElement(NodeSearchElement element)
        {
            MethodInfo method = element.GetType().GetMethod("CreateNode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
            {
                method = element.GetType().GetMethod("Create", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            return method?.Invoke(element, null) as NodeModel;
        }

        public static ConnectorModel CreateConnector(NodeModel start, NodeModel end, int startIndex, int endIndex)
        {
            // Prefers the five-parameter ByNodesAndIndices overload, passing null for its trailing
            // Guid?, then tries the four-parameter form. Null is returned when neither is found.
            MethodInfo method = typeof(ConnectorModel).GetMethod(
                "ByNodesAndIndices",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(NodeModel), typeof(NodeModel), typeof(int), typeof(int), typeof(Guid?) },
                null);

            if (method != null)
            {
                return method.Invoke(null, new object[] { start, end, startIndex, endIndex, null }) as ConnectorModel;
            }

            method = typeof(ConnectorModel).GetMethod(
                "ByNodesAndIndices",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new[] { typeof(NodeModel), typeof(NodeModel), typeof(int), typeof(int) },
                null);

            return method?.Invoke(null, new object[] { start, end, startIndex, endIndex }) as ConnectorModel;
        }

        /// <summary>
        /// Calls the workspace's AddConnector method if one exists. Otherwise it appends to the
        /// Connectors property only when that property is an IList, and does nothing in any other
        /// case.
        /// </summary>
        public static void AddConnector(Dynamo.Graph.Workspaces.WorkspaceModel workspace, ConnectorModel connector)
        {
            MethodInfo method = typeof(Dynamo.Graph.Workspaces.WorkspaceModel).GetMethod(
                "AddConnector",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (method != null)
            {
                method.Invoke(workspace, new object[] { connector });
                return;
            }

            PropertyInfo prop = workspace.GetType().GetProperty("Connectors");
            object value = prop?.GetValue(workspace);
            if (value is IList list)
            {
                list.Add(connector);
            }
        }

        /// <summary>
        /// Invokes Delete when it is available. Otherwise the connector is detached from the
        /// connector lists of its start and end ports.
        /// </summary>
        public static void RemoveConnector(ConnectorModel connector)
        {
            MethodInfo method = typeof(ConnectorModel).GetMethod(
                "Delete",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (method != null)
            {
                method.Invoke(connector, null);
                return;
            }

            connector.Start?.Connectors.Remove(connector);
            connector.End?.Connectors.Remove(connector);
        }
    }
}
