/*
 * Changes object visibility and lock state in the active Rhino document from JSON requests.
 * Execute maps the lower-cased action to a handler. Each handler reads object id strings through
 * ResultFactory, silently skips strings that are not valid GUIDs, applies the change, redraws the
 * views and reports a count. Hide, Lock, Isolate and SetVisible reject an empty id list. Show and
 * Unlock instead treat an empty list as "every object". Isolate and the unisolate action form a
 * pair, but unisolate does not record what Isolate hid; it shows every hidden object.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RhinoBridge;

/// <summary>
/// Minimal visibility services: hide, show, lock, unlock, isolate.
/// </summary>
internal sealed class VisibilityService
{
    public string Execute(JObject root, string action)
    {
        // The action name is lower-cased before matching, so "HIDE" and "hide" reach the same
        // handler.
        return action.ToLowerInvariant() switch
        {
            "hide" => Hide(root),
            "show" => Show(root),
            "lock" => Lock(root),
            "unlock" => Unlock(root),
            "isolate" => Isolate(root),
            "unisolate" => ShowAll(),
            "set_visible" => SetVisible(root),
            _ => ResultFactory.Error($"VisibilityService: unknown action '{action}'."),
        };
    }

    private static RhinoDoc? Doc => RhinoDoc.ActiveDoc;

    private static string Hide(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        if (ids.Length == 0)
        {
            return ResultFactory.Error("'objectIds' is required.");
        }

        var count = 0;
        // Invalid GUID strings and ids whose Hide call returns false are not counted. With ["bad",
        // id1], the result reports hidden = 1 when id1 hides.
        foreach (var s in ids)
        {
            if (Guid.TryParse(s, out var id) && doc.Objects.Hide(id, true))
            {
                count++;
            }
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, hidden = count, message = $"Hidden {count} object(s)." });
    }

    private static string Show(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        var all = ResultFactory.Bool(root, "all", false);
        var count = 0;

        // An omitted or empty objectIds list has the same effect as all = true, so {"objectIds":
        // []} shows every hidden object.
        if (all || ids.Length == 0)
        {
            // The enumerator settings include hidden objects. The Visible check then limits the
            // work and the count to objects that are currently hidden.
            var settings = new ObjectEnumeratorSettings { HiddenObjects = true };
            foreach (var obj in doc.Objects.GetObjectList(settings))
            {
                if (!obj.Visible && doc.Objects.Show(obj.Id, true))
                {
                    count++;
                }
            }
        }
        else
        {
            // Only successful Show calls are counted. An unparseable id or a call that returns
            // false is skipped without an error.
            foreach (var s in ids)
            {
                if (Guid.TryParse(s, out var id) && doc.Objects.Show(id, true))
                {
                    count++;
                }
            }
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, shown = count, message = $"Showed {count} object(s)." });
    }

    private static string Lock(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        if (ids.Length == 0)
        {
            return ResultFactory.Error("'objectIds' is required.");
        }

        var count = 0;
        // Counting follows the same rule as Hide: only parseable ids whose Lock call succeeds are
        // counted.
        foreach (var s in ids)
        {
            if (Guid.TryParse(s, out var id) && doc.Objects.Lock(id, true))
            {
                count++;
            }
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, locked = count, message = $"Locked {count} object(s)." });
    }

    private static string Unlock(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        var all = ResultFactory.Bool(root, "all", false);
        var count = 0;

        // As in Show, an empty id list unlocks everything. Here the document's default enumeration
        // is walked and filtered by IsLocked.
        if (all || ids.Length == 0)
        {
            foreach (var obj in doc.Objects)
            {
                if (obj.IsLocked && doc.Objects.Unlock(obj.Id, true))
                {
                    count++;
                }
            }
        }
        else
        {
            foreach (var s in ids)
            {
                if (Guid.TryParse(s, out var id) && doc.Objects.Unlock(id, true))
                {
                    count++;
                }
            }
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, unlocked = count, message = $"Unlocked {count} object(s)." });
    }

    private static string Isolate(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        if (ids.Length == 0)
        {
            return ResultFactory.Error("'objectIds' is required.");
        }

        // Unparseable ids are dropped and the set removes duplicates. For example, [id1, id1,
        // "bad"] keeps one id, and isolatedObjects reports 1 even if that id matches no object.
        var keep = ids.Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty).ToHashSet();

        var hideCount = 0;
        // Only objects outside the keep set are hidden. Kept objects that were already hidden are
        // not shown, and nothing is locked.
        foreach (RhinoObject obj in doc.Objects)
        {
            if (!keep.Contains(obj.Id) && doc.Objects.Hide(obj, true))
            {
                hideCount++;
            }
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new
        {
            success = true,
            isolatedObjects = keep.Count,
            hiddenOthers = hideCount,
            message = $"Isolated {keep.Count} object(s), hid {hideCount} others.",
        });
    }

    private static string ShowAll()
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var settings = new ObjectEnumeratorSettings { HiddenObjects = true };
        // The return value of Show is ignored and no count is reported. Objects hidden before an
        // Isolate call are shown here too.
        foreach (var obj in doc.Objects.GetObjectList(settings))
        {
            doc.Objects.Show(obj.Id, true);
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, message = "All objects shown (unisolated)." });
    }

    private static string SetVisible(JObject root)
    {
        var doc = Doc;
        if (doc is null)
        {
            return ResultFactory.Error("No active Rhino document.");
        }

        var ids = ResultFactory.StringArray(root, "objectIds");
        // When visible is omitted it defaults to true, so a request with only objectIds shows
        // those objects.
        var visible = ResultFactory.Bool(root, "visible", true);
        if (ids.Length == 0)
        {
            return ResultFactory.Error("'objectIds' is required.");
        }

        var count = 0;
        foreach (var s in ids)
        {
            if (!Guid.TryParse(s, out var id))
            {
                continue;
            }

            // Unlike Hide and Show, the id is resolved to an object first. An id that matches no
            // object is skipped and not counted.
            var obj = doc.Objects.FindId(id);
            if (obj is null)
            {
                continue;
            }

            if (visible)
            {
                doc.Objects.Show(obj, true);
            }
            else
            {
                doc.Objects.Hide(obj, true);
            }

            // The count rises for every object found, whether or not the Show or Hide call
            // reported success. So changed counts objects addressed rather than state changes
            // made.
            count++;
        }

        doc.Views.Redraw();
        return ResultFactory.Ok(new { success = true, changed = count, visible, message = $"Set visibility on {count} object(s)." });
    }
}
