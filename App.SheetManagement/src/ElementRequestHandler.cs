/*
 * Turns JSON requests into structural element placements and listings in the Revit document that
 * DocumentResolver resolves. HandleRequest lowercases the operation name and matches it against
 * localized strings, then passes the JObject to one of several create or list routines. Every
 * create routine follows the same order: resolve the document, validate and parse input, find the
 * type, then create inside its own Transaction with failure handling applied. A failed create
 * rolls back and returns an error. Results and errors are returned as JSON strings from JsonHelper
 * rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using App.Localization;

using Grd = Autodesk.Revit.DB.Grid;
using Lvl = Autodesk.Revit.DB.Level;
using FSO = Autodesk.Revit.DB.FamilySymbol;
using FIn = Autodesk.Revit.DB.FamilyInstance;
using XYZp = Autodesk.Revit.DB.XYZ;
using SType = Autodesk.Revit.DB.Structure.StructuralType;
using CAT = Autodesk.Revit.DB.BuiltInCategory;
using LOC = Autodesk.Revit.DB.LocationPoint;
using WFT = Autodesk.Revit.DB.WallFoundationType;
using WFd = Autodesk.Revit.DB.WallFoundation;

namespace App.SheetManagement
{
    /// <summary>
    /// Keeps no state; each request re-resolves the document, so consecutive calls see each other's
    /// committed changes.
    /// </summary>
    internal sealed class ElementRequestHandler
    {
        /// <summary>
        /// Category given as a raw BuiltInCategory value. The placement, type listing and instance
        /// listing operations for this category all pass this constant, so changing it moves all
        /// three together.
        /// </summary>
        private const CAT FirstPointCategory = (CAT)(-2009041);
        /// <summary>
        /// Second raw BuiltInCategory value, used in the same three roles as FirstPointCategory.
        /// </summary>
        private const CAT SecondPointCategory = (CAT)(-2009038);

        /// <summary>
        /// Dispatches on the lowercased operation name. The checks run in sequence and the first
        /// match returns, so two table strings with equal values would leave the later branch
        /// unreachable.
        /// </summary>
        public string HandleRequest(JObject parameters, string operation, UIApplication app)
        {
            // ToLowerInvariant makes matching case-insensitive only if the table strings
            // themselves are lowercase; a null operation throws here before any dispatch.
            var op = operation.ToLowerInvariant();

            if (op == StringTable.GetString1040())
                return CreateGrid(parameters, app);
            if (op == StringTable.GetString1044())
                return ListGrids(app);
            if (op == StringTable.GetString1047())
                return PlaceColumn(parameters, app);
            if (op == StringTable.GetString1048())
                return ListFamilyTypes(app, CAT.OST_StructuralColumns, StringTable.GetString1057());
            if (op == StringTable.GetString1049())
                return ListColumns(app);
            if (op == StringTable.GetString1041())
                return PlaceBeam(parameters, app);
            if (op == StringTable.GetString1050())
                return ListFamilyTypes(app, CAT.OST_StructuralFraming, StringTable.GetString1058());
            if (op == StringTable.GetString1045())
                return ListBeams(app);
            if (op == StringTable.GetString1042())
                return PlacePointFamily(parameters, app, FirstPointCategory, StringTable.GetString1059());
            if (op == StringTable.GetString1051())
                return ListFamilyTypes(app, FirstPointCategory, StringTable.GetString1060());
            if (op == StringTable.GetString1046())
                return ListInstances(app, FirstPointCategory, StringTable.GetString1062());
            if (op == StringTable.GetString1052())
                return PlacePointFamily(parameters, app, SecondPointCategory, StringTable.GetString1063());
            if (op == StringTable.GetString1053())
                return ListFamilyTypes(app, SecondPointCategory, StringTable.GetString1064());
            if (op == StringTable.GetString1043())
                return ListInstances(app, SecondPointCategory, StringTable.GetString1065());
            if (op == StringTable.GetString1054())
                return PlaceFoundation(parameters, app);
            if (op == StringTable.GetString1055())
                return PlaceWallFoundation(parameters, app);
            if (op == StringTable.GetString1056())
                return ListFoundationTypes(app);

            // The unknown-operation message echoes the caller's original text, not the lowercased
            // op, so the reply shows exactly what was sent.
            return JsonHelper.SerializeResult(StringTable.GetString1066() + operation + StringTable.GetString286());
        }

        /// <summary>
        /// Creates one grid from two plan points. The name is optional, and a rename failure undoes
        /// the grid too.
        /// </summary>
        static string CreateGrid(JObject o, UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // Both points are needed. ParsePoint2 yields null for a non-object token or a missing
            // coordinate, so either case returns the same error.
            var (start, end) = (ParsePoint2(o[StringTable.GetString302()]), ParsePoint2(o[StringTable.GetString303()]));
            if (start == null || end == null)
                return JsonHelper.SerializeResult(StringTable.GetString304());

            var name = o[StringTable.GetString290()]?.ToString();
            // Grid lines are drawn at Z = 0 because the input is 2D. Equal start and end points
            // make Line.CreateBound throw here, before any transaction is opened.
            var ln = Autodesk.Revit.DB.Line.CreateBound(new XYZp(start.Value.x, start.Value.y, 0), new XYZp(end.Value.x, end.Value.y, 0));

            Grd g;
            using (var t = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString1067()))
            {
                // Failure handling is attached right after Start so it covers the Create and Name
                // calls that follow.
                t.Start(); TransactionFailures.ApplyFailureHandling(t);
                try
                {
                    g = Grd.Create(doc, ln);
                    // Revit rejects duplicate grid names. Assigning one throws, and the catch
                    // rolls back the whole transaction, including the new grid.
                    if (!string.IsNullOrWhiteSpace(name)) g.Name = name;
                }
                catch (Exception ex) { t.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1068() + ex.Message); }
                t.Commit();
            }

            // g is definitely assigned here because the catch path returns. The reported name is
            // the one Revit holds after commit.
            return JsonHelper.SerializeObject(new {
                success = true,
                gridId = g.Id.Value,
                name = g.Name,
                message = StringTable.GetString1069() + g.Name + StringTable.GetString376() + g.Id.Value + StringTable.GetString297()
            });
        }

        /// <summary>
        /// Reports every grid in the document with only the X and Y of its curve ends; elevation is
        /// dropped to match the 2D input of CreateGrid.
        /// </summary>
        static string ListGrids(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // ToList materializes the collector once so the count and the list below agree.
            var grids = new FilteredElementCollector(doc).OfClass(typeof(Grd)).Cast<Grd>().ToList();

            var result = grids.Select(g => {
                var c = g.Curve;
                return new {
                    id = g.Id.Value,
                    name = g.Name,
                    start = new { x = c.GetEndPoint(0).X, y = c.GetEndPoint(0).Y },
                    end = new { x = c.GetEndPoint(1).X, y = c.GetEndPoint(1).Y }
                };
            }).ToList();

            return JsonHelper.SerializeObject(new { success = true, count = result.Count, grids = result });
        }

        /// <summary>
        /// Places a structural column spanning from a base level to a top level at a plan position.
        /// The family type id is optional.
        /// </summary>
        static string PlaceColumn(JObject o, UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // Both level ids must be present. Each is then checked separately so the error names
            // whichever id failed to resolve to a Level.
            var (baseId, topId) = (o[StringTable.GetString346()]?.ToObject<long?>(), o[StringTable.GetString348()]?.ToObject<long?>());
            if (baseId == null || topId == null)
                return JsonHelper.SerializeResult(StringTable.GetString1070());

            // The as-cast turns an id that points to a non-level element into null, which is
            // treated like a missing level.
            var baseLevel = doc.GetElement(new Autodesk.Revit.DB.ElementId(baseId.Value)) as Lvl;
            var topLevel = doc.GetElement(new Autodesk.Revit.DB.ElementId(topId.Value)) as Lvl;
            if (baseLevel == null)
                return JsonHelper.SerializeResult(StringTable.GetString300() + baseId.Value + StringTable.GetString301());
            if (topLevel == null)
                return JsonHelper.SerializeResult(StringTable.GetString300() + topId.Value + StringTable.GetString301());

            var pos = ParsePoint2(o[StringTable.GetString370()]);
            if (pos == null)
                return JsonHelper.SerializeResult(StringTable.GetString371());

            // With no type id, FindFamilySymbol picks the first column symbol the collector
            // yields. With an id, any FamilySymbol is accepted as is.
            var t = FindFamilySymbol(doc, CAT.OST_StructuralColumns, o[StringTable.GetString387()]?.ToObject<long?>());
            if (t == null)
                return JsonHelper.SerializeResult(StringTable.GetString1071());

            // Z comes from the base level's elevation, so a position with X 5 and Y 3 on a level
            // at elevation 10 becomes (5, 3, 10).
            var point = new XYZp(pos.Value.x, pos.Value.y, baseLevel.Elevation);
            FIn col;
            using (var tr = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString1072()))
            {
                tr.Start(); TransactionFailures.ApplyFailureHandling(tr);
                try
                {
                    // Revit requires a symbol to be active before instances can be created from
                    // it; activation happens inside the transaction because it modifies the
                    // document.
                    if (!t.IsActive) t.Activate();
                    col = doc.Create.NewFamilyInstance(point, t, baseLevel, SType.Column);
                    // The null-conditional skips the top-level assignment when the instance has no
                    // such parameter, so the column is still created.
                    col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
                }
                catch (Exception ex) { tr.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1073() + ex.Message); }
                tr.Commit();
            }

            return JsonHelper.SerializeObject(new {
                success = true,
                elementId = col.Id.Value,
                familyName = t.FamilyName,
                typeName = t.Name,
                baseLevelId = baseLevel.Id.Value,
                topLevelId = topLevel.Id.Value,
                message = StringTable.GetString1074() + t.FamilyName + StringTable.GetString423() + t.Name + StringTable.GetString376() + col.Id.Value
                    + StringTable.GetString436() + baseLevel.Name + StringTable.GetString437() + topLevel.Name + StringTable.GetString286()
            });
        }

        /// <summary>
        /// Lists column instances with their base level and the top level read from the same
        /// parameter that PlaceColumn sets.
        /// </summary>
        static string ListColumns(UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lst = new FilteredElementCollector(doc)
                .OfCategory(CAT.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Cast<FIn>()
                .Select(c => {
                    // A level id that no longer resolves to a Level gives a null levelName instead
                    // of failing the whole list.
                    var level = doc.GetElement(c.LevelId) as Lvl;
                    var topParam = c.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                    // A missing top-level parameter, or one pointing at a non-level, yields a null
                    // topLevelName.
                    var topLevel = topParam != null ? doc.GetElement(topParam.AsElementId()) as Lvl : null;
                    return new {
                        id = c.Id.Value,
                        familyName = c.Symbol?.FamilyName,
                        typeName = c.Symbol?.Name,
                        levelId = c.LevelId.Value,
                        levelName = level?.Name,
                        topLevelName = topLevel?.Name
                    };
                }).ToList();

            return JsonHelper.SerializeObject(new {
                success = true,
                count = lst.Count,
                columns = lst
            });
        }

        /// <summary>
        /// Places a beam between two 3D points, hosted on a given level, and reports its length.
        /// </summary>
        static string PlaceBeam(JObject o, UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lId = o[StringTable.GetString298()]?.ToObject<long?>();
            if (lId == null)
                return JsonHelper.SerializeResult(StringTable.GetString1075());

            // The pattern match both checks the element type and binds lvl for later use.
            if (!(doc.GetElement(new Autodesk.Revit.DB.ElementId(lId.Value)) is Lvl lvl))
                return JsonHelper.SerializeResult(StringTable.GetString300() + lId.Value + StringTable.GetString301());

            // All three coordinates are required for each end. The Z values are taken as given and
            // are not tied to the level's elevation.
            var s = ParsePoint3(o[StringTable.GetString302()]);
            var e = ParsePoint3(o[StringTable.GetString303()]);
            if (s == null || e == null)
                return JsonHelper.SerializeResult(StringTable.GetString639());

            var t = FindFamilySymbol(doc, CAT.OST_StructuralFraming, o[StringTable.GetString387()]?.ToObject<long?>());
            if (t == null)
                return JsonHelper.SerializeResult(StringTable.GetString1076());

            // The line is built before the transaction, so its Length is available for the reply.
            // For example, ends (0,0,10) and (20,0,10) give a length of 20 in model units.
            var l = Autodesk.Revit.DB.Line.CreateBound(s, e);
            FIn ins;
            using (var h = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString1077()))
            {
                h.Start(); TransactionFailures.ApplyFailureHandling(h);
                try
                {
                    if (!t.IsActive) t.Activate();
                    // This overload places the beam along the curve with lvl as its reference
                    // level and structural type Beam.
                    ins = doc.Create.NewFamilyInstance(l, t, lvl, SType.Beam);
                }
                catch (Exception ex) { h.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1078() + ex.Message); }
                h.Commit();
            }

            return JsonHelper.SerializeObject(new {
                success = true,
                elementId = ins.Id.Value,
                familyName = t.FamilyName,
                typeName = t.Name,
                levelId = lvl.Id.Value,
                levelName = lvl.Name,
                length = l.Length,
                message = StringTable.GetString1079() + t.FamilyName + StringTable.GetString423() + t.Name + StringTable.GetString376() + ins.Id.Value
                    + StringTable.GetString1080() + l.Length.ToString(StringTable.GetString295()) + StringTable.GetString318()
            });
        }

        /// <summary>
        /// Lists beam instances. Length comes from the location curve and falls back to 0 when the
        /// element has no curve location.
        /// </summary>
        static string ListBeams(UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lst = new FilteredElementCollector(doc)
                .OfCategory(CAT.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .Cast<FIn>()
                .Select(b => new {
                    id = b.Id.Value,
                    familyName = b.Symbol?.FamilyName,
                    typeName = b.Symbol?.Name,
                    levelId = b.LevelId.Value,
                    levelName = (doc.GetElement(b.LevelId) as Lvl)?.Name,
                    length = (b.Location as LocationCurve)?.Curve?.Length ?? 0
                }).ToList();

            return JsonHelper.SerializeObject(new {
                success = true,
                count = lst.Count,
                beams = lst
            });
        }

        /// <summary>
        /// Resolves a family symbol either by explicit id or as the first symbol of category c. It
        /// returns null when neither path finds one.
        /// </summary>
        static FSO FindFamilySymbol(Autodesk.Revit.DB.Document d, CAT c, long? id)
        {
            // The explicit-id path does not compare the category with c, and a non-symbol element
            // gives null.
            if (id != null) return d.GetElement(new Autodesk.Revit.DB.ElementId(id.Value)) as FSO;

            // Category is compared by the numeric value of the BuiltInCategory. Which symbol comes
            // first depends on collector order, so repeated calls return the same symbol only
            // while the document is unchanged.
            return new FilteredElementCollector(d).OfClass(typeof(FSO))
                .Cast<FSO>().FirstOrDefault(f => f.Category?.Id.Value == (long)c);
        }

        /// <summary>
        /// Lists family symbols of category c. key lets callers name the result array, which is why
        /// a dictionary is used instead of an anonymous type.
        /// </summary>
        static string ListFamilyTypes(UIApplication app, CAT c, string key)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lst = new FilteredElementCollector(doc).OfClass(typeof(FSO)).Cast<FSO>()
                .Where(m => m.Category?.Id.Value == (long)c)
                .Select(m => new {
                    id = m.Id.Value,
                    familyName = m.FamilyName,
                    typeName = m.Name
                }).ToList();

            // The success and count keys come from the table, and the list key is supplied by the
            // caller, so the same shape serves every category.
            return JsonHelper.SerializeObject(new Dictionary<string, object> {
                [StringTable.GetString429()] = true,
                [StringTable.GetString430()] = lst.Count,
                [key] = lst
            });
        }

        /// <summary>
        /// Reads a plan point from an object token using the table keys for X and Y. It returns
        /// null for a non-object token or when either value is missing or JSON null.
        /// </summary>
        static (double x, double y)? ParsePoint2(JToken tok)
        {
            var o = tok as JObject;
            if (o == null) return null;
            var (x, y) = (o[StringTable.GetString380()]?.ToObject<double?>(), o[StringTable.GetString381()]?.ToObject<double?>());
            // Both coordinates must be present; a partial point is rejected rather than defaulted
            // to 0.
            if (x == null || y == null) return null;
            return (x.Value, y.Value);
        }

        /// <summary>
        /// Three-coordinate version of ParsePoint2, returning an XYZ directly. It returns null when
        /// the token is not an object or any coordinate is absent.
        /// </summary>
        static XYZp ParsePoint3(JToken o)
        {
            var p = o as JObject; if (p == null) return null;
            var (x, y, z) = (p[StringTable.GetString380()]?.ToObject<double?>(), p[StringTable.GetString381()]?.ToObject<double?>(), p[StringTable.GetString382()]?.ToObject<double?>());
            return x != null && y != null && z != null ? new XYZp(x.Value, y.Value, z.Value) : null;
        }

        /// <summary>
        /// Places a point-based family of category c without a level. n is a human label used in
        /// error text, the transaction name and the success message.
        /// </summary>
        static string PlacePointFamily(JObject o, UIApplication app, CAT c, string n)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var pos = ParsePoint3(o[StringTable.GetString370()]);
            if (pos == null)
                return JsonHelper.SerializeResult(StringTable.GetString386());

            // The not-found message names the label twice, so callers of this method get
            // category-specific wording without separate code.
            var t = FindFamilySymbol(doc, c, o[StringTable.GetString387()]?.ToObject<long?>());
            if (t == null)
                return JsonHelper.SerializeResult(StringTable.GetString388() + n + StringTable.GetString389() + n + StringTable.GetString1081());

            FIn fi;
            using (var tr = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString391() + n))
            {
                tr.Start(); TransactionFailures.ApplyFailureHandling(tr);
                try
                {
                    if (!t.IsActive) t.Activate();
                    // The level-less overload places the instance at the given 3D point as
                    // non-structural.
                    fi = doc.Create.NewFamilyInstance(pos, t, SType.NonStructural);
                }
                catch (Exception ex) { tr.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString393() + n + StringTable.GetString423() + ex.Message); }
                tr.Commit();
            }

            // The message capitalizes the label's first character, so a label such as "marker" is
            // shown as "Marker".
            return JsonHelper.SerializeObject(new {
                success = true,
                elementId = fi.Id.Value,
                familyName = t.FamilyName,
                typeName = t.Name,
                position = new { x = pos.X, y = pos.Y, z = pos.Z },
                message = string.Concat(Char.ToUpperInvariant(n[0]) + n.Substring(1), StringTable.GetString422(), t.FamilyName, StringTable.GetString423(), t.Name, StringTable.GetString424(), fi.Id.Value, StringTable.GetString297())
            });
        }

        /// <summary>
        /// Places an isolated foundation. Unlike the column and beam paths, the type id is
        /// mandatory and its category is checked.
        /// </summary>
        static string PlaceFoundation(JObject o, UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lId = o[StringTable.GetString298()]?.ToObject<long?>();
            if (lId == null)
                return JsonHelper.SerializeResult(StringTable.GetString438());

            if (!(doc.GetElement(new Autodesk.Revit.DB.ElementId(lId.Value)) is Lvl lvl))
                return JsonHelper.SerializeResult(StringTable.GetString300() + lId.Value + StringTable.GetString301());

            var q = ParsePoint3(o[StringTable.GetString370()]);
            if (q == null)
                return JsonHelper.SerializeResult(StringTable.GetString386());

            // No fallback to a default type here; a missing type id is an error.
            var id = o[StringTable.GetString387()]?.ToObject<long?>();
            if (id == null)
                return JsonHelper.SerializeResult(StringTable.GetString1082());

            var f = doc.GetElement(new Autodesk.Revit.DB.ElementId(id.Value)) as FSO;
            if (f == null)
                return JsonHelper.SerializeResult(StringTable.GetString790() + id.Value + StringTable.GetString301());
            // The explicit check is needed because FindFamilySymbol is not used here; it rejects
            // symbols from other categories before any transaction starts.
            if (f.Category?.Id.Value != (long)CAT.OST_StructuralFoundation)
                return JsonHelper.SerializeResult(StringTable.GetString1083());

            FIn ins;
            using (var tr = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString1084()))
            {
                tr.Start(); TransactionFailures.ApplyFailureHandling(tr);
                try
                {
                    if (!f.IsActive) f.Activate();
                    // Footing structural type with lvl as the host level, at the given 3D point.
                    ins = doc.Create.NewFamilyInstance(q, f, lvl, SType.Footing);
                }
                catch (Exception ex) { tr.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1085() + ex.Message); }
                tr.Commit();
            }

            return JsonHelper.SerializeObject(new {
                success = true,
                elementId = ins.Id.Value,
                familyName = f.FamilyName,
                typeName = f.Name,
                levelId = lvl.Id.Value,
                message = string.Concat(StringTable.GetString1086(), f.FamilyName, StringTable.GetString423(), f.Name, StringTable.GetString376(), ins.Id.Value, StringTable.GetString297())
            });
        }

        /// <summary>
        /// Creates a wall foundation under an existing wall. Both the wall id and the wall
        /// foundation type id are required and resolved by id.
        /// </summary>
        static string PlaceWallFoundation(JObject o, UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var wallId = o[StringTable.GetString1087()]?.ToObject<long?>();
            if (wallId == null)
                return JsonHelper.SerializeResult(StringTable.GetString1088());

            var wall = doc.GetElement(new Autodesk.Revit.DB.ElementId(wallId.Value)) as Wall;
            if (wall == null)
                return JsonHelper.SerializeResult(StringTable.GetString1089() + wallId.Value + StringTable.GetString301());

            var typeId = o[StringTable.GetString1090()]?.ToObject<long?>();
            if (typeId == null)
                return JsonHelper.SerializeResult(StringTable.GetString1091());

            var wt = doc.GetElement(new Autodesk.Revit.DB.ElementId(typeId.Value)) as WFT;
            if (wt == null)
                return JsonHelper.SerializeResult(StringTable.GetString1092() + typeId.Value + StringTable.GetString301());

            WFd wf;
            using (var tr = new Autodesk.Revit.DB.Transaction(doc, StringTable.GetString1093()))
            {
                tr.Start(); TransactionFailures.ApplyFailureHandling(tr);
                try
                {
                    // WallFoundation.Create takes ids rather than elements, so the wall and type
                    // resolved above serve only to validate the input.
                    wf = WFd.Create(doc, wt.Id, wall.Id);
                }
                catch (Exception ex) { tr.RollBack(); return JsonHelper.SerializeResult(StringTable.GetString1094() + ex.Message); }
                tr.Commit();
            }

            return JsonHelper.SerializeObject(new {
                success = true,
                elementId = wf.Id.Value,
                wallId = wall.Id.Value,
                foundationTypeId = wt.Id.Value,
                foundationTypeName = wt.Name,
                message = string.Concat(StringTable.GetString1095(), wall.Id.Value, StringTable.GetString1096(), wf.Id.Value, StringTable.GetString297())
            });
        }

        /// <summary>
        /// Gathers two kinds of foundation types, isolated family symbols and wall foundation
        /// types, into separate lists with separate counts.
        /// </summary>
        static string ListFoundationTypes(UIApplication app)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            // OfType drops element types in this category that are not FamilySymbol, so only
            // family-based types reach the first list.
            var fTypes = new FilteredElementCollector(doc)
                .OfCategory(CAT.OST_StructuralFoundation)
                .WhereElementIsElementType()
                .OfType<FSO>()
                .Select(f => new {
                    id = f.Id.Value,
                    familyName = f.FamilyName,
                    typeName = f.Name,
                    category = StringTable.GetString1504()
                }).ToList();

            // Wall foundation types are collected by class, not category. The fixed label from the
            // table is attached to each entry.
            var wTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WFT))
                .Cast<WFT>()
                .Select(w => new {
                    id = w.Id.Value,
                    name = w.Name,
                    structuralClass = StringTable.GetString1505()
                }).ToList();

            return JsonHelper.SerializeObject(new {
                success = true,
                foundationTypeCount = fTypes.Count,
                wallFoundationTypeCount = wTypes.Count,
                foundationTypes = fTypes,
                wallFoundationTypes = wTypes
            });
        }

        /// <summary>
        /// Lists instances of category c with their insertion points. key names the result array,
        /// as in ListFamilyTypes.
        /// </summary>
        static string ListInstances(UIApplication app, CAT c, string key)
        {
            var doc = DocumentResolver.FindTargetDocument(app);
            if (doc == null) return JsonHelper.SerializeResult(StringTable.GetString287());

            var lst = new FilteredElementCollector(doc)
                .OfCategory(c)
                .WhereElementIsNotElementType()
                .Cast<FIn>()
                .Select(f => {
                    // Position is null for instances whose location is not a single point, for
                    // example curve-based placements.
                    var p = (f.Location as LOC)?.Point;
                    return new {
                        id = f.Id.Value,
                        familyName = f.Symbol?.FamilyName,
                        typeName = f.Symbol?.Name,
                        position = p != null ? new { x = p.X, y = p.Y, z = p.Z } : null
                    };
                }).ToList();

            // The same dictionary shape as ListFamilyTypes, so clients can read type lists and
            // instance lists the same way.
            return JsonHelper.SerializeObject(new Dictionary<string, object> {
                [StringTable.GetString429()] = true,
                [StringTable.GetString430()] = lst.Count,
                [key] = lst
            });
        }
    }
}
