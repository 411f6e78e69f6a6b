/*
 * Gives each known road layer a fixed AutoCAD Color Index, looking names up case-insensitively and
 * using 7 for blank or unlisted layers. GetLayerColor wraps that index in a Color set by ACI.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;

namespace AlignmentExport
{
    internal static class LayerColorMap
    {
        public const string CenterlineLayer = "C-ROAD-CL-N";
        public const string MarkingLayer = "C-ROAD-MRKG-BW33-60%";
        public const string PavementEdgeLayer = "C-ROAD-EP-N";
        public const string CurbBackLayer = "C-ROAD-CURB-BACK-N";
        public const string CurbFaceLayer = "C-ROAD-CURB-FACE-N";
        public const string SidewalkLayer = "C-ROAD-SWLK-N";

        /// <summary>
        /// Keys are case-insensitive, so "c-road-cl-n" also gets 2; both curb layers share 1.
        /// </summary>
        private static readonly Dictionary<string, short> LayerColors = new Dictionary<string, short>(StringComparer.OrdinalIgnoreCase)
        {
            [CenterlineLayer] = 2,
            [MarkingLayer] = 7,
            [PavementEdgeLayer] = 4,
            [CurbBackLayer] = 1,
            [CurbFaceLayer] = 1,
            [SidewalkLayer] = 34
        };

        public static short GetLayerColorIndex(string layer)
        {
            // Blank names are caught first because a Dictionary lookup throws on a null key.
            if (string.IsNullOrWhiteSpace(layer))
            {
                return 7;
            }
            if (!LayerColors.TryGetValue(layer, out short result))
            {
                return 7;
            }
            return result;
        }

        public static Color GetLayerColor(string layer)
        {
            return Color.FromColorIndex(ColorMethod.ByAci, GetLayerColorIndex(layer));
        }
    }
}
