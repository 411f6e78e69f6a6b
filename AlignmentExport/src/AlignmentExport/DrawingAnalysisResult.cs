/*
 * Defines the JSON-shaped records that report a road-drawing analysis. One top-level result object
 * holds flags, widths, counts, name lists and bounding extents, and it nests small record types
 * for dimension clusters, subassembly entries, text samples and driveway entries in lists.
 * Newtonsoft.Json writes each property under the key in its JsonProperty attribute, so the JSON
 * contract follows those strings rather than the C# names. Every collection starts empty and the
 * bounding box starts inverted, so a result can be filled in step by step and serialized at any
 * point.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;


namespace AlignmentExport
{
    /// <summary>Result of analysing the road geometry in the drawing.</summary>
    public class DrawingAnalysisResult
    {
        /// <summary>
        /// Starts as true, so a result reports success unless code sets it to false.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; } = true;

        /// <summary>
        /// Defaults to the fixed tag "analyze_drawing", which names this kind of result in the JSON
        /// unless it is overwritten.
        /// </summary>
        [JsonProperty("action")]
        public string Action { get; set; } = "analyze_drawing";

        /// <summary>
        /// Has no initializer, so it stays null until assigned, unlike RoadClass and
        /// RoadEnvironment, which start as empty strings.
        /// </summary>
        [JsonProperty("summary")]
        public string Summary { get; set; }

        // ── Road-class inference ─────────────────────────────────────────
        [JsonProperty("roadClass")]
        public string RoadClass { get; set; } = "";

        [JsonProperty("roadEnvironment")]
        public string RoadEnvironment { get; set; } = "";

        // ── Lane & corridor widths ───────────────────────────────────────
        [JsonProperty("laneCount")]
        public int LaneCount { get; set; }

        [JsonProperty("laneWidth")]
        public double LaneWidth { get; set; }

        [JsonProperty("sidewalkWidth")]
        public double SidewalkWidth { get; set; }

        [JsonProperty("curbWidth")]
        public double CurbWidth { get; set; }

        [JsonProperty("halfRoadWidth")]
        public double HalfRoadWidth { get; set; }

        // ── ROW ──────────────────────────────────────────────────────────
        [JsonProperty("totalROW")]
        public double TotalRow { get; set; }

        [JsonProperty("carriagewayWidthFromCurbs")]
        public double CarriagewayWidthFromCurbs { get; set; }

        [JsonProperty("backOfCurbWidth")]
        public double BackOfCurbWidth { get; set; }

        /// <summary>
        /// The attributes fix the JSON keys: MeasuredRow is written as "measuredROW" and TotalRow
        /// as "totalROW". Renaming either property leaves the output key unchanged.
        /// </summary>
        [JsonProperty("measuredROW")]
        public double MeasuredRow { get; set; }

        // ── Geometry counts ──────────────────────────────────────────────
        [JsonProperty("curbFaceCount")]
        public int CurbFaceCount { get; set; }

        [JsonProperty("curbBackCount")]
        public int CurbBackCount { get; set; }

        [JsonProperty("sidewalkCount")]
        public int SidewalkCount { get; set; }

        [JsonProperty("rowLineCount")]
        public int RowLineCount { get; set; }

        [JsonProperty("laneMarkCount")]
        public int LaneMarkCount { get; set; }

        /// <summary>
        /// Kept separate from LaneCount, and nothing in this class links the two. Both serialize as
        /// 0 when never assigned.
        /// </summary>
        [JsonProperty("inferredLaneCountFromMarkings")]
        public int InferredLaneCountFromMarkings { get; set; }

        /// <summary>
        /// These flags and the counts above default to false and 0. The JSON therefore always
        /// contains every key, even when no analysis step set it.
        /// </summary>
        [JsonProperty("hasCurb")]
        public bool HasCurb { get; set; }

        [JsonProperty("hasSidewalk")]
        public bool HasSidewalk { get; set; }

        [JsonProperty("hasGuardRail")]
        public bool HasGuardRail { get; set; }

        [JsonProperty("hasBridge")]
        public bool HasBridge { get; set; }

        [JsonProperty("hasRetWall")]
        public bool HasRetWall { get; set; }

        [JsonProperty("hasBikeLane")]
        public bool HasBikeLane { get; set; }

        [JsonProperty("hasMedian")]
        public bool HasMedian { get; set; }

        [JsonProperty("hasDitch")]
        public bool HasDitch { get; set; }

        // ── Discovered corridors/assemblies ──────────────────────────────
        [JsonProperty("alignments")]
        public System.Collections.Generic.List<string> Alignments { get; set; } = new();

        /// <summary>
        /// Initialized to empty lists so that unfilled categories serialize as [] rather than null,
        /// and callers can Add without a null check.
        /// </summary>
        [JsonProperty("surfaces")]
        public System.Collections.Generic.List<string> Surfaces { get; set; } = new();

        [JsonProperty("corridors")]
        public System.Collections.Generic.List<string> Corridors { get; set; } = new();

        [JsonProperty("assemblies")]
        public System.Collections.Generic.List<string> Assemblies { get; set; } = new();

        // Detailed subassembly info from corridor regions
        [JsonProperty("subassemblyInfo")]
        public System.Collections.Generic.List<SubassemblyInfo> SubassemblyInfo { get; set; } = new();

        // ── Viewports ────────────────────────────────────────────────────
        [JsonProperty("viewFrameGroups")]
        public System.Collections.Generic.List<string> ViewFrameGroups { get; set; } = new();

        /// <summary>
        /// Stored independently of ViewFrameGroups.Count. Whoever fills the result must keep the
        /// two consistent.
        /// </summary>
        [JsonProperty("viewFrameCount")]
        public int ViewFrameCount { get; set; }

        [JsonProperty("hasProfileView")]
        public bool HasProfileView { get; set; }

        [JsonProperty("profileViewCount")]
        public int ProfileViewCount { get; set; }

        // ── Dimensions ───────────────────────────────────────────────────
        [JsonProperty("dimClusters")]
        public System.Collections.Generic.List<DimensionCluster> DimClusters { get; set; } = new();

        [JsonProperty("dimLabels")]
        public System.Collections.Generic.List<string> DimLabels { get; set; } = new();

        /// <summary>
        /// A plain list, so a repeated value stays as a separate entry. DimClusters instead pairs
        /// each value with a count.
        /// </summary>
        [JsonProperty("allDimValues")]
        public System.Collections.Generic.List<double> AllDimValues { get; set; } = new();

        // ── Driveways ───────────────────────────────────────────────────
        [JsonProperty("drivewaySummary")]
        public System.Collections.Generic.List<DrivewaySummary> DrivewaySummary { get; set; } = new();

        // ── Other objects ───────────────────────────────────────────────
        [JsonProperty("streetFurniture")]
        public System.Collections.Generic.Dictionary<string, int> StreetFurniture { get; set; } = new();

        /// <summary>
        /// Newtonsoft writes each string-to-int dictionary as a JSON object whose keys are the
        /// dictionary keys. Keys must be unique, because Dictionary rejects a duplicate Add.
        /// </summary>
        [JsonProperty("blockNames")]
        public System.Collections.Generic.Dictionary<string, int> BlockNames { get; set; } = new();

        [JsonProperty("layerCounts")]
        public System.Collections.Generic.Dictionary<string, int> LayerCounts { get; set; } = new();

        [JsonProperty("typeCounts")]
        public System.Collections.Generic.Dictionary<string, int> TypeCounts { get; set; } = new();

        [JsonProperty("textSamples")]
        public System.Collections.Generic.List<TextSample> TextSamples { get; set; } = new();

        // ── Road name hints ──────────────────────────────────────────────
        [JsonProperty("roadNameHints")]
        public System.Collections.Generic.List<string> RoadNameHints { get; set; } = new();

        // ── Bounding box ─────────────────────────────────────────────────
        [JsonProperty("minX")]
        public double MinX { get; set; } = double.MaxValue;

        /// <summary>
        /// The minimums start at double.MaxValue and the maximums at double.MinValue, the most
        /// negative double. The first real coordinate therefore replaces both. For example,
        /// Math.Min(double.MaxValue, 12.5) gives 12.5 for MinX. If no coordinate is ever recorded,
        /// MinX stays greater than MaxX, which marks the box as empty.
        /// </summary>
        [JsonProperty("minY")]
        public double MinY { get; set; } = double.MaxValue;

        /// <summary>
        /// double.MinValue is the most negative finite double, not the smallest positive one, so it
        /// serves as the starting value for a running maximum.
        /// </summary>
        [JsonProperty("maxX")]
        public double MaxX { get; set; } = double.MinValue;

        [JsonProperty("maxY")]
        public double MaxY { get; set; } = double.MinValue;
    }

    /// <summary>A dimension value cluster.</summary>
    public class DimensionCluster
    {
        /// <summary>
        /// Value is the dimension value, and Count is how many times it occurred as stored. Label
        /// has no default and serializes as null when unset.
        /// </summary>
        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }

    /// <summary>Detailed subassembly info from a corridor region.</summary>
    public class SubassemblyInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("side")]
        public string Side { get; set; }

        [JsonProperty("width")]
        public double Width { get; set; }

        /// <summary>
        /// Serialized under the key "type" although the property is named ComponentType.
        /// </summary>
        [JsonProperty("type")]
        public string ComponentType { get; set; }
    }

    /// <summary>Text sample from drawing.</summary>
    public class TextSample
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("layer")]
        public string Layer { get; set; }
    }

    /// <summary>Driveway/crossing summary.</summary>
    public class DrivewaySummary
    {
        /// <summary>
        /// The handle is kept as a string and is written to the JSON as given.
        /// </summary>
        [JsonProperty("handle")]
        public string Handle { get; set; }

        [JsonProperty("centreX")]
        public double CentreX { get; set; }

        [JsonProperty("centreY")]
        public double CentreY { get; set; }

        [JsonProperty("perimeter")]
        public double Perimeter { get; set; }

        /// <summary>
        /// Defaults to false, so a driveway entry counts as existing unless this is set.
        /// </summary>
        [JsonProperty("isNew")]
        public bool IsNew { get; set; }
    }
}
