/*
 * Builds a Civil 3D alignment that follows a set of survey points or polyline vertices, using
 * segment breaks supplied by a separate azimuth analysis. Request data becomes a point list, which
 * is ordered in one of three ways: as given, by station along a reference alignment, or along a
 * principal direction. If no segments are supplied, the method returns those ordered coordinates
 * and the fitting parameters so the request can be sent again with segments. If segments are
 * supplied, the method snaps and splits their boundaries at reference tangent points, turns each
 * segment into a tangent or arc, makes neighbours share tangent points, and adds the elements to a
 * new alignment through methods found by reflection. Every decision is logged to a deformations
 * list that is returned in the JSON.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using AlignmentExport;

namespace AlignmentTools {
    internal static partial class AlignmentCommands {
        /// <summary>
        /// Runs inside the caller's transaction a on database b, with c.Data holding the JSON
        /// request. A missing alignmentName, missing input points, or fewer than three points
        /// throws. Every other path returns a JSON string: an awaiting result when ParseSegments
        /// yields null, a failure when the alignment id is null, or a success summary.
        /// </summary>
        public static string CreateBestFitAlignment(Transaction a, Database b, PipeRequest c) {
            // The null-conditional chain sends both an absent Data object and an absent key to the
            // throw, so alignmentName is the only mandatory field.
            string d = c.Data?["alignmentName"]?.Value<string>() ?? throw new Exception("alignmentName required.");
            string e = c.Data?["referenceAlignment"]?.Value<string>();
            string f = c.Data?["layer"]?.Value<string>() ?? "C-ROAD-CNTR";
            int g = c.Data?["minPointsPerSegment"]?.Value<int>() ?? 5;
            // Stays nullable because it is only echoed in the awaiting response, where its absence
            // sets needsServerBestFit.
            double? h = c.Data?["azimuthTolerance"]?.Value<double?>();
            // maxCurveRadius is only forwarded in the awaiting response. g is forwarded too, and
            // later it also sets how close a moved or inserted boundary may sit to a segment end.
            double k = c.Data?["maxCurveRadius"]?.Value<double>() ?? 20000;
            // Handles are paired with points by input index, and only in the reference-alignment
            // branch.
            JArray l = c.Data?["cogoPointHandles"] as JArray;

            string p = c.Data?["polylineHandle"]?.Value<string>();
            // t marks points that are already in path order, so both the station sort and the
            // principal-direction sort are skipped.
            bool t = false;
            List<(double X, double Y, double Z)> r;
            if (!string.IsNullOrEmpty(p))
            {
                // Vertex order is taken as the path order, which is why t is set.
                r = LoadPolylineVertices(a, b, p);
                t = true;
                if (r.Count < 3) throw new Exception($"Polyline {p} has too few vertices ({r.Count}).");
            }
            else
            {
                // A point missing either plan coordinate throws rather than being skipped.
                // Elevation defaults to 0.
                if (!(c.Data?["points"] is JArray rawPts)) throw new Exception("'points' or 'polylineHandle' required.");
                r = new List<(double, double, double)>();
                foreach (var pt in rawPts) { var px=(double)(pt["x"]??pt["easting"]??throw new Exception("x/easting required per point")); var py=(double)(pt["y"]??pt["northing"]??throw new Exception("y/northing required per point")); var pz=(double)(pt["z"]??pt["elevation"]??0.0); r.Add((px,py,pz)); }
                // The count is checked after parsing, so three parsed points are required.
                if (r.Count < 3) throw new Exception("Need ≥ 3 points.");
            }

            // forceMinimal: reduce the input to its first and last point (single tangent).
            var deform = new List<string>();
            {
                bool forceMin = c.Data?["forceMinimal"]?.Value<bool?>() ?? false;
                // After this reduction only indices 0 and 1 exist, so any segment ranges used
                // later must stay within them.
                if (forceMin && r.Count >= 2)
                {
                    deform.Add($"forceMinimal: treating {r.Count} point(s) as single tangent (start→end).");
                    r = new List<(double, double, double)> { r[0], r[r.Count - 1] };
                    t = true; // skip station sort — points are already in correct order
                }
            }

            // hk holds CogoPoint handle strings index-aligned with v. It stays null unless points
            // are sorted against a reference alignment and handles were supplied.
            List<string?>? hk = null;
            List<(double X, double Y, double Z)> v;
            // nt is the same list as deform, so the forceMinimal note stays first in the returned
            // log.
            var nt = deform;
            if (t) { v = r; nt.Add($"Loaded {v.Count} vertices from polyline {p} (presorted — no station sort needed)."); }
            else if (!string.IsNullOrWhiteSpace(e))
            {
                var qe = FindAlignmentByName(a, b, e) ?? throw new Exception($"Reference '{e}' not found.");
                var ra = new List<(double S, double X, double Y, double Z, string? Hnd)>();
                var hkRaw = l?.Select(x => x.ToString()).ToList();
                // Each point is projected onto the reference alignment. A point that StationOffset
                // cannot place (the call throws) gets double.MaxValue as its station. The handle
                // at the same input index travels with the point, or null if the handle list is
                // shorter.
                for (int qi = 0; qi < r.Count; qi++) { var pt=r[qi]; double s2=0,o=0; try{qe.StationOffset(pt.X,pt.Y,ref s2,ref o);}catch{s2=double.MaxValue;} ra.Add((s2,pt.X,pt.Y,pt.Z,hkRaw!=null&&qi<hkRaw.Count?hkRaw[qi]:null)); }
                // Sorting first sends the marked points to the end, and RemoveAll then drops them.
                // So v can be shorter than the input while hk stays aligned with it. Example:
                // stations 120, MaxValue, 40 become 40, 120.
                ra.Sort((a,b)=>a.S.CompareTo(b.S)); ra.RemoveAll(x=>x.S==double.MaxValue);
                v = ra.Select(x=>(x.X,x.Y,x.Z)).ToList();
                if (hkRaw!=null) hk = ra.Select(x=>x.Hnd).ToList();
                nt.Add($"Sorted {v.Count} pts by station along {e}.");
            }
            else { v = SortPointsByPrincipalAxis(r); nt.Add($"Sorted {v.Count} pts by principal direction."); }

            // Only plan coordinates are used from here on, so elevations are dropped. Every
            // segment index below refers to a position in w.
            var w = v.Select(x=>(x.X,x.Y)).ToList();
            // Each segment is an inclusive index range into w. The boundary moves and splits below
            // keep adjacent segments sharing their boundary index.
            List<(bool IsCurve,int StartIdx,int EndIdx,double Radius)>? y = ParseSegments(c);
            // Without segments, the method stops here and creates no drawing objects. It returns
            // the ordered coordinates and the fitting parameters, with connectionRadius fixed at
            // 40.
            if (y==null) return SerializeToJson(new{success=true,operation="create_alignment_best_fit",status="awaiting_server_best_fit",message="Best-fit segmentation runs on the server. Call geometry op 'alignment.best_fit_segments' (or let MCP orchestrate), then re-run with serverSegments.",needsServerBestFit=!h.HasValue,azimuthTolerance=h,coords=w.Select(x=>new{x=x.X,y=x.Y}).ToList(),minPointsPerSegment=g,maxCurveRadius=k,connectionRadius=40.0,layer=f,deformations=nt});
            var z = y;
            // A radius of 1e9 or more, or of zero or less, is printed as ∞. For example, R=1e12
            // prints ∞ and R=850 prints 850.0m.
            nt.Add($"Server azimuth profile → {z.Count} segment(s): {string.Join(" | ",z.Select((x,i)=>$"seg{i}:{(x.IsCurve?"C":"T")} pts{x.StartIdx}-{x.EndIdx} R={(x.Radius<1e9&&x.Radius>0?$"{x.Radius:F1}m":"∞")}"))}");

            // ── Reference TP coordinates ───────────────────────────
            // Move each segment boundary to the survey point nearest the closest
            // tangent point of the reference alignment.
            if (!string.IsNullOrWhiteSpace(e) && z.Count > 1) {
                // Any exception is logged and leaves the segments as they were after the last
                // successful change.
                try {
                    var qf = FindAlignmentByName(a, b, e);
                    if (qf != null) {
                        // Reference points are used as (X, Y) pairs through Item1 and Item2.
                        var refTPs = CollectAlignmentPoints(a, qf, nt);
                        nt.Add($"Reference alignment TPs found: {refTPs.Count}");
                        for (int seg = 0; seg < z.Count - 1; seg++) {
                            // Each interior boundary is both the end index of seg and the start
                            // index of seg+1.
                            int boundary = z[seg].EndIdx;
                            double srvX = w[boundary].X, srvY = w[boundary].Y;
                            double best = double.MaxValue; var bestTP = (srvX,srvY);
                            // Picks the reference point with the smallest plane distance to the
                            // boundary point.
                            foreach(var tp in refTPs){ double dist=Math.Sqrt((tp.Item1-srvX)*(tp.Item1-srvX)+(tp.Item2-srvY)*(tp.Item2-srvY)); if(dist<best){best=dist;bestTP=tp;} }
                            // A boundary with no reference point within 200 m is left unchanged.
                            if (best > 200) { nt.Add($"TP snap [{seg}→{seg+1}]: no ref TP within 200m of rough pt{boundary}, keeping."); continue; }
                            // Find nearest individual survey point to bestTP
                            int segS = z[seg].StartIdx, segE = z[seg+1].EndIdx;
                            int ptBest = boundary; double ptDist = double.MaxValue;
                            // The search covers both neighbouring segments, from the start of seg
                            // to the end of seg+1.
                            for (int pi2 = segS; pi2 <= segE; pi2++) {
                                double d2 = Math.Sqrt((w[pi2].X-bestTP.Item1)*(w[pi2].X-bestTP.Item1)+(w[pi2].Y-bestTP.Item2)*(w[pi2].Y-bestTP.Item2));
                                if (d2 < ptDist) { ptDist=d2; ptBest=pi2; }
                            }
                            nt.Add($"TP snap [{seg}→{seg+1}]: rough=pt{boundary}({srvX:F1},{srvY:F1})" +
                                   $" → refTP=({bestTP.Item1:F1},{bestTP.Item2:F1}) dist={best:F1}m" +
                                   $" → survey pt{ptBest}({w[ptBest].X:F1},{w[ptBest].Y:F1}) Δ={ptDist:F2}m");
                            // Apply if different and constraints satisfied
                            if (ptBest != boundary && ptBest - z[seg].StartIdx >= g && z[seg+1].EndIdx - ptBest >= g)
                            {
                                // Both tuples are rewritten so the two segments stay contiguous at
                                // the new index.
                                z[seg]   = (z[seg].IsCurve,   z[seg].StartIdx,   ptBest,         z[seg].Radius);
                                z[seg+1] = (z[seg+1].IsCurve, ptBest, z[seg+1].EndIdx,          z[seg+1].Radius);
                                nt.Add($"  → Boundary moved: pt{boundary} → pt{ptBest} (+{ptBest-boundary} pts)");
                            }
                        }
                    }
                } catch(Exception tp) { nt.Add($"TP snap failed: {tp.Message}"); }
            }

            // TP insertion: split segments where a reference TP falls in the middle
            if (!string.IsNullOrWhiteSpace(e) && z.Count >= 1) {
                try {
                    var qf = FindAlignmentByName(a, b, e);
                    if (qf != null) {
                        var refTPs = CollectAlignmentPoints(a, qf, nt);
                        // Passes repeat while a split happened, up to 10. Each pass stops after
                        // its first split because z has changed shape.
                        bool split = true;
                        int maxIter = 10;
                        while (split && maxIter-- > 0) {
                            split = false;
                            for (int seg = 0; seg < z.Count && !split; seg++) {
                                var s = z[seg];
                                // Only segments spanning at least 2g steps are tried, so that both
                                // halves can keep g steps.
                                if (s.EndIdx - s.StartIdx < 2 * g) continue;
                                // A split point must lie within 30 m of a reference point. The
                                // closest point across all reference points wins.
                                int bestSplit = -1; double bestSplitDist = 30.0;
                                foreach (var tp in refTPs) {
                                    for (int pi2 = s.StartIdx + g; pi2 <= s.EndIdx - g; pi2++) {
                                        // Indices that are already a segment start or end are
                                        // skipped, so the same point cannot be split twice and the
                                        // loop settles.
                                        if (z.Any(x2 => x2.StartIdx == pi2 || x2.EndIdx == pi2)) continue;
                                        double dPt = Math.Sqrt((w[pi2].X - tp.Item1)*(w[pi2].X - tp.Item1) +
                                                               (w[pi2].Y - tp.Item2)*(w[pi2].Y - tp.Item2));
                                        if (dPt < bestSplitDist) { bestSplitDist = dPt; bestSplit = pi2; }
                                    }
                                }
                                if (bestSplit >= 0) {
                                    (bool IsCurve, int StartIdx, int EndIdx, double Radius) seg1 = (s.IsCurve, s.StartIdx, bestSplit, s.Radius);
                                    (bool IsCurve, int StartIdx, int EndIdx, double Radius) seg2 = (s.IsCurve, bestSplit, s.EndIdx, s.Radius);
                                    // Inserting seg2 and then seg1 at the same index leaves seg1
                                    // first. Both halves inherit the curve flag and radius.
                                    z.RemoveAt(seg); z.Insert(seg, seg2); z.Insert(seg, seg1);
                                    nt.Add($"TP insertion: split seg[{seg}] pts{s.StartIdx}-{s.EndIdx} at pt{bestSplit}({w[bestSplit].X:F1},{w[bestSplit].Y:F1})" +
                                           $" Δ={bestSplitDist:F2}m → [{seg}]pts{seg1.StartIdx}-{seg1.EndIdx} + [{seg+1}]pts{seg2.StartIdx}-{seg2.EndIdx}");
                                    split = true;
                                }
                            }
                        }
                    }
                } catch (Exception ti) { nt.Add($"TP insertion failed: {ti.Message}"); }
            }
            // ab holds one element per entry of z, in the same order. The creation loop reads
            // z[fj] beside ab[fj], so the two must stay aligned.
            var ab = new List<(bool IsCurve, double Sx, double Sy, double Ex, double Ey, double Radius, bool CW, double Cx, double Cy, double TanDx, double TanDy, string Deformation, List<ObjectId> CogoIds)>();
            foreach(var cs in z)
            {
                // The range is inclusive: segment 3..8 takes six points.
                var gm = w.GetRange(cs.StartIdx, cs.EndIdx - cs.StartIdx + 1);
                double fx=gm.First().X, fy=gm.First().Y, ex=gm.Last().X, ey=gm.Last().Y;
                // Collect CogoPoint ObjectIds for this segment (optional — may be empty)
                var sids = new List<ObjectId>();
                // Handles are read as hexadecimal. A handle whose conversion or lookup throws is
                // skipped.
                if (hk!=null) for(int si2=cs.StartIdx;si2<=cs.EndIdx&&si2<hk.Count;si2++) if(hk[si2]!=null)try{var oid=b.GetObjectId(false,new Handle(Convert.ToInt64(hk[si2],16)),0);sids.Add(oid);}catch{}
                if (cs.IsCurve)
                {
                    // A radius of 1e9 or more counts as unset and falls back to 1000.
                    double rKasaInit = cs.Radius<1e9?cs.Radius:1000.0;
                    // The middle survey point of the segment (index 3 of 7 points) decides which
                    // side of the chord the arc bulges to.
                    var gmMid = gm[gm.Count/2];
                    // The sign of the cross product of chord and mid-point decides the direction:
                    // positive means the mid-point lies left of the chord, which gives a
                    // clockwise arc.
                    bool cwInit = (ex-fx)*(gmMid.Y-fy)-(ey-fy)*(gmMid.X-fx)>0;
                    var cInit = ComputeArcCenter(fx,fy,ex,ey,rKasaInit,cwInit);
                    // If ComputeArcCenter returns null, the chord midpoint is used as the centre.
                    double refCx0 = cInit!=null?cInit[0]:(fx+ex)/2, refCy0 = cInit!=null?cInit[1]:(fy+ey)/2;
                    string ts = $"Curve: R={rKasaInit:F1}m CW={cwInit} centre=({refCx0:F1},{refCy0:F1}) azimuthR={cs.Radius:F0}m";
                    nt.Add($"Seg {cs.StartIdx}-{cs.EndIdx}: {ts}");
                    // Curve entries carry radius, direction and centre, with zero tangent
                    // direction.
                    ab.Add((true,fx,fy,ex,ey,rKasaInit,cwInit,refCx0,refCy0,0,0,ts,sids));
                }
                else
                {
                    double len = Math.Sqrt((ex-fx)*(ex-fx)+(ey-fy)*(ey-fy));
                    // Unit chord direction, with (1,0) for a chord shorter than 1e-9. Example:
                    // (0,0) to (30,40) gives L=50 and dir (0.6,0.8).
                    double tdx = len>1e-9?(ex-fx)/len:1.0, tdy = len>1e-9?(ey-fy)/len:0.0;
                    string ts = $"Tangent: L={len:F1}m dir=({tdx:F4},{tdy:F4})";
                    nt.Add($"Seg {cs.StartIdx}-{cs.EndIdx}: {ts}");
                    // Tangent entries carry zero radius and centre, and CW is false.
                    ab.Add((false,fx,fy,ex,ey,0,false,0,0,tdx,tdy,ts,sids));
                }
            }

            // ── Shared TP adjustment ──
            // Make every pair of adjacent segments agree on their shared tangent point.
            for (int seg = 0; seg < ab.Count - 1; seg++) {
                // Each pair reads the element already rewritten as the right side of the previous
                // pair, so changes ripple forward along the list.
                var L = ab[seg]; var R = ab[seg + 1];
                double cx, cy;
                if (!L.IsCurve && R.IsCurve) {
                    // T→C: project C's centre onto T's tangent ray → foot becomes the shared TP
                    double proj = ((R.Cx - L.Sx) * L.TanDx + (R.Cy - L.Sy) * L.TanDy);
                    double sharedX = L.Sx + proj * L.TanDx;
                    double sharedY = L.Sy + proj * L.TanDy;
                    // Move C's centre to one radius from the foot, towards the old centre
                    double cdx = R.Cx - sharedX, cdy = R.Cy - sharedY;
                    double clen = Math.Sqrt(cdx*cdx+cdy*cdy);
                    // Continuing the example with R=30, the centre moves to (100,30), one radius
                    // from the foot. A centre within 1e-6 of the foot collapses onto it.
                    double newCx = sharedX + (clen > 1e-6 ? R.Radius * cdx / clen : 0);
                    double newCy = sharedY + (clen > 1e-6 ? R.Radius * cdy / clen : 0);
                    // Put C's end point back on the moved circle
                    double endX = R.Ex, endY = R.Ey;
                    double edx = endX - newCx, edy = endY - newCy;
                    double elen = Math.Sqrt(edx*edx+edy*edy);
                    // The arc end is pushed along its radial line onto the moved circle.
                    if (elen > 1e-6) { endX = newCx + R.Radius * edx / elen; endY = newCy + R.Radius * edy / elen; }
                    nt.Add($"TP[{seg}→{seg+1}] T→C: foot=({sharedX:F2},{sharedY:F2}) C_adj=({newCx:F1},{newCy:F1})");
                    // Hard map limit — clamp TP and end point
                    double mxClTC=w.Min(q=>q.X)-50, mxChTC=w.Max(q=>q.X)+50,
                           myClTC=w.Min(q=>q.Y)-50, myChTC=w.Max(q=>q.Y)+50;
                    // Clamps to the survey bounding box plus 50 m. For X in 1000..2000, sharedX is
                    // held within 950..2050. The new centre is not clamped.
                    sharedX = Math.Max(mxClTC, Math.Min(mxChTC, sharedX));
                    sharedY = Math.Max(myClTC, Math.Min(myChTC, sharedY));
                    endX = Math.Max(mxClTC, Math.Min(mxChTC, endX));
                    endY = Math.Max(myClTC, Math.Min(myChTC, endY));
                    // The tangent's end and the curve's start both become the clamped foot.
                    ab[seg]   = (L.IsCurve,L.Sx,L.Sy,sharedX,sharedY,L.Radius,L.CW,L.Cx,L.Cy,L.TanDx,L.TanDy,L.Deformation,L.CogoIds);
                    ab[seg+1] = (R.IsCurve,sharedX,sharedY,endX,endY,R.Radius,R.CW,newCx,newCy,R.TanDx,R.TanDy,R.Deformation,R.CogoIds);
                    // Skips the common write at the bottom of the loop, which would overwrite this
                    // pair.
                    continue;
                }
                if (L.IsCurve && !R.IsCurve) {
                    // C→T: foot of C's centre on T's tangent line becomes the shared TP
                    double rlen = Math.Sqrt(R.TanDx*R.TanDx+R.TanDy*R.TanDy);
                    // Normalised direction of the right tangent, used both for the projection and
                    // as the stored direction.
                    double tnx = R.TanDx/rlen, tny = R.TanDy/rlen;
                    double proj = (L.Cx-R.Sx)*tnx + (L.Cy-R.Sy)*tny;
                    cx = R.Sx + proj*tnx; cy = R.Sy + proj*tny;
                    double dshift = Math.Sqrt((cx-L.Cx)*(cx-L.Cx)+(cy-L.Cy)*(cy-L.Cy));
                    // If the centre is within 1 m of the line, no radius changes. Execution then
                    // drops to the common clamp-and-write below, which still makes the foot the
                    // shared point.
                    if (dshift < 1.0) { nt.Add($"TP[{seg}→{seg+1}] C→T fallback: centre on tangent line, skipping."); }
                    else {
                        double newR = dshift; // distance from centre to tangent line = arc radius
                        if (tnx*R.TanDx+tny*R.TanDy < 0) { tnx=-tnx; tny=-tny; }
                        double keepEndX = R.Ex; double keepEndY = R.Ey;
                        double keepEe=L.Radius-newR;
                        nt.Add($"TP[{seg}→{seg+1}] C→T (PCA-anchored): ({cx:F2},{cy:F2}) " +
                               $"rKasa={L.Radius:F1}m rAdj={newR:F1}m lineShift={keepEe:F3}m " +
                               $"tangDir=({tnx:F4},{tny:F4})");
                        // Hard map limit — clamp TP
                        double mxClCT=w.Min(q=>q.X)-50, mxChCT=w.Max(q=>q.X)+50,
                               myClCT=w.Min(q=>q.Y)-50, myChCT=w.Max(q=>q.Y)+50;
                        cx = Math.Max(mxClCT, Math.Min(mxChCT, cx));
                        cy = Math.Max(myClCT, Math.Min(myChCT, cy));
                        // The curve keeps its start, centre and direction but takes the
                        // centre-to-line distance as its radius. The tangent starts at the foot
                        // and keeps its end.
                        ab[seg]   = (L.IsCurve,L.Sx,L.Sy,cx,cy,newR,L.CW,L.Cx,L.Cy,L.TanDx,L.TanDy,L.Deformation,L.CogoIds);
                        ab[seg+1] = (R.IsCurve,cx,cy,keepEndX,keepEndY,R.Radius,R.CW,R.Cx,R.Cy,tnx,tny,R.Deformation,R.CogoIds);
                        continue;
                    }
                }
                else if (!L.IsCurve && !R.IsCurve) {
                    // T→T: shared TP at line-line intersection
                    var det = L.TanDx*(-R.TanDy) - L.TanDy*(-R.TanDx);
                    if (Math.Abs(det) > 1e-10) {
                        double tP = ((-R.TanDy)*(R.Sx-L.Sx) - (-R.TanDx)*(R.Sy-L.Sy)) / det;
                        cx = L.Sx + tP*L.TanDx; cy = L.Sy + tP*L.TanDy;
                    } else {
                        // Parallel tangents (|det| ≤ 1e-10) use the midpoint of the left end and
                        // the right start.
                        cx = (L.Ex+R.Sx)/2; cy = (L.Ey+R.Sy)/2;
                    }
                    nt.Add($"TP[{seg}→{seg+1}] T→T: ({cx:F2},{cy:F2})");
                } else {
                    // C→C: shared TP on the larger circle, facing the smaller circle's centre
                    double dCtr = Math.Sqrt((R.Cx-L.Cx)*(R.Cx-L.Cx)+(R.Cy-L.Cy)*(R.Cy-L.Cy));
                    if (dCtr > 1e-6) {
                        // With equal radii, the left circle counts as the larger.
                        bool lIsBigger = L.Radius>=R.Radius;
                        double bCx=lIsBigger?L.Cx:R.Cx,bCy=lIsBigger?L.Cy:R.Cy;
                        double sCx=lIsBigger?R.Cx:L.Cx,sCy=lIsBigger?R.Cy:L.Cy;
                        double bR  =lIsBigger?L.Radius:R.Radius;
                        double bSx=(sCx-bCx)/dCtr, bSy=(sCy-bCy)/dCtr;
                        // Point on the larger circle in the direction of the smaller centre.
                        // Example: big centre (0,0) with R=500, small centre (300,0) gives
                        // (500,0).
                        double bTx=bCx+bR*bSx, bTy=bCy+bR*bSy;
                        double mx=w.Min(q=>q.X), xm=w.Max(q=>q.X);
                        double my=w.Min(q=>q.Y), ym=w.Max(q=>q.Y);
                        // Only accept if the candidate lies within 200 m of the survey extent
                        if (bTx>=mx-200 && bTx<=xm+200 && bTy>=my-200 && bTy<=ym+200) {
                            cx=bTx; cy=bTy;
                            // The right arc keeps its centre, and only its end is pushed radially
                            // onto its circle.
                            double efx=R.Cx, efy=R.Cy;
                            double effTangX=R.Ex, effTangY=R.Ey;
                            double tdx=effTangX-efx, tdy=effTangY-efy;
                            double lenthr=Math.Sqrt(tdx*tdx+tdy*tdy);
                            if(lenthr>1e-6) { effTangX=efx+R.Radius*tdx/lenthr; effTangY=efy+R.Radius*tdy/lenthr; }
                            nt.Add($"TP[{seg}→{seg+1}] C→C geometric: ({cx:F2},{cy:F2}) | C2_tang=({efx:F1},{efy:F1}) | end→({effTangX:F2},{effTangY:F2})");
                            // Hard map limit — clamp TP
                            double mxClamp=w.Min(q=>q.X)-50, xmClamp=w.Max(q=>q.X)+50;
                            double myClamp=w.Min(q=>q.Y)-50, ymClamp=w.Max(q=>q.Y)+50;
                            cx=Math.Max(mxClamp,Math.Min(xmClamp,cx));
                            cy=Math.Max(myClamp,Math.Min(ymClamp,cy));
                            // The left arc keeps its radius and centre; only its end moves.
                            ab[seg]   = (L.IsCurve,L.Sx,L.Sy,cx,cy,L.Radius,L.CW,L.Cx,L.Cy,L.TanDx,L.TanDy,L.Deformation,L.CogoIds);
                            ab[seg+1] = (R.IsCurve,cx,cy,effTangX,effTangY,R.Radius,R.CW,efx,efy,R.TanDx,R.TanDy,R.Deformation,R.CogoIds);
                            continue;
                        }
                        // Candidate outside survey → midpoint fallback
                        cx=(L.Ex+R.Sx)/2; cy=(L.Ey+R.Sy)/2;
                        nt.Add($"TP[{seg}→{seg+1}] C→C boundary (geom TP outside survey): ({cx:F2},{cy:F2})");
                    } else {
                        // Coincident centres (within 1e-6) also use the midpoint.
                        cx=(L.Ex+R.Sx)/2; cy=(L.Ey+R.Sy)/2;
                    }
                }
                // Hard map limit — clamp TP before writing to ab[]
                double mxClCC=w.Min(q=>q.X)-50, mxChCC=w.Max(q=>q.X)+50,
                       myClCC=w.Min(q=>q.Y)-50, myChCC=w.Max(q=>q.Y)+50;
                // Common write for T→T, for the C→C fallbacks, and for a C→T pair whose centre
                // lies on the line. The right element keeps its end.
                cx=Math.Max(mxClCC,Math.Min(mxChCC,cx));
                cy=Math.Max(myClCC,Math.Min(myChCC,cy));
                ab[seg]   = (L.IsCurve,L.Sx,L.Sy,cx,cy,L.Radius,L.CW,L.Cx,L.Cy,L.TanDx,L.TanDy,L.Deformation,L.CogoIds);
                ab[seg+1] = (R.IsCurve,cx,cy,R.Ex,R.Ey,R.Radius,R.CW,R.Cx,R.Cy,R.TanDx,R.TanDy,R.Deformation,R.CogoIds);
            }

            // ── TP fix-up loop ─────────────────────────────────────────────────
            // For adjacent curves, recompute both arc centres and place the shared TP
            // on the larger circle towards the smaller circle's centre; repeat until stable.
            double mxClTF=w.Min(q=>q.X)-100, mxChTF=w.Max(q=>q.X)+100;
            double myClTF=w.Min(q=>q.Y)-100, myChTF=w.Max(q=>q.Y)+100;
            // Runs at most six passes and stops early after a pass that moves nothing.
            for (int it = 0; it < 6; it++) {
                bool changed = false;
                for (int seg2 = 0; seg2 < ab.Count - 1; seg2++) {
                    var el = ab[seg2]; var n = ab[seg2 + 1];
                    if (!el.IsCurve || !n.IsCurve) { continue; }
                    // Centres are recomputed from the current ends, radius and direction, so
                    // earlier point moves feed in.
                    var ce = ComputeArcCenter(el.Sx, el.Sy, el.Ex, el.Ey, el.Radius, el.CW);
                    var cn = ComputeArcCenter(n.Sx, n.Sy, n.Ex, n.Ey, n.Radius, n.CW);
                    if (ce == null || cn == null) { continue; }
                    double dc = Math.Sqrt((cn[0]-ce[0])*(cn[0]-ce[0])+(cn[1]-ce[1])*(cn[1]-ce[1]));
                    if (dc < 1) continue;
                    // Circles must be close to internally tangent
                    double rDiff = Math.Abs(el.Radius - n.Radius);
                    // A pair is adjusted only if the centre distance is within 100 m of the radius
                    // difference. Example: radii 800 and 500 with dc 350 gives |350-300|=50, which
                    // passes; dc 450 fails.
                    if (Math.Abs(dc - rDiff) > 100) continue;
                    double[] big = el.Radius >= n.Radius ? ce : cn;
                    double[] small = el.Radius >= n.Radius ? cn : ce;
                    double excR = el.Radius >= n.Radius ? el.Radius : n.Radius;
                    double ldx=(small[0]-big[0])/dc, ldy=(small[1]-big[1])/dc;
                    double newGapX=big[0]+excR*ldx, newGapY=big[1]+excR*ldy;
                    // Hard map limit
                    if(newGapX<mxClTF || newGapX>mxChTF || newGapY<myClTF || newGapY>myChTF) continue;
                    double oldX = el.Ex, oldY = el.Ey;
                    double gap=Math.Sqrt((newGapX-oldX)*(newGapX-oldX)+(newGapY-oldY)*(newGapY-oldY));
                    // Moves under 1 mm do not count as changes, which lets the loop end.
                    if (gap < 0.001) continue;
                    // The stored centres are replaced by the recomputed ones.
                    ab[seg2]   = (el.IsCurve,el.Sx,el.Sy,newGapX,newGapY,el.Radius,el.CW,ce[0],ce[1],el.TanDx,el.TanDy,el.Deformation,el.CogoIds);
                    ab[seg2+1] = (n.IsCurve,newGapX,newGapY,n.Ex,n.Ey,n.Radius,n.CW,cn[0],cn[1],n.TanDx,n.TanDy,n.Deformation,n.CogoIds);
                    nt.Add($"TP-fix iter{it+1} [{seg2}→{seg2+1}]: "+
                           $"({oldX:F2},{oldY:F2})→({newGapX:F2},{newGapY:F2}) Δ={gap:F3}m");
                    changed = true;
                }
                if (!changed) { break; }
            }

            // Create the alignment
            var mm = CivilDocument.GetCivilDocument(b);
            // The layer is ensured before creation so the new alignment can be placed on it.
            EnsureLayerExists(b, a, f);

            // Resolve style IDs: first available style, else Null
            var hm = ObjectId.Null;
            var hn = ObjectId.Null;
            try {
                // Takes the first style in each collection, if there is one. Any exception leaves
                // ObjectId.Null.
                if(mm.Styles.AlignmentStyles.Count>0) hm=mm.Styles.AlignmentStyles[0];
            } catch { }
            try {
                var labelStyles=mm.Styles.LabelSetStyles.AlignmentLabelSetStyles;
                if(labelStyles.Count>0) hn=labelStyles[0];
            } catch { }

            // Remove an existing alignment with the same name before rebuilding
            try {
                // Erasing a same-named alignment frees the name. A failure is only logged and
                // creation still goes ahead.
                var accepted=FindAlignmentByName(a,b,d);
                if(accepted!=null) {
                    a.GetObject(accepted.ObjectId,OpenMode.ForWrite).Erase();
                    nt.Add($"Deleted existing alignment '{d}' before rebuild.");
                }
            } catch(Exception de) { nt.Add($"Could not delete existing alignment: {de.Message}"); }

            var ho = new List<string>();
            // Messages from CreateAlignment go into ho and are appended to the log afterwards.
            var hp = CreateAlignment(b,mm,d,f,hm,hn,ho);
            nt.AddRange(ho);

            if(hp.IsNull) return SerializeToJson(new{success=false,operation="create_alignment_best_fit",error="Alignment.Create failed",deformations=nt});

            var hq = a.GetObject(hp,OpenMode.ForWrite) as Alignment;
            var entities = hq.Entities;
            // Entity methods are looked up by name and parameter type name on the runtime type. A
            // missing overload leaves its variable null rather than failing.
            var hs = entities.GetType();

            // 3pt arc methods (Fixed)
            var ea = hs.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance)
                       .Where(m => m.Name=="AddFixedCurve" && m.GetParameters().Length==3 &&
                                   m.GetParameters()[0].ParameterType.Name=="Point3d" &&
                                   m.GetParameters()[1].ParameterType.Name=="Point3d" &&
                                   m.GetParameters()[2].ParameterType.Name=="Point3d")
                       .FirstOrDefault();
            // Float 3pt arc (AddFloatingCurve: chainIdx:Int32, pt:Point3d)
            var eb = hs.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance)
                       .Where(m => m.Name=="AddFloatingCurve" && m.GetParameters().Length==2 &&
                                   (m.GetParameters()[0].ParameterType.Name=="Int32" || m.GetParameters()[0].ParameterType.Name=="int") &&
                                   (m.GetParameters()[1].ParameterType.Name=="Point3d"))
                       .FirstOrDefault();
            // Fixed arc by radius+CW
            var ec = hs.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance)
                       .Where(m => m.Name=="AddFixedCurve" && m.GetParameters().Length==4 &&
                                   m.GetParameters()[0].ParameterType.Name=="Point3d" &&
                                   m.GetParameters()[1].ParameterType.Name=="Point3d" &&
                                   (m.GetParameters()[2].ParameterType.Name=="Double" || m.GetParameters()[2].ParameterType.Name=="double") &&
                                   (m.GetParameters()[3].ParameterType.Name=="Boolean" || m.GetParameters()[3].ParameterType.Name=="bool"))
                       .FirstOrDefault();
            // AddFloatingLine (float tangent after Fixed first element)
            var ed = hs.GetMethods(System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Instance)
                       .Where(m => m.Name=="AddFloatingLine" && m.GetParameters().Length==2 &&
                                   (m.GetParameters()[0].ParameterType.Name=="Int32" || m.GetParameters()[0].ParameterType.Name=="int") &&
                                   (m.GetParameters()[1].ParameterType.Name=="Point3d"))
                       .FirstOrDefault();
            nt.Add($"Methods: Fixed3pt={ea!=null} FixedRad={ec!=null} FloatCurve={eb!=null} FloatLine={ed!=null}");
            // The floating mode requires both eb and ed to exist.
            bool useFloatApi = eb!=null && ed!=null;
            nt.Add(useFloatApi ? "Using Fixed(first) + Float(rest) → tangency constraint-enforced." : "AddFloat* not found — using all-Fixed.");

            int ef = 0, ff = 0;
            var fg = new List<object>(); object? fh = null; int fi = -1;
            for(int fj=0;fj<ab.Count;fj++)
            {
                var fk=ab[fj];
                var fl=new Point3d(fk.Sx,fk.Sy,0); var fm=new Point3d(fk.Ex,fk.Ey,0);
                var fn=fl.DistanceTo(fm);
                // Elements whose start and end are within 1 cm are skipped and not counted as
                // failures.
                if(fn<0.01) { nt.Add($"Skipped degenerate element (len={fn:F3}m)"); continue; }
                bool fo=false;
                string fp=""; object? fq=null;
                // The fixed path is taken for the first element, when floating methods are
                // missing, or when the previous creation failed (fh null or fi negative).
                if(fj==0 || !useFloatApi || fh==null || fi<0){try{
                    // The three-point arc passes through a survey point near the segment middle,
                    // kept one index inside the start. For 10..20 the mid is 15; for 10..11 it is
                    // raised to 11.
                    if(fk.IsCurve&&ea!=null){var s=z[fj];int mid=(s.StartIdx+s.EndIdx)/2;mid=Math.Max(s.StartIdx+1,Math.Min(s.EndIdx-1,mid));var mp=new Point3d(w[mid].X,w[mid].Y,0);fq=ea.Invoke(entities,new object[]{fl,mp,fm});fp=$"AddFixedCurve3pt(mid=pt{mid})";}
                    else if(fk.IsCurve&&ec!=null){fq=ec.Invoke(entities,new object[]{fl,fm,fk.Radius,fk.CW});fp=$"AddFixedCurveRad(R={fk.Radius:F1}m)";}
                    else {fq=entities.AddFixedLine(fl,fm);fp=fk.IsCurve?"AddFixedLine(no-curve-method!)":"AddFixedLine";}
                    fo=true;
                }catch(Exception ex){ff++;nt.Add($"Fixed element[{fj}] failed: {ex.InnerException?.Message??ex.Message}");fh=null;fi=-1;continue;}}
                else if(!fk.IsCurve){
                    // Float tangent - tangency constraint to previous element
                    try{fq=ed.Invoke(entities,new object[]{fi,fm});fp=$"AddFloatingLine(end=({fm.X:F1},{fm.Y:F1}))";fo=true;}
                    catch(Exception ex){ff++;nt.Add($"Float tangent[{fj}] failed: {ex.InnerException?.Message??ex.Message} — trying Fixed fallback.");try{fq=entities.AddFixedLine(fl,fm);fp="AddFixedLine(fallback)";fo=true;ff--;}catch(Exception ex2){nt.Add("Fixed tangent fallback failed: "+(ex2.InnerException?.Message??ex2.Message));fh=null;fi=-1;continue;}}
                }
                else {
                    // Curve after the first element: always Fixed
                    try{
                        if(ec!=null){fq=ec.Invoke(entities,new object[]{fl,fm,fk.Radius,fk.CW});fp=$"AddFixedCurveRad(R={fk.Radius:F1}m)";}
                        else if(ea!=null){double a1=Math.Atan2(fk.Sy-fk.Cy,fk.Sx-fk.Cx),a2=Math.Atan2(fk.Ey-fk.Cy,fk.Ex-fk.Cx);
                            if(fk.CW&&a2>=a1)a2-=2*Math.PI;if(!fk.CW&&a2<=a1)a2+=2*Math.PI;double amid=(a1+a2)/2;
                            var mp=new Point3d(fk.Cx+fk.Radius*Math.Cos(amid),fk.Cy+fk.Radius*Math.Sin(amid),0);fq=ea.Invoke(entities,new object[]{fl,mp,fm});fp=$"AddFixedCurve3pt(R={fk.Radius:F1}m)";}
                        else {fq=entities.AddFixedLine(fl,fm);fp="AddFixedLine(no-curve-api)";}
                        fo=true;
                    }catch(Exception ex){ff++;nt.Add($"Fixed curve[{fj}] failed: {ex.InnerException?.Message??ex.Message} — trying Fixed line fallback.");
                        try{fq=entities.AddFixedLine(fl,fm);fp="AddFixedLine(curve-fallback)";fo=true;ff--;}catch(Exception ex2){nt.Add("Fixed line fallback also failed: "+(ex2.InnerException?.Message??ex2.Message));fh=null;fi=-1;continue;}}
                }
                if(fo) {
                    // fh and fi keep the last created element and its id, which the next floating
                    // line uses as its chain index.
                    fh=fq;fi=GetEntityId(fq);ef++;
                    fg.Add(new{element=ef,type=fk.IsCurve?"Curve":"Tangent",method=fp,start=new{x=Math.Round(fk.Sx,3),y=Math.Round(fk.Sy,3)},end=new{x=Math.Round(fk.Ex,3),y=Math.Round(fk.Ey,3)},radius=fk.IsCurve?Math.Round(fk.Radius,1):(double?)null,cw=fk.IsCurve?fk.CW:(bool?)null,coords=fk.CogoIds.Count,deformation=fk.Deformation});
                }
            }

            // The alignment is reopened for read so the result reports its name, handle, length
            // and stations after all elements were added.
            var ir = a.GetObject(hp,OpenMode.ForRead) as Alignment;
            return SerializeToJson(new{success=true,operation="create_alignment_best_fit",alignmentName=ir.Name,handle=ir.Handle.ToString(),length=Math.Round(ir.Length,3),startingStation=ir.StartingStation,endingStation=ir.EndingStation,fixedElements=ef,failedElements=ff,method="AzimuthProfile_RDP",mode=useFloatApi?"Fixed+Float":"AllFixed",elements=fg,deformations=nt});
        }
    }
}
