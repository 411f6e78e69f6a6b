/*
 * Exposes sheet operations on the active Revit model as string commands that take a JSON parameter
 * object and return a JSON string. Execute lowercases the command name and routes it to one static
 * handler. Handlers resolve the target document on each call and validate their inputs. Each
 * answers with either a message built by JsonHelper.SerializeResult or a typed object, serialized
 * with SerializeObject, whose first value is true. Edits to the model are grouped in a Transaction
 * per command. Some handlers build on others: GetSheetLayout parses the output of
 * GetSheetViewports, PlaceViewInRegion rewrites its parameters and hands off to PlaceViewOnSheet,
 * and DuplicateSheet combines the title block, naming, crop and parameter helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace App.SheetManagement
{
    /// <summary>
    /// Holds no state, and nothing is cached between calls, so each command sees the document as it
    /// is at that moment.
    /// </summary>
    internal sealed class SheetCommands
    {
        public string Execute(JObject parameters, string command, UIApplication app)
        {
            // Matching is ordinal after ToLowerInvariant. A case is taken only when its string
            // table entry equals the lowercased command exactly. Cases are tried in order, so the
            // first equal entry wins.
            switch (command.ToLowerInvariant())
            {
                case var c when c == StringTable.GetString923(): return ListSheets(parameters, app);
                case var c when c == StringTable.GetString924(): return GetSheetViewports(parameters, app);
                case var c when c == StringTable.GetString925(): return ExportSheetToPdf(parameters, app);
                case var c when c == StringTable.GetString926(): return GetSheetLayout(parameters, app);
                case var c when c == StringTable.GetString927(): return UpdateSheet(parameters, app);
                case var c when c == StringTable.GetString928(): return ListTitleBlocks(app);
                case var c when c == StringTable.GetString929(): return ChangeViewportType(parameters, app);
                case var c when c == StringTable.GetString930(): return CreateSheetListSchedule(parameters, app);
                case var c when c == StringTable.GetString931(): return GetTitleBlockBounds(parameters, app);
                case var c when c == StringTable.GetString932(): return PlaceViewInRegion(parameters, app);
                case var c when c == StringTable.GetString933(): return ListUnplacedViews(parameters, app);
                case var c when c == StringTable.GetString934(): return ListViewportTypes(app);
                case var c when c == StringTable.GetString935(): return CreateSheet(parameters, app);
                case var c when c == StringTable.GetString936(): return PlaceViewOnSheet(parameters, app);
                case var c when c == StringTable.GetString937(): return DuplicateSheet(parameters, app);
                case var c when c == StringTable.GetString938(): return RemoveViewport(parameters, app);
                case var c when c == StringTable.GetString939(): return MoveViewport(parameters, app);
                // An unrecognised command produces a message that embeds the command text as
                // received, not the lowercased form.
                default: return JsonHelper.SerializeResult(StringTable.GetString940() + command + StringTable.GetString286());
            }
        }

        private static string ListSheets(JObject parameters, UIApplication app)
        {
            // A null document returns a message before any parameter is read. The same check opens
            // every handler that touches the model.
            var document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // An empty or missing filter keeps all sheets. Otherwise a sheet stays when the text
            // occurs, case-insensitively, in either its name or its number.
            var filter = parameters[StringTable.GetString941()]?.ToString();
            // Sorting uses the default string comparison of SheetNumber, so numbers order as text:
            // "A-10" comes before "A-2". Each entry carries the viewport count and the title block
            // family name, which is null when the sheet has none or the lookup throws.
            var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(sheet => string.IsNullOrEmpty(filter) ||
                    sheet.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sheet.SheetNumber.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(sheet => sheet.SheetNumber)
                .Select(sheet => new SheetEntry<long, string, string, int, string>(sheet.Id.Value, sheet.SheetNumber, sheet.Name, sheet.GetAllViewports().Count, GetTitleBlockFamilyName(document, sheet)))
                .ToList();
            return JsonHelper.SerializeObject(new SheetListResult<bool, int, List<SheetEntry<long, string, string, int, string>>>(true, sheets.Count, sheets));
        }

        private static string GetSheetViewports(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // A missing key yields null and the message below. A value that cannot convert to long
            // makes ToObject throw rather than return null.
            var sheetId = parameters[StringTable.GetString942()]?.ToObject<long>();
            if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString943());
            var sheet = document.GetElement(new ElementId(sheetId.Value)) as ViewSheet;
            if (sheet == null) return JsonHelper.SerializeResult(StringTable.GetString944() + sheetId.Value + StringTable.GetString301());
            // Each viewport id is resolved to its Viewport and the placed view. Ids that do not
            // resolve to a Viewport become null and are dropped by the final filter. The template
            // name read and the crop box read are each guarded, so a failing read leaves that
            // value null instead of aborting the listing. Box center and outline give the
            // viewport's position on the sheet, and only X and Y are kept.
            var viewports = sheet.GetAllViewports().Select(viewportId => { var viewport = document.GetElement(viewportId) as Viewport; if (viewport == null) return null; var view = document.GetElement(viewport.ViewId) as View; var outline = viewport.GetBoxOutline(); var center = viewport.GetBoxCenter(); string templateName = null; if (view?.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId) { try { templateName = (document.GetElement(view.ViewTemplateId) as View)?.Name; } catch { /* ignore */ } } BoundingBoxXYZ cropBox = null; try { cropBox = view?.CropBox; } catch { /* ignore */ } return new ViewportEntry<long, long, string, string, int?, string, Point2Value<double, double>, Point2Value<double, double>, Point2Value<double, double>, object, object>(viewport.Id.Value, viewport.ViewId.Value, view?.Name, view?.ViewType.ToString(), view?.Scale, templateName, new Point2Value<double, double>(center.X, center.Y), new Point2Value<double, double>(outline.MinimumPoint.X, outline.MinimumPoint.Y), new Point2Value<double, double>(outline.MaximumPoint.X, outline.MaximumPoint.Y), cropBox == null ? null : new Point2Value<double, double>(cropBox.Min.X, cropBox.Min.Y), cropBox == null ? null : new Point2Value<double, double>(cropBox.Max.X, cropBox.Max.Y)); }).Where(entry => entry != null).ToList();
            // Schedules are not viewports, so they are found by scanning every
            // ScheduleSheetInstance in the document and keeping those owned by this sheet.
            // Revision schedules built into the title block are excluded. A schedule whose view
            // cannot be resolved still gets an entry, with a fallback type string.
            var schedules = new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(instance => instance.OwnerViewId == sheet.Id && !instance.IsTitleblockRevisionSchedule).Select(instance => { var schedule = document.GetElement(instance.ScheduleId) as View; var point = instance.Point; return new ScheduleInstanceEntry<long, long, string, string, int?, string, Point2Value<double, double>>(instance.Id.Value, instance.ScheduleId.Value, schedule?.Name, schedule?.ViewType.ToString() ?? StringTable.GetString1503(), schedule?.Scale, null, new Point2Value<double, double>(point.X, point.Y)); }).ToList();
            // The reported count adds viewports and schedule instances together, e.g. three
            // viewports and one schedule give 4.
            return JsonHelper.SerializeObject(new SheetViewportsResult<bool, long?, string, string, int, List<ViewportEntry<long, long, string, string, int?, string, Point2Value<double, double>, Point2Value<double, double>, Point2Value<double, double>, object, object>>, List<ScheduleInstanceEntry<long, long, string, string, int?, string, Point2Value<double, double>>>>(true, sheetId, sheet.SheetNumber, sheet.Name, viewports.Count + schedules.Count, viewports, schedules));
        }

        private static string GetSheetLayout(JObject parameters, UIApplication app)
        {
            // Reuses GetSheetViewports and parses its JSON instead of querying the model again.
            // Any message it produced, for a missing document, sheet id or sheet, is therefore
            // returned unchanged by the flag check below.
            var viewportsJson = GetSheetViewports(parameters, app); var viewportsResult = JObject.Parse(viewportsJson);
            // The flag is compared with true, so a missing flag and a false flag both send the
            // original JSON back.
            if (viewportsResult[StringTable.GetString429()]?.ToObject<bool>() != true) return viewportsJson;
            // The sheet id is read back from the parsed result rather than from the request. Title
            // block bounds may be null and are passed through as they are.
            var titleBlock = FindTitleBlockBounds(app, viewportsResult[StringTable.GetString942()]?.ToObject<long>());
            // Only this one array of the parsed result is walked. A missing or non-array value
            // becomes an empty JArray, giving a layout count of 0.
            var viewports = viewportsResult[StringTable.GetString945()] as JArray ?? new JArray();
            var layout = new List<object>();
            foreach (var token in viewports)
            {
                var viewport = token as JObject;
                // Items that are not JSON objects are skipped and do not count toward the layout.
                if (viewport == null) continue;
                var center = viewport[StringTable.GetString595()] as JObject; var boxMin = viewport[StringTable.GetString946()] as JObject; var boxMax = viewport[StringTable.GetString947()] as JObject;
                layout.Add(new ViewportLayoutEntry<string, string, int?, JObject, JObject, JObject, JToken, JToken>(viewport[StringTable.GetString948()]?.ToString(), viewport[StringTable.GetString949()]?.ToString(), viewport[StringTable.GetString950()]?.ToObject<int?>(), center, boxMin, boxMax, viewport[StringTable.GetString951()], viewport[StringTable.GetString952()]));
            }
            return JsonHelper.SerializeObject(new SheetLayoutResult<bool, JToken, JToken, JToken, object, int, List<object>, string>(true, viewportsResult[StringTable.GetString942()], viewportsResult[StringTable.GetString953()], viewportsResult[StringTable.GetString290()], titleBlock, layout.Count, layout, StringTable.GetString954() + viewportsResult[StringTable.GetString953()] + StringTable.GetString955() + layout.Count + StringTable.GetString956()));
        }

        private static string GetTitleBlockBounds(JObject parameters, UIApplication app)
        {
            // A null bounds value covers every failure path in FindTitleBlockBounds: no document,
            // no sheet, no title block, no bounding box, or an exception. All of them are reported
            // as the same not-found message.
            var sheetId = parameters[StringTable.GetString942()]?.ToObject<long>();
            if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString943());
            var bounds = FindTitleBlockBounds(app, sheetId);
            return bounds == null ? JsonHelper.SerializeResult(StringTable.GetString957() + sheetId + StringTable.GetString301()) : JsonHelper.SerializeObject(new TitleBlockBoundsResult<bool, long?, object>(true, sheetId, bounds));
        }

        /// <summary>
        /// Takes the first title block visible on the sheet and measures its bounding box relative
        /// to the sheet view. Width and height are the box extents: a box from (0.1, 0.1) to (2.9,
        /// 1.9) gives 2.8 by 1.8. Every failure path returns null instead of throwing.
        /// </summary>
        private static object FindTitleBlockBounds(UIApplication app, long? sheetId)
        {
            if (!sheetId.HasValue) return null;
            var document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return null;
            var sheet = document.GetElement(new ElementId(sheetId.Value)) as ViewSheet;
            if (sheet == null) return null;
            try
            {
                // Building the collector with sheet.Id limits it to elements visible in that sheet
                // view, so title blocks on other sheets are never picked. If a sheet holds more
                // than one title block, collector order decides which is used.
                var titleBlock = new FilteredElementCollector(document, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement();
                if (titleBlock == null) return null;
                var box = titleBlock.get_BoundingBox(sheet);
                if (box == null) return null;
                return new TitleBlockBounds<double, double, double, double, double, double>(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y, box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
            }
#pragma warning disable CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
            catch
#pragma warning restore CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
            {
                return null;
            }
        }

        private static string ListUnplacedViews(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // The type filter is matched as a case-insensitive substring of the ViewType name, so
            // "plan" selects FloorPlan, CeilingPlan, EngineeringPlan and AreaPlan. Only null
            // disables it. An empty string matches every allowed type, because IndexOf of an empty
            // string is 0.
            var viewTypeFilter = parameters[StringTable.GetString949()]?.ToString();
            // Only these view types are reported. Schedules, sheets, drafting views, legends and
            // other types never appear, even when they are unplaced.
            var allowedTypes = new HashSet<ViewType>{
                ViewType.FloorPlan,
                ViewType.CeilingPlan,
                ViewType.EngineeringPlan,
                ViewType.Elevation,
                ViewType.Section,
                ViewType.Detail,
                ViewType.ThreeD,
                ViewType.Rendering,
                ViewType.AreaPlan};
            // A view counts as placed if any viewport in the whole document shows it, on whichever
            // sheet.
            var placedViewIds = new HashSet<long>(new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Select(viewport => viewport.ViewId.Value));
            // View templates are excluded. Results are ordered by the type name and then by the
            // view name.
            var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(view => !view.IsTemplate && allowedTypes.Contains(view.ViewType))
                .Where(view => viewTypeFilter == null || view.ViewType.ToString().IndexOf(viewTypeFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(view => !placedViewIds.Contains(view.Id.Value))
                .OrderBy(view => view.ViewType.ToString()).ThenBy(view => view.Name)
                .Select(view => new ViewEntry<long, string, string, int>(view.Id.Value, view.Name, view.ViewType.ToString(), view.Scale)).ToList();
            return JsonHelper.SerializeObject(new ViewListResult<bool, int, List<ViewEntry<long, string, string, int>>>(true, views.Count, views));
        }

        private static string ListViewportTypes(UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // Viewport types are picked out of all element types by an exact family name match
            // against a string table entry, then sorted by type name. ChangeViewportType searches
            // the same set.
            var types = new FilteredElementCollector(document).OfClass(typeof(ElementType)).Cast<ElementType>().Where(type => type.FamilyName == StringTable.GetString1502()).OrderBy(type => type.Name).Select(type => new RegionTypeItem<long, string>(type.Id.Value, type.Name)).ToList();
            return JsonHelper.SerializeObject(new ViewportTypeListResult<bool, int, List<RegionTypeItem<long, string>>>(true, types.Count, types));
        }

        /// <summary>
        /// Creates a new sheet with the source sheet's title block type and optionally copies its
        /// writable parameters. It then duplicates each view placed on the source as a viewport and
        /// re-places every copy at the same box center. Schedules on the source sheet are not
        /// copied, because only viewports are read. Per-view problems become warnings while the
        /// remaining views continue; any other exception rolls back the whole transaction.
        /// </summary>
        private static string DuplicateSheet(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sourceSheetId = parameters[StringTable.GetString958()]?.ToObject<long>();
            // The suffix defaults to a string table entry, and copyParameters defaults to true
            // when the key is absent.
            var newNumber = parameters[StringTable.GetString959()]?.ToString(); var newName = parameters[StringTable.GetString960()]?.ToString(); var suffix = parameters[StringTable.GetString961()]?.ToString() ?? StringTable.GetString962(); var copyParameters = parameters[StringTable.GetString963()]?.ToObject<bool>() ?? true;
            // All three inputs are checked before any lookup. A blank or whitespace number or name
            // is rejected rather than left to the values Revit assigns.
            if (!sourceSheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString964());
            if (string.IsNullOrWhiteSpace(newNumber)) return JsonHelper.SerializeResult(StringTable.GetString965());
            if (string.IsNullOrWhiteSpace(newName)) return JsonHelper.SerializeResult(StringTable.GetString966());
            var sourceSheet = document.GetElement(new ElementId(sourceSheetId.Value)) as ViewSheet;
            if (sourceSheet == null) return JsonHelper.SerializeResult(StringTable.GetString944() + sourceSheetId.Value + StringTable.GetString301());
            // Placements are captured before the transaction starts, so the list holds only the
            // source sheet's original viewports. Viewports or views that cannot be resolved are
            // dropped here without a warning.
            var placements = sourceSheet.GetAllViewports().Select(id => document.GetElement(id) as Viewport).Where(viewport => viewport != null).Select(viewport => new { Viewport = viewport, View = document.GetElement(viewport.ViewId) as View }).Where(item => item.View != null).Select(item => new { item.Viewport, item.View, Center = item.Viewport.GetBoxCenter() }).ToList();
            var placed = new List<object>(); var warnings = new List<string>(); ViewSheet newSheet = null;
            // Failure handling is attached right after Start, so it governs everything in this
            // transaction. The title block type comes from GetTitleBlockTypeId. Number and name
            // are assigned before CopySheetParameters runs.
            using (var transaction = new Transaction(document, StringTable.GetString967() + sourceSheet.SheetNumber)) { transaction.Start(); TransactionFailures.ApplyFailureHandling(transaction); try { var titleBlockId = GetTitleBlockTypeId(document, sourceSheet); newSheet = ViewSheet.Create(document, titleBlockId); newSheet.SheetNumber = newNumber; newSheet.Name = newName; if (copyParameters) CopySheetParameters(sourceSheet, newSheet);
                        // Each view is duplicated with detailing when Revit allows it, otherwise
                        // as a plain duplicate, otherwise skipped with a warning. The copy is
                        // renamed to the unique name built from the source name plus the suffix,
                        // and given the source scale when it differs. It also receives the source
                        // crop box. After CanAddViewToSheet approves it for the new sheet, it is
                        // placed at the source viewport's center. An exception for one view is
                        // recorded as the view name, a separator and the message, and the loop
                        // moves on.
                        foreach (var placement in placements) { var sourceView = placement.View; var center = placement.Center; try { var viewName = GetUniqueViewName(document, sourceView.Name + suffix); ElementId newViewId; if (sourceView.CanViewBeDuplicated(ViewDuplicateOption.WithDetailing)) newViewId = sourceView.Duplicate(ViewDuplicateOption.WithDetailing); else if (sourceView.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) newViewId = sourceView.Duplicate(ViewDuplicateOption.Duplicate); else { warnings.Add(StringTable.GetString968() + sourceView.Name + StringTable.GetString969()); continue; } var newView = document.GetElement(newViewId) as View; if (newView == null) { warnings.Add(StringTable.GetString970() + sourceView.Name + StringTable.GetString286()); continue; } newView.Name = viewName; if (newView.Scale != sourceView.Scale) newView.Scale = sourceView.Scale; CopyCropBox(sourceView, newView); if (!Viewport.CanAddViewToSheet(document, newSheet.Id, newViewId)) { warnings.Add(StringTable.GetString971() + viewName + StringTable.GetString972()); continue; } var newViewport = Viewport.Create(document, newSheet.Id, newViewId, center); placed.Add(new DuplicatedViewEntry<long, string, long, string, long, Point2Value<double, double>, int>(sourceView.Id.Value, sourceView.Name, newViewId.Value, viewName, newViewport.Id.Value, new Point2Value<double, double>(center.X, center.Y), newView.Scale)); } catch (Exception ex) { warnings.Add(sourceView.Name + StringTable.GetString423() + ex.Message); }
                        } transaction.Commit(); }
                    catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString973() + ex.Message); }}
            // The counts report placed views and warnings separately. For example, five source
            // viewports with one view that cannot be duplicated give 4 placed and 1 warning.
            return
                JsonHelper.SerializeObject(new SheetDuplicatedResult<bool, long, string, long, string, string, int, int, List<object>, List<string>, string
                >(true, sourceSheetId.Value, sourceSheet.SheetNumber, newSheet.Id.Value, newSheet.SheetNumber, newSheet.Name, placed.Count, warnings.Count, placed,
                    warnings, StringTable.GetString974() + newSheet.SheetNumber + StringTable.GetString955() + placed.Count + StringTable.GetString975() + sourceSheet.SheetNumber +
                    StringTable.GetString286()));
        }

        /// <summary>
        /// Turns a rectangle on the sheet into its center point and hands the placement to
        /// PlaceViewOnSheet, which validates the sheet and the view again.
        /// </summary>
        private static string PlaceViewInRegion(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sheetId = parameters[StringTable.GetString942()]?.ToObject<long>(); long? viewId = parameters[StringTable.GetString519()]?.ToObject<long>();
            var region = parameters[StringTable.GetString976()] as JObject;
            if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString943());
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            if (region == null) return JsonHelper.SerializeResult(StringTable.GetString977());
            // Each bound is read from the first of two alternative keys that is present, and
            // defaults to 0 when both are missing. A region from (0.1, 0.2) to (1.1, 1.0) gives
            // the center (0.6, 0.6). A region with only the maximum (2, 1) gives (1, 0.5).
            double minX = (region[StringTable.GetString978()] ?? region[StringTable.GetString979()])?.ToObject<double>() ?? 0;
            double minY = (region[StringTable.GetString980()] ?? region[StringTable.GetString981()])?.ToObject<double>() ?? 0;
            double maxX = (region[StringTable.GetString982()] ?? region[StringTable.GetString983()])?.ToObject<double>() ?? 0;
            double maxY = (region[StringTable.GetString984()] ?? region[StringTable.GetString985()])?.ToObject<double>() ?? 0;
            var center = new XYZ((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0);
            // The center is written into the caller's parameter object under the position key,
            // replacing any position already there, because PlaceViewOnSheet reads its location
            // only from that key. The view is centered on the region's midpoint; its size is not
            // compared with the region.
            parameters[StringTable.GetString628()] = JObject.FromObject(new Point2Value<double, double>(center.X, center.Y));
            return PlaceViewOnSheet(parameters, app);
        }

        private static string MoveViewport(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewportId = parameters[StringTable.GetString986()]?.ToObject<long>(); var position = parameters[StringTable.GetString628()] as JObject;
            if (!viewportId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString987());
            if (position == null) return JsonHelper.SerializeResult(StringTable.GetString988());
            var viewport = document.GetElement(new ElementId(viewportId.Value)) as Viewport; if (viewport == null) return JsonHelper.SerializeResult(StringTable.GetString989() + viewportId.Value + StringTable.GetString301());
            // A missing x or y defaults to 0 on its own. The reported center is the requested
            // point, not one read back from the viewport.
            var center = new XYZ(position[StringTable.GetString380()]?.ToObject<double>() ?? 0, position[StringTable.GetString381()]?.ToObject<double>() ?? 0, 0);
            // SetBoxCenter moves the whole viewport so that its box center lands on the given
            // point.
            using (var transaction = new Transaction(document, StringTable.GetString990())) { transaction.Start(); viewport.SetBoxCenter(center); transaction.Commit(); }
            return JsonHelper.SerializeObject(new ViewportMovedResult<bool, long, Point2Value<double, double>, string>(true, viewportId.Value, new Point2Value<double, double>(center.X, center.Y), StringTable.GetString991()));
        }

        private static string RemoveViewport(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewportId = parameters[StringTable.GetString986()]?.ToObject<long>();
            if (!viewportId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString987());
            // The element is checked to be a Viewport before deleting. An id of some other
            // element, such as a view or a sheet, therefore gets a not-found message instead of
            // being deleted.
            if (document.GetElement(new ElementId(viewportId.Value)) is not Viewport) return JsonHelper.SerializeResult(StringTable.GetString989() + viewportId.Value + StringTable.GetString301());
            // Only the viewport id is passed to Delete; the view it showed is a separate element.
            using (var transaction = new Transaction(document, StringTable.GetString992())) { transaction.Start(); document.Delete(new ElementId(viewportId.Value)); transaction.Commit(); }
            return JsonHelper.SerializeObject(new ViewportRemovedResult<bool, long, string>(true, viewportId.Value, StringTable.GetString993()));
        }

        private static string ListTitleBlocks(UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // Lists title block types (FamilySymbol), not the instances placed on sheets, sorted
            // by family name and then by type name. These ids are the kind CreateSheet accepts as
            // a title block type id.
            var titleBlocks = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().OrderBy(symbol => symbol.FamilyName).ThenBy(symbol => symbol.Name).Select(symbol => new TitleBlockEntry<long, string, string>(symbol.Id.Value, symbol.FamilyName, symbol.Name)).ToList();
            return JsonHelper.SerializeObject(new TitleBlockListResult<bool, int, List<TitleBlockEntry<long, string, string>>>(true, titleBlocks.Count, titleBlocks));
        }

        /// <summary>
        /// Picks a title block type in priority order. An explicit type id comes first. Next is the
        /// first type whose type or family name contains the given name, case-insensitively. Last
        /// is the first title block type in the document. When a name is given but matches nothing,
        /// the id stays InvalidElementId and there is no fallback to the first type, so the sheet
        /// is created without a title block.
        /// </summary>
        private static string CreateSheet(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            var sheetNumber = parameters[StringTable.GetString953()]?.ToString() ?? string.Empty; var sheetName = parameters[StringTable.GetString994()]?.ToString() ?? string.Empty; long? titleBlockTypeId = parameters[StringTable.GetString995()]?.ToObject<long?>();
            var titleBlockName = parameters[StringTable.GetString996()]?.ToString();
            var titleBlockId = ElementId.InvalidElementId;
            // An explicit id is used as given; it is not checked here to be a title block type.
            if (titleBlockTypeId.HasValue) titleBlockId = new ElementId(titleBlockTypeId.Value);
            else if (!string.IsNullOrWhiteSpace(titleBlockName))
            {
                var symbol = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault(candidate => candidate.Name.IndexOf(titleBlockName, StringComparison.OrdinalIgnoreCase) >= 0 || candidate.FamilyName.IndexOf(titleBlockName, StringComparison.OrdinalIgnoreCase) >= 0);
                if (symbol != null) titleBlockId = symbol.Id;
            } else
            {
                // With neither id nor name, the first title block type in collector order is used.
                // A model without title block types leaves the id invalid.
                var symbol = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).FirstElement() as FamilySymbol;
                if (symbol != null) titleBlockId = symbol.Id;
            }
            ViewSheet sheet;
            // A blank number or name leaves the value Revit assigned at creation, and that value
            // is what the result reports.
            using (var transaction = new Transaction(document, StringTable.GetString997())) { transaction.Start(); TransactionFailures.ApplyFailureHandling(transaction); sheet = ViewSheet.Create(document, titleBlockId); if (!string.IsNullOrWhiteSpace(sheetNumber)) sheet.SheetNumber = sheetNumber; if (!string.IsNullOrWhiteSpace(sheetName)) sheet.Name = sheetName; transaction.Commit(); }
            
            return
                JsonHelper.SerializeObject(new SheetCreatedResult<bool, long, string, string, string>(true, sheet.Id.Value, sheet.SheetNumber, sheet.Name,
                    StringTable.GetString998() + sheet.SheetNumber + StringTable.GetString999() + sheet.Name + StringTable.GetString376() + sheet.Id.Value + StringTable.GetString297()));
        }

        /// <summary>
        /// Places a view or a schedule on a sheet at a point in sheet coordinates. Without a
        /// position the point is (1, 0.5), and each missing coordinate defaults separately: only x
        /// = 2 gives (2, 0.5).
        /// </summary>
        private static string PlaceViewOnSheet(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sheetId = parameters[StringTable.GetString942()]?.ToObject<long>(); long? viewId = parameters[StringTable.GetString519()]?.ToObject<long>();
            if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString943());
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            if (document.GetElement(new ElementId(sheetId.Value)) is not ViewSheet sheet) return JsonHelper.SerializeResult(StringTable.GetString944() + sheetId.Value + StringTable.GetString301());
            if (document.GetElement(new ElementId(viewId.Value)) is not View view) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId.Value + StringTable.GetString301());
            var position = parameters[StringTable.GetString628()];
            var x = position?[StringTable.GetString380()]?.ToObject<double>() ?? 1; var y = position?[StringTable.GetString381()]?.ToObject<double>() ?? .5;
            var location = new XYZ(x, y, 0);
            // Schedules take a separate path, because they go on sheets as a ScheduleSheetInstance
            // rather than a Viewport. For them the location is the instance's origin point, while
            // Viewport.Create treats it as the box center.
            if (view is ViewSchedule schedule)
            {
                // The check spans every schedule instance in the document, so a schedule that
                // already has an instance on any sheet is refused here.
                if (new FilteredElementCollector(document).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Any(instance => instance.ScheduleId == schedule.Id)) return JsonHelper.SerializeResult(StringTable.GetString1000() + schedule.Name + StringTable.GetString1001() + sheet.SheetNumber + StringTable.GetString1002());
                ScheduleSheetInstance scheduleInstance; using (var transaction = new Transaction(document, StringTable.GetString1003())) { transaction.Start(); TransactionFailures.ApplyFailureHandling(transaction); scheduleInstance = ScheduleSheetInstance.Create(document, sheet.Id, schedule.Id, location); transaction.Commit(); }
                return JsonHelper.SerializeObject(new ViewPlacedResult<bool, long, long?, long?, string>(true, scheduleInstance.Id.Value, sheetId, viewId, StringTable.GetString1000() + schedule.Name + StringTable.GetString1004() + sheet.SheetNumber + StringTable.GetString286()));
            }
            // CanAddViewToSheet is asked before a transaction is opened. A view that cannot go on
            // this sheet yields a message and no transaction.
            if (!Viewport.CanAddViewToSheet(document, sheet.Id, view.Id)) return JsonHelper.SerializeResult(StringTable.GetString968() + view.Name + StringTable.GetString1001() + sheet.SheetNumber + StringTable.GetString1005());
            Viewport viewport; using (var transaction = new Transaction(document, StringTable.GetString1006())) { transaction.Start(); TransactionFailures.ApplyFailureHandling(transaction); viewport = Viewport.Create(document, sheet.Id, view.Id, location); transaction.Commit(); }
            // The id in the result is the new viewport's id, not the view's; the view id is
            // reported separately.
            return JsonHelper.SerializeObject(new ViewPlacedResult<bool, long, long?, long?, string>(true, viewport.Id.Value, sheetId, viewId, StringTable.GetString968() + view.Name + StringTable.GetString1004() + sheet.SheetNumber + StringTable.GetString286()));
        }

        private static string UpdateSheet(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sheetId = parameters[StringTable.GetString942()]?.ToObject<long>(); if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString943());
            if (document.GetElement(new ElementId(sheetId.Value)) is not ViewSheet sheet) return JsonHelper.SerializeResult(StringTable.GetString944() + sheetId.Value + StringTable.GetString301());
            var changes = new List<string>();
            // The number and the name are set only when non-blank, and each one set adds an entry
            // to the changes list.
            using (var transaction = new Transaction(document, StringTable.GetString1007())) { transaction.Start(); var sheetNumber = parameters[StringTable.GetString953()]?.ToString(); var sheetName = parameters[StringTable.GetString994()]?.ToString(); if (!string.IsNullOrWhiteSpace(sheetNumber)) { sheet.SheetNumber = sheetNumber; changes.Add(StringTable.GetString1008() + sheetNumber + StringTable.GetString832()); } if (!string.IsNullOrWhiteSpace(sheetName)) { sheet.Name = sheetName; changes.Add(StringTable.GetString1009() + sheetName + StringTable.GetString832()); }
                var values = parameters[StringTable.GetString1010()] as JObject;
                // Each key of the optional values object is looked up as a sheet parameter by
                // name. Missing or read-only parameters are skipped without a change entry.
                // Strings are written directly, with a string table fallback for null. Integers
                // and doubles go through TryParse, which uses the current culture, and are written
                // only when parsing succeeds. Every writable parameter reached adds one change
                // entry.
                if (values != null) foreach (var pair in values) { var parameter = sheet.LookupParameter(pair.Key); if (parameter == null || parameter.IsReadOnly) continue; switch (parameter.StorageType) { case StorageType.String: parameter.Set(pair.Value?.ToString() ?? StringTable.GetString917()); break; case StorageType.Integer: if (int.TryParse(pair.Value?.ToString(), out var intValue)) parameter.Set(intValue); break; case StorageType.Double: if (double.TryParse(pair.Value?.ToString(), out var doubleValue)) parameter.Set(doubleValue); break; } changes.Add(pair.Key + StringTable.GetString1011() + pair.Value + StringTable.GetString832()); }
                transaction.Commit(); }
            return JsonHelper.SerializeObject(new SheetUpdatedResult<bool, long?, List<string>, string>(true, sheetId, changes, StringTable.GetString1012() + changes.Count + StringTable.GetString1013() + sheet.SheetNumber + StringTable.GetString286()));
        }

        private static string ChangeViewportType(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewportId = parameters[StringTable.GetString986()]?.ToObject<long>(); var typeName = parameters[StringTable.GetString654()]?.ToString();
            if (!viewportId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString987());
            if (string.IsNullOrWhiteSpace(typeName)) return JsonHelper.SerializeResult(StringTable.GetString1014());
            if (document.GetElement(new ElementId(viewportId.Value)) is not Viewport viewport) return JsonHelper.SerializeResult(StringTable.GetString989() + viewportId.Value + StringTable.GetString301());
            // Takes the first viewport type, in collector order, whose name contains the given
            // text case-insensitively. A short text such as "Title" can therefore match several
            // types, and the first one wins. The result reports the chosen type's full name.
            var viewportType = new FilteredElementCollector(document).OfClass(typeof(ElementType)).Cast<ElementType>().FirstOrDefault(type => type.FamilyName == StringTable.GetString1502() && type.Name.IndexOf(typeName, StringComparison.OrdinalIgnoreCase) >= 0);
            if (viewportType == null) return JsonHelper.SerializeResult(StringTable.GetString1015() + typeName + StringTable.GetString1016());
            using (var transaction = new Transaction(document, StringTable.GetString1017())) { transaction.Start(); viewport.ChangeTypeId(viewportType.Id); transaction.Commit(); }
            return JsonHelper.SerializeObject(new ViewportTypeChangedResult<bool, long?, string, string>(true, viewportId, viewportType.Name, StringTable.GetString1018() + viewportType.Name + StringTable.GetString286()));
        }

        private static string GetTitleBlockFamilyName(Document document, ViewSheet sheet)
        {
            try
            {
                // Returns the family name of the first title block visible on the sheet. It
                // returns null when there is none or when anything throws, so one unreadable sheet
                // does not break ListSheets.
                return new FilteredElementCollector(document, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement() is FamilyInstance titleBlock ? titleBlock.Symbol?.FamilyName : null;
            }
#pragma warning disable CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
            catch
#pragma warning restore CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the type of the title block instance on the given sheet. If the sheet has none,
        /// it falls back to the first title block type in the document, and only then to
        /// InvalidElementId.
        /// </summary>
        private static ElementId GetTitleBlockTypeId(Document document, ViewSheet sheet)
        {
            var titleBlock = new FilteredElementCollector(document, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().FirstOrDefault();
            if (titleBlock?.Symbol != null) return titleBlock.Symbol.Id;
            return new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol)).FirstElement() is FamilySymbol symbol ? symbol.Id : ElementId.InvalidElementId;
        }

        /// <summary>
        /// Tries the base name first, then appends a string table separator and a counter that
        /// starts at 2. If the base name and its variant with 2 are both taken, the result ends in
        /// 3. Comparison is case-insensitive, and each attempt collects every view in the document
        /// again.
        /// </summary>
        private static string GetUniqueViewName(Document document, string baseName)
        {
            var candidate = baseName;
            var index = 2;
            while (new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Any(view => view.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase))) { candidate = baseName + StringTable.GetString1019() + index; index++; }
            return candidate;
        }

        /// <summary>
        /// Copies only when the source crop is active. The target's own box is edited and assigned
        /// back through CropBox, so its transform is kept while Min and Max come from the source.
        /// The crop is then switched on and its boundary hidden. An exception leaves the target's
        /// crop as the duplicate produced it.
        /// </summary>
        private static void CopyCropBox(View source, View target)
        {
            try
            {
                if (!source.CropBoxActive) return; var sourceBox = source.CropBox; var targetBox = target.CropBox;
                targetBox.Min = sourceBox.Min; targetBox.Max = sourceBox.Max; target.CropBox = targetBox; target.CropBoxActive = true; target.CropBoxVisible = false;
            }
#pragma warning disable CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
            catch { /* ignore non-copyable crop boxes */ }
#pragma warning restore CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
        }

        /// <summary>
        /// Copies by parameter name from source to target for string, integer and double storage;
        /// other storage types are not copied. A parameter is skipped when it is read-only on
        /// either side, missing on the target, without a value on the source, or one of four
        /// excluded names. A failing Set skips only that parameter.
        /// </summary>
        private static void CopySheetParameters(ViewSheet source, ViewSheet target)
        {
            foreach (Parameter param in source.Parameters)
            {
                if (param == null || param.IsReadOnly || param.Definition == null) continue;
                var name = param.Definition.Name;
                if (name == StringTable.GetString1020() || name == StringTable.GetString1021() || name == StringTable.GetString1022() || name == StringTable.GetString1023()) continue;
                var targetParameter = target.LookupParameter(name);
                if (targetParameter == null || targetParameter.IsReadOnly) continue;
                try
                {
                    switch (param.StorageType)
                    {
                        case StorageType.String: if (param.HasValue) targetParameter.Set(param.AsString() ?? StringTable.GetString917()); break;
                        case StorageType.Integer: if (param.HasValue) targetParameter.Set(param.AsInteger()); break;
                        case StorageType.Double: if (param.HasValue) targetParameter.Set(param.AsDouble()); break;
                    }
                }
#pragma warning disable CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
                catch
#pragma warning restore CA1031 // Do not catch general exception types; Revit boundary handler must not allow exceptions to escape across the API boundary.
                {
                    // skip parameters that cannot be copied
                }
            }
        }

        private static string CreateSheetListSchedule(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // Without a field list, every schedulable field is added. With a list, a field is
            // added when any non-empty entry is a case-insensitive substring of its name, so
            // ["number"] adds each field whose name contains "number". An empty list adds none.
            var scheduleName = parameters[StringTable.GetString290()]?.ToString(); var fieldFilters = (parameters[StringTable.GetString1024()] as JArray)?.Select(token => token.ToString()).ToList();
            List<string> addedFields = null;
            ViewSchedule schedule;
            using (var transaction = new Transaction(document, StringTable.GetString1025()))
            {
                transaction.Start();
                // Fields that AddField rejects are skipped silently. Any other exception, such as
                // one from creating the schedule or setting its name, rolls back and returns a
                // message.
                try { schedule = ViewSchedule.CreateSheetList(document); if (!string.IsNullOrWhiteSpace(scheduleName)) schedule.Name = scheduleName; var added = new List<string>(); foreach (var field in schedule.Definition.GetSchedulableFields()) { var fieldName = field.GetName(document); if (fieldFilters == null || fieldFilters.Any(filter => !string.IsNullOrEmpty(filter) && fieldName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)) { try { schedule.Definition.AddField(field); added.Add(fieldName); } catch { /* skip fields that cannot be added */ } } } addedFields = added; }
                catch (Exception ex) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1026() + ex.Message); }
                transaction.Commit();
            }
            // The field count is read from the schedule definition after commit, not taken from
            // addedFields.
            var fieldCount = schedule.Definition.GetFieldCount();
            return JsonHelper.SerializeObject(new SheetListScheduleResult<bool, long, string, int, List<string>, string>(true, schedule.Id.Value, schedule.Name, fieldCount, addedFields, StringTable.GetString1027() + schedule.Name + StringTable.GetString376() + schedule.Id.Value + StringTable.GetString1028() + fieldCount + StringTable.GetString1029()));
        }

        /// <summary>
        /// Exports one sheet as a PDF into a directory that is created if missing. Without an
        /// output path, the file goes to a fixed folder under LocalApplicationData and is named
        /// after the sheet number, with invalid file name characters replaced. With a path, its
        /// directory is used and its name without extension becomes the export file name.
        /// </summary>
        private static string ExportSheetToPdf(JObject parameters, UIApplication app)
        {
            var document = DocumentResolver.FindTargetDocument(app); if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sheetId = parameters[StringTable.GetString942()]?.ToObject<long>();
            if (!sheetId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString1030());
            if (document.GetElement(new ElementId(sheetId.Value)) is not ViewSheet sheet) return JsonHelper.SerializeResult(StringTable.GetString944() + sheetId.Value + StringTable.GetString301());
            var outputPath = parameters[StringTable.GetString1031()]?.ToString();
            string outputDirectory;
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                outputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString856(), StringTable.GetString1032());
                Directory.CreateDirectory(outputDirectory);
                outputPath = Path.Combine(outputDirectory, SanitizeFileName(sheet.SheetNumber) + StringTable.GetString1033());
            }
            else
            {
                outputDirectory = Path.GetDirectoryName(outputPath);
                Directory.CreateDirectory(outputDirectory);
            }
            // With Combine set to false, the sheet is exported to its own file named from
            // FileName.
            var options = new PDFExportOptions { FileName = Path.GetFileNameWithoutExtension(outputPath), Combine = false, HideCropBoundaries = true, HideScopeBoxes = true, HideUnreferencedViewTags = true };
            // Export returning false and Export throwing are reported as two different messages.
            try { var exported = document.Export(outputDirectory, new List<ElementId> { sheet.Id }, options); if (!exported) return JsonHelper.SerializeResult(StringTable.GetString1035()); }
            catch (Exception ex) { return JsonHelper.SerializeResult(StringTable.GetString1034() + ex.Message); }
            // The expected file is the directory plus FileName plus the extension string.
            var filePath = Path.Combine(outputDirectory, options.FileName + StringTable.GetString1033());
            // If that file is absent, the newest file matching a string table pattern in the
            // directory, by last write time, is taken instead. The next check turns a
            // still-missing file into a message.
            if (!File.Exists(filePath)) { var newest = Directory.GetFiles(outputDirectory, StringTable.GetString1036()).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault(); if (newest != null) filePath = newest; }
            if (!File.Exists(filePath)) return JsonHelper.SerializeResult(StringTable.GetString1037());
            return JsonHelper.SerializeObject(new SheetExportedResult<bool, string, long, string, string, string>(true, filePath, sheet.Id.Value, sheet.SheetNumber, sheet.Name, StringTable.GetString1038() + sheet.SheetNumber + StringTable.GetString1039() + filePath + StringTable.GetString301()));
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports with an underscore,
        /// e.g. "A:101" becomes "A_101". Valid characters are left as they are.
        /// </summary>
        private static string SanitizeFileName(string name) { foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_'); return name; }
    }
}
