/*
 * Adds a one-time AppDomain.AssemblyResolve hook. When normal probing fails, the hook looks for
 * the requested assembly by simple name, first in this DLL's folder and then in its Dependencies
 * subfolder.
 */
using System;
using System.IO;
using System.Reflection;

namespace Support
{
    /// <summary>
    /// Resolves assemblies (and optional <c>Dependencies/</c> copies) next to this DLL.
    /// </summary>
    internal static class AssemblyResolver
    {
        private static bool _wired;

        public static void RegisterResolver()
        {
            // Prevents subscribing the handler twice if RegisterResolver is called again.
            if (_wired)
                return;
            _wired = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveJalraRelAssembly;
        }

        private static Assembly ResolveJalraRelAssembly(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used and version and culture are ignored, so
            // "Newtonsoft.Json, Version=..." maps to Newtonsoft.Json.dll.
            var requested = new AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(requested))
                return null;

            var pluginDir = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            if (pluginDir == null)
                return null;

            var candidates = new[]
            {
                Path.Combine(pluginDir, requested + ".dll"),
                Path.Combine(pluginDir, "Dependencies", requested + ".dll"),
            };
            foreach (var path in candidates)
            {
                if (!File.Exists(path))
                    continue;
                try
                {
                    return Assembly.LoadFrom(path);
                }
                catch
                {
                    // Try next path
                }
            }

            // Returning null lets other resolvers try, or the load fails as it normally would.
            return null;
        }
    }
}
