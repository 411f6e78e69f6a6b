/*
 * Takes a text command with JSON arguments, runs a query or change against Revit views in the
 * document that DocumentResolver picks, and returns the outcome as a JSON string. Dispatch
 * lower-cases the command, compares it with StringTable entries and hands off to one static
 * handler. Each handler resolves the document, reads its arguments under StringTable keys and
 * checks them. When something is missing it returns early with a JsonHelper.SerializeResult
 * message. Handlers that edit the model do so inside a Revit Transaction, and on success they pass
 * an anonymous object with success = true to JsonHelper.SerializeObject.
 */
using App.Localization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace App.SheetManagement
{
    /// <summary>
    /// The class holds no fields and every handler is static. Each call therefore depends only on
    /// the UIApplication and arguments passed in, and one instance can serve any number of
    /// commands.
    /// </summary>
    internal sealed class ViewCommands
    {
        /// <summary>
        /// Resolves a command to its handler by testing the lowered command against each
        /// StringTable entry in turn; the first equal entry wins. ListGrids and ListSchedules take
        /// no arguments, so args is not forwarded to them.
        /// </summary>
        public string Dispatch(JObject args, string command, UIApplication app)
        {
            // The invariant lower-casing makes the caller's casing irrelevant and gives the same
            // result under any UI culture. Comparison with the table entries afterwards is plain
            // ordinal equality.
            string key = command.ToLowerInvariant();
            if (key == StringTable.GetString1316()) return ListViews(args, app);
            if (key == StringTable.GetString1317()) return GetViewCropBox(args, app);
            if (key == StringTable.GetString1318()) return ListGrids(app);
            if (key == StringTable.GetString1319()) return SetViewCropBox(args, app);
            if (key == StringTable.GetString1320()) return CreateDraftingView(args, app);
            if (key == StringTable.GetString1321()) return SetViewScale(args, app);
            if (key == StringTable.GetString1322()) return DuplicateView(args, app);
            if (key == StringTable.GetString1323()) return CreateSection(args, app);
            if (key == StringTable.GetString1324()) return ListSchedules(app);
            if (key == StringTable.GetString1325()) return CreateCallout(args, app);
            if (key == StringTable.GetString1326()) return GetPlanViewRange(args, app);
            if (key == StringTable.GetString1327()) return SetPlanViewRange(args, app);
            if (key == StringTable.GetString1328()) return AssignViewTemplate(args, app);
            if (key == StringTable.GetString1329()) return CreateSchedule(args, app);
            if (key == StringTable.GetString1330()) return ApplyViewFilter(args, app);
            if (key == StringTable.GetString1331()) return CreateElevation(args, app);
            if (key == StringTable.GetString1332()) return ListViewCategories(args, app);
            if (key == StringTable.GetString1333()) return SetCategoryVisibility(args, app);
            if (key == StringTable.GetString1334()) return ExportViewImage(args, app);
            if (key == StringTable.GetString1335()) return SetElementsHidden(args, app);
            // An unrecognised command throws nothing. It returns a SerializeResult message that
            // embeds the original, un-lowered command text between two table strings.
            return JsonHelper.SerializeResult(StringTable.GetString1336() + command + StringTable.GetString286());
        }

        /// <summary>
        /// Lists views filtered by template flag, view-type text and name text. The list is ordered
        /// by view-type name and then view name, and each entry reports id, scale, discipline,
        /// level and template details.
        /// </summary>
        private static string ListViews(JObject args, UIApplication app)
        {
            // Every handler starts with this lookup. A null document ends the call with the same
            // table message before any argument is read.
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // Both filters are optional substring tests, matched case-insensitively. A view-type
            // filter of "plan" keeps FloorPlan and CeilingPlan views, and a null filter keeps
            // everything.
            string viewTypeFilter = args[StringTable.GetString949()]?.ToString();
            string nameFilter = args[StringTable.GetString941()]?.ToString();
            // The template flag splits the result rather than widening it. False, or absent,
            // returns only non-template views; true returns only templates. No setting returns
            // both.
            bool templatesOnly = args[StringTable.GetString1337()]?.ToObject<bool>() ?? false;
            var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
                .Where(v => templatesOnly ? v.IsTemplate : !v.IsTemplate)
                .Where(v => viewTypeFilter == null || v.ViewType.ToString().IndexOf(viewTypeFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(v => nameFilter == null || v.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .Select(v =>
                {
                    // The per-view reads below sit in separate empty catches. A view whose level,
                    // discipline or template lookup throws is still listed, with only that field
                    // left null.
                    string levelName = null;
                    string discipline = null;
                    try
                    {
                        // Only plan views carry a generating level, so every other view type gets
                        // a null level.
                        levelName = (v as ViewPlan)?.GenLevel?.Name;
                    }
                    catch { }
                    try { discipline = v.Discipline.ToString(); } catch { }
                    string templateName = null;
                    // The template name is looked up only when an id is assigned. has_template
                    // below repeats the same comparison, so the two fields agree.
                    if (v.ViewTemplateId != ElementId.InvalidElementId)
                    {
                        try { templateName = (document.GetElement(v.ViewTemplateId) as View)?.Name; } catch { }
                    }
                    return new
                    {
                        id = v.Id.Value,
                        name = v.Name,
                        view_type = v.ViewType.ToString(),
                        scale = v.Scale,
                        discipline = discipline,
                        level = levelName,
                        crop_box_active = v.CropBoxActive,
                        has_template = v.ViewTemplateId != ElementId.InvalidElementId,
                        template_name = templateName
                    };
                })
                .ToList();
            // count is taken from the materialised list, so it always equals the number of entries
            // in views.
            return JsonHelper.SerializeObject(new
            {
                success = true,
                count = views.Count,
                views = views
            });
        }

        /// <summary>
        /// Reports a view's crop box corners together with a width and height derived from them.
        /// The box is read whether or not cropping is active, and crop_box_active tells the caller
        /// which case applies.
        /// </summary>
        private static string GetViewCropBox(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // The same key and the same two messages are used for the view id in every single-view
            // handler. A missing id and an id that is not a View are reported separately.
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            // The coordinates come from Revit in its internal length units and in the crop box's
            // own coordinate system, not converted or transformed.
            BoundingBoxXYZ cropBox = view.CropBox;
            // Width and height are plain differences of the corners and ignore Z. Min (-10, -5)
            // and max (30, 15) give width 40 and height 20.
            return JsonHelper.SerializeObject(new
            {
                success = true,
                id = viewId,
                name = view.Name,
                crop_box_active = view.CropBoxActive,
                crop_min = new { x = cropBox.Min.X, y = cropBox.Min.Y, z = cropBox.Min.Z },
                crop_max = new { x = cropBox.Max.X, y = cropBox.Max.Y, z = cropBox.Max.Z },
                width = cropBox.Max.X - cropBox.Min.X,
                height = cropBox.Max.Y - cropBox.Min.Y
            });
        }

        /// <summary>
        /// Replaces the X/Y extent of a view's crop box, then turns cropping on and hides the crop
        /// boundary.
        /// </summary>
        private static string SetViewCropBox(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            // The crop-region parameter only serves as a gate. A view without it, or with it
            // read-only, is refused before any argument is read or any transaction opens.
            Parameter cropParameter = view.get_Parameter(BuiltInParameter.VIEWER_CROP_REGION);
            if (cropParameter == null || cropParameter.IsReadOnly) return JsonHelper.SerializeResult(string.Concat(StringTable.GetString968(), view.Name, StringTable.GetString1338()));
            // Both corner objects must be present, but coordinates inside them are optional. A
            // missing X or Y becomes 0; a missing Z keeps the current crop box value.
            JToken cropMin = args[StringTable.GetString647()];
            JToken cropMax = args[StringTable.GetString648()];
            if (cropMin == null || cropMax == null) return JsonHelper.SerializeResult(StringTable.GetString1339());
            double minX = cropMin[StringTable.GetString380()]?.ToObject<double>() ?? 0;
            double minY = cropMin[StringTable.GetString381()]?.ToObject<double>() ?? 0;
            // The Z defaults are read from the view before the transaction starts. Supplying only
            // x = -20 and y = -10 in the minimum corner therefore keeps the existing minimum Z.
            double minZ = cropMin[StringTable.GetString382()]?.ToObject<double>() ?? view.CropBox.Min.Z;
            double maxX = cropMax[StringTable.GetString380()]?.ToObject<double>() ?? 0;
            double maxY = cropMax[StringTable.GetString381()]?.ToObject<double>() ?? 0;
            double maxZ = cropMax[StringTable.GetString382()]?.ToObject<double>() ?? view.CropBox.Max.Z;
            using (var transaction = new Transaction(document, StringTable.GetString1340()))
            {
                transaction.Start();
                // The current box is fetched and edited rather than built fresh, so its Transform
                // carries over and the new corners stay in the view's existing crop coordinate
                // system.
                BoundingBoxXYZ cropBox = view.CropBox;
                cropBox.Min = new XYZ(minX, minY, minZ);
                cropBox.Max = new XYZ(maxX, maxY, maxZ);
                // The edited box has to be assigned back to view.CropBox for the change to reach
                // the view.
                view.CropBox = cropBox;
                // Activation is forced because writing the box alone does not make the view crop.
                // The boundary is then hidden from display.
                view.CropBoxActive = true;
                view.CropBoxVisible = false;
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, id = viewId, message = StringTable.GetString1341() + view.Name + StringTable.GetString286() });
        }

        /// <summary>
        /// Sets a view's numeric scale inside a transaction. The value is passed to Revit as given,
        /// after a positivity check.
        /// </summary>
        private static string SetViewScale(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            int? scale = args[StringTable.GetString950()]?.ToObject<int>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            // Zero and negative scales are refused here, before the view is looked up, so Revit
            // never receives them.
            if (scale == null || scale <= 0) return JsonHelper.SerializeResult(StringTable.GetString1342());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            using (var transaction = new Transaction(document, StringTable.GetString1343()))
            {
                transaction.Start();
                view.Scale = scale.Value;
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, id = viewId, scale = scale, message = StringTable.GetString1344() + scale + StringTable.GetString1345() + view.Name + StringTable.GetString286() });
        }

        /// <summary>
        /// Copies a view under the chosen ViewDuplicateOption and renames the copy, both in one
        /// transaction.
        /// </summary>
        private static string DuplicateView(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            // This handler reads the source id and the new name under keys of its own, not the
            // shared view-id key used elsewhere.
            long? viewId = args[StringTable.GetString1346()]?.ToObject<long>();
            string newName = args[StringTable.GetString1347()]?.ToString();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString1348());
            // A blank name is refused up front so that the copy is never left with Revit's default
            // name.
            if (string.IsNullOrWhiteSpace(newName)) return JsonHelper.SerializeResult(StringTable.GetString1349());
            ViewDuplicateOption option;
            // The option text falls back to a table default when absent and is parsed
            // case-insensitively. Text that does not parse becomes WithDetailing.
            if (!Enum.TryParse(args[StringTable.GetString1350()]?.ToString() ?? StringTable.GetString1351(), true, out option)) option = ViewDuplicateOption.WithDetailing;
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            // Revit's own check runs outside any transaction, so an option the view cannot take
            // returns a message and leaves the model untouched.
            if (!view.CanViewBeDuplicated(option))
            {
                return JsonHelper.SerializeResult(StringTable.GetString968() + view.Name + StringTable.GetString1352() + option + StringTable.GetString286());
            }
            ElementId newViewId;
            using (var transaction = new Transaction(document, StringTable.GetString1353()))
            {
                transaction.Start();
                // The rename happens in the same transaction as the copy. If the new element does
                // not resolve as a View, the duplicate is kept under its default name.
                newViewId = view.Duplicate(option);
                var newView = document.GetElement(newViewId) as View;
                if (newView != null) newView.Name = newName;
                transaction.Commit();
            }
            // The reply echoes the requested name, not the name read back from the new view.
            return JsonHelper.SerializeObject(new { success = true, new_view_id = newViewId.Value, name = newName, message = StringTable.GetString1354() + view.Name + StringTable.GetString1355() + newName + StringTable.GetString659() + newViewId.Value + StringTable.GetString297() });
        }

        /// <summary>
        /// Creates a named section view from an explicit box. Without a box, it only reports the
        /// resolved placement values back to the caller.
        /// </summary>
        private static string CreateSection(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            string name = args[StringTable.GetString290()]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return JsonHelper.SerializeResult(StringTable.GetString1356());
            // The first Section family type found by the collector is used. No section type in the
            // document ends the call before any further argument is read.
            var sectionType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Section);
            if (sectionType == null) return JsonHelper.SerializeResult(StringTable.GetString1357());
            // When a grid name is given, the axis and offset supplied by the caller are replaced
            // by values taken from that grid's line.
            string gridName = args[StringTable.GetString1358()]?.ToString();
            string axis = args[StringTable.GetString1359()]?.ToString()?.ToLowerInvariant() ?? StringTable.GetString380();
            double offset = args[StringTable.GetString1360()]?.ToObject<double>() ?? 0;
            if (!string.IsNullOrWhiteSpace(gridName))
            {
                var grid = new FilteredElementCollector(document)
                    .OfCategory(BuiltInCategory.OST_Grids).OfClass(typeof(Grid))
                    .Cast<Grid>()
                    .FirstOrDefault(g => g.Name.Equals(gridName, StringComparison.OrdinalIgnoreCase));
                if (grid == null) return JsonHelper.SerializeResult(StringTable.GetString1361() + gridName + StringTable.GetString286());
                Curve curve = grid.Curve;
                XYZ start = curve.GetEndPoint(0);
                XYZ end = curve.GetEndPoint(1);
                // The test is the same one ListGrids uses. A grid counts as vertical when its end
                // X values differ by under 0.01 internal units, and the offset is then the mean X;
                // otherwise the offset is the mean Y.
                bool vertical = Math.Abs(start.X - end.X) < 0.01;
                // The axis is set to the same table entry that serves as the X-coordinate key, or
                // the Y one, so it matches what a caller would have passed directly.
                axis = vertical ? StringTable.GetString380() : StringTable.GetString381();
                offset = vertical ? (start.X + end.X) / 2 : (start.Y + end.Y) / 2;
            }
            // Each extent has a default. Left, right, bottom, top and depth default to -25, 25,
            // -15, 35 and 50, and the direction defaults to a table entry.
            string direction = args[StringTable.GetString1362()]?.ToString()?.ToLowerInvariant() ?? StringTable.GetString1229();
            double left = args[StringTable.GetString1363()]?.ToObject<double>() ?? -25;
            double right = args[StringTable.GetString1364()]?.ToObject<double>() ?? 25;
            double bottom = args[StringTable.GetString1365()]?.ToObject<double>() ?? -15;
            double top = args[StringTable.GetString1366()]?.ToObject<double>() ?? 35;
            double depth = args[StringTable.GetString1367()]?.ToObject<double>() ?? 50;
            int? scale = args[StringTable.GetString950()]?.ToObject<int?>();
            var boxArgs = args[StringTable.GetString1368()] as JObject;
            // Without a box object no transaction opens and nothing is created. The call still
            // succeeds, with a table status, every resolved value and a table message.
            if (boxArgs == null)
            {
                return JsonHelper.SerializeObject(new
                {
                    success = true,
                    status = StringTable.GetString1369(),
                    name = name,
                    axis = axis,
                    offset = offset,
                    direction = direction,
                    left = left,
                    right = right,
                    bottom = bottom,
                    top = top,
                    depth = depth,
                    scale = scale,
                    message = StringTable.GetString1370()
                });
            }
            BoundingBoxXYZ sectionBox;
            try
            {
                // Malformed box input raises ArgumentException from ParsePoint. It is caught here,
                // before any transaction exists, and returned with the exception text.
                sectionBox = ParseSectionBox(boxArgs);
            }
            catch (Exception e) { return JsonHelper.SerializeResult(StringTable.GetString1371() + e.Message); }
            ViewSection section;
            using (var transaction = new Transaction(document, StringTable.GetString1372()))
            {
                transaction.Start();
                // The section takes its placement entirely from the parsed box. The axis, offset,
                // direction and extent values appear only in the reply.
                section = ViewSection.CreateSection(document, sectionType.Id, sectionBox);
                section.Name = name;
                // The scale is applied only when it is supplied and positive. Otherwise the new
                // section keeps the scale its view type gives it.
                if (scale.HasValue && scale > 0) section.Scale = scale.Value;
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new
            {
                success = true,
                new_view_id = section.Id.Value,
                name = section.Name,
                view_type = section.ViewType.ToString(),
                scale = section.Scale,
                axis = axis,
                offset = offset,
                direction = direction,
                message = StringTable.GetString1373() + name + StringTable.GetString659() + section.Id.Value + StringTable.GetString297()
            });
        }

        /// <summary>
        /// Builds the box that ViewSection.CreateSection expects from six named point objects:
        /// origin, three basis vectors, minimum and maximum.
        /// </summary>
        private static BoundingBoxXYZ ParseSectionBox(JObject box)
        {
            // Each key must hold a JSON object. A missing key or a non-object value makes
            // ParsePoint throw, with that key named in the message, so all six are required.
            XYZ origin = ParsePoint(box[StringTable.GetString585()] as JObject, StringTable.GetString585());
            XYZ basisX = ParsePoint(box[StringTable.GetString1374()] as JObject, StringTable.GetString1374());
            XYZ basisY = ParsePoint(box[StringTable.GetString1375()] as JObject, StringTable.GetString1375());
            XYZ basisZ = ParsePoint(box[StringTable.GetString1376()] as JObject, StringTable.GetString1376());
            XYZ min = ParsePoint(box[StringTable.GetString647()] as JObject, StringTable.GetString647());
            XYZ max = ParsePoint(box[StringTable.GetString648()] as JObject, StringTable.GetString648());
            // The basis vectors are copied in exactly as supplied, without normalising or checking
            // them for orthogonality.
            var transform = Transform.Identity;
            transform.Origin = origin;
            transform.BasisX = basisX;
            transform.BasisY = basisY;
            transform.BasisZ = basisZ;
            // Min and Max are expressed in the coordinates defined by the transform above, not in
            // model coordinates.
            return new BoundingBoxXYZ { Transform = transform, Min = min, Max = max };
        }

        /// <summary>
        /// Sets or clears a view's template. The template is chosen by id first, then by name, and
        /// an invalid id clears it.
        /// </summary>
        private static string AssignViewTemplate(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // The view id is read as non-nullable long while the template id is read as long?. A
            // template_id given as JSON null therefore counts as absent rather than failing the
            // conversion.
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            long? templateId = args[StringTable.GetString1377()]?.ToObject<long?>();
            string templateName = args[StringTable.GetString1378()]?.ToString();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());

            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());

            // Starting from InvalidElementId means that a request with neither a template id nor a
            // name removes the current template.
            ElementId newTemplateId = ElementId.InvalidElementId;
            // An explicit id wins over a name and is passed to Revit without a lookup here. A name
            // is used only when no id was given.
            if (templateId.HasValue) newTemplateId = new ElementId(templateId.Value);
            else if (!string.IsNullOrWhiteSpace(templateName))
            {
                var template = new FilteredElementCollector(document)
                    .OfClass(typeof(View)).Cast<View>()
                    .FirstOrDefault(v => v.IsTemplate && v.Name.Equals(templateName, StringComparison.OrdinalIgnoreCase));
                if (template == null) return JsonHelper.SerializeResult(StringTable.GetString1379() + templateName + StringTable.GetString286());
                newTemplateId = template.Id;
            }

            using (var transaction = new Transaction(document, StringTable.GetString1380()))
            {
                transaction.Start();
                view.ViewTemplateId = newTemplateId;
                transaction.Commit();
            }

            return JsonHelper.SerializeObject(new
            {
                success = true,
                view_id = viewId,
                template_id = newTemplateId.Value,
                message = StringTable.GetString1381() + view.Name + StringTable.GetString286()
            });
        }

        /// <summary>
        /// Lists every grid with its end points and a derived orientation, sorted by name.
        /// </summary>
        private static string ListGrids(UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            var grids = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_Grids).OfClass(typeof(Grid))
                .Cast<Grid>()
                .Select(g =>
                {
                    var curve = g.Curve;
                    var start = curve.GetEndPoint(0);
                    var end = curve.GetEndPoint(1);
                    // For a grid from (10, 0) to (10.005, 40), |dx| = 0.005 < 0.01, so it is
                    // vertical with offset 10.0025. A grid from (0, 5) to (40, 5) is horizontal
                    // with offset 5. A diagonal grid is treated as horizontal and reports its mean
                    // Y.
                    bool vertical = Math.Abs(start.X - end.X) < 0.01;
                    return new
                    {
                        id = g.Id.Value,
                        name = g.Name,
                        vertical = vertical,
                        offset = vertical ? (start.X + end.X) / 2 : (start.Y + end.Y) / 2,
                        start = new { x = start.X, y = start.Y },
                        end = new { x = end.X, y = end.Y }
                    };
                })
                .OrderBy(g => g.name)
                .ToList();
            return JsonHelper.SerializeObject(new { success = true, count = grids.Count, grids = grids });
        }

        /// <summary>
        /// Creates a schedule for one category, adds the schedulable fields whose names match the
        /// filters, and can sort ascending by one field. All of this happens in a single
        /// transaction.
        /// </summary>
        private static string CreateSchedule(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            string categoryName = args[StringTable.GetString711()]?.ToString();
            if (string.IsNullOrWhiteSpace(categoryName)) return JsonHelper.SerializeResult(StringTable.GetString1382());
            // The category text goes through RevitCommands.ParseCategory. A null result ends the
            // call before any transaction is opened.
            BuiltInCategory? category = RevitCommands.ParseCategory(categoryName);
            if (!category.HasValue) return JsonHelper.SerializeResult(StringTable.GetString712() + categoryName + StringTable.GetString286());
            string name = args[StringTable.GetString290()]?.ToString();
            // Null filters, meaning the key is absent or not an array, add every schedulable
            // field. Otherwise each array element is turned to text and used as a substring
            // filter.
            List<string> fieldFilters = (args[StringTable.GetString1024()] as JArray)?.Select(t => t.ToString()).ToList();
            string sortFieldName = args[StringTable.GetString1383()]?.ToString();
            ViewSchedule schedule;
            var addedFieldNames = new List<string>();
            using (var transaction = new Transaction(document, StringTable.GetString1384()))
            {
                transaction.Start();
                try
                {
                    schedule = ViewSchedule.CreateSchedule(document, new ElementId(category.Value));
                    if (!string.IsNullOrWhiteSpace(name)) schedule.Name = name;
                    var addedFields = new List<ScheduleField>();
                    foreach (SchedulableField schedulable in schedule.Definition.GetSchedulableFields())
                    {
                        string fieldName = schedulable.GetName(document);
                        // A field is kept when its name contains any non-empty filter, ignoring
                        // case. Filters ["mark", ""] keep "Mark" and "Type Mark". A list made only
                        // of empty strings keeps nothing.
                        if (fieldFilters == null || fieldFilters.Any(f => !string.IsNullOrEmpty(f) && fieldName.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            // A field that Revit refuses to add is skipped silently, so the fields
                            // list reports only the ones that were actually added.
                            try
                            {
                                ScheduleField field = schedule.Definition.AddField(schedulable);
                                addedFieldNames.Add(fieldName);
                                addedFields.Add(field);
                            }
                            catch { }
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(sortFieldName))
                    {
                        // The sort field is the first added field whose name contains the
                        // requested text. When no added field matches, the schedule is left
                        // unsorted and no message is given.
                        ScheduleField sortField = addedFields.FirstOrDefault(f => f.GetName().IndexOf(sortFieldName, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (sortField != null)
                        {
                            var sortGroup = new ScheduleSortGroupField(sortField.FieldId) { SortOrder = ScheduleSortOrder.Ascending };
                            schedule.Definition.AddSortGroupField(sortGroup);
                        }
                    }
                }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1385() + e.Message); }
                transaction.Commit();
            }
            // field_count is read from the committed definition, while fields lists the names this
            // call recorded as added.
            int fieldCount = schedule.Definition.GetFieldCount();
            return JsonHelper.SerializeObject(new
            {
                success = true,
                schedule_id = schedule.Id.Value,
                name = schedule.Name,
                category = categoryName,
                field_count = fieldCount,
                fields = addedFieldNames,
                message = StringTable.GetString1000() + schedule.Name + StringTable.GetString376() + schedule.Id.Value + StringTable.GetString1028() + fieldCount + StringTable.GetString1029()
            });
        }

        /// <summary>
        /// Lists non-template schedules with their field counts. A schedule with no definition
        /// reports 0.
        /// </summary>
        private static string ListSchedules(UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            var schedules = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => !s.IsTemplate)
                .Select(s => new
                {
                    id = s.Id.Value,
                    name = s.Name,
                    field_count = s.Definition?.GetFieldCount() ?? 0
                })
                .ToList();
            return JsonHelper.SerializeObject(new { success = true, count = schedules.Count, schedules = schedules });
        }

        /// <summary>
        /// Places an elevation marker on a plan view at a given X/Y and creates elevation views on
        /// selected marker slots, all in one transaction.
        /// </summary>
        private static string CreateElevation(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? sourceViewId = args[StringTable.GetString1386()]?.ToObject<long?>();
            if (!sourceViewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString1387());
            var plan = document.GetElement(new ElementId(sourceViewId.Value)) as ViewPlan;
            if (plan == null) return JsonHelper.SerializeResult(StringTable.GetString1388() + sourceViewId.Value + StringTable.GetString301());
            // The point object must supply both X and Y. When either is missing, the table message
            // is returned before the plan's elevation type is looked up.
            double? x = args[StringTable.GetString370()]?[StringTable.GetString380()]?.ToObject<double?>();
            double? y = args[StringTable.GetString370()]?[StringTable.GetString381()]?.ToObject<double?>();
            if (!x.HasValue || !y.HasValue) return JsonHelper.SerializeResult(StringTable.GetString371());
            // The slot count defaults to 4 and must lie between 1 and 4. Any other value returns a
            // message.
            int viewCount = args[StringTable.GetString1389()]?.ToObject<int?>() ?? 4;
            if (viewCount < 1 || viewCount > 4) return JsonHelper.SerializeResult(StringTable.GetString1390());
            // Without an index array, every slot from 0 to viewCount - 1 is requested. With
            // viewCount 2, that means slots 0 and 1.
            var indices = (args[StringTable.GetString1391()] as JArray)?.Select(t => t.ToObject<int>()).ToList() ?? Enumerable.Range(0, viewCount).ToList();
            var elevationType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Elevation);
            if (elevationType == null) return JsonHelper.SerializeResult(StringTable.GetString1392());
            // The marker sits at the plan's level elevation. A plan without a generating level
            // puts it at Z = 0.
            var origin = new XYZ(x.Value, y.Value, plan.GenLevel?.Elevation ?? 0);
            var created = new List<object>();
            ElevationMarker marker;
            using (var transaction = new Transaction(document, StringTable.GetString1393()))
            {
                transaction.Start();
                try
                {
                    marker = ElevationMarker.CreateElevationMarker(document, elevationType.Id, origin, viewCount);
                    foreach (int index in indices)
                    {
                        // Indices outside the marker's slot range are skipped silently. Indices
                        // [0, 1, 3] with viewCount 2 create two views, and the reply lists only
                        // those.
                        if (index >= 0 && index < viewCount)
                        {
                            var elevation = marker.CreateElevation(document, plan.Id, index);
                            created.Add(new { index = index, view_id = elevation.Id.Value, name = elevation.Name });
                        }
                    }
                }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1394() + e.Message); }
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, marker_id = marker.Id.Value, views = created, message = StringTable.GetString1395() + marker.Id.Value + StringTable.GetString1028() + created.Count + StringTable.GetString1396() + StringTable.GetString1397() });
        }

        /// <summary>
        /// Creates a detail or section callout on a parent view between two corner points, then
        /// sets the name and scale when given.
        /// </summary>
        private static string CreateCallout(JObject args, UIApplication app)
        {
            // This handler needs the UI document as well, because the active view is the fallback
            // parent.
            var (uiDocument, document) = DocumentResolver.FindTargetUIDocument(app);
            if (document == null || uiDocument == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            View parentView = null;
            long? parentViewId = args[StringTable.GetString1398()]?.ToObject<long?>();
            if (parentViewId.HasValue) parentView = document.GetElement(new ElementId(parentViewId.Value)) as View;
            // The active view is used both when no parent id is given and when the id does not
            // resolve to a View.
            if (parentView == null) parentView = uiDocument.ActiveView;
            if (parentView == null) return JsonHelper.SerializeResult(StringTable.GetString1399());
            // ReadPoint returns null only when the value is not a JSON object. Missing coordinates
            // inside a present object become 0, so a corner {x: 5} is read as (5, 0, 0).
            XYZ firstCorner = ReadPoint(args[StringTable.GetString460()]);
            XYZ secondCorner = ReadPoint(args[StringTable.GetString461()]);
            if (firstCorner == null || secondCorner == null) return JsonHelper.SerializeResult(StringTable.GetString1400());
            string style = args[StringTable.GetString1401()]?.ToString()?.ToLowerInvariant() ?? StringTable.GetString1402();
            // Only an exact match with one table entry selects the Section family. Every other
            // style, including the default, yields a Detail callout.
            ViewFamily family = style == StringTable.GetString1403() ? ViewFamily.Section : ViewFamily.Detail;
            var calloutType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vt => vt.ViewFamily == family);
            if (calloutType == null) return JsonHelper.SerializeResult(StringTable.GetString388() + family + StringTable.GetString1404());
            string name = args[StringTable.GetString290()]?.ToString();
            int? scale = args[StringTable.GetString950()]?.ToObject<int?>();
            View callout;
            using (var transaction = new Transaction(document, StringTable.GetString1405()))
            {
                transaction.Start();
                try
                {
                    // The try covers only the callout creation. A failure there rolls back and
                    // returns the exception text.
                    callout = ViewSection.CreateCallout(document, parentView.Id, calloutType.Id, firstCorner, secondCorner);
                }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1406() + e.Message); }
                // The name and scale are applied inside the same transaction, after creation
                // succeeded. A blank name keeps Revit's default and a non-positive scale is
                // ignored.
                if (!string.IsNullOrWhiteSpace(name)) callout.Name = name;
                if (scale.HasValue && scale > 0) callout.Scale = scale.Value;
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new
            {
                success = true,
                view_id = callout.Id.Value,
                name = callout.Name,
                view_type = callout.ViewType.ToString(),
                scale = callout.Scale,
                parent_view_id = parentView.Id.Value,
                parent_view_name = parentView.Name,
                message = StringTable.GetString1407() + callout.Name + StringTable.GetString659() + callout.Id.Value + StringTable.GetString1408() + parentView.Name + StringTable.GetString1249() + StringTable.GetString1409()
            });
        }

        /// <summary>
        /// Creates a named drafting view from the first Drafting family type and applies an
        /// optional positive scale.
        /// </summary>
        private static string CreateDraftingView(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            string name = args[StringTable.GetString290()]?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return JsonHelper.SerializeResult(StringTable.GetString1356());
            var draftingType = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(vt => vt.ViewFamily == ViewFamily.Drafting);
            if (draftingType == null) return JsonHelper.SerializeResult(StringTable.GetString1410());
            int? scale = args[StringTable.GetString950()]?.ToObject<int?>();
            ViewDrafting view;
            using (var transaction = new Transaction(document, StringTable.GetString1411()))
            {
                transaction.Start();
                view = ViewDrafting.Create(document, draftingType.Id);
                view.Name = name;
                if (scale.HasValue && scale > 0) view.Scale = scale.Value;
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = view.Id.Value, name = view.Name, view_type = view.ViewType.ToString(), scale = view.Scale, message = StringTable.GetString1412() + view.Name + StringTable.GetString659() + view.Id.Value + StringTable.GetString1413() + StringTable.GetString1414() });
        }

        /// <summary>
        /// Reads the four view-range planes of a plan view and reports each one's level and offset.
        /// </summary>
        private static string GetPlanViewRange(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var plan = document.GetElement(new ElementId(viewId.Value)) as ViewPlan;
            // Ids that resolve to non-plan views are refused here with a message that differs from
            // the generic view-not-found one.
            if (plan == null) return JsonHelper.SerializeResult(StringTable.GetString1415() + viewId + StringTable.GetString1416());
            PlanViewRange range;
            // A plan whose range cannot be read returns the exception text, wrapped in a table
            // message.
            try { range = plan.GetViewRange(); }
            catch (Exception e) { return JsonHelper.SerializeResult(StringTable.GetString1417() + e.Message); }
            return JsonHelper.SerializeObject(new
            {
                success = true,
                view_id = viewId.Value,
                name = plan.Name,
                top = DescribePlane(document, range, PlanViewPlane.TopClipPlane),
                cut = DescribePlane(document, range, PlanViewPlane.CutPlane),
                bottom = DescribePlane(document, range, PlanViewPlane.BottomClipPlane),
                view_depth = DescribePlane(document, range, PlanViewPlane.ViewDepthPlane)
            });
        }

        /// <summary>
        /// Changes any subset of a plan's four view-range planes and writes them back in one
        /// SetViewRange call.
        /// </summary>
        private static string SetPlanViewRange(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var plan = document.GetElement(new ElementId(viewId.Value)) as ViewPlan;
            if (plan == null) return JsonHelper.SerializeResult(StringTable.GetString1415() + viewId + StringTable.GetString1418());
            using (var transaction = new Transaction(document, StringTable.GetString1419()))
            {
                transaction.Start();
                // Failure handling is attached right after Start, so it covers the SetViewRange
                // call made later in this transaction.
                TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    // The range is fetched, edited plane by plane and set back once. An absent key
                    // leaves its plane unchanged, and Revit checks the combined result in
                    // SetViewRange.
                    var range = plan.GetViewRange();
                    ApplyPlane(args[StringTable.GetString1420()], range, PlanViewPlane.TopClipPlane);
                    ApplyPlane(args[StringTable.GetString1421()], range, PlanViewPlane.CutPlane);
                    ApplyPlane(args[StringTable.GetString1422()], range, PlanViewPlane.BottomClipPlane);
                    ApplyPlane(args[StringTable.GetString1423()], range, PlanViewPlane.ViewDepthPlane);
                    plan.SetViewRange(range);
                }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1424() + e.Message); }
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = viewId.Value, name = plan.Name, message = StringTable.GetString1425() + plan.Name + StringTable.GetString286() });
        }

        /// <summary>
        /// Turns one plane into an anonymous object that holds its level id, its level name and its
        /// offset.
        /// </summary>
        private static object DescribePlane(Document document, PlanViewRange range, PlanViewPlane plane)
        {
            var levelId = range.GetLevelId(plane);
            Level level = null;
            // An invalid level id yields null for both level_id and level_name. The offset is
            // still reported through GetOffset.
            if (levelId != ElementId.InvalidElementId) level = document.GetElement(levelId) as Level;
            return new { level_id = levelId != ElementId.InvalidElementId ? (long?)levelId.Value : null, level_name = level?.Name, offset = range.GetOffset(plane) };
        }

        /// <summary>
        /// Applies one plane's optional level id and offset to the range object passed in. A value
        /// that is not a JSON object leaves the plane untouched.
        /// </summary>
        private static void ApplyPlane(JToken token, PlanViewRange range, PlanViewPlane plane)
        {
            var settings = token as JObject;
            if (settings == null) return;
            // The level and the offset are independent. Either one may be given alone, and the
            // level is set before the offset.
            if (settings[StringTable.GetString298()] != null)
            {
                var levelId = settings[StringTable.GetString298()].ToObject<long>();
                range.SetLevelId(plane, new ElementId(levelId));
            }
            if (settings[StringTable.GetString1426()] != null) range.SetOffset(plane, settings[StringTable.GetString1426()].ToObject<double>());
        }

        /// <summary>
        /// Lists the model categories of the document with their hidden state in one view. Optional
        /// filters act on the display name or on the built-in enum name.
        /// </summary>
        private static string ListViewCategories(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            string nameFilter = args[StringTable.GetString711()]?.ToString();
            string typeFilter = args[StringTable.GetString1185()]?.ToString();
            var categories = new List<object>();
            foreach (Category category in document.Settings.Categories)
            {
                // Annotation and other non-model categories are never listed.
                if (category.CategoryType != CategoryType.Model) continue;
                if (!MatchesCategory(category, nameFilter, typeFilter)) continue;
                bool hidden;
                // Categories whose hidden state the view cannot report are left out rather than
                // failing the whole listing.
                try { hidden = view.GetCategoryHidden(category.Id); } catch { continue; }
                categories.Add(new { id = category.Id.Value, name = category.Name, built_in = GetBuiltInCategoryName(category), hidden = hidden, visible = !hidden });
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = view.Id.Value, name = view.Name, count = categories.Count, categories = categories });
        }

        /// <summary>
        /// Shows or hides one category in a view, with the category resolved by id, built-in name
        /// or display name.
        /// </summary>
        private static string SetCategoryVisibility(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            bool? visible = args[StringTable.GetString1427()]?.ToObject<bool?>();
            // An explicit visible value is required. Without it nothing is guessed, and a message
            // is returned.
            if (!visible.HasValue) return JsonHelper.SerializeResult(StringTable.GetString1428());
            var category = ResolveCategory(document, args);
            if (category == null) return JsonHelper.SerializeResult(StringTable.GetString1429());
            // The transaction name is built from table strings, the chosen state and the category
            // name.
            using (var transaction = new Transaction(document, StringTable.GetString1430() + (visible.Value ? StringTable.GetString1432() : StringTable.GetString1431()) + StringTable.GetString1019() + category.Name))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                // Revit stores a hidden flag, so the requested visibility is negated. visible =
                // true means SetCategoryHidden(id, false).
                try { view.SetCategoryHidden(category.Id, !visible.Value); }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1433() + e.Message); }
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = view.Id.Value, category_id = category.Id.Value, category = category.Name, visible = visible.Value, message = StringTable.GetString1175() + category.Name + StringTable.GetString1434() + (visible.Value ? StringTable.GetString1427() : StringTable.GetString1435()) + StringTable.GetString1305() + view.Name + StringTable.GetString286() });
        }

        /// <summary>
        /// With no filters everything matches; otherwise either filter is enough. Name "wall" with
        /// type "door" accepts Walls by its display name and Doors by its OST_Doors enum name.
        /// </summary>
        private static bool MatchesCategory(Category cat, string nameFilter, string typeFilter)
        {
            if (string.IsNullOrWhiteSpace(nameFilter) && string.IsNullOrWhiteSpace(typeFilter)) return true;
            if (!string.IsNullOrWhiteSpace(nameFilter) && cat.Name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (!string.IsNullOrWhiteSpace(typeFilter))
            {
                string builtInName = GetBuiltInCategoryName(cat);
                // Only built-in categories have an enum name, so a type filter can never match a
                // user-defined category.
                if (builtInName != null && builtInName.IndexOf(typeFilter, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Resolves a category in three stages: numeric id, then BuiltInCategory enum text, then
        /// display name.
        /// </summary>
        private static Category ResolveCategory(Document document, JObject args)
        {
            long? categoryId = args[StringTable.GetString1436()]?.ToObject<long?>();
            // An id takes precedence. If Revit throws for that id the result is null, and the type
            // and name keys are not tried.
            if (categoryId.HasValue)
            {
                try { return Category.GetCategory(document, new ElementId(categoryId.Value)); }
                catch { return null; }
            }
            string categoryType = args[StringTable.GetString1185()]?.ToString();
            // The enum name is parsed case-insensitively. A parse failure, or a lookup that
            // throws, falls through to the name search.
            if (!string.IsNullOrWhiteSpace(categoryType) && Enum.TryParse(categoryType, true, out BuiltInCategory builtInCategory))
            {
                try { return document.Settings.Categories.get_Item(builtInCategory); } catch { }
            }
            string categoryName = args[StringTable.GetString711()]?.ToString();
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                // Exact and substring matches share one predicate, so the first category in
                // iteration order that contains the text wins, even when another category has that
                // exact name.
                return document.Settings.Categories.Cast<Category>().FirstOrDefault(c => c.Name.Equals(categoryName, StringComparison.OrdinalIgnoreCase) || c.Name.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return null;
        }

        /// <summary>
        /// Maps a category to its BuiltInCategory name by treating its negative id as an enum
        /// value.
        /// </summary>
        private static string GetBuiltInCategoryName(Category category)
        {
            try
            {
                // Only negative ids are treated as built-in, so zero and positive ids return null.
                if (category.Id.Value >= 0) return null;
                // A negative value that the enum does not define gives the number as text, so
                // "-2000999" rather than a name.
                return ((BuiltInCategory)category.Id.Value).ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads an optional point for CreateCallout. Unlike ParsePoint, it returns null instead of
        /// throwing when the value is not an object.
        /// </summary>
        private static XYZ ReadPoint(JToken token)
        {
            var point = token as JObject;
            if (point == null) return null;
            double x = point[StringTable.GetString380()]?.ToObject<double>() ?? 0;
            double y = point[StringTable.GetString381()]?.ToObject<double>() ?? 0;
            double z = point[StringTable.GetString382()]?.ToObject<double>() ?? 0;
            return new XYZ(x, y, z);
        }

        /// <summary>
        /// Exports one view as a PNG and returns the path of the file that was written.
        /// </summary>
        private static string ExportViewImage(JObject args, UIApplication app)
        {
            var (uiDocument, document) = DocumentResolver.FindTargetUIDocument(app);
            if (document == null || uiDocument == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            View view = null;
            if (viewId.HasValue) view = document.GetElement(new ElementId(viewId.Value)) as View;
            // Without an id, or with one that is not a View, the active view is exported.
            if (view == null) view = uiDocument.ActiveView;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString1437());
            string outputPath = args[StringTable.GetString1031()]?.ToString();
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                // With no path given, the file goes into a folder under the local application-data
                // directory, which is created when missing. The name combines table strings, the
                // view id and a UTC timestamp.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString856(), StringTable.GetString1032());
                Directory.CreateDirectory(folder);
                outputPath = Path.Combine(folder, StringTable.GetString1438() + view.Id.Value + StringTable.GetString1439() + DateTime.UtcNow.ToString(StringTable.GetString1440(), CultureInfo.CurrentCulture) + StringTable.GetString1441());
            }
            else
            {
                string targetFolder = Path.GetDirectoryName(outputPath);
                // For a caller path, only its directory is created. A bare file name has no
                // directory part and is used as given.
                if (!string.IsNullOrWhiteSpace(targetFolder)) Directory.CreateDirectory(targetFolder);
            }
            // The pixel size defaults to 1920 and is handed to Revit unchecked.
            int pixelSize = args[StringTable.GetString1442()]?.ToObject<int>() ?? 1920;
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.SetOfViews,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                PixelSize = pixelSize,
                ImageResolution = ImageResolution.DPI_150,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection = FitDirectionType.Horizontal,
                FilePath = outputPath
            };
            // ExportRange.SetOfViews restricts the export to the ids listed here, which is only
            // this view.
            options.SetViewsAndSheets(new List<ElementId> { view.Id });
            try
            {
                document.ExportImage(options);
            }
            catch (Exception e) { return JsonHelper.SerializeResult(StringTable.GetString1443() + e.Message); }
            string exportedPath = outputPath;
            // When the exporter did not write to the exact path requested, the folder is searched
            // for the base name plus a table pattern, and the most recently written match is
            // taken.
            if (!File.Exists(exportedPath))
            {
                string folder = Path.GetDirectoryName(outputPath);
                string baseName = Path.GetFileNameWithoutExtension(outputPath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    string newest = Directory.GetFiles(folder, baseName + StringTable.GetString1444())
                        .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                        .FirstOrDefault();
                    if (newest != null) exportedPath = newest;
                }
            }
            // When neither the requested path nor any fallback exists, the result is a message
            // even though ExportImage did not throw.
            if (!File.Exists(exportedPath)) return JsonHelper.SerializeResult(StringTable.GetString1445());
            return JsonHelper.SerializeObject(new
            {
                success = true,
                path = exportedPath,
                view_id = view.Id.Value,
                view_name = view.Name,
                pixel_size = pixelSize,
                message = StringTable.GetString1446() + view.Name + StringTable.GetString1447() + exportedPath + StringTable.GetString301()
            });
        }

        /// <summary>
        /// Hides or unhides a list of elements in one view, in a single transaction.
        /// </summary>
        private static string SetElementsHidden(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            // Ids that do not resolve to an element are dropped before the call. [101, 999999],
            // where only 101 exists, acts on one element and reports a count of 1.
            var elementIds = (args[StringTable.GetString518()] as JArray)?.Select(t => new ElementId(t.ToObject<long>())).Where(id => document.GetElement(id) != null).ToList();
            if (elementIds == null || elementIds.Count == 0) return JsonHelper.SerializeResult(StringTable.GetString675());
            // Hiding is the default when the flag is absent.
            bool hide = args[StringTable.GetString1431()]?.ToObject<bool>() ?? true;
            // The transaction name comes from a different table entry for hiding than for
            // unhiding.
            using (var transaction = new Transaction(document, hide ? StringTable.GetString1449() : StringTable.GetString1448()))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                try
                {
                    if (hide) view.HideElements(elementIds);
                    else view.UnhideElements(elementIds);
                }
                catch (Exception e) { transaction.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1450() + (hide ? StringTable.GetString1431() : StringTable.GetString1451()) + StringTable.GetString1452() + e.Message); }
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = view.Id.Value, element_ids = elementIds.Select(id => id.Value).ToList(), hide = hide, message = (hide ? StringTable.GetString1454() : StringTable.GetString1453()) + StringTable.GetString1019() + elementIds.Count + StringTable.GetString1153() + view.Name + StringTable.GetString286() });
        }

        /// <summary>
        /// Finds or creates a named parameter filter for one category, optionally replaces its
        /// rule, adds it to the view and sets its visibility.
        /// </summary>
        private static string ApplyViewFilter(JObject args, UIApplication app)
        {
            Document document = DocumentResolver.FindTargetDocument(app);
            if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
            long? viewId = args[StringTable.GetString519()]?.ToObject<long>();
            if (!viewId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString541());
            var view = document.GetElement(new ElementId(viewId.Value)) as View;
            if (view == null) return JsonHelper.SerializeResult(StringTable.GetString542() + viewId + StringTable.GetString301());
            // The filter name falls back to a table default, so calls that omit it share one
            // filter.
            string filterName = args[StringTable.GetString1455()]?.ToString() ?? StringTable.GetString1456();
            string categoryName = args[StringTable.GetString1185()]?.ToString();
            if (string.IsNullOrWhiteSpace(categoryName)) return JsonHelper.SerializeResult(StringTable.GetString1457());
            // The category must be a BuiltInCategory enum name, parsed case-insensitively. Display
            // names are not accepted here.
            if (!Enum.TryParse(categoryName, true, out BuiltInCategory category)) return JsonHelper.SerializeResult(StringTable.GetString1458() + categoryName + StringTable.GetString286());
            string parameterName = args[StringTable.GetString814()]?.ToString();
            string ruleValue = args[StringTable.GetString816()]?.ToString();
            // The rule kind is lower-cased and defaults to a table entry. The kind only decides
            // which rule is built below.
            string ruleKind = args[StringTable.GetString915()]?.ToString()?.ToLowerInvariant() ?? StringTable.GetString916();
            bool visible = args[StringTable.GetString1427()]?.ToObject<bool>() ?? true;
            ParameterFilterElement filter;
            using (var transaction = new Transaction(document, StringTable.GetString1459()))
            {
                transaction.Start();
                TransactionFailures.ApplyFailureHandling(transaction);
                // An existing filter with the same name, compared case-insensitively, is reused,
                // and its categories are left as they are. The requested category is used only
                // when a new filter is created.
                var existing = new FilteredElementCollector(document)
                    .OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>().FirstOrDefault(f => f.Name.Equals(filterName, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    existing = ParameterFilterElement.Create(document, filterName, new List<ElementId> { new ElementId(category) });
                }
                filter = existing;
                // Without a parameter name and a value, the filter's current rule is kept and only
                // its placement and visibility in the view change.
                if (!string.IsNullOrWhiteSpace(parameterName) && ruleValue != null)
                {
                    // The parameter is resolved on the first non-type element of the category,
                    // because a parameter name needs an element to look it up on. An empty
                    // category rolls back the transaction, even for a filter created just above.
                    Element sample = new FilteredElementCollector(document).OfCategory(category).WhereElementIsNotElementType().FirstElement();
                    if (sample == null)
                    {
                        transaction.RollBack();
                        return JsonHelper.SerializeResult(StringTable.GetString1460() + categoryName + StringTable.GetString1461() + parameterName + StringTable.GetString286());
                    }
                    var parameter = sample.LookupParameter(parameterName);
                    if (parameter == null)
                    {
                        transaction.RollBack();
                        return JsonHelper.SerializeResult(StringTable.GetString818() + parameterName + StringTable.GetString1462() + categoryName + StringTable.GetString301());
                    }
                    FilterRule rule;
                    // The kind and the storage type select the rule together. contains works only
                    // for text parameters, and greater or less only for doubles. Any other pairing
                    // falls to equality by storage type, with ElementId storage compared as text.
                    if (ruleKind == StringTable.GetString918() && parameter.StorageType == StorageType.String)
                        rule = ParameterFilterRuleFactory.CreateContainsRule(parameter.Id, ruleValue);
                    else if ((ruleKind == StringTable.GetString919() || ruleKind == StringTable.GetString920()) && parameter.StorageType == StorageType.Double)
                        rule = ParameterFilterRuleFactory.CreateGreaterRule(parameter.Id, double.Parse(ruleValue, CultureInfo.InvariantCulture), 1e-6);
                    else if ((ruleKind == StringTable.GetString921() || ruleKind == StringTable.GetString922()) && parameter.StorageType == StorageType.Double)
                        rule = ParameterFilterRuleFactory.CreateLessRule(parameter.Id, double.Parse(ruleValue, CultureInfo.InvariantCulture), 1e-6);
                    else if (parameter.StorageType == StorageType.Double)
                        rule = ParameterFilterRuleFactory.CreateEqualsRule(parameter.Id, double.Parse(ruleValue, CultureInfo.InvariantCulture), 1e-6);
                    else if (parameter.StorageType == StorageType.Integer)
                        rule = ParameterFilterRuleFactory.CreateEqualsRule(parameter.Id, int.Parse(ruleValue, CultureInfo.InvariantCulture));
                    else
                        rule = ParameterFilterRuleFactory.CreateEqualsRule(parameter.Id, ruleValue);
                    // The new single-rule filter replaces whatever element filter the filter
                    // element had before.
                    filter.SetElementFilter(new ElementParameterFilter(new List<FilterRule> { rule }));
                }
                // The filter is added only when missing, because adding a filter the view already
                // has fails. Visibility is set in both cases.
                if (!view.GetFilters().Contains(filter.Id)) view.AddFilter(filter.Id);
                view.SetFilterVisibility(filter.Id, visible);
                transaction.Commit();
            }
            return JsonHelper.SerializeObject(new { success = true, view_id = view.Id.Value, filter_id = filter.Id.Value, filter_name = filter.Name, category = categoryName, visible = visible, message = StringTable.GetString1463() + filter.Name + StringTable.GetString1464() + view.Name + StringTable.GetString1465() + visible + StringTable.GetString297() });
        }

        /// <summary>
        /// Reads a required point for section boxes. Unlike ReadPoint, a missing object throws
        /// ArgumentException, and its message includes the key name given in name.
        /// </summary>
        internal static XYZ ParsePoint(JObject point, string name)
        {
            if (point == null)
            {
                throw new ArgumentException(StringTable.GetString832() + name + StringTable.GetString1466());
            }
            // The three coordinate keys are shared with ReadPoint. Each missing coordinate becomes
            // 0.
            return new XYZ(
                point[StringTable.GetString380()]?.ToObject<double>() ?? 0,
                point[StringTable.GetString381()]?.ToObject<double>() ?? 0,
                point[StringTable.GetString382()]?.ToObject<double>() ?? 0);
        }
    }
}
