/*
 * Routes an automation request to a stamped automation DLL found on disk. TryHandle asks
 * FindLatestAutomationDll for a path. That method walks the folders from GetSearchRoots twice:
 * first looking for a pointer file, then for the highest-named automation-* folder. The assembly
 * is loaded once per distinct path and kept in two static fields. InvokeHandleRequestDirect then
 * finds a static HandleRequestDirect by reflection and calls it with the document and request, on
 * the UI thread when the given control requires it. Any exception inside TryHandle is caught and
 * returned as a JSON error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using JalraRel.C3D.Automation.Pipes;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// Forwards automation requests to the newest stamped automation DLL found on disk.
    /// The DLL is loaded once per path, and its <c>HandleRequestDirect</c> entry point is invoked
    /// by reflection. When a control is given and an invoke is required, the call runs on that
    /// control's UI thread.
    /// </summary>
    internal static class AutomationHotReload
    {
        /// <summary>
        /// Cache of the last loaded assembly and the path it came from. Both are replaced together,
        /// and a changed path loads the new file while nothing here unloads the earlier one.
        /// </summary>
        private static Assembly s_loadedAsm;
        private static string s_loadedDllPath;

        /// <summary>
        /// Returns null only when no stamped DLL is found. Otherwise it returns the entry point's
        /// string (null when its result is not a string) or a JSON error object.
        /// </summary>
        public static string TryHandle(Document doc, string requestJson, Control mainThreadControl = null)
        {
            try
            {
                var stamped = FindLatestAutomationDll();
                var dllPath = stamped.Path;
                if (string.IsNullOrEmpty(dllPath))
                {
                    // Without a stamped build the request is left to the session's own dispatch.
                    PipeServer.Log("AutomationHotReload: no JalraRel.C3D.Automation.*.dll found — handled in process");
                    return null;
                }

                // The path comparison ignores case, so the same file reached through roots
                // differing only in letter case does not trigger a second LoadFrom; a new pointer
                // or a newer folder does.
                if (s_loadedAsm == null || !string.Equals(s_loadedDllPath, dllPath, StringComparison.OrdinalIgnoreCase))
                {
                    s_loadedAsm = Assembly.LoadFrom(dllPath);
                    s_loadedDllPath = dllPath;
                    PipeServer.Log("AutomationHotReload: loaded " + Path.GetFileName(dllPath));
                }

                // Invoke blocks this thread until the UI thread has run the delegate, so
                // marshalled is set before it is returned. With no control, or when already on the
                // UI thread, the call runs directly.
                if (mainThreadControl != null && mainThreadControl.InvokeRequired)
                {
                    string marshalled = null;
                    mainThreadControl.Invoke((MethodInvoker)(() =>
                    {
                        marshalled = InvokeHandleRequestDirect(doc, requestJson, s_loadedAsm);
                    }));
                    return marshalled;
                }

                return InvokeHandleRequestDirect(doc, requestJson, s_loadedAsm);
            }
            catch (Exception ex)
            {
                PipeServer.Log("AutomationHotReload failed: " + ex.Message);
                // Double quotes become single quotes so the message cannot end the hand-built JSON
                // string early; backslashes, newlines and tabs are escaped.
                return "{\"success\":false,\"message\":\"AutomationHotReload failed: " + ex.Message.Replace("\\", "\\\\").Replace("\"", "'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"}";
            }
        }

        /// <summary>
        /// Tries the expected entry type by full name first, and scans every type for a static
        /// HandleRequestDirect only when that type is absent, taking the first found. If the named
        /// type exists but lacks the method, no scan happens and the missing-method error is
        /// returned.
        /// </summary>
        private static string InvokeHandleRequestDirect(Document doc, string requestJson, Assembly asm)
        {
            var entryType = asm.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", throwOnError: false);

            if (entryType == null)
            {
                try
                {
                    // GetTypes throws when some types in the DLL cannot be loaded; the catch turns
                    // that into an error result.
                    foreach (var t in asm.GetTypes())
                    {
                        if (t.GetMethod("HandleRequestDirect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null)
                        {
                            entryType = t;
                            break;
                        }
                    }
                }
                catch
                {
                    return "{\"success\":false,\"message\":\"AutomationHotReload: failed to reflect types from stamped DLL.\"}";
                }
            }

            if (entryType == null)
            {
                return "{\"success\":false,\"message\":\"HandleRequestDirect not found in stamped automation DLL — rebuild with build-automation.ps1 (net48).\"}";
            }

            // GetMethod by name alone throws when several overloads share the name; that
            // exception, and any from Invoke on mismatched parameters, reaches the catch in
            // TryHandle.
            var mi = entryType.GetMethod(
                "HandleRequestDirect",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (mi == null)
            {
                return "{\"success\":false,\"message\":\"HandleRequestDirect missing on automation entry type.\"}";
            }

            // The target must accept (Document, string) in that order; its return value is passed
            // through only when it is a string.
            return mi.Invoke(null, new object[] { doc, requestJson }) as string;
        }

        /// <summary>
        /// Returns the path, with the stamp (the DLL file name without .dll) in the Version slot;
        /// TryHandle reads only Path. A pointer file in any root beats a folder scan, because the
        /// first loop visits all roots before the second starts.
        /// </summary>
        private static (string Path, string Version) FindLatestAutomationDll()
        {
            foreach (var root in GetSearchRoots())
            {
                var pointer = Path.Combine(root, "automation-latest.txt");
                if (File.Exists(pointer))
                {
                    // The pointer file holds "version|stamp". For example
                    // "1.4|JalraRel.C3D.Automation.20240101" resolves to
                    // root\automation-1.4\JalraRel.C3D.Automation.20240101.dll.
                    var pieces = File.ReadAllText(pointer).Trim().Split('|');
                    if (pieces.Length >= 2)
                    {
                        var ver = pieces[0].Trim();
                        var stamp = pieces[1].Trim();
                        var dated = Path.Combine(root, "automation-" + ver, stamp + ".dll");
                        // If the pointed-to DLL is missing, the search moves on to the next root's
                        // pointer and then to the folder scan.
                        if (File.Exists(dated))
                            return (dated, stamp);
                    }
                }
            }

            foreach (var root in GetSearchRoots())
            {
                // GetDirectories throws for a missing folder, so absent roots are skipped here;
                // File.Exists above already returns false for them.
                if (!Directory.Exists(root)) continue;

                // Folder names are compared as text, so with automation-1.4 and automation-1.5
                // present the latter is chosen. Only that one folder is checked: if it holds no
                // matching DLL, older folders in the same root are not tried and the next root is
                // searched.
                var dir = Directory.GetDirectories(root, "automation-*")
                    .Select(d => new DirectoryInfo(d))
                    .OrderByDescending(d => d.Name)
                    .FirstOrDefault();

                if (dir != null)
                {
                    // When a folder holds several stamped DLLs, the one taken is whichever
                    // GetFiles lists first.
                    var dll = dir.GetFiles("JalraRel.C3D.Automation.*.dll").FirstOrDefault();
                    if (dll != null)
                    {
                        var stamp = Path.GetFileNameWithoutExtension(dll.Name);
                        return (dll.FullName, stamp);
                    }
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Roots are listed in search order: the folder named by JALRAREL_C3D_DEPLOY, this
        /// assembly's folder and up to two of its parents, then four fixed folders under the user
        /// profile. Duplicates are removed ignoring case.
        /// </summary>
        private static string[] GetSearchRoots()
        {
            var roots = new List<string>();

            var deployEnv = Environment.GetEnvironmentVariable("JALRAREL_C3D_DEPLOY");
            if (!string.IsNullOrWhiteSpace(deployEnv))
                roots.Add(deployEnv);

            try
            {
                // The surrounding catch means a failure to resolve this assembly's folder drops
                // only these three roots, leaving the environment and profile roots in place.
                var bridgeDir = Path.GetDirectoryName(typeof(AutomationHotReload).Assembly.Location);
                if (!string.IsNullOrEmpty(bridgeDir))
                {
                    roots.Add(bridgeDir);
                    var parent = Path.GetDirectoryName(bridgeDir);
                    // GetDirectoryName returns null at a drive root, which ends the climb early:
                    // for C:\deploy the parent is C:\ and there is no grandparent.
                    if (!string.IsNullOrEmpty(parent))
                    {
                        roots.Add(parent);
                        var grand = Path.GetDirectoryName(parent);
                        if (!string.IsNullOrEmpty(grand))
                            roots.Add(grand);
                    }
                }
            }
            catch { /* ignore */ }

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            roots.Add(Path.Combine(profile, "Test-MA-2", "civil3d", "plugin", "shell", "deploy"));
            roots.Add(Path.Combine(profile, "Test-MA-2", "civil3d", "plugin", "shell", "deploy", "latest"));
            roots.Add(Path.Combine(profile, "Test-MA-2", "plugins", "civil3d-unified-mcp", "deploy"));
            roots.Add(Path.Combine(profile, "Test-MA-2", "plugins", "civil3d-unified-mcp", "deploy", "latest"));

            return roots
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
