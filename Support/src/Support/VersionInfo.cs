using System;

namespace Support
{
    /// <summary>
    /// Single source of truth for the Navisworks UnifiedMcp plugin version.
    /// </summary>
    internal static class VersionInfo
    {
        /// <summary>
        /// Reported in the startup log and in every ping reply.
        /// </summary>
        public const string Version = "1.0.0";
    }
}
