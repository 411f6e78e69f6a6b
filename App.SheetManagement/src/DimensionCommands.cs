/*
 * Runs dimension commands against the Revit document that DocumentResolver picks. RunCommand
 * lower-cases the command name and hands the JSON arguments to one of eight static handlers. These
 * handlers create grid, linear, opening, spot-elevation, angular and radial dimensions, list
 * dimensions, or delete one. Each handler checks its arguments in a fixed order and returns an
 * error result at the first gap, then builds the references and placement geometry. Any change to
 * the document happens inside one Transaction, which is rolled back when creation throws. All
 * outcomes come back as JSON strings from JsonHelper, not as return codes, and only a few paths
 * let exceptions escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Localization;

namespace App.SheetManagement;

/// <summary>
/// Holds no fields; all state comes from the arguments and the document, so repeated calls do not
/// affect each other.
/// </summary>
internal sealed class DimensionCommands
{
    /// <summary>
    /// The command is lower-cased with the invariant culture and compared ordinally with each table
    /// string, first match winning, so a table entry with upper-case letters could never match. An
    /// unmatched command yields an error result that embeds the command as the caller sent it, not
    /// lower-cased.
    /// </summary>
    public string RunCommand(Newtonsoft.Json.Linq.JObject args,string command,Autodesk.Revit.UI.UIApplication app)=>command.ToLowerInvariant() switch
{
var c when c==StringTable.GetString532()=>CreateGridDimension(args,app),
var c when c==StringTable.GetString534()=>CreateLinearDimension(args,app),
var c when c==StringTable.GetString533()=>CreateOpeningDimension(args,app),
var c when c==StringTable.GetString536()=>ListDimensions(args,app),
var c when c==StringTable.GetString537()=>DeleteDimension(args,app),
var c when c==StringTable.GetString538()=>CreateSpotElevation(args,app),
var c when c==StringTable.GetString539()=>CreateAngularDimension(args,app),
var c when c==StringTable.GetString535()=>CreateRadialDimension(args,app),
_=>JsonHelper.SerializeResult(StringTable.GetString540()+command+StringTable.GetString286())
};

/// <summary>
/// Dimensions a run of parallel grids in one non-3D view. Grids are filtered by orientation, by
/// optional name and by visibility, then sorted. A reference is taken from each grid in that order,
/// and the line is placed just past their projected extent. A single grid without a reference
/// aborts the whole call before any transaction starts.
/// </summary>
static string CreateGridDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
// An absent view key makes viewId null, which is turned into an error result on the next line.
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
if(view.ViewType==Autodesk.Revit.DB.ViewType.ThreeD)return JsonHelper.SerializeResult(StringTable.GetString543());
// Orientation is lower-cased so that the ordinal comparisons in MatchesOrientation, SortGrids and
// BuildGridDimensionLine see one spelling. A missing value falls back to a table default.
var orientation=((args[StringTable.GetString544()])?.ToString())?.ToLowerInvariant()?? StringTable.GetString545();
var names=(args[StringTable.GetString546()]as Newtonsoft.Json.Linq.JArray) ?.Select(t=>t.ToString()).ToList();
// A names array that is absent or empty selects every grid of the orientation; otherwise a grid
// must equal one of the names exactly, ignoring case.
var grids=new Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_Grids).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>().Where(g=>MatchesOrientation(g,orientation)).Where(g=>names==null || names.Count==0 || names.Any(n=>g.Name.Equals(n,StringComparison.OrdinalIgnoreCase))).Where(g=>IsGridVisible(g,view)).ToList();
// Fewer than two matches cannot form a dimension; the message reports how many grids were found.
if(grids.Count<2)return JsonHelper.SerializeResult($"{StringTable.GetString547()}{orientation}{StringTable.GetString548()}{view.Name}{StringTable.GetString549()}{grids.Count}{StringTable.GetString301()}");
grids=SortGrids(grids,orientation);
var references=new Autodesk.Revit.DB.ReferenceArray();
var gridInfos=new List<object>();
// References and gridInfos are filled in the same sorted order, so the reported list lines up with
// the dimension segments.
foreach(var grid in grids){var reference=GetGridReference(grid,view);if(reference==null)return JsonHelper.SerializeResult($"{StringTable.GetString550()}{grid.Name}{StringTable.GetString551()}{view.Name}{StringTable.GetString286()}");references.Append(reference);gridInfos.Add(new IdNamePair<long,string>(grid.Id.Value,grid.Name));}
var line=BuildGridDimensionLine(grids,orientation,view,args);if(line==null)return JsonHelper.SerializeResult(StringTable.GetString552());
Autodesk.Revit.DB.Dimension dimension;
// dimension is definitely assigned after the block because the catch returns; Commit runs only
// after NewDimension has succeeded.
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString553())){transaction.Start();try{dimension=doc.Create.NewDimension(view,line,references);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString554()+ex.Message);}transaction.Commit();}
return JsonHelper.SerializeObject(new AlignedDimensionResult<bool,long,long,string,int,List<object>,int,string>(true,dimension.Id.Value,view.Id.Value,view.Name,grids.Count,gridInfos,dimension.NumberOfSegments,$"{StringTable.GetString555()}{grids.Count}{StringTable.GetString556()}{view.Name}{StringTable.GetString286()}"));}
/// <summary>
/// Builds a linear dimension from two or more caller-specified references along a caller-given
/// line. Each spec is resolved through ParseReferenceSpec and ResolveReference, and the first
/// unresolvable spec ends the call with an error.
/// </summary>
static string CreateLinearDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;
if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
var refSpecs=(args[StringTable.GetString518()]as Newtonsoft.Json.Linq.JArray);if(refSpecs==null || refSpecs.Count<2)return JsonHelper.SerializeResult(StringTable.GetString557());
var references=new Autodesk.Revit.DB.ReferenceArray();
// The error message names the requested side only when one was given.
foreach(var spec in refSpecs){var (elementId,side)=ParseReferenceSpec(spec);if(!elementId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString558());var element=doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId.Value));if(element==null)return JsonHelper.SerializeResult($"{StringTable.GetString559()}{elementId}{StringTable.GetString560()}");var reference=ResolveReference(element,side);if(reference==null)return JsonHelper.SerializeResult($"{StringTable.GetString561()}{elementId}{(side!=null?$"{StringTable.GetString562()}{side}{StringTable.GetString286()}" :StringTable.GetString301())}");references.Append(reference);}
// ParsePoint gives 0 for any missing coordinate. The line is built before the transaction and
// outside any try, so an exception from Line.CreateBound, such as one for coincident points,
// leaves this method.
var lineSpec=(args[StringTable.GetString563()]as Newtonsoft.Json.Linq.JObject);if(lineSpec==null)return JsonHelper.SerializeResult(StringTable.GetString564());var start=ParsePoint(lineSpec[StringTable.GetString302()]);var end=ParsePoint(lineSpec[StringTable.GetString303()]);var line=Autodesk.Revit.DB.Line.CreateBound(start,end);
// Failure handling from TransactionFailures is attached right after Start, before NewDimension
// changes the document.
Autodesk.Revit.DB.Dimension dimension;using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString565())){transaction.Start();TransactionFailures.ApplyFailureHandling(transaction);try{dimension=doc.Create.NewDimension(view,line,references);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString554()+ex.Message);}transaction.Commit();}
return JsonHelper.SerializeObject(new DimensionResult<bool,long,long,string>(true,dimension.Id.Value,view.Id.Value,$"{StringTable.GetString566()}{dimension.Id.Value}{StringTable.GetString297()}"));}
/// <summary>
/// Dimensions the width of a single door or window by joining its Left and Right family references.
/// The line is offset from the instance by the optional offset argument, 2.0 when absent.
/// </summary>
static string CreateOpeningDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;
if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
var elementId=(args[StringTable.GetString516()])?.ToObject<long>();
if(!elementId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString567());
var instance=doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId.Value))as Autodesk.Revit.DB.FamilyInstance;
if(instance==null)return JsonHelper.SerializeResult(StringTable.GetString568());
// An instance with no category yields 0, which matches neither built-in category and is refused.
var categoryId=instance.Category?.Id.Value??0;if(categoryId!=(long)Autodesk.Revit.DB.BuiltInCategory.OST_Doors && categoryId!=(long)Autodesk.Revit.DB.BuiltInCategory.OST_Windows)return JsonHelper.SerializeResult(StringTable.GetString569());
Autodesk.Revit.DB.Reference? leftRef,rightRef;
// Only the first reference of each type is used; an exception from GetReferences becomes an error
// result instead of propagating.
try{var leftRefs=instance.GetReferences(Autodesk.Revit.DB.FamilyInstanceReferenceType.Left);leftRef=leftRefs?.FirstOrDefault();var rightRefs=instance.GetReferences(Autodesk.Revit.DB.FamilyInstanceReferenceType.Right);rightRef=rightRefs?.FirstOrDefault();}catch(Exception ex){return JsonHelper.SerializeResult(StringTable.GetString570()+ex.Message);}
if(leftRef==null || rightRef==null)return JsonHelper.SerializeResult(StringTable.GetString571());
var offset=((args[StringTable.GetString572()])?.ToObject<double>())??2.0;
var line=BuildOpeningDimensionLine(instance,view,offset);if(line==null)return JsonHelper.SerializeResult(StringTable.GetString573());
var references=new Autodesk.Revit.DB.ReferenceArray();references.Append(leftRef);references.Append(rightRef);
Autodesk.Revit.DB.Dimension dimension;
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString574())){transaction.Start();TransactionFailures.ApplyFailureHandling(transaction);try{dimension=doc.Create.NewDimension(view,line,references);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString575()+ex.Message);}transaction.Commit();}
// dimension.Value is reported as returned and may be null.
return JsonHelper.SerializeObject(new SpotDimensionResult<bool,long,long,long,double?,string>(true,dimension.Id.Value,view.Id.Value,elementId.Value,dimension.Value,$"{StringTable.GetString576()}{dimension.Id.Value}{StringTable.GetString577()}{dimension.Value}{StringTable.GetString301()}"));}
/// <summary>
/// Places a line across the instance's bounding box, running along the hand direction and shifted
/// sideways by offset. Any exception, a missing box, or a zero-length facing or hand vector yields
/// null.
/// </summary>
static Autodesk.Revit.DB.Line?BuildOpeningDimensionLine(Autodesk.Revit.DB.FamilyInstance instance,Autodesk.Revit.DB.View view,double offset)
{
// The view-specific box is tried first and the model box second.
try{var box=instance.get_BoundingBox(view)??instance.get_BoundingBox(null);
if(box==null)return null;
var facing=instance.FacingOrientation;
var hand=instance.HandOrientation;
if(facing.GetLength()<1e-9 || hand.GetLength()<1e-9)return null;
var mid=(box.Min+box.Max)/2.0;
// Width is taken from the world X extent of the box, not measured along the hand direction.
var width=(box.Max.X-box.Min.X);
var alongWall=hand.Normalize();var worldUp=Autodesk.Revit.DB.XYZ.BasisZ;
// The offset direction is horizontal and perpendicular to the hand direction; when hand is vertical the
// cross product vanishes and BasisY is used instead.
var perp=worldUp.CrossProduct(alongWall).Normalize();
if(perp.GetLength()<1e-9)perp=Autodesk.Revit.DB.XYZ.BasisY;
// With the box X from 10 to 13 (width 3), hand along X and offset 2, perp is BasisZ × BasisX =
// BasisY. The line then runs from mid−1.5X+2Y to mid+1.5X+2Y, keeping the box's mid height.
var start=mid-alongWall*width/2.0+perp*offset;var end=mid+alongWall*width/2.0+perp*offset;
return Autodesk.Revit.DB.Line.CreateBound(start,end);}
catch{return null;}}
/// <summary>
/// Accepts either an object carrying an id and an optional side, or a bare token whose text parses
/// as a long, which then has no side. Anything else returns both parts null, and the callers report
/// that as a bad spec.
/// </summary>
static(long?Id,string?Side)ParseReferenceSpec(Newtonsoft.Json.Linq.JToken token)
{if(token is Newtonsoft.Json.Linq.JObject spec)return (spec[StringTable.GetString516()]?.ToObject<long?>(),spec[StringTable.GetString578()]?.ToString());if(long.TryParse(token.ToString(),out var id))return (id,null);return (null,null);}
/// <summary>
/// A side is honoured only for family instances. It is parsed case-insensitively as a
/// FamilyInstanceReferenceType, and an unparseable side returns null rather than falling back to
/// the whole element. A side given for any other element is ignored, and the whole element is
/// referenced. Constructor or lookup exceptions become null.
/// </summary>
static Autodesk.Revit.DB.Reference?ResolveReference(Autodesk.Revit.DB.Element el,string?side)
{if(el is Autodesk.Revit.DB.FamilyInstance instance && !string.IsNullOrWhiteSpace(side)){if(Enum.TryParse<Autodesk.Revit.DB.FamilyInstanceReferenceType>(side,true,out var referenceType)){try{return((instance.GetReferences(referenceType))?.FirstOrDefault());}catch{return null;}}return null;}
try{return new Autodesk.Revit.DB.Reference(el);}catch{return null;}}
/// <summary>
/// Needs only a Document, not a UI document. Without a view id it lists every dimension in the
/// document; with one it keeps those whose owner view matches.
/// </summary>
static string ListDimensions(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var doc=DocumentResolver.FindTargetDocument(app);
if(doc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long?>();
// Value and the type name may be null in each entry; NumberOfSegments is reported as read.
var dimensions=new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Dimension)).Cast<Autodesk.Revit.DB.Dimension>().Where(d=>!viewId.HasValue ||d.OwnerViewId.Value==viewId.Value).Select(d=>new DimensionInfo<long,long,double?,int,string>(d.Id.Value,d.OwnerViewId.Value,d.Value,d.NumberOfSegments,d.DimensionType?.Name)).ToList();
return JsonHelper.SerializeObject(new DimensionListResult<bool,int,List<DimensionInfo<long,long,double?,int,string>>>(true,dimensions.Count,dimensions));
}

/// <summary>
/// Deletes one element by id inside its own transaction and reports the id back.
/// </summary>
static string DeleteDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var doc=DocumentResolver.FindTargetDocument(app);
if(doc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var dimensionId=(args[StringTable.GetString579()])?.ToObject<long>();
if(!dimensionId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString580());
// An existing element that is not a dimension is refused; no catch is present, so an exception
// from Delete, e.g. for an unknown id, propagates.
var target=doc.GetElement(new Autodesk.Revit.DB.ElementId(dimensionId.Value));
if(target!=null && !(target is Autodesk.Revit.DB.Dimension))return JsonHelper.SerializeResult($"{StringTable.GetString559()}{dimensionId}{StringTable.GetString560()}");
// No rollback path exists here: if Delete throws, the exception leaves the using block, and
// disposing the uncommitted transaction discards it.
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString581())){transaction.Start();doc.Delete(new Autodesk.Revit.DB.ElementId(dimensionId.Value));transaction.Commit();}
return JsonHelper.SerializeObject(new DeletionResult<bool,long?,string>(true,dimensionId,$"{StringTable.GetString582()}{dimensionId}{StringTable.GetString583()}"));}

/// <summary>
/// Places a spot elevation on a whole-element reference with a leader. Origin, leader end and bend
/// each come from an object argument when given, or otherwise from defaults derived from the
/// element.
/// </summary>
static string CreateSpotElevation(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;
if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
var elementId=(args[StringTable.GetString516()])?.ToObject<long>();if(!elementId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString584());
var element=doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId.Value));if(element==null)return JsonHelper.SerializeResult($"{StringTable.GetString559()}{elementId}{StringTable.GetString560()}");
// Only object-valued arguments count as points. With origin (0,0,0) and nothing else given, the
// leader end is (2,2,0) and the bend is their midpoint (1,1,0).
var origin=args[StringTable.GetString585()] is Newtonsoft.Json.Linq.JObject?ParsePoint(args[StringTable.GetString585()]):GetElementCenter(element);var leaderEnd=args[StringTable.GetString586()] is Newtonsoft.Json.Linq.JObject?ParsePoint(args[StringTable.GetString586()]):origin+new Autodesk.Revit.DB.XYZ(2,2,0);var bend=args[StringTable.GetString587()] is Newtonsoft.Json.Linq.JObject?ParsePoint(args[StringTable.GetString587()]):(origin+leaderEnd)/2.0;
Autodesk.Revit.DB.SpotDimension spot;
// The origin is also passed as the reference point; the Reference constructor sits inside the try,
// so a failure there also rolls back.
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString588())){transaction.Start();try{var reference=new Autodesk.Revit.DB.Reference(element);spot=doc.Create.NewSpotElevation(view,reference,origin,bend,leaderEnd,origin,true);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString589()+ex.Message);}transaction.Commit();}
return JsonHelper.SerializeObject(new SpotDimensionResult<bool,long,long,long?,double?,string>(true,spot.Id.Value,view.Id.Value,elementId,spot.Value,$"{StringTable.GetString590()}{spot.Id.Value}{StringTable.GetString577()}{spot.Value}{StringTable.GetString301()}"));}
/// <summary>
/// Uses the model bounding box; an element without one yields XYZ.Zero, so the spot is placed at
/// the project origin.
/// </summary>
static Autodesk.Revit.DB.XYZ GetElementCenter(Autodesk.Revit.DB.Element element)
{var box=element.get_BoundingBox(null);return box==null?Autodesk.Revit.DB.XYZ.Zero:(box.Min+box.Max)/2.0;}

/// <summary>
/// Only the endpoints' X coordinates are compared. A grid from (0,0) to (0,50) counts as vertical,
/// and one from (0,0) to (40,0) does not. The two orientation strings select non-vertical grids,
/// and any other value, the default included, selects vertical ones.
/// </summary>
static bool MatchesOrientation(Autodesk.Revit.DB.Grid grid,string orientation)
{
var curve=grid.Curve;
var start=curve.GetEndPoint(0);
var end=curve.GetEndPoint(1);
var isVertical=Math.Abs(start.X-end.X)<0.01;
return orientation==StringTable.GetString591()|| orientation==StringTable.GetString592()?!isVertical:isVertical;
}

/// <summary>
/// A grid counts as visible only if Revit says it can be visible in the view and it yields at least
/// one geometry object there; any exception counts as not visible.
/// </summary>
static bool IsGridVisible(Autodesk.Revit.DB.Grid grid,Autodesk.Revit.DB.View view)
{
try{if(!grid.CanBeVisibleInView(view))return false;var options=new Autodesk.Revit.DB.Options{View=view,ComputeReferences=true};var geometry=grid.get_Geometry(options);return geometry!=null && geometry.Any();}catch{return false;}
}
/// <summary>
/// Grids are ordered by the midpoint Y for the first orientation group and by the midpoint X
/// otherwise, so references are appended in spatial order along the dimension line.
/// </summary>
static List<Autodesk.Revit.DB.Grid>SortGrids(List<Autodesk.Revit.DB.Grid>grids,string orientation)
=>(orientation==StringTable.GetString591()||orientation==StringTable.GetString592())?grids.OrderBy(g=>(g.Curve.GetEndPoint(0).Y+g.Curve.GetEndPoint(1).Y)/2.0).ToList():grids.OrderBy(g=>(g.Curve.GetEndPoint(0).X+g.Curve.GetEndPoint(1).X)/2.0).ToList();

/// <summary>
/// Prefers the reference of the first Line in the view-specific geometry and falls back to a
/// whole-grid Reference. A failing constructor yields null, which CreateGridDimension reports as an
/// error.
/// </summary>
static Autodesk.Revit.DB.Reference?GetGridReference(Autodesk.Revit.DB.Grid grid,Autodesk.Revit.DB.View view)
{
var options=new Autodesk.Revit.DB.Options{View=view,ComputeReferences=true};
var geometry=grid.get_Geometry(options);
if(geometry!=null){foreach(var geometryObject in geometry){if(geometryObject is Autodesk.Revit.DB.Line line && line.Reference!=null)return line.Reference;}}
try{return new Autodesk.Revit.DB.Reference(grid);}catch{return null;}
}

/// <summary>
/// Projects both endpoints of every grid into view coordinates and swaps the axes for the first
/// orientation group. The line spans the smallest to the largest along-axis value and sits offset
/// below the average height, with a default offset of 3.0. Example: a view with origin 0, right X
/// and up Y, and vertical grids (0,0)-(0,30) and (20,0)-(20,30). Along values run 0..20 and heights
/// average 15, so h=12 and the line runs from (0,12) to (20,12).
/// </summary>
static Autodesk.Revit.DB.Line?BuildGridDimensionLine(List<Autodesk.Revit.DB.Grid>grids,string orientation,Autodesk.Revit.DB.View view,Newtonsoft.Json.Linq.JObject args)
{
var offset=(args[StringTable.GetString572()])?.ToObject<double>()??3.0;
var horizontal=orientation==StringTable.GetString591()||orientation==StringTable.GetString592();
var minAlong=double.MaxValue;var maxAlong=double.MinValue;var heightSum=0.0;var count=0;
foreach(var grid in grids){var curve=grid.Curve;var start=curve.GetEndPoint(0);var end=curve.GetEndPoint(1);foreach(var pt in new[]{start,end}){var (along,height)=ProjectToView(view,pt);if(horizontal)(along,height)=(height,along);minAlong=Math.Min(minAlong,along);maxAlong=Math.Max(maxAlong,along);heightSum+=height;count++;}}
// Math.Max keeps an empty list from dividing by zero; with two or more grids, count is at least 4.
heightSum/=Math.Max(count,1);

var h=heightSum-offset;
var origin=view.Origin;
// For the first orientation group, right and up trade places, so minAlong and maxAlong are laid
// out along the view's up direction.
var right=horizontal?view.UpDirection:view.RightDirection;
var up=horizontal?view.RightDirection:view.UpDirection;

var startH=origin+ right*minAlong+ up*h;
var endH=origin+ right*maxAlong+ up*h;
// Grids that project onto one point would give a degenerate line, so null is returned and the
// caller reports it.
if(startH.DistanceTo(endH)<0.01)return null;

return Autodesk.Revit.DB.Line.CreateBound(startH,endH);
}

/// <summary>
/// Returns coordinates relative to the view origin along its right and up directions; the depth
/// component is dropped.
/// </summary>
static(double AlongAxis,double Height)ProjectToView(Autodesk.Revit.DB.View view,Autodesk.Revit.DB.XYZ point)
{var origin=view.Origin;var right=view.RightDirection;var up=view.UpDirection;var delta=point-origin;return(delta.DotProduct(right),delta.DotProduct(up));}
/// <summary>
/// Never returns null: a missing or non-object token gives (0,0,0), and each absent coordinate
/// defaults to 0.
/// </summary>
static Autodesk.Revit.DB.XYZ ParsePoint(Newtonsoft.Json.Linq.JToken?tok){var point=tok as Newtonsoft.Json.Linq.JObject;return new Autodesk.Revit.DB.XYZ(point?[StringTable.GetString380()]?.ToObject<double>()??0.0,point?[StringTable.GetString381()]?.ToObject<double>()??0.0,point?[StringTable.GetString382()]?.ToObject<double>()??0.0);}
/// <summary>
/// Creates an angular dimension between the first two reference specs along an arc in the view
/// plane. Specs beyond the second are ignored.
/// </summary>
static string CreateAngularDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;
if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
var refSpecs=(args[StringTable.GetString518()]as Newtonsoft.Json.Linq.JArray);if(refSpecs==null|| refSpecs.Count<2)return JsonHelper.SerializeResult(StringTable.GetString557());
var references=new List<Autodesk.Revit.DB.Reference>();
foreach(var spec in refSpecs.Take(2)){var (elementId,side)=ParseReferenceSpec(spec);if(!elementId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString593());var element=doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId.Value));if(element==null)return JsonHelper.SerializeResult($"{StringTable.GetString559()}{elementId}{StringTable.GetString560()}");var reference=ResolveReference(element,side);if(reference==null)return JsonHelper.SerializeResult($"{StringTable.GetString561()}{elementId}{StringTable.GetString301()}");references.Add(reference);}
var arcSpec=(args[StringTable.GetString530()]as Newtonsoft.Json.Linq.JObject);if(arcSpec==null)return JsonHelper.SerializeResult(StringTable.GetString594());
// The radius must be present and positive; a missing center parses to the origin rather than
// failing.
var center=ParsePoint(arcSpec[StringTable.GetString595()]);var radius=(arcSpec[StringTable.GetString512()])?.ToObject<double>();
if(center==null || !radius.HasValue||radius<=0)return JsonHelper.SerializeResult(StringTable.GetString596());
// Angles arrive in degrees, defaulting to 0 and 90, and are converted to radians, so 90 becomes
// π/2.
var startAngle=((double)((arcSpec[StringTable.GetString597()])?.ToObject<double>()??0))*Math.PI/180.0;var endAngle=((double)((arcSpec[StringTable.GetString598()])?.ToObject<double>()??90))*Math.PI/180.0;
// The arc's local X and Y axes are the view's right and up directions, so the angles are measured
// from the view's right direction.
var arc=Autodesk.Revit.DB.Arc.Create(center,radius.Value,startAngle,endAngle,view.RightDirection,view.UpDirection);
// Called before the transaction and outside any try, so an exception thrown by FindDimensionType
// leaves this method.
var dimensionType=FindDimensionType(doc,((args[StringTable.GetString599()])?.ToString()));
Autodesk.Revit.DB.Dimension dimension;
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString600())){transaction.Start();TransactionFailures.ApplyFailureHandling(transaction);try{dimension=Autodesk.Revit.DB.AngularDimension.Create(doc,view,arc,references,dimensionType);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString601()+ex.Message);}transaction.Commit();}
return JsonHelper.SerializeObject(new DimensionResult<bool,long,long,string>(true,dimension.Id.Value,view.Id.Value,$"{StringTable.GetString602()}{dimension.Id.Value}{StringTable.GetString297()}"));}

/// <summary>
/// Creates a radial dimension on one element. It prefers an Arc reference from the element's view
/// geometry and falls back to a whole-element reference. showCenterMark defaults to false.
/// </summary>
static string CreateRadialDimension(Newtonsoft.Json.Linq.JObject args,Autodesk.Revit.UI.UIApplication app)
{
var (uiDoc,doc)=DocumentResolver.FindTargetUIDocument(app);
if(doc==null ||uiDoc==null)return JsonHelper.SerializeResult(StringTable.GetString287());
var viewId=(args[StringTable.GetString519()])?.ToObject<long>();
if(!viewId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString541());
var view=doc.GetElement(new Autodesk.Revit.DB.ElementId(viewId.Value))as Autodesk.Revit.DB.View;
if(view==null)return JsonHelper.SerializeResult($"{StringTable.GetString542()}{viewId}{StringTable.GetString301()}");
var elementId=(args[StringTable.GetString516()])?.ToObject<long>();if(!elementId.HasValue)return JsonHelper.SerializeResult(StringTable.GetString603());
var element=doc.GetElement(new Autodesk.Revit.DB.ElementId(elementId.Value));if(element==null)return JsonHelper.SerializeResult($"{StringTable.GetString559()}{elementId}{StringTable.GetString560()}");
Autodesk.Revit.DB.Reference? reference=null;var options=new Autodesk.Revit.DB.Options{View=view,ComputeReferences=true};var geometry=element.get_Geometry(options);
// Only top-level geometry objects are checked, so arcs nested in geometry instances or solids are
// not found.
if(geometry!=null){foreach(var geometryObject in geometry){if(geometryObject is Autodesk.Revit.DB.Arc arc && arc.Reference!=null){reference=arc.Reference;break;}}}
// This fallback constructor runs outside any try, so an exception from it propagates to the
// caller.
if(reference==null)reference=new Autodesk.Revit.DB.Reference(element);
var showCenterMark=(args[StringTable.GetString604()])?.ToObject<bool>()??false;
Autodesk.Revit.DB.Dimension dimension;
using(var transaction=new Autodesk.Revit.DB.Transaction(doc,StringTable.GetString605())){transaction.Start();TransactionFailures.ApplyFailureHandling(transaction);try{dimension=Autodesk.Revit.DB.RadialDimension.Create(doc,view,reference,showCenterMark);}catch(Exception ex){transaction.RollBack();return JsonHelper.SerializeResult(StringTable.GetString606()+ex.Message);}transaction.Commit();}
return JsonHelper.SerializeObject(new RadialDimensionResult<bool,long,long,bool,string>(true,dimension.Id.Value,view.Id.Value,showCenterMark,$"{StringTable.GetString607()}{dimension.Id.Value}{StringTable.GetString297()}"));}

/// <summary>
/// Picks the dimension type for angular dimensions. It throws when the document has no dimension
/// types at all.
/// </summary>
static Autodesk.Revit.DB.DimensionType FindDimensionType(Autodesk.Revit.DB.Document doc,string typeName)
{
var types=new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.DimensionType)).Cast<Autodesk.Revit.DB.DimensionType>().ToList();
if(types.Count==0)throw new InvalidOperationException(StringTable.GetString608());
// A name matches as a case-insensitive substring; an empty or absent name, or no match, falls back
// to the first angular type, or the first type in collector order when none is angular.
var fallback=types.FirstOrDefault(t=>t.StyleType==Autodesk.Revit.DB.DimensionStyleType.Angular)??types.First();
// The first type in collector order whose name contains the request wins, so a request of "45"
// matches a type named "Style 45 B" even when others also contain it.
return string.IsNullOrWhiteSpace(typeName)?fallback:(types.FirstOrDefault(t=>t.Name.IndexOf(typeName,StringComparison.OrdinalIgnoreCase)>=0)?? fallback);
}}
