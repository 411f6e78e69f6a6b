/*
 * Routes a JSON request string to a handler chosen by its "domain" and "action" fields and returns
 * that handler's JSON string reply. HandleRequest parses the request and answers "ping" in any
 * domain itself. Otherwise it picks a handler through nested switches on domain and then action,
 * passing the parsed request object to the handlers that take parameters. An unmatched pair, or an
 * exception raised while parsing or handling, produces a failure object built by BuildError rather
 * than propagating to the caller.
 */
using System;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    internal static class NavisworksRequestRouter
    {
        public static string HandleRequest(string jsonRequest)
        {
            // These defaults are set before the try block so the catch can still name an action
            // when parsing fails; malformed JSON is reported with action "unknown" and an empty
            // domain.
            string action = "unknown";
            string domain = "";

            try
            {
                var request = JObject.Parse(jsonRequest);
                // A missing field makes the null-conditional yield null, which falls back to
                // "unknown"; a non-string token such as a number becomes its JSON text.
                action = (request["action"]?.ToString()) ?? "unknown";
                domain = (request["domain"]?.ToString()) ?? "";

                // Only ping is compared case-insensitively, and it is checked before the domain,
                // so a request like {"action":"PING"} with no domain still succeeds. Every other
                // action must match its case label exactly.
                if (string.Equals(action, "ping", StringComparison.OrdinalIgnoreCase))
                {
                    // The out variable exists only to satisfy TryGetActive; the document is
                    // discarded and only the boolean result is reported.
                    Document noOpDocument;
                    return JsonConvert.SerializeObject(new
                    {
                        success = true,
                        message = "JalraRel Navisworks Handler is loaded.",
                        documentOpen = DocumentAccess.TryGetActive(out noOpDocument)
                    });
                }

                // Domain matching is exact and case-sensitive, so an empty or unrecognized domain
                // skips every case and reaches the error reply.
                switch (domain)
                {
                    case "model":
                        switch (action)
                        {
                            case "get_document_info": return ModelTools.GetDocumentStatus();
                            case "get_selection": return ModelTools.GetSelectedItems();
                            // Handlers given the request read their own parameters from the whole
                            // parsed object, so parameter names are defined by each handler rather
                            // than here.
                            case "set_selection": return ModelTools.SetSelection(request);
                            case "clear_selection": return ModelTools.ClearSelection();
                            case "find_items": return ModelTools.FindItems(request);
                            // "search_items" also appears under the "search" domain, where it goes
                            // to a different handler, so the domain decides which search runs.
                            case "search_items": return ModelTools.SearchItems(request);
                            case "get_item_properties": return ModelTools.GetItemProperties(request);
                            case "list_property_categories": return ModelTools.GetItemDetails(request);
                            case "set_item_visibility": return ModelTools.HideItems(request);
                            case "isolate_items": return ModelTools.IsolateItems(request);
                            case "show_all": return ModelTools.ShowAllItems();
                            case "fit_to_selection": return ModelTools.FocusSelection();
                            case "list_models": return ModelTools.ListModels();
                            case "override_color": return ModelTools.OverrideItemColor(request);
                            case "reset_appearance": return ModelTools.ResetItemColors();
                            case "publish_nwd": return ModelTools.SaveCoordinationModel(request);
                        }
                        // When the inner switch finds no action, this break leaves the domain
                        // switch, and control reaches the unknown-action error below.
                        break;

                    case "correlation":
                        switch (action)
                        {
                            case "get_item_source": return ItemJsonSerializer.SerializeItemDetails(request);
                            case "get_item_correlation_keys": return ItemJsonSerializer.SerializeItemWithCorrelation(request);
                            case "get_clash_details": return ItemJsonSerializer.SerializeClashResult(request);
                            case "switchback": return SwitchBackTools.ExecuteSwitchBack(request);
                        }
                        break;

                    case "viewpoint":
                        switch (action)
                        {
                            case "list_viewpoints": return ViewpointTools.ListViewpoints();
                            case "goto_viewpoint": return ViewpointTools.GoToViewpoint(request);
                            case "create_viewpoint": return ViewpointTools.SaveViewpoint(request);
                            case "get_current_view": return ViewpointTools.GetCurrentViewpoint();
                        }
                        break;

                    case "clash":
                        switch (action)
                        {
                            case "list_clash_tests": return ClashToolkit.GetClashTestsSummary();
                            case "list_clashes": return ClashToolkit.GetClashResults(request);
                            case "run_clash_test": return ClashToolkit.RunClashTest(request);
                            case "set_clash_status": return ClashToolkit.SetClashStatus(request);
                            case "isolate_clash": return ClashToolkit.IsolateClashItems(request);
                            // Not every clash action goes to ClashToolkit: highlight and goto use
                            // SpatialTools, and snapshots use ViewSnapshotTools.
                            case "highlight_clash": return SpatialTools.SelectClashItems(request);
                            case "goto_clash": return SpatialTools.ZoomToClash(request);
                            case "create_clash_test": return ClashToolkit.CreateClashTest(request);
                            case "add_comment": return ClashToolkit.AddClashComment(request);
                            case "reverify": return ClashToolkit.VerifyClashFix(request);
                            case "capture_snapshot": return ViewSnapshotTools.CaptureViewSnapshot(request);
                        }
                        break;

                    case "geometry":
                        switch (action)
                        {
                            case "get_item_bounds": return SpatialTools.GetItemInfo(request);
                        }
                        break;

                    case "clearance":
                        switch (action)
                        {
                            case "get_clash_geometry": return SpatialTools.GetClashResultInfo(request);
                            case "analyze_lower_item": return SpatialTools.GetDropScreening(request);
                            case "scan_clearance_below": return SpatialTools.GetPositionScreening(request);
                            case "check_move": return SpatialTools.GetOffsetScreening(request);
                            case "preview_move": return TransformOverrides.SetPreviewOffset(request);
                            case "reset_transform": return TransformOverrides.ResetTransform(request);
                        }
                        break;

                    case "search":
                        switch (action)
                        {
                            case "search_items": return SelectionSetHandlers.FindModelItems(request);
                            case "list_selection_sets": return SelectionSetHandlers.ListSelectionSets();
                            case "select_set": return SelectionSetHandlers.ApplySelectionSet(request);
                            case "create_selection_set": return SelectionSetHandlers.SaveSelectionSet(request);
                        }
                        break;

                    case "timeliner":
                        switch (action)
                        {
                            case "list_tasks": return TaskTreeExport.ExportTasksJson();
                        }
                        break;
                }

                // For example, domain "model" with action "foo" yields the error "Unknown action
                // 'foo' in domain 'model'".
                return BuildError(action, "Unknown action '" + action + "' in domain '" + domain + "'");
            }
            catch (Exception exceptionValue)
            {
                // Only the exception message reaches the caller; its type and stack trace are
                // dropped. The action captured before the failure is still included.
                return BuildError(action, exceptionValue.Message);
            }
        }

        /// <summary>
        /// Gives every failure the same shape, with success false, the requested action and the
        /// error text, so callers can test success first whichever path failed.
        /// </summary>
        private static string BuildError(string action, string message)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                action = action,
                error = message
            });
        }
    }
}
