/*
 * Turns a layer map into rules that link drawing layers to roadway elements, subassembly codes,
 * sides and target types, and picks the rule that fits a given layer. Parse reads a JSON object
 * whose keys are layer patterns. Each value is either a plain element name, from which the code
 * and target type are guessed by keyword, or an object with explicit fields. With no map, or no
 * usable entries, it returns fresh copies of the built-in defaults. Match tries rules by ascending
 * OrderHint and returns the first whose pattern fits, using case-insensitive exact or '*'
 * comparison.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalraRel.C3D.Automation.Config;

internal sealed class LayerElementRule
{
    public string Pattern { get; set; } = "";
    public string Element { get; set; } = "";
    public string SubassemblyCode { get; set; } = "";
    public string Side { get; set; } = "both";
    public string TargetType { get; set; } = "none";
    /// <summary>
    /// Object entries from Parse that have no orderHint get 50. String entries keep the default of
    /// 0, so in Match they are tried before such object entries.
    /// </summary>
    public bool Ignore { get; set; }
    public int OrderHint { get; set; }
}

internal static class LayerElementMap
{
    /// <summary>
    /// No default pattern contains '*', so each one matches only its exact layer name, ignoring
    /// case. Match does not check Ignore, so ignored rules are still returned and callers must skip
    /// them.
    /// </summary>
    private static readonly LayerElementRule[] Defaults = new[]
    {
        new LayerElementRule { Pattern="C-ROAD-CL",   Element="Centerline", Ignore=true,  OrderHint=0 },
        new LayerElementRule { Pattern="C-ROAD-EP",   Element="Lane",       SubassemblyCode="BasicLane",           Side="both", TargetType="width",   OrderHint=10 },
        new LayerElementRule { Pattern="C-ROAD-CURB", Element="Curb",       SubassemblyCode="BasicCurbAndGutter",  Side="both", TargetType="surface", OrderHint=20 },
        new LayerElementRule { Pattern="C-ROAD-SW",   Element="Sidewalk",   SubassemblyCode="BasicSidewalk",       Side="both", TargetType="surface", OrderHint=30 },
        new LayerElementRule { Pattern="C-ROAD-XWLK", Element="Sidewalk",   SubassemblyCode="BasicSidewalk",       Side="both", TargetType="surface", OrderHint=30 },
        new LayerElementRule { Pattern="C-ROAD-MED",  Element="Median",     SubassemblyCode="BasicLane",           Side="both",                        OrderHint=5 },
        new LayerElementRule { Pattern="C-PAVE",      Element="Pavement",   SubassemblyCode="BasicLane",           Side="both", TargetType="width",   OrderHint=10 },
        new LayerElementRule { Pattern="C-CURB",      Element="Curb",       SubassemblyCode="BasicCurbAndGutter",  Side="both", TargetType="surface", OrderHint=20 },
        new LayerElementRule { Pattern="C-SW",        Element="Sidewalk",   SubassemblyCode="BasicSidewalk",       Side="both", TargetType="surface", OrderHint=30 },
        new LayerElementRule { Pattern="C-ROAD-SWLK", Element="Sidewalk",   SubassemblyCode="BasicSidewalk",       Side="both", TargetType="surface", OrderHint=30 },
        new LayerElementRule { Pattern="C-ROAD-BIKE", Element="CycleTrack", SubassemblyCode="CycleTrack",          Side="both", TargetType="width",   OrderHint=25 },
        new LayerElementRule { Pattern="C-ROAD-MUP",  Element="MultiUsePath",SubassemblyCode="BasicSidewalk",      Side="both", TargetType="width",   OrderHint=32 },
        new LayerElementRule { Pattern="C-ROAD-BUFF", Element="Buffer",     Ignore=true,                                                              OrderHint=33 },
        new LayerElementRule { Pattern="C-ROAD-RTWL", Element="RetainingWall",SubassemblyCode="LinkSlopesBetweenPoints", Side="both", TargetType="surface", OrderHint=50 },
        new LayerElementRule { Pattern="C-ALGN-DRWY", Element="Driveway",   Ignore=true,                           OrderHint=35 },
        new LayerElementRule { Pattern="C-DITCH",     Element="Ditch",      SubassemblyCode="BasicSideDitch",      Side="both", TargetType="surface", OrderHint=40 },
    };

    /// <summary>
    /// Parse hands out clones instead of these instances, so editing a parsed rule leaves the
    /// defaults unchanged.
    /// </summary>
    public static IReadOnlyList<LayerElementRule> DefaultRules => Defaults;

    public static List<LayerElementRule> Parse(JObject? layerMapToken)
    {
        if (layerMapToken == null) return Defaults.Select(Clone).ToList();

        var rules = new List<LayerElementRule>();
        foreach (var prop in layerMapToken.Properties())
        {
            var v = prop.Value;
            if (v == null) continue;

            // Only string and object values become rules, and any other token type, including a
            // JSON null, adds nothing. In object form, element falls back from "element" to
            // "Element" to "Unknown", and the subassembly code falls back from "subassemblyCode"
            // to "subassembly" to empty.
            if (v.Type == JTokenType.String)
                rules.Add(new LayerElementRule
                {
                    Pattern = prop.Name,
                    Element = v.ToString(),
                    SubassemblyCode = GuessSubassembly(v.ToString()),
                    Side = "both",
                    TargetType = GuessTargetType(v.ToString())
                });
            else if (v is JObject obj)
                rules.Add(new LayerElementRule
                {
                    Pattern = prop.Name,
                    Element = obj["element"]?.ToString() ?? obj["Element"]?.ToString() ?? "Unknown",
                    SubassemblyCode = obj["subassemblyCode"]?.ToString() ?? obj["subassembly"]?.ToString() ?? "",
                    Side = obj["side"]?.ToString() ?? "both",
                    TargetType = obj["targetType"]?.ToString() ?? "none",
                    Ignore = obj["ignore"]?.Value<bool>() ?? false,
                    OrderHint = obj["orderHint"]?.Value<int>() ?? 50
                });
        }

        // If every property was skipped, for example in an empty object, the defaults are returned
        // instead of an empty list.
        return rules.Count > 0 ? rules : Defaults.Select(Clone).ToList();
    }

    public static LayerElementRule? Match(string? layer, IReadOnlyList<LayerElementRule> rules)
    {
        // Rules are sorted on every call, and equal hints keep input order because OrderBy is
        // stable. For example, layer "c-road-med" against the defaults fails the centerline rule
        // at hint 0, then matches Median at hint 5.
        foreach (var rule in rules.OrderBy(r => r.OrderHint))
            if (LayerMatches(layer, rule.Pattern)) return rule;
        // Returns null when no rule fits, which includes every null or blank layer.
        return null;
    }

    public static bool LayerMatches(string? layer, string pattern)
    {
        if (string.IsNullOrWhiteSpace(layer) || string.IsNullOrWhiteSpace(pattern)) return false;
        if (pattern.Contains("*"))
        {
            // Pattern "C-*-EP" splits into "C-" and "-EP". The layer must start with the first
            // piece, and each later piece must be found, in order, after the previous one.
            var parts = pattern.Split('*');
            if (!layer!.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase)) return false;
            var rem = layer.Substring(parts[0].Length);
            for (int i = 1; i < parts.Length; i++)
            {
                var seg = parts[i];
                // Empty pieces come from a trailing or doubled '*', and they match anything.
                if (string.IsNullOrEmpty(seg)) continue;
                int idx = rem.IndexOf(seg, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return false;
                // The search moves past each hit, so pieces cannot overlap. For example, "A*B*B"
                // needs two separate Bs after the A.
                rem = rem.Substring(idx + seg.Length);
            }
            // Text after the last piece is allowed, so "C-*-EP" also matches "C-ROAD-EP-OLD". Such
            // a pattern is not anchored at the end.
            return true;
        }
        // Without '*', the whole layer name must equal the pattern, ignoring case.
        return string.Equals(layer, pattern, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All fields are strings, bools or ints, so the copy shares nothing mutable with the original.
    /// </summary>
    private static LayerElementRule Clone(LayerElementRule r) => new LayerElementRule
    {
        Pattern = r.Pattern, Element = r.Element, SubassemblyCode = r.SubassemblyCode,
        Side = r.Side, TargetType = r.TargetType, Ignore = r.Ignore, OrderHint = r.OrderHint
    };

    /// <summary>
    /// Keywords are checked in order against the lower-cased name, and the first hit wins: "Lane
    /// Curb" gives BasicLane. Anything unrecognised maps to LinkSlopesBetweenPoints.
    /// </summary>
    private static string GuessSubassembly(string element)
    {
        string e = element.ToLowerInvariant();
        if (e.Contains("lane") || e.Contains("pave")) return "BasicLane";
        if (e.Contains("curb")) return "BasicCurbAndGutter";
        if (e.Contains("walk") || e.Contains("sidewalk") || e.Contains("mup")) return "BasicSidewalk";
        if (e.Contains("bike") || e.Contains("cycle")) return "CycleTrack";
        if (e.Contains("wall") || e.Contains("rtwl")) return "LinkSlopesBetweenPoints";
        if (e.Contains("ditch")) return "BasicSideDitch";
        if (e.Contains("shoulder")) return "BasicLane";
        return "LinkSlopesBetweenPoints";
    }

    private static string GuessTargetType(string element)
    {
        string e = element.ToLowerInvariant();
        // Surface keywords are tested before lane and pave, so "Pave Curb" yields surface here
        // even though GuessSubassembly picks BasicLane for it.
        if (e.Contains("curb") || e.Contains("walk") || e.Contains("ditch") || e.Contains("wall") || e.Contains("rtwl")) return "surface";
        if (e.Contains("lane") || e.Contains("pave")) return "width";
        // Names with no listed keyword, such as "Bike" or "Median", get "none".
        return "none";
    }
}
