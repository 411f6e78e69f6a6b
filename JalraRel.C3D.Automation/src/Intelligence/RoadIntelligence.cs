/*
 * Defines plain data classes that hold the results of analyzing a road drawing and serialize to
 * JSON through Newtonsoft attributes. RoadIntelligence is the root object; it nests lists of
 * DimCluster, SubassemblyRecord, TextSample and DrivewayRecord plus name-to-count dictionaries. No
 * type here contains logic: every value is filled in by whatever builds the object. The
 * JsonProperty names fix the camelCase wire keys independently of the C# property names, and the
 * defaults let a freshly built result serialize without null collections.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Intelligence
{
    /// <summary>
    /// Root result object. Each JsonProperty key is what JSON consumers see, so renaming a C#
    /// property is harmless, while changing a key string breaks any reader expecting the old key.
    /// </summary>
    public class RoadIntelligence
    {
        /// <summary>
        /// Success starts true and Action starts at "analyze_drawing", so an untouched object still
        /// serializes as a successful result of that action; a failure must set Success to false
        /// explicitly.
        /// </summary>
        [JsonProperty("success")]            public bool                             Success             { get; set; } = true;
        [JsonProperty("action")]             public string                           Action              { get; set; } = "analyze_drawing";
        [JsonProperty("summary")]            public string                           Summary             { get; set; }
        [JsonProperty("roadClass")]          public string                           RoadClass           { get; set; } = "";
        [JsonProperty("roadEnvironment")]    public string                           RoadEnvironment     { get; set; } = "";
        /// <summary>
        /// Every collection starts empty rather than null, so callers can Add directly and a fresh
        /// object serializes them as [] or {}. Summary has no initializer and stays null until
        /// assigned, while RoadClass and RoadEnvironment start as empty strings.
        /// </summary>
        [JsonProperty("alignments")]         public List<string>                     Alignments          { get; set; } = new List<string>();
        [JsonProperty("surfaces")]           public List<string>                     Surfaces            { get; set; } = new List<string>();
        [JsonProperty("corridors")]          public List<string>                     Corridors           { get; set; } = new List<string>();
        [JsonProperty("assemblies")]         public List<string>                     Assemblies          { get; set; } = new List<string>();
        [JsonProperty("subassemblyInfo")]    public List<SubassemblyRecord>          SubassemblyInfo     { get; set; } = new List<SubassemblyRecord>();
        /// <summary>
        /// ViewFrameCount and ProfileViewCount are stored separately from ViewFrameGroups and
        /// HasProfileView, so nothing here keeps a count in step with its list or flag.
        /// </summary>
        [JsonProperty("viewFrameCount")]     public int                              ViewFrameCount      { get; set; }
        [JsonProperty("viewFrameGroups")]    public List<string>                     ViewFrameGroups     { get; set; } = new List<string>();
        [JsonProperty("hasProfileView")]     public bool                             HasProfileView      { get; set; }
        [JsonProperty("profileViewCount")]   public int                              ProfileViewCount    { get; set; }
        [JsonProperty("dimClusters")]        public List<DimCluster>                 DimClusters         { get; set; } = new List<DimCluster>();
        [JsonProperty("dimLabels")]          public List<string>                     DimLabels           { get; set; } = new List<string>();
        [JsonProperty("allDimValues")]       public List<double>                     AllDimValues        { get; set; } = new List<double>();
        [JsonProperty("laneCount")]          public int                              LaneCount           { get; set; }
        [JsonProperty("laneWidth")]          public double                           LaneWidth           { get; set; }
        [JsonProperty("sidewalkWidth")]      public double                           SidewalkWidth       { get; set; }
        [JsonProperty("curbWidth")]          public double                           CurbWidth           { get; set; }
        [JsonProperty("halfRoadWidth")]      public double                           HalfRoadWidth       { get; set; }
        [JsonProperty("totalROW")]           public double                           TotalROW            { get; set; }
        [JsonProperty("carriagewayWidthFromCurbs")] public double CarriagewayWidthFromCurbs { get; set; }
        [JsonProperty("backOfCurbWidth")]    public double                           BackOfCurbWidth     { get; set; }
        [JsonProperty("drivewaySummary")]    public List<DrivewayRecord>             DrivewaySummary     { get; set; } = new List<DrivewayRecord>();
        /// <summary>
        /// These dictionaries use the default string comparer, which is ordinal and case-sensitive,
        /// so keys that differ only in case are counted separately; each one serializes as a JSON
        /// object keyed by the dictionary key.
        /// </summary>
        [JsonProperty("streetFurniture")]    public Dictionary<string,int>           StreetFurniture     { get; set; } = new Dictionary<string,int>();
        [JsonProperty("hasCurb")]            public bool                             HasCurb             { get; set; }
        [JsonProperty("hasSidewalk")]        public bool                             HasSidewalk         { get; set; }
        [JsonProperty("hasGuardRail")]       public bool                             HasGuardRail        { get; set; }
        [JsonProperty("hasBridge")]          public bool                             HasBridge           { get; set; }
        [JsonProperty("hasRetWall")]         public bool                             HasRetWall          { get; set; }
        [JsonProperty("hasBikeLane")]        public bool                             HasBikeLane         { get; set; }
        [JsonProperty("hasMedian")]          public bool                             HasMedian           { get; set; }
        [JsonProperty("hasDitch")]           public bool                             HasDitch            { get; set; }
        [JsonProperty("blockNames")]         public Dictionary<string,int>           BlockNames          { get; set; } = new Dictionary<string,int>();
        [JsonProperty("layerCounts")]        public Dictionary<string,int>           LayerCounts         { get; set; } = new Dictionary<string,int>();
        [JsonProperty("typeCounts")]         public Dictionary<string,int>           TypeCounts          { get; set; } = new Dictionary<string,int>();
        [JsonProperty("textSamples")]        public List<TextSample>                 TextSamples         { get; set; } = new List<TextSample>();
        [JsonProperty("roadNameHints")]      public List<string>                     RoadNameHints       { get; set; } = new List<string>();
        [JsonProperty("measuredROW")]        public double                           MeasuredROW         { get; set; }
        [JsonProperty("curbFaceCount")]      public int                              CurbFaceCount       { get; set; }
        [JsonProperty("curbBackCount")]      public int                              CurbBackCount       { get; set; }
        [JsonProperty("sidewalkCount")]      public int                              SidewalkCount       { get; set; }
        [JsonProperty("rowLineCount")]       public int                              RowLineCount        { get; set; }
        [JsonProperty("laneMarkCount")]      public int                              LaneMarkCount       { get; set; }
        [JsonProperty("inferredLaneCountFromMarkings")] public int InferredLaneCountFromMarkings { get; set; }
        /// <summary>
        /// The extent starts inverted, with MinX at double.MaxValue and MaxX at double.MinValue, so
        /// the first point folded in with Math.Min and Math.Max replaces both; after a single point
        /// (3, 4), both corners become (3, 4). If no point is ever folded in, MinX stays greater
        /// than MaxX, which marks an empty extent, and those extreme values are what get
        /// serialized.
        /// </summary>
        [JsonProperty("minX")]               public double                           MinX                { get; set; } = double.MaxValue;
        [JsonProperty("minY")]               public double                           MinY                { get; set; } = double.MaxValue;
        [JsonProperty("maxX")]               public double                           MaxX                { get; set; } = double.MinValue;
        [JsonProperty("maxY")]               public double                           MaxY                { get; set; } = double.MinValue;
    }

    /// <summary>
    /// Pairs a dimension Value with a Count and a Label; the class itself enforces neither unique
    /// Values across the DimClusters list nor a positive Count.
    /// </summary>
    public class DimCluster
    {
        [JsonProperty("value")] public double Value { get; set; }
        [JsonProperty("count")] public int    Count { get; set; }
        [JsonProperty("label")] public string Label { get; set; }
    }

    /// <summary>
    /// Describes one subassembly by Name, Side, Width and Type; Side and Type are free strings, so
    /// no set of allowed values is enforced here.
    /// </summary>
    public class SubassemblyRecord
    {
        [JsonProperty("name")]  public string Name  { get; set; }
        [JsonProperty("side")]  public string Side  { get; set; }
        [JsonProperty("width")] public double Width { get; set; }
        [JsonProperty("type")]  public string Type  { get; set; }
    }

    /// <summary>
    /// Holds one text string together with the layer it came from; RoadIntelligence keeps these in
    /// TextSamples.
    /// </summary>
    public class TextSample
    {
        [JsonProperty("text")]  public string Text  { get; set; }
        [JsonProperty("layer")] public string Layer { get; set; }
    }

    /// <summary>
    /// Records one driveway by its Handle, a centre point, a perimeter length and an IsNew flag;
    /// the JSON keys are spelled "centreX" and "centreY", and consumers must match that spelling.
    /// </summary>
    public class DrivewayRecord
    {
        /// <summary>
        /// Handle is kept as a string, so it serializes as a JSON string rather than a number.
        /// </summary>
        [JsonProperty("handle")]    public string Handle    { get; set; }
        [JsonProperty("centreX")]   public double CentreX   { get; set; }
        [JsonProperty("centreY")]   public double CentreY   { get; set; }
        [JsonProperty("perimeter")] public double Perimeter { get; set; }
        [JsonProperty("isNew")]     public bool    IsNew     { get; set; }
    }
}
