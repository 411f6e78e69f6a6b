/*
 * Clears old approach marker curves and builds tangent fillet arcs where an approach meets a major
 * alignment, working inside the caller's AutoCAD transaction. ClearApproachMarkers and
 * EraseMatchingCurves choose curves to erase by sampling them against an alignment's stations and
 * offsets through HasCurveOnBothSides. The role helpers sort ApproachEntity records by substrings
 * of their role text. BuildApproachEntities turns a stored junction record into a step's
 * _approachEntities array, which ParseApproachEntities reads back into entities. DrawTangentFillet
 * gets an arc from TryFindFillet, which tries a direct construction in TryBuildArc before
 * helper-made fillets, then appends the arc and passes its tangent points to RefreshCurbEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using ProfileTools;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        /// <summary>
        /// Returns how many entities were erased. Exclusion rows tagged major_neg or major_pos
        /// whose curve spans the station window are erased and dropped, and every other row is
        /// kept. The caller's exclusions list is rewritten in place, so the caller sees the
        /// shortened list. The layers dictionary must hold the ep, curbFace, curbBack and sidewalk
        /// keys, or the indexer throws.
        /// </summary>
        private static int ClearApproachMarkers(Transaction tr, Database db, Alignment alignment, ApproachContext context, double sideSign, double maxOffset, double startStation, double endStation, Dictionary<string, string> layers, List<object> exclusions)
        {
            int erased = 0;
            // Layer names are compared without regard to case.
            HashSet<string> trimLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                layers["ep"],
                layers["curbFace"],
                layers["curbBack"],
                layers["sidewalk"]
            };
            List<object> kept = new List<object>();
            foreach (object item in exclusions)
            {
                // Rows may be objects of any shape; converting each to a JObject lets tag and
                // handle be read by name, and a missing tag is treated as empty.
                JObject row = JObject.FromObject(item);
                string tag = row["tag"]?.ToString() ?? "";
                string handle = row["handle"]?.ToString();
                if ((tag.Equals("major_neg", StringComparison.OrdinalIgnoreCase) || tag.Equals("major_pos", StringComparison.OrdinalIgnoreCase)) && !string.IsNullOrEmpty(handle) && HasCurveOnBothSides(tr, db, handle, alignment, context.Start, startStation, endStation))
                {
                    // A qualifying row is left out of kept even when the erase fails, so the row
                    // is removed either way while the count includes only successful erases.
                    if (TryEraseByHandle(tr, db, handle))
                    {
                        erased++;
                    }
                }
                else
                {
                    kept.Add(item);
                }
            }
            // The list is cleared and refilled rather than replaced, so the caller's list object
            // carries the result.
            exclusions.Clear();
            exclusions.AddRange(kept);
            // After the exclusion pass, the trim layers are swept for further band curves and that
            // count is added.
            erased += EraseMatchingCurves(tr, db, alignment, context, sideSign, maxOffset, trimLayers);
            return erased;
        }
        /// <summary>
        /// Erases model-space curves on the given layers and returns how many were erased. A curve
        /// qualifies only if it is not a Line, is at least 20 units long, has its midpoint within
        /// 52.5 of the context origin, and sits on the sideSign side at an offset of at least 0.2
        /// and at most maxOffset + 1. It must also reach both sides of an 8-unit station window
        /// around context.Start.
        /// </summary>
        private static int EraseMatchingCurves(Transaction tr, Database db, Alignment alignment, ApproachContext context, double sideSign, double maxOffset, HashSet<string> layers)
        {
            int erased = 0;
            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            Point3d origin = context.Origin;
            List<ObjectId> candidates = new List<ObjectId>();
            foreach (ObjectId id in modelSpace)
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Curve curve) || curve.IsErased || curve is Line || !layers.Contains(curve.Layer))
                {
                    continue;
                }
                double length;
                try
                {
                    // Length is measured along the curve; a curve whose parameters cannot be
                    // measured is skipped instead of failing the whole sweep.
                    length = curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);
                }
                catch
                {
                    continue;
                }
                if (length < 20d)
                {
                    continue;
                }
                // The point at the middle parameter stands in for the curve's position in the
                // distance, station and offset tests that follow.
                Point3d midpoint = curve.GetPointAtParameter((curve.StartParam + curve.EndParam) * 0.5);
                if (midpoint.DistanceTo(origin) > 52.5)
                {
                    continue;
                }
                if (!TryGetStationOffset(alignment, midpoint, out _, out double offset))
                {
                    continue;
                }
                // Multiplying by sideSign makes the test work for either side. With sideSign -1,
                // an offset of -3 gives 3 and passes, while an offset of 3 gives -3 and is
                // skipped.
                if (offset * sideSign < 0.2)
                {
                    continue;
                }
                // Example: with maxOffset 12, a midpoint at offset 13.5 is skipped and one at 12.8
                // is kept.
                if (Math.Abs(offset) > maxOffset + 1.0)
                {
                    continue;
                }
                // The window is 8 units of station on each side of context.Start;
                // HasCurveOnBothSides turns the handle text back into an id.
                if (HasCurveOnBothSides(tr, db, id.Handle.ToString(), alignment, context.Start, context.Start - 8.0, context.Start + 8.0))
                {
                    candidates.Add(id);
                }
            }
            // Erasing happens in a second pass, so nothing is opened for write while model space
            // is being enumerated. A failure on one id is swallowed and the remaining ids are
            // still processed.
            foreach (ObjectId id in candidates)
            {
                try
                {
                    DBObject dbObject = tr.GetObject(id, OpenMode.ForWrite);
                    if (dbObject != null && !dbObject.IsErased)
                    {
                        dbObject.Erase();
                        erased++;
                    }
                }
                catch
                {
                }
            }
            return erased;
        }
        /// <summary>
        /// Returns true when sampled points of the curve reach both the start side and the end side
        /// of the station window. Handles are hexadecimal strings. A handle that cannot be parsed,
        /// does not resolve, is not a curve or is erased gives false, as does any exception while
        /// sampling.
        /// </summary>
        private static bool HasCurveOnBothSides(Transaction tr, Database db, string handle, Alignment alignment, double centerStation, double startStation, double endStation)
        {
            ObjectId objectId;
            try
            {
                objectId = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            }
            catch
            {
                return false;
            }
            if (!objectId.IsValid)
            {
                return false;
            }
            if (!(tr.GetObject(objectId, OpenMode.ForRead) is Curve curve) || curve.IsErased)
            {
                return false;
            }
            bool reachesStart = false;
            bool reachesEnd = false;
            try
            {
                // Thirteen evenly spaced parameter samples are taken, both ends included; points
                // the alignment cannot project are skipped.
                int steps = 12;
                for (int i = 0; i <= steps; i++)
                {
                    double t = (double)i / (double)steps;
                    Point3d point = curve.GetPointAtParameter(curve.StartParam + t * (curve.EndParam - curve.StartParam));
                    if (!TryGetStationOffset(alignment, point, out double station, out _))
                    {
                        continue;
                    }
                    // The 0.5 tolerance lets a curve that stops just short of a window edge still
                    // count.
                    if (station <= startStation + 0.5)
                    {
                        reachesStart = true;
                    }
                    if (station >= endStation - 0.5)
                    {
                        reachesEnd = true;
                    }
                    // A second, looser rule also counts a point that is more than 2 units before
                    // the center and less than 5 before the window start. Example: with center 100
                    // and a window of 92 to 108, a sample at station 95 sets reachesStart and one
                    // at 104 sets reachesEnd, though neither reaches an edge.
                    if (station < centerStation - 2.0 && station > startStation - 5.0)
                    {
                        reachesStart = true;
                    }
                    if (station > centerStation + 2.0 && station < endStation + 5.0)
                    {
                        reachesEnd = true;
                    }
                }
                return reachesStart && reachesEnd;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Erases the entity for a hexadecimal handle. Returns true only if the entity was found,
        /// was not already erased and has now been erased; any exception gives false.
        /// </summary>
        private static bool TryEraseByHandle(Transaction tr, Database db, string handle)
        {
            try
            {
                ObjectId objectId = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                if (!objectId.IsValid)
                {
                    return false;
                }
                DBObject dbObject = tr.GetObject(objectId, OpenMode.ForWrite);
                if (dbObject is not null && !dbObject.IsErased)
                {
                    dbObject.Erase();
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Case-insensitive substring test. Null or empty text gives false, while an empty part
        /// matches any non-empty text.
        /// </summary>
        private static bool ContainsText(string text, string part)
        {
            return !string.IsNullOrEmpty(text) && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Decides from role text whether an entity is an edge-of-pavement line. Curb face, curb
        /// back and sidewalk roles are ruled out first, so the final clause, which accepts any
        /// remaining role containing ep and not curb, cannot pick them up.
        /// </summary>
        private static bool IsEdgePoint(ApproachEntity entity)
        {
            if (entity == null || string.IsNullOrEmpty(entity.Role))
            {
                return false;
            }
            if (ContainsText(entity.Role, "curb_face") || ContainsText(entity.Role, "curb_back") || ContainsText(entity.Role, "sidewalk"))
            {
                return false;
            }
            return ContainsText(entity.Role, ":ep_") || ContainsText(entity.Role, "ep_near") || ContainsText(entity.Role, "ep_far") || ContainsText(entity.Role, "ep_left") || ContainsText(entity.Role, "ep_right") || (ContainsText(entity.Role, "ep") && !ContainsText(entity.Role, "curb"));
        }
        /// <summary>
        /// Face entities are curb faces plus edge points, and back and sidewalk roles are rejected
        /// first. IsEdgePoint rejects curb_face roles itself, so curb_face is tested separately
        /// here.
        /// </summary>
        private static bool IsFaceEntity(ApproachEntity entity)
        {
            if (entity == null || string.IsNullOrEmpty(entity.Role))
            {
                return false;
            }
            if (ContainsText(entity.Role, "curb_back") || ContainsText(entity.Role, "sidewalk"))
            {
                return false;
            }
            return ContainsText(entity.Role, "curb_face") || IsEdgePoint(entity);
        }
        /// <summary>
        /// Maps a requested role keyword, compared without case, to one of the role tests. ep,
        /// face, back and the sidewalk aliases each route to their own test, and an unknown or null
        /// keyword gives false.
        /// </summary>
        private static bool MatchesRole(ApproachEntity entity, string role)
        {
            if (entity == null)
            {
                return false;
            }
            switch ((role ?? "").ToLowerInvariant())
            {
                case "ep":
                    return IsEdgePoint(entity);
                case "curbface":
                case "curb_face":
                    return ContainsText(entity.Role, "curb_face");
                case "face":
                    return IsFaceEntity(entity);
                case "back":
                    return ContainsText(entity.Role, "curb_back");
                case "sw":
                case "sidewalk":
                case "swouter":
                    return ContainsText(entity.Role, "sidewalk");
                default:
                    return false;
            }
        }
        /// <summary>
        /// An entity is on the far side if its orientation is exactly major_far, compared without
        /// case, or its role contains _far. That last substring also covers each of the longer far
        /// patterns listed before it.
        /// </summary>
        private static bool IsFarEntity(ApproachEntity entity)
        {
            if (entity == null)
            {
                return false;
            }
            if (string.Equals(entity.Orientation, "major_far", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return ContainsText(entity.Role, "major_far") || ContainsText(entity.Role, "ep_far") || ContainsText(entity.Role, "curb_face_far") || ContainsText(entity.Role, "curb_back_far") || ContainsText(entity.Role, "sidewalk_far") || ContainsText(entity.Role, "_far");
        }
        /// <summary>
        /// The point must lie on the sideSign side and at least max(0.35 times the width, 0.8) from
        /// the alignment. Example: width 4 gives 1.4, so an offset of 1.2 fails, and width 2 gives
        /// 0.7, which is raised to 0.8. An offset of exactly zero always fails.
        /// </summary>
        private static bool IsOnApproachSide(Alignment alignment, Point3d point, double sideSign, double width)
        {
            if (alignment is null)
            {
                return false;
            }
            if (!TryGetStationOffset(alignment, point, out _, out double offset))
            {
                return false;
            }
            double minOffset = Math.Max(Math.Abs(width) * 0.35, 0.8);
            return offset * sideSign > 0.0 && Math.Abs(offset) >= minOffset;
        }
        /// <summary>
        /// Finds where the lines leaving each alignment's located offset point cross. Each
        /// direction is the alignment's normal at its station, flipped so it points away from the
        /// corner. On false, intersection should not be used, because it may already hold a
        /// rejected point.
        /// </summary>
        private static bool TryIntersectTangents(Alignment firstAlignment, Alignment secondAlignment, Point3d corner, double firstStation, double firstOffset, double secondStation, double secondOffset, out Point3d intersection)
        {
            intersection = Point3d.Origin;
            try
            {
                Point3d firstPoint = AlignmentPointLocator.LocatePoint(firstAlignment, firstStation, firstOffset);
                Point3d secondPoint = AlignmentPointLocator.LocatePoint(secondAlignment, secondStation, secondOffset);
                Vector3d firstNormal = GetAlignmentNormal(firstAlignment, firstStation);
                Vector3d secondNormal = GetAlignmentNormal(secondAlignment, secondStation);
                Vector3d firstDirection = firstNormal;
                // This compares one unit step in each direction. If stepping along the normal
                // brings the point closer to the corner, the normal is reversed so the ray heads
                // away from the corner.
                if ((firstPoint + firstDirection - corner).LengthSqrd < (firstPoint - firstDirection - corner).LengthSqrd)
                {
                    firstDirection = -firstDirection;
                }
                Vector3d secondDirection = secondNormal;
                if ((secondPoint + secondDirection - corner).LengthSqrd < (secondPoint - secondDirection - corner).LengthSqrd)
                {
                    secondDirection = -secondDirection;
                }
                if (!TryIntersectRays(firstPoint, firstDirection, secondPoint, secondDirection, out intersection))
                {
                    return false;
                }
                // The intersection must lie behind each point, at least 0.05 against its
                // direction; a crossing ahead of either point is rejected.
                if ((firstPoint - intersection).DotProduct(firstDirection) < 0.05 || (secondPoint - intersection).DotProduct(secondDirection) < 0.05)
                {
                    return false;
                }
                // This is a plausibility band tied to the offsets. Example: offsets 6 and 8 give a
                // span of 10, so the intersection must be between 4.5 and 28 from the corner. With
                // a span of 1 or less the band is not applied.
                double span = Math.Sqrt(firstOffset * firstOffset + secondOffset * secondOffset);
                double distance = intersection.DistanceTo(corner);
                if (span > 1.0 && (distance < span * 0.45 || distance > span * 2.8))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the entity that has a handle, passes the filter's role, label and width tests,
        /// and is closest by the filter's width distance, or null if none does. For the face label,
        /// entities whose role holds ep_far or major_far are preferred when any exist. Ties on
        /// width distance are broken by role text, with a null role sorted as empty.
        /// </summary>
        private static ApproachEntity FindNearestApproach(List<ApproachEntity> entities, string role, string label, double width)
        {
            var filter = new ApproachFilter();
            filter.Role = role;
            filter.Label = label;
            filter.Width = width;
            if (entities == null || entities.Count == 0)
            {
                return null;
            }
            List<ApproachEntity> list = entities.Where((ApproachEntity entity) => !string.IsNullOrWhiteSpace(entity.Handle)).Where(filter.MatchesRole).Where(filter.MatchesLabel).Where(filter.IsNearWidth).ToList();
            if (list.Count == 0)
            {
                return null;
            }
            if (string.Equals(filter.Label, "face", StringComparison.OrdinalIgnoreCase))
            {
                List<ApproachEntity> farList = list.Where((ApproachEntity entity) => ContainsText(entity.Role, "ep_far") || ContainsText(entity.Role, "major_far")).ToList();
                if (farList.Count > 0)
                {
                    list = farList;
                }
            }
            return list.OrderBy(filter.WidthDistance).ThenBy((ApproachEntity entity) => entity.Role ?? "").FirstOrDefault();
        }
        /// <summary>
        /// Reads the step's entity array, preferring _approachEntities over approachEntities, and
        /// returns an empty list if neither is a JSON array. Non-object items, blank handles and
        /// roles containing return are skipped. A missing offsetM becomes 0, and one that cannot be
        /// converted to double throws to the caller.
        /// </summary>
        private static List<ApproachEntity> ParseApproachEntities(JObject step)
        {
            List<ApproachEntity> list = new List<ApproachEntity>();
            JArray entries = (step["_approachEntities"] as JArray) ?? (step["approachEntities"] as JArray);
            if (entries == null)
            {
                return list;
            }
            foreach (JToken item in entries)
            {
                if (!(item is JObject obj))
                {
                    continue;
                }
                string handle = obj["handle"]?.ToString();
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    string role = obj["role"]?.ToString();
                    if (!ContainsText(role, "return"))
                    {
                        ApproachEntity entity = new ApproachEntity();
                        entity.Role = role;
                        entity.Handle = handle;
                        // Side receives the layer field, so code that reads Side gets the layer
                        // name.
                        entity.Side = obj["layer"]?.ToString();
                        JToken offsetToken = obj["offsetM"];
                        double offsetM;
                        if (offsetToken == null)
                        {
                            offsetM = 0;
                        }
                        else
                        {
                            offsetM = offsetToken.Value<double>();
                        }
                        entity.Distance = offsetM;
                        // Orientation falls back from the tag to the role prefix before the first
                        // colon, then to empty. Example: the role major_neg:ep_near with no tag
                        // gives major_neg.
                        entity.Orientation = obj["tag"]?.ToString() ?? ((role != null) ? role.Split(':').FirstOrDefault() : null) ?? "";
                        list.Add(entity);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Rebuilds the step's approach entities from the stored junction. The junction is loaded
        /// by the step's junctionId or, if that is absent, by a key built from the two alignment
        /// names and the X and Y of the context origin. Any exception, such as a missing junction
        /// or a bad offset, yields an empty list.
        /// </summary>
        private static List<ApproachEntity> BuildApproachEntities(JObject step, Alignment majorAlignment, Alignment minorAlignment, ApproachContext context)
        {
            try
            {
                // Names fall back from alignmentMajor to alignment1 to the alignment's own Name,
                // and the minor name uses the same order.
                string majorName = step["alignmentMajor"]?.ToString() ?? step["alignment1"]?.ToString() ?? majorAlignment?.Name;
                string minorName = step["alignmentMinor"]?.ToString() ?? step["alignment2"]?.ToString() ?? minorAlignment?.Name;
                JObject junction = JunctionStore.LoadJunction(step["junctionId"]?.ToString() ?? JunctionStore.BuildTokenKey(majorName, minorName, context.Origin.X, context.Origin.Y));
                JArray elements = (junction["elements"] as JArray) ?? new JArray();
                JArray entries = new JArray();
                // Elements with the status removed are left out; any other status, or none, is
                // kept.
                foreach (JObject element in from candidate in elements.OfType<JObject>()
                                            where (candidate["status"]?.ToString() ?? "") != "removed"
                                            select candidate)
                {
                    string stepName = element["step"]?.ToString() ?? "";
                    string family = element["family"]?.ToString() ?? "";
                    // An element qualifies if its step is draw_approach_bands or its family is
                    // band, both compared without case.
                    if (!string.Equals(stepName, "draw_approach_bands", StringComparison.OrdinalIgnoreCase) && !string.Equals(family, "band", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    JArray handles = element["handles"] as JArray;
                    if (handles != null && handles.Count != 0)
                    {
                        JObject entry = new JObject();
                        entry["role"] = element["id"];
                        // Only the first handle of each element becomes an entry, and elements
                        // without handles produce no entry.
                        entry["handle"] = handles[0];
                        entry["layer"] = element["layer"];
                        // This uses the same tag fallback as ParseApproachEntities: the element's
                        // tag, otherwise the id prefix before the first colon.
                        entry["tag"] = element["tag"] ?? ((element["id"] != null) ? element["id"].ToString().Split(':').FirstOrDefault() : null);
                        entry["offsetM"] = element["geom"]?["offsetM"] ?? (JToken)0;
                        entries.Add(entry);
                    }
                }
                if (entries.Count == 0)
                {
                    return new List<ApproachEntity>();
                }
                // The array is written onto the step so ParseApproachEntities can read it. Because
                // that key is read before approachEntities, it also takes precedence in later
                // parses of this step. With no entries, the step is left unchanged.
                step["_approachEntities"] = entries;
                return ParseApproachEntities(step);
            }
            catch
            {
                return new List<ApproachEntity>();
            }
        }
        /// <summary>
        /// Handles each entity, other than the one with keepHandle, that belongs to the tag, has an
        /// edge-point role and has a Distance within 0.05 of offset. RefreshCurbEntries is called
        /// with just that entity and the given tangent and corner points. Each call's exceptions
        /// are swallowed, so one failure does not stop the rest.
        /// </summary>
        private static void EraseEdgeEntities(Transaction tr, Database db, List<ApproachEntity> entities, string tag, double offset, Point3d tangentPoint, Point3d corner, string keepHandle)
        {
            if (entities is null)
            {
                return;
            }
            foreach (ApproachEntity item in entities)
            {
                // An entity belongs to the tag if its orientation equals the tag or its role
                // contains the tag followed by a colon, so tag major_pos matches the role
                // major_pos:ep_near. A Distance of 6.03 against an offset of 6.0 passes, but 6.1
                // does not.
                if (!(item.Handle == keepHandle) && (string.Equals(item.Orientation, tag, StringComparison.OrdinalIgnoreCase) || ContainsText(item.Role, tag + ":")) && (ContainsText(item.Role, ":ep_") || ContainsText(item.Role, "ep_near") || ContainsText(item.Role, "ep_far") || ContainsText(item.Role, "ep_left") || ContainsText(item.Role, "ep_right")) && !(Math.Abs(item.Distance - offset) > 0.05))
                {
                    try
                    {
                        RefreshCurbEntries(tr, db, new List<ApproachEntity>
                        {
                            item
                        }, tag, offset, tangentPoint, corner);
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Builds one fillet arc between two offset lines, appends it to model space on the given
        /// layer and records it. It then updates the entities for both tags with their tangent
        /// points. Failures are reported through messages instead of being thrown.
        /// </summary>
        private static void DrawTangentFillet(Transaction tr, Database db, Alignment firstAlignment, Alignment secondAlignment, double firstStation, double firstOffset, double secondStation, double secondOffset, double radius, string layer, string label, Point3d corner, string firstTag, string secondTag, List<object> records, List<string> messages, List<ApproachEntity> entities)
        {
            try
            {
                if (!TryFindFillet(firstAlignment, secondAlignment, corner, firstStation, firstOffset, secondStation, secondOffset, radius, out var arc, out var tangentA, out var tangentB))
                {
                    // The radius is formatted with two decimals, so R=3.5 appears as R=3.50.
                    messages.Add($"Skipped {label}: FilletArc failed (no tangent fillet at R={radius:F2})");
                    return;
                }
                arc.Layer = layer;
                ObjectId objectId = PolylineHelpers.AppendToModelSpace(tr, db, arc);
                // The record holds the label, the new handle, the layer, the radius, the kind
                // tangent, both tangent points and the arc center.
                records.Add(new TangentRecord<string, string, string, double, string, RoundedPoint<double, double>, RoundedPoint<double, double>, RoundedPoint<double, double>>(label, objectId.Handle.ToString(), layer, radius, "tangent", new RoundedPoint<double, double>(tangentA.X, tangentA.Y), new RoundedPoint<double, double>(tangentB.X, tangentB.Y), new RoundedPoint<double, double>(arc.Center.X, arc.Center.Y)));
                Point3d firstTangentPoint = new Point3d(tangentA.X, tangentA.Y, 0.0);
                Point3d secondTangentPoint = new Point3d(tangentB.X, tangentB.Y, 0.0);
                // These calls run after the arc is appended, so an exception here leaves the arc
                // and its record in place and adds a message.
                RefreshCurbEntries(tr, db, entities, firstTag, firstOffset, firstTangentPoint, corner);
                RefreshCurbEntries(tr, db, entities, secondTag, secondOffset, secondTangentPoint, corner);
            }
            catch (Exception ex)
            {
                messages.Add(label + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Finds a tangent fillet of the given radius between the two rays leaving the located
        /// offset points, each ray pointing away from the corner. Radii below 0.05 are refused. A
        /// direct construction is tried first. If it fails, helper-made fillets are tried with a
        /// hint and then without one, and only a placement that IsValidRampPlacement accepts is
        /// returned.
        /// </summary>
        private static bool TryFindFillet(Alignment firstAlignment, Alignment secondAlignment, Point3d corner, double firstStation, double firstOffset, double secondStation, double secondOffset, double radius, out Arc arc, out Point2d tangentA, out Point2d tangentB)
        {
            arc = null;
            tangentB = (tangentA = default(Point2d));
            if (radius < 0.05)
            {
                return false;
            }
            Point3d firstPoint = AlignmentPointLocator.LocatePoint(firstAlignment, firstStation, firstOffset);
            Point3d secondPoint = AlignmentPointLocator.LocatePoint(secondAlignment, secondStation, secondOffset);
            Vector3d firstNormal = GetAlignmentNormal(firstAlignment, firstStation);
            Vector3d secondNormal = GetAlignmentNormal(secondAlignment, secondStation);
            Vector3d firstDirection = firstNormal;
            if ((firstPoint + firstDirection - corner).LengthSqrd < (firstPoint - firstDirection - corner).LengthSqrd)
            {
                firstDirection = -firstDirection;
            }
            Vector3d secondDirection = secondNormal;
            if ((secondPoint + secondDirection - corner).LengthSqrd < (secondPoint - secondDirection - corner).LengthSqrd)
            {
                secondDirection = -secondDirection;
            }
            if (!TryIntersectRays(firstPoint, firstDirection, secondPoint, secondDirection, out var intersection))
            {
                return false;
            }
            // This is stricter than TryIntersectTangents: the intersection must lie at least 0.5
            // behind each point, against its direction.
            if ((firstPoint - intersection).DotProduct(firstDirection) < 0.5 || (secondPoint - intersection).DotProduct(secondDirection) < 0.5)
            {
                return false;
            }
            double span = Math.Sqrt(firstOffset * firstOffset + secondOffset * secondOffset);
            double distance = intersection.DistanceTo(corner);
            if (span > 1.0 && (distance < span * 0.45 || distance > span * 2.8))
            {
                return false;
            }
            // Each ray is extended 80 units so the fillet helpers get a three-point corner, with
            // the intersection as the middle vertex.
            Point3d firstStretch = firstPoint + firstDirection * 80.0;
            Point3d secondStretch = secondPoint + secondDirection * 80.0;
            Point2d intersection2d = new Point2d(intersection.X, intersection.Y);
            Point2d firstStretch2d = new Point2d(firstStretch.X, firstStretch.Y);
            Point2d secondStretch2d = new Point2d(secondStretch.X, secondStretch.Y);
            if (TryBuildArc(intersection, firstDirection, secondDirection, radius, corner, firstAlignment, firstStation, firstOffset, secondAlignment, secondStation, secondOffset, out arc, out tangentA, out tangentB))
            {
                return true;
            }
            // This is the corner reflected through the intersection. Example: intersection (10,10)
            // and corner (4,6) give (16,14), on the side away from the corner.
            Point2d mirrorPoint = new Point2d(2.0 * intersection.X - corner.X, 2.0 * intersection.Y - corner.Y);
            Point2d?[] hints = new Point2d?[2]
            {
                mirrorPoint,
                null
            };
            foreach (Point2d? hint in hints)
            {
                Arc candidate = ((!hint.HasValue) ? PolylineHelpers.CreateFilletArc(firstStretch2d, intersection2d, secondStretch2d, radius, out tangentA, out tangentB) : PolylineHelpers.CreateFilletArcWithHint(firstStretch2d, intersection2d, secondStretch2d, radius, hint, out tangentA, out tangentB));
                if (candidate == null)
                {
                    continue;
                }
                // A rejected candidate is disposed here because it will not be returned.
                if (!IsValidRampPlacement(candidate, intersection, firstDirection, secondDirection, corner, firstAlignment, firstStation, firstOffset, secondAlignment, secondStation, secondOffset, tangentA, tangentB, null, null))
                {
                    candidate.Dispose();
                    continue;
                }
                arc = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds the arc directly. Each ray line through the intersection is shifted by the
        /// radius, perpendicular to itself and away from the corner, and the crossing of the two
        /// shifted lines is the center. Projecting the center back onto each ray gives the tangent
        /// points, which must lie at least 0.05 along each ray.
        /// </summary>
        private static bool TryBuildArc(Point3d intersection, Vector3d firstDirection, Vector3d secondDirection, double radius, Point3d corner, Alignment firstAlignment, double firstStation, double firstOffset, Alignment secondAlignment, double secondStation, double secondOffset, out Arc arc, out Point2d tangentA, out Point2d tangentB)
        {
            arc = null;
            tangentB = (tangentA = default(Point2d));
            Point2d center;
            Vector2d firstAxis = new Vector2d(firstDirection.X, firstDirection.Y).GetNormal();
            Vector2d secondAxis = new Vector2d(secondDirection.X, secondDirection.Y).GetNormal();
            Vector2d toCorner = new Vector2d(corner.X - intersection.X, corner.Y - intersection.Y);
            // When the corner coincides with the intersection, there is no side to shift away
            // from, so no arc is built.
            if (toCorner.Length < 1E-09)
            {
                return false;
            }
            Vector2d firstShift = new Vector2d(-firstAxis.Y, firstAxis.X);
            Vector2d secondShift = new Vector2d(-secondAxis.Y, secondAxis.X);
            // A perpendicular whose dot product with the corner vector is positive points toward
            // the corner, so it is flipped.
            if (firstShift.DotProduct(toCorner) > 0.0)
            {
                firstShift = -firstShift;
            }
            if (secondShift.DotProduct(toCorner) > 0.0)
            {
                secondShift = -secondShift;
            }
            Point2d origin = new Point2d(intersection.X, intersection.Y);
            Point2d firstShifted = origin + firstShift * radius;
            Point2d secondShifted = origin + secondShift * radius;
            if (!IntersectLines(firstShifted, firstAxis, secondShifted, secondAxis, out center))
            {
                return false;
            }
            double firstDistance = (center - origin).DotProduct(firstAxis);
            double secondDistance = (center - origin).DotProduct(secondAxis);
            if (firstDistance < 0.05 || secondDistance < 0.05)
            {
                return false;
            }
            tangentA = origin + firstAxis * firstDistance;
            tangentB = origin + secondAxis * secondDistance;
            Point3d center3d = new Point3d(center.X, center.Y, 0.0);
            // The center may not be nearer the corner than the intersection, beyond a 0.05
            // tolerance, which rejects a circle on the corner's side.
            if (center3d.DistanceTo(corner) + 0.05 < intersection.DistanceTo(corner))
            {
                return false;
            }
            if (!IsValidRampPlacement(null, intersection, firstDirection, secondDirection, corner, firstAlignment, firstStation, firstOffset, secondAlignment, secondStation, secondOffset, tangentA, tangentB, center3d, radius))
            {
                return false;
            }
            // These are the angles of each tangent point around the center, in radians from the
            // positive X axis.
            double startAngle = Math.Atan2(tangentA.Y - center.Y, tangentA.X - center.X);
            double endAngle = Math.Atan2(tangentB.Y - center.Y, tangentB.X - center.X);
            double sweep = endAngle - startAngle;
            // The sweep is normalized into the range from 0 up to but not including 2π. Example:
            // start -2.8 and end 2.8 give 5.6, which is more than π, so the angles are swapped and
            // the arc runs from 2.8 through π to -2.8, about 0.68 radians.
            while (sweep < 0.0)
            {
                sweep += Math.PI * 2.0;
            }
            while (sweep >= Math.PI * 2.0)
            {
                sweep -= Math.PI * 2.0;
            }
            bool isMinor = sweep <= Math.PI;
            // AutoCAD arcs run counterclockwise from the start angle to the end angle, so this
            // order gives the arc of at most a half turn between the tangent points.
            arc = new Arc(center3d, radius, isMinor ? startAngle : endAngle, isMinor ? endAngle : startAngle);
            try
            {
                double param = 0.5 * (arc.StartParam + arc.EndParam);
                Point3d midArc = arc.GetPointAtParameter(param);
                Point3d tangentMid = new Point3d(0.5 * (tangentA.X + tangentB.X), 0.5 * (tangentB.Y + tangentA.Y), 0.0);
                // The arc's midpoint may not be farther from the corner than the chord's midpoint
                // plus 0.05, which rejects an arc that bulges away from the corner.
                if (midArc.DistanceTo(corner) > tangentMid.DistanceTo(corner) + 0.05)
                {
                    arc.Dispose();
                    arc = null;
                    return false;
                }
            }
            catch
            {
                // On any failure, the arc already built is disposed and arc is set to null.
                arc?.Dispose();
                arc = null;
                return false;
            }
            return true;
        }
    }
}
