/*
 * Answers JSON requests about the active Navisworks document: item and clash lookups, bounding-box
 * screening of where an item would land, and selecting or zooming to clash items. Each public
 * method takes a JObject of parameters, resolves a model item by instanceId or a clash by
 * clashGuid, and returns a serialized anonymous object whose ok flag reports the outcome, with
 * lookup and validation failures returned as ok=false plus an error message. The three screening
 * methods build a scan box and then share ScanIntersections, which walks model items and collects
 * bounding-box hits up to a scan cap and a result cap. Most responses carry unit names because all
 * distances are read and written in document units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    internal static class SpatialTools
    {
        /// <summary>
        /// Looks up the item only by instanceId, and clashGuid is not consulted here. The origin
        /// comes from the model that owns the item, and the box is returned as point tuples.
        /// </summary>
        public static string GetItemInfo(JObject p)
        {
            var doc = DocumentAccess.Active();
            var item = FindItem(doc, p);
            if (item == null)
            {
                return JsonConvert.SerializeObject(new { ok = false, error = "Item not found." });
            }
            var bbox = item.BoundingBox();
            var origin = ItemJsonSerializer.GetModelSource(ModelItemLookup.FindOwningModel(doc, item));
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                instanceId = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                hasGeometry = item.HasGeometry,
                origin,
                bbox = BoundingBoxMath.ToPointTuples(bbox),
                units = unitsName,
                normalizedUnit = unitsNorm
            });
        }

        /// <summary>
        /// The clash and its owning test come from one search, so the tolerance and test name
        /// always belong to the test that holds this result.
        /// </summary>
        public static string GetClashResultInfo(JObject p)
        {
            var doc = DocumentAccess.Active();
            if (!TryFindClash(doc, p["clashGuid"]?.ToString(), out var clash, out var test))
            {
                return JsonConvert.SerializeObject(new { ok = false, error = "Clash result not found." });
            }
            var distance = clash.Distance;
            // Clearance is the size of a negative distance and zero otherwise. A distance of -0.25
            // gives clearance 0.25, and with a tolerance of 0.01 requiredFixWithTolerance is 0.26.
            // A distance of 0.1 gives clearance 0, and the required fix with tolerance is then the
            // tolerance alone.
            var clearance = distance < 0 ? -distance : 0d;
            var tolerance = test.Tolerance;
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                clashGuid = clash.Guid.ToString(),
                displayName = clash.DisplayName,
                status = clash.Status.ToString(),
                distance = clash.Distance,
                clearance,
                testName = test.DisplayName,
                testGuid = test.Guid.ToString(),
                tolerance,
                requiredFix = clearance,
                requiredFixWithTolerance = clearance + tolerance,
                units = unitsName,
                normalizedUnit = unitsNorm,
                center = BoundingBoxMath.ToPointTuple(clash.Center),
                compositeItem1 = ToItemInfo(doc, clash.CompositeItem1),
                compositeItem2 = ToItemInfo(doc, clash.CompositeItem2)
            });
        }

        // ------------------------------------------------------------------
        // Federated Discovery (intersection scan, plugin BBox + scan caps)
        // ------------------------------------------------------------------

        public static string GetDropScreening(JObject p)
        {
            var doc = DocumentAccess.Active();
            // The item comes from instanceId first and otherwise from one side of a clash; see
            // ResolveItem for the default side.
            var item = ResolveItem(doc, p);
            if (item == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    error = "Provide instanceId or clashGuid (+ optional side 1|2)."
                });
            }
            // A missing dropDistance defaults to 0, so it fails the positive check below in the
            // same way as an explicit zero or negative value.
            var dropDistance = p["dropDistance"]?.Value<double>() ?? 0d;
            if (dropDistance <= 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    error = "dropDistance must be > 0, in the document's active model units — call " +
                        "navisworks.model.get_document_info or read the units field on this response; " +
                        "never assume feet."
                });
            }
            // Defaults are at most 25 hits, at most 25000 items visited, and an XY margin of 0.5
            // document units.
            var maxCandidates = p["maxCandidates"]?.Value<int>() ?? 25;
            var maxScan = p["maxScan"]?.Value<int>() ?? 25000;
            var xyMargin = p["xyMargin"]?.Value<double>() ?? 0.5;

            var sourceBbox = item.BoundingBox();
            // The source box is passed with the negated distance, so a drop of 3 is requested as a
            // Z offset of -3. The result is then widened by the margin in X and Y only.
            var projected = BoundingBoxMath.OffsetAlongZ(sourceBbox, -dropDistance);
            var scanBbox = BoundingBoxMath.InflateXY(projected, xyMargin);
            // Passing the source GUID lets the scan skip the item and its descendants.
            var selfGuid = item.InstanceGuid;
            var candidates = ScanIntersections(doc, scanBbox, selfGuid, maxScan, maxCandidates);
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);

            return JsonConvert.SerializeObject(new
            {
                ok = true,
                source = ToItemInfo(doc, item),
                dropDistance,
                direction = "down (-Z)",
                sourceBbox = BoundingBoxMath.ToPointTuples(sourceBbox),
                projectedBbox = BoundingBoxMath.ToPointTuples(projected),
                scanBbox = BoundingBoxMath.ToPointTuples(scanBbox),
                candidatesCount = candidates.Count,
                candidates,
                units = unitsName,
                normalizedUnit = unitsNorm,
                notes = "BBox intersection screening in federated Navisworks model. " +
                    "Confirm with clash re-run after source-model edit."
            });
        }

        /// <summary>
        /// Screens a proposed move by an arbitrary {dx,dy,dz}. The source box is offset, inflated
        /// by margin through InflateUniform rather than the XY-only inflate used for drops, and
        /// then scanned. Both noOverlaps and the notes text depend on whether any candidate was
        /// found.
        /// </summary>
        public static string GetOffsetScreening(JObject p)
        {
            var doc = DocumentAccess.Active();
            var item = ResolveItem(doc, p);
            if (item == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    error = "Provide instanceId or clashGuid (+ optional side 1|2)."
                });
            }
            // The offset must be a JSON object, so a number or an array here is treated as
            // missing.
            var offset = p["offset"] as JObject;
            if (offset == null)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    error = "offset {dx,dy,dz} is required, in the document's active model units — " +
                        "call navisworks.model.get_document_info or read the units field on this " +
                        "response; never assume feet."
                });
            }
            // Missing axes default to 0, so {dz:-2} alone is a valid downward move of 2. An offset
            // of zero on all three axes is rejected because it would screen the item at its
            // current position.
            double dx = offset["dx"]?.Value<double>() ?? 0;
            double dy = offset["dy"]?.Value<double>() ?? 0;
            double dz = offset["dz"]?.Value<double>() ?? 0;
            if (dx == 0d && dy == 0d && dz == 0d)
            {
                return JsonConvert.SerializeObject(new
                {
                    ok = false,
                    error = "offset must be non-zero in at least one axis."
                });
            }
            var maxCandidates = p["maxCandidates"]?.Value<int>() ?? 25;
            var maxScan = p["maxScan"]?.Value<int>() ?? 25000;
            var margin = p["margin"]?.Value<double>() ?? 0.5;

            var sourceBbox = item.BoundingBox();
            var projected = BoundingBoxMath.Offset(sourceBbox, dx, dy, dz);
            var scanBbox = BoundingBoxMath.InflateUniform(projected, margin);
            var selfGuid = item.InstanceGuid;
            var candidates = ScanIntersections(doc, scanBbox, selfGuid, maxScan, maxCandidates);
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);

            return JsonConvert.SerializeObject(new
            {
                ok = true,
                source = ToItemInfo(doc, item),
                offset = new { dx, dy, dz },
                sourceBbox = BoundingBoxMath.ToPointTuples(sourceBbox),
                projectedBbox = BoundingBoxMath.ToPointTuples(projected),
                scanBbox = BoundingBoxMath.ToPointTuples(scanBbox),
                candidatesCount = candidates.Count,
                candidates,
                noOverlaps = candidates.Count == 0,
                units = unitsName,
                normalizedUnit = unitsNorm,
                notes = candidates.Count == 0
                    ? "No bounding-box overlaps found at the proposed position. " +
                      "Apply the fix, then confirm with navisworks.clash.reverify."
                    : "Proposed position would overlap other items — see candidates. " +
                      "Consider a different offset before applying this fix in the source model."
            });
        }

        /// <summary>
        /// Unlike the other screenings, only instanceId is used here. When it is missing or not
        /// found, the method falls back to an explicit x,y,z point, and clashGuid is ignored.
        /// </summary>
        public static string GetPositionScreening(JObject p)
        {
            var doc = DocumentAccess.Active();
            var item = FindItem(doc, p);
            BoundingBox3D scanBbox;
            int maxCandidates, maxScan;
            Guid selfGuid;

            if (item != null)
            {
                var sourceBbox = item.BoundingBox();
                // The scan box hangs below the item, running from Min.Z - depth up to the item's
                // own bottom at Min.Z. For a box with Z 10..12 and no depth given, depth is 2 + 5
                // = 7, so the scan covers Z 3..10, widened by xyMargin in X and Y.
                var depth = p["depth"]?.Value<double>() ?? (sourceBbox.Max.Z - sourceBbox.Min.Z + 5.0);
                var xyMargin = p["xyMargin"]?.Value<double>() ?? 0.5;
                var dropBottom = new Point3D(
                    sourceBbox.Min.X - xyMargin,
                    sourceBbox.Min.Y - xyMargin,
                    sourceBbox.Min.Z - depth);
                var dropTop = new Point3D(
                    sourceBbox.Max.X + xyMargin,
                    sourceBbox.Max.Y + xyMargin,
                    sourceBbox.Min.Z);
                scanBbox = new BoundingBox3D(dropBottom, dropTop);
            }
            else
            {
                // All three coordinates are required, and if any one is missing an error is
                // returned before a box is built.
                var x = p["x"]?.Value<double>();
                var y = p["y"]?.Value<double>();
                var z = p["z"]?.Value<double>();
                if (!x.HasValue || !y.HasValue || !z.HasValue)
                {
                    return JsonConvert.SerializeObject(new { ok = false, error = "Provide instanceId or x,y,z." });
                }
                var radius = p["radius"]?.Value<double>() ?? 2.0;
                var depth = p["depth"]?.Value<double>() ?? 10.0;
                // The point is the top centre of the box. With x=0, y=0, z=5 and the default
                // radius 2 and depth 10, min is (-2,-2,-5) and max is (2,2,5).
                var min = new Point3D(x.Value - radius, y.Value - radius, z.Value - depth);
                var max = new Point3D(x.Value + radius, y.Value + radius, z.Value);
                scanBbox = new BoundingBox3D(min, max);
            }

            maxCandidates = p["maxCandidates"]?.Value<int>() ?? 25;
            maxScan = p["maxScan"]?.Value<int>() ?? 25000;
            // Guid.Empty is used when there is no source item, so no candidate is excluded as
            // "self".
            selfGuid = item?.InstanceGuid ?? Guid.Empty;
            var hits = ScanIntersections(doc, scanBbox, selfGuid, maxScan, maxCandidates);
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                scanBbox = BoundingBoxMath.ToPointTuples(scanBbox),
                hitCount = hits.Count,
                hits,
                units = unitsName,
                normalizedUnit = unitsNorm
            });
        }

        // ------------------------------------------------------------------
        // Clash-to-Selection Bridge
        // ------------------------------------------------------------------

        public static string SelectClashItems(JObject p)
        {
            var doc = DocumentAccess.Active();
            if (!TryFindClash(doc, p["clashGuid"]?.ToString(), out var clash, out _))
            {
                return JsonConvert.SerializeObject(new { ok = false, error = "Clash result not found." });
            }
            // The collection holds only the non-null composite items, so selected can be 0, 1 or
            // 2. Unlike in ZoomToClash, the current selection is replaced here even when the
            // collection is empty.
            var selection = new ModelItemCollection();
            if (clash.CompositeItem1 != null)
            {
                selection.Add(clash.CompositeItem1);
            }
            if (clash.CompositeItem2 != null)
            {
                selection.Add(clash.CompositeItem2);
            }
            doc.CurrentSelection.CopyFrom(selection);
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                clashGuid = clash.Guid.ToString(),
                selected = selection.Count,
                note = "Clash items selected (no hide/isolate)."
            });
        }

        public static string ZoomToClash(JObject p)
        {
            var doc = DocumentAccess.Active();
            if (!TryFindClash(doc, p["clashGuid"]?.ToString(), out var clash, out _))
            {
                return JsonConvert.SerializeObject(new { ok = false, error = "Clash result not found." });
            }
            var selection = new ModelItemCollection();
            // haveBox records whether combined holds a real item box, because the
            // default-constructed value is only a placeholder and is used only when an item has
            // supplied a box.
            var haveBox = false;
            BoundingBox3D combined = new BoundingBox3D();
            if (clash.CompositeItem1 != null)
            {
                selection.Add(clash.CompositeItem1);
                combined = clash.CompositeItem1.BoundingBox();
                haveBox = true;
            }
            if (clash.CompositeItem2 != null)
            {
                selection.Add(clash.CompositeItem2);
                // When both items exist, the zoom target is the union of their boxes. With only
                // the second item, its box is used directly, so the placeholder never enters a
                // union.
                combined = haveBox
                    ? BoundingBoxMath.Union(combined, clash.CompositeItem2.BoundingBox())
                    : clash.CompositeItem2.BoundingBox();
                haveBox = true;
            }
            // The selection is left untouched when neither item exists.
            if (selection.Count > 0)
            {
                doc.CurrentSelection.CopyFrom(selection);
            }
            // The camera change is made on a copy of the current viewpoint and applied afterwards
            // with CopyFrom; zooming the copy alone would leave the view as it was.
            var viewpoint = doc.CurrentViewpoint.CreateCopy();
            if (haveBox)
            {
                viewpoint.ZoomBox(combined);
            }
            else
            {
                // Without item boxes, the zoom falls back to a cube that reaches 2 document units
                // to each side of the clash centre.
                var center = clash.Center;
                var box = new BoundingBox3D(
                    new Point3D(center.X - 2, center.Y - 2, center.Z - 2),
                    new Point3D(center.X + 2, center.Y + 2, center.Z + 2));
                viewpoint.ZoomBox(box);
            }
            doc.CurrentViewpoint.CopyFrom(viewpoint);
            var (unitsName, unitsNorm) = UnitsHelper.GetUnitNames(doc);
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                clashGuid = clash.Guid.ToString(),
                center = BoundingBoxMath.ToPointTuple(clash.Center),
                units = unitsName,
                normalizedUnit = unitsNorm,
                selected = selection.Count
            });
        }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------

        private static List<object> ScanIntersections(
            Document doc,
            BoundingBox3D scanBbox,
            Guid selfGuid,
            int maxScan,
            int maxCandidates)
        {
            // Items are visited in the order RootItemDescendantsAndSelf yields them. When a cap is
            // reached, the result therefore depends on model order and not on distance to the scan
            // box.
            var candidates = new List<object>();
            var scanned = 0;

            foreach (ModelItem candidate in doc.Models.RootItemDescendantsAndSelf)
            {
                // scanned counts every visited item, including those without geometry and those
                // skipped as self, so maxScan limits work and not hits. A maxScan of 0 or less
                // stops at the first item and returns an empty list.
                if (++scanned > maxScan)
                {
                    break;
                }
                if (!candidate.HasGeometry)
                {
                    continue;
                }
                // This excludes the source item itself and its descendants, which would otherwise
                // always intersect its own projected box.
                if (selfGuid != Guid.Empty && candidate.AncestorsAndSelf.Any(a => a.InstanceGuid == selfGuid))
                {
                    continue;
                }
                // The test compares box against box, so an item is reported when its box overlaps
                // the scan region even if its actual geometry does not.
                var cbox = candidate.BoundingBox();
                if (!BoundingBoxMath.Intersects(scanBbox, cbox))
                {
                    continue;
                }
                // sourceFile is the bare file name of the owning model, or null when no model or
                // file name is found.
                var model = ModelItemLookup.FindOwningModel(doc, candidate);
                candidates.Add(new
                {
                    instanceId = candidate.InstanceGuid.ToString(),
                    displayName = candidate.DisplayName,
                    className = candidate.ClassName,
                    sourceFile = model?.FileName != null ? Path.GetFileName(model.FileName) : null,
                    bbox = BoundingBoxMath.ToPointTuples(cbox),
                    reason = new[] { "boundingBoxIntersection" }
                });
                // The cap is checked after adding, so a hit is kept before the loop stops. A
                // maxCandidates of 0 or less still returns one candidate if any item intersects.
                if (candidates.Count >= maxCandidates)
                {
                    break;
                }
            }
            return candidates;
        }

        /// <summary>
        /// Returns null for a missing item, which serializes as JSON null, for example when a clash
        /// has no second composite item.
        /// </summary>
        internal static object ToItemInfo(Document doc, ModelItem item)
        {
            if (item == null)
            {
                return null;
            }
            var model = ModelItemLookup.FindOwningModel(doc, item);
            return new
            {
                instanceId = item.InstanceGuid.ToString(),
                displayName = item.DisplayName,
                className = item.ClassName,
                origin = ItemJsonSerializer.GetModelSource(model),
                bbox = BoundingBoxMath.ToPointTuples(item.BoundingBox())
            };
        }

        /// <summary>
        /// A missing or blank instanceId returns null without a lookup, which lets callers fall
        /// back to other inputs.
        /// </summary>
        internal static ModelItem FindItem(Document doc, JObject p)
        {
            var guidStr = p["instanceId"]?.ToString();
            if (string.IsNullOrWhiteSpace(guidStr))
            {
                return null;
            }
            return ModelItemLookup.FindItemById(doc, guidStr);
        }

        internal static ModelItem ResolveItem(Document doc, JObject p)
        {
            var direct = FindItem(doc, p);
            if (direct != null)
            {
                return direct;
            }
            if (!TryFindClash(doc, p["clashGuid"]?.ToString(), out var clash, out _))
            {
                return null;
            }
            // The side defaults to 2, and any value other than 1 selects the second item. The
            // result can still be null when that composite item is missing.
            var side = p["side"]?.Value<int>() ?? 2;
            return side == 1 ? clash.CompositeItem1 : clash.CompositeItem2;
        }

        /// <summary>
        /// Linear search across all tests and their direct children, with a case-insensitive GUID
        /// string match. The first match wins, and results inside clash groups are also visited.
        /// </summary>
        private static bool TryFindClash(Document doc, string clashGuid, out ClashResult found, out ClashTest test)
        {
            // Both outputs are null on every failure path, so callers must check the return value
            // before using them.
            found = null;
            test = null;
            if (string.IsNullOrWhiteSpace(clashGuid))
            {
                return false;
            }
            var documentClash = doc.GetClash();
            foreach (ClashTest ct in documentClash.TestsData.Tests)
            {
                // Each group among a test's children is replaced by its own children, and every
                // other child is wrapped in a one-element array, giving one flat sequence to
                // search. Only ClashResult entries are compared.
                foreach (SavedItem child in ct.Children.Cast<SavedItem>().SelectMany(c => c is ClashResultGroup g ? g.Children.Cast<SavedItem>() : new[] { c }))
                {
                    if (!(child is ClashResult r))
                    {
                        continue;
                    }
                    if (r.Guid.ToString().Equals(clashGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        found = r;
                        test = ct;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
