/*
 * Reads Corridor, GeometricModel and TemplateDrop properties so that a null argument or an
 * exception from the SDK gives a fallback value instead of propagating. Text falls back to an
 * empty string, stations to 0 and the edited flag to false.
 */
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Null-safe accessors for Corridor SDK properties.
    /// </summary>
    internal static class SafeCorridor
    {
        public static string GetName(Corridor corridor)
        {
            try { return corridor?.Name ?? ""; } catch { return ""; }
        }

        public static double GetStartStation(Corridor corridor)
        {
            try { return corridor != null ? corridor.StartDistance : 0; } catch { return 0; }
        }

        public static double GetEndStation(Corridor corridor)
        {
            try { return corridor != null ? corridor.EndDistance : 0; } catch { return 0; }
        }

        public static string GetFeatureName(Corridor corridor)
        {
            try { return corridor?.FeatureName ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Counts by enumerating TemplateDrops. A null corridor returns 0, but a failure during
        /// enumeration returns -1 and discards any partial count, so callers can tell an empty
        /// corridor from a failed read.
        /// </summary>
        public static int CountTemplateDrops(Corridor corridor)
        {
            if (corridor == null) return 0;
            int count = 0;
            try { foreach (var _ in corridor.TemplateDrops) count++; } catch { return -1; }
            return count;
        }

        /// <summary>
        /// Uses the same convention as CountTemplateDrops: 0 for a null model and -1 if walking
        /// Corridors throws.
        /// </summary>
        public static int CountInModel(GeometricModel model)
        {
            if (model == null) return 0;
            int count = 0;
            try { foreach (var _ in model.Corridors) count++; } catch { return -1; }
            return count;
        }

        public static string GetXmlFragment(Corridor corridor)
        {
            try { return corridor?.XmlFragment ?? ""; } catch { return ""; }
        }

        public static bool GetTemplateEdited(TemplateDrop drop)
        {
            try { return drop != null && drop.TemplateEdited; } catch { return false; }
        }
    }
}
