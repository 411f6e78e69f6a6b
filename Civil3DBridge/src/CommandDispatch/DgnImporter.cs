/*
 * Imports a DGN file into the active drawing by running the command-line -DGNIMPORT command, then
 * judges success from what changed in the database. ImportDgn resolves the path and counts layers
 * and ModelSpace entities. It then saves and zeroes the dialog and echo system variables, starts a
 * DialogDismisser on a thread-pool thread, turns command logging on and issues the command. A
 * finally block turns logging off, stops the watcher and restores the saved variables. The log
 * tail is then read, the session is probed, the counts are taken again, and everything is returned
 * as one JSON object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using BA = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DocApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// DGN import through the native <c>-DGNIMPORT</c> command, run with
    /// command and file dialogs switched off. The answers (path, model,
    /// mapping, units) are fed through <c>Editor.Command</c>, windows that
    /// pop up meanwhile are dismissed, and the result reports how many new
    /// entities and layers landed in the drawing.
    /// </summary>
    internal static class DgnImporter
    {
        public static string ImportDgn(Document doc, Database db, PipeRequest action)
        {
            if (doc == null) return Err("No active document.");

            string path = action.FilePath;
            // A relative path is resolved against the folder of the drawing's Filename, or against
            // the process's current directory when that folder is null; for example, in\a.dgn next
            // to a drawing in folder D becomes D\in\a.dgn.
            try { if (!Path.IsPathRooted(path)) path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(db.Filename) ?? ".", path)); }
            catch (Exception ex) { return Err("Could not resolve filePath: " + ex.Message); }
            if (!File.Exists(path)) return Err("DGN file not found: " + path);

            // These four strings answer the command's prompts in order; blank model and mapping
            // fall back to Default and Master, and null units become an empty string.
            string model = string.IsNullOrWhiteSpace(action.SourceName) ? "Default" : action.SourceName;
            string mapping = string.IsNullOrWhiteSpace(action.TargetName) ? "Master" : action.TargetName;
            string units = action.TextValue ?? "";
            // TimeoutMs does not bound the command itself; it sets the watcher's lifetime, after
            // which the watcher posts Escape to the main window.
            int delayMs = action.TimeoutMs ?? 15000;

            Editor ed = doc.Editor;

            int layersBefore = 0;
            int mspaceBefore = 0;
            // Names are compared case-insensitively, so a layer that differs only in case is not
            // counted as new.
            var layersKnown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Any failure here is swallowed and leaves both before-counts at zero.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                        layersKnown.Add(((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                    layersBefore = layersKnown.Count;
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        mspaceBefore++;
                    tr.Commit();
                }
            }
            catch { }

            // A null value means the variable could not be read, and the finally block then skips
            // restoring it.
            object prevCmddia = null, prevFiledia = null, prevCmdecho = null;
            var dialogDismisser = new DialogDismisser(delayMs);
            string errorText = null;
            bool commandThrew = false;
            try
            {
                try { prevCmddia = DocApp.GetSystemVariable("CMDDIA"); } catch { }
                try { prevFiledia = DocApp.GetSystemVariable("FILEDIA"); } catch { }
                try { prevCmdecho = DocApp.GetSystemVariable("CMDECHO"); } catch { }
                // With CMDDIA and FILEDIA at 0 the command takes its answers from the command line
                // instead of dialogs; CMDECHO at 0 stops the fed answers from being echoed.
                try { DocApp.SetSystemVariable("CMDDIA", 0); } catch { }
                try { DocApp.SetSystemVariable("FILEDIA", 0); } catch { }
                try { DocApp.SetSystemVariable("CMDECHO", 0); } catch { }
                // The watcher snapshots the windows visible now, so only windows shown after this
                // point are dismissed; starting it before logging and the import covers windows
                // from both.
                dialogDismisser.StartWatching();
                try { DocApp.SetSystemVariable("LOGFILEMODE", 1); } catch { }
                // Logging is turned on so that the command's prompts and replies reach the log
                // file that is read after the command.
                try { ed.Command("LOGFILEON"); } catch { }
                try
                {
                    ed.Command("-DGNIMPORT", path, model, mapping, units);
                }
                catch (Exception ex)
                {
                    // Editor.Command raises on command error in some cases; the
                    // command may still have completed. We record but keep going
                    // to verify whether entities actually landed.
                    commandThrew = true;
                    errorText = ex.Message;
                }
            }
            finally
            {
                // Each restore step has its own try, so one failure does not skip the others.
                try { ed.Command("LOGFILEOFF"); } catch { }
                try { DocApp.SetSystemVariable("LOGFILEMODE", 0); } catch { }
                dialogDismisser.StopWatching();
                try { if (prevCmddia != null) DocApp.SetSystemVariable("CMDDIA", prevCmddia); } catch { }
                try { if (prevFiledia != null) DocApp.SetSystemVariable("FILEDIA", prevFiledia); } catch { }
                try { if (prevCmdecho != null) DocApp.SetSystemVariable("CMDECHO", prevCmdecho); } catch { }
            }

            // Capture the command's response text (best effort).
            string commandLog = null;
            string logPath = null;
            try
            {
                logPath = DocApp.GetSystemVariable("LOGFILENAME") as string;
                if (!string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath))
                {
                    // FileShare.ReadWrite lets the log be opened while the host may still hold it
                    // open for writing.
                    using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs))
                    {
                        string all = sr.ReadToEnd();
                        // Only the last 4000 characters are kept; a 10000-character log yields
                        // characters 6000 through 9999.
                        commandLog = all.Length > 4000 ? all.Substring(all.Length - 4000) : all;
                    }
                }
            }
            catch (Exception ex) { commandLog = "(could not read log: " + ex.Message + ")"; }

            // Post-verification.
            bool sessionHealthy = false;
            string sessionProbe = null;
            try
            {
                // Reading the filename and the current view acts as a probe: if either throws, the
                // session is reported unhealthy and the exception text becomes sessionProbe.
                var _name = doc.Database.Filename;
                var _view = doc.Editor.GetCurrentView();
                sessionHealthy = true;
            }
            catch (Exception ex) { sessionProbe = ex.Message; }

            int layersAfter = 0;
            int mspaceAfter = 0;
            var newLayerNames = new List<string>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId id in lt)
                    {
                        var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        layersAfter++;
                        // A name counts as new only if it was absent before the import, while
                        // layersAfter counts every layer present now.
                        if (!layersKnown.Contains(ltr.Name)) newLayerNames.Add(ltr.Name);
                    }
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                        mspaceAfter++;
                    tr.Commit();
                }
            }
            catch { }

            // This is a net count: 120 before and 150 after gives 30, entities erased during the
            // import lower it, and a failed after-count makes it zero minus the before-count.
            int entitiesAdded = mspaceAfter - mspaceBefore;
            // Success needs no exception from the command, a responsive session and at least one
            // net new entity. On failure, the message reports a command exception first, then a
            // non-positive count, then the session.
            bool ok = !commandThrew && sessionHealthy && entitiesAdded > 0;
            string message = ok
                ? $"Imported {entitiesAdded} new entit{(entitiesAdded == 1 ? "y" : "ies")} across {newLayerNames.Count} new layer(s)."
                : (commandThrew
                    ? "-DGNIMPORT threw: " + errorText
                    : (entitiesAdded <= 0
                        ? "-DGNIMPORT ran but no new entities appeared in ModelSpace — likely a prompt mismatch (wrong model name / mapping setup) or the import landed in a different space. Do NOT retry blindly; verify with a screenshot and c3d.draft.list_layers first."
                        : "Session did not respond normally after the command — treat with caution."));

            // watcherPostedClicks counts one per new window per poll, so a dialog that stays open
            // across three polls adds 3.
            return JsonConvert.SerializeObject(new
            {
                ok,
                action = "dgn_import",
                filePath = path,
                model,
                mapping,
                units,
                commandThrew,
                error = errorText,
                sessionHealthy,
                sessionProbe,
                watcherPostedClicks = dialogDismisser.dismissedCount,
                vetoedByPanelUnlock = dialogDismisser.dismissed,
                mspaceEntitiesBefore = mspaceBefore,
                mspaceEntitiesAfter = mspaceAfter,
                mspaceEntitiesAdded = entitiesAdded,
                layersBefore,
                layersAfter,
                newLayerSample = newLayerNames,
                commandLogPath = logPath,
                commandLogTail = commandLog,
                message
            });
        }

        /// <summary>
        /// Used for early failures; the result carries only ok and error, not the full report.
        /// </summary>
        private static string Err(string msg)
        {
            return JsonConvert.SerializeObject(new { ok = false, error = msg });
        }

        /// <summary>
        /// Watches for newly shown top-level windows while a command runs and
        /// sends each of them Escape and a close request. Once the time limit
        /// is exceeded, Escape is sent to the main window and watching ends.
        /// </summary>
        private sealed class DialogDismisser
        {
            /// <summary>
            /// Measured from the moment Loop starts running on the pool thread.
            /// </summary>
            private readonly int _maxLifetimeMs;
            private readonly System.Threading.ManualResetEventSlim _stop = new System.Threading.ManualResetEventSlim(false);
            /// <summary>
            /// Assigned in StartWatching before the loop is queued, so Loop always reads a filled
            /// set.
            /// </summary>
            private System.Collections.Generic.HashSet<IntPtr> _preExisting;

            /// <summary>
            /// Written by the pool thread and read by ImportDgn after StopWatching; the counter is
            /// raised with Interlocked.
            /// </summary>
            public int dismissedCount;
            public bool dismissed;

            internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool IsWindowVisible(IntPtr h);
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(IntPtr h, out uint processId);

            private const uint WM_CLOSE = 0x0010;
            private const uint WM_KEYDOWN = 0x0100;
            private const int VK_ESCAPE = 0x1B;

            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool PostMessage(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam);

            public DialogDismisser(int maxLifetimeMs) { _maxLifetimeMs = maxLifetimeMs; }

            public void StartWatching()
            {
                _preExisting = SnapshotWindows();
                System.Threading.ThreadPool.QueueUserWorkItem(Loop);
            }

            public void StopWatching()
            {
                // Signals the loop to end, then sleeps 200 ms, a little over one 150 ms poll
                // interval, which gives a poll in progress time to finish before the fields are
                // read.
                _stop.Set();
                System.Threading.Thread.Sleep(200);
            }

            private static System.Collections.Generic.HashSet<IntPtr> SnapshotWindows()
            {
                var set = new System.Collections.Generic.HashSet<IntPtr>();
                uint self = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
                // Collects only visible top-level windows owned by the current process, so windows
                // of other processes are never touched.
                EnumWindows((h, _) => { uint pid; GetWindowThreadProcessId(h, out pid); if (pid == self && IsWindowVisible(h)) set.Add(h); return true; }, IntPtr.Zero);
                return set;
            }

            private void Loop(object state)
            {
                int start = System.Environment.TickCount;
                while (!_stop.IsSet)
                {
                    try
                    {
                        foreach (var h in SnapshotWindows())
                        {
                            // Any window missing from the starting snapshot is treated as raised
                            // during the import.
                            if (_preExisting.Contains(h)) continue;
                            System.Threading.Interlocked.Increment(ref dismissedCount);
                            // Escape is posted first, then WM_CLOSE for a window that ignores the
                            // key; PostMessage does not wait for the window to handle either.
                            PostMessage(h, WM_KEYDOWN, (IntPtr)VK_ESCAPE, IntPtr.Zero);
                            PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                            dismissed = true;
                        }
                    }
                    catch { }

                    // With the default 15000 ms, the loop makes about 100 polls, one every 150 ms,
                    // before this branch runs.
                    if (System.Environment.TickCount - start > _maxLifetimeMs)
                    {
                        try
                        {
                            var main = BA.MainWindow.Handle;
                            // Escape is posted twice to the main window, and dismissed is set even
                            // if no new window was ever seen.
                            PostMessage(main, WM_KEYDOWN, (IntPtr)VK_ESCAPE, IntPtr.Zero);
                            PostMessage(main, WM_KEYDOWN, (IntPtr)VK_ESCAPE, IntPtr.Zero);
                        }
                        catch { }
                        dismissed = true;
                        return;
                    }
                    System.Threading.Thread.Sleep(150);
                }
            }
        }
    }
}
