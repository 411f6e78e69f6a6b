/*
 * Converts Grasshopper data trees into plain object graphs that a JSON serializer can write, and
 * rebuilds parameter data from Newtonsoft JSON tokens. ToSerializable walks each path and turns
 * each goo item into a {type, value} record through GooToSerializable, while ToSummary reports
 * only counts per branch. FromJson clears a parameter and refills its volatile data, using
 * ParsePath for each path string and JsonToGoo for each item. Records for numbers, integers,
 * booleans, text, points and vectors come back as the same goo types, and anything else comes back
 * as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GH_IO;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Expressions;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace App.Serialization
{
    internal static class DataTreeConverter
    {
        public static object ToSerializable(IGH_Structure dataTree)
        {
            var branches = new List<object>();
            foreach (var path in dataTree.Paths)
            {
                // A branch that is not an IList is left out of the branch list, though pathCount
                // and totalItems below still come from the tree itself.
                var branch = dataTree.get_Branch(path) as IList;
                if (branch == null) continue;
                var branchItems = new List<object>();
                for (int i = 0; i < branch.Count; i++)
                {
                    // Entries that are not goo, including nulls, are dropped, so later items shift
                    // down and the listed items can number fewer than totalItems.
                    var goo = branch[i] as IGH_Goo;
                    if (goo != null)
                        branchItems.Add(GooToSerializable(goo));
                }
                branches.Add(new
                {
                    path = path.ToString(),
                    items = branchItems
                });
            }
            return new
            {
                pathCount = dataTree.PathCount,
                totalItems = dataTree.DataCount,
                branches = branches
            };
        }

        public static object ToSummary(IGH_Structure dataTree)
        {
            var branches = dataTree.Paths.Select(path => new
            {
                path = path.ToString(),
                itemCount = (dataTree.get_Branch(path) as IList)?.Count ?? 0
            }).ToList();
            return new
            {
                pathCount = dataTree.PathCount,
                totalItems = dataTree.DataCount,
                maxBranchProfile = dataTree.Paths.Count > 0 ? dataTree.Paths.Max(p => p.Length) : 0,
                branches = branches
            };
        }

        public static object GooToSerializable(IGH_Goo goo)
        {
            // The type tags written here are all ones JsonToGoo accepts, so these six kinds read
            // back as the same goo type.
            if (goo is GH_Number num)
                return new { type = "number", value = num.Value };
            if (goo is GH_Integer integer)
                return new { type = "integer", value = integer.Value };
            if (goo is GH_Boolean boolean)
                return new { type = "bool", value = boolean.Value };
            if (goo is GH_String str)
                return new { type = "text", value = str.Value };
            if (goo is GH_Point point)
            {
                Point3d pt = point.Value;
                return new { type = "point", value = new { x = pt.X, y = pt.Y, z = pt.Z } };
            }
            if (goo is GH_Vector vector)
            {
                Vector3d vec = vector.Value;
                return new { type = "vector", value = new { x = vec.X, y = vec.Y, z = vec.Z } };
            }
            // Any other goo becomes its display text, which JsonToGoo reads back as a GH_String.
            return new { type = "other", value = goo.ToString() };
        }

        public static void FromJson(IGH_Param param, JToken treeToken)
        {
            // Clearing happens first, so non-object or pathless input still leaves the parameter
            // empty.
            param.ClearData();
            var treeObj = treeToken as JObject;
            if (treeObj == null) return;
            // "branches" is the name get_tree writes the same list under.
            var paths = (treeObj["paths"] ?? treeObj["branches"]) as JArray;
            if (paths == null) return;
            foreach (var pathToken in paths)
            {
                var pathObj = pathToken as JObject;
                if (pathObj == null) continue;
                // A branch entry without a path goes to {0}.
                var path = ParsePath(pathObj["path"]?.ToString() ?? "{0}");
                var items = pathObj["items"] as JArray;
                if (items != null)
                {
                    // The item's position in the JSON array is used as its index within the path.
                    for (int i = 0; i < items.Count; i++)
                    {
                        var goo = JsonToGoo(items[i]);
                        if (goo != null)
                            param.AddVolatileData(path, i, goo);
                    }
                }
            }
        }

        public static GH_Path ParsePath(string pathStr)
        {
            // Braces are optional, so "{1;2}" and "1;2" give the same path; "{}" or blank gives
            // {0}, and a non-numeric segment becomes 0, e.g. "{a;3}" gives {0;3}.
            pathStr = pathStr.Trim();
            if (pathStr.StartsWith("{") && pathStr.EndsWith("}"))
                pathStr = pathStr.Substring(1, pathStr.Length - 2);
            if (string.IsNullOrWhiteSpace(pathStr))
                return new GH_Path(0);
            return new GH_Path(pathStr.Split(';').Select(s => { int idx; return int.TryParse(s.Trim(), out idx) ? idx : 0; }).ToArray());
        }

        public static IGH_Goo JsonToGoo(JToken valueToken)
        {
            var obj = valueToken as JObject;
            // A bare value such as 5 or "abc" becomes text rather than a number; a null token
            // gives an empty string.
            if (obj == null)
                return new GH_String(valueToken?.ToString() ?? string.Empty);
            // A missing type defaults to text, and type names are matched regardless of case.
            string type = obj["type"]?.ToString()?.ToLowerInvariant() ?? "text";
            var val = obj["value"];
            switch (type)
            {
                case "number":
                case "double":
                case "float":
                    // A missing value gives 0 here, 0 for integers and false for booleans.
                    return new GH_Number(val?.Value<double>() ?? 0);
                case "integer":
                case "int":
                    return new GH_Integer(val?.Value<int>() ?? 0);
                case "boolean":
                case "bool":
                    return new GH_Boolean(val?.Value<bool>() ?? false);
                case "string":
                case "text":
                    return new GH_String(val?.ToString() ?? string.Empty);
                case "point":
                    if (val is JObject pt)
                        return new GH_Point(new Point3d(pt["x"]?.Value<double>() ?? 0, pt["y"]?.Value<double>() ?? 0, pt["z"]?.Value<double>() ?? 0));
                    // A point or vector whose value is not an object falls through to the text
                    // fallback at the end.
                    break;
                case "vector":
                    if (val is JObject vec)
                        return new GH_Vector(new Vector3d(vec["x"]?.Value<double>() ?? 0, vec["y"]?.Value<double>() ?? 0, vec["z"]?.Value<double>() ?? 0));
                    break;
            }
            // Unknown types, including "other", become the value's text, or the whole object's
            // text when no value is present.
            return new GH_String(obj["value"]?.ToString() ?? obj.ToString());
        }
    }
}
