/*
 * Creates ducts, pipes, conduits, flexible runs, fittings and category-based family instances in a
 * Revit document from JSON parameters, and lists existing elements and types, always returning
 * JSON text. DispatchImport lowercases the requested element type and compares it in turn with
 * string table entries to pick a routine; several routines serve more than one category, with a
 * BuiltInCategory and a result key passed in. Each create routine resolves the target document,
 * checks the level, points and type ids, and returns an error result at the first failed check.
 * Only then does it call the Revit creation API inside a single transaction, which is rolled back
 * and the exception message reported if the call throws. Shared helpers parse point objects and
 * resolve an element either from an explicit id or by taking the first match of a class or
 * category.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;

namespace App.SheetManagement;

internal sealed partial class MepElementImporter
{
    /// <summary>
    /// Comparisons run in order and the first match wins. Matching uses the lowercased element
    /// type, so a table entry holding any uppercase letter could never be selected. A null element
    /// type throws before any comparison. An unmatched name returns an error result that quotes the
    /// caller's text as given, not the lowercased key.
    /// </summary>
    public string DispatchImport(JObject parameters, string elementType, UIApplication app)
    {
        var key = elementType.ToLowerInvariant();
        if (key == StringTable.GetString715()) return CreateDuct(parameters, app);
        if (key == StringTable.GetString716()) return CreatePipe(parameters, app);
        // The same generic lister serves duct, pipe and conduit types; only the type parameter and
        // the key string passed with it change.
        if (key == StringTable.GetString717()) return ListElementTypes<DuctType>(app, StringTable.GetString741());
        if (key == StringTable.GetString718()) return ListElementTypes<PipeType>(app, StringTable.GetString742());
        if (key == StringTable.GetString719()) return ListDucts(app);
        if (key == StringTable.GetString720()) return ListPipes(app);
        if (key == StringTable.GetString721()) return CreateConduit(parameters, app);
        if (key == StringTable.GetString722()) return ListElementTypes<ConduitType>(app, StringTable.GetString743());
        if (key == StringTable.GetString723()) return CreateFitting(parameters, app);
        if (key == StringTable.GetString724()) return ListConduits(app);
        // The last argument is the word used in this instance's error text, transaction name and
        // success message, so each category reads differently while sharing one placement routine.
        if (key == StringTable.GetString725()) return CreateTypedInstance(parameters, app,
            BuiltInCategory.OST_PlumbingFixtures, StringTable.GetString744());
        if (key == StringTable.GetString726()) return CreateTypedInstance(parameters, app,
            BuiltInCategory.OST_LightingFixtures, StringTable.GetString747());
        // Fitting types go through ListTypes, whose result shape depends on which of the two keys
        // is passed.
        if (key == StringTable.GetString727()) return ListTypes(app,
            BuiltInCategory.OST_DuctFitting, StringTable.GetString756());
        if (key == StringTable.GetString728()) return ListTypes(app,
            BuiltInCategory.OST_PipeFitting, StringTable.GetString757());
        // Symbol listing uses the key passed here as the JSON property name of the returned list.
        if (key == StringTable.GetString729()) return ListCategorySymbols(app,
            BuiltInCategory.OST_PlumbingFixtures, StringTable.GetString745());
        if (key == StringTable.GetString730()) return ListCategorySymbols(app,
            BuiltInCategory.OST_LightingFixtures, StringTable.GetString748());
        if (key == StringTable.GetString731()) return CreateTypedInstance(parameters, app,
            BuiltInCategory.OST_MechanicalEquipment, StringTable.GetString750());
        if (key == StringTable.GetString732()) return CreateTypedInstance(parameters, app,
            BuiltInCategory.OST_ElectricalEquipment, StringTable.GetString753());
        // Instance listing also takes its JSON property name from the key, and it reports the
        // insertion point of each instance.
        if (key == StringTable.GetString733()) return ListFamilyInstances(app,
            BuiltInCategory.OST_PlumbingFixtures, StringTable.GetString746());
        if (key == StringTable.GetString734()) return ListFamilyInstances(app,
            BuiltInCategory.OST_LightingFixtures, StringTable.GetString749());
        if (key == StringTable.GetString735()) return ListCategorySymbols(app,
            BuiltInCategory.OST_MechanicalEquipment, StringTable.GetString751());
        if (key == StringTable.GetString736()) return ListCategorySymbols(app,
            BuiltInCategory.OST_ElectricalEquipment, StringTable.GetString754());
        if (key == StringTable.GetString737()) return ListFamilyInstances(app,
            BuiltInCategory.OST_MechanicalEquipment, StringTable.GetString752());
        if (key == StringTable.GetString738()) return ListFamilyInstances(app,
            BuiltInCategory.OST_ElectricalEquipment, StringTable.GetString755());
        if (key == StringTable.GetString739()) return CreateFlexDuct(parameters, app);
        if (key == StringTable.GetString740()) return CreateFlexPipe(parameters, app);
        // The fallback is an error result, not an exception, so callers always get JSON back.
        return JsonHelper.SerializeResult(StringTable.GetString758() + elementType + StringTable.GetString286());
    }

    /// <summary>
    /// Checks run in this order: document, then level and both end points, then duct type, then
    /// mechanical system type. Each check stops at its first failure. A type id left out of the
    /// JSON falls back to the first element of that class in the document. A given id that points
    /// at an element of another class resolves to null and produces the error result.
    /// </summary>
    private static string CreateDuct(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        // The helper either returns a level with both points, or a ready error string with the
        // other three values null, so only the error needs to be checked.
        var (level, start, end, error) = ResolveLevelAndPoints(document, o);
        if (error != null) return error;
        var ductType = ResolveFirst<DuctType>(document, o[StringTable.GetString759()]?.ToObject<long?>());
        if (ductType == null) return JsonHelper.SerializeResult(StringTable.GetString760());
        var systemType = ResolveFirst<MechanicalSystemType>(document, o[StringTable.GetString761()]?.ToObject<long?>());
        if (systemType == null) return JsonHelper.SerializeResult(StringTable.GetString762());
        Duct duct;
        // Creation needs an open transaction; the using block disposes it on every exit path,
        // including the early return from the catch.
        using (var transaction = new Transaction(document, StringTable.GetString763()))
        {
            transaction.Start();
            // Failure handling is attached after Start and before the creation call, so it covers
            // any warnings that the call raises.
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                duct = Duct.Create(document, systemType.Id, ductType.Id, level.Id, start, end);
            }
            catch (Exception exception)
            {
                // Rolling back discards anything the failed call left behind. The method then
                // returns before Commit, so a half-made duct is never kept.
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString764() + exception.Message);
            }

            transaction.Commit();
        }

        // The reported length is the straight distance between the two input points, in the same
        // units as the coordinates, which go to Revit unconverted. For example, start (0,0,0) and
        // end (3,4,0) give 5.
        return JsonHelper.SerializeObject(new DuctCreatedResult<bool, long, string, long, string, double, string>(
            true,
            duct.Id.Value,
            ductType.Name,
            level.Id.Value,
            level.Name,
            start.DistanceTo(end),
            $"{StringTable.GetString765()}{duct.Id.Value}{StringTable.GetString316()}{ductType.Name}{StringTable.GetString286()}"));
    }

    /// <summary>
    /// Type and level names become null when the referenced element is missing or of another class.
    /// The length becomes 0 when the duct has no curve location.
    /// </summary>
    private static string ListDucts(UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        // The result is built eagerly with ToList, so the count and the list come from one pass
        // over the collector.
        var items = new FilteredElementCollector(document)
            .OfClass(typeof(Duct))
            .WhereElementIsNotElementType()
            .Cast<Duct>()
            .Select(duct => new DuctSummary<long, string, long, string, double>(
                duct.Id.Value,
                (document.GetElement(duct.GetTypeId()) is DuctType ductType)
                    ? ductType.Name
                    : null,
                duct.LevelId.Value,
                (document.GetElement(duct.LevelId) is Level level)
                    ? level.Name
                    : null,
                (duct.Location as LocationCurve)?.Curve?.Length ?? 0d))
            .ToList();

        return JsonHelper.SerializeObject(new DuctListResult<bool, int, List<DuctSummary<long, string, long, string, double>>>(
            true,
            items.Count,
            items));
    }

    /// <summary>
    /// Mirrors CreateDuct but uses PipeType and PipingSystemType. The system-type parameter key is
    /// the same one the duct routine reads, so one JSON shape serves both.
    /// </summary>
    private static string CreatePipe(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var (level, start, end, error) = ResolveLevelAndPoints(document, o);
        if (error != null) return error;
        // Only the pipe-type key differs from the duct path; an absent value falls back to the
        // first PipeType in the document.
        var pipeType = ResolveFirst<PipeType>(document, o[StringTable.GetString766()]?.ToObject<long?>());
        if (pipeType == null) return JsonHelper.SerializeResult(StringTable.GetString767());
        var systemType = ResolveFirst<PipingSystemType>(document, o[StringTable.GetString761()]?.ToObject<long?>());
        if (systemType == null) return JsonHelper.SerializeResult(StringTable.GetString768());
        Pipe pipe;
        using (var transaction = new Transaction(document, StringTable.GetString769()))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                // Both resolved ids, the level and the two points go straight to Pipe.Create. Any
                // rejection by Revit, such as a degenerate segment, arrives as an exception and is
                // caught below.
                pipe = Pipe.Create(document, systemType.Id, pipeType.Id, level.Id, start, end);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString770() + exception.Message);
            }

            transaction.Commit();
        }

        return JsonHelper.SerializeObject(new PipeCreatedResult<bool, long, string, long, string, double, string>(
            true,
            pipe.Id.Value,
            pipeType.Name,
            level.Id.Value,
            level.Name,
            start.DistanceTo(end),
            $"{StringTable.GetString771()}{pipe.Id.Value}{StringTable.GetString316()}{pipeType.Name}{StringTable.GetString286()}"));
    }

    /// <summary>
    /// Same projection as ListDucts: null names for unresolved type or level, and 0 length without
    /// a curve location.
    /// </summary>
    private static string ListPipes(UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var items = new FilteredElementCollector(document)
            .OfClass(typeof(Pipe))
            .WhereElementIsNotElementType()
            .Cast<Pipe>()
            .Select(pipe => new PipeSummary<long, string, long, string, double>(
                pipe.Id.Value,
                (document.GetElement(pipe.GetTypeId()) is PipeType pipeType)
                    ? pipeType.Name
                    : null,
                pipe.LevelId.Value,
                (document.GetElement(pipe.LevelId) is Level level)
                    ? level.Name
                    : null,
                (pipe.Location as LocationCurve)?.Curve?.Length ?? 0d))
            .ToList();

        return JsonHelper.SerializeObject(new PipeListResult<bool, int, List<PipeSummary<long, string, long, string, double>>>(
            true,
            items.Count,
            items));
    }

    /// <summary>
    /// Conduits have no system type, so only the level, the points and the conduit type are
    /// resolved. Note that Conduit.Create takes the level id last and the type id before the
    /// points, unlike the duct and pipe calls.
    /// </summary>
    private static string CreateConduit(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var (level, start, end, error) = ResolveLevelAndPoints(document, o);
        if (error != null) return error;
        var conduitType = ResolveFirst<ConduitType>(document, o[StringTable.GetString772()]?.ToObject<long?>());
        if (conduitType == null) return JsonHelper.SerializeResult(StringTable.GetString773());
        Conduit conduit;
        using (var transaction = new Transaction(document, StringTable.GetString774()))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                conduit = Conduit.Create(document, conduitType.Id, start, end, level.Id);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString775() + exception.Message);
            }

            transaction.Commit();
        }

        // As with ducts, the length is the straight start-to-end distance computed from the
        // inputs, not read back from the created element.
        return JsonHelper.SerializeObject(new ConduitCreatedResult<bool, long, string, long, string, double, string>(
            true,
            conduit.Id.Value,
            conduitType.Name,
            level.Id.Value,
            level.Name,
            start.DistanceTo(end),
            $"{StringTable.GetString776()}{conduit.Id.Value}{StringTable.GetString316()}{conduitType.Name}{StringTable.GetString286()}"));
    }

    /// <summary>
    /// Same null and zero rules as the other list routines: names are null when the type or level
    /// can't be resolved, and length is 0 without a curve location.
    /// </summary>
    private static string ListConduits(UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());

        var items = new FilteredElementCollector(document)
            .OfClass(typeof(Conduit))
            .WhereElementIsNotElementType()
            .Cast<Conduit>()
            .Select(conduit => new ConduitSummary<long, string, long, string, double>(
                conduit.Id.Value,
                (document.GetElement(conduit.GetTypeId()) is ConduitType conduitType)
                    ? conduitType.Name
                    : null,
                conduit.LevelId.Value,
                (document.GetElement(conduit.LevelId) is Level level)
                    ? level.Name
                    : null,
                (conduit.Location as LocationCurve)?.Curve?.Length ?? 0d))
            .ToList();

        return JsonHelper.SerializeObject(new ConduitListResult<bool, int, List<ConduitSummary<long, string, long, string, double>>>(
            true,
            items.Count,
            items));
    }

    /// <summary>
    /// The level is parsed inline here rather than through ResolveLevelAndPoints, because a flex
    /// duct takes a list of points instead of one start and one end. Level, points, duct type and
    /// system type are checked in that order before any transaction opens.
    /// </summary>
    public static string CreateFlexDuct(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var levelId = o[StringTable.GetString298()]?.ToObject<long?>();
        if (!levelId.HasValue)
        {
            return JsonHelper.SerializeResult(StringTable.GetString438());
        }

        var level = document.GetElement(new ElementId(levelId.Value)) as Level;
        if (level == null)
        {
            return JsonHelper.SerializeResult($"{StringTable.GetString300()}{levelId.Value}{StringTable.GetString301()}");
        }

        // A value that is not a JSON array becomes null through the cast. It then gets the same
        // error as a list with too few points, as does any item that fails to parse.
        var points = ParseXYZList(o[StringTable.GetString486()] as JArray);
        if (points == null || points.Count < 2)
        {
            return JsonHelper.SerializeResult(StringTable.GetString643());
        }

        var ductType = ResolveFirst<DuctType>(document, o[StringTable.GetString759()]?.ToObject<long?>());
        if (ductType == null) return JsonHelper.SerializeResult(StringTable.GetString777());
        var systemType = ResolveFirst<MechanicalSystemType>(document, o[StringTable.GetString761()]?.ToObject<long?>());
        if (systemType == null) return JsonHelper.SerializeResult(StringTable.GetString778());

        // When no tangents are supplied, they are taken from the first and last segments. For
        // points (0,0,0), (2,0,0), (2,3,0) the start tangent is (1,0,0) and the end tangent is
        // (0,1,0). With exactly two points both defaults equal the single segment's direction.
        var tangentStart = ParseXYZ(o[StringTable.GetString779()]) ??
            (points[1] - points[0]).Normalize();
        var tangentEnd = ParseXYZ(o[StringTable.GetString780()]) ??
            (points[points.Count - 1] -
                points[points.Count - 2]).Normalize();

        FlexDuct flexDuct;
        using (var transaction = new Transaction(document, StringTable.GetString781()))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                // The whole point list is passed as given; the computed or supplied tangents set
                // the direction at each end.
                flexDuct = FlexDuct.Create(document, systemType.Id, ductType.Id, level.Id,
                    tangentStart, tangentEnd, points);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString782() + exception.Message);
            }

            transaction.Commit();
        }

        // The flex result reports the number of points rather than a length.
        return JsonHelper.SerializeObject(new FlexDuctCreatedResult<bool, long, string, long, int, string>(
            true,
            flexDuct.Id.Value,
            ductType.Name,
            level.Id.Value,
            points.Count,
            $"{StringTable.GetString783()}{flexDuct.Id.Value}{StringTable.GetString297()}"));
    }

    /// <summary>
    /// Mirrors CreateFlexDuct with pipe and piping-system types; the tangent defaults and the
    /// two-point minimum are the same.
    /// </summary>
    public static string CreateFlexPipe(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var levelId = o[StringTable.GetString298()]?.ToObject<long?>();
        if (!levelId.HasValue)
        {
            return JsonHelper.SerializeResult(StringTable.GetString438());
        }

        var level = document.GetElement(new ElementId(levelId.Value)) as Level;
        if (level == null)
        {
            return JsonHelper.SerializeResult($"{StringTable.GetString300()}{levelId.Value}{StringTable.GetString301()}");
        }

        // Needs at least two points so that points[1] and points[Count - 2] exist for the default
        // tangents.
        var points = ParseXYZList(o[StringTable.GetString486()] as JArray);
        if (points == null || points.Count < 2)
        {
            return JsonHelper.SerializeResult(StringTable.GetString643());
        }

        var pipeType = ResolveFirst<PipeType>(document, o[StringTable.GetString766()]?.ToObject<long?>());
        if (pipeType == null) return JsonHelper.SerializeResult(StringTable.GetString784());
        var systemType = ResolveFirst<PipingSystemType>(document, o[StringTable.GetString761()]?.ToObject<long?>());
        if (systemType == null) return JsonHelper.SerializeResult(StringTable.GetString785());

        var tangentStart = ParseXYZ(o[StringTable.GetString779()]) ??
            (points[1] - points[0]).Normalize();
        var tangentEnd = ParseXYZ(o[StringTable.GetString780()]) ??
            (points[points.Count - 1] -
                points[points.Count - 2]).Normalize();

        FlexPipe flexPipe;
        using (var transaction = new Transaction(document, StringTable.GetString786()))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                flexPipe = FlexPipe.Create(document, systemType.Id, pipeType.Id, level.Id,
                    tangentStart, tangentEnd, points);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString787() + exception.Message);
            }

            transaction.Commit();
        }

        return JsonHelper.SerializeObject(new FlexPipeCreatedResult<bool, long, string, long, int, string>(
            true,
            flexPipe.Id.Value,
            pipeType.Name,
            level.Id.Value,
            points.Count,
            $"{StringTable.GetString788()}{flexPipe.Id.Value}{StringTable.GetString297()}"));
    }

    /// <summary>
    /// Unlike the other create routines, a symbol id is required here, with no fallback to a first
    /// match. The symbol must belong to the duct-fitting or pipe-fitting category. The fitting is
    /// placed at a single point on the given level, with no connection to existing runs.
    /// </summary>
    private static string CreateFitting(JObject o, UIApplication app)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var levelId = o[StringTable.GetString298()]?.ToObject<long?>();
        if (!levelId.HasValue)
        {
            return JsonHelper.SerializeResult(StringTable.GetString438());
        }

        var level = document.GetElement(new ElementId(levelId.Value)) as Level;
        if (level == null)
        {
            return JsonHelper.SerializeResult($"{StringTable.GetString300()}{levelId.Value}{StringTable.GetString301()}");
        }

        var location = ParseXYZ(o[StringTable.GetString370()]);
        if (location == null) return JsonHelper.SerializeResult(StringTable.GetString386());
        var symbolId = o[StringTable.GetString387()]?.ToObject<long?>();
        if (!symbolId.HasValue) return JsonHelper.SerializeResult(StringTable.GetString789());
        var symbol = document.GetElement(new ElementId(symbolId.Value)) as FamilySymbol;
        if (symbol == null)
        {
            return JsonHelper.SerializeResult($"{StringTable.GetString790()}{symbolId.Value}{StringTable.GetString301()}");
        }

        // Revit uses each BuiltInCategory value as the id value of that built-in category, so the
        // enum cast can be compared directly. A symbol without a category yields 0, which matches
        // neither and is rejected.
        var categoryId = symbol.Category?.Id.Value ?? 0L;
        if (categoryId != (long)BuiltInCategory.OST_DuctFitting && categoryId != (long)BuiltInCategory.OST_PipeFitting)
        {
            return JsonHelper.SerializeResult(StringTable.GetString791());
        }

        FamilyInstance instance;
        using (var transaction = new Transaction(document, StringTable.GetString792()))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                // An inactive symbol must be activated before an instance of it can be placed.
                // Activation changes the document, so it happens inside the transaction and is
                // undone by the rollback if placement fails.
                if (!symbol.IsActive) symbol.Activate();
                instance = document.Create.NewFamilyInstance(location, symbol, level,
                    StructuralType.NonStructural);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString793() + exception.Message);
            }

            transaction.Commit();
        }

        return JsonHelper.SerializeObject(new FamilyInstanceCreatedResult<bool, long, string, string, string, long, string>(
            true,
            instance.Id.Value,
            symbol.FamilyName,
            symbol.Name,
            symbol.Category?.Name,
            level.Id.Value,
            $"{StringTable.GetString794()}{symbol.FamilyName}{StringTable.GetString423()}{symbol.Name}{StringTable.GetString424()}{instance.Id.Value}{StringTable.GetString297()}"));
    }

    /// <summary>
    /// Shared placement for plumbing fixtures, lighting fixtures and mechanical and electrical
    /// equipment. The category only drives the fallback: with no symbol id, the first FamilySymbol
    /// in that category is used. Given an id, the element only has to be a FamilySymbol. The
    /// parameterKey text names the item in error messages, the transaction name and the success
    /// message.
    /// </summary>
    private static string CreateTypedInstance(JObject o, UIApplication app,
        BuiltInCategory category, string parameterKey)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var levelId = o[StringTable.GetString298()]?.ToObject<long?>();
        if (!levelId.HasValue)
        {
            return JsonHelper.SerializeResult(StringTable.GetString438());
        }

        var level = document.GetElement(new ElementId(levelId.Value)) as Level;
        if (level == null)
        {
            return JsonHelper.SerializeResult($"{StringTable.GetString300()}{levelId.Value}{StringTable.GetString301()}");
        }

        var location = ParseXYZ(o[StringTable.GetString370()]);
        if (location == null) return JsonHelper.SerializeResult(StringTable.GetString386());
        // Resolves through the category overload, not the generic one, so the fallback is limited
        // to symbols of the requested category.
        var symbol = ResolveFirst(document, category,
            o[StringTable.GetString387()]?.ToObject<long?>());
        if (symbol == null)
        {
            return JsonHelper.SerializeResult(StringTable.GetString388() + parameterKey + StringTable.GetString795());
        }

        FamilyInstance instance;
        using (var transaction = new Transaction(document, StringTable.GetString391() + parameterKey))
        {
            transaction.Start();
            TransactionFailures.ApplyFailureHandling(transaction);
            try
            {
                // Same activation rule as CreateFitting, kept inside the transaction.
                if (!symbol.IsActive) symbol.Activate();
                instance = document.Create.NewFamilyInstance(location, symbol, level,
                    StructuralType.NonStructural);
            }
            catch (Exception exception)
            {
                transaction.RollBack();
                return JsonHelper.SerializeResult(StringTable.GetString393() + parameterKey + StringTable.GetString423() + exception.Message);
            }

            transaction.Commit();
        }

        // The success message capitalizes the first character of parameterKey, so "abc" appears as
        // "Abc". An empty key would throw here, but every caller passes a table entry.
        return JsonHelper.SerializeObject(new FamilyPlaced<bool, long, string, string, long, string, string>(
            true,
            instance.Id.Value,
            symbol.FamilyName,
            symbol.Name,
            level.Id.Value,
            level.Name,
            $"{char.ToUpperInvariant(parameterKey[0])}{parameterKey.Substring(1)}{StringTable.GetString422()}{symbol.FamilyName}{StringTable.GetString423()}{symbol.Name}{StringTable.GetString424()}{instance.Id.Value}{StringTable.GetString297()}"));
    }

    /// <summary>
    /// Collects the element types of one category and casts each to FamilySymbol. The key only
    /// selects which result class wraps the same count and list: the duct-fitting key picks one
    /// class and any other key, in practice the pipe-fitting one, picks the other.
    /// </summary>
    private static string ListTypes(UIApplication app, BuiltInCategory category, string key)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var types = new FilteredElementCollector(document)
            .OfCategory(category)
            .WhereElementIsElementType()
            .Cast<FamilySymbol>()
            .Select(o => new FamilySymbolEntry<long, string, string>(o.Id.Value, o.FamilyName, o.Name))
            .ToList();

        if (key == StringTable.GetString756())
        {
            return JsonHelper.SerializeObject(new SymbolListResult2<bool, int, List<FamilySymbolEntry<long, string, string>>>(
                true, types.Count, types));
        }

        return JsonHelper.SerializeObject(new SymbolListFallbackResult<bool, int, List<FamilySymbolEntry<long, string, string>>>(
            true, types.Count, types));
    }

    /// <summary>
    /// Filters FamilySymbols by category in memory, after collecting by class, and skips symbols
    /// with no category. The dictionary lets the caller's key become the JSON property name of the
    /// list.
    /// </summary>
    private static string ListCategorySymbols(UIApplication app, BuiltInCategory category, string key)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var symbols = new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(o => o.Category != null && o.Category.Id.Value == (long)category)
            .Select(o => new FamilySymbolEntry<long, string, string>(o.Id.Value, o.FamilyName, o.Name))
            .ToList();

        return JsonHelper.SerializeObject(new Dictionary<string, object>
        {
            [StringTable.GetString429()] = true,
            [StringTable.GetString430()] = symbols.Count,
            [key] = symbols,
        });
    }

    /// <summary>
    /// Each placed instance in the category is reported with its symbol names, level and insertion
    /// point. Names are null when the symbol or level can't be resolved, and the point is null for
    /// instances without a point location, such as line-based ones.
    /// </summary>
    private static string ListFamilyInstances(UIApplication app, BuiltInCategory category, string key)
    {
        var document = DocumentResolver.FindTargetDocument(app);
        if (document == null) return JsonHelper.SerializeResult(StringTable.GetString287());
        var items = new FilteredElementCollector(document)
            .OfCategory(category)
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .Select(o =>
            {
                var level = document.GetElement(o.LevelId) as Level;
                var point = (o.Location as LocationPoint)?.Point;
                return new FamilyPointEntry<long, string, string, long, string, Point3<double, double, double>>(
                    o.Id.Value,
                    o.Symbol?.FamilyName,
                    o.Symbol?.Name,
                    o.LevelId.Value,
                    level?.Name,
                    point == null ? null : new Point3<double, double, double>(point.X, point.Y, point.Z));
            })
            .ToList();

        return JsonHelper.SerializeObject(new Dictionary<string, object>
        {
            [StringTable.GetString429()] = true,
            [StringTable.GetString430()] = items.Count,
            [key] = items,
        });
    }

    /// <summary>
    /// All or nothing: a null or empty array, or any item that isn't a complete point, makes the
    /// whole result null rather than a shorter list.
    /// </summary>
    private static List<XYZ> ParseXYZList(JArray array)
    {
        if (array == null || array.Count == 0) return null;
        var points = new List<XYZ>();
        foreach (var item in array)
        {
            var point = ParseXYZ(item);
            if (point == null) return null;
            points.Add(point);
        }

        return points;
    }

    /// <summary>
    /// Validates in order: level id present, level found, then both points. A missing level is
    /// therefore reported even when the points are also bad. On any failure the first three values
    /// are null and only the error string is set.
    /// </summary>
    private static (Level level, XYZ start, XYZ end, string error) ResolveLevelAndPoints(Document document, JObject o)
    {
        var levelId = o[StringTable.GetString298()]?.ToObject<long?>();
        if (!levelId.HasValue)
        {
            return (null, null, null, JsonHelper.SerializeResult(StringTable.GetString438()));
        }

        var level = document.GetElement(new ElementId(levelId.Value)) as Level;
        if (level == null)
        {
            return (null, null, null, JsonHelper.SerializeResult($"{StringTable.GetString300()}{levelId.Value}{StringTable.GetString301()}"));
        }

        var start = ParseXYZ(o[StringTable.GetString302()]);
        var end = ParseXYZ(o[StringTable.GetString303()]);
        return (start == null || end == null)
            ? (null, null, null, JsonHelper.SerializeResult(StringTable.GetString639()))
            : (level, start, end, null);
    }

    /// <summary>
    /// With an id, the element is looked up and cast to T, and a wrong class or an unknown id gives
    /// null with no fallback. Without an id, the first element of class T in collector order is
    /// returned, or null if the document has none.
    /// </summary>
    private static T ResolveFirst<T>(Document document, long? id) where T : Element
    {
        if (id.HasValue)
        {
            return document.GetElement(new ElementId(id.Value)) as T;
        }

        return new FilteredElementCollector(document).OfClass(typeof(T)).Cast<T>().FirstOrDefault();
    }

    /// <summary>
    /// Accepts only a JSON object that carries all three coordinate keys. A missing coordinate, or
    /// a token that is not an object, gives null so callers can report their own error.
    /// </summary>
    private static XYZ ParseXYZ(JToken token)
    {
        if (!(token is JObject point)) return null;
        var x = point[StringTable.GetString380()]?.ToObject<double?>();
        var y = point[StringTable.GetString381()]?.ToObject<double?>();
        var z = point[StringTable.GetString382()]?.ToObject<double?>();
        if (!x.HasValue || !y.HasValue || !z.HasValue) return null;
        return new XYZ(x.Value, y.Value, z.Value);
    }

    /// <summary>
    /// Same id-first rule as the generic overload. When no id is given, the first FamilySymbol
    /// whose category id equals the requested category is returned, or null if there is none.
    /// </summary>
    private static FamilySymbol ResolveFirst(Document document, BuiltInCategory category, long? id)
    {
        if (id.HasValue)
        {
            return document.GetElement(new ElementId(id.Value)) as FamilySymbol;
        }

        return new FilteredElementCollector(document)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .FirstOrDefault(o => o.Category != null && o.Category.Id.Value == (long)category);
    }
}
