/*
 * Holds the plugin's build version and target product year, and reports a mismatch only when a
 * known host year differs from that target.
 */
using System;

namespace App.SweptPath
{
    internal static class VersionInfo
    {
        public const string PluginVersion = "2026.06.20-v17";
        public const string BaseProductYear = "2025";

        public static string HostVersion;

        public static bool IsVersionMismatch
        {
            get => HostVersion != null
                && !HostVersion.StartsWith("unknown")
                && HostVersion != BaseProductYear;
        }
    }
}
