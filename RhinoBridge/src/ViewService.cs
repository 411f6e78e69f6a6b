/*
 * Dispatches view-related requests against whichever Rhino document is active at the time of the
 * call. Execute picks a handler from the lower-cased action name. Each handler re-reads the active
 * document, returns an Error result when it is missing, and reads its parameters through
 * ResultFactory. Handlers that change the display call Redraw before building their JSON result
 * with ResultFactory.Ok.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoBridge;

/// <summary>
/// Minimal services: save/restore view, camera, page views (layouts).
/// </summary>
internal sealed class ViewService
{
    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant. An unknown action returns an error
    /// whose action field is null.
    /// </summary>
    public string Execute(JObject root, string action)
    {
        return action.ToLowerInvariant() switch
        {
            "list_views" => ListViews(),
            "save_view" => SaveView(root),
            "restore_view" => RestoreView(root),
            "set_camera" => SetCamera(root),
            "create_layout" => CreateLayout(root),
            "list_layouts" => ListLayouts(),
            _ => ResultFactory.Error($"ViewService: unknown action '{action}'."),
        };
    }

    /// <summary>
    /// Evaluated on every access, so a handler sees the document active at that moment. The
    /// handlers copy it into a local once so their checks and calls use the same document.
    /// </summary>
    private static RhinoDoc? Doc => RhinoDoc.ActiveDoc;

    private static string ListViews()
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        // The reported index is the position in the table's enumeration order.
        var views = doc.NamedViews.Select((v, i) => new { index = i, name = v.Name }).ToList();
        return ResultFactory.Ok(new { success = true, count = views.Count, views });
    }

    private static string SaveView(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var name = ResultFactory.String(root, "name");
        if (string.IsNullOrEmpty(name))
        {
            return ResultFactory.Error("'name' is required.");
        }

        var activeView = doc.Views.ActiveView?.ActiveViewport;
        if (activeView is null)
        {
            return ResultFactory.Error("No active viewport.");
        }

        // An existing view with the same name is deleted first, so saving acts as overwrite and
        // the table does not gain a second entry under that name.
        var existing = doc.NamedViews.FindByName(name);
        if (existing >= 0)
        {
            doc.NamedViews.Delete(existing);
        }

        // Records the view from the active viewport's id, which was checked for null above.
        doc.NamedViews.Add(name, activeView.Id);
        return ResultFactory.Ok(new { success = true, name, message = $"View '{name}' saved." });
    }

    private static string RestoreView(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var name = ResultFactory.String(root, "name");
        if (string.IsNullOrEmpty(name))
        {
            return ResultFactory.Error("'name' is required.");
        }

        // The name lookup happens before the viewport check, so an unknown name is reported even
        // when no viewport is active.
        var idx = doc.NamedViews.FindByName(name);
        if (idx < 0)
        {
            return ResultFactory.Error($"Named view '{name}' not found.");
        }

        var viewport = doc.Views.ActiveView?.ActiveViewport;
        if (viewport is null)
        {
            return ResultFactory.Error("No active viewport.");
        }

        doc.NamedViews.Restore(idx, viewport, true);
        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, name, message = $"View '{name}' restored." });
    }

    private static string SetCamera(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        // Missing location or target fields fall back to the origin. Sending only a location
        // therefore aims the camera at (0,0,0).
        var location = ResultFactory.Point(root, "location");
        var target = ResultFactory.Point(root, "target");
        var lens = ResultFactory.Double(root, "lens");

        var viewport = doc.Views.ActiveView?.ActiveViewport;
        if (viewport is null)
        {
            return ResultFactory.Error("No active viewport.");
        }

        viewport.SetCameraLocation(location, true);
        viewport.SetCameraTarget(target, false);
        // The lens length changes only when supplied, so an omitted lens keeps the viewport's
        // current value.
        if (lens.HasValue)
        {
            viewport.Camera35mmLensLength = lens.Value;
        }

        doc.Views.Redraw();
        // Echoes the points that were actually applied, including any origin fallbacks.
        return ResultFactory.Ok(new
        {
            success = true,
            location = new { x = location.X, y = location.Y, z = location.Z },
            target = new { x = target.X, y = target.Y, z = target.Z },
            message = "Camera updated.",
        });
    }

    private static string CreateLayout(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        // Missing fields take defaults: name "Layout", width 297 and height 210. A width sent as
        // the string "420" is still accepted through the text-parsing path.
        var name = ResultFactory.String(root, "name") ?? "Layout";
        var width = ResultFactory.Double(root, "width") ?? 297.0;
        var height = ResultFactory.Double(root, "height") ?? 210.0;

        // A null page is the only failure signal checked here. The message names a duplicate
        // layout name as a possible cause.
        var page = doc.Views.AddPageView(name, width, height);
        if (page is null)
        {
            return ResultFactory.Error($"Failed to create layout '{name}' — a layout with that name may already exist.");
        }

        return ResultFactory.Ok(new
        {
            success = true,
            name,
            width,
            height,
            message = $"Layout '{name}' created ({width} x {height}).",
        });
    }

    private static string ListLayouts()
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        // Each entry is cast to object so the projected list and the empty fallback share the type
        // List<object>. A null result from GetPageViews reports a count of 0.
        var layouts = doc.Views.GetPageViews()?.Select(p => (object)new { name = p.PageName }).ToList() ?? new List<object>();
        return ResultFactory.Ok(new { success = true, count = layouts.Count, layouts });
    }
}
