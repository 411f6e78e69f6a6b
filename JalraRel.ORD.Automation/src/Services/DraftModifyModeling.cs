/*
 * Deletes and moves drawing elements in the active DGN model by id, and hands level changes to
 * DraftLevelModeling. Erase and move follow the same pattern. Each validates the id list, resolves
 * the active model once, then handles each id in its own try block, so a bad id becomes an entry
 * in the errors list instead of aborting the batch. Move converts master-unit deltas to storage
 * units, rebuilds each line or linestring at the shifted points and replaces the original in
 * place. Results are anonymous objects with counts and per-id errors.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.TerrainModelNET;

namespace JalraRel.ORD.Automation.Services
{
    internal sealed class DraftModifyModeling
    {
        /// <summary>
        /// Level assignment lives in a separate DraftLevelModeling instance; this class only passes
        /// the two level calls on to it.
        /// </summary>
        private readonly DraftLevelModeling _levels = new DraftLevelModeling();

        public object EraseElements(IReadOnlyList<string> elementIds)
        {
            // A null or empty list is a caller error and throws before the model is touched,
            // unlike per-id failures, which are collected.
            if (elementIds == null || elementIds.Count == 0)
            {
                throw new System.ArgumentException("elementIds required");
            }

            DgnModel model = DraftContext.GetActiveModel();
            int deleted = 0;
            var errors = new List<object>();
            // Each id is looked up and deleted on its own. A missing element or a failed delete is
            // recorded with its message and the loop goes on to the next id, so earlier deletions
            // stay in effect.
            foreach (string elementId in elementIds)
            {
                try
                {
                    Element element = DraftContext.FindElementById(model, elementId);
                    if (element == null)
                    {
                        throw new System.InvalidOperationException("Element not found.");
                    }

                    element.DeleteFromModel();
                    deleted++;
                }
                catch (System.Exception ex)
                {
                    errors.Add(new { elementId = elementId, error = ex.Message });
                }
            }

            // success is true only when every id was deleted; deletedCount plus errorCount always
            // equals the number of ids given.
            return new { success = errors.Count == 0, deletedCount = deleted, errorCount = errors.Count, errors = errors };
        }

        public object MoveElements(
            IReadOnlyList<string> elementIds,
            double deltaX,
            double deltaY,
            double deltaZ = 0.0)
        {
            if (elementIds == null || elementIds.Count == 0)
            {
                throw new System.ArgumentException("elementIds required");
            }

            DgnModel model = DraftContext.GetActiveModel();
            ModelInfo info = ((DgnModelRef)model).GetModelInfo();
            // Deltas arrive in master units and element coordinates are in storage units (UORs),
            // so each delta is scaled by the model's UOR-per-master factor. For example, deltaX
            // 2.5 with 1000 UOR per master gives dx 2500.
            double uorPerMaster = info.UorPerMaster;
            // A zero or negative factor falls back to 1.0, so the deltas are applied unscaled
            // instead of collapsing to zero or flipping direction.
            if (uorPerMaster <= 0.0)
            {
                uorPerMaster = 1.0;
            }

            double dx = deltaX * uorPerMaster;
            double dy = deltaY * uorPerMaster;
            double dz = deltaZ * uorPerMaster;
            int moved = 0;
            var errors = new List<object>();

            foreach (string elementId in elementIds)
            {
                try
                {
                    Element element = DraftContext.FindElementById(model, elementId);
                    if (element == null)
                    {
                        throw new System.InvalidOperationException("Element not found.");
                    }

                    if (element is LineStringElement || element is LineElement)
                    {
                        // Every vertex read from the element is shifted by the same scaled offset,
                        // so the shape keeps its form and only its position changes.
                        DPoint3d[] points = DraftContext.ReadElementPoints(model, element)
                            .Select(p => new DPoint3d(p.X + dx, p.Y + dy, p.Z + dz))
                            .ToArray();
                        // A shape with fewer than two points can't be rebuilt, so it is rejected
                        // before anything is replaced.
                        if (points.Length < 2)
                        {
                            throw new System.InvalidOperationException("Element geometry not supported for move.");
                        }

                        // The replacement has to be put back on the same level as the original.
                        string levelName = DraftContext.ResolveLevelName(model, element.LevelId);
                        Element replacement;
                        // Two points give a plain line and three or more give a linestring, so a
                        // two-vertex linestring comes back as a line element. The original is the
                        // template, so its color, weight and style carry over.
                        if (points.Length == 2)
                        {
                            replacement = new LineElement(model, element, new DSegment3d(points[0], points[1]));
                        }
                        else
                        {
                            replacement = new LineStringElement(model, element, points);
                        }

                        DraftContext.ApplyLevel(replacement, model, levelName);
                        // The replacement takes the original's place and id in one step, so a
                        // failure above leaves the original untouched and callers keep its id.
                        replacement.ReplaceInModel(element);
                        moved++;
                    }
                    else
                    {
                        // Any other element type is reported as an error for its id, and that
                        // element is left unchanged.
                        throw new System.InvalidOperationException(
                            "Only line and linestring elements can be moved currently.");
                    }
                }
                catch (System.Exception ex)
                {
                    errors.Add(new { elementId = elementId, error = ex.Message });
                }
            }

            // Echoes the requested deltas in master units, not the scaled values; movedCount plus
            // errorCount equals the number of ids.
            return new
            {
                success = errors.Count == 0,
                movedCount = moved,
                deltaX = deltaX,
                deltaY = deltaY,
                deltaZ = deltaZ,
                errorCount = errors.Count,
                errors = errors,
                detail = "Move recreates line/linestring geometry. Text and other types: move manually in ORD for now."
            };
        }

        /// <summary>
        /// Single-id and batch level changes are handled entirely by DraftLevelModeling, and its
        /// results are returned as they are.
        /// </summary>
        public object SetElementLevel(string elementId, string levelName)
        {
            return _levels.SetElementLevel(elementId, levelName);
        }

        public object SetElementsLevel(IReadOnlyList<string> elementIds, string levelName)
        {
            return _levels.SetElementsLevel(elementIds, levelName);
        }
    }
}
