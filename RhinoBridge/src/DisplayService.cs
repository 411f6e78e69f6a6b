/*
 * Serves display-related bridge requests against Rhino's active document and view. HandleAction
 * routes an action name to one of four private handlers, and each handler returns a string built
 * by ResultFactory. Display modes are read from the active viewport but changed by running Rhino
 * command scripts followed by a redraw. Snap, ortho and planar flags live in Rhino's
 * application-wide model-aid settings, so changes to them are not tied to one document.
 */
using System;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;

namespace RhinoBridge
{
    internal sealed class DisplayService
    {
        public string HandleAction(JObject request, string action)
        {
            // Invariant-culture lowercasing sends "Get_Mode" and "GET_MODE" to the same case on
            // any locale; anything unmatched reaches the default failure, which echoes the action
            // as it was received.
            switch (action.ToLowerInvariant())
            {
                case "get_mode":
                    return GetDisplayMode();

                case "set_mode":
                    return SetDisplayMode(request);

                case "get_snap":
                    return GetSnapSettings();

                case "set_snap":
                    return SetSnapSettings(request);

                default:
                    return ResultFactory.Fail(
                        "DisplayService: unknown action '" + action + "'.");
            }
        }

        /// <summary>
        /// Read on every access rather than cached, so each request sees whichever document is
        /// active at that moment.
        /// </summary>
        private static RhinoDoc ActiveDoc
        {
            get { return RhinoDoc.ActiveDoc; }
        }

        private static RhinoView ActiveView
        {
            // The null-conditional yields null when no document is open, so handlers can test one
            // value for both "no document" and "no active view".
            get { return ActiveDoc?.Views.ActiveView; }
        }

        // -----------------------------------------------------------------
        // get_mode — query the display mode of the active viewport
        // Params: none
        // -----------------------------------------------------------------
        private static string GetDisplayMode()
        {
            var view = ActiveView;
            if (view == null)
                return ResultFactory.Fail("No active viewport.");

            // EnglishName keeps the reported name independent of Rhino's interface language; a
            // viewport whose DisplayMode is null reports "Unknown" instead of failing.
            string mode = view.ActiveViewport.DisplayMode?.EnglishName ?? "Unknown";

            return ResultFactory.Ok(new
            {
                viewportActive = true,
                mode           = mode
            });
        }

        // -----------------------------------------------------------------
        // set_mode — switch the display mode of the active viewport
        // Params: mode ("wireframe", "shaded", "rendered", "ghosted", "xray", "artistic", "pen", "technical", "flat")
        // -----------------------------------------------------------------
        private static string SetDisplayMode(JObject request)
        {
            var doc = ActiveDoc;
            if (doc == null)
                return ResultFactory.Fail("No active Rhino document.");

            var view = ActiveView;
            if (view == null)
                return ResultFactory.Fail("No active viewport.");

            // The null-conditional keeps a missing 'mode' as null so the IsNullOrEmpty check
            // reports it, and lowercasing lets "Shaded" or "SHADED" match the table below.
            string mode = ResultFactory.GetString(request, "mode")?.ToLowerInvariant();
            if (string.IsNullOrEmpty(mode))
                return ResultFactory.Fail("'mode' is required.");

            // Maps each accepted name to a Rhino command; the leading underscore selects the
            // English command name so the script behaves the same in localized Rhino. For example
            // "flat" becomes "_FlatShade", while "shade" falls to null and is rejected below.
            string displayModeCommand = mode switch
            {
                "wireframe" => "_Wireframe",
                "shaded"    => "_Shade",
                "rendered"  => "_Rendered",
                "ghosted"   => "_Ghosted",
                "xray"      => "_XRay",
                "artistic"  => "_Artistic",
                "pen"       => "_Pen",
                "technical" => "_Technical",
                "flat"      => "_FlatShade",
                _           => null
            };

            if (displayModeCommand == null)
                return ResultFactory.Fail(
                    "Unknown display mode '" + mode + "'. Supported: wireframe, shaded, rendered, ghosted, xray, artistic, pen, technical, flat.");

            // The command acts on the active viewport, the same one checked above; passing false
            // keeps the script from being echoed to the command line, and the redraw shows the new
            // mode at once.
            RhinoApp.RunScript(displayModeCommand, false);
            doc.Views.Redraw();

            return ResultFactory.Ok(new
            {
                success = true,
                mode    = mode,
                message = "Display mode set to " + mode + "."
            });
        }

        // -----------------------------------------------------------------
        // get_snap — query current grid snap, ortho, and planar constraint settings
        // Params: none
        // -----------------------------------------------------------------
        private static string GetSnapSettings()
        {
            // Reads straight from the application-wide settings, so it needs no open document and
            // has no failure path.
            return ResultFactory.Ok(new
            {
                success   = true,
                gridSnap  = Rhino.ApplicationSettings.ModelAidSettings.GridSnap,
                ortho     = Rhino.ApplicationSettings.ModelAidSettings.Ortho,
                planar    = Rhino.ApplicationSettings.ModelAidSettings.Planar,
                osnap     = Rhino.ApplicationSettings.ModelAidSettings.Osnap,
                projectToCPlane = Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane
            });
        }

        // -----------------------------------------------------------------
        // set_snap — enable or disable grid snap, ortho, and planar constraints
        // Params (all optional): gridSnap, ortho, planar, osnap, project, showGrid
        // -----------------------------------------------------------------
        private static string SetSnapSettings(JObject request)
        {
            // Each flag is written only when its key appears in the request, so omitted keys keep
            // their current value; a request holding only "ortho" changes ortho alone.
            if (request["gridSnap"] != null)
                Rhino.ApplicationSettings.ModelAidSettings.GridSnap =
                    ResultFactory.GetBool(request, "gridSnap", false);

            if (request["ortho"] != null)
                Rhino.ApplicationSettings.ModelAidSettings.Ortho =
                    ResultFactory.GetBool(request, "ortho", false);

            if (request["planar"] != null)
                Rhino.ApplicationSettings.ModelAidSettings.Planar =
                    ResultFactory.GetBool(request, "planar", false);

            if (request["osnap"] != null)
                Rhino.ApplicationSettings.ModelAidSettings.Osnap =
                    ResultFactory.GetBool(request, "osnap", false);

            if (request["project"] != null)
                Rhino.ApplicationSettings.ModelAidSettings.ProjectSnapToCPlane =
                    ResultFactory.GetBool(request, "project", false);

            // showGrid controls visibility of the grid plane in the viewport
            if (request["showGrid"] != null)
            {
                // Grid visibility is not set through ModelAidSettings here; it is toggled by
                // running _ShowGrid or _HideGrid as a command script.
                bool showGrid = ResultFactory.GetBool(request, "showGrid", false);
                RhinoApp.RunScript(showGrid ? "_ShowGrid" : "_HideGrid", false);
            }

            // Null-conditional because snap settings can be changed with no document open; in that
            // case no redraw happens.
            ActiveDoc?.Views.Redraw();

            // The settings are re-read after the writes, so the reply reports the values now in
            // effect rather than echoing the request.
            return ResultFactory.Ok(new
            {
                success  = true,
                gridSnap = Rhino.ApplicationSettings.ModelAidSettings.GridSnap,
                ortho    = Rhino.ApplicationSettings.ModelAidSettings.Ortho,
                planar   = Rhino.ApplicationSettings.ModelAidSettings.Planar,
                osnap    = Rhino.ApplicationSettings.ModelAidSettings.Osnap,
                message  = "Snap settings updated."
            });
        }
    }
}
