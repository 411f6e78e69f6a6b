/*
 * Guesses paper units from sheet size and flags sheets far wider than they are tall.
 */
namespace AlignmentExport
{
    internal static class DrawingUnits
    {
        public const double MillimetersPerInch = 25.4;

        /// <summary>Guess the paper units from the reported sheet size.</summary>
        public static string GetDrawingUnits(double paperWidth, double paperHeight)
        {
            return paperWidth > 100 || paperHeight > 100 ? "mm" : "inches";
        }

        /// <summary>
        /// Example: width 400 and height 15 qualifies, since 15 is under 20.
        /// </summary>
        public static bool IsElongatedSheet(double width, double height)
        {
            return width > 50 && height > 0 && height < width / 20;
        }
    }
}
