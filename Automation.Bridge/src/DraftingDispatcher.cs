/*
 * Maps the action name of a drafting request to one method on a set of command objects and returns
 * that method's result serialized as JSON. Each command object is created once per dispatcher and
 * serves every later request. Every case hands the whole parsed request object to its method,
 * except the three list calls whose methods take no arguments. A failure inside a command becomes
 * a JSON error reply. An action missing from the switch is thrown as UnknownActionException, so
 * the caller can try another handler.
 */
#nullable enable
using System;
using Newtonsoft.Json.Linq;

namespace Automation.Bridge {
    public sealed class DraftingDispatcher {
        /// <summary>
        /// Command objects are created when the dispatcher is constructed and shared by all
        /// requests it executes. ActionRouter holds a single DraftingDispatcher, so they last as
        /// long as the router.
        /// </summary>
        private readonly DrawingCommands drawingCommands = new DrawingCommands();
        private readonly EditCommands editCommands = new EditCommands();
        private readonly ModifyCommands modifyCommands = new ModifyCommands();
        private readonly LayerCommands layerCommands = new LayerCommands();
        private readonly MeasureCommands measureCommands = new MeasureCommands();
        private readonly QueryCommands queryCommands = new QueryCommands();
        private readonly TextCommands textCommands = new TextCommands();
        private readonly LayoutSampleCommands layoutSampleCommands = new LayoutSampleCommands();
        private readonly AlignmentCommands alignmentCommands = new AlignmentCommands();
        private readonly IntersectionCommands intersectionCommands = new IntersectionCommands();
        private readonly IntersectionDesignCommands intersectionDesignCommands = new IntersectionDesignCommands();
        /// <summary>
        /// IntersectionDesigner answers only the design-standards and island-need actions; the
        /// other intersection-design actions go to intersectionDesignCommands.
        /// </summary>
        private readonly IntersectionDesigner intersectionDesigner = new IntersectionDesigner();
        private readonly XrefCommands xrefCommands = new XrefCommands();
        /// <summary>
        /// Receives the raw request text, because Route forwards the string rather than its parsed
        /// object, so the JSON is parsed a second time here.
        /// </summary>
        public string Execute(string request) {
            string result;
            try {
                // Invalid JSON throws here and is turned into an error reply by the general catch
                // at the end.
                JObject jobject = JObject.Parse(request);
                string action = JsonArgs.GetString(jobject, "action");
                // A null, empty or blank action gives the missing-action error reply rather than
                // the unknown-action exception, so ActionRouter does not fall back for it.
                if (string.IsNullOrWhiteSpace(action)) {
                    result = JsonArgs.Error("Missing 'action' field", null);
                } else {
                    // Matching is exact and case-sensitive: "Draw_Line" finds no case, reaches the
                    // default branch and goes back to ActionRouter as unknown.
                    switch (action) {
                        // Drawing actions pass the full request, which still holds action and
                        // domain, to DrawingCommands, and that object reads whatever fields it
                        // needs. JsonArgs.Serialize turns the returned object into the reply
                        // unchanged.
                        case "draw_line": {
                            result = JsonArgs.Serialize(drawingCommands.DrawLine(jobject));
                            break;
                        }
                        case "draw_polyline": {
                            result = JsonArgs.Serialize(drawingCommands.DrawPolyline(jobject));
                            break;
                        }
                        case "draw_circle": {
                            result = JsonArgs.Serialize(drawingCommands.DrawCircle(jobject));
                            break;
                        }
                        case "draw_arc": {
                            result = JsonArgs.Serialize(drawingCommands.DrawArc(jobject));
                            break;
                        }
                        case "draw_rectangle": {
                            result = JsonArgs.Serialize(drawingCommands.DrawRectangle(jobject));
                            break;
                        }
                        case "draw_ellipse": {
                            result = JsonArgs.Serialize(drawingCommands.DrawEllipse(jobject));
                            break;
                        }
                        case "draw_spline": {
                            result = JsonArgs.Serialize(drawingCommands.DrawSpline(jobject));
                            break;
                        }
                        case "draw_xline": {
                            result = JsonArgs.Serialize(drawingCommands.DrawXline(jobject));
                            break;
                        }
                        case "draw_point": {
                            result = JsonArgs.Serialize(drawingCommands.DrawPoint(jobject));
                            break;
                        }
                        // Edit actions go to EditCommands with the full request. Any exception it
                        // throws, including one for bad arguments, is caught below and returned as
                        // an error reply.
                        case "move": {
                            result = JsonArgs.Serialize(editCommands.Move(jobject));
                            break;
                        }
                        case "copy": {
                            result = JsonArgs.Serialize(editCommands.Copy(jobject));
                            break;
                        }
                        case "rotate": {
                            result = JsonArgs.Serialize(editCommands.Rotate(jobject));
                            break;
                        }
                        case "scale": {
                            result = JsonArgs.Serialize(editCommands.Scale(jobject));
                            break;
                        }
                        case "mirror": {
                            result = JsonArgs.Serialize(editCommands.Mirror(jobject));
                            break;
                        }
                        case "offset": {
                            result = JsonArgs.Serialize(editCommands.Offset(jobject));
                            break;
                        }
                        case "array_rect": {
                            result = JsonArgs.Serialize(editCommands.ArrayRect(jobject));
                            break;
                        }
                        case "array_polar": {
                            result = JsonArgs.Serialize(editCommands.ArrayPolar(jobject));
                            break;
                        }
                        case "stretch": {
                            result = JsonArgs.Serialize(editCommands.Stretch(jobject));
                            break;
                        }
                        case "erase": {
                            result = JsonArgs.Serialize(editCommands.Erase(jobject));
                            break;
                        }
                        case "explode": {
                            result = JsonArgs.Serialize(editCommands.Explode(jobject));
                            break;
                        }
                        // Modify actions go to ModifyCommands. "fillet" lands here, while
                        // "fillet_corner" further down goes to IntersectionDesignCommands; the two
                        // names are separate cases.
                        case "trim": {
                            result = JsonArgs.Serialize(modifyCommands.Trim(jobject));
                            break;
                        }
                        case "extend": {
                            result = JsonArgs.Serialize(modifyCommands.Extend(jobject));
                            break;
                        }
                        case "fillet": {
                            result = JsonArgs.Serialize(modifyCommands.Fillet(jobject));
                            break;
                        }
                        case "chamfer": {
                            result = JsonArgs.Serialize(modifyCommands.Chamfer(jobject));
                            break;
                        }
                        case "break": {
                            result = JsonArgs.Serialize(modifyCommands.Break(jobject));
                            break;
                        }
                        case "join": {
                            result = JsonArgs.Serialize(modifyCommands.Join(jobject));
                            break;
                        }
                        case "lengthen": {
                            result = JsonArgs.Serialize(modifyCommands.Lengthen(jobject));
                            break;
                        }
                        case "pedit": {
                            result = JsonArgs.Serialize(modifyCommands.Pedit(jobject));
                            break;
                        }
                        case "match_properties": {
                            result = JsonArgs.Serialize(modifyCommands.MatchProperties(jobject));
                            break;
                        }
                        // Layer and linetype actions. list_layers and list_linetypes call methods
                        // that take no arguments, so any extra fields in the request are ignored
                        // for them.
                        case "list_layers": {
                            result = JsonArgs.Serialize(layerCommands.ListLayers());
                            break;
                        }
                        case "create_layer": {
                            result = JsonArgs.Serialize(layerCommands.CreateLayer(jobject));
                            break;
                        }
                        case "set_current_layer": {
                            result = JsonArgs.Serialize(layerCommands.SetCurrentLayer(jobject));
                            break;
                        }
                        case "set_layer_on_off": {
                            result = JsonArgs.Serialize(layerCommands.SetLayerOnOff(jobject));
                            break;
                        }
                        case "freeze_layer": {
                            result = JsonArgs.Serialize(layerCommands.FreezeLayer(jobject));
                            break;
                        }
                        case "lock_layer": {
                            result = JsonArgs.Serialize(layerCommands.LockLayer(jobject));
                            break;
                        }
                        case "list_linetypes": {
                            result = JsonArgs.Serialize(layerCommands.ListLinetypes());
                            break;
                        }
                        case "set_linetype": {
                            result = JsonArgs.Serialize(layerCommands.SetLinetype(jobject));
                            break;
                        }
                        // MeasureCommands serves list_objects, identify_point and set_ltscale as
                        // well as the two measuring actions.
                        case "measure_distance": {
                            result = JsonArgs.Serialize(measureCommands.MeasureDistance(jobject));
                            break;
                        }
                        case "measure_area": {
                            result = JsonArgs.Serialize(measureCommands.MeasureArea(jobject));
                            break;
                        }
                        case "list_objects": {
                            result = JsonArgs.Serialize(measureCommands.ListObjects(jobject));
                            break;
                        }
                        case "identify_point": {
                            result = JsonArgs.Serialize(measureCommands.IdentifyPoint(jobject));
                            break;
                        }
                        case "set_ltscale": {
                            result = JsonArgs.Serialize(measureCommands.SetLtScale(jobject));
                            break;
                        }
                        // Query actions go to QueryCommands with the full request.
                        case "scan_model_space": {
                            result = JsonArgs.Serialize(queryCommands.ScanModelSpace(jobject));
                            break;
                        }
                        case "get_object_geometry": {
                            result = JsonArgs.Serialize(queryCommands.GetObjectGeometry(jobject));
                            break;
                        }
                        case "find_entities": {
                            result = JsonArgs.Serialize(queryCommands.FindEntities(jobject));
                            break;
                        }
                        // TextCommands serves the text, hatch, dimension, leader and text-on-curve
                        // actions alike.
                        case "add_text": {
                            result = JsonArgs.Serialize(textCommands.AddText(jobject));
                            break;
                        }
                        case "add_mtext": {
                            result = JsonArgs.Serialize(textCommands.AddMText(jobject));
                            break;
                        }
                        case "create_hatch": {
                            result = JsonArgs.Serialize(textCommands.CreateHatch(jobject));
                            break;
                        }
                        case "dim_linear": {
                            result = JsonArgs.Serialize(textCommands.DimLinear(jobject));
                            break;
                        }
                        case "dim_aligned": {
                            result = JsonArgs.Serialize(textCommands.DimAligned(jobject));
                            break;
                        }
                        case "dim_radius": {
                            result = JsonArgs.Serialize(textCommands.DimRadius(jobject));
                            break;
                        }
                        case "dim_diameter": {
                            result = JsonArgs.Serialize(textCommands.DimDiameter(jobject));
                            break;
                        }
                        case "add_leader": {
                            result = JsonArgs.Serialize(textCommands.AddLeader(jobject));
                            break;
                        }
                        case "align_text_to_curve": {
                            result = JsonArgs.Serialize(textCommands.AlignTextToCurve(jobject));
                            break;
                        }
                        // Both the analysis and the import of a layout sample go to
                        // LayoutSampleCommands.
                        case "analyze_layout_sample": {
                            result = JsonArgs.Serialize(layoutSampleCommands.AnalyzeLayoutSample(jobject));
                            break;
                        }
                        case "import_layout_sample": {
                            result = JsonArgs.Serialize(layoutSampleCommands.ImportLayoutSample(jobject));
                            break;
                        }
                        // list_alignments takes no arguments; draw_lane_polylines gets the full
                        // request.
                        case "list_alignments": {
                            result = JsonArgs.Serialize(alignmentCommands.ListAlignments());
                            break;
                        }
                        case "draw_lane_polylines": {
                            result = JsonArgs.Serialize(alignmentCommands.DrawLanePolylines(jobject));
                            break;
                        }
                        // IntersectionCommands handles the approach, curb return, stop line,
                        // crossing, lane balance and first island actions; the island action
                        // ending in "_v2" goes to a different object below.
                        case "find_alignment_intersection": {
                            result = JsonArgs.Serialize(intersectionCommands.FindAlignmentIntersection(jobject));
                            break;
                        }
                        case "draw_approach_lane_edges": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawApproachLaneEdges(jobject));
                            break;
                        }
                        case "draw_approach_leg": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawApproachLeg(jobject));
                            break;
                        }
                        case "draw_tapered_leg": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawTaperedLeg(jobject));
                            break;
                        }
                        case "draw_curb_return": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawCurbReturn(jobject));
                            break;
                        }
                        case "draw_stop_line": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawStopLine(jobject));
                            break;
                        }
                        case "draw_pedestrian_crossing": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawPedestrianCrossing(jobject));
                            break;
                        }
                        case "analyze_lane_balance": {
                            result = JsonArgs.Serialize(intersectionCommands.AnalyzeLaneBalance(jobject));
                            break;
                        }
                        case "draw_channelizing_island": {
                            result = JsonArgs.Serialize(intersectionCommands.DrawChannelizingIsland(jobject));
                            break;
                        }
                        // Intersection design actions go to IntersectionDesignCommands. No name
                        // here repeats one of the cases above, because C# rejects duplicate case
                        // labels in a switch.
                        case "setup_intersection": {
                            result = JsonArgs.Serialize(intersectionDesignCommands.SetupIntersection(jobject));
                            break;
                        }
                        case "define_approach": {
                            result = JsonArgs.Serialize(intersectionDesignCommands.DefineApproach(jobject));
                            break;
                        }
                        case "draw_intersection": {
                            result = JsonArgs.Serialize(intersectionDesignCommands.DrawIntersection(jobject));
                            break;
                        }
                        case "draw_channelizing_island_v2": {
                            result = JsonArgs.Serialize(intersectionDesignCommands.DrawChannelizingIslandV2(jobject));
                            break;
                        }
                        case "fillet_corner": {
                            result = JsonArgs.Serialize(intersectionDesignCommands.FilletCorner(jobject));
                            break;
                        }
                        // These two actions call methods named differently from the actions:
                        // GetDesignStandards and AssessChannelizingIsland.
                        case "get_intersection_design_standards": {
                            result = JsonArgs.Serialize(intersectionDesigner.GetDesignStandards(jobject));
                            break;
                        }
                        case "assess_channelizing_island_need": {
                            result = JsonArgs.Serialize(intersectionDesigner.AssessChannelizingIsland(jobject));
                            break;
                        }
                        // Xref actions go to XrefCommands; unlike the other list actions,
                        // list_xrefs receives the request.
                        case "attach_xref": {
                            result = JsonArgs.Serialize(xrefCommands.AttachXref(jobject));
                            break;
                        }
                        case "list_xrefs": {
                            result = JsonArgs.Serialize(xrefCommands.ListXrefs(jobject));
                            break;
                        }
                        // Answers with fixed values and touches no drawing. Route in ActionRouter
                        // sends every ping to AutomationLoader before it looks up a domain, so
                        // Route never reaches this case.
                        case "ping": {
                            result = JsonArgs.Serialize(new {
                                Pong = true,
                                Action = "ping",
                                Domain = "JalraRel_C3D",
                                Version = "PELVOVEL_C3D",
                                Company = "JalraRel-C3D"
                            });
                            break;
                        }
                        default: {
                            // An unmatched action leaves as an exception carrying the action and
                            // the domain name "drafting" instead of an error reply, so
                            // ActionRouter can hand the request to the automation loader.
                            throw new UnknownActionException(action, "drafting");
                        }
                    }
                }
            } catch (UnknownActionException) {
                // Rethrown so that the general clause below cannot turn it into an ordinary error
                // reply; otherwise the fallback in ActionRouter would never run.
                throw;
            } catch (Exception ex) {
                // Every other exception, from parsing or from a command, becomes an error reply
                // whose text is the exception message.
                result = JsonArgs.Error(ex.Message, null);
            }
            return result;
        }
    }
}
