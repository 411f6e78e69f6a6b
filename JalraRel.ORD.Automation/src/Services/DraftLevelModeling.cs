/*
 * Lists, creates and assigns DGN levels for the active model through DraftContext and the file's
 * level cache. ListLevels and SetActiveLevel work with a preferred level name kept by
 * DraftContext, which the draw tools can use. CreateLevel adds a new level and writes the cache.
 * SetElementsLevel calls SetElementLevel once per id, so both share the same lookup and rewrite
 * path.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;

namespace JalraRel.ORD.Automation.Services
{
    // Level (the MicroStation/ORD layer equivalent) management for ord.draft.
    internal sealed class DraftLevelModeling
    {
        public object ListLevels(bool usedOnly = false)
        {
            DgnModel model = DraftContext.GetActiveModel();
            FileLevelCache cache = DraftContext.GetLevelCache(model);
            List<object> rows = new List<object>();
            // The preferred level is read once per call and compared with each level name below.
            string preferred = DraftContext.GetPreferredLevel();
            foreach (LevelHandle handle in cache.GetHandles())
            {
                // Usage is queried for every level even when usedOnly is false, because usedInFile
                // is always reported.
                bool used = cache.IsLevelUsedInFile(handle.LevelId);
                if (usedOnly && !used)
                {
                    continue;
                }
                rows.Add(new
                {
                    name = handle.Name,
                    levelId = handle.LevelId.ToString(),
                    usedInFile = used,
                    isPreferred = !string.IsNullOrWhiteSpace(preferred) && string.Equals(handle.Name, preferred, StringComparison.OrdinalIgnoreCase)
                });
            }
            return new
            {
                success = true,
                preferredLevel = preferred,
                levels = rows,
                count = rows.Count,
                note = "ORD uses levels (MicroStation terminology), not AutoCAD layers."
            };
        }

        public object SetActiveLevel(string levelName)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                throw new ArgumentException("levelName is required");
            }
            DgnModel model = DraftContext.GetActiveModel();
            // The level must exist, but only the name string is stored. The stored value is the
            // argument as given, not the level's canonical name.
            LevelHandle handle = DraftContext.ResolveLevel(model, levelName);
            if (handle == null)
            {
                throw new InvalidOperationException("Level '" + levelName + "' not found.");
            }
            DraftContext.SetPreferredLevel(levelName);
            return new
            {
                success = true,
                preferredLevel = levelName,
                note = "Preferred level stored for ord.draft draw tools. Also set active in ORD Level Manager if needed."
            };
        }

        public object CreateLevel(string levelName, int? colorIndex = null)
        {
            if (string.IsNullOrWhiteSpace(levelName))
            {
                throw new ArgumentException("levelName is required");
            }

            DgnModel model = DraftContext.GetActiveModel();
            FileLevelCache cache = DraftContext.GetLevelCache(model);
            // Duplicate names are rejected through GetLevelByName before CreateLevel is tried.
            LevelHandle existing = cache.GetLevelByName(levelName);
            if (existing != null)
            {
                throw new InvalidOperationException("Level '" + levelName + "' already exists.");
            }

            EditLevelHandle handle = cache.CreateLevel(levelName);
            if (handle == null)
            {
                throw new InvalidOperationException("Failed to create level '" + levelName + "'.");
            }

            // The colour is set on the edit handle before the cache is written, so it is saved
            // together with the new level.
            if (colorIndex.HasValue)
            {
                LevelDefinitionColor levelColor = new LevelDefinitionColor((uint)colorIndex.Value, model.GetDgnFile());
                handle.SetByLevelColor(levelColor);
            }

            // Write persists the new level; without it the created level is not written out.
            cache.Write();

            // colorIndex is reported as -1 when no colour was given.
            return new
            {
                success = true,
                levelName,
                colorIndex = colorIndex ?? -1
            };
        }

        public object SetElementLevel(string elementId, string levelName)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                throw new ArgumentException("elementId is required");
            }
            if (string.IsNullOrWhiteSpace(levelName))
            {
                throw new ArgumentException("levelName is required");
            }

            DgnModel model = DraftContext.GetActiveModel();
            Element element = DraftContext.FindElementById(model, elementId);
            if (element == null)
            {
                throw new InvalidOperationException("Element '" + elementId + "' not found.");
            }

            // ApplyLevel changes the element in memory, and ReplaceInModel then writes it back
            // over its stored version.
            DraftContext.ApplyLevel(element, model, levelName);
            element.ReplaceInModel(element);
            return new
            {
                success = true,
                elementId,
                levelName
            };
        }

        public object SetElementsLevel(IReadOnlyList<string> elementIds, string levelName)
        {
            if (elementIds == null || elementIds.Count == 0)
            {
                throw new ArgumentException("elementIds required");
            }
            if (string.IsNullOrWhiteSpace(levelName))
            {
                throw new ArgumentException("levelName is required");
            }

            int ok = 0;
            List<object> failed = new List<object>();
            // Each id is handled on its own, so earlier updates stay in the model when a later id
            // fails. A duplicated id is processed twice.
            foreach (string id in elementIds)
            {
                try
                {
                    SetElementLevel(id, levelName);
                    ok++;
                }
                catch (Exception ex)
                {
                    // The exception message is kept per id, so one missing element or level does
                    // not stop the batch.
                    failed.Add(new { elementId = id, error = ex.Message });
                }
            }

            return new
            {
                success = failed.Count == 0,
                levelName,
                updated = ok,
                failedCount = failed.Count,
                failed
            };
        }
    }
}
