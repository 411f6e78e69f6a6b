/*
 * Reads end-condition targets for a corridor and each of its template drops, and returns them as
 * anonymous-object rows with a summary note and recommendation. ReadCorridorTargets can fetch the
 * corridor XML first when a deep read is requested. It then passes every template drop to
 * ReadSingleDrop. ReadSingleDrop collects library paths from that XML and from the session
 * catalog, parses ITL targets from each path, and can fall back to the drop's live template XML.
 * Drop rows are anonymous objects, so their per-drop target counts are summed back by reflection
 * on a targetCount property. SDK failures are caught and turned into error rows, empty strings or
 * zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK.Edit;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Bounded corridor inspection for MCP — does not enumerate Parent sets or alignment lateral refs.
    /// </summary>
    internal static class CorridorSafeReader
    {
        /// <summary>
        /// A deep read adds the corridor XML step and the live-drop fallback. Without it
        /// corridorXml stays null, so each drop gets library paths only from the session catalog.
        /// </summary>
        public static CorridorTargetReadResult ReadCorridorTargets(Corridor corridor, OrdSession session, bool deepRead = false)
        {
            var result = new CorridorTargetReadResult
            {
                ReadMode = deepRead ? "corridor-xml+itl+live-drop" : "itl"
            };

            // This one fragment is shared by every drop, and each drop reads its TemplateLibrary
            // paths from it.
            string corridorXml = null;
            if (deepRead)
            {
                result.ReadPipeline.Add("corridor-xml");
                try
                {
                    corridorXml = SafeCorridor.GetXmlFragment(corridor);
                    result.CorridorXmlLength = corridorXml?.Length ?? 0;
                    result.CorridorXmlAvailable = !string.IsNullOrWhiteSpace(corridorXml);
                    // Only a non-blank fragment is parsed. An exception in this block leaves
                    // CorridorXmlAvailable false and CorridorLevelTargets empty, with the message
                    // kept in CorridorXmlError.
                    if (result.CorridorXmlAvailable)
                        result.CorridorLevelTargets.AddRange(CorridorTargetReader.ReadCorridorXmlFragment(corridor));
                }
                catch (Exception ex)
                {
                    result.CorridorXmlError = ex.Message;
                }
            }

            // If enumeration throws partway, rows already added are kept and one error row with
            // dropIndex -1 is appended after them.
            var dropIndex = 0;
            try
            {
                foreach (TemplateDrop drop in corridor.TemplateDrops)
                {
                    // The last argument is true for any non-empty corridor-level list, including
                    // one holding only an error row. When it is true, ReadSingleDrop skips the
                    // live-drop fallback.
                    result.TemplateDrops.Add(ReadSingleDrop(drop, session, dropIndex, deepRead, corridorXml, result.CorridorLevelTargets.Count > 0));
                    dropIndex++;
                }
            }
            catch (Exception ex)
            {
                result.TemplateDrops.Add(new { dropIndex = -1, error = "TemplateDrops unavailable: " + ex.Message });
            }

            // DropCount includes the -1 error row when enumeration failed.
            result.DropCount = result.TemplateDrops.Count;
            var dropTargetCount = 0;
            foreach (object dropObj in result.TemplateDrops)
            {
                // Rows are anonymous types, so targetCount is found by reflection, and error rows
                // lack it and add nothing. For example, drops with counts 2 and 0 plus an error
                // row give 2.
                var countProp = dropObj?.GetType().GetProperty("targetCount");
                if (countProp?.GetValue(dropObj) is int n)
                    dropTargetCount += n;
            }

            // CountTargets ignores corridor-level error rows, so an XML read error alone does not
            // make this true.
            result.HasEndConditionTargets =
                CorridorTargetReader.CountTargets(result.CorridorLevelTargets) > 0 ||
                dropTargetCount > 0;

            // Both builders branch on HasEndConditionTargets, so they must run after it is set.
            result.Note = BuildNote(result, deepRead);
            result.Recommendation = BuildRecommendation(result, deepRead);

            return result;
        }

        public static IReadOnlyList<object> ReadTemplateDrops(Corridor corridor, OrdSession session, bool includeTargets, bool deepRead = false)
        {
            // Without targets, each drop yields only name and station fields, and no library
            // lookup or XML parsing happens.
            if (!includeTargets)
            {
                var rows = new List<object>();
                var i = 0;
                try
                {
                    foreach (TemplateDrop drop in corridor.TemplateDrops)
                    {
                        rows.Add(new
                        {
                            dropIndex = i,
                            description = SafeString(() => drop.Description),
                            dropName = SafeString(() => drop.Name),
                            startDistance = SafeDouble(() => drop.StartDistance),
                            endDistance = SafeDouble(() => drop.EndDistance),
                            interval = SafeDouble(() => drop.Interval)
                        });
                        i++;
                    }
                }
                catch (Exception ex)
                {
                    rows.Add(new { dropIndex = -1, error = ex.Message });
                }
                return rows;
            }

            // With targets the full read runs, but only its drop rows are returned; the
            // corridor-level targets, note and recommendation are discarded.
            return ReadCorridorTargets(corridor, session, deepRead).TemplateDrops;
        }

        private static object ReadSingleDrop(TemplateDrop drop, OrdSession session, int dropIndex, bool deepRead, string corridorXml, bool corridorLevelHasTargets)
        {
            var description = SafeString(() => drop.Description);
            var dropName = SafeString(() => drop.Name);
            // A non-blank Description wins over Name, and the template name below is the last
            // fallback.
            var resolved = !string.IsNullOrWhiteSpace(description) ? description : dropName;
            var lateralEdited = SafeCorridor.GetTemplateEdited(drop);

            string template = null;
            try
            {
                // template stays null if GetTemplate throws and becomes "" when it returns null;
                // either way it is still passed to the catalog lookup below.
                template = drop.GetTemplate()?.Name ?? "";
                if (string.IsNullOrWhiteSpace(resolved))
                    resolved = template;
            }
            catch { /* template unavailable on some drops */ }

            var librarySearchPaths = new List<string>();
            if (!string.IsNullOrWhiteSpace(corridorXml))
            {
                // Duplicates are skipped case-insensitively, so paths differing only in letter
                // case are parsed once.
                foreach (var p in CorridorTargetReader.ExtractTemplateLibraryPaths(corridorXml))
                {
                    if (!librarySearchPaths.Any(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                        librarySearchPaths.Add(p);
                }
            }

            // The template name is tried only when the resolved name finds nothing. The catalog
            // path goes after the XML paths and is skipped if it is already among them.
            var libFromCatalog = ItlTargetParser.FindBestLibraryPath(session, resolved)
                ?? ItlTargetParser.FindBestLibraryPath(session, template);
            if (!string.IsNullOrWhiteSpace(libFromCatalog) &&
                !librarySearchPaths.Any(x => string.Equals(x, libFromCatalog, StringComparison.OrdinalIgnoreCase)))
            {
                librarySearchPaths.Add(libFromCatalog);
            }

            var targetRows = new List<object>();
            var readMethods = new List<string>();

            // Every path is parsed with the same resolved name and rows from all paths accumulate,
            // so a target found in two libraries appears twice.
            foreach (var libPath in librarySearchPaths)
            {
                var fromItl = ItlTargetParser.ParseTemplateTargets(libPath, resolved);
                if (fromItl.Count > 0)
                {
                    targetRows.AddRange(fromItl);
                    // readMethods names each source at most once.
                    if (!readMethods.Contains("itl-file"))
                        readMethods.Add("itl-file");
                }
            }

            // The live template is read only on a deep read, and only when no library gave rows
            // and the corridor XML list is empty.
            if (deepRead && targetRows.Count == 0 && !corridorLevelHasTargets)
            {
                var liveXml = CorridorTargetReader.ReadLiveDropTemplateXml(drop);
                if (liveXml.Count > 0)
                {
                    targetRows.AddRange(liveXml);
                    readMethods.Add("live-drop-template-xml");
                }
            }

            // diagnostics stays "" whenever any target row was found.
            var diagnostics = "";
            if (targetRows.Count == 0 && deepRead)
            {
                diagnostics = lateralEdited
                    ? "Drop marked edited but no targets parsed — Process Corridor in ORD and retry."
                    : "No targets in corridor XML or drop template — Process Corridor in ORD, then deepRead again.";
            }
            else if (targetRows.Count == 0)
            {
                diagnostics = corridorLevelHasTargets
                    ? "See corridorLevelTargets from corridor XML."
                    : "No ITL targets for this drop hint — use deepRead:true for UI-assigned targets.";
            }

            return new
            {
                dropIndex,
                description,
                dropName,
                resolvedDropName = resolved,
                template,
                lateralEdited,
                librarySearchPaths,
                startDistance = SafeDouble(() => drop.StartDistance),
                endDistance = SafeDouble(() => drop.EndDistance),
                interval = SafeDouble(() => drop.Interval),
                targets = targetRows,
                targetCount = CorridorTargetReader.CountTargets(targetRows),
                readMethods,
                deepRead,
                diagnostics
            };
        }

        /// <summary>
        /// Checks run in order: targets found, then shallow read, then missing corridor XML, then a
        /// deep read that found nothing.
        /// </summary>
        private static string BuildNote(CorridorTargetReadResult result, bool deepRead)
        {
            if (result.HasEndConditionTargets)
            {
                // Any corridor-level row picks this message, even when the counted targets came
                // only from drops.
                if (result.CorridorLevelTargets.Count > 0)
                    return "UI-assigned targets read from Corridor.XmlFragment and/or drop template XML.";
                return "Targets found from ITL library and/or live drop template.";
            }

            if (!deepRead)
                return "No ITL targets matched. UI-assigned targets require deepRead:true (after Process Corridor in ORD).";

            if (!result.CorridorXmlAvailable)
                return "Corridor.XmlFragment empty — Process Corridor in ORD, verify baseline/ITL, restart MCP, retry deepRead.";

            return "Deep read completed but no TargetName attributes found. Process Corridor in ORD or rebuild corridor.";
        }

        private static string BuildRecommendation(CorridorTargetReadResult result, bool deepRead)
        {
            // An empty recommendation means targets were found.
            if (result.HasEndConditionTargets)
                return "";

            var steps = new List<string>
            {
                "OpenRoads Modeling → Corridors",
                "Right-click corridor → Process Corridor",
                "Verify baseline alignment and template library in Corridor Properties",
                "ELSALIN STOP → ELSALIN START"
            };
            if (!deepRead)
                steps.Add("Call ord.get_corridor_targets with deepRead:true");
            else
                steps.Add("If still empty, rebuild corridor from alignment in ORD UI");

            // The steps are joined into one arrow-separated line so the result carries a single
            // string.
            return string.Join(" → ", steps);
        }

        private static string SafeString(Func<string> getter)
        {
            // A null value and a thrown exception both give "", so callers cannot tell a blank
            // value from a failed read.
            try { return getter() ?? ""; }
            catch { return ""; }
        }

        private static double SafeDouble(Func<double> getter)
        {
            // The value is rounded to 4 places, e.g. 123.456789 becomes 123.4568. A failure gives
            // 0, which looks the same as a real zero station.
            try { return Math.Round(getter(), 4); }
            catch { return 0; }
        }
    }
}
