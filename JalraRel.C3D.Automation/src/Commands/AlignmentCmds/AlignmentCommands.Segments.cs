/*
 * Reads best-fit segment and simplified-vertex arrays from a pipe request's JSON, and turns Civil
 * 3D alignment geometry into line/curve segments that can be merged and rebuilt.
 * ExtractAlignmentSegments reads each alignment entity by reflection into AlignmentSeg records.
 * MergeCollinearTangents folds consecutive straight records whose directions and endpoints agree.
 * RebuildAlignmentFromSegments then adds fixed lines or curves to an alignment from such a list.
 * Failures on single segments are appended to a shared notes list instead of being thrown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace JalraRel.C3D.Automation.Commands.AlignmentCmds
{
    internal static partial class AlignmentCommands
    {
        // Read serverBestFit segments from request. Supports both {segments:[...]} nested
        // and legacy {serverSegments:[...]} wrappers. Returns null if absent/invalid.
        private static List<(bool isCurve, int startIdx, int endIdx, double r)> ReadServerBestFitSegments(PipeRequest req)
        {
            // Within Data, serverSegments is looked up before segments; RawJson is parsed only
            // when neither key in Data holds a JArray, with the same key precedence.
            var arr = req.Data?["serverSegments"] as JArray;
            if (arr == null) arr = req.Data?["segments"] as JArray;
            if (arr == null && !string.IsNullOrWhiteSpace(req.RawJson))
            {
                try
                {
                    // A parse failure is swallowed, leaving arr null so the method returns null.
                    var obj = JObject.Parse(req.RawJson);
                    arr = obj["serverSegments"] as JArray ?? obj["segments"] as JArray;
                }
                catch { }
            }
            if (arr == null || arr.Count < 1) return null;
            var list = new List<(bool, int, int, double)>();
            foreach (var t in arr)
            {
                if (t == null) continue;
                // An explicit isCurve flag wins; otherwise the type text is compared
                // case-insensitively, so "curve" counts as a curve and a missing type means a
                // tangent.
                bool isCurve = t["isCurve"]?.Value<bool>() ?? string.Equals(t["type"]?.ToString(), "Curve", StringComparison.OrdinalIgnoreCase);
                int start = t["start"]?.Value<int>() ?? t["startIndex"]?.Value<int>() ?? 0;
                // With only "start": 5 present, the segment becomes (5, 5), because end falls back
                // to endIndex and then to start.
                int end = t["end"]?.Value<int>() ?? t["endIndex"]?.Value<int>() ?? start;
                double radius = t["radius"]?.Value<double>() ?? 0;
                list.Add((isCurve, start, end, radius));
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>读服务端化简顶点（serverSimplifiedVertices），失败返回 null。</summary>
        private static List<(double x, double y, double z)> ReadServerSimplifiedVertices(PipeRequest req)
        {
            var arr = req.Data?["serverSimplifiedVertices"] as JArray;
            // At least two vertices are required; missing x, y or z default to 0. Unlike the
            // segment reader, RawJson is not consulted here.
            if (arr == null || arr.Count < 2) return null;
            var list = new List<(double, double, double)>();
            foreach (var t in arr)
            {
                double x = t["x"]?.Value<double>() ?? 0;
                double y = t["y"]?.Value<double>() ?? 0;
                double z = t["z"]?.Value<double>() ?? 0;
                list.Add((x, y, z));
            }
            return list;
        }

        // ═══ Alignment segment extraction + rebuild ═══

        private sealed class AlignmentSeg
        {
            /// <summary>
            /// The fields are mutable so that merging can extend an existing record's End in place.
            /// </summary>
            public bool IsCurve;
            public double StartStation, EndStation;
            public Point3d Start, End;
            public double Radius;
            public bool Clockwise;
            public Point3d Center;
        }

        /// <summary>Extract alignment entities as line/curve segments (world coords).</summary>
        private static List<AlignmentSeg> ExtractAlignmentSegments(Transaction tr, Alignment align, List<string> notes)
        {
            var list = new List<AlignmentSeg>();
            // Records follow the enumeration order of align.Entities; an entity whose reading
            // throws is skipped and noted.
            foreach (var ent in align.Entities)
            {
                // The local readers look up a property by name case-insensitively on the runtime
                // type. A missing or unconvertible property yields Origin, 0 or false instead of
                // failing, and a Point2d is lifted to z = 0.
                Point3d GetPt(string prop)
                {
                    var pi = ent.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                    if (pi == null) return Point3d.Origin;
                    var v = pi.GetValue(ent);
                    if (v is Point3d p3) return p3;
                    if (v is Point2d p2) return new Point3d(p2.X, p2.Y, 0);
                    return Point3d.Origin;
                }
                double GetD(string prop)
                {
                    var pi = ent.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                    if (pi == null) return 0;
                    try { return Convert.ToDouble(pi.GetValue(ent)); } catch { return 0; }
                }
                bool GetB(string prop)
                {
                    var pi = ent.GetType().GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                    if (pi == null) return false;
                    try { return Convert.ToBoolean(pi.GetValue(ent)); } catch { return false; }
                }
                try
                {
                    var eId = ent.GetType().Name; // type name via Type.Name
                    var s = GetPt("StartPoint");
                    var e = GetPt("EndPoint");
                    // The classification uses only the runtime type name: any name containing
                    // "Arc" or "Curve" is a curve, and everything else is stored as a straight
                    // segment.
                    bool isCurve = eId.Contains("Arc") || eId.Contains("Curve");
                    list.Add(new AlignmentSeg
                    {
                        IsCurve = isCurve,
                        StartStation = GetD("StartStation"),
                        EndStation = GetD("EndStation"),
                        Start = s, End = e,
                        Radius = isCurve ? GetD("Radius") : 0,
                        Clockwise = GetB("Clockwise"),
                        Center = isCurve ? GetPt("CenterPoint") : Point3d.Origin
                    });
                }
                catch (Exception ex) { notes.Add("Extract segment: " + ex.Message); }
            }
            return list;
        }

        /// <summary>Merge collinear tangent segments; return compact list.</summary>
        private static List<AlignmentSeg> MergeCollinearTangents(List<AlignmentSeg> segs, double tolDeg, List<string> notes)
        {
            if (segs.Count <= 1) return segs;
            var merged = new List<AlignmentSeg> { segs[0] };
            for (int i = 1; i < segs.Count; i++)
            {
                var prev = merged[merged.Count - 1];
                var cur = segs[i];
                // merge if both tangent and collinear (direction within tol)
                if (!prev.IsCurve && !cur.IsCurve && SegmentsCollinear(prev, cur, tolDeg))
                {
                    // prev is the same object as the input record (merged[0] is segs[0]), so the
                    // caller's list is modified too. A run A, B, C of collinear tangents folds
                    // entirely into A, because each test uses the already-extended prev.
                    prev.End = cur.End;
                    notes.Add($"Merged collinear tangents → single span {prev.Start.DistanceTo(prev.End):F1}m");
                    continue;
                }
                merged.Add(cur);
            }
            return merged;
        }

        private static bool SegmentsCollinear(AlignmentSeg a, AlignmentSeg b, double tolDeg)
        {
            var dA = (a.End - a.Start);
            var dB = (b.End - b.Start);
            // A zero-length segment counts as collinear before the gap test runs, so it is always
            // absorbed into a preceding tangent.
            if (dA.Length < 1e-6 || dB.Length < 1e-6) return true; // zero-length segments
            dA = dA.GetNormal(); dB = dB.GetNormal();
            var ang = Math.Acos(Math.Max(-1, Math.Min(1, dA.DotProduct(dB)))) * 180 / Math.PI;
            // Folding angles above 90 makes opposite directions count as parallel. For example, a
            // dot product of −0.9994 gives about 178°, which becomes 2° and passes a 3° tolerance.
            if (ang > 90) ang = 180 - ang;
            // also check gap: endpoint of A close to startpoint of B
            var gap = a.End.DistanceTo(b.Start);
            // The endpoints must also lie within 0.5 drawing units of each other, so parallel but
            // offset tangents stay separate.
            return ang <= tolDeg && gap < 0.5;
        }

        /// <summary>Rebuild alignment from segments: add fixed lines/curves for each segment.</summary>
        private static int RebuildAlignmentFromSegments(Alignment aln, List<AlignmentSeg> segs, List<string> notes)
        {
            if (segs.Count == 0) return 0;
            var ents = aln.Entities;
            int rebuilt = 0;
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                // Spans shorter than 0.01 are skipped and are not counted in the result.
                if (s.Start.DistanceTo(s.End) < 0.01) continue;
                try
                {
                    // Tangents become fixed lines. Curves with a radius above 0.1 go through
                    // AddFixedCurve, and a curve with a radius of 0.1 or less is added as a
                    // straight line without a note.
                    if (!s.IsCurve)
                    {
                        ents.AddFixedLine(s.Start, s.End);
                        rebuilt++;
                    }
                    else if (s.Radius > 0.1)
                    {
                        // AddFixedCurve 签名 = (Point3d, Point3d, double rad, bool clockWise)
                        var miC = ents.GetType().GetMethod("AddFixedCurve",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                            null, new Type[] { typeof(Point3d), typeof(Point3d), typeof(double), typeof(bool) }, null);
                        // The exact overload is found by reflection; if it is absent, the curve is
                        // replaced by its chord and noted. Invoke wraps errors in
                        // TargetInvocationException, which is why the catch reports
                        // InnerException.
                        if (miC != null) { miC.Invoke(ents, new object[] { s.Start, s.End, s.Radius, s.Clockwise }); rebuilt++; }
                        else { ents.AddFixedLine(s.Start, s.End); rebuilt++; notes.Add($"Curve fallback to line (R={s.Radius:F1}m)"); }
                    }
                    else { ents.AddFixedLine(s.Start, s.End); rebuilt++; }
                }
                catch (Exception ex) { notes.Add($"Rebuild segment {i}: {(ex.InnerException ?? ex).Message}"); }
            }
            // The count includes fallback lines. The method only adds entities to aln; it never
            // removes the ones already there.
            return rebuilt;
        }

        /// <summary>
        /// Serializes with Json.NET's default settings.
        /// </summary>
        private static string Ok(object data) => JsonConvert.SerializeObject(data);

        internal static int ReadEntityId(object ent)
        {
            // EntityId is preferred over Id, and a null ent gives −1. A null property value
            // converts to 0, while a non-numeric value makes Convert.ToInt32 throw.
            var p = ent?.GetType().GetProperty("EntityId") ?? ent?.GetType().GetProperty("Id");
            if (p != null) return Convert.ToInt32(p.GetValue(ent));
            return -1;
        }
    }
}
