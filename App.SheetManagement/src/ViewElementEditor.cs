/*
 * Runs a set of JSON commands that copy or mirror, delete, move and rotate elements, and recreate
 * tags on copied elements. ExecuteCommand matches a lowercased command name to one handler; each
 * handler resolves the target document through DocumentResolver and reports errors as a serialized
 * result string instead of throwing. CopyInView is the main path: it picks source elements from
 * explicit ids, categories or one dependency level, builds a translation or mirror Transform, adds
 * the tags and dimensions attached to those sources, and copies them in weighted batches with one
 * transaction per batch. CopyTagsInView is shared by CopyInView's tag-only path, its optional step
 * of copying tags to other views, and CopyTags; it pairs original and new element ids to place new
 * tags on the copies. In level mode the caller calls CopyInView once per level, guided by
 * has_next_level and next_level, and can pass the returned tag_pairs back in so that the last
 * level can tag every copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace App.SheetManagement
{
    /// <summary>Batch copy / mirror, delete, move, rotate and tag copying for elements of a view.</summary>
    internal sealed class ViewElementEditor
    {
        /// <summary>
        /// Used only by ResolveElementIds, when the request gives neither ids nor categories and
        /// its dxh flag equals dxi.
        /// </summary>
        private static readonly BuiltInCategory[] FallbackCategories = new[] { BuiltInCategory.OST_CLines };
        /// <summary>
        /// Limit on the total weight of one copy batch, where each element weighs 1 plus its
        /// curtain mullions and panels. For example, a curtain wall with 20 parts weighs 21 and
        /// goes into a batch of its own, because a batch is only closed when it already holds
        /// something.
        /// </summary>
        private const int MaxBatchWeight = 15;
        /// <summary>
        /// Checked against the filtered source count before attached annotations and curtain parts
        /// are added. A larger selection is refused outright, not cut down.
        /// </summary>
        private const int MaxElementCount = 400;

        /// <summary>Ordered by dependency depth (level 0 first).</summary>
        private static readonly (string Name, BuiltInCategory[] Categories)[] DependencyLevels = new[]
        {
            ("软挂 (直属视图)", new[] {
                BuiltInCategory.OST_Mass,
                BuiltInCategory.OST_RoomTags,
                BuiltInCategory.OST_AreaTags,
                BuiltInCategory.OST_RoomSeparationLines,
                BuiltInCategory.OST_AreaSchemeLines,
                BuiltInCategory.OST_FabricationHangerTags,
                BuiltInCategory.OST_Elev,
                BuiltInCategory.OST_Viewers,
                BuiltInCategory.OST_Walls,
                BuiltInCategory.OST_Levels,
                BuiltInCategory.OST_Grids,
            }),
            ("硬挂 (房间/区域/空间)", new[] {
                BuiltInCategory.OST_Rooms,
                BuiltInCategory.OST_Areas,
                BuiltInCategory.OST_MEPSpaces,
            }),
            ("依赖父级 (墙/放置构件/管件等)", new[] {
                BuiltInCategory.OST_Doors,
                BuiltInCategory.OST_Windows,
                BuiltInCategory.OST_GenericModel,
                BuiltInCategory.OST_GenericAnnotation,
                BuiltInCategory.OST_GenericModelTags,
                BuiltInCategory.OST_CurtainWallMullions,
                BuiltInCategory.OST_CurtainWallPanels,
                BuiltInCategory.OST_CurtaSystem,
                BuiltInCategory.OST_Parts,
                BuiltInCategory.OST_KeynoteTags,
                BuiltInCategory.OST_StairsRailing,
                BuiltInCategory.OST_StairsLandings,
                BuiltInCategory.OST_StairsRuns,
                BuiltInCategory.OST_Stairs,
                BuiltInCategory.OST_FabricationPipeworkTags,
                BuiltInCategory.OST_FabricationDuctworkTags,
                BuiltInCategory.OST_PointLoads,
                BuiltInCategory.OST_LineLoads,
                BuiltInCategory.OST_SketchLines,
                BuiltInCategory.OST_RailingHandRail,
                BuiltInCategory.OST_Railings,
                BuiltInCategory.OST_Cornices,
                BuiltInCategory.OST_FabricationHangers,
                BuiltInCategory.OST_FabricationContainment,
                BuiltInCategory.OST_FabricationContainmentTags,
                BuiltInCategory.OST_DetailComponents,
            }),
            ("按 cur 写法软挂对待 (直属视图)", new[] {
                BuiltInCategory.OST_Matchline,
                BuiltInCategory.OST_LightingFixtureTags,
            }),
        };

        /// <summary>
        /// The command is lowercased with the invariant culture before it is compared, so the
        /// StringTable names must be lowercase to match. An unknown command returns a failure
        /// result that includes the original command text.
        /// </summary>
        public string ExecuteCommand(JObject parameters, string command, UIApplication app)
        {
            string result;
            string name = command.ToLowerInvariant();
            if (name == StringTable.dtq())
                result = CopyInView(parameters, app);
            else if (name == StringTable.dtr())
                result = DeleteElements(parameters, app);
            else if (name == StringTable.dts())
                result = MoveElements(parameters, app);
            else if (name == StringTable.dtt())
                result = RotateElements(parameters, app);
            else if (name == StringTable.dtu())
                result = CopyTags(parameters, app);
            else
                result = JsonHelper.SerializeResult(StringTable.dtv() + command + StringTable.GetString286());
            return result;
        }

        /// <summary>
        /// Runs in stages, each of which can return early: a level preview, a tag-only copy, a
        /// mirror request that returns bounds because it has no mirror line yet, and then the real
        /// copy. A mirror may therefore take two calls: the first returns the extents and the
        /// second supplies the line.
        /// </summary>
        private static string CopyInView(JObject o, UIApplication app)
        {
            (UIDocument uiDoc, Document doc) = DocumentResolver.FindTargetUIDocument(app);
            if (doc == null || uiDoc == null)
                return JsonHelper.SerializeResult(StringTable.GetString287());

            // ResolveView returns null when the id parses but does not name a View. The next line
            // then falls back to the active view, so an id that is not a view makes the copy
            // happen in the active view.
            View view = ResolveView(doc, uiDoc, o[StringTable.ctg()]?.ToString());
            if (view == null) view = uiDoc.ActiveView;
            if (view == null)
                return JsonHelper.SerializeResult(StringTable.dtw());
            // Copying works in the view's own plane, and AddAttachedAnnotations also skips 3D
            // views, so 3D views are refused here before anything is collected.
            if (view.ViewType == ViewType.ThreeD)
                return JsonHelper.SerializeResult(StringTable.dtx());

            bool byLevel = o[StringTable.dty()]?.ToObject<bool>() ?? false;
            bool previewLevels = o[StringTable.dtz()]?.ToObject<bool>() ?? false;
            bool tagsOnly = o[StringTable.dua()]?.ToObject<bool>() ?? false;
            JToken levelToken = o[StringTable.dub()];
            // Both a missing key and an explicit JSON null leave level as null. Later, in level
            // mode, a null level is an error.
            int? level = levelToken == null ? null : levelToken.ToObject<int?>();

            // The preview only counts elements and changes nothing. The preview flag is ignored
            // unless by-level mode is also on.
            if (byLevel && previewLevels)
                return JsonHelper.SerializeObject(BuildLevelPreview(doc, view));

            // The tag-only path copies no elements. It recreates tags for the given id pairs in
            // every printable view except this one.
            if (tagsOnly)
            {
                // Pairs with missing, non-numeric or non-positive ids are dropped, so a request
                // whose pairs are all invalid fails here as empty.
                List<object> pairs = ParseTagPairs(o[StringTable.duc()] as JArray);
                if (pairs.Count == 0)
                    return JsonHelper.SerializeResult(StringTable.dud());
                Transform tagTransform = null;
                // The comparison is case-insensitive, which matches the lowercasing used for mode
                // further down. When the mode is not a mirror, tagTransform stays null and
                // CopyTagsInView places each tag by the distance between the original element and
                // its copy.
                if (o[StringTable.due()]?.ToString()?.Equals(StringTable.duf(), StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    try
                    {
                        tagTransform = CreateMirrorTransformFromLine(o);
                    }
                    catch (Exception ex)
                    {
                        return JsonHelper.SerializeResult(string.Concat(StringTable.dug(), ex.Message));
                    }
                }
                var (onlyTagCount, onlyTagViews) = CopyTagsToOtherViews(doc, view, pairs, tagTransform);
                return JsonHelper.SerializeObject(new
                {
                    success = true,
                    tags_only = true,
                    view_id = view.Id.Value,
                    view_name = view.Name,
                    tags_copied = onlyTagCount,
                    views = onlyTagViews,
                    message = $"{StringTable.duh()}{onlyTagCount}{StringTable.dui()}{onlyTagViews.Count}{StringTable.duj()}"
                });
            }

            // Missing keys fall back to StringTable defaults. Mode, axis and side are lowercased,
            // so the comparisons below against StringTable values are exact string equality.
            string mode = o[StringTable.due()]?.ToString()?.ToLowerInvariant() ?? StringTable.duk();
            string axis = o[StringTable.dul()]?.ToString()?.ToLowerInvariant() ?? StringTable.dum();
            string side = o[StringTable.dun()]?.ToString()?.ToLowerInvariant() ?? StringTable.duo();
            double offset = o[StringTable.dup()]?.ToObject<double>() ?? 10d;

            Transform transform;
            try
            {
                // A mirror whose axis equals duq needs a line under the dur key. Without one, the
                // call returns the XY extents of the elements so that the caller can choose a line
                // and call again.
                if (mode == StringTable.duf() && axis == StringTable.duq())
                {
                    JObject mirrorLine = o[StringTable.dur()] as JObject;
                    if (mirrorLine == null)
                    {
                        // In level mode the extents cover every level's elements, not only the
                        // requested one, so the same mirror line can serve each level's call.
                        List<ElementId> boundsIds = byLevel ? CollectAllLevelElements(doc, view) : ResolveElementIds(o, doc, view);
                        var extent = GetBounds(doc, view, boundsIds);
                        if (!extent.HasValue)
                            return JsonHelper.SerializeResult(StringTable.dus());
                        return JsonHelper.SerializeObject(new
                        {
                            success = true,
                            stage = StringTable.dut(),
                            axis = axis,
                            side = side,
                            offset = offset,
                            bounds = new
                            {
                                min_x = extent.Value.MinX,
                                max_x = extent.Value.MaxX,
                                min_y = extent.Value.MinY,
                                max_y = extent.Value.MaxY
                            },
                            message = StringTable.duu()
                        });
                    }
                    // This branch reads the line from the dur key. CreateTransform's mirror path
                    // instead reads it from dxp through CreateMirrorTransformFromLine.
                    transform = CreateMirrorTransform(mirrorLine[StringTable.GetString302()] as JObject, mirrorLine[StringTable.GetString303()] as JObject);
                }
                else
                {
                    // For a mirror this reads the dxp line; for any other mode it builds a
                    // translation from the dwm offset. Both throw ArgumentException when their
                    // object is missing, and the catch below turns that into a failure result.
                    transform = CreateTransform(o, mode);
                }
            }
            catch (Exception ex)
            {
                return JsonHelper.SerializeResult(string.Concat(StringTable.duv(), ex.Message));
            }

            // Annotations are included by default. With this false, only the model elements and
            // their curtain parts are copied.
            bool includeAnnotations = o[StringTable.duw()]?.ToObject<bool>() ?? true;
            bool copyTagsToViews = o[StringTable.dux()]?.ToObject<bool>() ?? false;
            string levelName = null;
            List<ElementId> sourceIds;

            if (byLevel)
            {
                // Level mode requires an index. The range check that follows accepts 0 through
                // DependencyLevels.Length - 1, which is 3 with the four groups defined above.
                if (!level.HasValue)
                    return JsonHelper.SerializeResult(StringTable.duy());
                var levelGroup = GetDependencyLevel(level.Value);
                if (!levelGroup.HasValue)
                    return JsonHelper.SerializeResult($"{StringTable.duz()}{level}{StringTable.dva()}{DependencyLevels.Length - 1}{StringTable.GetString301()}");
                levelName = levelGroup.Value.Name;
                sourceIds = CollectLevelElements(doc, view, levelGroup.Value.Categories);
                // An empty level counts as a success, not an error, so a caller stepping through
                // levels can go on to the next one. The incoming tag pairs are echoed back
                // unchanged so the list of pairs is kept across calls.
                if (sourceIds.Count == 0)
                {
                    // For example, an empty level 1 gives has_next_level true and next_level 2. An
                    // empty level 3 ends the sequence with next_level null.
                    bool emptyHasNext = level < DependencyLevels.Length - 1;
                    int? emptyNextLevel = emptyHasNext ? level + 1 : null;
                    return JsonHelper.SerializeObject(new
                    {
                        success = true,
                        empty_level = true,
                        level = level.Value,
                        level_name = levelName,
                        source_count = 0,
                        copied_count = 0,
                        batch_count = 0,
                        copied_ids = Array.Empty<object>(),
                        tag_pairs = ParseTagPairs(o[StringTable.duc()] as JArray),
                        has_next_level = emptyHasNext,
                        next_level = emptyNextLevel,
                        message = $"{StringTable.dvb()}{levelName}{StringTable.dvc()}{view.Name}{StringTable.dvd()}"
                    });
                }
            }
            else
            {
                sourceIds = ResolveElementIds(o, doc, view);
            }

            if (sourceIds.Count == 0)
                return JsonHelper.SerializeResult(StringTable.dve());
            // The message names the level, or a StringTable label when not in level mode, and
            // states the limit, so the caller can narrow the selection.
            if (sourceIds.Count > MaxElementCount)
                return JsonHelper.SerializeResult($"{StringTable.dvf()}{sourceIds.Count}{StringTable.dvg()}{levelName ?? StringTable.dvh()}{StringTable.dvi()}{StringTable.dvj()}{MaxElementCount}{StringTable.dvk()}");

            List<ElementId> sources = sourceIds.ToList();
            int sourceCount = sources.Count;
            // attachedCount is the number of tags and dimensions attached to the whole source set.
            // It is reported in the result, but the actual copy list is rebuilt for each batch
            // below.
            var withAnnotations = new List<ElementId>(sources);
            if (includeAnnotations)
                AddAttachedAnnotations(doc, view, sources, withAnnotations);
            int attachedCount = withAnnotations.Count - sourceCount;

            var copiedIds = new List<long>();
            var annotationIds = new List<long>();
            var idMap = new List<object>();
            int batchCount = 0;
            var options = new CopyPasteOptions();

            // The annotations for each batch are collected again from only that batch's hosts, so
            // each tag or dimension goes in the same CopyElements call as the element it
            // references.
            foreach (List<ElementId> batch in SplitIntoBatches(doc, sources, MaxBatchWeight))
            {
                // Curtain mullions and panels are filtered out of the sources by
                // IsIndependentElement. This is the only place they enter, placed right after
                // their curtain wall.
                var toCopy = new List<ElementId>(ExpandWithCurtainParts(doc, batch));
                if (includeAnnotations)
                    AddAttachedAnnotations(doc, view, batch, toCopy);

                // Each batch commits on its own. If a later batch fails, the earlier batches stay
                // in the model, and the failure message reports how many copies were already made.
                using (var transaction = new Transaction(doc, $"{StringTable.dvl()}{levelName ?? StringTable.dvm()}{StringTable.dvn()}{batchCount + 1}"))
                {
                    transaction.Start();
                    try
                    {
                        // Copies within the same view, with the transform applied. A mirror
                        // transform produces reflected copies instead of moved ones.
                        ICollection<ElementId> created = ElementTransformUtils.CopyElements(view, toCopy, view, transform, options);
                        transaction.Commit();
                        List<ElementId> createdList = created.ToList();
                        var map = new Dictionary<long, long>();
                        // Pairs each source with its copy by position, toCopy[i] with
                        // createdList[i], up to the length of the shorter list.
                        for (int i = 0; i < toCopy.Count && i < createdList.Count; i++)
                        {
                            map[toCopy[i].Value] = createdList[i].Value;
                        }
                        // Created elements are split by IsAnnotation, so copied tags and
                        // dimensions, spot dimensions included, go to annotation_ids and
                        // everything else to copied_ids.
                        foreach (ElementId createdId in createdList)
                        {
                            if (IsAnnotation(doc.GetElement(createdId)))
                                annotationIds.Add(createdId.Value);
                            else
                                copiedIds.Add(createdId.Value);
                        }
                        // Only the batch's own sources go into idMap. The pairs are therefore
                        // element-to-copy pairs that can be used to tag the copies; attached
                        // annotations and curtain parts are left out.
                        foreach (ElementId sourceId in batch)
                        {
                            if (map.TryGetValue(sourceId.Value, out long mappedId))
                                idMap.Add(new { originalId = sourceId.Value, newId = mappedId });
                        }
                        batchCount++;
                    }
                    catch (Exception ex)
                    {
                        // Rolls back only the failing batch. Any elements copied by earlier
                        // batches stay in the model.
                        transaction.RollBack();
                        string failure = $"{StringTable.dvo()}{levelName ?? StringTable.dvm()}{StringTable.dvp()}{batchCount + 1}{StringTable.cpo()}{ex.Message}{StringTable.dfa()}";
                        string progress = batchCount <= 0 ? StringTable.dvq() : $"{copiedIds.Count}{StringTable.dvr()}";
                        return JsonHelper.SerializeResult(string.Concat(failure, progress));
                    }
                }
            }

            int annotationCount = annotationIds.Count;
            // Pairs passed in from earlier level calls are combined with this call's idMap, so in
            // level mode the list grows from call to call until the last level uses it.
            List<object> tagPairs = ParseTagPairs(o[StringTable.duc()] as JArray);
            foreach (object entry in idMap)
            {
                // idMap holds anonymous objects. Converting them to JObject lets the two ids be
                // read back by property name.
                JObject pair = entry as JObject ?? JObject.FromObject(entry);
                tagPairs.Add(new
                {
                    originalId = pair["originalId"]?.ToObject<long>() ?? 0L,
                    newId = pair["newId"]?.ToObject<long>() ?? 0L
                });
            }

            var tagViews = new List<object>();
            int tagCount = 0;
            bool isLastLevel = byLevel && level == DependencyLevels.Length - 1;
            // In level mode, tags go to other views only on the last level, once every level's
            // pairs have been gathered. Whatever transform this call uses is applied to all of
            // those pairs.
            if (copyTagsToViews && tagPairs.Count > 0 && (!byLevel || isLastLevel))
            {
                (tagCount, tagViews) = CopyTagsToOtherViews(doc, view, tagPairs, transform);
            }

            // Side and offset are reported only when the axis equals duq; for any other axis they
            // are null in the result.
            bool isAutoAxis = axis == StringTable.duq();
            string axisSide = isAutoAxis ? side : null;
            double? axisOffset = isAutoAxis ? offset : null;
            bool hasNext = byLevel && level < DependencyLevels.Length - 1;
            int? nextLevel = hasNext ? level + 1 : null;

            string summary = $"{StringTable.dvb()}{levelName ?? StringTable.dvm()}{StringTable.dvu()}{copiedIds.Count}{StringTable.dvv()}{annotationCount}{StringTable.dvw()}{StringTable.dvx()}{view.Name}{StringTable.dtb()}{batchCount}{StringTable.dvy()}";
            // The note names the next level in level mode, gives a StringTable text after the last
            // level, and is empty-like (dio) when not in level mode.
            string nextNote;
            if (hasNext)
                nextNote = $"{StringTable.dwa()}{level + 1}{StringTable.GetString301()}";
            else if (!byLevel)
                nextNote = StringTable.dio();
            else
                nextNote = StringTable.dvz();
            string tagNote = tagCount <= 0 ? StringTable.dio() : $"{StringTable.dwb()}{tagCount}{StringTable.dwc()}";

            return JsonHelper.SerializeObject(new
            {
                success = true,
                axis = axis,
                side = axisSide,
                offset = axisOffset,
                mode = mode,
                by_level = byLevel,
                level = level,
                level_name = levelName,
                view_id = view.Id.Value,
                view_name = view.Name,
                source_count = sourceCount,
                attached_count = attachedCount,
                batch_count = batchCount,
                copied_count = copiedIds.Count,
                annotation_count = annotationCount,
                copied_ids = copiedIds,
                annotation_ids = annotationIds,
                id_map = idMap,
                tag_pairs = tagPairs,
                has_next_level = hasNext,
                next_level = nextLevel,
                copy_tags = copyTagsToViews,
                tag_views = tagViews,
                tags_copied = tagCount,
                message = string.Concat(summary, nextNote, tagNote)
            });
        }

        /// <summary>
        /// Counts the elements in each dependency level of the view without opening a transaction.
        /// Each count comes from CollectLevelElements, so Levels and Grids listed in level 0 are
        /// never counted, because IsCopyableElement rejects them.
        /// </summary>
        private static object BuildLevelPreview(Document doc, View view)
        {
            var levels = new List<object>();
            int total = 0;
            // Counts use the same filters as copying, so the preview matches what each level would
            // copy. No category is in more than one level, so the total counts each element once.
            for (int i = 0; i < DependencyLevels.Length; i++)
            {
                var group = DependencyLevels[i];
                int count = CollectLevelElements(doc, view, group.Categories).Count;
                total += count;
                levels.Add(new
                {
                    level = i,
                    name = group.Name,
                    categories = group.Categories.Select(category => category.ToString()).ToArray(),
                    count = count
                });
            }
            return new
            {
                success = true,
                preview = true,
                view_id = view.Id.Value,
                view_name = view.Name,
                total_count = total,
                level_count = DependencyLevels.Length,
                levels = levels,
                message = $"{StringTable.dwd()}{view.Name}{StringTable.dfd()}{total}{StringTable.dwe()}{DependencyLevels.Length}{StringTable.dwf()}" + StringTable.dwg()
            };
        }

        /// <summary>
        /// Returns null for any index outside the table, for example -1 or 4, and CopyInView
        /// reports that as an out-of-range error.
        /// </summary>
        private static (string Name, BuiltInCategory[] Categories)? GetDependencyLevel(int index)
        {
            if (index < 0 || index >= DependencyLevels.Length)
                return null;
            return DependencyLevels[index];
        }

        /// <summary>
        /// The HashSet removes ids that match more than one category. The filter then keeps only
        /// elements that would really be copied, so curtain mullions and panels listed in level 2
        /// are always removed here; ExpandWithCurtainParts brings them back later.
        /// </summary>
        private static List<ElementId> CollectLevelElements(Document doc, View view, BuiltInCategory[] categories)
        {
            var ids = new HashSet<long>();
            foreach (BuiltInCategory category in categories)
            {
                ids.UnionWith(CollectCategoryIds(doc, view, category));
            }
            return ids
                .Select(id => doc.GetElement(new ElementId(id)))
                .Where(element => element != null && IsCopyableElement(element) && IsIndependentElement(element))
                .Select(element => element.Id)
                .ToList();
        }

        /// <summary>
        /// Reads each id through ToString and long.TryParse, so both JSON numbers and numeric
        /// strings are accepted. A null array gives an empty list, and any pair with an id of zero
        /// or less is skipped.
        /// </summary>
        private static List<object> ParseTagPairs(JArray array)
        {
            var pairs = new List<object>();
            if (array == null)
                return pairs;
            foreach (JToken token in array)
            {
                if (long.TryParse(token[StringTable.dvs()]?.ToString(), out long originalId)
                    && long.TryParse(token[StringTable.dvt()]?.ToString(), out long newId)
                    && originalId > 0L && newId > 0L)
                {
                    pairs.Add(new { originalId = originalId, newId = newId });
                }
            }
            return pairs;
        }

        /// <summary>
        /// Each printable view other than the source view is handled by CopyTagsInView in its own
        /// transaction, so a failure in one view does not undo tags in another. Views where nothing
        /// was created and nothing failed are left out of the list, and the error texts are not
        /// passed up from here.
        /// </summary>
        private static (int Created, List<object> Views) CopyTagsToOtherViews(Document doc, View sourceView, List<object> pairs, Transform transform)
        {
            var views = new List<object>();
            int total = 0;
            foreach (View target in GetPrintableViews(doc))
            {
                if (target.Id == sourceView.Id)
                    continue;
                var result = CopyTagsInView(doc, target, pairs, transform);
                total += result.Created;
                if (result.Created > 0 || result.Failed > 0)
                {
                    views.Add(new
                    {
                        view_id = target.Id.Value,
                        view_name = target.Name,
                        created_count = result.Created,
                        failed_count = result.Failed,
                        tag_ids = result.TagIds
                    });
                }
            }
            return (total, views);
        }

        /// <summary>
        /// Ids that do not parse are dropped without a message. Each remaining id is deleted on its
        /// own inside one transaction, so one failure is recorded in failed_items and the others
        /// still go ahead.
        /// </summary>
        private static string DeleteElements(JObject o, UIApplication app)
        {
            (UIDocument uiDoc, Document doc) = DocumentResolver.FindTargetUIDocument(app);
            if (doc == null || uiDoc == null)
                return JsonHelper.SerializeResult(StringTable.GetString287());

            JArray idArray = o[StringTable.ctf()] as JArray;
            if (idArray == null || idArray.Count == 0)
                return JsonHelper.SerializeResult(StringTable.czg());

            // Converts each token to text and parses it, so ids can be numbers or numeric strings.
            List<ElementId> ids = idArray
                .Select(token => long.TryParse(token.ToString(), out long value) ? new ElementId(value) : ElementId.InvalidElementId)
                .Where(id => id != ElementId.InvalidElementId)
                .ToList();
            var deleted = new List<long>();
            var failed = new List<string>();
            // Declared outside the using block so the failure preprocessor can still be checked
            // after the transaction is disposed.
            TransactionFailures.FailurePreprocessor failures;

            using (var transaction = new Transaction(doc, StringTable.dwh()))
            {
                transaction.Start();
                failures = TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    foreach (ElementId id in ids)
                    {
                        try
                        {
                            // The collection of dependent ids that Delete returns is not kept, so
                            // deleted_ids lists only the ids that were requested.
                            doc.Delete(id);
                            deleted.Add(id.Value);
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{id.Value}{StringTable.cpo()}{ex.Message}");
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // The exception may come from Commit itself, after the transaction has already
                    // left the Started state, so RollBack is only called while it is still
                    // Started.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    return JsonHelper.SerializeResult(StringTable.dwi() + ex.Message);
                }
            }

            // Errors collected by the failure handler override the success result even after a
            // commit, and the lists of per-id results are then discarded.
            if (failures.GetHasError())
                return JsonHelper.SerializeResult(failures.GetErrorDescription() ?? StringTable.dwj());

            string message = $"{StringTable.czi()}{deleted.Count}{StringTable.dwk()}";
            string failureNote = failed.Count <= 0 ? StringTable.dio() : $"{StringTable.dmm()}{failed.Count}{StringTable.dwl()}";
            return JsonHelper.SerializeObject(new
            {
                success = true,
                deleted_count = deleted.Count,
                deleted_ids = deleted,
                failed_items = failed,
                message = message + failureNote
            });
        }

        /// <summary>
        /// Needs only a Document, not a UIDocument, because no view is involved. Any offset
        /// component that is missing counts as 0, so an empty offset object moves nothing but still
        /// runs the transaction.
        /// </summary>
        private static string MoveElements(JObject o, UIApplication app)
        {
            Document doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null)
                return JsonHelper.SerializeResult(StringTable.GetString287());

            JArray idArray = o[StringTable.ctf()] as JArray;
            if (idArray == null || idArray.Count == 0)
                return JsonHelper.SerializeResult(StringTable.czg());

            JObject offsetObject = o[StringTable.dwm()] as JObject;
            if (offsetObject == null)
                return JsonHelper.SerializeResult(StringTable.dwn());

            XYZ translation = new XYZ(
                offsetObject[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                offsetObject[StringTable.cny()]?.ToObject<double>() ?? 0d,
                offsetObject[StringTable.cnz()]?.ToObject<double>() ?? 0d);
            List<ElementId> ids = idArray
                .Select(token => long.TryParse(token.ToString(), out long value) ? new ElementId(value) : ElementId.InvalidElementId)
                .Where(id => id != ElementId.InvalidElementId)
                .ToList();
            var moved = new List<long>();
            var failed = new List<string>();

            using (var transaction = new Transaction(doc, StringTable.dwo()))
            {
                transaction.Start();
                TransactionFailures.FailurePreprocessor failures = TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    foreach (ElementId id in ids)
                    {
                        try
                        {
                            // Each id moves on its own. An element that cannot move adds a line to
                            // failed_items, and the others are still moved in the same
                            // transaction.
                            ElementTransformUtils.MoveElement(doc, id, translation);
                            moved.Add(id.Value);
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{id.Value}{StringTable.cpo()}{ex.Message}");
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    return JsonHelper.SerializeResult(StringTable.dwp() + ex.Message);
                }
                // Unlike DeleteElements, this also checks that the transaction actually committed.
                // Either a handler error or a status other than Committed returns a failure.
                if (failures.GetHasError() || transaction.GetStatus() != TransactionStatus.Committed)
                    return JsonHelper.SerializeResult(StringTable.dwp() + (failures.GetErrorDescription() ?? string.Empty));
            }

            return JsonHelper.SerializeObject(new
            {
                success = true,
                moved_count = moved.Count,
                moved_ids = moved,
                failed_items = failed,
                message = $"{StringTable.dwq()}{moved.Count}{StringTable.dwr()}"
            });
        }

        /// <summary>
        /// Rotates each element about the line through origin along direction. The angle is given
        /// in degrees, and all elements share one transaction as MoveElements does.
        /// </summary>
        private static string RotateElements(JObject o, UIApplication app)
        {
            Document doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null)
                return JsonHelper.SerializeResult(StringTable.GetString287());

            JArray idArray = o[StringTable.ctf()] as JArray;
            if (idArray == null || idArray.Count == 0)
                return JsonHelper.SerializeResult(StringTable.czg());

            JObject originObject = o[StringTable.cvu()] as JObject;
            JObject directionObject = o[StringTable.dws()] as JObject;
            if (originObject == null || directionObject == null)
                return JsonHelper.SerializeResult(StringTable.dwt());

            XYZ origin = new XYZ(
                originObject[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                originObject[StringTable.cny()]?.ToObject<double>() ?? 0d,
                originObject[StringTable.cnz()]?.ToObject<double>() ?? 0d);
            XYZ direction = new XYZ(
                directionObject[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                directionObject[StringTable.cny()]?.ToObject<double>() ?? 0d,
                directionObject[StringTable.cnz()]?.ToObject<double>() ?? 0d);
            // A zero or near-zero direction cannot be normalized into an axis, so it is refused
            // before any transaction starts.
            if (direction.GetLength() < 1e-9)
                return JsonHelper.SerializeResult(StringTable.dwu());

            // The angle is required; a missing key or a JSON null fails here. A value of 0 is
            // accepted and rotates nothing.
            double? angle = o[StringTable.dwv()]?.ToObject<double?>();
            if (!angle.HasValue)
                return JsonHelper.SerializeResult(StringTable.dww());

            // Converts degrees to radians, for example 90 → 90 × π / 180 ≈ 1.5708.
            double radians = angle.Value * Math.PI / 180.0;
            // Builds the axis as a bound line one unit long from origin. Only its position and
            // direction matter to RotateElement.
            Line rotationAxis = Line.CreateBound(origin, origin + direction.Normalize());
            List<ElementId> ids = idArray
                .Select(token => long.TryParse(token.ToString(), out long value) ? new ElementId(value) : ElementId.InvalidElementId)
                .Where(id => id != ElementId.InvalidElementId)
                .ToList();
            var rotated = new List<long>();
            var failed = new List<string>();

            using (var transaction = new Transaction(doc, StringTable.dwx()))
            {
                transaction.Start();
                TransactionFailures.FailurePreprocessor failures = TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    foreach (ElementId id in ids)
                    {
                        try
                        {
                            ElementTransformUtils.RotateElement(doc, id, rotationAxis, radians);
                            rotated.Add(id.Value);
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{id.Value}{StringTable.cpo()}{ex.Message}");
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();
                    return JsonHelper.SerializeResult(StringTable.dwy() + ex.Message);
                }
                if (failures.GetHasError() || transaction.GetStatus() != TransactionStatus.Committed)
                    return JsonHelper.SerializeResult(StringTable.dwy() + (failures.GetErrorDescription() ?? string.Empty));
            }

            return JsonHelper.SerializeObject(new
            {
                success = true,
                rotated_count = rotated.Count,
                rotated_ids = rotated,
                angle_degrees = angle.Value,
                failed_items = failed,
                message = $"{StringTable.dwz()}{rotated.Count}{StringTable.dxa()}{angle.Value.ToString(StringTable.GetString295())}{StringTable.dxb()}"
            });
        }

        /// <summary>
        /// Recreates tags in a single view with no transform, so each new tag head is moved by the
        /// distance between the original element's point and its copy's point. The pairs are read
        /// from the dxc key, while CopyInView uses duc.
        /// </summary>
        private static string CopyTags(JObject o, UIApplication app)
        {
            (UIDocument uiDoc, Document doc) = DocumentResolver.FindTargetUIDocument(app);
            if (doc == null || uiDoc == null)
                return JsonHelper.SerializeResult(StringTable.GetString287());

            JArray pairArray = o[StringTable.dxc()] as JArray;
            if (pairArray == null || pairArray.Count == 0)
                return JsonHelper.SerializeResult(StringTable.dxd());

            View view = ResolveView(doc, uiDoc, o[StringTable.ctg()]?.ToString());
            if (view == null) view = uiDoc.ActiveView;
            if (view == null)
                return JsonHelper.SerializeResult(StringTable.dtw());
            if (view.ViewType == ViewType.ThreeD)
                return JsonHelper.SerializeResult(StringTable.dxe());

            // Applies the same rules as ParseTagPairs: unparsable ids become 0 and are then
            // dropped. If every pair is invalid, the call still runs and reports zero tags
            // created.
            List<object> pairs = pairArray
                .Select(token => new
                {
                    originalId = long.TryParse(token[StringTable.dvs()]?.ToString(), out long originalValue) ? originalValue : 0L,
                    newId = long.TryParse(token[StringTable.dvt()]?.ToString(), out long newValue) ? newValue : 0L
                })
                .Where(pair => pair.originalId > 0L && pair.newId > 0L)
                .Select(pair => new { originalId = pair.originalId, newId = pair.newId })
                .ToList<object>();

            var result = CopyTagsInView(doc, view, pairs, null);
            return JsonHelper.SerializeObject(new
            {
                success = true,
                view_id = view.Id.Value,
                view_name = view.Name,
                created_count = result.Created,
                failed_count = result.Failed,
                tag_ids = result.TagIds,
                errors = result.Errors,
                message = $"{StringTable.cyc()}{result.Created}{StringTable.dxf()}{view.Name}{StringTable.dvi()}{result.Failed}{StringTable.dxg()}"
            });
        }

        /// <summary>
        /// Appends to target the ids of the view's independent tags, dimensions and spot dimensions
        /// that reference any host. Seeding known from target prevents duplicates. The outer catch
        /// ignores collector errors, so target may be only partly extended.
        /// </summary>
        private static void AddAttachedAnnotations(Document doc, View view, IList<ElementId> hosts, List<ElementId> target)
        {
            if (view.ViewType == ViewType.ThreeD)
                return;

            var known = new HashSet<long>(target.Select(id => id.Value));
            var hostIds = new HashSet<long>(hosts.Select(id => id.Value));
            try
            {
                foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                {
                    try
                    {
                        // Tags whose tagged ids cannot be read are skipped one by one, so that one
                        // bad tag does not stop the others from being checked.
                        if (tag.GetTaggedLocalElementIds().Any(id => hostIds.Contains(id.Value)))
                            AddUnique(target, known, tag.Id);
                    }
                    catch
                    {
                    }
                }
                foreach (Dimension dimension in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Dimension)).Cast<Dimension>())
                {
                    if (ReferencesAnyElement(dimension, hostIds))
                        AddUnique(target, known, dimension.Id);
                }
                foreach (SpotDimension spot in new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpotDimension)).Cast<SpotDimension>())
                {
                    if (ReferencesAnyElement(spot, hostIds))
                        AddUnique(target, known, spot.Id);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true at the first reference whose element is in the set. It returns false when
        /// there are no references, or when reading them throws.
        /// </summary>
        private static bool ReferencesAnyElement(SpotDimension spot, HashSet<long> elementIds)
        {
            try
            {
                ReferenceArray references = spot.References;
                if (references == null)
                    return false;
                foreach (Reference reference in references)
                {
                    if (reference.ElementId != ElementId.InvalidElementId && elementIds.Contains(reference.ElementId.Value))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Does the same check as the SpotDimension overload: true at the first reference to an
        /// element in the set, false when there are none or when reading them throws.
        /// </summary>
        private static bool ReferencesAnyElement(Dimension dimension, HashSet<long> elementIds)
        {
            try
            {
                ReferenceArray references = dimension.References;
                if (references == null)
                    return false;
                foreach (Reference reference in references)
                {
                    if (reference.ElementId != ElementId.InvalidElementId && elementIds.Contains(reference.ElementId.Value))
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// HashSet.Add returns false for an id already seen, so the list keeps the order in which
        /// each id first appeared and has no duplicates.
        /// </summary>
        private static void AddUnique(IList<ElementId> list, HashSet<long> seen, ElementId id)
        {
            if (seen.Add(id.Value))
                list.Add(id);
        }

        /// <summary>
        /// Keeps the input order and puts each curtain wall's mullions and panels right after the
        /// wall. Duplicates are removed across the whole batch.
        /// </summary>
        private static List<ElementId> ExpandWithCurtainParts(Document doc, IList<ElementId> ids)
        {
            var result = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (ElementId id in ids)
            {
                AddUnique(result, seen, id);
                AddCurtainParts(doc, id, result, seen);
            }
            return result;
        }

        /// <summary>
        /// Returns only the number of mullions and panels, because the wall's own id is never added
        /// to seen. A wall that is not a curtain wall, or any non-wall element, returns 0.
        /// </summary>
        private static int CountCurtainParts(Document doc, ElementId id)
        {
            var parts = new List<ElementId>();
            var seen = new HashSet<long>();
            AddCurtainParts(doc, id, parts, seen);
            return seen.Count;
        }

        /// <summary>
        /// Searches every mullion and panel in the document, not only those in one view, and keeps
        /// the ones whose host is this wall. This happens for every curtain wall, and again when
        /// batches are weighed.
        /// </summary>
        private static void AddCurtainParts(Document doc, ElementId id, IList<ElementId> list, HashSet<long> seen)
        {
            Wall wall = doc.GetElement(id) as Wall;
            if (wall == null || wall.WallType.Kind != WallKind.Curtain)
                return;

            foreach (Element mullion in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallMullions).WhereElementIsNotElementType())
            {
                if (GetHostId(mullion) == id.Value)
                    AddUnique(list, seen, mullion.Id);
            }
            foreach (Element panel in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType())
            {
                if (GetHostId(panel) == id.Value)
                    AddUnique(list, seen, panel.Id);
            }
        }

        /// <summary>
        /// Returns 0 when the element has no host, is not a mullion, panel or family instance, or
        /// throws while its host is read. Callers compare the result with a wall id, so 0 stands
        /// for no host.
        /// </summary>
        private static long GetHostId(Element element)
        {
            try
            {
                if (element is Mullion mullion && mullion.Host != null)
                    return mullion.Host.Id.Value;
                if (element is Panel panel && panel.Host != null)
                    return panel.Host.Id.Value;
                if (element is FamilyInstance instance && instance.Host != null)
                    return instance.Host.Id.Value;
            }
            catch
            {
            }
            return 0L;
        }

        /// <summary>
        /// Fills batches in order. For weights 10, 4 and 3: 10 + 4 = 14 fits, but 14 + 3 = 17 is
        /// more than 15, so the batches are [10, 4] and [3]. An item heavier than the limit is
        /// placed in an empty batch and fills it alone.
        /// </summary>
        private static List<List<ElementId>> SplitIntoBatches(Document doc, List<ElementId> ids, int maxWeight)
        {
            var batches = new List<List<ElementId>>();
            var current = new List<ElementId>();
            int weight = 0;
            foreach (ElementId id in ids)
            {
                int itemWeight = 1 + CountCurtainParts(doc, id);
                if (current.Count > 0 && weight + itemWeight > maxWeight)
                {
                    batches.Add(current);
                    current = new List<ElementId>();
                    weight = 0;
                }
                current.Add(id);
                weight += itemWeight;
            }
            if (current.Count > 0)
                batches.Add(current);
            return batches;
        }

        /// <summary>
        /// Combines explicit ids with the elements of the named categories. The fallback categories
        /// are used only when no category list is given and no ids parsed. Explicit ids also pass
        /// through the copy filters, so a pinned or view-specific id given by the caller is
        /// dropped.
        /// </summary>
        private static List<ElementId> ResolveElementIds(JObject o, Document doc, View view)
        {
            var ids = new HashSet<long>();
            JArray idArray = o[StringTable.ctf()] as JArray;
            if (idArray != null)
            {
                foreach (JToken token in idArray)
                {
                    if (long.TryParse(token.ToString(), out long value))
                        ids.Add(value);
                }
            }

            JArray categoryArray = o[StringTable.dfu()] as JArray;
            if (categoryArray != null && categoryArray.Count > 0)
            {
                foreach (JToken token in categoryArray)
                {
                    ids.UnionWith(CollectCategoryIdsByName(doc, view, token.ToString()));
                }
            }
            else if (ids.Count == 0)
            {
                if (o[StringTable.dxh()]?.ToString()?.Equals(StringTable.dxi(), StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    foreach (BuiltInCategory category in FallbackCategories)
                    {
                        ids.UnionWith(CollectCategoryIds(doc, view, category));
                    }
                }
            }

            return ids
                .Select(id => doc.GetElement(new ElementId(id)))
                .Where(element => element != null && IsCopyableElement(element) && IsIndependentElement(element))
                .Select(element => element.Id)
                .ToList();
        }

        /// <summary>
        /// Takes the union of every level's categories. It is used only to get the mirror extents,
        /// so the bounds match the elements that the level-by-level copy would move.
        /// </summary>
        private static List<ElementId> CollectAllLevelElements(Document doc, View view)
        {
            var ids = new HashSet<long>();
            var levels = DependencyLevels;
            for (int i = 0; i < levels.Length; i++)
            {
                foreach (BuiltInCategory category in levels[i].Categories)
                {
                    ids.UnionWith(CollectCategoryIds(doc, view, category));
                }
            }
            return ids
                .Select(id => doc.GetElement(new ElementId(id)))
                .Where(element => element != null && IsCopyableElement(element) && IsIndependentElement(element))
                .Select(element => element.Id)
                .ToList();
        }

        /// <summary>
        /// Curtain mullions, curtain panels and family instances hosted on a curtain wall are never
        /// selected directly. AddCurtainParts later brings back only the elements in the mullion
        /// and panel categories.
        /// </summary>
        private static bool IsIndependentElement(Element element)
        {
            long categoryId = element.Category?.Id.Value ?? 0L;
            if (categoryId == (long)BuiltInCategory.OST_CurtainWallPanels)
                return false;
            if (categoryId == (long)BuiltInCategory.OST_CurtainWallMullions)
                return false;
            if (element is FamilyInstance instance)
            {
                try
                {
                    if (instance.Host is Wall hostWall && hostWall.WallType.Kind == WallKind.Curtain)
                        return false;
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// View-specific elements are left out of the sources; they are copied only when
        /// AddAttachedAnnotations finds them attached to a host. An error while reading Pinned is
        /// ignored, so that element counts as unpinned. Elements with no category, and views,
        /// levels, grids and cameras, are never copied.
        /// </summary>
        private static bool IsCopyableElement(Element element)
        {
            if (element.ViewSpecific)
                return false;
            try
            {
                if (element.Pinned)
                    return false;
            }
            catch
            {
            }
            if (element.Category == null)
                return false;
            long categoryId = element.Category.Id.Value;
            if (categoryId == (long)BuiltInCategory.OST_Views)
                return false;
            if (categoryId == (long)BuiltInCategory.OST_Levels)
                return false;
            if (categoryId == (long)BuiltInCategory.OST_Grids)
                return false;
            if (categoryId == (long)BuiltInCategory.OST_Cameras)
                return false;
            return true;
        }

        /// <summary>
        /// In floor, ceiling and engineering plans, the search is limited to elements visible in
        /// the view. Other views search the whole document. If the collector cannot be built, the
        /// result is empty.
        /// </summary>
        private static IEnumerable<long> CollectCategoryIds(Document doc, View view, BuiltInCategory category)
        {
            try
            {
                FilteredElementCollector collector = IsPlanLikeView(view)
                    ? new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType()
                    : new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType();
                return collector.Select(element => element.Id.Value);
            }
            catch
            {
                return Enumerable.Empty<long>();
            }
        }

        /// <summary>
        /// A BuiltInCategory name is matched ignoring case, for example "ost_doors". Because this
        /// is Enum.TryParse, a numeric string is also accepted as an enum value. Any other text is
        /// matched as a substring of the category's display name, so "Door" matches "Doors". Blank
        /// input gives nothing.
        /// </summary>
        private static IEnumerable<long> CollectCategoryIdsByName(Document doc, View view, string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
                return Enumerable.Empty<long>();
            if (Enum.TryParse(categoryName, true, out BuiltInCategory category))
                return CollectCategoryIds(doc, view, category);

            FilteredElementCollector collector = IsPlanLikeView(view)
                ? new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                : new FilteredElementCollector(doc).WhereElementIsNotElementType();
            return collector
                .Where(element => element.Category?.Name != null && element.Category.Name.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(element => element.Id.Value);
        }

        private static bool IsPlanLikeView(View view)
        {
            return view.ViewType == ViewType.FloorPlan || view.ViewType == ViewType.CeilingPlan || view.ViewType == ViewType.EngineeringPlan;
        }

        /// <summary>
        /// Indexes the view's tags by the element ids they tag, then recreates each original's tags
        /// on its copy inside one transaction for this view. Failed counts every error message,
        /// including missing copies and a transaction-level failure. An original with no tags in
        /// this view is skipped without a message.
        /// </summary>
        private static (int Created, int Failed, List<long> TagIds, List<string> Errors) CopyTagsInView(Document doc, View view, List<object> pairs, Transform transform)
        {
            List<IndependentTag> tags = new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            var tagsByHost = new Dictionary<long, List<IndependentTag>>();
            foreach (IndependentTag tag in tags)
            {
                try
                {
                    foreach (ElementId taggedId in tag.GetTaggedLocalElementIds())
                    {
                        if (!tagsByHost.ContainsKey(taggedId.Value))
                            tagsByHost[taggedId.Value] = new List<IndependentTag>();
                        tagsByHost[taggedId.Value].Add(tag);
                    }
                }
                catch
                {
                }
            }

            var created = new List<long>();
            var errors = new List<string>();
            using (var transaction = new Transaction(doc, StringTable.dxj() + view.Name))
            {
                transaction.Start();
                try
                {
                    foreach (object entry in pairs)
                    {
                        // Entries can be JObjects or anonymous objects; both are read through the
                        // property names originalId and newId.
                        JObject pair = entry as JObject ?? JObject.FromObject(entry);
                        if (!long.TryParse(pair["originalId"]?.ToString(), out long originalId))
                            continue;
                        if (!long.TryParse(pair["newId"]?.ToString(), out long newId))
                            continue;

                        Element newElement = doc.GetElement(new ElementId(newId));
                        if (newElement == null)
                        {
                            errors.Add($"{StringTable.dxk()}{newId}{StringTable.cuv()}");
                        }
                        else if (tagsByHost.TryGetValue(originalId, out List<IndependentTag> hostTags) && hostTags.Count != 0)
                        {
                            Element original = doc.GetElement(new ElementId(originalId));
                            var originalReference = new Reference(original);
                            foreach (IndependentTag tag in hostTags)
                            {
                                try
                                {
                                    // With a transform, the head goes through the same mapping as
                                    // the elements. Without one, it moves by the distance between
                                    // the elements' points: head (2,3), original at (0,0) and copy
                                    // at (10,0) give (12,3).
                                    XYZ head = transform != null
                                        ? transform.OfPoint(tag.TagHeadPosition)
                                        : tag.TagHeadPosition + (GetElementPoint(newElement) - GetElementPoint(original));
                                    // The tag is created by category and then switched to the
                                    // original tag's type when the two differ, so the new tag
                                    // keeps its original type and is not left with the category
                                    // default.
                                    IndependentTag newTag = IndependentTag.Create(doc, view.Id, new Reference(newElement), tag.HasLeader, TagMode.TM_ADDBY_CATEGORY, tag.TagOrientation, head);
                                    ElementId typeId = tag.GetTypeId();
                                    if (typeId != ElementId.InvalidElementId && typeId != newTag.GetTypeId())
                                        newTag.ChangeTypeId(typeId);
                                    // Leader points go through the transform when there is one.
                                    // Without one they are reused exactly, and any error while
                                    // setting them is ignored, so the tag itself is still kept.
                                    if (tag.HasLeader)
                                    {
                                        try
                                        {
                                            newTag.HasLeader = true;
                                            XYZ leaderEnd = tag.GetLeaderEnd(originalReference);
                                            XYZ leaderElbow = tag.GetLeaderElbow(originalReference);
                                            var newReference = new Reference(newElement);
                                            newTag.SetLeaderEnd(newReference, transform != null ? transform.OfPoint(leaderEnd) : leaderEnd);
                                            newTag.SetLeaderElbow(newReference, transform != null ? transform.OfPoint(leaderElbow) : leaderElbow);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    created.Add(newTag.Id.Value);
                                }
                                catch (Exception ex)
                                {
                                    errors.Add($"{StringTable.dxl()}{newId}{StringTable.dxm()}{view.Name}{StringTable.dfd()}{ex.Message}");
                                }
                            }
                        }
                    }
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    // Rolls back every tag created in this view and records one error for the
                    // whole view. Other views, each in its own transaction, are not affected.
                    transaction.RollBack();
                    errors.Add(StringTable.dxn() + ex.Message);
                }
            }
            return (created.Count, errors.Count, created, errors);
        }

        /// <summary>
        /// In mirror mode this reads the line from dxp. Any other mode gives a translation in which
        /// each missing component of the offset counts as 0. A missing offset object throws
        /// ArgumentException.
        /// </summary>
        private static Transform CreateTransform(JObject o, string mode)
        {
            if (mode == StringTable.duf())
                return CreateMirrorTransformFromLine(o);

            JObject offsetObject = o[StringTable.dwm()] as JObject ?? throw new ArgumentException(StringTable.dxo());
            return Transform.CreateTranslation(new XYZ(
                offsetObject[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                offsetObject[StringTable.cny()]?.ToObject<double>() ?? 0d,
                offsetObject[StringTable.cnz()]?.ToObject<double>() ?? 0d));
        }

        /// <summary>
        /// Requires the line object under dxp, with start and end points under the GetString302 and
        /// GetString303 keys.
        /// </summary>
        private static Transform CreateMirrorTransformFromLine(JObject o)
        {
            JObject line = o[StringTable.dxp()] as JObject ?? throw new ArgumentException(StringTable.dxq());
            return CreateMirrorTransform(line[StringTable.GetString302()] as JObject, line[StringTable.GetString303()] as JObject);
        }

        /// <summary>
        /// Uses the box the element has in the view and falls back to its model box. Only X and Y
        /// are gathered. When no element yields a box, minX stays at double.MaxValue, which is
        /// greater than maxX, so the result is null.
        /// </summary>
        private static (double MinX, double MaxX, double MinY, double MaxY)? GetBounds(Document doc, View view, IList<ElementId> ids)
        {
            if (ids.Count == 0)
                return null;

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;
            foreach (ElementId id in ids)
            {
                Element element = doc.GetElement(id);
                if (element == null)
                    continue;
                BoundingBoxXYZ box = element.get_BoundingBox(view) ?? element.get_BoundingBox(null);
                if (box == null)
                    continue;
                minX = Math.Min(minX, box.Min.X);
                maxX = Math.Max(maxX, box.Max.X);
                minY = Math.Min(minY, box.Min.Y);
                maxY = Math.Max(maxY, box.Max.Y);
            }
            if (minX > maxX)
                return null;
            return (minX, maxX, minY, maxY);
        }

        /// <summary>
        /// Z is ignored: the reflection plane is vertical, passes through the start point, and has
        /// a normal at right angles to the line in XY. For example, start (0,0) and end (0,10) give
        /// direction (0,1,0) and normal (-1,0,0), so the point (3,5) maps to (-3,5).
        /// </summary>
        private static Transform CreateMirrorTransform(JObject start, JObject end)
        {
            JObject startPoint = start ?? throw new ArgumentException(StringTable.dxr());
            JObject endPoint = end ?? throw new ArgumentException(StringTable.dxs());
            XYZ origin = new XYZ(
                startPoint[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                startPoint[StringTable.cny()]?.ToObject<double>() ?? 0d,
                0d);
            XYZ direction = (new XYZ(
                endPoint[StringTable.cnx()]?.ToObject<double>() ?? 0d,
                endPoint[StringTable.cny()]?.ToObject<double>() ?? 0d,
                0d) - origin).Normalize();
            return Transform.CreateReflection(Plane.CreateByNormalAndOrigin(new XYZ(-direction.Y, direction.X, 0d), origin));
        }

        /// <summary>
        /// A blank or non-numeric id gives the active view. A numeric id that is not a view gives
        /// null, and callers then fall back to the active view themselves.
        /// </summary>
        private static View ResolveView(Document doc, UIDocument uiDoc, string viewIdText)
        {
            if (!string.IsNullOrWhiteSpace(viewIdText) && long.TryParse(viewIdText, out long viewId))
                return doc.GetElement(new ElementId(viewId)) as View;
            return uiDoc.ActiveView;
        }

        /// <summary>
        /// These are the views that CopyTagsToOtherViews tries. Templates, views that cannot be
        /// printed, and 3D, schedule, sheet, legend and project browser views are left out.
        /// </summary>
        private static List<View> GetPrintableViews(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(view => !view.IsTemplate
                    && view.CanBePrinted
                    && view.ViewType != ViewType.ThreeD
                    && view.ViewType != ViewType.Schedule
                    && view.ViewType != ViewType.DrawingSheet
                    && view.ViewType != ViewType.Legend
                    && view.ViewType != ViewType.ProjectBrowser)
                .ToList();
        }

        /// <summary>
        /// SpotDimension derives from Dimension, so copied spot dimensions also count as
        /// annotations.
        /// </summary>
        private static bool IsAnnotation(Element element)
        {
            return element is IndependentTag || element is Dimension;
        }

        /// <summary>
        /// Uses the location point, then the midpoint of the location curve (normalized parameter
        /// 0.5), then the center of the model bounding box. If none of these is available, or
        /// reading one throws, it returns zero. When both elements give zero, the tag head does not
        /// move.
        /// </summary>
        private static XYZ GetElementPoint(Element element)
        {
            if (element == null)
                return XYZ.Zero;
            try
            {
                if (element.Location is LocationPoint locationPoint)
                    return locationPoint.Point;
                if (element.Location is LocationCurve locationCurve)
                    return locationCurve.Curve.Evaluate(0.5, true);
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null)
                    return new XYZ((box.Min.X + box.Max.X) / 2d, (box.Min.Y + box.Max.Y) / 2d, (box.Min.Z + box.Max.Z) / 2d);
            }
            catch
            {
            }
            return XYZ.Zero;
        }
    }
}
