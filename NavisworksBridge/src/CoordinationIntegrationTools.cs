/*
 * Serves two bridge commands that take a JSON parameter object and return a JSON string: one saves
 * a PNG of the active Navisworks 3D view, and one selects a single model item and runs the native
 * SwitchBack command on it. The snapshot path can first call SpatialTools.ZoomToClash to navigate
 * to a clash result. It then clamps the image size, resolves an output path, renders and saves the
 * bitmap, and checks that the file exists. The SwitchBack path turns an instanceId, or a clash
 * GUID plus side, into a ModelItem. It gathers identification data, replaces the current selection
 * with that one item, runs the trackback command while capturing messages, and reports the
 * outcome. Every failure is returned as JSON with success false rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NavisworksBridge
{
    /// <summary>
    /// Renders the active view to a PNG file, optionally after navigating to a clash. Every exit
    /// returns a JSON string: either the success payload or an error object.
    /// </summary>
    internal static class ViewSnapshotTools
    {
        /// <summary>
        /// Bounds applied by RequestedDimension to both width and height, whether the size was
        /// requested or taken from the view.
        /// </summary>
        private const int MinDimension = 64;
        private const int MaxDimension = 4096;
        /// <summary>
        /// Echoed back in the success payload as "implementation" so callers can see which
        /// rendering call produced the image.
        /// </summary>
        private const string ImplementationName = "Document.ActiveView.GenerateImage(ImageGenerationStyle.ScenePlusOverlay)";

        public static string CaptureViewSnapshot(JObject p)
        {
            // A blank or whitespace clashGuid means no navigation, and the value is reset to null
            // so the payload reports no clash.
            string clashGuid = p["clashGuid"]?.ToString();
            bool openedClash = false;
            if (!string.IsNullOrWhiteSpace(clashGuid))
            {
                // The whole parameter object is forwarded. If navigation fails, the result is
                // returned unchanged, so callers get ZoomToClash's JSON shape rather than
                // NativeError's.
                string clashResult = SpatialTools.ZoomToClash(p);
                JObject clashProbe = JObject.Parse(clashResult);
                JToken successToken = clashProbe["ok"];
                // A missing "ok" key counts as failure.
                bool clashSucceeded = successToken != null && successToken.Value<bool>();
                if (!clashSucceeded)
                    return clashResult;
                openedClash = true;
                // The GUID reported back is the one ZoomToClash returned, when it returned one;
                // otherwise the caller's string is kept.
                clashGuid = clashProbe["clashGuid"]?.ToString() ?? clashGuid;
            }
            else
            {
                clashGuid = null;
            }

            Document doc = DocumentAccess.Active();
            View view = doc.ActiveView;

            if (view == null)
                return NativeError("Document.ActiveView is not available.");

            // Requested size wins, then the live view size, then 1920x1080, always clamped to
            // 64..4096.
            int width = RequestedDimension(p, "width", view.Width, 1920);
            int height = RequestedDimension(p, "height", view.Height, 1080);

            // Asks for a full redraw only after a clash navigation, so the view can reflect the
            // camera move before the image is generated.
            if (openedClash)
                view.RequestDelayedRedraw(ViewRedrawRequests.All);

            string outputPath;
            try
            {
                // Path resolution can throw on malformed paths. It is caught separately so the
                // error names outputPath rather than the renderer.
                outputPath = ResolveSnapshotOutputPath(p["outputPath"]?.ToString());
            }
            catch (Exception ex)
            {
                return NativeError("Could not resolve outputPath: " + ex.Message);
            }

            try
            {
                using (Bitmap image = view.GenerateImage(ImageGenerationStyle.ScenePlusOverlay, width, height, false))
                {
                    if (image == null)
                        return NativeError("GenerateImage returned null.");
                    if (image.Width <= 0 || image.Height <= 0)
                        return NativeError("GenerateImage produced an empty bitmap (" + image.Width + "x" + image.Height + ").");

                    // Path.GetDirectoryName returns null for a root path, so "." stands in to keep
                    // CreateDirectory from receiving null.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
                    image.Save(outputPath, ImageFormat.Png);

                    // The payload reports the bitmap's actual size, which replaces the clamped
                    // request.
                    width = image.Width;
                    height = image.Height;
                }
            }
            catch (Exception ex)
            {
                return NativeError("GenerateImage failed: " + ex.Message);
            }

            // A final check after Save, so a missing or zero-length file is reported as an error
            // instead of success.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                return NativeError("PNG was not written or is empty.");

            return JsonConvert.SerializeObject(new
            {
                success = true,
                filePath = outputPath,
                width = width,
                height = height,
                clashGuid = clashGuid,
                openedClash = openedClash,
                implementation = ImplementationName,
                note = openedClash
                    ? "Captured clash-focused 3D view (goto only; no isolate)."
                    : "Captured current 3D view."
            });
        }

        /// <summary>
        /// Numeric tokens are read directly, and other tokens are parsed from their text, where an
        /// unparsable string leaves 0. Example: width "10000" gives 4096; width absent with
        /// view.Width 800 gives 800; width "32" gives 64; absent with a zero-width view gives 1920.
        /// </summary>
        private static int RequestedDimension(JObject p, string key, int current, int fallback)
        {
            int requested = 0;
            JToken token = p[key];
            if (token != null && token.Type != JTokenType.Null)
            {
                if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                    requested = token.Value<int>();
                else
                    int.TryParse(token.ToString(), out requested);
            }
            int value = requested > 0 ? requested : current > 0 ? current : fallback;
            return Math.Max(MinDimension, Math.Min(MaxDimension, value));
        }

        /// <summary>
        /// A caller path is trimmed and made absolute without creating its folder, which happens
        /// later before saving. With no path, a file under LocalApplicationData\JalraRel\snapshots
        /// is named from the UTC time and eight hex characters of a new GUID, so two captures in
        /// the same second still get distinct names.
        /// </summary>
        private static string ResolveSnapshotOutputPath(string requested)
        {
            if (!string.IsNullOrWhiteSpace(requested))
                return Path.GetFullPath(requested.Trim());

            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraRel",
                "snapshots");
            Directory.CreateDirectory(folder);

            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            string suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            return Path.Combine(folder, "navisworks-" + stamp + "-" + suffix + ".png");
        }

        /// <summary>
        /// Shared failure shape for the snapshot command: success false plus a message.
        /// </summary>
        private static string NativeError(string message)
        {
            return JsonConvert.SerializeObject(new { success = false, error = message });
        }
    }

    /// <summary>
    /// Runs Navisworks' native SwitchBack (object-model trackback) on one item chosen by instance
    /// id or clash side, and reports what happened as JSON.
    /// </summary>
    internal static class SwitchBackTools
    {
        /// <summary>
        /// Command id passed both to the command runner and to DescribeSwitchBack, so the payload
        /// describes the same command that was run.
        /// </summary>
        private const string OmTrackbackCommandId = "RoamerGUI_OM_TRACKBACK";

        public static string ExecuteSwitchBack(JObject p)
        {
            Document doc = DocumentAccess.Active();
            ItemLookupState lookup;
            ModelItem item = ResolveSwitchbackItem(doc, p, out lookup);
            if (item == null)
                return SwitchbackError(lookup.ErrorMessage ?? "Provide instanceId or clashGuid. When clashGuid is used, side defaults to 1 (first clash item / CompositeItem1).");

            string application = NormalizeApplicationHint(p["application"]?.ToString());
            if (application == null)
                return SwitchbackError("application must be auto, revit, civil3d, or autocad.");

            // Item facts are gathered before the selection changes; they only feed the payload and
            // notes, not the command itself.
            string inferred = InferAuthoringApplication(doc, item);
            Dictionary<string, object> keys = ItemJsonSerializer.GetItemKeys(item);
            string autocadHandle = ExtractAutocadHandle(item);
            bool hasIds = HasElementOrUniqueId(keys, autocadHandle);
            object itemInfo = SpatialTools.ToItemInfo(doc, item);
            // Counted before CopyFrom replaces the selection, so it reports what the user had
            // selected beforehand.
            int selectedBefore = doc.CurrentSelection.SelectedItems.Count;

            ModelItemCollection selection = new ModelItemCollection { item };
            // The trackback command acts on the current selection, so the selection must hold
            // exactly this item before the command runs.
            doc.CurrentSelection.CopyFrom(selection);

            string innerError = null;
            // The lambda records a launch failure in innerError, which is checked once
            // RunWithMessages returns. The messages captured during the run become the "events"
            // array in both payloads.
            List<NativeSwitchBack.MessageRecord> results = NativeSwitchBack.RunWithMessages(() =>
            {
                string error;
                if (!NativeSwitchBack.TryExecuteCommand(OmTrackbackCommandId, out error))
                    innerError = error;
            });
            List<object> eventRows = results.Select(r => r.ToPayload()).ToList();

            // A command that could not be launched yields invoked false, and the note depends on
            // whether native SwitchBack is available at all.
            if (innerError != null)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    toolId = "switchback",
                    invoked = false,
                    switchBackAvailable = NativeSwitchBack.IsAvailable,
                    targetApplication = application,
                    inferredApplication = inferred,
                    applicationHint = inferred,
                    item = itemInfo,
                    clashGuid = lookup.ClashGuid,
                    side = lookup.ClashSide,
                    hasAuthoringIds = hasIds,
                    autocadHandle = autocadHandle,
                    itemSelected = true,
                    selectedBefore = selectedBefore,
                    trackback = BuildOmTrackbackPayload(),
                    error = innerError,
                    events = eventRows,
                    note = NativeSwitchBack.IsAvailable
                        ? NativeFailureNote(inferred, hasIds)
                        : NativeSwitchBack.UnavailableMessage + " Use navisworks.correlation.relate_item to reach the element in Civil 3D or Revit instead."
                });
            }

            // A command that did launch still counts as failed if any captured message is an
            // error.
            bool hasErrors = results.Any(r => r.IsError);
            string warning = null;
            // The hint never changes what runs. It only produces a warning, and only when it is
            // explicit, differs from the inferred app, and the inferred app is known. Example:
            // hint "revit" with an inferred "autocad" gives a warning.
            if (application != "auto" && !string.Equals(application, inferred, StringComparison.OrdinalIgnoreCase) && inferred != "unknown")
                warning = "application hint '" + application + "' does not match the item's inferred source '" + inferred + "'. Native SwitchBack has no app-target parameter; it follows the selected item's source file.";

            // The first error message is reported, falling back to its ExtendedMessage when
            // Message is null.
            string firstError = hasErrors
                ? results.First(r => r.IsError).Message ?? results.First(r => r.IsError).ExtendedMessage
                : null;

            return JsonConvert.SerializeObject(new
            {
                success = !hasErrors,
                toolId = "switchback",
                invoked = true,
                targetApplication = application,
                inferredApplication = inferred,
                applicationHint = inferred,
                item = itemInfo,
                clashGuid = lookup.ClashGuid,
                side = lookup.ClashSide,
                hasAuthoringIds = hasIds,
                autocadHandle = autocadHandle,
                itemSelected = true,
                selectedBefore = selectedBefore,
                warning = warning,
                trackback = BuildOmTrackbackPayload(),
                events = eventRows,
                error = firstError,
                note = hasErrors ? NativeFailureNote(inferred, hasIds) : SwitchbackNote(inferred, hasIds)
            });
        }

        /// <summary>
        /// An instanceId takes precedence and the clash fields are ignored. Otherwise a clash GUID
        /// and side (default 1) choose CompositeItem1 or CompositeItem2. Each null return sets an
        /// error message. ClashGuid and ClashSide are filled only on the clash path, so they
        /// serialize as null for instanceId lookups.
        /// </summary>
        private static ModelItem ResolveSwitchbackItem(Document doc, JObject p, out ItemLookupState lookup)
        {
            lookup = new ItemLookupState();
            string instanceId = p["instanceId"]?.ToString();
            if (!string.IsNullOrWhiteSpace(instanceId))
            {
                ModelItem found = ModelItemLookup.FindItemById(doc, instanceId);
                if (found == null)
                    lookup.ErrorMessage = "Item not found for instanceId '" + instanceId + "'.";
                return found;
            }

            string clashGuid = p["clashGuid"]?.ToString();
            if (string.IsNullOrWhiteSpace(clashGuid))
            {
                lookup.ErrorMessage = "Provide instanceId or clashGuid. When clashGuid is used, side defaults to 1 (first clash item / CompositeItem1).";
                return null;
            }

            ClashResult result;
            if (!TryResolveClashResult(doc, clashGuid, out result))
            {
                lookup.ErrorMessage = "Clash result not found for clashGuid '" + clashGuid + "'.";
                return null;
            }

            // Any side other than 1 or 2 is rejected before an item is chosen.
            int side = p["side"] != null ? p["side"].Value<int>() : 1;
            if (side != 1 && side != 2)
            {
                lookup.ErrorMessage = "side must be 1 or 2 (default 1 = first clash item).";
                return null;
            }
            lookup.ClashGuid = result.Guid.ToString();
            lookup.ClashSide = side;
            ModelItem item = side == 1 ? result.CompositeItem1 : result.CompositeItem2;
            if (item == null)
                lookup.ErrorMessage = string.Format("Clash {0} has no item on side {1}.", lookup.ClashGuid, side);
            return item;
        }

        /// <summary>
        /// Scans every test and its results, comparing GUID strings case-insensitively, and returns
        /// the first match. Children that are not ClashResult are skipped.
        /// </summary>
        private static bool TryResolveClashResult(Document doc, string clashGuid, out ClashResult result)
        {
            result = null;
            ClashTestsData data = doc.GetClash().TestsData;
            foreach (SavedItem test in data.Tests)
            {
                foreach (SavedItem child in ClashToolkit.ResultsOf((ClashTest)test))
                {
                    ClashResult clashResult = child as ClashResult;
                    if (clashResult == null) continue;
                    if (clashResult.Guid.ToString().Equals(clashGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        result = clashResult;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The item's recorded source type is used first. Otherwise a substring test on the owning
        /// model's file name decides, with Revit checked first. Example: "Site_C3D.dwg" gives
        /// "autocad" (never "civil3d" on this path), "revit_export.dwg" gives "revit", and no owner
        /// gives "unknown".
        /// </summary>
        private static string InferAuthoringApplication(Document doc, ModelItem item)
        {
            string sourceApp = ItemJsonSerializer.GetSourceType(item);
            if (sourceApp == "civil3d") return "civil3d";
            if (sourceApp == "revit") return "revit";
            if (sourceApp == "autocad_generic") return "autocad";
            var owner = ModelItemLookup.FindOwningModel(doc, item);
            string fileName = (owner != null ? owner.FileName : "");
            string lower = (fileName == null ? "" : fileName.ToLowerInvariant());
            if (lower.Contains(".rvt") || lower.Contains("revit")) return "revit";
            if (lower.Contains(".dwg") || lower.Contains("civil") || lower.Contains("c3d")) return "autocad";
            return "unknown";
        }

        /// <summary>
        /// Blank input means "auto", and any value outside the four accepted names returns null,
        /// which the caller turns into an error. Example: " Revit " becomes "revit".
        /// </summary>
        private static string NormalizeApplicationHint(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested))
                return "auto";
            string normalized = requested.Trim().ToLowerInvariant();
            if (normalized != "auto" && normalized != "revit" && normalized != "civil3d" && normalized != "autocad")
                return null;
            return normalized;
        }

        /// <summary>
        /// An AutoCAD handle counts on its own. elementId and uniqueId count only when stored as
        /// non-blank strings, so a value of another type is not counted.
        /// </summary>
        private static bool HasElementOrUniqueId(Dictionary<string, object> keys, string autocadHandle)
        {
            if (!string.IsNullOrWhiteSpace(autocadHandle))
                return true;
            string elementId;
            if (keys.TryGetValue("elementId", out object value))
            {
                elementId = value as string;
                if (elementId != null && !string.IsNullOrWhiteSpace(elementId))
                    return true;
            }
            if (keys.TryGetValue("uniqueId", out object uniqueIdValue))
            {
                string id = uniqueIdValue as string;
                if (id != null && !string.IsNullOrWhiteSpace(id))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-blank property whose display name contains "Handle" in any case,
        /// in category and property order. The display-string form is preferred, with ToString as
        /// the fallback.
        /// </summary>
        private static string ExtractAutocadHandle(ModelItem item)
        {
            IEnumerable<PropertyCategory> categories = item.PropertyCategories;
            foreach (PropertyCategory category in categories)
            foreach (DataProperty prop in category.Properties)
            {
                string name = prop.DisplayName ?? "";
                if (name.IndexOf("Handle", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                string value = prop.Value.IsDisplayString ? prop.Value.ToDisplayString() : prop.Value.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return null;
        }

        /// <summary>
        /// Built separately for each payload, so both the success and failure responses describe
        /// the trackback command.
        /// </summary>
        private static object BuildOmTrackbackPayload()
        {
            return NativeSwitchBack.DescribeSwitchBack(OmTrackbackCommandId);
        }

        private static string SwitchbackNote(string inferred, bool hasIds)
        {
            // "unknown" is replaced by a generic phrase so the note does not name an unknown app.
            string app = inferred == "unknown" ? "the item's authoring application" : inferred;
            string idPart = hasIds
                ? "Item has an Element Id / Unique Id / entity handle that SwitchBack typically needs."
                : "Item has no Element Id, Unique Id, or AutoCAD handle — native SwitchBack may fail or ask you to pick further up the Selection Tree.";
            return "Dispatched native SwitchBack toward " + app + ". Requires that app running with the matching file open and the Navisworks SwitchBack add-in loaded. Does not modify Navisworks geometry and is not a source-file edit. " + idPart;
        }

        private static string NativeFailureNote(string inferred, bool hasIds)
        {
            // The missing-id sentence is appended only when no identifiers were found.
            string idPart = hasIds ? "" : " This item also has no Element Id / Unique Id / entity handle.";
            return "Native SwitchBack failed or reported an error (inferred app: " + inferred + "). Typical causes: authoring app not running, SwitchBack add-in not loaded, source file not open, or NWC exported without IDs/handles." + idPart + " Geometry was not edited.";
        }

        /// <summary>
        /// Used only before the command runs, so invoked is always false here.
        /// </summary>
        private static string SwitchbackError(string error)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                toolId = "switchback",
                invoked = false,
                error = error,
                note = "Native SwitchBack was not invoked. Geometry was not edited."
            });
        }

        /// <summary>
        /// Mutable result bag filled by ResolveSwitchbackItem. ClashSide is nullable so an
        /// instanceId lookup reports no side.
        /// </summary>
        private sealed class ItemLookupState
        {
            public string ErrorMessage;
            public string ClashGuid;
            public int? ClashSide;
        }
    }
}
