/*
 * Immutable generic reply shapes that the handlers fill and pass to the JSON serializer. Each type
 * only stores its constructor arguments in read-only properties, with no logic, validation or
 * defaults, so every value is fixed when the object is built. The generic parameters let one shape
 * carry whatever value types a handler picks, such as long ids, strings or nested entry lists.
 * Most result types pair a success flag with counts, entry lists or a message. The entry types
 * describe single sheets, viewports, views, dimensions, MEP runs, family types and points.
 */
namespace App.SheetManagement
{
    // The reply types the handlers build: one generic parameter per value, a constructor in argument order,
    // one public property each; the JSON keys are the property names. Where a handler reads a reply back by a
    // string-table key (GetSheetLayout reads GetSheetViewports' reply; PlaceViewOnSheet reads the Point2Value
    // that PlaceViewInRegion writes), the property carries that key's own name so the two meet.

    internal sealed class SheetEntry<T1, T2, T3, T4, T5>
    {
        public SheetEntry(T1 id, T2 sheetNumber, T3 name, T4 viewportCount, T5 titleBlock)
        {
            this.id = id;
            this.sheetNumber = sheetNumber;
            this.name = name;
            this.viewportCount = viewportCount;
            this.titleBlock = titleBlock;
        }
        public T1 id { get; }
        public T2 sheetNumber { get; }
        public T3 name { get; }
        public T4 viewportCount { get; }
        public T5 titleBlock { get; }
    }

    /// <summary>
    /// Wraps a sheet listing with a success flag. count is its own argument and is not derived from
    /// sheets, so it is right only when the caller takes it from the list it passes: a list of 4
    /// entries needs count 4.
    /// </summary>
    internal sealed class SheetListResult<T1, T2, T3>
    {
        public SheetListResult(T1 success, T2 count, T3 sheets)
        {
            this.success = success;
            this.count = count;
            this.sheets = sheets;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 sheets { get; }
    }

    /// <summary>
    /// Describes one viewport with eleven values. Several properties keep string-table names
    /// instead of plain words, so renaming any of them changes its JSON key, and a reader that
    /// looks the value up by that key would no longer find it.
    /// </summary>
    internal sealed class ViewportEntry<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
    {
        /// <summary>
        /// The parameter order mixes plain and string-table names; for example, template sits
        /// between getstring950 and getstring595. Positional calls must follow this exact order and
        /// must not group the string-table arguments together.
        /// </summary>
        public ViewportEntry(T1 id, T2 viewId, T3 getstring948, T4 getstring949, T5 getstring950, T6 template, T7 getstring595, T8 getstring946, T9 getstring947, T10 getstring951, T11 getstring952)
        {
            this.id = id;
            this.viewId = viewId;
            this.getstring948 = getstring948;
            this.getstring949 = getstring949;
            this.getstring950 = getstring950;
            this.template = template;
            this.getstring595 = getstring595;
            this.getstring946 = getstring946;
            this.getstring947 = getstring947;
            this.getstring951 = getstring951;
            this.getstring952 = getstring952;
        }
        public T1 id { get; }
        public T2 viewId { get; }
        public T3 getstring948 { get; }
        public T4 getstring949 { get; }
        public T5 getstring950 { get; }
        public T6 template { get; }
        public T7 getstring595 { get; }
        public T8 getstring946 { get; }
        public T9 getstring947 { get; }
        public T10 getstring951 { get; }
        public T11 getstring952 { get; }
    }

    /// <summary>
    /// One schedule placed on a sheet, with id and scheduleId kept side by side as separate values.
    /// center is unconstrained, so a nested object passed there serializes as a nested JSON object.
    /// </summary>
    internal sealed class ScheduleInstanceEntry<T1, T2, T3, T4, T5, T6, T7>
    {
        public ScheduleInstanceEntry(T1 id, T2 scheduleId, T3 name, T4 viewType, T5 scale, T6 template, T7 center)
        {
            this.id = id;
            this.scheduleId = scheduleId;
            this.name = name;
            this.viewType = viewType;
            this.scale = scale;
            this.template = template;
            this.center = center;
        }
        public T1 id { get; }
        public T2 scheduleId { get; }
        public T3 name { get; }
        public T4 viewType { get; }
        public T5 scale { get; }
        public T6 template { get; }
        public T7 center { get; }
    }

    /// <summary>
    /// A two-value point whose property names are the GetString380 and GetString381 entries, the
    /// same entries ReadPoint in PlaceAndTagCommands uses for its first two coordinates. It has no
    /// third value, so passing one of these objects to ReadPoint would return null, because the
    /// third key is absent.
    /// </summary>
    internal sealed class Point2Value<T1, T2>
    {
        public Point2Value(T1 getstring380, T2 getstring381)
        {
            this.getstring380 = getstring380;
            this.getstring381 = getstring381;
        }
        public T1 getstring380 { get; }
        public T2 getstring381 { get; }
    }

    /// <summary>
    /// Reply for a sheet's viewports, mixing string-table keys with plain ones. count is stored as
    /// given and is not checked against either collection, so the caller decides which list it
    /// counts.
    /// </summary>
    internal sealed class SheetViewportsResult<T1, T2, T3, T4, T5, T6, T7>
    {
        public SheetViewportsResult(T1 getstring429, T2 getstring942, T3 getstring953, T4 getstring290, T5 count, T6 getstring945, T7 schedules)
        {
            this.getstring429 = getstring429;
            this.getstring942 = getstring942;
            this.getstring953 = getstring953;
            this.getstring290 = getstring290;
            this.count = count;
            this.getstring945 = getstring945;
            this.schedules = schedules;
        }
        public T1 getstring429 { get; }
        public T2 getstring942 { get; }
        public T3 getstring953 { get; }
        public T4 getstring290 { get; }
        public T5 count { get; }
        public T6 getstring945 { get; }
        public T7 schedules { get; }
    }

    /// <summary>
    /// The layout of one viewport, identified only by name because it carries no id. The box and
    /// crop corners arrive as four separate values, and nothing checks that a min lies below its
    /// max.
    /// </summary>
    internal sealed class ViewportLayoutEntry<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public ViewportLayoutEntry(T1 name, T2 viewType, T3 scale, T4 center, T5 boxMin, T6 boxMax, T7 cropMin, T8 cropMax)
        {
            this.name = name;
            this.viewType = viewType;
            this.scale = scale;
            this.center = center;
            this.boxMin = boxMin;
            this.boxMax = boxMax;
            this.cropMin = cropMin;
            this.cropMax = cropMax;
        }
        public T1 name { get; }
        public T2 viewType { get; }
        public T3 scale { get; }
        public T4 center { get; }
        public T5 boxMin { get; }
        public T6 boxMax { get; }
        public T7 cropMin { get; }
        public T8 cropMax { get; }
    }

    /// <summary>
    /// Sheet layout reply. success and message are independent arguments, so one shape can carry
    /// either an outcome with its data or a flag with text. Nothing here enforces which fields are
    /// filled for which outcome.
    /// </summary>
    internal sealed class SheetLayoutResult<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public SheetLayoutResult(T1 success, T2 sheetId, T3 sheetNumber, T4 name, T5 titleBlock, T6 count, T7 viewports, T8 message)
        {
            this.success = success;
            this.sheetId = sheetId;
            this.sheetNumber = sheetNumber;
            this.name = name;
            this.titleBlock = titleBlock;
            this.count = count;
            this.viewports = viewports;
            this.message = message;
        }
        public T1 success { get; }
        public T2 sheetId { get; }
        public T3 sheetNumber { get; }
        public T4 name { get; }
        public T5 titleBlock { get; }
        public T6 count { get; }
        public T7 viewports { get; }
        public T8 message { get; }
    }

    /// <summary>
    /// Title block extents. width and height are stored as given instead of being computed from the
    /// corners, so the caller keeps them consistent: for minX 0 and maxX 2.75, the matching width
    /// is 2.75.
    /// </summary>
    internal sealed class TitleBlockBounds<T1, T2, T3, T4, T5, T6>
    {
        public TitleBlockBounds(T1 minX, T2 minY, T3 maxX, T4 maxY, T5 width, T6 height)
        {
            this.minX = minX;
            this.minY = minY;
            this.maxX = maxX;
            this.maxY = maxY;
            this.width = width;
            this.height = height;
        }
        public T1 minX { get; }
        public T2 minY { get; }
        public T3 maxX { get; }
        public T4 maxY { get; }
        public T5 width { get; }
        public T6 height { get; }
    }

    /// <summary>
    /// Pairs a sheet id with its title block bounds. bounds accepts any value; a TitleBlockBounds
    /// passed there serializes as a nested object under the bounds key.
    /// </summary>
    internal sealed class TitleBlockBoundsResult<T1, T2, T3>
    {
        public TitleBlockBoundsResult(T1 success, T2 sheetId, T3 bounds)
        {
            this.success = success;
            this.sheetId = sheetId;
            this.bounds = bounds;
        }
        public T1 success { get; }
        public T2 sheetId { get; }
        public T3 bounds { get; }
    }

    /// <summary>
    /// One view in a listing. It shares the id, name, viewType and scale keys with
    /// ScheduleInstanceEntry, so a reader can treat those common fields of both entries alike.
    /// </summary>
    internal sealed class ViewEntry<T1, T2, T3, T4>
    {
        public ViewEntry(T1 id, T2 name, T3 viewType, T4 scale)
        {
            this.id = id;
            this.name = name;
            this.viewType = viewType;
            this.scale = scale;
        }
        public T1 id { get; }
        public T2 name { get; }
        public T3 viewType { get; }
        public T4 scale { get; }
    }

    /// <summary>
    /// Wraps a view listing. As in the other list results, count and views are separate arguments,
    /// and nothing checks one against the other.
    /// </summary>
    internal sealed class ViewListResult<T1, T2, T3>
    {
        public ViewListResult(T1 success, T2 count, T3 views)
        {
            this.success = success;
            this.count = count;
            this.views = views;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 views { get; }
    }

    /// <summary>
    /// An id and name pair with the same two keys as IdNamePair. The two types serialize the same
    /// way but are distinct in C#, so one cannot be passed where the other is declared.
    /// </summary>
    internal sealed class RegionTypeItem<T1, T2>
    {
        public RegionTypeItem(T1 id, T2 name)
        {
            this.id = id;
            this.name = name;
        }
        public T1 id { get; }
        public T2 name { get; }
    }

    /// <summary>
    /// Lists viewport types under the key types, the same key that SymbolListResult2 and
    /// SymbolListFallbackResult use, so a reader of that key sees one outer shape across these
    /// replies.
    /// </summary>
    internal sealed class ViewportTypeListResult<T1, T2, T3>
    {
        public ViewportTypeListResult(T1 success, T2 count, T3 types)
        {
            this.success = success;
            this.count = count;
            this.types = types;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 types { get; }
    }

    /// <summary>
    /// Maps one source view to its duplicate: the source id and name, the new id and name, the
    /// viewport that places the copy, and that viewport's center and scale. Because each entry
    /// holds both ids, a reader can pair old and new views without a second lookup.
    /// </summary>
    internal sealed class DuplicatedViewEntry<T1, T2, T3, T4, T5, T6, T7>
    {
        public DuplicatedViewEntry(T1 sourceViewId, T2 sourceViewName, T3 newViewId, T4 newViewName, T5 viewportId, T6 center, T7 scale)
        {
            this.sourceViewId = sourceViewId;
            this.sourceViewName = sourceViewName;
            this.newViewId = newViewId;
            this.newViewName = newViewName;
            this.viewportId = viewportId;
            this.center = center;
            this.scale = scale;
        }
        public T1 sourceViewId { get; }
        public T2 sourceViewName { get; }
        public T3 newViewId { get; }
        public T4 newViewName { get; }
        public T5 viewportId { get; }
        public T6 center { get; }
        public T7 scale { get; }
    }

    /// <summary>
    /// Reply for a duplicated sheet. placedCount and warningCount are stored apart from the placed
    /// and warnings lists, so for 3 placed entries and 1 warning the caller must pass 3 and 1
    /// itself.
    /// </summary>
    internal sealed class SheetDuplicatedResult<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
    {
        public SheetDuplicatedResult(T1 success, T2 sourceSheetId, T3 sourceSheetNumber, T4 newSheetId, T5 newSheetNumber, T6 newSheetName, T7 placedCount, T8 warningCount, T9 placed, T10 warnings, T11 message)
        {
            this.success = success;
            this.sourceSheetId = sourceSheetId;
            this.sourceSheetNumber = sourceSheetNumber;
            this.newSheetId = newSheetId;
            this.newSheetNumber = newSheetNumber;
            this.newSheetName = newSheetName;
            this.placedCount = placedCount;
            this.warningCount = warningCount;
            this.placed = placed;
            this.warnings = warnings;
            this.message = message;
        }
        public T1 success { get; }
        public T2 sourceSheetId { get; }
        public T3 sourceSheetNumber { get; }
        public T4 newSheetId { get; }
        public T5 newSheetNumber { get; }
        public T6 newSheetName { get; }
        public T7 placedCount { get; }
        public T8 warningCount { get; }
        public T9 placed { get; }
        public T10 warnings { get; }
        public T11 message { get; }
    }

    /// <summary>
    /// Holds only the viewport id and its center, next to the success flag and message; no other
    /// viewport detail is part of this shape.
    /// </summary>
    internal sealed class ViewportMovedResult<T1, T2, T3, T4>
    {
        public ViewportMovedResult(T1 success, T2 viewportId, T3 center, T4 message)
        {
            this.success = success;
            this.viewportId = viewportId;
            this.center = center;
            this.message = message;
        }
        public T1 success { get; }
        public T2 viewportId { get; }
        public T3 center { get; }
        public T4 message { get; }
    }

    /// <summary>
    /// Reply for a removed viewport, carrying only its id, the success flag and a message.
    /// </summary>
    internal sealed class ViewportRemovedResult<T1, T2, T3>
    {
        public ViewportRemovedResult(T1 success, T2 viewportId, T3 message)
        {
            this.success = success;
            this.viewportId = viewportId;
            this.message = message;
        }
        public T1 success { get; }
        public T2 viewportId { get; }
        public T3 message { get; }
    }

    /// <summary>
    /// A title block type entry with the keys id, familyName and typeName, the same three as
    /// FamilySymbolEntry, so both serialize to the same JSON shape.
    /// </summary>
    internal sealed class TitleBlockEntry<T1, T2, T3>
    {
        public TitleBlockEntry(T1 id, T2 familyName, T3 typeName)
        {
            this.id = id;
            this.familyName = familyName;
            this.typeName = typeName;
        }
        public T1 id { get; }
        public T2 familyName { get; }
        public T3 typeName { get; }
    }

    /// <summary>
    /// Wraps title block entries under the key titleBlocks, with a count that is passed separately.
    /// </summary>
    internal sealed class TitleBlockListResult<T1, T2, T3>
    {
        public TitleBlockListResult(T1 success, T2 count, T3 titleBlocks)
        {
            this.success = success;
            this.count = count;
            this.titleBlocks = titleBlocks;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 titleBlocks { get; }
    }

    /// <summary>
    /// Reply for a created sheet: the new sheet's id, number and name, plus a success flag and
    /// message.
    /// </summary>
    internal sealed class SheetCreatedResult<T1, T2, T3, T4, T5>
    {
        public SheetCreatedResult(T1 success, T2 sheetId, T3 sheetNumber, T4 name, T5 message)
        {
            this.success = success;
            this.sheetId = sheetId;
            this.sheetNumber = sheetNumber;
            this.name = name;
            this.message = message;
        }
        public T1 success { get; }
        public T2 sheetId { get; }
        public T3 sheetNumber { get; }
        public T4 name { get; }
        public T5 message { get; }
    }

    /// <summary>
    /// Reply for a view placed on a sheet. It names the viewport, the sheet and the view, so a
    /// reader gets all three ids from one reply.
    /// </summary>
    internal sealed class ViewPlacedResult<T1, T2, T3, T4, T5>
    {
        public ViewPlacedResult(T1 success, T2 viewportId, T3 sheetId, T4 viewId, T5 message)
        {
            this.success = success;
            this.viewportId = viewportId;
            this.sheetId = sheetId;
            this.viewId = viewId;
            this.message = message;
        }
        public T1 success { get; }
        public T2 viewportId { get; }
        public T3 sheetId { get; }
        public T4 viewId { get; }
        public T5 message { get; }
    }

    /// <summary>
    /// Reply for a sheet update. changes accepts any value; a list passed there serializes as a
    /// JSON array.
    /// </summary>
    internal sealed class SheetUpdatedResult<T1, T2, T3, T4>
    {
        public SheetUpdatedResult(T1 success, T2 sheetId, T3 changes, T4 message)
        {
            this.success = success;
            this.sheetId = sheetId;
            this.changes = changes;
            this.message = message;
        }
        public T1 success { get; }
        public T2 sheetId { get; }
        public T3 changes { get; }
        public T4 message { get; }
    }

    /// <summary>
    /// Reply for a changed viewport type, which reports the type by name, not by id.
    /// </summary>
    internal sealed class ViewportTypeChangedResult<T1, T2, T3, T4>
    {
        public ViewportTypeChangedResult(T1 success, T2 viewportId, T3 typeName, T4 message)
        {
            this.success = success;
            this.viewportId = viewportId;
            this.typeName = typeName;
            this.message = message;
        }
        public T1 success { get; }
        public T2 viewportId { get; }
        public T3 typeName { get; }
        public T4 message { get; }
    }

    /// <summary>
    /// Reply for a sheet list schedule. fieldCount and fields are separate arguments, so the count
    /// is whatever the caller passes, not the length of fields.
    /// </summary>
    internal sealed class SheetListScheduleResult<T1, T2, T3, T4, T5, T6>
    {
        public SheetListScheduleResult(T1 success, T2 scheduleId, T3 name, T4 fieldCount, T5 fields, T6 message)
        {
            this.success = success;
            this.scheduleId = scheduleId;
            this.name = name;
            this.fieldCount = fieldCount;
            this.fields = fields;
            this.message = message;
        }
        public T1 success { get; }
        public T2 scheduleId { get; }
        public T3 name { get; }
        public T4 fieldCount { get; }
        public T5 fields { get; }
        public T6 message { get; }
    }

    /// <summary>
    /// Reply for an exported sheet. path is stored as given, with no check that it names an
    /// existing file.
    /// </summary>
    internal sealed class SheetExportedResult<T1, T2, T3, T4, T5, T6>
    {
        public SheetExportedResult(T1 success, T2 path, T3 sheetId, T4 sheetNumber, T5 name, T6 message)
        {
            this.success = success;
            this.path = path;
            this.sheetId = sheetId;
            this.sheetNumber = sheetNumber;
            this.name = name;
            this.message = message;
        }
        public T1 success { get; }
        public T2 path { get; }
        public T3 sheetId { get; }
        public T4 sheetNumber { get; }
        public T5 name { get; }
        public T6 message { get; }
    }

    /// <summary>
    /// A plain pair whose two keys are id and name. A list of these serializes as an array of
    /// objects with those two keys.
    /// </summary>
    internal sealed class IdNamePair<T1, T2>
    {
        public IdNamePair(T1 id, T2 name)
        {
            this.id = id;
            this.name = name;
        }
        public T1 id { get; }
        public T2 name { get; }
    }

    /// <summary>
    /// Reply for an aligned dimension across grids. gridCount and segmentCount are stored next to
    /// grids with no link to it, so a dimension over 3 grids with 2 segments needs 3 and 2 passed
    /// explicitly.
    /// </summary>
    internal sealed class AlignedDimensionResult<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        public AlignedDimensionResult(T1 success, T2 dimensionId, T3 viewId, T4 viewName, T5 gridCount, T6 grids, T7 segmentCount, T8 message)
        {
            this.success = success;
            this.dimensionId = dimensionId;
            this.viewId = viewId;
            this.viewName = viewName;
            this.gridCount = gridCount;
            this.grids = grids;
            this.segmentCount = segmentCount;
            this.message = message;
        }
        public T1 success { get; }
        public T2 dimensionId { get; }
        public T3 viewId { get; }
        public T4 viewName { get; }
        public T5 gridCount { get; }
        public T6 grids { get; }
        public T7 segmentCount { get; }
        public T8 message { get; }
    }

    /// <summary>
    /// The smallest dimension reply: the new dimension's id and its view id, plus success and
    /// message.
    /// </summary>
    internal sealed class DimensionResult<T1, T2, T3, T4>
    {
        public DimensionResult(T1 success, T2 dimensionId, T3 viewId, T4 message)
        {
            this.success = success;
            this.dimensionId = dimensionId;
            this.viewId = viewId;
            this.message = message;
        }
        public T1 success { get; }
        public T2 dimensionId { get; }
        public T3 viewId { get; }
        public T4 message { get; }
    }

    /// <summary>
    /// Spot dimension reply. value accepts any type, so a number and a string serialize
    /// differently: unquoted versus quoted.
    /// </summary>
    internal sealed class SpotDimensionResult<T1, T2, T3, T4, T5, T6>
    {
        public SpotDimensionResult(T1 success, T2 dimensionId, T3 viewId, T4 elementId, T5 value, T6 message)
        {
            this.success = success;
            this.dimensionId = dimensionId;
            this.viewId = viewId;
            this.elementId = elementId;
            this.value = value;
            this.message = message;
        }
        public T1 success { get; }
        public T2 dimensionId { get; }
        public T3 viewId { get; }
        public T4 elementId { get; }
        public T5 value { get; }
        public T6 message { get; }
    }

    /// <summary>
    /// One dimension in a listing. It uses the key id where the single-dimension replies use
    /// dimensionId, so readers of listings and of create replies look under different keys.
    /// </summary>
    internal sealed class DimensionInfo<T1, T2, T3, T4, T5>
    {
        public DimensionInfo(T1 id, T2 viewId, T3 value, T4 segmentCount, T5 typeName)
        {
            this.id = id;
            this.viewId = viewId;
            this.value = value;
            this.segmentCount = segmentCount;
            this.typeName = typeName;
        }
        public T1 id { get; }
        public T2 viewId { get; }
        public T3 value { get; }
        public T4 segmentCount { get; }
        public T5 typeName { get; }
    }

    /// <summary>
    /// Wraps dimension entries under the key dimensions, with a count that is passed separately.
    /// </summary>
    internal sealed class DimensionListResult<T1, T2, T3>
    {
        public DimensionListResult(T1 success, T2 count, T3 dimensions)
        {
            this.success = success;
            this.count = count;
            this.dimensions = dimensions;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 dimensions { get; }
    }

    /// <summary>
    /// A deletion reply whose id key is dimensionId, despite the general class name.
    /// </summary>
    internal sealed class DeletionResult<T1, T2, T3>
    {
        public DeletionResult(T1 success, T2 dimensionId, T3 message)
        {
            this.success = success;
            this.dimensionId = dimensionId;
            this.message = message;
        }
        public T1 success { get; }
        public T2 dimensionId { get; }
        public T3 message { get; }
    }

    /// <summary>
    /// Radial dimension reply; showCenterMark holds the center-mark value exactly as passed.
    /// </summary>
    internal sealed class RadialDimensionResult<T1, T2, T3, T4, T5>
    {
        public RadialDimensionResult(T1 success, T2 dimensionId, T3 viewId, T4 showCenterMark, T5 message)
        {
            this.success = success;
            this.dimensionId = dimensionId;
            this.viewId = viewId;
            this.showCenterMark = showCenterMark;
            this.message = message;
        }
        public T1 success { get; }
        public T2 dimensionId { get; }
        public T3 viewId { get; }
        public T4 showCenterMark { get; }
        public T5 message { get; }
    }

    /// <summary>
    /// Reply for a created duct. It has the same seven-slot order as PipeCreatedResult and
    /// ConduitCreatedResult and differs only in the id key: ductId here, pipeId and conduitId
    /// there.
    /// </summary>
    internal sealed class DuctCreatedResult<T1, T2, T3, T4, T5, T6, T7>
    {
        public DuctCreatedResult(T1 success, T2 ductId, T3 typeName, T4 levelId, T5 levelName, T6 length, T7 message)
        {
            this.success = success;
            this.ductId = ductId;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
            this.message = message;
        }
        public T1 success { get; }
        public T2 ductId { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 levelName { get; }
        public T6 length { get; }
        public T7 message { get; }
    }

    /// <summary>
    /// A duct listing entry with id, type, level and length. The level is given both by id and by
    /// name, so a reader needs no second lookup.
    /// </summary>
    internal sealed class DuctSummary<T1, T2, T3, T4, T5>
    {
        public DuctSummary(T1 id, T2 typeName, T3 levelId, T4 levelName, T5 length)
        {
            this.id = id;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
        }
        public T1 id { get; }
        public T2 typeName { get; }
        public T3 levelId { get; }
        public T4 levelName { get; }
        public T5 length { get; }
    }

    /// <summary>
    /// Wraps duct summaries under the key ducts, with a count that is passed separately.
    /// </summary>
    internal sealed class DuctListResult<T1, T2, T3>
    {
        public DuctListResult(T1 success, T2 count, T3 ducts)
        {
            this.success = success;
            this.count = count;
            this.ducts = ducts;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 ducts { get; }
    }

    /// <summary>
    /// The pipe counterpart of DuctCreatedResult; only the id key differs.
    /// </summary>
    internal sealed class PipeCreatedResult<T1, T2, T3, T4, T5, T6, T7>
    {
        public PipeCreatedResult(T1 success, T2 pipeId, T3 typeName, T4 levelId, T5 levelName, T6 length, T7 message)
        {
            this.success = success;
            this.pipeId = pipeId;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
            this.message = message;
        }
        public T1 success { get; }
        public T2 pipeId { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 levelName { get; }
        public T6 length { get; }
        public T7 message { get; }
    }

    /// <summary>
    /// A pipe listing entry with the same five keys as DuctSummary and ConduitSummary.
    /// </summary>
    internal sealed class PipeSummary<T1, T2, T3, T4, T5>
    {
        public PipeSummary(T1 id, T2 typeName, T3 levelId, T4 levelName, T5 length)
        {
            this.id = id;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
        }
        public T1 id { get; }
        public T2 typeName { get; }
        public T3 levelId { get; }
        public T4 levelName { get; }
        public T5 length { get; }
    }

    /// <summary>
    /// Wraps pipe summaries under the key pipes.
    /// </summary>
    internal sealed class PipeListResult<T1, T2, T3>
    {
        public PipeListResult(T1 success, T2 count, T3 pipes)
        {
            this.success = success;
            this.count = count;
            this.pipes = pipes;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 pipes { get; }
    }

    /// <summary>
    /// The conduit counterpart of DuctCreatedResult, with the id under conduitId.
    /// </summary>
    internal sealed class ConduitCreatedResult<T1, T2, T3, T4, T5, T6, T7>
    {
        public ConduitCreatedResult(T1 success, T2 conduitId, T3 typeName, T4 levelId, T5 levelName, T6 length, T7 message)
        {
            this.success = success;
            this.conduitId = conduitId;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
            this.message = message;
        }
        public T1 success { get; }
        public T2 conduitId { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 levelName { get; }
        public T6 length { get; }
        public T7 message { get; }
    }

    /// <summary>
    /// A conduit listing entry with the same keys as the duct and pipe summaries.
    /// </summary>
    internal sealed class ConduitSummary<T1, T2, T3, T4, T5>
    {
        public ConduitSummary(T1 id, T2 typeName, T3 levelId, T4 levelName, T5 length)
        {
            this.id = id;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.length = length;
        }
        public T1 id { get; }
        public T2 typeName { get; }
        public T3 levelId { get; }
        public T4 levelName { get; }
        public T5 length { get; }
    }

    /// <summary>
    /// Wraps conduit summaries under the key conduits.
    /// </summary>
    internal sealed class ConduitListResult<T1, T2, T3>
    {
        public ConduitListResult(T1 success, T2 count, T3 conduits)
        {
            this.success = success;
            this.count = count;
            this.conduits = conduits;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 conduits { get; }
    }

    /// <summary>
    /// Reply for a flex duct. It reports pointCount instead of length and, unlike
    /// DuctCreatedResult, has no levelName.
    /// </summary>
    internal sealed class FlexDuctCreatedResult<T1, T2, T3, T4, T5, T6>
    {
        public FlexDuctCreatedResult(T1 success, T2 flexDuctId, T3 typeName, T4 levelId, T5 pointCount, T6 message)
        {
            this.success = success;
            this.flexDuctId = flexDuctId;
            this.typeName = typeName;
            this.levelId = levelId;
            this.pointCount = pointCount;
            this.message = message;
        }
        public T1 success { get; }
        public T2 flexDuctId { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 pointCount { get; }
        public T6 message { get; }
    }

    /// <summary>
    /// The flex pipe counterpart of FlexDuctCreatedResult, with the id under flexPipeId.
    /// </summary>
    internal sealed class FlexPipeCreatedResult<T1, T2, T3, T4, T5, T6>
    {
        public FlexPipeCreatedResult(T1 success, T2 flexPipeId, T3 typeName, T4 levelId, T5 pointCount, T6 message)
        {
            this.success = success;
            this.flexPipeId = flexPipeId;
            this.typeName = typeName;
            this.levelId = levelId;
            this.pointCount = pointCount;
            this.message = message;
        }
        public T1 success { get; }
        public T2 flexPipeId { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 pointCount { get; }
        public T6 message { get; }
    }

    /// <summary>
    /// Reply for a placed family instance. It has category but no level name, while FamilyPlaced
    /// has levelName but no category; otherwise the two share keys.
    /// </summary>
    internal sealed class FamilyInstanceCreatedResult<T1, T2, T3, T4, T5, T6, T7>
    {
        public FamilyInstanceCreatedResult(T1 success, T2 elementId, T3 familyName, T4 typeName, T5 category, T6 levelId, T7 message)
        {
            this.success = success;
            this.elementId = elementId;
            this.familyName = familyName;
            this.typeName = typeName;
            this.category = category;
            this.levelId = levelId;
            this.message = message;
        }
        public T1 success { get; }
        public T2 elementId { get; }
        public T3 familyName { get; }
        public T4 typeName { get; }
        public T5 category { get; }
        public T6 levelId { get; }
        public T7 message { get; }
    }

    /// <summary>
    /// This type and FamilyInstanceCreatedResult both take seven arguments, but in different orders
    /// after typeName, so a positional call written for one does not carry over to the other.
    /// </summary>
    internal sealed class FamilyPlaced<T1, T2, T3, T4, T5, T6, T7>
    {
        public FamilyPlaced(T1 success, T2 elementId, T3 familyName, T4 typeName, T5 levelId, T6 levelName, T7 message)
        {
            this.success = success;
            this.elementId = elementId;
            this.familyName = familyName;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.message = message;
        }
        public T1 success { get; }
        public T2 elementId { get; }
        public T3 familyName { get; }
        public T4 typeName { get; }
        public T5 levelId { get; }
        public T6 levelName { get; }
        public T7 message { get; }
    }

    /// <summary>
    /// One family type entry. C# cannot infer a class's type arguments from its constructor, so
    /// callers spell them out; ListElementTypes in MepElementImporter passes long, string and
    /// string for the id value, family name and type name.
    /// </summary>
    internal sealed class FamilySymbolEntry<T1, T2, T3>
    {
        public FamilySymbolEntry(T1 id, T2 familyName, T3 typeName)
        {
            this.id = id;
            this.familyName = familyName;
            this.typeName = typeName;
        }
        public T1 id { get; }
        public T2 familyName { get; }
        public T3 typeName { get; }
    }

    /// <summary>
    /// A type listing under the key types. Its shape matches SymbolListFallbackResult exactly, so a
    /// reader cannot tell from the JSON which of the two produced a reply.
    /// </summary>
    internal sealed class SymbolListResult2<T1, T2, T3>
    {
        public SymbolListResult2(T1 success, T2 count, T3 types)
        {
            this.success = success;
            this.count = count;
            this.types = types;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 types { get; }
    }

    /// <summary>
    /// Same keys and order as SymbolListResult2; only the C# type differs.
    /// </summary>
    internal sealed class SymbolListFallbackResult<T1, T2, T3>
    {
        public SymbolListFallbackResult(T1 success, T2 count, T3 types)
        {
            this.success = success;
            this.count = count;
            this.types = types;
        }
        public T1 success { get; }
        public T2 count { get; }
        public T3 types { get; }
    }

    /// <summary>
    /// A placed family with its level and location. point accepts any value; a Point3 passed there
    /// serializes as an object with x, y and z keys.
    /// </summary>
    internal sealed class FamilyPointEntry<T1, T2, T3, T4, T5, T6>
    {
        public FamilyPointEntry(T1 id, T2 familyName, T3 typeName, T4 levelId, T5 levelName, T6 point)
        {
            this.id = id;
            this.familyName = familyName;
            this.typeName = typeName;
            this.levelId = levelId;
            this.levelName = levelName;
            this.point = point;
        }
        public T1 id { get; }
        public T2 familyName { get; }
        public T3 typeName { get; }
        public T4 levelId { get; }
        public T5 levelName { get; }
        public T6 point { get; }
    }

    /// <summary>
    /// A three-value point whose keys are the literal names x, y and z, the same keys as the
    /// position object that PlaceInstance returns.
    /// </summary>
    internal sealed class Point3<T1, T2, T3>
    {
        public Point3(T1 x, T2 y, T3 z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public T1 x { get; }
        public T2 y { get; }
        public T3 z { get; }
    }
}
