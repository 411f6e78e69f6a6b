/*
 * Finds a stamped automation DLL on disk, loads it with Assembly.LoadFrom, starts its pipe server
 * and forwards direct requests to it, all through reflection. EnsurePipeStarted probes disk for
 * the newest build, stops the servers in any automation assemblies already loaded, and starts the
 * new build's server. DispatchRequest probes through a short-lived cache, reloads when the probed
 * path differs from the loaded one, and then invokes a cached HandleRequestDirect method. A newer
 * build is loaded from its own path alongside earlier copies, which are only told to stop.
 * StopProfilePipes clears the loaded-assembly, handle and probe caches, so the next call resolves
 * everything again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace App.SweptPath
{
    internal static class AutomationLoader
    {
        /// <summary>
        /// The assembly whose server was last started and the DLL path it came from; both stay null
        /// until a start call returns and are cleared by StopProfilePipes.
        /// </summary>
        private static Assembly _automationAssembly;
        private static string _automationLoadedFrom;
        private static readonly object _deployProbeLock = new object();
        /// <summary>
        /// Environment.TickCount at the last cached probe, or -1 when the cache is empty or
        /// invalidated.
        /// </summary>
        private static int _deployProbeTickCount = -1;
        private static (string DllPath, string Stamp) _deployProbeCached = (null, null);
        private static readonly int _deployProbeCacheTtlMs = ReadDeployProbeCacheTtlMs();

        /// <summary>
        /// A missing, non-integer or negative value gives 1000 ms; 0 turns caching off, because a
        /// result is reused only while its age is below the TTL.
        /// </summary>
        private static int ReadDeployProbeCacheTtlMs()
        {
            string env = Environment.GetEnvironmentVariable("JALRAREL_C3D_HOTRELOAD_TTL_MS");
            if (int.TryParse(env, out var ms) && ms >= 0)
                return ms;
            return 1000;
        }

        /// <summary>
        /// Reuses the last probe while it is younger than the TTL, otherwise probes again under the
        /// lock. Only a found DLL is reused, so a probe that found nothing repeats on every call.
        /// The unchecked subtraction keeps the age correct across a TickCount wrap. With the
        /// default 1000 ms, a probe at tick 5000 is reused at 5600 (age 600) but redone at 6200
        /// (age 1200).
        /// </summary>
        private static (string DllPath, string Stamp) CachedDeployProbe(string pluginFolder)
        {
            lock (_deployProbeLock)
            {
                int now = Environment.TickCount;
                if (_deployProbeTickCount >= 0
                    && _deployProbeCached.DllPath != null
                    && unchecked(now - _deployProbeTickCount) < _deployProbeCacheTtlMs)
                    return _deployProbeCached;

                _deployProbeCached = ResolveLatestAutomationDll(pluginFolder);
                _deployProbeTickCount = now;
                return _deployProbeCached;
            }
        }

        private static void InvalidateDeployProbeCache()
        {
            lock (_deployProbeLock) _deployProbeTickCount = -1;
        }

        /// <summary>
        /// Prefers the McpServerCommand type by full name; otherwise takes the first type exposing
        /// a matching HandleRequestDirect method. GetTypes can throw when some types fail to load,
        /// and in that case no type is returned.
        /// </summary>
        private static Type ResolveAutomationType(Assembly asm)
        {
            Type byName = asm.GetType("JalraRel.C3D.Automation.Commands.McpServerCommand", false);
            if (byName != null)
                return byName;
            try
            {
                foreach (Type type in asm.GetTypes())
                {
                    if (ResolveAgentOsStartProfilePipe(type) != null)
                        return type;
                }
            }
            catch
            {
                // ignore assembly type enumeration issues
            }
            return null;
        }

        /// <summary>
        /// Matches a static method named HandleRequestDirect with two parameters, the second a
        /// string; this is the entry DispatchRequest invokes with (doc, request).
        /// </summary>
        private static MethodInfo ResolveAgentOsStartProfilePipe(Type type)
        {
            try
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                {
                    if (!string.Equals(method.Name, "HandleRequestDirect", StringComparison.Ordinal))
                        continue;
                    ParameterInfo[] ps = method.GetParameters();
                    if (ps.Length != 2 || ps[1].ParameterType != typeof(string))
                        continue;
                    return method;
                }
            }
            catch
            {
                // ignore reflection candidate issues
            }
            return null;
        }

        /// <summary>
        /// Returns a one-line status for the editor instead of throwing. An exception raised inside
        /// the invoked start method arrives wrapped, so its InnerException message is reported.
        /// This path probes disk without the cache and so always sees the newest build.
        /// </summary>
        public static string EnsurePipeStarted(Document doc)
        {
            if (doc == null)
                return "Profiles: skipped (no active drawing).";

            try
            {
                string folder = Path.GetDirectoryName(typeof(AutomationPlugin).Assembly.Location);
                if (string.IsNullOrEmpty(folder))
                    return "Profiles: plugin folder unknown.";

                (string dllPath, string stamp) = ResolveLatestAutomationDll(folder);
                if (dllPath == null)
                    return "Profiles: JalraRel.C3D.Automation.dll not found — run build-automation.ps1.";

                // A loaded assembly from this exact path means nothing is reloaded. A different
                // path means a newer build, so every loaded automation assembly's server is
                // stopped before the new one starts.
                bool sameAssembly = _automationAssembly != null
                    && string.Equals(_automationLoadedFrom, dllPath, StringComparison.OrdinalIgnoreCase);
                if (sameAssembly)
                    return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";

                if (_automationAssembly != null)
                    ReleaseAssemblyServers();

                Assembly asm = Assembly.LoadFrom(dllPath);
                Type type = ResolveAutomationType(asm);
                if (type == null)
                    return $"Profiles: McpServerCommand not found in {Path.GetFileName(dllPath)}.";

                MethodInfo mi = ResolveStartMethod(type);
                if (mi == null)
                    return "Profiles: start method not found — rebuild Automation.dll.";

                // A static start method receives the document, with any further parameters left at
                // their defaults; an instance start method is called with no arguments on a fresh instance.
                object target = mi.IsStatic ? null : Activator.CreateInstance(type);
                if (mi.IsStatic)
                    mi.Invoke(null, mi.GetParameters()
                        .Select((p, i) => i == 0 ? (object)doc : (p.HasDefaultValue ? p.DefaultValue : null))
                        .ToArray());
                else
                    mi.Invoke(target, null);

                // Recorded only after the start call returns, so a failed start leaves the old
                // path in place and the next call tries the load again.
                _automationAssembly = asm;
                _automationLoadedFrom = dllPath;
                return "UP  \\\\.\\pipe\\JalraRel_C3D_AutoCorridor  (profiles / surfaces / corridors)";
            }
            catch (Exception ex)
            {
                string msg = ex.InnerException?.Message ?? ex.Message;
                return "Profiles: failed to start — " + msg;
            }
        }

        public static void StopProfilePipes()
        {
            try
            {
                ReleaseAssemblyServers();
            }
            catch
            {
                // ignore unload-time reflection failures
            }
            finally
            {
                // The finally block resets the state even when stopping failed; invalidating the
                // probe makes the next dispatch look at disk again.
                _automationAssembly = null;
                _automationLoadedFrom = null;
                _automationStamp = null;
                _automationHandleMethod = null;
                InvalidateDeployProbeCache();
            }
        }

        /// <summary>
        /// Walks every assembly in the AppDomain whose simple name starts with the automation
        /// prefix, which includes earlier stamped copies loaded from other paths. On each one it
        /// calls a static parameterless stop method, AgentOsStopProfilePipe when present and
        /// StopServerInternal otherwise. A failure in one assembly does not stop the loop.
        /// </summary>
        private static void ReleaseAssemblyServers()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    string simpleName = asm.GetName().Name ?? string.Empty;
                    if (!simpleName.StartsWith("JalraRel.C3D.Automation", StringComparison.OrdinalIgnoreCase))
                        continue;
                    Type type = ResolveAutomationType(asm);
                    if (type == null)
                        continue;
                    MethodInfo stop = type.GetMethod(
                        "AgentOsStopProfilePipe",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                        ?? type.GetMethod(
                            "StopServerInternal",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    stop?.Invoke(null, null);
                }
                catch
                {
                    // ignore per-assembly stop failures
                }
            }
        }

        /// <summary>
        /// Every return is a JSON string, errors included. The cached probe keeps frequent requests
        /// from scanning the disk each time. When the probe points somewhere other than the loaded
        /// path, EnsurePipeStarted reloads first and its status text is discarded.
        /// </summary>
        public static string DispatchRequest(Document doc, string request)
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(AutomationPlugin).Assembly.Location) ?? string.Empty;
                (string dllPath, string stamp) = CachedDeployProbe(folder);
                if (dllPath == null)
                    return "{\"success\":false,\"message\":\"Run build-automation.ps1 — no stamped JalraRel.C3D.Automation.*.dll found.\"}";

                if (!string.Equals(_automationLoadedFrom, dllPath, StringComparison.OrdinalIgnoreCase))
                    EnsurePipeStarted(doc);

                MethodInfo handle = ResolveSyncTarget(dllPath);
                if (handle == null)
                    return "{\"success\":false,\"message\":\"HandleRequestDirect entry point not found in stamped automation DLL. Re-run build-automation.ps1.\"}";

                // The resolved method is static, so it is invoked without a target.
                object result = handle.Invoke(null, new object[] { doc, request });
                return result as string ?? "{\"success\":false,\"message\":\"HandleRequestDirect returned null.\"}";
            }
            catch (Exception ex)
            {
                string msg = ex.InnerException?.Message ?? ex.Message;
                // Backslashes are doubled and double quotes become single quotes so the message
                // stays inside the JSON string; for example C:\a "b" becomes C:\\a 'b'.
                return $"{{\"success\":false,\"message\":\"Automation dispatch error: {msg.Replace("\\", "\\\\").Replace("\"", "'")}\"}}";
            }
        }

        /// <summary>
        /// Resolved HandleRequestDirect method, keyed by the DLL path stored in _automationStamp.
        /// </summary>
        private static MethodInfo _automationHandleMethod;
        private static string _automationStamp;

        /// <summary>
        /// Returns the cached method when the path matches. Otherwise it loads the path again,
        /// where LoadFrom returns the assembly already loaded for a path it has seen, and resolves
        /// the method anew. A null result is not cached.
        /// </summary>
        private static MethodInfo ResolveSyncTarget(string dllPath)
        {
            if (_automationHandleMethod != null
                && string.Equals(_automationStamp, dllPath, StringComparison.OrdinalIgnoreCase))
                return _automationHandleMethod;

            Assembly asm = Assembly.LoadFrom(dllPath);
            Type type = ResolveAutomationType(asm);
            if (type == null)
                return null;

            MethodInfo directly = ResolveAgentOsStartProfilePipe(type);
            if (directly != null)
            {
                _automationStamp = dllPath;
                _automationHandleMethod = directly;
            }
            return directly;
        }

        /// <summary>
        /// Order of preference: AgentOsStartProfilePipe(1 arg), StartServerCore(2 args), then
        /// public instance StartServer().
        /// </summary>
        private static MethodInfo ResolveStartMethod(Type type)
        {
            // The first two passes search public and non-public static methods and match only name
            // and parameter count, so any overload with that count qualifies.
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                ParameterInfo[] ps = method.GetParameters();
                if (method.Name == "AgentOsStartProfilePipe" && ps.Length == 1)
                    return method;
            }

            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
            {
                ParameterInfo[] ps = method.GetParameters();
                if (method.Name == "StartServerCore" && ps.Length == 2)
                    return method;
            }

            return type.GetMethod(
                "StartServer",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                Type.EmptyTypes,
                null);
        }

        /// <summary>
        /// Takes the first directory in search order that yields a DLL, whether from its marker
        /// file or from its scan.
        /// </summary>
        private static (string DllPath, string Stamp) ResolveLatestAutomationDll(string pluginFolder)
        {
            foreach (string dir in SearchDirectories(pluginFolder))
            {
                (string dllPath, string stamp) = ReadLatestMarker(dir);
                if (dllPath != null)
                    return (dllPath, stamp);
            }

            return (null, null);
        }

        /// <summary>
        /// Search order: JALRAREL_C3D_DEPLOY, then the plugin folder, then its parent; the first
        /// directory that yields a DLL wins.
        /// </summary>
        private static string[] SearchDirectories(string pluginFolder)
        {
            // A plugin folder at a drive root has no parent, so only the folder itself is added.
            // Duplicates, such as a deploy folder equal to the plugin folder, are removed
            // case-insensitively and the first occurrence is kept.
            List<string> dirs = new List<string>();
            string deploy = Environment.GetEnvironmentVariable("JALRAREL_C3D_DEPLOY");
            if (!string.IsNullOrWhiteSpace(deploy))
                dirs.Add(deploy);

            if (!string.IsNullOrWhiteSpace(pluginFolder))
            {
                dirs.Add(pluginFolder);
                string parent = Path.GetDirectoryName(pluginFolder);
                if (!string.IsNullOrWhiteSpace(parent))
                    dirs.Add(parent);
            }

            return dirs
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Marker format is either "stamp|fileBaseName" or just "stamp"; e.g.
        /// "42|JalraRel.C3D.Automation.42" resolves to
        /// automation-42\JalraRel.C3D.Automation.42.dll.
        /// </summary>
        private static (string DllPath, string Stamp) ReadLatestMarker(string dir)
        {
            // A blank or missing directory yields nothing, so SearchDirectories moves on to the
            // next one.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return (null, null);

            // A marker that points at an existing DLL wins over the directory scan; a marker whose
            // DLL is missing falls through to the scan.
            string markerFile = Path.Combine(dir, "automation-latest.txt");
            if (File.Exists(markerFile))
            {
                string raw = File.ReadAllText(markerFile).Trim();
                string[] parts = raw.Split('|');
                if (parts.Length == 2)
                {
                    string stamp = parts[0].Trim();
                    string file = parts[1].Trim();
                    string dllPath = Path.Combine(dir, "automation-" + stamp, file + ".dll");
                    // In this form the second value returned is the file base name, not the stamp.
                    if (File.Exists(dllPath))
                        return (dllPath, file);
                }
                else
                {
                    // Anything other than exactly two '|'-separated parts is taken whole as the
                    // stamp; for example "7" resolves to automation-7\JalraRel.C3D.Automation.dll.
                    string stamp = raw;
                    string dllPath = Path.Combine(dir, "automation-" + stamp, "JalraRel.C3D.Automation.dll");
                    if (File.Exists(dllPath))
                        return (dllPath, "JalraRel.C3D.Automation");
                }
            }

            try
            {
                // Fallback: the newest matching DLL by last write time among the top-level files
                // of every automation-* subfolder, skipping any path containing a \ref\ segment.
                // Enumeration errors produce no result.
                string newest = Directory.GetDirectories(dir, "automation-*")
                    .SelectMany(d => Directory.GetFiles(d, "JalraRel.C3D.Automation*.dll"))
                    .Where(f => f.IndexOf("\\ref\\", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (newest != null)
                {
                    string baseName = Path.GetFileNameWithoutExtension(newest);
                    return (newest, baseName);
                }
            }
            catch
            {
                // ignore enumeration failures
            }

            return (null, null);
        }
    }
}
