using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalraRel.C3D.Automation.Sheets
{
    /// <summary>Metadata embedded in a viewport-boundary polyline (XData 'TT_VIEWBOX').</summary>
    internal sealed class VpBoxInfo
    {
        public string AlignmentName { get; set; } = "";
        public double StartStation  { get; set; }
        public double EndStation    { get; set; }
        public Extents3d Extents    { get; set; }
    }

    /// <summary>Read viewport-boundary XData.</summary>
    internal static class VpBoxReader
    {
        private const string RegAppName = "TT_VIEWBOX";

        /// <summary>
        /// Try to parse proposal XData from a boundary polyline. At least six entries are required:
        ///   [1] alignment name
        ///   [4] stationStart
        ///   [5] stationEnd
        /// </summary>
        public static VpBoxInfo TryRead(Entity ent)
        {
            ResultBuffer rb = ent.GetXDataForApplication(RegAppName);
            if (rb == null) return null;

            // Collect all items before indexing.
            var items = new List<TypedValue>();
            foreach (TypedValue tv in rb) items.Add(tv);
            // Indexes 1, 4 and 5 are read positionally, so fewer than six entries means the record
            // is not a viewbox record.
            if (items.Count < 6) return null;

            string alignmentName = items[1].Value?.ToString() ?? "";
            // Invariant culture keeps string-stored stations like "12.5" independent of the
            // machine locale. A value that cannot be converted throws instead of returning null.
            double stationStart  = Convert.ToDouble(items[4].Value, CultureInfo.InvariantCulture);
            double stationEnd    = Convert.ToDouble(items[5].Value, CultureInfo.InvariantCulture);
            // The bounds come from the polyline geometry itself, not from the XData.
            Extents3d ext        = ent.GeometricExtents;

            return new VpBoxInfo
            {
                AlignmentName = alignmentName,
                StartStation  = stationStart,
                EndStation    = stationEnd,
                Extents       = ext,
            };
        }
    }
}
