/*
 * Builds the JSON replies for item-detail, item-correlation and clash-result requests, each given
 * as a JObject. Each request names its target by an instanceId or a clashGuid, which is resolved
 * against the active document; a target that cannot be resolved produces a success=false message.
 * Items are described by their display fields, their owning model's file info and a key dictionary
 * that GetItemKeys fills from property values matched through KeyAliases. When the request carries
 * a serverCorrelation object, its sourceApp and suggestedSearch are copied into the reply.
 * Otherwise the reply is marked awaiting_server_correlation and carries sourceKeys for the server
 * to judge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    /// <summary>
    /// Correlation payload serializers. Payloads carry unclassified keys, source file info and
    /// a heuristic sourceApp hint; the server owns final classification and suggestedSearch.
    /// </summary>
    internal static class ItemJsonSerializer
    {
        // Preferred display/source-bridge keys with the property names that may carry them.
        // "Item/Name"/"Item/Source File" cover the Revit-style layout some plugin setups produce.
        private static readonly Dictionary<string, string[]> KeyAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["elementId"]  = new[] { "Element Id", "Element ID", "ElementId", "Id" },
                ["uniqueId"]   = new[] { "Unique Id", "Unique ID", "UniqueId", "GUID", "IfcGUID", "GlobalId" },
                ["layer"]      = new[] { "Layer" },
                ["category"]   = new[] { "Category" },
                ["family"]     = new[] { "Family", "Family Name" },
                ["typeName"]   = new[] { "Type", "Type Name" },
                ["level"]      = new[] { "Level" },
                ["mark"]       = new[] { "Mark" },
                ["sourceFile"] = new[] { "Source File", "File Name", "File", "Item/Source File" },
                ["name"]       = new[] { "Name", "Item/Name" },
                ["objectType"] = new[] { "Object Type" },
            };

        /// <summary>
        /// Per-item payload: instanceGuid, displayName, className, source file info,
        /// displayNameStack and bounding box.
        /// </summary>
        public static string SerializeItemDetails(JObject jObj)
        {
            var doc = DocumentAccess.Active();

            // A missing, blank or unresolvable instanceId all come back null here, so the caller
            // gets the same Item not found reply in each case.
            var item = ResolveItem(doc, jObj);
            if (item == null)
                return JsonConvert.SerializeObject(new { success = false, message = "Item not found." });

            var model = ModelItemLookup.FindOwningModel(doc, item);
            // displayNameStack lists the ancestor names root first and ends with the item's own
            // name.
            var displayNameStack = ModelItemLookup.GetItemPath(item);
            var bbox = item.BoundingBox();
            var source = GetSourceFileInfo(model);
            return JsonConvert.SerializeObject(new
            {
                success = true,
                instanceGuid = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                source,
                displayNameStack,
                boundingBox = new
                {
                    min = new { x = bbox.Min.X, y = bbox.Min.Y, z = bbox.Min.Z },
                    max = new { x = bbox.Max.X, y = bbox.Max.Y, z = bbox.Max.Z },
                    center = new { x = bbox.Center.X, y = bbox.Center.Y, z = bbox.Center.Z }
                }
            });
        }

        /// <summary>
        /// Per-item payload with keys. Without a server correlation the keys are sampled for the
        /// cloud; with one, its sourceApp and suggestedSearch are passed along.
        /// </summary>
        public static string SerializeItemWithCorrelation(JObject jObj)
        {
            var doc = DocumentAccess.Active();

            var item = ResolveItem(doc, jObj);
            if (item == null)
                return JsonConvert.SerializeObject(new { success = false, message = "Item not found." });

            var model = ModelItemLookup.FindOwningModel(doc, item);
            // Keys are sampled in both branches; only the reply without a correlation also adds
            // sourceKeys.
            var keys = GetItemKeys(item);
            var source = GetSourceFileInfo(model);
            // A serverCorrelation that is absent or not a JSON object gives null, which leads to
            // the awaiting branch.
            var parentCorrelation = jObj["serverCorrelation"] as JObject;

            if (parentCorrelation == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    status = "awaiting_server_correlation",
                    instanceGuid = item.InstanceGuid.ToString(),
                    displayName = item.DisplayName,
                    className = item.ClassName,
                    source,
                    keys,
                    sourceKeys = BuildSourceKeys(source.SourceFileName, keys, item),
                    notes = "Keys sampled; cloud must compute sourceApp + suggestedSearch (correlation.detect_source)."
                });
            }

            // sourceApp falls back to unknown when the server gave none. suggestedSearch is passed
            // through as the raw JSON token, or null when it is absent.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                instanceGuid = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                source,
                sourceApp = parentCorrelation["sourceApp"]?.ToString() ?? "unknown",
                keys,
                suggestedSearch = parentCorrelation["suggestedSearch"]
            });
        }

        /// <summary>
        /// Returns both participants of a clash, headlined by clashName/status/clashCenter and
        /// testName/testGuid. clashCenter is the clash result's center point.
        /// </summary>
        public static string SerializeClashResult(JObject jObj)
        {
            var doc = DocumentAccess.Active();
            var clashMatrix = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(doc);

            // The guid is kept as a string and matched against each result's Guid.ToString()
            // below.
            var clashGuidStr = jObj["clashGuid"]?.ToString();
            if (string.IsNullOrWhiteSpace(clashGuidStr))
                return JsonConvert.SerializeObject(new { success = false, message = "clashGuid is required." });

            ClashResult targetClash = null;
            ClashTest targetTest = null;

            // Linear scan over every test's children, including results nested in groups; the
            // first result whose guid matches (case-insensitively) wins, and both loops stop there.
            foreach (ClashTest test in clashMatrix.TestsData.Tests)
            {
                foreach (SavedItem child in ClashToolkit.ResultsOf(test))
                {
                    var cr = child as ClashResult;
                    // The match compares strings, not parsed guids. Letter case does not matter,
                    // but the request must use the default hyphenated form without braces to
                    // match.
                    if (cr != null && cr.Guid.ToString().Equals(clashGuidStr, System.StringComparison.OrdinalIgnoreCase))
                    {
                        targetClash = cr;
                        targetTest = test;
                        break;
                    }
                }
                if (targetClash != null) break;
            }

            if (targetClash == null || targetTest == null)
                return JsonConvert.SerializeObject(new { success = false, message = "Clash result not found." });

            var parentCorrelation = jObj["serverCorrelation"] as JObject;

            if (parentCorrelation == null)
            {
                // No remote judgement — server computes sourceApp + suggestedSearch.
                object first = BuildClashItem(doc, targetClash.CompositeItem1);
                object second = BuildClashItem(doc, targetClash.CompositeItem2);

                // first and second each appear twice, at top level and under composites, and both
                // copies are the same objects. A null participant shows as null in both places.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    status = "awaiting_server_correlation",
                    clashGuid = targetClash.Guid.ToString(),
                    clashName = targetClash.DisplayName,
                    clashStatus = targetClash.Status.ToString(),
                    distance = targetClash.Distance,
                    clashCenter = new { x = targetClash.Center.X, y = targetClash.Center.Y, z = targetClash.Center.Z },
                    testName = targetTest.DisplayName,
                    testGuid = targetTest.Guid.ToString(),
                    item1 = first,
                    item2 = second,
                    composites = new { item1 = first, item2 = second },
                    notes = "Clash items sampled; cloud must compute per-item sourceApp + suggestedSearch."
                });
            }

            // Each participant reads its own fragment, parentCorrelation item1 or item2. A missing
            // or non-object fragment gives that item sourceApp unknown and a null suggestedSearch.
            var correlatedResponse = new
            {
                success = true,
                clashGuid = targetClash.Guid.ToString(),
                clashName = targetClash.DisplayName,
                clashStatus = targetClash.Status.ToString(),
                distance = targetClash.Distance,
                clashCenter = new { x = targetClash.Center.X, y = targetClash.Center.Y, z = targetClash.Center.Z },
                testName = targetTest.DisplayName,
                testGuid = targetTest.Guid.ToString(),
                item1 = BuildClashCorrelationItem(doc, targetClash.CompositeItem1, parentCorrelation["item1"] as JObject),
                item2 = BuildClashCorrelationItem(doc, targetClash.CompositeItem2, parentCorrelation["item2"] as JObject)
            };
            return JsonConvert.SerializeObject(correlatedResponse);
        }

        // --- Private helpers for payload construction --------------------------------

        private static object BuildClashItem(Document doc, ModelItem item)
        {
            // A null participant becomes a JSON null instead of an object.
            if (item == null) return null;

            var model = ModelItemLookup.FindOwningModel(doc, item);
            var keys = GetItemKeys(item);
            var source = GetSourceFileInfo(model);
            return new
            {
                instanceGuid = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                source,
                keys,
                sourceKeys = BuildSourceKeys(source.SourceFileName, keys, item)
            };
        }

        /// <summary>
        /// Bundles what the server needs to judge an item's origin: the owning file's name, the
        /// sampled keys, and the item's class and display names.
        /// </summary>
        private static object BuildSourceKeys(string sourceFileName, Dictionary<string, object> keys, ModelItem item)
        {
            return new
            {
                sourceFileName,
                keys,
                className = item.ClassName,
                displayName = item.DisplayName
            };
        }

        /// <summary>
        /// Works like BuildClashItem, but pairs the keys with the server's verdict for this item
        /// from fragment instead of adding sourceKeys.
        /// </summary>
        private static object BuildClashCorrelationItem(Document doc, ModelItem item, JObject fragment)
        {
            if (item == null) return null;

            var model = ModelItemLookup.FindOwningModel(doc, item);
            var keys = GetItemKeys(item);
            var source = GetSourceFileInfo(model);
            return new
            {
                instanceGuid = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                source,
                sourceApp = fragment?["sourceApp"]?.ToString() ?? "unknown",
                keys,
                suggestedSearch = fragment?["suggestedSearch"]
            };
        }

        /// <summary>
        /// Reads instanceId from the request. Parsing and the tree search happen in
        /// ModelItemLookup.FindItemById.
        /// </summary>
        private static ModelItem ResolveItem(Document doc, JObject jObj)
        {
            var instanceId = jObj["instanceId"]?.ToString();
            if (string.IsNullOrWhiteSpace(instanceId)) return null;
            return ModelItemLookup.FindItemById(doc, instanceId);
        }

        /// <summary>
        /// Lets other classes in the assembly reach GetSourceFileInfo.
        /// </summary>
        internal static SourceFileInfo GetModelSource(Model model)
        {
            return GetSourceFileInfo(model);
        }

        private static SourceFileInfo GetSourceFileInfo(Model model)
        {
            // Without an owning model, the SourceFileInfo keeps its fields at their defaults.
            if (model == null) return new SourceFileInfo();

            string filePath = model.FileName ?? "";
            var info = new SourceFileInfo();
            info.SourceFileName = Path.GetFileName(filePath);
            info.SourceFilePath = filePath;
            // The extension loses its dot and is lowercased, so a path ending Site.NWC gives
            // SourceFileName Site.NWC and SourceExtension nwc. A null FileName becomes an empty
            // path, so the name and extension both come out empty.
            info.SourceExtension = Path.GetExtension(filePath)?.TrimStart('.').ToLowerInvariant();
            info.ModelRootName = model.RootItem.DisplayName;
            return info;
        }

        // Element category wins; if it lacks a key, every other category is searched.
        internal static Dictionary<string, object> GetItemKeys(ModelItem item)
        {
            // displayName and className are always present, while an aliased key is added only
            // when a non-blank value is found. The dictionary ignores case, so DetectSourceApp's
            // lookups ignore it too.
            var keys = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["displayName"] = item.DisplayName,
                ["className"] = item.ClassName,
            };

            var elementCategory = FindCategory(item, "Element");
            foreach (var kvp in KeyAliases)
            {
                string value;
                // A value from the Element category settles the key. The other categories are
                // consulted only when Element is missing or has no non-blank value for that key.
                if (elementCategory != null && TryGetAliasedValue(elementCategory, kvp.Value, out value))
                {
                    keys[kvp.Key] = value;
                }
                else
                {
                    // Every other category is tried, and a later match overwrites an earlier one,
                    // so the last matching category in PropertyCategories order wins. For example,
                    // if Layer appears in two non-Element categories, the second one's value is
                    // kept.
                    foreach (PropertyCategory category in item.PropertyCategories)
                    {
                        string otherValue;
                        if (category != elementCategory && TryGetAliasedValue(category, kvp.Value, out otherValue))
                            keys[kvp.Key] = otherValue;
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns the first category whose display name equals categoryName ignoring case, or null
        /// if there is none.
        /// </summary>
        private static PropertyCategory FindCategory(ModelItem item, string categoryName)
        {
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                if (category.DisplayName.Equals(categoryName, StringComparison.OrdinalIgnoreCase))
                    return category;
            }
            return null;
        }

        /// <summary>
        /// Scans the whole category instead of stopping at the first hit. When several properties
        /// match the aliases, the last non-blank one is returned, and blank values never overwrite
        /// one already read. Returns false when nothing non-blank matched.
        /// </summary>
        private static bool TryGetAliasedValue(PropertyCategory category, string[] aliases, out string value)
        {
            value = null;
            foreach (DataProperty prop in category.Properties)
            {
                if (MatchesAlias(prop.DisplayName, aliases))
                {
                    // Values flagged as display strings are read through ToDisplayString; every
                    // other value kind is read through ToString.
                    string read = prop.Value.IsDisplayString
                        ? prop.Value.ToDisplayString()
                        : prop.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(read))
                        value = read;
                }
            }
            return value != null;
        }

        /// <summary>
        /// Samples the item's keys and applies the DetectSourceApp rules to them.
        /// </summary>
        internal static string GetSourceType(ModelItem item)
        {
            return DetectSourceApp(GetItemKeys(item));
        }

        /// <summary>
        /// The rules run in order. An objectType starting with Aecc gives civil3d. Otherwise
        /// elementId together with family or category gives revit. Otherwise, if objectType,
        /// elementId and family are all absent, the result is autocad_generic, and anything else is
        /// unknown. For example, keys with elementId and category return revit, and keys holding
        /// only layer return autocad_generic.
        /// </summary>
        internal static string DetectSourceApp(Dictionary<string, object> keys)
        {
            object objectType;
            if (keys.TryGetValue("objectType", out objectType))
            {
                var s = objectType as string;
                if (s != null && s.StartsWith("Aecc", StringComparison.OrdinalIgnoreCase))
                    return "civil3d";
            }

            // elementId alone, with neither family nor category, falls through to unknown, because
            // the autocad_generic rule also needs elementId to be absent.
            if (keys.ContainsKey("elementId"))
            {
                if (keys.ContainsKey("family") || keys.ContainsKey("category"))
                    return "revit";
            }

            // An objectType that does not start with Aecc still blocks this rule, so such items
            // come out unknown.
            if (!keys.ContainsKey("objectType")
                && !keys.ContainsKey("elementId")
                && !keys.ContainsKey("family"))
                return "autocad_generic";

            return "unknown";
        }

        /// <summary>
        /// Compares whole names ignoring case, so a property named Element Id Extra does not match
        /// the alias Element Id.
        /// </summary>
        private static bool MatchesAlias(string name, string[] aliases)
        {
            foreach (var alias in aliases)
            {
                if (name.Equals(alias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
