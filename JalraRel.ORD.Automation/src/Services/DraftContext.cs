/*
 * Resolves the drawing model that drafting and inspection tools act on, along with levels, color
 * and weight, conversion between master units and UOR, and parsing of JSON point lists from client
 * requests. Callers get a DgnModel from GetActiveModel, then pass it to the level, conversion and
 * lookup helpers. For inspection, SummarizeElement and ReadElementGeometry classify an element,
 * read its curve vector or text, and flatten it into a SceneElementGeometry in UOR. Arcs and
 * ellipses also get a center, radii and angles, with the sweep reported counterclockwise in XY.
 * The only shared state is the preferred level string and one OrdSession instance, both static.
 */
using System;
using System.Collections.Generic;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Newtonsoft.Json.Linq;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Draft / annotation agent helpers: resolve the active MicroStation model in
    /// OpenRoads, resolve levels, convert coordinates, and parse client input.
    /// </summary>
    internal static class DraftContext
    {
        /// <summary>
        /// Prefer the Bentley geometric (survey/2D) model used by typical sections, then fall back to
        /// the MicroStation active DGN model ref (which can be the master plan on some sheets).
        /// </summary>
        public static DgnModel GetActiveModel()
        {
            // Inside this class, `Session` names the private OrdSession field, not the
            // MicroStation type, which is why the fallback below spells out the full namespace.
            // Only InvalidOperationException from the geometric model lookup is swallowed; any
            // other exception reaches the caller.
            try
            {
                GeometricModel gm = Session.GetGeometricModel();
                if (gm != null && gm.DgnModel != null)
                {
                    return gm.DgnModel;
                }
            }
            catch (InvalidOperationException)
            {
                // No geometric model handler bound; use MicroStation session instead.
            }

            // The `as` cast yields null when the active model ref is not a DgnModel, and that case
            // is reported the same way as having no session at all.
            DgnModel model = Bentley.MstnPlatformNET.Session.Instance?.GetActiveDgnModelRef() as DgnModel;
            if (model == null)
            {
                throw new InvalidOperationException(
                    "No active DGN model. Open a drawing in OpenRoads Designer (a 2D typical-section sheet is fine).");
            }
            return model;
        }

        public static void SetPreferredLevel(string levelName)
        {
            // A null argument clears the preference to the empty string, so later calls to
            // ApplyLevel fall back to leaving the level unchanged.
            _preferredLevel = levelName ?? "";
        }

        public static string GetPreferredLevel()
        {
            return _preferredLevel ?? "";
        }

        public static string ResolveEffectiveLevel(string levelName)
        {
            // A blank request falls back to the stored preference, which stays null until
            // SetPreferredLevel has been called. Callers therefore test the result with
            // IsNullOrWhiteSpace rather than comparing it to "".
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return _preferredLevel;
            }
            return levelName;
        }

        public static FileLevelCache GetLevelCache(DgnModel model)
        {
            return model.GetFileLevelCache();
        }

        public static LevelHandle ResolveLevel(DgnModel model, string levelName)
        {
            // A blank name returns null without touching the level cache, so ApplyLevel only
            // reaches the cache lookup for a real name.
            if (string.IsNullOrWhiteSpace(levelName))
            {
                return null;
            }
            FileLevelCache cache = GetLevelCache(model);
            return cache?.GetLevelByName(levelName);
        }

        public static void ApplyLevel(Element element, DgnModel model, string levelName)
        {
            if (element == null)
            {
                return;
            }
            // An explicit level wins over the preferred level. When both are blank the element
            // keeps its current level and no error is raised.
            string level = ResolveEffectiveLevel(levelName);
            if (string.IsNullOrWhiteSpace(level))
            {
                return;
            }
            LevelHandle handle = ResolveLevel(model, level);
            // An unknown name is an error rather than a silent skip, because the caller asked for
            // that level explicitly or through the preference.
            if (handle == null)
            {
                throw new InvalidOperationException(
                    "Level '" + level + "' not found. Use ord.draft.list_levels.");
            }
            ElementPropertiesSetter setter = new ElementPropertiesSetter();
            setter.SetLevel(handle.LevelId);
            setter.Apply(element);
        }

        public static void ApplyColorWeight(Element element, int? colorIndex, int? weight)
        {
            if (element == null)
            {
                return;
            }
            // When neither value is supplied the element is left untouched, so no setter is
            // created or applied.
            if (!colorIndex.HasValue && !weight.HasValue)
            {
                return;
            }
            ElementPropertiesSetter setter = new ElementPropertiesSetter();
            setter.SetChangeEntireElement(true);
            if (colorIndex.HasValue)
            {
                // The nullable ints are cast straight to the unsigned color index and weight that
                // the setter takes. Each property is set only when its value is present, so the
                // other one keeps its existing value.
                setter.SetColor((uint)colorIndex.Value);
            }
            if (weight.HasValue)
            {
                setter.SetWeight((uint)weight.Value);
            }
            setter.Apply(element);
        }

        /// <summary>Master-unit coordinate (pivot meters) to UOR.</summary>
        public static DPoint3d ToUor(DgnModel model, double x, double y, double z = 0.0)
        {
            // A model with a non-positive UOR scale is treated as 1:1. Example: with UorPerMaster
            // 10000, the point (2.5, 1, 0) becomes (25000, 10000, 0).
            double uorPerMaster = model.GetModelInfo().UorPerMaster;
            if (uorPerMaster <= 0)
            {
                uorPerMaster = 1.0;
            }
            return new DPoint3d(x * uorPerMaster, y * uorPerMaster, z * uorPerMaster);
        }

        public static double FromUor(DgnModel model, double uor)
        {
            // This uses the same guard as ToUor, so the two functions stay inverses. Example:
            // 25000 UOR at 10000 UOR per master gives 2.5.
            double uorPerMaster = model.GetModelInfo().UorPerMaster;
            if (uorPerMaster <= 0)
            {
                uorPerMaster = 1.0;
            }
            return uor / uorPerMaster;
        }

        public static DPoint3d FromUor(DgnModel model, DPoint3d pt)
        {
            // Each axis is converted on its own, which reads the model info three times per point.
            return new DPoint3d(FromUor(model, pt.X), FromUor(model, pt.Y), FromUor(model, pt.Z));
        }

        public static List<double[]> ParsePoints(JArray pointsToken, bool requireMinTwo = true)
        {
            // Only a JSON array is accepted. Each item must itself be an array of two or more
            // numbers; components after x and y are kept as given.
            if (pointsToken == null || pointsToken.Type != JTokenType.Array)
            {
                throw new ArgumentException("points (array of [x,y] or [x,y,z]) required");
            }
            List<double[]> pts = new List<double[]>();
            foreach (JToken token in pointsToken)
            {
                if (token.Type != JTokenType.Array)
                {
                    throw new ArgumentException("Each point must be an array [x, y] or [x, y, z]");
                }
                // A two-element point stays two elements long, so callers decide for themselves
                // what z to use when it is absent.
                double[] farr = token.ToObject<double[]>();
                if (farr == null || farr.Length < 2)
                {
                    throw new ArgumentException("Each point must have at least [x, y]");
                }
                pts.Add(farr);
            }
            // When requireMinTwo is false, an empty array returns an empty list instead of
            // throwing.
            if (requireMinTwo && pts.Count < 2)
            {
                throw new ArgumentException("At least 2 points required.");
            }
            return pts;
        }

        public static string ElementTypeName(Element element)
        {
            if (element == null)
            {
                // Null input and any failure to read the type both come back as the literal
                // "unknown". MatchesElementType compares against that value.
                return "unknown";
            }
            try
            {
                return element.ElementType.ToString();
            }
            catch
            {
                return "unknown";
            }
        }

        public static string ElementIdString(Element element)
        {
            if (element == null)
            {
                // An empty string means no readable id. FindElementById compares against this
                // value, so an unreadable element never matches a non-blank id.
                return "";
            }
            try
            {
                return element.ElementId.ToString();
            }
            catch
            {
                return "";
            }
        }

        public static Element FindElementById(DgnModel model, string elementId)
        {
            // A blank id returns null before the model is scanned.
            if (string.IsNullOrWhiteSpace(elementId))
            {
                return null;
            }
            // This is a linear scan over every graphic element in the model, comparing id strings
            // case-insensitively. Deleted elements are skipped, and the first match is returned.
            foreach (Element element in model.GetGraphicElements())
            {
                if (element == null || element.IsDeleted)
                {
                    continue;
                }
                if (string.Equals(ElementIdString(element), elementId, StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }
            }
            return null;
        }

        public static bool MatchesElementType(Element element, string filter)
        {
            // An empty filter matches everything. An exact, case-insensitive match on the type
            // name is tried before the aliases below.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }
            string typeName = ElementTypeName(element);
            if (string.Equals(typeName, filter, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            switch (filter.Trim().ToLowerInvariant())
            {
                // "line" must exclude line strings, because "LineString" also contains "Line". For
                // example, a type named LineString fails this case even though its name contains
                // "Line".
                case "line":
                    return typeName.IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0
                        && typeName.IndexOf("LineString", StringComparison.OrdinalIgnoreCase) < 0;
                case "linestring":
                case "polyline":
                    return typeName.IndexOf("LineString", StringComparison.OrdinalIgnoreCase) >= 0;
                case "text":
                    return typeName.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0;
                // "arc" and "circle" both accept arc and ellipse type names, since a circle can be
                // stored as either.
                case "arc":
                case "circle":
                    return typeName.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0
                        || typeName.IndexOf("Ellipse", StringComparison.OrdinalIgnoreCase) >= 0;
                case "shape":
                    return typeName.IndexOf("Shape", StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    // Any other filter matches as a substring of the type name. For example,
                    // "curve" matches any type name that contains "Curve".
                    return typeName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static bool MatchesLevelPattern(string levelName, string pattern)
        {
            // Only a leading or trailing `*` acts as a wildcard. A `*` in the middle is compared
            // literally, and a null level name is treated as empty.
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return true;
            }
            string name = levelName ?? "";
            string p = pattern.Trim();
            if (string.Equals(p, "*", StringComparison.Ordinal))
            {
                return true;
            }
            // "*ROAD*" matches any level name containing "road". "**" trims to an empty string and
            // therefore matches every name.
            if (p.Length > 1 && p.StartsWith("*") && p.EndsWith("*"))
            {
                return name.IndexOf(p.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // "*EDGE" is a case-insensitive suffix test and "EDGE*" is a prefix test. Anything
            // without a star needs an exact case-insensitive match.
            if (p.StartsWith("*"))
            {
                return name.EndsWith(p.TrimStart('*'), StringComparison.OrdinalIgnoreCase);
            }
            if (p.EndsWith("*"))
            {
                return name.StartsWith(p.TrimEnd('*'), StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(name, p, StringComparison.OrdinalIgnoreCase);
        }

        public static bool TryGetModelRangeUor(DgnModel model, out DRange3d range)
        {
            // The out range is NullRange whenever the method returns false, so a caller cannot use
            // a stale value by mistake.
            range = DRange3d.NullRange;
            if (model == null)
            {
                return false;
            }
            try
            {
                DRange3d extent;
                model.GetRange(out extent);
                // An empty model reports a null extent, which is treated like a failure.
                if (extent.IsNull())
                {
                    return false;
                }
                range = extent;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryGetElementRangeUor(Element element, out DRange3d range)
        {
            range = DRange3d.NullRange;
            // Only displayable elements have a range. Any other element, including null, returns
            // false.
            DisplayableElement displayable = element as DisplayableElement;
            if (displayable == null)
            {
                return false;
            }
            try
            {
                DRange3d extent;
                displayable.CalcElementRange(out extent);
                if (extent.IsNull())
                {
                    return false;
                }
                range = extent;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static object SummarizeElement(DgnModel model, Element element)
        {
            // Geometry is read before the range. Points stay in UOR until MasterPoint converts
            // them for output.
            SceneElementGeometry geometry = ReadElementGeometry(model, element);
            List<DPoint3d> points = geometry.Points;
            object bounds = null;
            DRange3d range;
            // Bounds cover XY only, converted to master units and rounded. They stay null when the
            // element has no range.
            if (TryGetElementRangeUor(element, out range))
            {
                bounds = new
                {
                    left = Round(FromUor(model, range.Low.X)),
                    bottom = Round(FromUor(model, range.Low.Y)),
                    right = Round(FromUor(model, range.High.X)),
                    top = Round(FromUor(model, range.High.Y))
                };
            }
            return new
            {
                elementId = ElementIdString(element),
                type = ElementTypeName(element),
                level = ResolveLevelName(model, element.LevelId),
                kind = geometry.Kind,
                bounds,
                pointCount = points.Count,
                startPoint = points.Count > 0 ? (object)MasterPoint(model, points[0]) : null,
                endPoint = points.Count > 1 ? (object)MasterPoint(model, points[points.Count - 1]) : null,
                text = geometry.TextValue
            };
        }

        private static object MasterPoint(DgnModel model, DPoint3d uorPoint)
        {
            // Converts to master units, then rounds each axis to four decimals for the JSON
            // summary.
            DPoint3d master = FromUor(model, uorPoint);
            return new
            {
                x = Round(master.X),
                y = Round(master.Y),
                z = Round(master.Z)
            };
        }

        private static double Round(double value)
        {
            // Four decimals keeps output compact. Math.Round defaults to round-half-to-even, so
            // 1.23455 can round to 1.2346 or 1.2345 depending on its binary value.
            return Math.Round(value, 4);
        }

        public static string ResolveLevelName(DgnModel model, LevelId levelId)
        {
            try
            {
                LevelCache cache = GetLevelCache(model);
                // This is a linear scan of every handle in the file level cache, matching on
                // LevelId.
                foreach (LevelHandle handle in cache.GetHandles())
                {
                    if (handle.LevelId == levelId)
                    {
                        return handle.Name;
                    }
                }
            }
            catch
            {
                // Fall through to id string.
            }
            // An id with no matching handle, or any failure reading the cache, falls back to the
            // id's own string form, so a summary always has some level value.
            return levelId.ToString();
        }

        public static IReadOnlyList<DPoint3d> ReadElementPoints(DgnModel model, Element element)
        {
            return ReadElementGeometry(model, element).Points;
        }

        public static SceneElementGeometry ReadElementGeometry(DgnModel model, Element element)
        {
            // A null element yields Kind "unknown" and an empty point list rather than an
            // exception.
            SceneElementGeometry geometry = new SceneElementGeometry();
            if (element == null)
            {
                return geometry;
            }

            try
            {
                // Kind is provisional. FillEllipticGeometry can later replace it with "circle",
                // "arc" or "ellipse".
                geometry.Kind = ClassifyElement(element);
                if (geometry.Kind == "text")
                {
                    ReadText(element, geometry);
                    return geometry;
                }

                // Elements with no curve vector keep their classified Kind but get no points, and
                // the reason is put in Note.
                CurveVector curves = GetElementCurveVector(element);
                if (curves == null || curves.Count == 0)
                {
                    geometry.Note = "no curve vector available";
                    return geometry;
                }

                EllipticArcBaseElement arcElement = element as EllipticArcBaseElement;
                DEllipse3d ellipse;
                // The elliptic path is taken only when the element is an arc-type element and its
                // first primitive reads as an arc. Other curves are flattened into points.
                if (arcElement != null && curves.GetPrimitive(0).TryGetArc(out ellipse))
                {
                    FillEllipticGeometry(ellipse, geometry);
                    return geometry;
                }

                AppendCurveVector(curves, geometry.Points, 0);
            }
            catch (Exception ex)
            {
                // An exception leaves any points already gathered in place and records the
                // message. Callers still get a usable, possibly partial, result.
                geometry.Note = ex.Message;
            }
            return geometry;
        }

        private static string ClassifyElement(Element element)
        {
            // The first test that matches wins. Free curves and B-splines are reported as
            // "polyline" because AppendPrimitive turns them into sampled point chains.
            if (element is LineElement)
            {
                return "line";
            }
            if (element is ShapeElement || element is ComplexShapeElement)
            {
                return "shape";
            }
            if (element is LineStringElement || element is ComplexStringElement)
            {
                return "polyline";
            }
            if (element is CurveElement || element is BSplineCurveElement)
            {
                return "polyline";
            }
            if (element is PointStringElement)
            {
                return "point";
            }
            if (element is TextElement || element is TextNodeElement)
            {
                return "text";
            }
            if (element is EllipseElement)
            {
                return "ellipse";
            }
            if (element is ArcElement)
            {
                return "arc";
            }
            return "unknown";
        }

        private static CurveVector GetElementCurveVector(Element element)
        {
            // Each typed cast is tried in turn and the first match supplies the curve vector. No
            // match, or a throwing getter, gives null, which ReadElementGeometry reports through
            // Note.
            try
            {
                LineElement line = element as LineElement;
                if (line != null)
                {
                    return line.GetCurveVector();
                }

                LineStringBaseElement lineString = element as LineStringBaseElement;
                if (lineString != null)
                {
                    return lineString.GetCurveVector();
                }

                EllipticArcBaseElement arc = element as EllipticArcBaseElement;
                if (arc != null)
                {
                    return arc.GetCurveVector();
                }

                ChainHeaderElement chain = element as ChainHeaderElement;
                if (chain != null)
                {
                    return chain.GetCurveVector();
                }

                CurveElement curve = element as CurveElement;
                if (curve != null)
                {
                    return curve.GetCurveVector();
                }

                BSplineCurveElement spline = element as BSplineCurveElement;
                if (spline != null)
                {
                    return spline.GetCurveVector();
                }

                PointStringElement pointString = element as PointStringElement;
                if (pointString != null)
                {
                    return pointString.GetCurveVector();
                }
            }
            catch
            {
                // Some typed helpers do not expose a CurveVector; read-only summaries keep empty geometry.
            }
            return null;
        }

        /// <summary>
        /// This single static OrdSession is shared by every caller and is the one that
        /// GetActiveModel queries for the geometric model.
        /// </summary>
        private static readonly OrdSession Session = new OrdSession();

        /// <summary>
        /// Nesting deeper than 6 child curve vectors is dropped without notice. Depths 0 through 6
        /// are read.
        /// </summary>
        private const int MaxChainDepth = 6;
        /// <summary>
        /// Curves with no closed form are sampled at 49 fractions (0, 1/48, ... 1), so both
        /// endpoints are included.
        /// </summary>
        private const int CurveSampleCount = 48;
        /// <summary>
        /// At 5° per chord, a 90° arc gets 18 segments (19 points) and a full circle gets 72.
        /// </summary>
        private const double DegreesPerArcSegment = 5.0;
        /// <summary>
        /// This tolerance is used twice. It is a UOR distance for dropping coincident points, and
        /// it is reused as a degree threshold in FillSweep.
        /// </summary>
        private const double CoincidentTolUor = 1e-9;

        /// <summary>
        /// Static and shared by every caller in the process, and null until SetPreferredLevel is
        /// first called.
        /// </summary>
        private static string _preferredLevel;

        private static void AppendCurveVector(CurveVector curves, ICollection<DPoint3d> points, int depth)
        {
            // Primitives are appended in order into one shared collection, so AppendPoint can
            // merge the end of one primitive with the start of the next.
            if (curves == null || depth > MaxChainDepth)
            {
                return;
            }
            for (int i = 0; i < curves.Count; i++)
            {
                CurvePrimitive curve = curves.GetPrimitive(i);
                if (curve != null)
                {
                    AppendPrimitive(curve, points, depth);
                }
            }
        }

        private static void AppendPrimitive(CurvePrimitive primitive, ICollection<DPoint3d> points, int depth)
        {
            DSegment3d segment;
            // The tests run from the most specific form to the least: line segment, arc, line
            // string, nested vector, then sampling. The first form that succeeds produces the
            // points.
            if (primitive.TryGetLine(out segment))
            {
                AppendPoint(points, segment.StartPoint);
                AppendPoint(points, segment.EndPoint);
                return;
            }

            DEllipse3d ellipse;
            if (primitive.TryGetArc(out ellipse))
            {
                AppendEllipsePoints(ellipse, points);
                return;
            }

            List<DPoint3d> linePoints = new List<DPoint3d>();
            if (primitive.TryGetLineString(linePoints) && linePoints.Count > 0)
            {
                foreach (DPoint3d point in linePoints)
                {
                    AppendPoint(points, point);
                }
                return;
            }

            // A nested vector, such as a chain inside a complex element, recurses one level deeper
            // and stops at MaxChainDepth.
            CurveVector child = primitive.GetChildCurveVector();
            if (child != null)
            {
                AppendCurveVector(child, points, depth + 1);
                return;
            }

            // This is the last resort for splines and other curves. Fractions where
            // FractionToPoint fails are skipped, so fewer than 49 points can result.
            for (int i = 0; i <= CurveSampleCount; i++)
            {
                DPoint3d sample;
                if (primitive.FractionToPoint((double)i / CurveSampleCount, out sample))
                {
                    AppendPoint(points, sample);
                }
            }
        }

        private static void AppendPoint(ICollection<DPoint3d> points, DPoint3d point)
        {
            // The collection has no indexer, so the last point is found by walking the whole
            // collection.
            if (points.Count > 0)
            {
                DPoint3d last = default(DPoint3d);
                foreach (DPoint3d existing in points)
                {
                    last = existing;
                }
                // A point within 1e-9 UOR of the last one on every axis is dropped. For example,
                // segments (0,0)-(10,0) and (10,0)-(10,5) give three points, not four.
                if (Math.Abs(last.X - point.X) < CoincidentTolUor
                    && Math.Abs(last.Y - point.Y) < CoincidentTolUor
                    && Math.Abs(last.Z - point.Z) < CoincidentTolUor)
                {
                    return;
                }
            }
            points.Add(point);
        }

        private static void AppendEllipsePoints(DEllipse3d ellipse, ICollection<DPoint3d> points)
        {
            int segments = SegmentsForSweep(ellipse);
            // segments + 1 fractions from 0 to 1 inclusive. On a full circle the closing point
            // equals the first point, but it is kept, because only the immediately preceding point
            // is checked.
            for (int i = 0; i <= segments; i++)
            {
                AppendPoint(points, ellipse.PointAtFraction((double)i / segments));
            }
        }

        private static int SegmentsForSweep(DEllipse3d ellipse)
        {
            // A zero sweep is treated as a full turn, so a degenerate arc still gets a ring of
            // points.
            double sweepDegrees = ellipse.SweepAngle.IsFullCircle
                ? 360.0
                : Math.Abs(ellipse.SweepAngle.Degrees);
            if (sweepDegrees < 1e-6)
            {
                sweepDegrees = 360.0;
            }
            // There are at least 8 segments. A 10° arc would need only 2 by the 5° rule but gets
            // 8; a 180° arc gets 36.
            return Math.Max(8, (int)Math.Ceiling(sweepDegrees / DegreesPerArcSegment));
        }

        private static void FillEllipticGeometry(DEllipse3d ellipse, SceneElementGeometry geometry)
        {
            // The axis lengths are the magnitudes of the two conjugate vectors, in UOR.
            double axis0 = Magnitude(ellipse.Vector0);
            double axis90 = Magnitude(ellipse.Vector90);
            double major = Math.Max(axis0, axis90);
            double radius;
            DVector3d direction;
            bool circular;
            try
            {
                circular = ellipse.IsCircular(out radius, out direction);
            }
            catch
            {
                // If IsCircular throws, the ellipse is treated as circular when its two axis
                // lengths agree within a relative 1e-8, and the length of Vector0 is used as the
                // radius.
                circular = Math.Abs(axis0 - axis90) <= 1e-8 * Math.Max(1.0, major);
                radius = axis0;
            }

            bool full;
            try
            {
                full = ellipse.IsFull();
            }
            catch
            {
                full = ellipse.SweepAngle.IsFullCircle;
            }
            // Center, Radius and the sampled points are all left in UOR. Only SummarizeElement
            // converts them, and only the points and bounds.
            geometry.HasCenter = true;
            geometry.Center = ellipse.Center;
            AppendEllipsePoints(ellipse, geometry.Points);

            if (circular)
            {
                geometry.Radius = radius;
                geometry.Kind = full ? "circle" : "arc";
            }
            else
            {
                geometry.MajorRadius = major;
                geometry.MinorRadius = Math.Min(axis0, axis90);
                // Rotation follows whichever axis is longer, projected onto XY and kept in [0,
                // 360).
                DVector3d major01 = axis0 >= axis90 ? ellipse.Vector0 : ellipse.Vector90;
                geometry.RotationDeg = Normalize360(Degrees(Math.Atan2(major01.Y, major01.X)));
                geometry.Kind = "ellipse";
            }

            if (full)
            {
                // A full ellipse or circle is reported as 0 to 360 no matter where its parameter
                // starts.
                geometry.StartAngleDeg = 0.0;
                geometry.EndAngleDeg = 360.0;
            }
            else
            {
                FillSweep(ellipse, geometry, circular);
            }
        }

        private static void FillSweep(DEllipse3d ellipse, SceneElementGeometry geometry, bool circular)
        {
            double startPlane = AngleFromCenter(ellipse.Center, ellipse.PointAtFraction(0.0));
            double endPlane = AngleFromCenter(ellipse.Center, ellipse.PointAtFraction(1.0));
            double sweepDegrees = ellipse.SweepAngle.Degrees;
            // This is the z component of Vector0 × Vector90. Multiplied by the sweep, its sign
            // tells whether the arc runs counterclockwise as seen from +Z.
            double cross = ellipse.Vector0.X * ellipse.Vector90.Y - ellipse.Vector0.Y * ellipse.Vector90.X;
            double signed = cross * sweepDegrees;
            bool positive;
            if (Math.Abs(cross) > 1e-12 && Math.Abs(sweepDegrees) > 1e-12)
            {
                positive = signed > 0.0;
            }
            else
            {
                // When the arc plane is edge-on to XY, the direction is inferred instead. The arc
                // counts as counterclockwise if its midpoint lies within the counterclockwise span
                // from the start point to the end point.
                double mid = AngleFromCenter(ellipse.Center, ellipse.PointAtFraction(0.5));
                double positiveSpan = Normalize360(endPlane - startPlane);
                positive = positiveSpan > CoincidentTolUor && Normalize360(mid - startPlane) <= positiveSpan;
                geometry.Note = "arc plane is perpendicular to XY; sweep direction inferred";
            }

            // Start and end are swapped for clockwise arcs, so the reported arc always runs
            // counterclockwise. Example: a circle arc from 90° sweeping -90° in standard axes
            // comes out as 0° to 90°.
            double start = positive ? startPlane : endPlane;
            double end = positive ? endPlane : startPlane;
            // Circles use the true sweep. For a tilted ellipse the visible XY angle differs from
            // the parameter sweep, so the projected angle difference is used instead.
            double span = circular ? Math.Abs(sweepDegrees) : Normalize360(end - start);
            // A near-full ellipse sweep would wrap the projected difference to almost zero, so the
            // parameter sweep is kept for it.
            if (!circular && Math.Abs(sweepDegrees) > 359.0)
            {
                span = Math.Abs(sweepDegrees);
            }
            geometry.StartAngleDeg = Normalize360(start);
            // EndAngleDeg is not wrapped and can exceed 360. For example, a start of 300 with a
            // span of 90 gives an end of 390.
            geometry.EndAngleDeg = geometry.StartAngleDeg.Value + span;
        }

        private static void ReadText(Element element, SceneElementGeometry geometry)
        {
            TextElement textElement = element as TextElement;
            // The TextString read is tried first. A false result, including the empty-string case,
            // falls through to reading the text parts.
            if (textElement != null && TryReadTextString(textElement, geometry))
            {
                return;
            }
            ReadTextBlockParts(element, geometry);
        }

        private static bool TryReadTextString(TextElement element, SceneElementGeometry geometry)
        {
            try
            {
                using (TextString textString = new TextString())
                {
                    element.InitTextString(textString);
                    string value = textString.GetString();
                    if (value == null)
                    {
                        return false;
                    }
                    geometry.TextValue = value;
                    geometry.TextHeight = textString.Height;
                    // The origin and height are in UOR. The justification label is fixed, because
                    // the origin taken from TextString is treated as the bottom-left corner.
                    geometry.TextRotationDeg = RotationDegrees(textString.Rotation);
                    geometry.TextJustification = "left-bottom";
                    geometry.Points.Add(textString.Origin);
                    DRange3d range;
                    if (TryGetElementRangeUor(element, out range))
                    {
                        // Width is recorded only when it can be read from the range, which
                        // MeasuredTextWidth allows for axis-aligned text only.
                        geometry.TextWidth = MeasuredTextWidth(range, geometry.TextRotationDeg.GetValueOrDefault());
                    }
                    return !string.IsNullOrEmpty(value);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void ReadTextBlockParts(Element element, SceneElementGeometry geometry)
        {
            TextHandlerBase elementHandler = element as TextHandlerBase;
            if (elementHandler == null)
            {
                geometry.Note = "text element exposes no readable string";
                return;
            }

            List<string> parts = new List<string>();
            bool haveOrigin = false;
            try
            {
                using (TextPartIdCollection ids = elementHandler.GetTextPartIds(default(TextQueryOptions)))
                {
                    // The first part supplies the origin, rotation and height even when its text
                    // is blank. Only non-blank part strings are collected.
                    foreach (TextPartId id in ids)
                    {
                        using (TextBlock part = elementHandler.GetTextPart(id))
                        {
                            if (part == null)
                            {
                                continue;
                            }
                            string text = part.ToString();
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                parts.Add(text);
                            }
                            if (!haveOrigin)
                            {
                                haveOrigin = true;
                                geometry.Points.Add(part.GetUserOrigin());
                                geometry.TextRotationDeg = RotationDegrees(part.GetOrientation());
                                try
                                {
                                    // Height is taken from the Y component of the font size, and
                                    // is simply left unset if reading it fails.
                                    geometry.TextHeight = part.GetRunPropertiesForAdd().FontSize.Y;
                                }
                                catch
                                {
                                    // Some text blocks expose only a partial run settings object.
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception keeps the parts collected so far and records the message. A later
                // origin failure can overwrite this note.
                geometry.Note = ex.Message;
            }
            // Parts are joined with single spaces, so line breaks between parts become spaces.
            geometry.TextValue = string.Join(" ", parts);
            geometry.TextJustification = "left-baseline";

            DRange3d range;
            bool haveRange = TryGetElementRangeUor(element, out range);
            if (!haveOrigin)
            {
                if (!haveRange)
                {
                    geometry.Note = "text element exposes no origin";
                    return;
                }
                // With no user origin, the lower corner of the range stands in, and the
                // justification is relabeled to match that corner.
                geometry.Points.Add(range.Low);
                geometry.TextJustification = "left-bottom";
            }
            if (!geometry.TextHeight.HasValue && haveRange)
            {
                // When no font height was read, the Y extent of the range is used as an
                // approximate height.
                geometry.TextHeight = range.High.Y - range.Low.Y;
            }
        }

        private static double? MeasuredTextWidth(DRange3d range, double rotationDeg)
        {
            // A range box equals text width only when the text is axis-aligned. At 0° or 180°
            // width is the X extent, at 90° or 270° it is the Y extent, and at any other angle,
            // such as 45°, the result is null.
            double rotation = Normalize360(rotationDeg);
            if (rotation < 1e-6 || Math.Abs(rotation - 180.0) < 1e-6 || Math.Abs(rotation - 360.0) < 1e-6)
            {
                return range.High.X - range.Low.X;
            }
            if (Math.Abs(rotation - 90.0) < 1e-6 || Math.Abs(rotation - 270.0) < 1e-6)
            {
                return range.High.Y - range.Low.Y;
            }
            return null;
        }

        private static double RotationDegrees(DMatrix3d matrix)
        {
            try
            {
                Angle angle;
                // A pure rotation in the XY plane gives its angle directly. Otherwise the
                // direction of the matrix's first column projected onto XY is used, and a failure
                // gives 0.
                if (matrix.IsXYRotation(out angle))
                {
                    return Normalize180(angle.Degrees);
                }
            }
            catch
            {
                // Text may carry a complex matrix; derive its baseline direction below.
            }
            try
            {
                DVector3d xAxis = matrix.GetColumn(0);
                // Results are kept in (-180, 180]. For example, 270° is reported as -90°.
                return Normalize180(Degrees(Math.Atan2(xAxis.Y, xAxis.X)));
            }
            catch
            {
                return 0.0;
            }
        }

        private static double Magnitude(DVector3d vector)
        {
            return Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        }

        private static double AngleFromCenter(DPoint3d center, DPoint3d point)
        {
            return Normalize360(Degrees(Math.Atan2(point.Y - center.Y, point.X - center.X)));
        }

        private static double Degrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        private static double Normalize360(double degrees)
        {
            // In C# the % operator keeps the sign of the dividend. So -30 % 360 is -30, which is
            // then shifted to 330; 720 becomes 0. The result lies in [0, 360).
            double result = degrees % 360.0;
            return result < 0 ? result + 360.0 : result;
        }

        private static double Normalize180(double degrees)
        {
            double result = Normalize360(degrees);
            // For example, 190 becomes -170, while exactly 180 stays 180.
            return result > 180.0 ? result - 360.0 : result;
        }
    }

    /// <summary>
    /// One element's geometry after flattening. Points, Center, radii and text sizes are in UOR,
    /// and angles are in degrees. Nullable fields stay null when they do not apply to the Kind.
    /// Note holds the last reason a read was partial.
    /// </summary>
    internal sealed class SceneElementGeometry
    {
        public string Kind = "unknown";
        /// <summary>
        /// The list itself cannot be replaced, so the readers and AppendPoint all add to this same
        /// instance.
        /// </summary>
        public readonly List<DPoint3d> Points = new List<DPoint3d>();
        public bool HasCenter;
        public DPoint3d Center;
        public double? Radius;
        public double? MajorRadius;
        public double? MinorRadius;
        public double? StartAngleDeg;
        public double? EndAngleDeg;
        public double? RotationDeg;
        public string TextValue;
        public double? TextHeight;
        public double? TextWidth;
        public string TextJustification;
        public double? TextRotationDeg;
        public string Note;
    }
}
