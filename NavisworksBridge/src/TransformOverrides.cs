/*
 * Applies and undoes temporary translation overrides on single model items through
 * Document.Models. It also keeps an in-memory record of the offsets applied here, so they can be
 * listed, replaced or reset. SetPreviewOffset validates the request and selects the item. It then
 * either only predicts the moved bounding box or translates the item and records the offset under
 * its instance GUID. ResetTransform clears one item, every recorded preview, or every override in
 * the document. Every response is a JSON string that carries the current record list, and the
 * static dictionary is the state both entry points share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Navisworks.Api;

namespace NavisworksBridge
{
    internal static class TransformOverrides
    {
        /// <summary>
        /// Appended to success notes so callers see that the move is an override and how to undo
        /// it.
        /// </summary>
        private const string PreviewSemanticsNote =
            "Temporary Navisworks Item Tools transform override (NWF only). Does not edit the " +
            "source RVT/DWG. Call reset_transform to restore the published position.";

        /// <summary>
        /// Keyed only by instance GUID, so each item has at most one recorded preview. Records last
        /// for the life of the process, not of a document.
        /// </summary>
        private static readonly Dictionary<Guid, PreviewOffset> PreviewRecords =
            new Dictionary<Guid, PreviewOffset>();

        /// <summary>
        /// One recorded preview: the offset as given in document units, never a running total.
        /// </summary>
        private sealed class PreviewOffset
        {
            public string InstanceId = "";
            public string ItemName;
            public double OffsetX, OffsetY, OffsetZ;
            /// <summary>
            /// Filled from DateTime.UtcNow in "o" format; GetPreviewedOffsets sorts on this string.
            /// </summary>
            public string AppliedAtUtc = "";
        }

        /// <summary>
        /// UTC "o" strings share one fixed-width layout, so an ordinal sort on them puts the oldest
        /// preview first.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<object> GetPreviewedOffsets()
            => PreviewRecords.Values
                .OrderBy(record => record.AppliedAtUtc, StringComparer.Ordinal)
                .Select(record => (object)new
                {
                    instanceId = record.InstanceId,
                    displayName = record.ItemName,
                    offset = new { dx = record.OffsetX, dy = record.OffsetY, dz = record.OffsetZ },
                    appliedAt = record.AppliedAtUtc
                })
                .ToList();

        internal static int PreviewCount => PreviewRecords.Count;

        public static string SetPreviewOffset(JObject arguments)
        {
            var document = DocumentAccess.Active();
            // When no item resolves, the method returns before the selection or any transform is
            // touched.
            var target = SpatialTools.ResolveItem(document, arguments);
            if (target == null)
                return ChangeFail("Provide instanceId or clashGuid (+ optional side 1|2).");

            var offset = arguments["offset"] as JObject;
            if (offset == null)
                return ChangeFail("offset {dx,dy,dz} is required, in the document's active model units — " +
                    "call navisworks.model.get_document_info or read the units field on this response; never assume feet.");

            // Missing axes default to 0, so {"dx":2} means a move of (2, 0, 0).
            double dx = offset["dx"]?.Value<double>() ?? 0, dy = offset["dy"]?.Value<double>() ?? 0, dz = offset["dz"]?.Value<double>() ?? 0;
            // Exact zero comparison; an all-zero offset is refused rather than recorded as a no-op
            // preview.
            if (dx == 0 && dy == 0 && dz == 0)
                return ChangeFail("offset must be non-zero in at least one axis.");

            bool dryRun = arguments["dryRun"]?.Value<bool>() ?? false;
            bool replace = arguments["replace"]?.Value<bool>() ?? false;

            var instanceGuid = target.InstanceGuid;
            // This box is measured now and may already include an earlier preview offset on the
            // same item.
            var bboxBefore = target.BoundingBox();
            var bboxAfter = BoundingBoxMath.Offset(bboxBefore, dx, dy, dz);
            var (unitsEnum, unitsName) = UnitsHelper.GetUnitNames(document);

            var selection = new ModelItemCollection();
            selection.Add(target);
            // The item is selected on every path that gets this far, dry runs included.
            document.CurrentSelection.CopyFrom(selection);

            if (dryRun)
            {
                // A real replace resets first and then applies the full new offset. From the
                // current box, that is a move by the difference: with prior (1,0,0) and new
                // (3,0,0), the expected box shifts by (2,0,0).
                if (replace && PreviewRecords.TryGetValue(instanceGuid, out var prior))
                    bboxAfter = BoundingBoxMath.Offset(bboxBefore, dx - prior.OffsetX, dy - prior.OffsetY, dz - prior.OffsetZ);
                return JsonConvert.SerializeObject(new
                {
                    found = true, applied = false, dryRun = true,
                    instanceId = SpatialTools.ToItemInfo(document, target),
                    offset = new { dx, dy, dz },
                    boundingBoxBefore = BoundingBoxMath.ToPointTuples(bboxBefore),
                    boundingBoxAfterExpected = BoundingBoxMath.ToPointTuples(bboxAfter),
                    documentUnitsEnum = unitsEnum, documentUnits = unitsName,
                    source = "Document.Models.OverridePermanentTransform (dryRun — not applied)",
                    activePermanentTransforms = GetPreviewedOffsets(),
                    note = PreviewSemanticsNote
                });
            }

            // Without replace, a second offset on the same item is refused rather than added to
            // the first.
            if (PreviewRecords.TryGetValue(instanceGuid, out var existing) && !replace)
            {
                return ChangeFail("This item already has an outstanding preview offset of " +
                                  $"({existing.OffsetX}, {existing.OffsetY}, {existing.OffsetZ}) applied at {existing.AppliedAtUtc}. " +
                                  "Call navisworks.clearance.reset_transform for it first, or pass replace:true " +
                                  "to reset and re-apply in one step. Offsets are not accumulated.");
            }

            // A record only reaches here when replace was true. The item is reset first and the
            // box re-measured, so before and expected describe the published position plus the new
            // offset.
            if (existing != null)
            {
                SafeReset(document, target);
                PreviewRecords.Remove(instanceGuid);
                bboxBefore = target.BoundingBox();
                bboxAfter = BoundingBoxMath.Offset(bboxBefore, dx, dy, dz);
            }

            // The record is written only after the transform call returns, so a throwing call
            // leaves no record.
            SafeTransform(document, target, dx, dy, dz);
            PreviewRecords[instanceGuid] = new PreviewOffset
            {
                InstanceId = instanceGuid.ToString(),
                ItemName = target.DisplayName,
                OffsetX = dx,
                OffsetY = dy,
                OffsetZ = dz,
                AppliedAtUtc = DateTime.UtcNow.ToString("o")
            };

            // The reported box is compared with the prediction; a mismatch changes only the note,
            // and the record is kept either way.
            var bboxActual = target.BoundingBox();
            bool boxMatches = BoundingBoxMatches(bboxActual, bboxAfter);

            return JsonConvert.SerializeObject(new
            {
                found = true, applied = true, dryRun = false, wasReplaced = existing != null,
                instanceId = SpatialTools.ToItemInfo(document, target),
                offset = new { dx, dy, dz },
                boundingBoxBeforeReset = BoundingBoxMath.ToPointTuples(bboxBefore),
                boundingBoxAfterExpected = BoundingBoxMath.ToPointTuples(bboxAfter),
                boundingBoxAfterReported = BoundingBoxMath.ToPointTuples(bboxActual),
                boundingBoxMatchesExpected = boxMatches,
                documentUnitsEnum = unitsEnum, documentUnits = unitsName,
                source = "Document.Models.OverridePermanentTransform",
                activePermanentTransforms = GetPreviewedOffsets(),
                note = boxMatches
                    ? PreviewSemanticsNote + " navisworks.model.publish_nwd is blocked until this is reset."
                    : "The transform was applied but the item's bounding box did not move to the expected " +
                      "position — measurements taken now may still describe the published location. " +
                      PreviewSemanticsNote
            });
        }

        public static string ResetTransform(JObject arguments)
        {
            var document = DocumentAccess.Active();
            // resetAll is checked first, then resetPreviewed, then a single resolved item; at most
            // one of these paths runs.
            bool resetAll = arguments["resetAll"]?.Value<bool>() ?? false;
            bool resetPreviewed = arguments["resetPreviewed"]?.Value<bool>() ?? false;
            var (unitsEnum, unitsName) = UnitsHelper.GetUnitNames(document);

            if (resetAll)
            {
                // Clears every override in the document, including ones never recorded here. The
                // cleared count covers recorded previews only.
                document.Models.ResetAllPermanentTransforms();
                int cleared = PreviewRecords.Count;
                PreviewRecords.Clear();
                RequestRedraw();
                return JsonConvert.SerializeObject(new
                {
                    applied = true,
                    resetAll = true,
                    previewTransformsCleared = cleared,
                    documentUnitsEnum = unitsEnum, documentUnits = unitsName,
                    source = "Document.Models.ResetAllPermanentTransforms",
                    activePermanentTransforms = GetPreviewedOffsets(),
                    note = "Every Item Tools transform override in the document was restored to the " +
                           "published model position — including any the user made by hand, not just " +
                           "previews from this session. Source RVT/DWG was not edited."
                });
            }

            if (resetPreviewed)
            {
                var resetAndForget = new List<object>();
                var notFound = new List<string>();
                // Iterates a copy because entries are removed from the dictionary inside the loop.
                foreach (var record in PreviewRecords.Values.ToList())
                {
                    var item = ModelItemLookup.FindItemById(document, record.InstanceId);
                    // Records whose item cannot be found stay in the dictionary, so they remain
                    // listed and are retried on the next call.
                    if (item == null) { notFound.Add(record.InstanceId); continue; }
                    SafeReset(document, item);
                    resetAndForget.Add(new { instanceId = record.InstanceId, displayName = record.ItemName,
                                             offset = new { dx = record.OffsetX, dy = record.OffsetY, dz = record.OffsetZ } });
                    // The key is rebuilt from the stored string, which was produced by
                    // instanceGuid.ToString(), so it matches the original key.
                    PreviewRecords.Remove(new Guid(record.InstanceId));
                }
                return JsonConvert.SerializeObject(new
                {
                    applied = notFound.Count == 0, resetPreviewed = true,
                    cleared = resetAndForget.Count, clearedItems = resetAndForget, stillNotFound = notFound,
                    documentUnitsEnum = unitsEnum, documentUnits = unitsName,
                    source = "Document.Models.ResetPermanentTransform",
                    activePermanentTransforms = GetPreviewedOffsets(),
                    note = notFound.Count == 0
                        ? "Every preview_move from this session was restored to the published position. " +
                          "Source RVT/DWG was not edited."
                        : "Some previewed items could not be found in the open document; use resetAll to clear every transform override."
                });
            }

            var item0 = SpatialTools.ResolveItem(document, arguments);
            if (item0 == null)
                return ChangeFail("Provide instanceId or clashGuid (+ optional side 1|2), or set " +
                    "resetPreviewed: true (this session's previews) or resetAll: true (every override in the document).");

            var selection = new ModelItemCollection();
            selection.Add(item0);
            document.CurrentSelection.CopyFrom(selection);

            var bboxBefore = item0.BoundingBox();
            // Reset runs even when the item has no record here; Remove is then a no-op.
            SafeReset(document, item0);
            PreviewRecords.Remove(item0.InstanceGuid);
            var bboxAfter = item0.BoundingBox();

            return JsonConvert.SerializeObject(new
            {
                applied = true, resetAll = false,
                instanceId = SpatialTools.ToItemInfo(document, item0),
                boundingBoxBeforeReset = BoundingBoxMath.ToPointTuples(bboxBefore),
                boundingBoxAfter = BoundingBoxMath.ToPointTuples(bboxAfter),
                documentUnitsEnum = unitsEnum, documentUnits = unitsName,
                source = "Document.Models.ResetPermanentTransform",
                activePermanentTransforms = GetPreviewedOffsets(),
                note = "Item Tools transform override reset for this item. Source RVT/DWG was not edited."
            });
        }

        /// <summary>
        /// True when each of the six min/max coordinates differs by less than 1e-6 in document
        /// units.
        /// </summary>
        private static bool BoundingBoxMatches(BoundingBox3D actual, BoundingBox3D expected)
            => Math.Abs(actual.Min.X - expected.Min.X) < 1e-6 && Math.Abs(actual.Min.Y - expected.Min.Y) < 1e-6 && Math.Abs(actual.Min.Z - expected.Min.Z) < 1e-6 &&
               Math.Abs(actual.Max.X - expected.Max.X) < 1e-6 && Math.Abs(actual.Max.Y - expected.Max.Y) < 1e-6 && Math.Abs(actual.Max.Z - expected.Max.Z) < 1e-6;

        private static void SafeTransform(Document document, ModelItem item, double dx, double dy, double dz)
        {
            var items = new ModelItemCollection { item };
            var translation = Transform3D.CreateTranslation(new Vector3D(dx, dy, dz));
            document.Models.OverridePermanentTransform(items, translation, true);
            RequestRedraw();
        }

        private static void SafeReset(Document document, ModelItem item)
        {
            var items = new ModelItemCollection { item };
            document.Models.ResetPermanentTransform(items);
            RequestRedraw();
        }

        private static void RequestRedraw()
        {
            // Uses the application's active document rather than the one passed to the caller;
            // with no active view, nothing is redrawn.
            var view = Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView;
            view?.RequestDelayedRedraw(ViewRedrawRequests.All);
        }

        /// <summary>
        /// Failure shape: found=false, the message, and the current record list so callers can see
        /// outstanding previews.
        /// </summary>
        private static string ChangeFail(string error)
            => JsonConvert.SerializeObject(new { found = false, error,
                                                 activePermanentTransforms = GetPreviewedOffsets() });
    }
}
