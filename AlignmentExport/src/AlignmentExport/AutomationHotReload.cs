/*
 * Loads the newest stamped automation DLL found on disk and forwards each JSON request to a static
 * HandleRequestDirect method inside it, found by reflection. GetCandidateDirectories lists the
 * folders to search. FindLatestAutomationDll resolves a DLL path from them, preferring a pointer
 * file over a directory scan. HandleRequest loads that assembly only when the resolved path
 * changes, caching it in static fields shared by all calls. It can marshal the call onto a UI
 * control's thread, and turns any failure into a small JSON error object instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace AlignmentExport
{
    internal static class AutomationHotReload
    {
        /// <summary>
        /// Non-public members are included, so an internal or private HandleRequestDirect is still
        /// found.
        /// </summary>
        private const BindingFlags StaticMembers = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// The cached assembly and the path it came from stay in these static fields across
        /// requests.
        /// </summary>
        private static Assembly _loadedAssembly;
        private static string _loadedPath;

        public static string HandleRequest(Document document, string requestJson, Control mainThreadControl = null)
        {
            try
            {
                // The DLL location is resolved again on every request, so a newly written pointer
                // file or stamped folder takes effect on the next call.
                string dllPath = FindLatestAutomationDll().DllPath;
                if (string.IsNullOrEmpty(dllPath))
                {
                    PipeListener.Log("AutomationHotReload: no JalraRel.C3D.Automation.*.dll found — run build-automation.ps1");
                    return "{\"success\":false,\"message\":\"Run build-automation.ps1 — no stamped JalraRel.C3D.Automation.*.dll found.\"}";
                }
                // The assembly reloads only when the resolved path differs, compared without case.
                // A rebuild written over the same path keeps using the cached assembly, while a
                // new stamped folder gives a new path and a fresh load.
                if (_loadedAssembly == null || !string.Equals(_loadedPath, dllPath, StringComparison.OrdinalIgnoreCase))
                {
                    _loadedAssembly = Assembly.LoadFrom(dllPath);
                    _loadedPath = dllPath;
                    PipeListener.Log("AutomationHotReload: loaded " + Path.GetFileName(dllPath));
                }
                // When called off the control's thread, Control.Invoke runs the handler on the
                // control's thread and blocks until it finishes. The result comes back through the
                // captured local, and exceptions thrown there reach the catch below.
                if (mainThreadControl != null && mainThreadControl.InvokeRequired)
                {
                    string result = null;
                    mainThreadControl.Invoke(new System.Windows.Forms.MethodInvoker(() => result = InvokeEntryPoint(document, requestJson, _loadedAssembly)));
                    return result;
                }
                return InvokeEntryPoint(document, requestJson, _loadedAssembly);
            }
            catch (Exception ex)
            {
                PipeListener.Log("AutomationHotReload failed: " + ex.Message);
                // The message is escaped so it can sit inside a JSON string literal: backslashes
                // are doubled, double quotes become single quotes, and CR, LF and tab become
                // escape sequences. For example, C:\a "b" becomes C:\\a 'b'.
                return "{\"success\":false,\"message\":\"AutomationHotReload failed: " + ex.Message.Replace("\\", "\\\\").Replace("\"", "'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"}";
            }
        }

        private static string InvokeEntryPoint(Document document, string requestJson, Assembly assembly)
        {
            // The known entry type is tried first. Only if it is absent are all types scanned, and
            // the first one with a static HandleRequestDirect is used.
            Type entryType = assembly.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", false);
            if (entryType == null)
            {
                try
                {
                    // GetTypes can throw when some types in the DLL fail to load; that case
                    // returns the JSON error below instead of propagating.
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type.GetMethod("HandleRequestDirect", StaticMembers) != null)
                        {
                            entryType = type;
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
            MethodInfo handler = entryType.GetMethod("HandleRequestDirect", StaticMembers);
            if (handler == null)
            {
                return "{\"success\":false,\"message\":\"HandleRequestDirect missing on automation entry type.\"}";
            }
            // The handler receives (document, requestJson). A non-string return becomes null
            // through the as-cast, and exceptions thrown inside it arrive wrapped in
            // TargetInvocationException.
            return handler.Invoke(null, new object[] { document, requestJson }) as string;
        }

        /// <summary>
        /// A pointer file "automation-latest.txt" holding "stamp|assemblyName" wins; for example
        /// "20240101|JalraRel.C3D.Automation.X" resolves to
        /// automation-20240101/JalraRel.C3D.Automation.X.dll.
        /// </summary>
        private static (string DllPath, string AssemblyName) FindLatestAutomationDll()
        {
            // Pass one reads each candidate's pointer file. A file with fewer than two '|' parts,
            // or one naming a DLL that does not exist, is skipped in favour of the next directory,
            // and any parts after the second are ignored.
            foreach (string dir in GetCandidateDirectories())
            {
                string pointerFile = Path.Combine(dir, "automation-latest.txt");
                if (!File.Exists(pointerFile))
                {
                    continue;
                }
                string[] parts = File.ReadAllText(pointerFile).Trim().Split('|', StringSplitOptions.None);
                if (parts.Length >= 2)
                {
                    string stamp = parts[0].Trim();
                    string assemblyName = parts[1].Trim();
                    string dllPath = Path.Combine(dir, "automation-" + stamp, assemblyName + ".dll");
                    if (File.Exists(dllPath))
                    {
                        return (dllPath, assemblyName);
                    }
                }
            }
            // Pass two runs only when no pointer file resolved. In each directory it takes only
            // the automation-* subfolder whose name sorts last, such as automation-20240102 over
            // automation-20240101, and returns the first matching DLL in it. If that folder has
            // none, it moves to the next directory.
            foreach (string dir in GetCandidateDirectories())
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                DirectoryInfo latest = Directory.GetDirectories(dir, "automation-*")
                    .Select(path => new DirectoryInfo(path))
                    .OrderByDescending(info => info.Name)
                    .FirstOrDefault();
                if (latest != null)
                {
                    FileInfo dll = latest.GetFiles("JalraRel.C3D.Automation.*.dll").FirstOrDefault();
                    if (dll != null)
                    {
                        return (dll.FullName, Path.GetFileNameWithoutExtension(dll.Name));
                    }
                }
            }
            // Both values null signal that nothing was found, which HandleRequest reports as the
            // no-DLL error.
            return (DllPath: null, AssemblyName: null);
        }

        private static string[] GetCandidateDirectories()
        {
            List<string> dirs = new List<string>();
            // Search order is the deploy environment variable, then the folder of the running
            // assembly with its parent and grandparent, then fixed folders under the user profile.
            string deployDir = Environment.GetEnvironmentVariable("JALRAREL_C3D_DEPLOY");
            if (!string.IsNullOrWhiteSpace(deployDir))
            {
                dirs.Add(deployDir);
            }
            // Any exception while resolving the assembly location drops only the assembly-relative
            // entries, so the environment and profile paths are still searched.
            try
            {
                string assemblyDir = Path.GetDirectoryName(typeof(AutomationHotReload).Assembly.Location);
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    dirs.Add(assemblyDir);
                    string parentDir = Path.GetDirectoryName(assemblyDir);
                    if (!string.IsNullOrEmpty(parentDir))
                    {
                        dirs.Add(parentDir);
                        string grandParentDir = Path.GetDirectoryName(parentDir);
                        if (!string.IsNullOrEmpty(grandParentDir))
                        {
                            dirs.Add(grandParentDir);
                        }
                    }
                }
            }
            catch
            {
            }
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dirs.Add(Path.Combine(userProfile, "Test-MA-2", "civil3d", "plugin", "shell", "deploy"));
            dirs.Add(Path.Combine(userProfile, "Test-MA-2", "civil3d", "plugin", "shell", "deploy", "latest"));
            dirs.Add(Path.Combine(userProfile, "Test-MA-2", "plugins", "civil3d-unified-mcp", "deploy"));
            dirs.Add(Path.Combine(userProfile, "Test-MA-2", "plugins", "civil3d-unified-mcp", "deploy", "latest"));
            // Duplicates are removed ignoring case, so a folder reached two ways is searched only
            // once per pass.
            return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
