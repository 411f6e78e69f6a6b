/*
 * Finds, classifies, reads and writes nodes of the current Dynamo workspace, which it reaches
 * through ModelHost. Classification looks only at node type names. Reading turns node values and
 * evaluated results into plain lists, scalars and strings that can be serialized to JSON. Writing
 * mostly goes through reflection on public properties, so a node type without the expected
 * property is reported with a false result or skipped without error. Property names, dictionary
 * keys and strategy aliases all come from string table entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using App.Resources;
using Dynamo.Graph.Connectors;
using Dynamo.Graph.Nodes;
using Dynamo.Graph.Workspaces;
using Dynamo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProtoCore.Mirror;
using ProtoCore.Namespace;

namespace App.Json
{
    /// <summary>
    /// Graph 相关工具 · 节点查找、分类、取值与写值。
    /// </summary>
    static class NodeHelpers
    {
        /// <summary>
        /// 拿当前工作区。
        /// </summary>
        public static WorkspaceModel? GetCurrentWorkspace()
        {
            // This is null until the view extension has filled ModelHost, and also whenever the
            // model has no current workspace.
            var model = ModelHost.GetModel();
            return model?.CurrentWorkspace;
        }

        /// <summary>
        /// 根据 node_id 或 name 从工作区里找节点。
        /// </summary>
        public static NodeModel? FindNode(WorkspaceModel ws, string nodeId, string nodeName)
        {
            // A node id is tried first. An id that is not a valid GUID, or that matches no node,
            // falls through to the name search.
            if (!string.IsNullOrWhiteSpace(nodeId))
            {
                if (Guid.TryParse(nodeId, out var g))
                {
                    var match = ws.Nodes.FirstOrDefault(x => x.GUID == g);
                    if (match != null) return match;
                }
            }

            if (!string.IsNullOrWhiteSpace(nodeName))
            {
                // Returns the first node whose name contains the text, ignoring case, so "num"
                // matches "Number". When several nodes match, their order in the workspace decides
                // which one is returned.
                var match = ws.Nodes.FirstOrDefault(x => x.Name != null && x.Name.IndexOf(nodeName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match != null) return match;
            }

            return null;
        }

        // ------------------- Node 分类 --------------------

        /// <summary>
        /// 输入类节点判定 · 按类型名启发式匹配。
        /// </summary>
        public static bool IsInputNode(NodeModel node)
        {
            // A node counts as an input when its type name contains any one of four string table
            // entries. The node's state and its connections are not considered.
            var typeName = node.GetType().Name;
            if (typeName.IndexOf(StringTable.GetEntry168(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (typeName.IndexOf(StringTable.GetEntry169(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (typeName.IndexOf(StringTable.GetEntry170(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (typeName.IndexOf(StringTable.GetEntry171(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// 输出类节点判定 · 按类型名启发式匹配。
        /// </summary>
        public static bool IsOutputNode(NodeModel node)
        {
            if (node.GetType().Name.IndexOf(StringTable.GetEntry172(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// 把 MirrorData 递归转成可序列化的 C# 对象 · 集合 → List&lt;object&gt;。
        /// </summary>
        public static object? ConvertMirrorData(MirrorData data)
        {
            // Both a null mirror and a mirror that holds a null value give null.
            if (data == null || data.IsNull) return null;
            try
            {
                // Collections are converted element by element through recursion, so nested lists
                // stay nested.
                if (data.IsCollection)
                {
                    var list = new List<object?>();
                    foreach (var el in data.GetElements())
                    {
                        list.Add(ConvertMirrorData(el));
                    }
                    return list;
                }

                var raw = data.Data;
                if (raw == null) return null;
                return ConvertValue(raw);
            }
            catch
            {
                // Any failure returns the mirror's string form instead. This includes a failure
                // deep inside a nested element, in which case the whole collection is replaced by
                // one string.
                return data.ToString();
            }
        }

        /// <summary>
        /// 把任意 CLR 值递归转成可序列化的 C# 对象。null / 标量原样返回，
        /// 可枚举容器 → List&lt;object&gt;，其他统一 ToString。
        /// </summary>
        public static object? ConvertValue(object? raw)
        {
            if (raw == null) return null;
            var t = raw.GetType();
            // Primitives include bool, char and every numeric type except decimal, which is
            // checked separately. Strings and decimals are returned as they are.
            if (t.IsPrimitive || raw is string || raw is decimal) return raw;
            // Because of covariance, only sequences of reference-type elements match this pattern.
            // A value-type array such as int[] falls through to ToString.
            if (raw is IEnumerable<object?> seq && raw is not string)
            {
                return seq.Select(ConvertValue).ToList();
            }
            return raw.ToString();
        }

        /// <summary>
        /// 从节点的 CachedValue 里尽力拿出"可读值"，失败则退回 null。
        /// </summary>
        public static object? GetCachedValue(NodeModel node)
        {
            try
            {
                // Returns null on any exception, on top of the catch that ConvertMirrorData
                // already has.
                return ConvertMirrorData(node.CachedValue);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 把节点序列化为字典 · 可选带上输入 / 输出端口的连线信息。
        /// </summary>
        public static Dictionary<string, object?> SerializeNode(NodeModel node, bool includePorts = false)
        {
            var typeName = node.GetType().Name;
            var (x, y) = NodePositioning.GetNodePosition(node);
            var result = new Dictionary<string, object?>
            {
                [StringTable.GetEntry145()] = node.GUID.ToString(),
                [StringTable.GetEntry173()] = node.Name,
                [StringTable.GetEntry174()] = typeName,
                [StringTable.GetEntry175()] = x,
                [StringTable.GetEntry176()] = y,
                [StringTable.GetEntry177()] = node.State.ToString(),
                [StringTable.GetEntry178()] = IsInputNode(node),
                [StringTable.GetEntry179()] = IsOutputNode(node),
            };
            // Only input nodes carry a value entry, and it is read with GetNodeValue.
            if (IsInputNode(node))
            {
                result[StringTable.GetEntry180()] = GetNodeValue(node);
            }
            if (includePorts)
            {
                // Each in-port lists the GUID of the node at the start of each of its connectors,
                // one entry per connector. Out-ports list the end nodes the same way.
                result[StringTable.GetEntry153()] = node.InPorts
                    .Select(p => new
                    {
                        name = p.Name,
                        sources = p.Connectors.Select(c => c.Start.Owner.GUID.ToString()).ToList()
                    })
                    .ToList();
                result[StringTable.GetEntry181()] = node.OutPorts
                    .Select(p => new
                    {
                        name = p.Name,
                        targets = p.Connectors.Select(c => c.End.Owner.GUID.ToString()).ToList()
                    })
                    .ToList();
            }
            return result;
        }

        /// <summary>
        /// 读节点的值属性；CodeBlock 取 Code；都没有时退回 CachedValue。
        /// </summary>
        public static object? GetNodeValue(NodeModel node)
        {
            try
            {
                // The first of the two property names that exists wins. Only when neither exists
                // does a code block return its code, and only after that is the cached evaluation
                // result used. Any exception gives null.
                var prop = FindProperty(node, StringTable.GetEntry182()) ?? FindProperty(node, StringTable.GetEntry183());
                if (prop != null)
                {
                    return prop.GetValue(node);
                }
                if (node is CodeBlockNodeModel cb)
                {
                    return cb.Code;
                }
                return GetCachedValue(node);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 把 JSON 值写入节点 · CodeBlock 改写代码，其它节点按值属性的类型转换后写入。
        /// </summary>
        public static bool ApplyJsonValue(NodeModel node, JToken value)
        {
            if (node is CodeBlockNodeModel cb)
            {
                // A string token supplies its raw text, and any other token supplies compact JSON.
                // For example, the number 5 becomes the code "5", and the array [1,2] becomes
                // "[1,2]".
                var code = value.Type == JTokenType.String ? value.ToString() : value.ToString(Formatting.None);
                var resolver = GetCurrentWorkspace()?.ElementResolver;
                // Without an element resolver the code is left unchanged and false is returned.
                if (resolver == null) return false;
                cb.SetCodeContent(code, resolver);
                return true;
            }

            var prop = FindProperty(node, StringTable.GetEntry182()) ?? FindProperty(node, StringTable.GetEntry183());
            if (prop == null) return false;

            var targetType = prop.PropertyType;
            var converted = ConvertToken(value, targetType);
            // A null result from a non-null token means that no conversion happened, so the
            // property is left untouched. Parse errors from ConvertToken are not caught here and
            // propagate to the caller.
            if (converted == null && value.Type != JTokenType.Null) return false;

            prop.SetValue(node, converted);
            return true;
        }

        static PropertyInfo? FindProperty(object target, string name)
        {
            // Only public instance properties are found.
            return target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        }

        static object? ConvertToken(JToken token, Type targetType)
        {
            // A JSON null gives null for every target type, and ApplyJsonValue then writes that
            // null.
            if (token.Type == JTokenType.Null) return null;
            if (targetType == typeof(double))
            {
                // Numeric tokens are read directly, and any other token is parsed from its text
                // with the invariant culture. For example, the string "2.5" becomes 2.5, while
                // "abc" throws FormatException.
                return token.Type == JTokenType.Float || token.Type == JTokenType.Integer
                    ? token.Value<double>()
                    : double.Parse(token.ToString(), CultureInfo.InvariantCulture);
            }
            if (targetType == typeof(int))
            {
                // Only Integer tokens are read directly. Anything else, such as the string "3", is
                // parsed from its text.
                return token.Type == JTokenType.Integer
                    ? token.Value<int>()
                    : int.Parse(token.ToString(), CultureInfo.InvariantCulture);
            }
            if (targetType == typeof(bool))
            {
                // bool.Parse accepts "true" or "false" in any case, but throws on inputs such as
                // "1".
                return token.Type == JTokenType.Boolean
                    ? token.Value<bool>()
                    : bool.Parse(token.ToString());
            }
            if (targetType == typeof(string))
            {
                // A string token gives its text without quotes, while an object or array token
                // gives its JSON text.
                return token.ToString();
            }
            if (targetType == typeof(decimal))
            {
                // Decimals are always parsed from the token's text with the invariant culture.
                return decimal.Parse(token.ToString(), CultureInfo.InvariantCulture);
            }
            // Every other type is left to Json.NET's ToObject, which may throw when the shapes do
            // not fit.
            return token.ToObject(targetType);
        }

        /// <summary>
        /// 读节点的名称属性（反射）。
        /// </summary>
        public static string? GetNodeName(NodeModel node)
        {
            var prop = FindProperty(node, StringTable.GetEntry184()) ?? FindProperty(node, StringTable.GetEntry185());
            // A property that holds something other than a string yields null.
            return prop?.GetValue(node) as string;
        }

        /// <summary>
        /// 写节点的名称属性（反射）· 属性不存在或只读时返回 false。
        /// </summary>
        public static bool SetNodeName(NodeModel node, string name)
        {
            var prop = FindProperty(node, StringTable.GetEntry184()) ?? FindProperty(node, StringTable.GetEntry185());
            if (prop == null || !prop.CanWrite) return false;
            prop.SetValue(node, name);
            return true;
        }

        /// <summary>
        /// 按名称设置节点的 Lacing 策略 · 无法识别的名称返回 false。
        /// </summary>
        public static bool SetLacingStrategy(NodeModel node, string strategy)
        {
            // The strategy is lower-cased before matching. Each strategy accepts either of two
            // string table aliases.
            var key = strategy.ToLowerInvariant();
            LacingStrategy? lacing;
            if (key == StringTable.GetEntry186() || key == StringTable.GetEntry188())
                lacing = LacingStrategy.Shortest;
            else if (key == StringTable.GetEntry190() || key == StringTable.GetEntry191())
                lacing = LacingStrategy.Longest;
            else if (key == StringTable.GetEntry189() || key == StringTable.GetEntry192())
                lacing = LacingStrategy.CrossProduct;
            else if (key == StringTable.GetEntry187() || key == StringTable.GetEntry193())
                lacing = LacingStrategy.Disabled;
            else
                lacing = null;

            if (!lacing.HasValue) return false;

            // GetSetMethod(true) also returns a non-public setter, so a private setter still
            // works.
            var setter = typeof(NodeModel)
                .GetProperty(StringTable.GetEntry194(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetSetMethod(true);
            if (setter != null)
            {
                setter.Invoke(node, new object[] { lacing.Value });
                return true;
            }

            // When there is no setter, the method falls back to writing a non-public field
            // directly.
            var field = typeof(NodeModel).GetField(StringTable.GetEntry195(), BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(node, lacing.Value);
                return true;
            }

            // This path is reached when the name was recognized but neither a setter nor a field
            // was found.
            return false;
        }

        /// <summary>
        /// 改写 CodeBlock 节点的代码 · 非 CodeBlock 或工作区无 ElementResolver 时返回 false。
        /// </summary>
        public static bool SetCodeBlockContent(NodeModel node, string code, WorkspaceModel ws)
        {
            // Any node that is not a code block returns false before the workspace is read.
            if (node is not CodeBlockNodeModel cb) return false;
            var resolver = ws.ElementResolver;
            if (resolver == null) return false;
            cb.SetCodeContent(code, resolver);
            return true;
        }

        /// <summary>
        /// 写滑块节点的最小值、最大值与步长属性（反射，可写时才写）。
        /// </summary>
        public static void SetSliderLimits(NodeModel node, double minimum, double maximum, double? step)
        {
            // The minimum is written first, then the maximum. Nothing checks that the minimum is
            // not above the maximum.
            SetDoubleProperty(node, StringTable.GetEntry196(), minimum);
            SetDoubleProperty(node, StringTable.GetEntry197(), maximum);
            // The step is written only when one is given. Otherwise the node keeps its current
            // step.
            if (step.HasValue)
            {
                SetDoubleProperty(node, StringTable.GetEntry198(), step.Value);
            }
        }

        static void SetDoubleProperty(NodeModel node, string name, double value)
        {
            var prop = node.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            // A missing or read-only property is skipped without any signal to the caller.
            if (prop == null || !prop.CanWrite) return;
            try
            {
                // The double is converted to the property's type. Int properties are rounded half
                // to even, so 2.5 becomes 2 and 3.7 becomes 4. Other property types are ignored,
                // and a failure inside SetValue is swallowed.
                if (prop.PropertyType == typeof(double))
                    prop.SetValue(node, value);
                else if (prop.PropertyType == typeof(float))
                    prop.SetValue(node, (float)value);
                else if (prop.PropertyType == typeof(int))
                    prop.SetValue(node, (int)Math.Round(value));
                else if (prop.PropertyType == typeof(decimal))
                    prop.SetValue(node, (decimal)value);
            }
            catch { }
        }

        /// <summary>
        /// 把工作区标记为有未保存修改。
        /// </summary>
        public static void MarkWorkspaceModified(WorkspaceModel ws)
        {
            try
            {
                // A failure while setting the flag is ignored, so the caller is not interrupted.
                ws.HasUnsavedChanges = true;
            }
            catch { }
        }
    }
}
