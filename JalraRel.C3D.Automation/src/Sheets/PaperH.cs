using Autodesk.AutoCAD.DatabaseServices;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>
    /// Paper viewport coordinate helpers.
    /// Viewport size on the layout is in paper units (mm on ISO sheets, inches on ANSI sheets);
    /// profile ViewHeight is in alignment/model units.
    /// </summary>
    internal static class PaperH
    {
        public const double MmPerInch = 25.4;

        /// <summary>Guess whether the layout's paper width/height numbers are mm or inches.</summary>
        public static string DetectUnits(double w, double h)
        {
            // Any side over 100 means millimetres; ANSI sheets stay below that in inches, e.g. 36
            // x 24 gives "inches".
            return (w > 100 || h > 100) ? "mm" : "inches"; // ISO A1 long side is 841 mm
        }

        /// <summary>Ratio sanity check: plot span much larger than the layout span suggests the layout is in metres.</summary>
        public static bool LayoutUnitsAreMeters(double plotSpan, double layoutSpan)
        {
            // For example, a plot span of 841 and a layout span of 0.5 is below 841 / 20 = 42.05,
            // so the layout counts as metres.
            return plotSpan > 50.0 && layoutSpan > 0.0 && layoutSpan < plotSpan / 20.0;
        }
    }
}
