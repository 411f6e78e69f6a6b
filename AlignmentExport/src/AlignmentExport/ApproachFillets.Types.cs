/*
 * Holds the helpers and value types the approach-fillet steps use to build JSON step results and
 * to gather their inputs. BuildStepJson merges a step's dependencies, outputs and an anonymous
 * payload into one indented JSON object, while SerializeDetailedStep builds a compact failure
 * record. Each collector method takes a small wrapper struct by ref and appends to the collection
 * inside it, so that collection must exist before the call. The larger structs gather layout
 * parameters and turn them into generic record objects for serialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlignmentExport
{
    public static partial class ApproachFillets
    {
        /// <summary>
        /// The payload's properties are copied after the fixed keys, so a payload property named
        /// success, step, dependsOn or produces replaces that key; for example, payload new {
        /// success = false } yields "success": false. A null produces becomes an empty array.
        /// </summary>
        private static string BuildStepJson(string step, string[] dependsOn, string[] produces, object payload)
        {
            JObject result = new JObject { ["success"] = true, ["step"] = step };
            result["dependsOn"] = new JArray((object[])dependsOn);
            result["produces"] = new JArray((object[])(produces ?? Array.Empty<string>()));
            // JObject.FromObject serializes the payload with default Newtonsoft settings, so
            // anonymous objects work and their property names become the JSON keys.
            foreach (var property in JObject.FromObject(payload).Properties()) result[property.Name] = property.Value;
            return result.ToString(Formatting.Indented);
        }

        private static string SerializeDetailedStep(string msg)
        {
            // Unlike BuildStepJson this is unindented, always reports success false, and the step
            // name is fixed.
            return JsonConvert.SerializeObject((object)new { success = false, step = "draw_detailed_t_intersection", message = msg });
        }
        private static readonly string[] BaseRoleNames = new string[7] { "cl", "ep", "curbFace", "sidewalk", "stopBar", "crosswalk", "pedRamp" };

        private static readonly string[] AllLayers = new string[3] { "curbBack", "curbReturn", "curbReturnBack" };
        /// <summary>
        /// A null list does nothing. Only JSON objects whose role is non-blank are kept, so
        /// strings, numbers and objects with a missing or whitespace role are skipped.
        /// collector.Roles must be non-null.
        /// </summary>
        private static void CollectRoleTokens(JArray items, ref EntityCollector collector)
        {
            if (items == null) return;
            foreach (JToken token in items)
            {
                JObject obj = token as JObject;
                if (obj == null) continue;
                if (!string.IsNullOrWhiteSpace((obj["role"])?.ToString())) collector.Roles.Add(obj);
            }
        }
        /// <summary>
        /// Maps name through Lookup and adds the mapped value at most once, comparing
        /// case-insensitively; with Lookup {"curbBack":"C-CURB"} and Names already holding
        /// "c-curb", nothing is added. A null Lookup, a missing key or a blank value adds nothing,
        /// and Names must be non-null.
        /// </summary>
        private static void AddMatchingName(string name, ref CurbLayerLookup lookup)
        {
            if (lookup.Lookup != null && lookup.Lookup.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) && !lookup.Names.Contains(value, StringComparer.OrdinalIgnoreCase)) lookup.Names.Add(value);
        }
        /// <summary>
        /// An object's handle is kept only if it is non-blank, its role does not contain "curb_",
        /// and the role either contains "ped_ramp" or is empty or missing. For example,
        /// "ped_ramp_left" is kept, "curb_ped_ramp" is dropped, "stopBar" is dropped, and an object
        /// with no role is kept. Bare string tokens are added only when allowStrings is set and are
        /// not checked for blanks; the HashSet drops repeats.
        /// </summary>
        private static void CollectHandles(JToken raw, bool allowStrings, ref EraseHandleSet items)
        {
            if (raw == null) return;
            JArray arr = raw as JArray;
            if (arr == null) return;
            foreach (JToken token in arr)
            {
                JObject obj = token as JObject;
                if (obj != null)
                {
                    string role = (obj["role"])?.ToString() ?? "";
                    string handle = (obj["handle"]?.ToString());
                    if (!string.IsNullOrWhiteSpace(handle) && role.IndexOf("curb_", StringComparison.OrdinalIgnoreCase) < 0 && (role.IndexOf("ped_ramp", StringComparison.OrdinalIgnoreCase) >= 0 || string.IsNullOrEmpty(role))) items.Handles.Add(handle);
                }
                else if (allowStrings && token.Type == JTokenType.String) items.Handles.Add(token.ToString());
            }
        }
        /// <summary>
        /// Input that is not an array is ignored, and elements that are not objects are skipped.
        /// </summary>
        private static void CollectObjects(JToken arr, ref JObjectList list)
        {
            JArray array = arr as JArray;
            if (array != null) foreach (JObject obj in array.OfType<JObject>()) list.Objects.Add(obj);
        }
        /// <summary>
        /// The sample count is length / 0.4 truncated, with a floor of 6; a length of 10 gives 25
        /// samples and a length of 1 gives 6. The samples are reversed before appending, so the
        /// accumulated path follows the travel direction.
        /// </summary>
        private static void SamplePoints(Curve curve, bool reverse, ref PathBuilder acc)
        {
            Point3d[] pts = SampleCurvePoints(curve, Math.Max(6, (int)(CurveOffsetHelper.GetCurveLength(curve) / 0.4)));
            if (reverse) Array.Reverse(pts);
            for (int i = 0; i < pts.Length; i++)
            {
                // A sample closer than 0.02 to the current last point is dropped. This includes a
                // curve's first sample against the previous curve's end, so chained curves share
                // their joint instead of doubling it.
                if (acc.Points.Count > 0 && acc.Points[acc.Points.Count - 1].DistanceTo(pts[i]) < 0.02) continue;
                acc.Points.Add(pts[i]);
            }
        }
        /// <summary>
        /// Fills only a key that is absent or holds JSON null, so existing values such as 0, false
        /// or "" stay. Bag must be non-null.
        /// </summary>
        private static void SetIfMissing(string code, JToken value, ref DefaultsHolder holder)
        {
            if (holder.Bag[code] == null || holder.Bag[code].Type == JTokenType.Null) holder.Bag[code] = value;
        }

        private struct NamedValue
        {
            public string Name;
            public double Value;
            public string Unit;

            public NamedValue(string name, double value, string unit)
            {
                Name = name;
                Value = value;
                Unit = unit;
            }
        }

        private struct CurbParams
        {
            public double EpOffset;
            public double LaneWidth;
            public double CurbFaceOffset;
            public double CurbBackOffset;
            public double SidewalkOffset;
            public double CurbFaceSize;
            public double CurbBackSize;
            public double SidewalkWidth;
            public double SidewalkOuterWidth;
            public bool HasCurbFace;
            public bool HasCurbBack;
            public bool HasSidewalkOuter;
            public string Label;
            public bool UseEpOffset;
            public bool HasCurbBackOffset;
            public bool UseSwOuterOffset;

            /// <summary>
            /// The nullable triple carries sizes only for enabled parts and null otherwise. The
            /// last three strings name where each offset came from; for example, with
            /// HasCurbBackOffset false and HasCurbBack true, the second label is
            /// "ep+curbFaceWidthM". Argument order fixes each value's position in the output
            /// record.
            /// </summary>
            public object BuildResult()
            {
                double? faceSize = HasCurbFace ? CurbFaceSize : (double?)null;
                double? backSize = HasCurbBack ? SidewalkWidth : (double?)null;
                double? outerSize = HasSidewalkOuter ? SidewalkOuterWidth : (double?)null;
                return new RampLayoutOutput<bool, bool, bool, double, double, double, double, double, double, NullableTriple<double?, double?, double?>, string, string, SegmentLabels<string, string, string>>(
                    HasCurbFace, HasCurbBack, HasSidewalkOuter, EpOffset, LaneWidth, CurbFaceOffset, CurbBackOffset, SidewalkOffset, CurbFaceSize,
                    new NullableTriple<double?, double?, double?>(faceSize, backSize, outerSize),
                    BuildSegmentLabel(), Label,
                    new SegmentLabels<string, string, string>(
                        UseEpOffset ? "epOffsetM" : "laneWidthM*lanesEachSide",
                        HasCurbBackOffset ? "curbBackOffsetM" : HasCurbBack ? "ep+curbFaceWidthM" : "ep (drawCurbBack:false)",
                        UseSwOuterOffset ? "sidewalkOuterOffsetM" : HasCurbBack ? "curbBack+sidewalkWidthM" : "ep+sidewalkWidthM"));
            }

            /// <summary>
            /// Parts are added in the fixed order face, back, outer, and "ep" is never among them,
            /// so any non-empty list gains a leading "ep". HasCurbFace plus HasSidewalkOuter gives
            /// "ep+curbFace+swOuter"; nothing enabled gives "ep".
            /// </summary>
            private string BuildSegmentLabel()
            {
                List<string> parts = new List<string>();
                if (HasCurbFace) parts.Add("curbFace");
                if (HasCurbBack) parts.Add("back");
                if (HasSidewalkOuter) parts.Add("swOuter");
                if (parts.Count == 0) return "ep";
                if (!parts.Contains("ep")) parts.Insert(0, "ep");
                return string.Join("+", parts);
            }
        }

        private class ApproachEntity
        {
            public string Role;
            public string Handle;
            public string Side;
            public double Distance;
            public string Orientation;
        }

        private struct CrosswalkSettings
        {
            public bool HasPrimary;
            public bool HasSecondary;
            public bool IsRight;
            public bool IsMirrored;
            public bool IsReversed;
            public double Start;
            public double End;
            public double Length;
            public double Radius;
            public double Angle;
            public double Sweep;
            public double Offset;
            public string Kind;
            public string Family;
            public string Tag;
            public string Mode;

            /// <summary>
            /// Splits the fields into two records: Start, End and Tag go only to the primary
            /// record, and the arc and orientation values go to the secondary record.
            /// </summary>
            public object ToPayload()
            {
                return new DualPayload<PrimaryDetails<bool, double, double, string>, SecondaryDetails<bool, string, double, double, double, double, string, bool, double, bool, bool, string>>(
                    new PrimaryDetails<bool, double, double, string>(HasPrimary, Start, End, Tag),
                    new SecondaryDetails<bool, string, double, double, double, double, string, bool, double, bool, bool, string>(HasSecondary, Kind, Length, Radius, Angle, Sweep, Family, IsReversed, Offset, IsRight, IsMirrored, Mode));
            }
        }

        private struct CornerSpec
        {
            public string Id;
            public string Corner;
            public string Face;
            public string Side;
            public string ServeCrosswalk;
            public string Orientation;
            public string IntoRoad;
            public string AnchorMode;
            public bool? RampAtCurb;

            public object ToJsonObject()
            {
                return new CornerRecordData<string, string, string, string, string, string, string, string, bool?>(Id, Corner, Face, Side, ServeCrosswalk, Orientation, IntoRoad, AnchorMode, RampAtCurb);
            }
        }

        private struct RampOptions
        {
            public bool UseCurbLine;
            public bool UseSidewalk;
            public bool ShowLabels;
            public bool IncludeCurbBack;
            public bool CurbReturn;
            public bool Mirror;
            public bool Simplified;
            public string[] Roles;
            public CornerSpec[] Corners;
            public double CurbRadius;
            public double CurbWidth;
            public double CurbHeight;
            public double RampWidth;
            public double RampLength;
            public double SidewalkWidth;
            public double SidewalkDepth;
            public double EpWidth;
            public double LaneWidth;
            public double LaneCount;
            public double LanesEachSide;
            public double CurbBackOffset;
            public double EpOffset;
            public double CurbFaceWidth;
            public double CornerRadius;
            public double CurbTipOffset;
            public double SidewalkOuterOffset;
            public double? CurbReturnRadius;
            public double? CurbReturnLength;
            public double? RampRise;
            public string Name;
            public string Kind;
            public string Caption;
            public string Style;
            public string Role;
            public string Family;
            public string Tag;
            public string Mode;
            public string Orientation;
            public string Anchor;
            public string Surface;
            public string Origin;
            public string Note;
            public int Count;
            public short Priority;

            /// <summary>
            /// A null Corners yields a null corners entry rather than an empty array. The return
            /// and corner values are nested in SelectorRecord, and Mode appears both there and in
            /// the label set.
            /// </summary>
            public object ToRecord()
            {
                object[] corners = Corners?.Select(corner => corner.ToJsonObject()).ToArray();
                return new ParameterBundle<bool, string, string, string, string, string, double?, string[], object[], double, double, double, double, double, double, double, double, double, double, double, string, double?, bool, double, bool, string, int, string, double, double, bool, bool, bool, SelectorRecord<bool, string, double, double?, double, double, string, short>, LabelSet<string, string, string, string>>(
                    UseCurbLine, Name, Kind, Orientation, Origin, Note, RampRise, Roles, corners,
                    CurbRadius, CurbWidth, CurbHeight, RampLength, RampWidth, EpOffset, SidewalkWidth, SidewalkDepth, EpWidth, LaneWidth, CurbFaceWidth,
                    Caption, CurbReturnLength, Mirror, CurbBackOffset, Simplified, Surface, Count, Anchor, LaneCount, LanesEachSide,
                    UseSidewalk, ShowLabels, IncludeCurbBack,
                    new SelectorRecord<bool, string, double, double?, double, double, string, short>(CurbReturn, Style, CornerRadius, CurbReturnRadius, SidewalkOuterOffset, CurbTipOffset, Mode, Priority),
                    new LabelSet<string, string, string, string>(Role, Family, Tag, Mode));
            }
        }

        private struct CrossingSpec
        {
            public string Name;
            public string Label;
            public string Unit;
            public bool IsValid;
            public double Value;
            public double Min;
            public double Max;
            public double Scale;
            public double Precision;

            /// <summary>
            /// Value, Precision and Scale are rounded to four decimals (3.14159265 becomes 3.1416),
            /// while Min and Max pass through unrounded. Precision is placed before Scale in the
            /// output.
            /// </summary>
            public object ToObject()
            {
                return new RoundedRow<string, string, bool, string, double, double, double, double, double>(Name, Label, IsValid, Unit, Math.Round(Value, 4), Min, Max, Math.Round(Precision, 4), Math.Round(Scale, 4));
            }
        }

        private struct ApproachContext
        {
            public Point3d Origin;
            public double Start;
            public double End;
            public bool IsFlipped;
            public bool IsCurved;
        }

        private struct ApproachBand
        {
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
            public double Width;
            public double Height;
            public double Depth;
        }

        /// <summary>
        /// These wrappers are structs, so copying one copies only the reference to its collection.
        /// The ref helpers above mutate that shared collection, and each one needs the collection
        /// created beforehand.
        /// </summary>
        private struct DefaultsHolder
        {
            public JObject Bag;
        }

        private struct CurbLayerLookup
        {
            public Dictionary<string, string> Lookup;
            public List<string> Names;
        }

        private struct EraseHandleSet
        {
            public HashSet<string> Handles;
        }

        private struct JObjectList
        {
            public List<JObject> Objects;
        }

        private struct PathBuilder
        {
            public List<Point3d> Points;
        }

        private struct EntityCollector
        {
            public JArray Roles;
        }
    }
}
