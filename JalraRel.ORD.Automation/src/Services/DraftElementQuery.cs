/*
 * Reads the active model's graphic elements without modifying them and returns JSON-ready result
 * objects. ScanElements and SelectElements share the same level and type filters and stop at
 * maxResults; SelectElements also returns element id strings meant for the level and erase tools.
 * ReadScene walks the model once, filters by level pattern and an optional master-unit window, and
 * turns geometry into rows through BuildSceneElement. It also tallies approximated, dropped and
 * noted elements into warnings. GetElementInfo reads one element by id with the same geometry
 * reader and row builder, and all output coordinates are converted from UORs and rounded to four
 * decimals.
 */
using System;
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services
{
    // Read-only element inspection and selection for ord.draft.
    internal sealed class DraftElementQuery
    {
        public object ScanElements(string levelName = null, string elementType = null, int maxResults = 200)
        {
            DgnModel model = DraftContext.GetActiveModel();
            // Null means no level filter. A named level that cannot be resolved throws before any
            // element is read.
            LevelId? levelId = null;
            if (!string.IsNullOrWhiteSpace(levelName))
            {
                LevelHandle handle = DraftContext.ResolveLevel(model, levelName);
                if (handle == null)
                {
                    throw new InvalidOperationException("Level '" + levelName + "' not found.");
                }
                levelId = handle.LevelId;
            }

            List<object> rows = new List<object>();
            int total = 0;
            foreach (Element element in model.GetGraphicElements())
            {
                // total counts every enumerated element, including null, deleted, non-graphic and
                // filtered ones, and stops growing at the break.
                total++;
                // Null, deleted and non-graphic entries are skipped before any filter is applied.
                if (element == null || element.IsDeleted || !element.IsGraphics)
                {
                    continue;
                }
                if (levelId.HasValue && element.LevelId != levelId.Value)
                {
                    continue;
                }
                if (!DraftContext.MatchesElementType(element, elementType))
                {
                    continue;
                }

                rows.Add(DraftContext.SummarizeElement(model, element));
                // Reaching maxResults stops the walk immediately, so later matches are never
                // examined.
                if (rows.Count >= maxResults)
                {
                    break;
                }
            }

            return new
            {
                success = true,
                filterLevel = levelName ?? "",
                filterType = elementType ?? "",
                elements = rows,
                count = rows.Count,
                scanned = total,
                truncated = rows.Count >= maxResults
            };
        }

        /// <summary>
        /// Uses the same filters and limit as ScanElements but returns the id list alongside the
        /// summaries. Ids and summaries are appended together, so index i in both lists refers to
        /// the same element. No scanned count or truncated flag is reported.
        /// </summary>
        public object SelectElements(string levelName = null, string elementType = null, int maxResults = 100)
        {
            DgnModel model = DraftContext.GetActiveModel();
            LevelId? levelId = null;
            if (!string.IsNullOrWhiteSpace(levelName))
            {
                LevelHandle handle = DraftContext.ResolveLevel(model, levelName);
                if (handle == null)
                {
                    throw new InvalidOperationException("Level '" + levelName + "' not found.");
                }
                levelId = handle.LevelId;
            }

            List<string> ids = new List<string>();
            List<object> summaries = new List<object>();
            foreach (Element element in model.GetGraphicElements())
            {
                if (element == null || element.IsDeleted || !element.IsGraphics)
                {
                    continue;
                }
                if (levelId.HasValue && element.LevelId != levelId.Value)
                {
                    continue;
                }
                if (!DraftContext.MatchesElementType(element, elementType))
                {
                    continue;
                }

                summaries.Add(DraftContext.SummarizeElement(model, element));
                ids.Add(DraftContext.ElementIdString(element));
                if (ids.Count >= maxResults)
                {
                    break;
                }
            }

            return new
            {
                success = true,
                filterLevel = levelName ?? "",
                filterType = elementType ?? "",
                elementIds = ids,
                count = ids.Count,
                elements = summaries,
                note = "Use elementIds with ord.draft.set_element_level or ord.draft.erase_elements."
            };
        }

        // Spatial read. Walks every graphic element once and returns master-unit
        // geometry. Geometry-free elements fall back to a bbox rectangle;
        // unmappable elements are counted, never emitted.
        public object ReadScene(
            double? minX,
            double? minY,
            double? maxX,
            double? maxY,
            string levelPattern = null,
            int maxResults = 2000)
        {
            // Zero or negative limits fall back to the default of 2000 instead of returning
            // nothing.
            if (maxResults <= 0)
            {
                maxResults = 2000;
            }

            DgnModel model = DraftContext.GetActiveModel();
            // Forcing upm to at least 1 keeps the later divisions from dividing by zero.
            double upm = model.GetModelInfo().UorPerMaster;
            if (upm <= 0)
            {
                upm = 1.0;
            }

            // The window applies only when all four bounds are given; any missing bound disables
            // spatial filtering entirely.
            bool hasWindow = minX.HasValue && minY.HasValue && maxX.HasValue && maxY.HasValue;
            double winMinX = 0, winMinY = 0, winMaxX = 0, winMaxY = 0;
            if (hasWindow)
            {
                // Bounds are ordered with Min/Max and scaled to UORs to match element ranges. For
                // example, minX = 10, maxX = 2 and upm = 1000 give winMinX = 2000 and winMaxX =
                // 10000, so swapped corners still work.
                winMinX = Math.Min(minX.Value, maxX.Value) * upm;
                winMaxX = Math.Max(minX.Value, maxX.Value) * upm;
                winMinY = Math.Min(minY.Value, maxY.Value) * upm;
                winMaxY = Math.Max(minY.Value, maxY.Value) * upm;
            }

            List<object> elements = new List<object>();
            List<object> warnings = new List<object>();
            Dictionary<string, int> otherCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> approximated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> unmappable = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int scanned = 0;
            bool truncated = false;

            foreach (Element element in model.GetGraphicElements())
            {
                scanned++;
                if (element == null || element.IsDeleted || !element.IsGraphics)
                {
                    continue;
                }

                // The level name is resolved once per element and reused both for the pattern
                // filter and for the row's layer field.
                string levelName = DraftContext.ResolveLevelName(model, element.LevelId);
                if (!DraftContext.MatchesLevelPattern(levelName, levelPattern))
                {
                    continue;
                }

                DRange3d bbox;
                bool hasBbox = DraftContext.TryGetElementRangeUor(element, out bbox);

                if (hasWindow)
                {
                    // With a window active, elements that have no range cannot be placed and are
                    // skipped silently, without a warning.
                    if (!hasBbox)
                    {
                        continue;
                    }
                    // This is an overlap test, not containment. An element partly inside the
                    // window is kept, and the strict comparisons also keep ranges that only touch
                    // an edge.
                    if (bbox.High.X < winMinX || bbox.Low.X > winMaxX
                        || bbox.High.Y < winMinY || bbox.Low.Y > winMaxY)
                    {
                        continue;
                    }
                }

                // The limit is checked only after an element passes the level and window filters.
                // As a result, truncated is set only when at least one more candidate exists
                // beyond maxResults.
                if (elements.Count >= maxResults)
                {
                    truncated = true;
                    break;
                }

                SceneElementGeometry geo = DraftContext.ReadElementGeometry(model, element);
                string discoveryType = DraftContext.ElementTypeName(element);
                // Notes are counted per type-and-note pair, so the same note on two element types
                // yields two separate warnings.
                if (!string.IsNullOrWhiteSpace(geo.Note))
                {
                    Increment(otherCounts, discoveryType + ": " + geo.Note);
                }

                // Text is exempt from the bbox fallback and is handled by the separate check
                // below.
                bool isText = geo.Kind == "text";
                if (!isText && geo.Points.Count == 0)
                {
                    if (!hasBbox)
                    {
                        Increment(unmappable, discoveryType);
                        continue;
                    }

                    // Geometry-free bbox fallback: emit a closed rectangle, kind=unknown.
                    Increment(approximated, discoveryType);
                    // The rectangle lies at the range's low Z and repeats its first corner as a
                    // fifth point, so it is closed.
                    geo.Kind = "unknown";
                    geo.Points.Add(new DPoint3d(bbox.Low.X, bbox.Low.Y, bbox.Low.Z));
                    geo.Points.Add(new DPoint3d(bbox.High.X, bbox.Low.Y, bbox.Low.Z));
                    geo.Points.Add(new DPoint3d(bbox.High.X, bbox.High.Y, bbox.Low.Z));
                    geo.Points.Add(new DPoint3d(bbox.Low.X, bbox.High.Y, bbox.Low.Z));
                    geo.Points.Add(new DPoint3d(bbox.Low.X, bbox.Low.Y, bbox.Low.Z));
                }

                // Text without an anchor point cannot be positioned and is counted as dropped.
                if (isText && geo.Points.Count == 0)
                {
                    Increment(unmappable, discoveryType);
                    continue;
                }

                // Text rows reaching this line always have at least one point, which
                // BuildSceneElement relies on.
                object row = BuildSceneElement(model, element, levelName, geo, isText);
                elements.Add(row);
            }

            // Warnings are added in a fixed order: approximated, dropped, other, truncated, then
            // units.
            foreach (KeyValuePair<string, int> item in approximated)
            {
                warnings.Add(Warning(
                    "approximated",
                    item.Value,
                    string.Format(
                        "{0} element(s) of type '{1}' emitted as bounding-box outlines ",
                        item.Value,
                        item.Key)
                    + "(type 'unknown') — their true geometry is not readable through the ORD SDK."));
            }

            foreach (KeyValuePair<string, int> item in unmappable)
            {
                warnings.Add(Warning(
                    "dropped",
                    item.Value,
                    string.Format(
                        "{0} element(s) of type '{1}' skipped — no geometry and no range.",
                        item.Value,
                        item.Key)));
            }

            foreach (KeyValuePair<string, int> item in otherCounts)
            {
                warnings.Add(Warning(
                    "other",
                    item.Value,
                    string.Format("{0} element(s) reported: {1}", item.Value, item.Key)));
            }

            if (truncated)
            {
                warnings.Add(Warning(
                    "truncated",
                    1,
                    string.Format("Result truncated at maxResults={0}; narrow the bounding box or level pattern.", maxResults)));
            }

            string masterLabel = ModelUnits.GetMasterUnitLabel() ?? "";
            // Only two unit names are ever reported, "ft" or "m". For example, "mm" gives "m" and
            // triggers the warning because it is a scaled unit. "Feet" gives "ft" with no warning.
            // "Inches" gives "ft" and also warns because it contains "inch".
            string units = LooksImperial(masterLabel) ? "ft" : "m";
            // Warns when the label is neither metre-like nor imperial, or when it names a scaled
            // unit such as millimetres or inches, because the reported unit is then not exact.
            if (!string.IsNullOrEmpty(masterLabel)
                && !string.Equals(masterLabel, units, StringComparison.OrdinalIgnoreCase)
                && (LooksScaledUnit(masterLabel)
                    || (!LooksMetre(masterLabel) && !LooksImperial(masterLabel))))
            {
                warnings.Add(Warning(
                    "units",
                    1,
                    "DGN master unit is '" + masterLabel + "'; coordinates are master units reported as '" + units + "'."));
            }

            string sourceFile = "";
            // Any failure while reading the file name leaves sourceFile empty instead of failing
            // the whole scene read.
            try
            {
                DgnFile file = model.GetDgnFile();
                sourceFile = file == null ? "" : (file.GetFileName() ?? "");
            }
            catch
            {
                sourceFile = "";
            }

            Dictionary<string, object> scene = new Dictionary<string, object>
            {
                ["schemaVersion"] = 1,
                ["product"] = "OpenRoads",
                ["sourceFile"] = sourceFile,
                ["units"] = units,
                ["elements"] = elements,
                ["truncated"] = truncated,
                ["warnings"] = warnings
            };

            DRange3d extents;
            // extents is included only when the model range can be read; otherwise the key is
            // absent rather than null.
            if (DraftContext.TryGetModelRangeUor(model, out extents))
            {
                scene["extents"] = MasterBox(extents, upm);
            }

            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["success"] = true,
                ["scene"] = scene,
                ["count"] = elements.Count,
                ["scanned"] = scanned,
                ["levelPattern"] = levelPattern ?? "",
                ["masterUnit"] = masterLabel
            };

            if (hasWindow)
            {
                // The echoed region is the normalised window converted back to master units, so
                // swapped input corners come back in min/max order.
                payload["queryRegion"] = new
                {
                    minX = Round(winMinX / upm),
                    minY = Round(winMinY / upm),
                    maxX = Round(winMaxX / upm),
                    maxY = Round(winMaxY / upm)
                };
            }

            return payload;
        }

        private static object Warning(string kind, int count, string message)
        {
            return new
            {
                kind,
                count,
                message
            };
        }

        /// <summary>
        /// Only X and Y are reported. The conversion divides by the given factor rather than going
        /// through FromUor as points do.
        /// </summary>
        private static object MasterBox(DRange3d uorRange, double uorPerMaster)
        {
            return new
            {
                minX = Round(uorRange.Low.X / uorPerMaster),
                minY = Round(uorRange.Low.Y / uorPerMaster),
                maxX = Round(uorRange.High.X / uorPerMaster),
                maxY = Round(uorRange.High.Y / uorPerMaster)
            };
        }

        // Minimal element dict in master units.
        private static object BuildSceneElement(
            DgnModel model,
            Element el,
            string levelName,
            SceneElementGeometry geometry,
            bool isText)
        {
            Dictionary<string, object> geo = new Dictionary<string, object>();
            // Text uses only its first point as the position. Both callers guarantee at least one
            // point before calling this method.
            if (isText)
            {
                geo["position"] = MasterPoint(model, geometry.Points[0]);
            }
            else
            {
                List<object> points = new List<object>(geometry.Points.Count);
                foreach (DPoint3d p in geometry.Points)
                {
                    points.Add(MasterPoint(model, p));
                }
                geo["points"] = points;

                if (geometry.HasCenter)
                {
                    geo["center"] = MasterPoint(model, geometry.Center);
                }
                // Radii are lengths and are converted from UORs. The angle fields below are
                // already in degrees and are only rounded.
                if (geometry.Radius.HasValue)
                {
                    geo["radius"] = Round(DraftContext.FromUor(model, geometry.Radius.Value));
                }
                if (geometry.MajorRadius.HasValue)
                {
                    geo["majorRadius"] = Round(DraftContext.FromUor(model, geometry.MajorRadius.Value));
                }
                if (geometry.MinorRadius.HasValue)
                {
                    geo["minorRadius"] = Round(DraftContext.FromUor(model, geometry.MinorRadius.Value));
                }
                if (geometry.StartAngleDeg.HasValue)
                {
                    geo["startAngle"] = Round(geometry.StartAngleDeg.Value);
                }
                if (geometry.EndAngleDeg.HasValue)
                {
                    geo["endAngle"] = Round(geometry.EndAngleDeg.Value);
                }
                if (geometry.RotationDeg.HasValue)
                {
                    geo["rotation"] = Round(geometry.RotationDeg.Value);
                }
            }

            // type carries the geometry kind, which ReadScene sets to "unknown" for bbox outlines,
            // rather than the element type name.
            Dictionary<string, object> row = new Dictionary<string, object>
            {
                ["id"] = DraftContext.ElementIdString(el),
                ["type"] = geometry.Kind,
                ["layer"] = levelName ?? "",
                ["geometry"] = geo
            };

            if (isText)
            {
                // Missing text value, justification or rotation default to "", "left-baseline" and
                // 0. Height and width appear only when known.
                Dictionary<string, object> text = new Dictionary<string, object>
                {
                    ["value"] = geometry.TextValue ?? "",
                    ["justification"] = geometry.TextJustification ?? "left-baseline",
                    ["rotation"] = Round(geometry.TextRotationDeg ?? 0d)
                };
                if (geometry.TextHeight.HasValue)
                {
                    text["height"] = Round(DraftContext.FromUor(model, geometry.TextHeight.Value));
                }
                if (geometry.TextWidth.HasValue)
                {
                    text["width"] = Round(DraftContext.FromUor(model, geometry.TextWidth.Value));
                }
                row["text"] = text;
            }

            return row;
        }

        private static object MasterPoint(DgnModel model, DPoint3d uorPoint)
        {
            // Conversion is done by DraftContext.FromUor with the model, unlike MasterBox, which
            // divides by an explicit factor.
            DPoint3d masterPoint = DraftContext.FromUor(model, uorPoint);
            return new
            {
                x = Round(masterPoint.X),
                y = Round(masterPoint.Y),
                z = Round(masterPoint.Z)
            };
        }

        private static void Increment(IDictionary<string, int> counts, string key)
        {
            int current;
            // A key seen for the first time starts at 1.
            counts[key] = counts.TryGetValue(key, out current) ? current + 1 : 1;
        }

        /// <summary>
        /// Matching is case-insensitive after trimming: "ft" and "'" must match exactly, while
        /// "feet", "foot" and "inch" may appear anywhere in the label.
        /// </summary>
        private static bool LooksImperial(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }
            string normalized = label.Trim().ToLowerInvariant();
            return normalized == "ft"
                || normalized == "'"
                || normalized.Contains("feet")
                || normalized.Contains("foot")
                || normalized.Contains("inch");
        }

        private static bool LooksScaledUnit(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }
            string normalized = label.Trim().ToLowerInvariant();
            // Exact short symbols and contained prefixes are both accepted, so "Millimeters" and
            // "mm" both count as scaled.
            return normalized == "mm"
                || normalized == "cm"
                || normalized == "km"
                || normalized == "in"
                || normalized == "\""
                || normalized.Contains("milli")
                || normalized.Contains("centi")
                || normalized.Contains("kilo")
                || normalized.Contains("micro")
                || normalized.Contains("inch");
        }

        private static bool LooksMetre(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return false;
            }
            string normalized = label.Trim().ToLowerInvariant();
            // Only "m" exactly, or a label containing "meter" or "metre", counts; "metres" also
            // matches.
            return normalized == "m"
                || normalized.Contains("meter")
                || normalized.Contains("metre");
        }

        private static double Round(double value)
        {
            // Four decimals: 12.345678 becomes 12.3457.
            return Math.Round(value, 4);
        }

        public object GetElementInfo(string elementId)
        {
            if (string.IsNullOrWhiteSpace(elementId))
            {
                throw new ArgumentException("elementId is required");
            }

            DgnModel model = DraftContext.GetActiveModel();
            // A blank id is rejected before lookup, and an id with no matching element throws
            // rather than returning an empty result.
            Element element = DraftContext.FindElementById(model, elementId);
            if (element == null)
            {
                throw new InvalidOperationException("Element '" + elementId + "' not found.");
            }

            string levelName = DraftContext.ResolveLevelName(model, element.LevelId);
            SceneElementGeometry geo = DraftContext.ReadElementGeometry(model, element);
            bool isText = geo.Kind == "text";

            // Raw vertices in master units.
            List<object> vertices = new List<object>();
            // vertices lists every geometry point, including the single anchor of a text element.
            foreach (DPoint3d p in geo.Points)
            {
                vertices.Add(MasterPoint(model, p));
            }

            // scene is null when no geometry points were read; no bbox fallback is used here,
            // unlike ReadScene.
            object scene = geo.Points.Count > 0
                ? BuildSceneElement(model, element, levelName, geo, isText)
                : null;

            return new
            {
                success = true,
                elementId,
                kind = DraftContext.ElementTypeName(element),
                levelName,
                vertices,
                geometryKind = geo.Kind,
                scene,
                note = geo.Note
            };
        }
    }
}
