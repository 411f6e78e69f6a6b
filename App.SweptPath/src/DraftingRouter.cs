/*
 * Turns one JSON request string into one JSON reply string for drafting actions. Execute parses
 * the request, reads its action name, and passes the whole parsed object to a method on one of the
 * handler objects held in the readonly fields below. Whatever that method returns is wrapped by
 * JsonArgs.Ok, while a blank action or any thrown exception other than UnknownActionException
 * becomes a JsonArgs.Error reply. The handler fields are shared by every call on the same router
 * instance, so any state they keep carries from one request to the next.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.SweptPath
{
    /// <summary>
    /// Router for Tier 1 drafting actions.
    /// </summary>
    public sealed class DraftingRouter
    {
        /// <summary>
        /// Handler exceptions become error envelopes; only UnknownActionException propagates so
        /// CommandRouter can try the automation loader.
        /// </summary>
        public string Execute(string jsonRequest)
        {
            // The try covers parsing as well as dispatch, so a malformed request fails inside it
            // and comes back through the general catch as an error reply instead of escaping to
            // the caller.
            try
            {
                // JObject.Parse needs a JSON object at the top level; invalid JSON, or a top-level
                // array or bare value, makes it throw, which ends in the error reply below.
                JObject jobject = JObject.Parse(jsonRequest);
                string text = JsonArgs.GetString(jobject, "action");
                // Null, empty and whitespace-only action values are all stopped here, so the
                // switch only ever sees non-blank names and the default case only handles
                // non-blank names that match no case.
                if (string.IsNullOrWhiteSpace(text))
                {
                    // This blank-action reply is returned directly rather than thrown, so it never
                    // reaches the UnknownActionException path.
                    return JsonArgs.Error("Missing 'action' field", null);
                }
                // Assigned in every case except default, which throws instead, so it is always set
                // by the time JsonArgs.Ok wraps it.
                object value;
                // Action names match exactly and case-sensitively.
                switch (text)
                {
                    // Each shape action hands the whole parsed request to ShapeDrawer, and the
                    // handler reads its own coordinates and options from that object.
                    case "draw_line":
                        value = shapes.DrawLine(jobject);
                        break;
                    case "draw_polyline":
                        value = shapes.DrawPolyline(jobject);
                        break;
                    case "draw_circle":
                        value = shapes.DrawCircle(jobject);
                        break;
                    case "draw_arc":
                        value = shapes.DrawArc(jobject);
                        break;
                    case "draw_rectangle":
                        value = shapes.DrawRectangle(jobject);
                        break;
                    case "draw_ellipse":
                        value = shapes.DrawEllipse(jobject);
                        break;
                    case "draw_spline":
                        value = shapes.DrawSpline(jobject);
                        break;
                    case "draw_xline":
                        value = shapes.DrawXline(jobject);
                        break;
                    case "draw_point":
                        value = shapes.DrawPoint(jobject);
                        break;
                    // Transform and copy actions go to EditOperations; array_rect and array_polar
                    // are the only names in this group whose method names differ, calling
                    // ArrayRectangular and ArrayPolar.
                    case "move":
                        value = edits.Move(jobject);
                        break;
                    case "copy":
                        value = edits.Copy(jobject);
                        break;
                    case "rotate":
                        value = edits.Rotate(jobject);
                        break;
                    case "scale":
                        value = edits.Scale(jobject);
                        break;
                    case "mirror":
                        value = edits.Mirror(jobject);
                        break;
                    case "offset":
                        value = edits.Offset(jobject);
                        break;
                    case "array_rect":
                        value = edits.ArrayRectangular(jobject);
                        break;
                    case "array_polar":
                        value = edits.ArrayPolar(jobject);
                        break;
                    case "stretch":
                        value = edits.Stretch(jobject);
                        break;
                    case "erase":
                        value = edits.Erase(jobject);
                        break;
                    case "explode":
                        value = edits.Explode(jobject);
                        break;
                    // Curve-editing actions use CadEditOperations, a different handler from the
                    // EditOperations group above; several names differ from their methods, for
                    // example break calls BreakCurve and pedit calls EditPolyline.
                    case "trim":
                        value = cadEdits.TrimObjects(jobject);
                        break;
                    case "extend":
                        value = cadEdits.ExtendObjects(jobject);
                        break;
                    case "fillet":
                        value = cadEdits.Fillet(jobject);
                        break;
                    case "chamfer":
                        value = cadEdits.Chamfer(jobject);
                        break;
                    case "break":
                        value = cadEdits.BreakCurve(jobject);
                        break;
                    case "join":
                        value = cadEdits.JoinCurves(jobject);
                        break;
                    case "lengthen":
                        value = cadEdits.LengthenCurve(jobject);
                        break;
                    case "pedit":
                        value = cadEdits.EditPolyline(jobject);
                        break;
                    case "match_properties":
                        value = cadEdits.MatchProperties(jobject);
                        break;
                    // list_layers and list_linetypes call their handlers with no arguments, so any
                    // other fields in the request are ignored for these two actions.
                    case "list_layers":
                        value = layers.ListLayers();
                        break;
                    case "create_layer":
                        value = layers.CreateLayer(jobject);
                        break;
                    case "set_current_layer":
                        value = layers.SetCurrentLayer(jobject);
                        break;
                    case "set_layer_on_off":
                        value = layers.SetLayerOnOff(jobject);
                        break;
                    case "freeze_layer":
                        value = layers.FreezeLayer(jobject);
                        break;
                    case "lock_layer":
                        value = layers.LockLayer(jobject);
                        break;
                    case "list_linetypes":
                        value = layers.ListLinetypes();
                        break;
                    case "set_linetype":
                        value = layers.SetLinetype(jobject);
                        break;
                    // set_ltscale is routed to DrawingCommands, not to the layer and linetype
                    // handler above, and calls SetLinetypeScale.
                    case "measure_distance":
                        value = drawing.MeasureDistance(jobject);
                        break;
                    case "measure_area":
                        value = drawing.MeasureArea(jobject);
                        break;
                    case "list_objects":
                        value = drawing.ListObjects(jobject);
                        break;
                    case "identify_point":
                        value = drawing.IdentifyPoint(jobject);
                        break;
                    case "set_ltscale":
                        value = drawing.SetLinetypeScale(jobject);
                        break;
                    // All three entity lookups share one EntityQueries instance.
                    case "scan_model_space":
                        value = entities.ScanModelSpace(jobject);
                        break;
                    case "get_object_geometry":
                        value = entities.GetObjectGeometry(jobject);
                        break;
                    case "find_entities":
                        value = entities.FindEntities(jobject);
                        break;
                    // The dim_ actions map to Add…Dimension methods, for example dim_linear calls
                    // AddLinearDimension.
                    case "add_text":
                        value = annotations.AddText(jobject);
                        break;
                    case "add_mtext":
                        value = annotations.AddMText(jobject);
                        break;
                    case "create_hatch":
                        value = annotations.CreateHatch(jobject);
                        break;
                    case "dim_linear":
                        value = annotations.AddLinearDimension(jobject);
                        break;
                    case "dim_aligned":
                        value = annotations.AddAlignedDimension(jobject);
                        break;
                    case "dim_radius":
                        value = annotations.AddRadiusDimension(jobject);
                        break;
                    case "dim_diameter":
                        value = annotations.AddDiameterDimension(jobject);
                        break;
                    case "add_leader":
                        value = annotations.AddLeader(jobject);
                        break;
                    case "align_text_to_curve":
                        value = annotations.AlignTextToCurve(jobject);
                        break;
                    case "analyze_layout_sample":
                        value = layoutSamples.AnalyzeLayoutSample(jobject);
                        break;
                    case "import_layout_sample":
                        value = layoutSamples.ImportLayoutSample(jobject);
                        break;
                    // list_alignments takes no request arguments, like list_layers, while
                    // draw_lane_polylines calls DrawLaneLayout.
                    case "list_alignments":
                        value = alignments.ListAlignments();
                        break;
                    case "draw_lane_polylines":
                        value = alignments.DrawLaneLayout(jobject);
                        break;
                    // draw_approach_lane_edges and draw_approach_leg both go to IntersectionDrawer
                    // but call different methods, DrawApproachLegHandler and DrawApproachLeg
                    // respectively.
                    case "find_alignment_intersection":
                        value = intersectionDrawer.FindAlignmentIntersection(jobject);
                        break;
                    case "draw_approach_lane_edges":
                        value = intersectionDrawer.DrawApproachLegHandler(jobject);
                        break;
                    case "draw_approach_leg":
                        value = intersectionDrawer.DrawApproachLeg(jobject);
                        break;
                    case "draw_tapered_leg":
                        value = intersectionDrawer.DrawTaperedLeg(jobject);
                        break;
                    case "draw_curb_return":
                        value = intersectionDrawer.DrawCurbReturn(jobject);
                        break;
                    case "draw_stop_line":
                        value = intersectionDrawer.DrawStopLine(jobject);
                        break;
                    case "draw_pedestrian_crossing":
                        value = intersectionDrawer.DrawPedestrianCrossing(jobject);
                        break;
                    case "analyze_lane_balance":
                        value = intersectionDrawer.AnalyzeLaneBalance(jobject);
                        break;
                    case "draw_channelizing_island":
                        value = intersectionDrawer.DrawChannelizingIsland(jobject);
                        break;
                    // These actions go to IntersectionDesigner, a separate handler from
                    // IntersectionDrawer above.
                    case "setup_intersection":
                        value = intersectionDesigner.SetupIntersection(jobject);
                        break;
                    case "define_approach":
                        value = intersectionDesigner.DefineApproach(jobject);
                        break;
                    case "draw_intersection":
                        value = intersectionDesigner.DrawIntersection(jobject);
                        break;
                    // Separate action name from draw_channelizing_island, which goes to
                    // IntersectionDrawer instead.
                    case "draw_channelizing_island_v2":
                        value = intersectionDesigner.DrawChannelizingIsland(jobject);
                        break;
                    case "fillet_corner":
                        value = intersectionDesigner.FilletCorner(jobject);
                        break;
                    // Both standards actions pass the full request; the handler methods are
                    // GetDesignStandards and AssessChannelizingIsland.
                    case "get_intersection_design_standards":
                        value = standards.GetDesignStandards(jobject);
                        break;
                    case "assess_channelizing_island_need":
                        value = standards.AssessChannelizingIsland(jobject);
                        break;
                    case "attach_xref":
                        value = xrefs.AttachXref(jobject);
                        break;
                    case "list_xrefs":
                        value = xrefs.ListXrefs(jobject);
                        break;
                    // Answers a ping only when the drafting domain is explicitly requested;
                    // CommandRouter sends domain-less pings and any ping to the automation loader.
                    case "ping":
                        // Built inline from fixed values; it reads nothing from the request and
                        // calls no handler, so every ping gets the same object.
                        value = new
                        {
                            success = true,
                            message = "ping",
                            plugin = "JalraRel_C3D",
                            version = "PELVOVEL_C3D",
                            customPrefix = "JalraRel-C3D"
                        };
                        break;
                    default:
                        // The exception carries both the action name and the domain "drafting",
                        // and the first catch below lets it through unchanged.
                        throw new UnknownActionException(text, "drafting");
                }
                // Every handler result, including the fixed ping object, goes through JsonArgs.Ok
                // the same way before it becomes the reply string.
                return JsonArgs.Ok(value);
            }
            catch (UnknownActionException)
            {
                // Rethrown before the general catch below, which would otherwise turn it into an
                // ordinary error reply.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception message is passed on; the exception type and stack trace are
                // not part of the reply.
                return JsonArgs.Error(ex.Message, null);
            }
        }

        /// <summary>
        /// Handler instances are created once per router and reused for every request.
        /// </summary>
        private readonly ShapeDrawer shapes = new ShapeDrawer();

        /// <summary>
        /// Serves move, copy, rotate, scale, mirror, offset, both array actions, stretch, erase and
        /// explode.
        /// </summary>
        private readonly EditOperations edits = new EditOperations();

        /// <summary>
        /// Serves trim, extend, fillet, chamfer, break, join, lengthen, pedit and match_properties.
        /// </summary>
        private readonly CadEditOperations cadEdits = new CadEditOperations();

        /// <summary>
        /// Serves the layer actions plus list_linetypes and set_linetype.
        /// </summary>
        private readonly LayerCommands layers = new LayerCommands();

        /// <summary>
        /// Serves measure_distance, measure_area, list_objects, identify_point and set_ltscale.
        /// </summary>
        private readonly DrawingCommands drawing = new DrawingCommands();

        /// <summary>
        /// Serves scan_model_space, get_object_geometry and find_entities.
        /// </summary>
        private readonly EntityQueries entities = new EntityQueries();

        /// <summary>
        /// Serves text, mtext, hatch, the four dimension actions, leaders and align_text_to_curve.
        /// </summary>
        private readonly AnnotationBuilder annotations = new AnnotationBuilder();

        /// <summary>
        /// Serves analyze_layout_sample and import_layout_sample.
        /// </summary>
        private readonly SampleLayoutTools layoutSamples = new SampleLayoutTools();

        /// <summary>
        /// Serves list_alignments and draw_lane_polylines.
        /// </summary>
        private readonly AlignmentCommands alignments = new AlignmentCommands();

        /// <summary>
        /// Serves the approach, taper, curb return, stop line, crossing, lane balance and
        /// draw_channelizing_island actions, plus find_alignment_intersection.
        /// </summary>
        private readonly IntersectionDrawer intersectionDrawer = new IntersectionDrawer();

        /// <summary>
        /// Serves setup_intersection, define_approach, draw_intersection,
        /// draw_channelizing_island_v2 and fillet_corner.
        /// </summary>
        private readonly IntersectionDesigner intersectionDesigner = new IntersectionDesigner();

        /// <summary>
        /// Serves get_intersection_design_standards and assess_channelizing_island_need.
        /// </summary>
        private readonly IntersectionStandards standards = new IntersectionStandards();

        /// <summary>
        /// Serves attach_xref and list_xrefs, both of which receive the parsed request.
        /// </summary>
        private readonly XrefCommands xrefs = new XrefCommands();
    }
}
