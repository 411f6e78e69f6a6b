/*
 * Places and moves workspace nodes on a grid of 280 by 120 canvas units that starts at (80, 80).
 * ResolvePosition takes the caller's coordinates only when no existing node is within 20 units on
 * both axes. Otherwise it asks NextGridPosition, which advances a per-workspace cursor held in a
 * static dictionary until ClearWorkspaceCache drops it. Positions are read from the node's view
 * object when reflection finds one and both values convert, and from the model's X and Y
 * otherwise. MoveNode writes a position through model commands, the model and the view, and
 * LayoutWorkspaceNodes uses it to rearrange every node into one column or three.
 */
using App.Resources;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace App.Json
{
    /// <summary>
    /// 节点在画布上的位置计算与移动 · 网格格子大小 280(X) × 120(Y)。
    /// </summary>
    static class NodePositioning
    {
        /// <summary>
        /// 网格列宽（X）。
        /// </summary>
        public const double NodeWidth = 280.0;

        /// <summary>
        /// 网格行高（Y）。
        /// </summary>
        public const double NodeHeight = 120.0;

        /// <summary>
        /// 网格原点 X。
        /// </summary>
        public const double OriginX = 80.0;

        /// <summary>
        /// 网格原点 Y。
        /// </summary>
        public const double OriginY = 80.0;

        /// <summary>
        /// 判定两个位置重叠的坐标容差。
        /// </summary>
        public const double OverlapTolerance = 20.0;

        /// <summary>
        /// Holds one cursor per workspace Guid, shared by all callers in the process. An entry
        /// lasts until ClearWorkspaceCache removes it, so later calls continue from the last slot
        /// instead of re-reading the node count.
        /// </summary>
        static readonly Dictionary<Guid, GridCursor> _cursors = new();

        /// <summary>
        /// 给定坐标且未被占用时直接使用，否则取下一个网格位置。
        /// </summary>
        public static (double X, double Y) ResolvePosition(WorkspaceModel ws, double? x, double? y)
        {
            // Coordinates are used only when both are supplied; a lone x or y is ignored and the
            // grid decides.
            if (x.HasValue && y.HasValue)
            {
                var px = x.Value;
                var py = y.Value;
                // Example: with a node at (100, 100), a request for (110, 95) differs by 10 and 5,
                // both under 20, so it counts as occupied and the next grid slot is returned
                // instead.
                if (!IsPositionOccupied(ws, px, py))
                {
                    return (px, py);
                }
            }
            // Grid slots are not checked for occupancy, so the slot returned here can land on a
            // node that was placed by hand.
            return NextGridPosition(ws);
        }

        /// <summary>
        /// 工作区里是否已有节点处在该坐标附近。
        /// </summary>
        public static bool IsPositionOccupied(WorkspaceModel ws, double x, double y)
        {
            foreach (var node in ws.Nodes)
            {
                var (nx, ny) = GetNodePosition(node);
                // Both axes must be within tolerance and the test is strict, so nodes exactly 20
                // apart on either axis do not overlap.
                if (Math.Abs(nx - x) < OverlapTolerance && Math.Abs(ny - y) < OverlapTolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 按工作区维护的网格游标取下一个位置 · 每 12 格换一排。
        /// </summary>
        public static (double X, double Y) NextGridPosition(WorkspaceModel ws)
        {
            if (!_cursors.TryGetValue(ws.Guid, out var cursor))
            {
                // A new cursor starts on row 0 at the column equal to the current node count, e.g.
                // 3 nodes give the first slot at column 3, which is (920, 80).
                cursor = new GridCursor
                {
                    Row = 0,
                    Column = ws.Nodes.Count()
                };
                _cursors[ws.Guid] = cursor;
            }

            // The slot is computed before advancing, so the caller gets the current cell and the
            // stored cursor points at the next one.
            var position = GridToPosition(cursor.Column, cursor.Row);
            // GridCursor is a class, so incrementing through this local reference updates the
            // entry stored in _cursors.
            cursor.Column++;
            // The row wraps when the column counter reaches a multiple of 12, so after column 11
            // comes row 1, column 0, i.e. (80, 200). A cursor seeded with 15 nodes keeps going
            // right through column 23 and wraps at 24.
            if (cursor.Column > 0 && cursor.Column % 12 == 0)
            {
                cursor.Row++;
                cursor.Column = 0;
            }
            return position;
        }

        /// <summary>
        /// 网格坐标 → 画布坐标。
        /// </summary>
        public static (double X, double Y) GridToPosition(int column, int row)
        {
            // Example: column 2, row 1 gives (80 + 560, 80 + 120) = (640, 200). No bounds are
            // applied, so negative indices give positions left of or above the origin.
            return (OriginX + column * NodeWidth, OriginY + row * NodeHeight);
        }

        /// <summary>
        /// 取节点位置 · 优先读视图层坐标，读不到时用模型坐标。
        /// </summary>
        public static (double X, double Y) GetNodePosition(NodeModel node)
        {
            if (TryFindNodeView(node, out var view))
            {
                var x = ReadDouble(view!, StringTable.GetEntry199());
                var y = ReadDouble(view!, StringTable.GetEntry200());
                // View coordinates are used only as a pair; if either is missing or fails to
                // convert, both come from the model.
                if (x.HasValue && y.HasValue)
                {
                    return (x.Value, y.Value);
                }
            }
            return (node.X, node.Y);
        }

        /// <summary>
        /// 把节点搬到 (x, y) · 走命令、写模型、同步视图，并标记工作区已修改。
        /// </summary>
        public static void MoveNode(DynamoModel dynamoModel, NodeModel node, double x, double y)
        {
            // The invariant culture makes command values use '.' as the decimal separator, so 12.5
            // is sent as "12.5" whatever the machine's locale.
            var culture = CultureInfo.InvariantCulture;
            try
            {
                // Any exception from the two commands is swallowed, and the method carries on with
                // the direct writes below.
                dynamoModel.ExecuteCommand(new DynamoModel.UpdateModelValueCommand(
                    node.GUID, StringTable.GetEntry199(), x.ToString(culture)));
                dynamoModel.ExecuteCommand(new DynamoModel.UpdateModelValueCommand(
                    node.GUID, StringTable.GetEntry200(), y.ToString(culture)));
            }
            catch { }

            // The model is set directly whether or not the commands succeeded, so the model always
            // ends at (x, y).
            node.X = x;
            node.Y = y;

            try
            {
                node.ReportPosition();
            }
            catch { }

            // When a view is found it is updated by reflection as well; WriteDouble skips missing
            // or read-only properties.
            if (TryFindNodeView(node, out var view))
            {
                WriteDouble(view!, StringTable.GetEntry199(), x);
                WriteDouble(view!, StringTable.GetEntry200(), y);
            }

            // Modification is marked on NodeHelpers' current workspace, which is not derived from
            // the node passed in.
            var ws = NodeHelpers.GetCurrentWorkspace();
            if (ws != null)
            {
                NodeHelpers.MarkWorkspaceModified(ws);
            }
        }

        /// <summary>
        /// 重排工作区所有节点 · 单列模式全部排成一列；否则按输入 / 处理 / 输出分三列。
        /// </summary>
        public static List<object> LayoutWorkspaceNodes(WorkspaceModel ws, string mode)
        {
            // This throws InvalidOperationException when no model is available, instead of
            // returning a failure value.
            var dynamoModel = ModelHost.GetModel() ?? throw new InvalidOperationException(StringTable.GetEntry121());
            var nodes = ws.Nodes.ToList();
            var placements = new List<object>();

            // The mode is compared with entry 201, ignoring case. Any other value, including null,
            // selects the three-column layout.
            if (string.Equals(mode, StringTable.GetEntry201(), StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < nodes.Count; i++)
                {
                    // Node i goes to row i of column 0: the first at (80, 80), the second at (80,
                    // 200), and so on with no wrap.
                    var (x, y) = GridToPosition(0, i);
                    MoveNode(dynamoModel, nodes[i], x, y);
                    placements.Add(new
                    {
                        node_id = nodes[i].GUID.ToString(),
                        name = nodes[i].Name,
                        x,
                        y,
                        column = 0
                    });
                }
                return placements;
            }

            // Each column has its own row counter, so the columns fill independently. An input, a
            // middle node and another input land at (80, 80), (360, 80) and (80, 200).
            var inputRow = 0;
            var middleRow = 0;
            var outputRow = 0;
            foreach (var node in nodes)
            {
                int column;
                int row;
                // Input is tested before output, so a node that both helpers accept goes to column
                // 0.
                if (NodeHelpers.IsInputNode(node))
                {
                    column = 0;
                    row = inputRow++;
                }
                else if (NodeHelpers.IsOutputNode(node))
                {
                    column = 2;
                    row = outputRow++;
                }
                else
                {
                    column = 1;
                    row = middleRow++;
                }

                var (x, y) = GridToPosition(column, row);
                MoveNode(dynamoModel, node, x, y);
                placements.Add(new
                {
                    node_id = node.GUID.ToString(),
                    name = node.Name,
                    x,
                    y,
                    column
                });
            }
            return placements;
        }

        /// <summary>
        /// 丢弃该工作区的网格游标。
        /// </summary>
        public static void ClearWorkspaceCache(WorkspaceModel ws)
        {
            // The next NextGridPosition call for this workspace reseeds the cursor from the
            // current node count.
            _cursors.Remove(ws.Guid);
        }

        /// <summary>
        /// Finds the view item whose model has the same GUID by reflection. It reads property entry
        /// 202 of the context, then enumerable entry 82, then on each item property entry 203, or
        /// entry 204 if that is absent. Any missing step or exception returns false with view null,
        /// and the first match wins.
        /// </summary>
        static bool TryFindNodeView(NodeModel node, out object? view)
        {
            view = null;
            var context = ModelHost.GetContext();
            if (context == null) return false;
            try
            {
                var workspaceView = context.GetType().GetProperty(StringTable.GetEntry202())?.GetValue(context);
                if (workspaceView == null) return false;

                var items = workspaceView.GetType().GetProperty(StringTable.GetEntry82())?.GetValue(workspaceView) as IEnumerable;
                if (items == null) return false;

                foreach (var item in items)
                {
                    var prop = item.GetType().GetProperty(StringTable.GetEntry203())
                        ?? item.GetType().GetProperty(StringTable.GetEntry204());
                    var candidate = prop?.GetValue(item) as NodeModel;
                    if (candidate != null && candidate.GUID == node.GUID)
                    {
                        view = item;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        static double? ReadDouble(object target, string name)
        {
            var prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null) return null;
            try
            {
                var value = prop.GetValue(target);
                if (value == null) return null;
                // The invariant culture means a string value such as "1.5" parses the same under
                // every locale.
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing when the property is missing or has no setter. A property type that cannot
        /// take a boxed double makes SetValue throw, and that exception is swallowed.
        /// </summary>
        static void WriteDouble(object target, string name, double value)
        {
            var prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (prop == null || !prop.CanWrite) return;
            try
            {
                prop.SetValue(target, value);
            }
            catch { }
        }

        sealed class GridCursor
        {
            public int Row { get; set; }

            public int Column { get; set; }
        }
    }
}
