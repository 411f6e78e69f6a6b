using System;

namespace RhinoMcp.Internal
{
    /// <summary>
    /// Shared constants for plug-in and handler.
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>
        /// Included in ping replies and the load log line.
        /// </summary>
        public const String Version = "2026.07.25-v1";
    }
}
