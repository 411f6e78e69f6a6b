/*
 * Pulls end-condition target rows out of corridor and template XML text using regular expressions
 * rather than an XML parser, and counts them. ReadCorridorXmlFragment and ReadLiveDropTemplateXml
 * fetch text from a corridor or a drop's template and pass it to ParseTargetsFromText. That method
 * finds each TargetName attribute and then reads the type and datum point from the same element.
 * Rows are anonymous objects tagged with a source. A fetch failure becomes a single row whose
 * source ends in -error, and CountTargets skips such rows. CorridorTargetReadResult is the mutable
 * container that CorridorSafeReader fills.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    internal static class CorridorTargetReader
    {
        /// <summary>
        /// Each pattern allows spaces around = and any letter case, and captures a double-quoted
        /// value. Single-quoted values do not match.
        /// </summary>
        private static readonly Regex TargetNameAttr = new Regex(@"TargetName\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TargetTypeAttr = new Regex(@"TargetType\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Either DatumPointName or ParentName is accepted, and whichever appears first in the
        /// element is used.
        /// </summary>
        private static readonly Regex DatumPointAttr  = new Regex(@"(?:DatumPointName|ParentName)\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TemplateLibraryAttr = new Regex(@"TemplateLibrary\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TemplatePathAttr = new Regex(@"TemplatePath\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static IReadOnlyList<object> ReadCorridorXmlFragment(Corridor corridor)
        {
            if (corridor == null)
                return Array.Empty<object>();

            try
            {
                var xml = SafeCorridor.GetXmlFragment(corridor);
                if (string.IsNullOrWhiteSpace(xml))
                    return Array.Empty<object>();

                // Passing no library path or hint means the whole fragment is searched and those
                // row fields come out as "".
                return ParseTargetsFromText(xml, "corridor-xml", null, null);
            }
            catch (Exception ex)
            {
                return new List<object> { new { source = "corridor-xml-error", error = ex.Message } };
            }
        }

        /// <summary>
        /// Collects the distinct TemplateLibrary="..." attribute values found in the corridor XML.
        /// </summary>
        public static IReadOnlyList<string> ExtractTemplateLibraryPaths(string xml)
        {
            var paths = new List<string>();
            if (string.IsNullOrWhiteSpace(xml))
                return paths;

            foreach (Match m in TemplateLibraryAttr.Matches(xml))
            {
                var p = m.Groups[1].Value.Trim();
                // This duplicate check is case-sensitive, unlike the case-insensitive check
                // CorridorSafeReader applies to the same paths.
                if (!string.IsNullOrWhiteSpace(p) && !paths.Contains(p))
                    paths.Add(p);
            }

            return paths;
        }

        /// <summary>
        /// Works the same way as ExtractTemplateLibraryPaths but for TemplatePath values, keeping
        /// the order of first appearance.
        /// </summary>
        public static IReadOnlyList<string> ExtractTemplatePathHints(string xml)
        {
            var hints = new List<string>();
            if (string.IsNullOrWhiteSpace(xml))
                return hints;

            foreach (Match m in TemplatePathAttr.Matches(xml))
            {
                var hint = m.Groups[1].Value.Trim();
                if (!string.IsNullOrWhiteSpace(hint) && !hints.Contains(hint))
                    hints.Add(hint);
            }

            return hints;
        }

        /// <summary>
        /// Reads targets from the XML of the template currently assigned to this drop.
        /// </summary>
        public static IReadOnlyList<object> ReadLiveDropTemplateXml(TemplateDrop drop)
        {
            if (drop == null)
                return Array.Empty<object>();

            try
            {
                // A null template or a null fragment both give an empty string, so no rows are
                // returned.
                var xml = drop.Template?.XMLFragment ?? "";
                if (string.IsNullOrWhiteSpace(xml))
                    return Array.Empty<object>();

                return ParseTargetsFromText(xml, "live-drop-template-xml", null, null);
            }
            catch (Exception ex)
            {
                return new List<object> { new { source = "live-drop-template-xml-error", error = ex.Message } };
            }
        }

        /// <summary>
        /// Extracts target rows from an ITL fragment or arbitrary text that contains TargetName attributes.
        /// </summary>
        public static IReadOnlyList<object> ParseTargetsFromText(string text, string source, string libraryPath, string templateHint)
        {
            var rows = new List<object>();
            if (string.IsNullOrWhiteSpace(text))
                return rows;

            var scoped = text;
            // A found hint narrows the search to a window around its first occurrence: it starts
            // up to 2000 characters before and is at most 12000 characters long. For example, a
            // hint at index 500 in 20000 characters gives start 0, length 12000. A hint that is
            // not found leaves the whole text searched.
            if (!string.IsNullOrWhiteSpace(templateHint))
            {
                var idx = text.IndexOf(templateHint, StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    var start = Math.Max(0, idx - 2000);
                    var len = Math.Min(text.Length - start, 12000);
                    scoped = text.Substring(start, len);
                }
            }

            var nameMatches = TargetNameAttr.Matches(scoped);

            // Type and datum point are read from the same element that carries the target name.
            for (var i = 0; i < nameMatches.Count; i++)
            {
                var name = nameMatches[i].Groups[1].Value.Trim();
                // Blank names are skipped, so there can be fewer rows than TargetName matches.
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // A target with no type on its element is reported as "unknown", and one with no
                // datum point gets "".
                var type = AttrInElement(TargetTypeAttr, scoped, nameMatches[i].Index);
                var dp   = AttrInElement(DatumPointAttr, scoped, nameMatches[i].Index);

                rows.Add(new
                {
                    source,
                    libraryPath = libraryPath ?? "",
                    templateHint = templateHint ?? "",
                    targetName = name,
                    targetType = string.IsNullOrWhiteSpace(type) ? "unknown" : type,
                    datumPointName = dp
                });
            }

            return rows;
        }

        /// <summary>
        /// The element is bounded by the last '&lt;' at or before pos and the first '&gt;' after
        /// it, and only that slice is searched. A missing '&lt;' or '&gt;' extends the slice to the
        /// start or end of the text.
        /// </summary>
        private static string AttrInElement(Regex attr, string text, int pos)
        {
            var start = text.LastIndexOf('<', pos);
            var end = text.IndexOf('>', pos);
            if (start < 0) start = 0;
            if (end < 0) end = text.Length;
            var m = attr.Match(text.Substring(start, end - start));
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        /// <summary>
        /// Counts rows that expose a targetName property, skipping nulls and rows whose source ends
        /// in -error. Reflection is needed because rows are anonymous types. Drop summary rows have
        /// no targetName and are never counted.
        /// </summary>
        public static int CountTargets(IEnumerable<object> targets)
        {
            var count = 0;
            if (targets == null)
                return 0;

            foreach (var t in targets)
            {
                if (t == null)
                    continue;
                var src = t.GetType().GetProperty("source")?.GetValue(t) as string;
                if (src != null && src.EndsWith("-error", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (t.GetType().GetProperty("targetName") != null)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Filled by CorridorSafeReader.ReadCorridorTargets. The list properties start empty so callers
    /// can add to them without null checks.
    /// </summary>
    internal sealed class CorridorTargetReadResult
    {
        public int CorridorXmlLength { get; set; }
        public bool CorridorXmlAvailable { get; set; }
        public List<object> CorridorLevelTargets { get; set; } = new List<object>();
        public List<object> TemplateDrops { get; set; } = new List<object>();
        public int DropCount { get; set; }
        public List<string> ReadPipeline { get; set; } = new List<string>();
        /// <summary>
        /// The reader sets this when the object is created, to "itl" or the deep-read pipeline
        /// name.
        /// </summary>
        public string ReadMode { get; set; } = "itl";
        public bool HasEndConditionTargets { get; set; }
        /// <summary>
        /// Stays "" unless fetching the corridor XML threw.
        /// </summary>
        public string CorridorXmlError { get; set; } = "";
        public string Note { get; set; } = "";
        public string Recommendation { get; set; } = "";
    }
}
