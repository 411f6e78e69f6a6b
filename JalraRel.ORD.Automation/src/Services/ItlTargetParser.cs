/*
 * Finds corridor targets in a template library file. It reads the file's text, optionally cuts it
 * down to the region around a template name, and passes the result to
 * CorridorTargetReader.ParseTargetsFromText. FindBestLibraryPath chooses which library to read by
 * scoring every library that TemplateLibraryCatalog discovers against the same template hint.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalraRel.ORD.Automation.Services
{
    internal static class ItlTargetParser
    {
        /// <summary>
        /// A blank or missing path, an unreadable file or blank contents all yield an empty list
        /// rather than an error.
        /// </summary>
        public static IReadOnlyList<object> ParseTemplateTargets(string itlPath, string? templateHint)
        {
            if (string.IsNullOrWhiteSpace(itlPath) || !File.Exists(itlPath))
            {
                return Array.Empty<object>();
            }

            string text;
            try
            {
                text = File.ReadAllText(itlPath);
            }
            catch
            {
                return Array.Empty<object>();
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<object>();
            }

            var section = NarrowToTemplateSection(text, templateHint);
            var targets = CorridorTargetReader.ParseTargetsFromText(
                section,
                source: "itl-file",
                libraryPath: itlPath,
                templateHint: templateHint);
            return targets;
        }

        public static string? FindBestLibraryPath(OrdSession session, string? templateHint)
        {
            if (string.IsNullOrWhiteSpace(templateHint))
            {
                return null;
            }

            string? best = null;
            var bestScore = 0;
            foreach (var lib in TemplateLibraryCatalog.DiscoverLibraries(session, true))
            {
                var score = 0;
                // Scores add up: a file name hit is worth 30, a path hit 20 and a text hit 50. A
                // library found only by its contents scores 50, while one matching by name, path
                // and contents scores 100.
                if (lib.FileName.IndexOf(templateHint!, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 30;
                }
                if (lib.Path.IndexOf(templateHint!, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    score += 20;
                }

                try
                {
                    var text = File.ReadAllText(lib.Path);
                    if (text.IndexOf(templateHint!, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score += 50;
                    }
                }
                catch
                {
                }

                // The strict comparison keeps the first library on ties. The threshold of 20 below
                // means any single hit is enough.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = lib.Path;
                }
            }

            return bestScore >= 20 ? best : null;
        }

        private static string NarrowToTemplateSection(string itlText, string? templateHint)
        {
            if (string.IsNullOrWhiteSpace(templateHint))
            {
                return itlText;
            }

            var idx = itlText.IndexOf(templateHint!, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
            {
                return itlText;
            }

            // The window starts up to 4000 characters before the first hint match and holds at
            // most 12000 characters. With a match at 10000 in a 30000-character text it covers
            // 6000 to 17999; a match at 2500 starts the window at 0.
            var start = Math.Max(0, idx - 4000);
            var length = Math.Min(itlText.Length - start, 12000);
            return itlText.Substring(start, length);
        }
    }
}
