using System;
using Newtonsoft.Json.Linq;

namespace CadTools
{
    internal sealed class EntityEditor
    {
        public object Move(JObject p) => throw new NotImplementedException();
        public object Copy(JObject p) => throw new NotImplementedException();
        public object Rotate(JObject p) => throw new NotImplementedException();
        public object Scale(JObject p) => throw new NotImplementedException();
        public object Mirror(JObject p) => throw new NotImplementedException();
        public object Offset(JObject p) => throw new NotImplementedException();
        public object ArrayRectangular(JObject p) => throw new NotImplementedException();
        public object ArrayPolar(JObject p) => throw new NotImplementedException();
        public object Stretch(JObject p) => throw new NotImplementedException();
        public object Erase2(JObject p) => throw new NotImplementedException();
        public object Explode(JObject p) => throw new NotImplementedException();
    }
    internal sealed class GeometryCommands
    {
        public object MeasureDistance(JObject p) => throw new NotImplementedException();
        public object MeasureArea(JObject p) => throw new NotImplementedException();
        public object ListObjects(JObject p) => throw new NotImplementedException();
        public object IdentifyPoint(JObject p) => throw new NotImplementedException();
        public object SetLtscale(JObject p) => throw new NotImplementedException();
    }
    internal sealed class DrawingCommands
    {
        public object AddText(JObject p) => throw new NotImplementedException();
        public object AddMText(JObject p) => throw new NotImplementedException();
        public object CreateHatch(JObject p) => throw new NotImplementedException();
        public object DimLinear(JObject p) => throw new NotImplementedException();
        public object DimAligned(JObject p) => throw new NotImplementedException();
        public object DimRadius(JObject p) => throw new NotImplementedException();
        public object DimDiameter(JObject p) => throw new NotImplementedException();
        public object AddLeader(JObject p) => throw new NotImplementedException();
        public object AlignTextToCurve(JObject p) => throw new NotImplementedException();
    }
    internal sealed class SampleLayoutService
    {
        public object AnalyzeLayoutSample(JObject p) => throw new NotImplementedException();
        public object ImportLayoutSample(JObject p) => throw new NotImplementedException();
    }
    internal sealed class CivilLaneCommands
    {
        public object ListAlignments() => throw new NotImplementedException();
        public object DrawLanePolylines(JObject p) => throw new NotImplementedException();
    }
    internal sealed class IntersectionTools
    {
        public object SetupIntersection(JObject p) => throw new NotImplementedException();
        public object DefineApproach(JObject p) => throw new NotImplementedException();
        public object DrawIntersection(JObject p) => throw new NotImplementedException();
        public object DrawChannelizingIsland(JObject p) => throw new NotImplementedException();
        public object FilletCorner(JObject p) => throw new NotImplementedException();
    }
    internal sealed class XrefCommands
    {
        public object AttachXref(JObject p) => throw new NotImplementedException();
        public object ListXrefs(JObject p) => throw new NotImplementedException();
    }
    internal sealed class SweptPathService
    {
        public object ListDesignVehicles(JObject p) => throw new NotImplementedException();
        public object RunSweptPath(JObject p) => throw new NotImplementedException();
        public object CheckIntersection(JObject p) => throw new NotImplementedException();
    }
}
