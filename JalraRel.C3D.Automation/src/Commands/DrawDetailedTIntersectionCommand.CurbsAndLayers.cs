/*
 * Supports the T-intersection drawing command: it reads and validates the alignment names and
 * layer map from the JSON request, finds where the minor alignment meets the major one and which
 * side it lies on, and finds curb curves in model space by layer, distance and length. It can also
 * split a curb around two cut points, putting the middle slice on a ramp layer, and it appends
 * lines and open polylines. Every drawing access goes through the caller's transaction. Curves
 * returned as clones belong to the caller, while appended slices belong to the drawing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Roads;
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Commands;

public static partial class DrawDetailedTIntersectionCommand
{
    /// <summary>Map curb line on minor street (near projection).</summary>
    private static bool TryFindCurbCurveNear(
        Transaction tr,
        Database db,
        Point3d nearPt,
        string[] layers,
        double maxDist,
        out Curve curve,
        out ObjectId id,
        bool preferArc = false,
        double minLength = 0.0,
        bool preferLonger = false)
    {
        // The out values start empty; if no candidate passes the filters, curve stays null and the
        // method returns false.
        curve = null!;
        id = ObjectId.Null;
        double best = double.MaxValue;
        double bestDist = maxDist;
        // A null or empty layer list gives an empty set, and an empty set disables the layer
        // filter below, so every layer is accepted.
        var layerSet = new HashSet<string>(layers ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)!)[BlockTableRecord.ModelSpace], OpenMode.ForRead)!;
        foreach (ObjectId objId in ms)
        {
            if (tr.GetObject(objId, OpenMode.ForRead) is not Curve cand || cand.IsErased)
                continue;
            if (layerSet.Count > 0 && !layerSet.Contains(cand.Layer))
                continue;
            if (cand is not (Arc or Polyline or Line or Polyline2d))
                continue;
            double len = PolylineOffsetHelper.CurveLength(cand);
            // A minLength of 0.05 or less turns this length filter off.
            if (minLength > 0.05 && len < minLength)
                continue;
            Point3d pt;
            // Passing false means no extension, so the point lies on the curve itself; curves that
            // throw here are skipped.
            try { pt = cand.GetClosestPointTo(nearPt, false); }
            catch { continue; }
            double d = pt.DistanceTo(nearPt);
            if (d > maxDist)
                continue;
            // Slightly prefer arcs for return fillets; optionally prefer longer curves.
            double score = d - (preferArc && cand is Arc ? 0.4 : 0.0);
            if (preferLonger)
                score -= Math.Min(len, 80.0) * 0.008;
            // On a tie within 1e-9, an arc replaces a curve that is not an arc.
            if (score < best - 1e-9 || (Math.Abs(score - best) < 1e-9 && cand is Arc && curve is not Arc))
            {
                best = score;
                bestDist = d;
                curve = cand;
                id = objId;
            }
        }

        // bestDist is only set from distances that already passed the maxDist check, so this is
        // true exactly when some candidate was picked.
        return curve is not null && bestDist <= maxDist;
    }

    /// <summary>
    /// When EP trim / curb map did not find geometry, use the survey gutter-face offset line itself as midCurve.
    /// </summary>
    private static bool TryFindExistingCurbFront(
        Transaction tr,
        Database db,
        Point3d nearPt,
        string? outlineLayer,
        double cutW,
        out Curve? midClone,
        out string? handle,
        out Point3d onCurb)
    {
        midClone = null;
        handle = null;
        onCurb = nearPt;
        // This fallback needs a named outline layer and a cut width of at least
        // DefaultCurbFaceWidthM.
        if (string.IsNullOrWhiteSpace(outlineLayer) || cutW < DefaultCurbFaceWidthM)
            return false;

        // The candidate length must be near cutW: for cutW = 4 the window is 3.4 m to 4.8 m.
        double minLen = Math.Max(0.2, cutW * 0.85);
        double maxLen = cutW * 1.15 + 0.2;
        double bestScore = double.MaxValue;
        Curve? bestCurve = null;
        ObjectId bestId = ObjectId.Null;

        try
        {
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)!)[BlockTableRecord.ModelSpace], OpenMode.ForRead)!;
            foreach (ObjectId objId in ms)
            {
                if (tr.GetObject(objId, OpenMode.ForRead) is not Curve cand || cand.IsErased)
                    continue;
                if (!string.Equals(cand.Layer, outlineLayer, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (cand is not (Arc or Polyline or Line or Polyline2d))
                    continue;
                // Closed polylines are outlines rather than a single face segment, so they are
                // skipped.
                if (cand is Polyline closedPl && closedPl.Closed)
                    continue;
                double len = PolylineOffsetHelper.CurveLength(cand);
                if (len < minLen || len > maxLen)
                    continue;
                Point3d pt;
                try
                {
                    // Takes the point halfway along the curve, clamped to the range [0, len].
                    double mid = Math.Min(len, Math.Max(0.0, len * 0.5));
                    pt = cand.GetPointAtDist(mid);
                }
                catch { continue; }

                double dFront = pt.DistanceTo(nearPt);
                // midCurve should sit on the near-curb hypotenuse / gutter face, not the sidewalk outer line.
                if (dFront > 1.25)
                    continue;

                var sp = cand.StartPoint;
                var ep = cand.EndPoint;
                double dStart = sp.DistanceTo(nearPt);
                double dEnd = ep.DistanceTo(nearPt);
                // Both ends must lie near nearPt: for cutW = 4 neither end may be more than 3.8 m
                // away.
                if (Math.Max(dStart, dEnd) > cutW * 0.85 + 0.4)
                    continue;

                // Distance from the midpoint plus the length mismatch, weighted by
                // DefaultCurbFaceWidthM; the lowest score wins.
                double score = dFront + Math.Abs(len - cutW) * DefaultCurbFaceWidthM;
                if (score < bestScore)
                {
                    bestScore = score;
                    bestCurve = cand;
                    bestId = objId;
                }
            }

            if (bestCurve is null || bestId.IsNull)
                return false;

            // The caller owns the clone; the drawing entity is left as it is, and only its handle
            // is returned.
            midClone = (Curve)bestCurve.Clone();
            handle = bestId.Handle.ToString();
            try
            {
                onCurb = bestCurve.GetClosestPointTo(nearPt, false);
            }
            catch
            {
                // If the projection fails, onCurb falls back to the clone's midpoint.
                var d = PolylineOffsetHelper.CurveLength(midClone);
                onCurb = midClone.GetPointAtDist(d * 0.5);
            }

            return true;
        }
        catch
        {
            // On any error the clone is disposed and the out values are reset; onCurb keeps its
            // last value.
            midClone?.Dispose();
            midClone = null;
            handle = null;
            return false;
        }
    }

    private static bool TrySplitCurbRelayerMiddle(
        Transaction tr,
        Database db,
        Curve source,
        ObjectId sourceId,
        Point3d cutA,
        Point3d cutB,
        string curbLayer,
        string rampLayer,
        out string? leftH,
        out string? midH,
        out string? rightH,
        out Curve? midCurveClone,
        out string? origLayer)
    {
        leftH = midH = rightH = null;
        midCurveClone = null;
        // The layer is set before validation, so even a failed call reports a layer.
        origLayer = source?.Layer ?? curbLayer;

        try
        {
            if (source is null || source.IsErased)
                return false;
            // The curve is reopened by id for write, and all geometry below comes from this live
            // entity rather than from source.
            if (tr.GetObject(sourceId, OpenMode.ForWrite) is not Curve live || live.IsErased)
                return false;
            origLayer = live.Layer;

            // Both cut points are projected onto the curve and turned into distances along it.
            Point3d p0 = live.GetClosestPointTo(cutA, false);
            Point3d p1 = live.GetClosestPointTo(cutB, false);
            double d0 = live.GetDistAtPoint(p0);
            double d1 = live.GetDistAtPoint(p1);
            // Cuts less than 0.05 m apart along the curve would leave no usable middle piece.
            if (Math.Abs(d1 - d0) < 0.05)
                return false;
            // Orders the cuts so that d0 ≤ d1.
            if (d0 > d1)
            {
                (p0, p1) = (p1, p0);
                (d0, d1) = (d1, d0);
            }

            var splitPts = new Point3dCollection { p0, p1 };
            // The returned pieces are new objects that are not yet in the database; two inner
            // points usually give three pieces.
            var sliceObjs = live.GetSplitCurves(splitPts);
            if (sliceObjs is null || sliceObjs.Count < 2)
                return false;

            var slices = new List<Curve>();
            foreach (DBObject o in sliceObjs)
            {
                // Objects that are not curves are disposed, since they will never be appended.
                if (o is Curve sc)
                    slices.Add(sc);
                else
                    o.Dispose();
            }

            if (slices.Count < 2)
            {
                foreach (var sc in slices)
                    sc.Dispose();
                return false;
            }

            // The middle piece is the one whose midpoint maps back closest to the mid-station. For
            // cuts at 10 m and 16 m, midSta is 13, and the slice whose midpoint projects to about
            // 13 is picked.
            double midSta = (d0 + d1) * 0.5;
            Curve? pickMid = null;
            double bestErr = double.MaxValue;
            foreach (var sc in slices)
            {
                try
                {
                    var prm = (sc.StartParam + sc.EndParam) * 0.5;
                    var q = sc.GetPointAtParameter(prm);
                    var onOrig = live.GetClosestPointTo(q, false);
                    var dAtOrig = live.GetDistAtPoint(onOrig);
                    double err = Math.Abs(dAtOrig - midSta);
                    if (err < bestErr)
                    {
                        bestErr = err;
                        pickMid = sc;
                    }
                }
                catch { }
            }

            if (pickMid is null)
            {
                foreach (var sc in slices)
                    sc.Dispose();
                return false;
            }

            // Model space is opened for write so that every slice can be appended.
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead)!)[BlockTableRecord.ModelSpace], OpenMode.ForWrite)!;
            var sideHandles = new List<string>();
            string? outMid = null;
            Curve? outMidClone = null;

            foreach (var sc in slices)
            {
                bool isMid = ReferenceEquals(sc, pickMid);
                // Side slices always end up on origLayer, because the line below overwrites them;
                // the middle slice takes rampLayer unless it is blank.
                string layer = isMid
                    ? (string.IsNullOrWhiteSpace(rampLayer) ? origLayer : rampLayer)
                    : (string.IsNullOrWhiteSpace(curbLayer) ? origLayer : curbLayer);
                if (!isMid)
                    layer = origLayer;
                sc.Layer = layer;
                // Colour index 256 is ByLayer.
                sc.ColorIndex = 256;
                var newOid = ms.AppendEntity(sc);
                // Once registered with the transaction, the slices belong to the drawing and are
                // not disposed here.
                tr.AddNewlyCreatedDBObject(sc, true);
                string h = newOid.Handle.ToString();
                if (isMid)
                {
                    outMid = h;
                    // The caller gets its own clone of the middle slice.
                    outMidClone = (Curve)sc.Clone();
                }
                else
                    sideHandles.Add(h);
            }

            // The original curve is erased only after every slice has been appended.
            live.Erase();

            // Left and right are the first and second side slices in split order; if there is only
            // one side slice, it fills both.
            leftH = sideHandles.Count > 0 ? sideHandles[0] : null;
            rightH = sideHandles.Count > 1 ? sideHandles[1] : (sideHandles.Count > 0 ? sideHandles[0] : null);
            midH = outMid;
            midCurveClone = outMidClone;
            return !string.IsNullOrWhiteSpace(midH) && midCurveClone is not null;
        }
        catch
        {
            midCurveClone?.Dispose();
            midCurveClone = null;
            return false;
        }
    }

    private static Point3d[] SampleCurvePoints(Curve curve, int samples)
    {
        // A null curve gives no points, and a near-zero length gives just its two ends.
        if (curve is null)
            return Array.Empty<Point3d>();
        double len = PolylineOffsetHelper.CurveLength(curve);
        if (len < 1e-6)
            return new[] { curve.StartPoint, curve.EndPoint };
        // Points are spaced evenly by distance: samples = 4 on a 20 m curve gives points at 0, 5,
        // 10, 15 and 20 m.
        int n = Math.Max(2, samples + 1);
        var pts = new Point3d[n];
        for (int i = 0; i < n; i++)
        {
            double d = len * i / (n - 1);
            pts[i] = curve.GetPointAtDist(Math.Min(len, Math.Max(0.0, d)));
        }

        return pts;
    }

    private static string AppendOpenPoly(Transaction tr, Database db, Point3d[] pts, string layer)
    {
        var pl = new Polyline();
        // Only X and Y are kept; the vertices have no bulge and no width.
        for (int i = 0; i < pts.Length; i++)
            pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        pl.Closed = false;
        pl.Layer = layer;
        var oid = RoadGeomHelper.AppendToModelSpace(tr, db, pl);
        return oid.Handle.ToString();
    }

    private static bool TryResolveTJunction(
        Alignment major,
        Alignment minor,
        Point3d? explicitJx,
        out double majSta,
        out double minSta,
        out Point3d jx,
        out bool minorTowardStart,
        out bool minorOnLeft,
        out string note)
    {
        majSta = minSta = 0;
        jx = Point3d.Origin;
        minorTowardStart = false;
        minorOnLeft = false;
        note = "";

        // With an explicit point, it must project onto both alignments, and the stem is taken to
        // run from whichever minor end station is nearer.
        if (explicitJx.HasValue)
        {
            jx = explicitJx.Value;
            if (!TryStationOffset(major, jx, out majSta, out _) || !TryStationOffset(minor, jx, out minSta, out _))
            {
                note = "junctionPoint could not be projected onto both alignments.";
                return false;
            }
            minorTowardStart = Math.Abs(minSta - minor.StartingStation) < Math.Abs(minSta - minor.EndingStation);
        }
        else
        {
            // Without an explicit point, each end of the minor alignment is projected onto the
            // major one, and the end with the smallest lateral offset is chosen; jx is then the
            // point on the major centreline.
            double best = double.MaxValue;
            bool found = false;
            foreach (var (endSta, isStart) in new[] { (minor.StartingStation, true), (minor.EndingStation, false) })
            {
                var ep = AlignmentPointHelper.GetPoint(minor, endSta);
                if (!TryStationOffset(major, ep, out double ms, out double lat))
                    continue;
                if (Math.Abs(lat) >= best)
                    continue;
                best = Math.Abs(lat);
                majSta = ms;
                minSta = endSta;
                jx = AlignmentPointHelper.GetPoint(major, ms);
                minorTowardStart = isStart;
                found = true;
            }

            // This fails if neither end projects or if the best offset is more than 15 m.
            if (!found || best > 15.0)
            {
                note = $"No T-junction found (closest offset {best:F2} m). Pass junctionPoint.";
                return false;
            }
            note = $"T-junction: major STA {majSta:F2}, minor STA {minSta:F2}, lateral {best:F2} m.";
        }

        // Which major-street side the stem hangs from (CCW when minor tangent is counterclockwise from major).
        var tMajor = DirAt(major, majSta);
        // Looks 5 m into the stem, clamped to the minor station range, to get its direction.
        double dMin = minorTowardStart
            ? Math.Min(minSta + 5.0, minor.EndingStation)
            : Math.Max(minSta - 5.0, minor.StartingStation);
        var farMinor = AlignmentPointHelper.GetPoint(minor, dMin);
        var tMinor = (farMinor - jx);
        if (tMinor.Length > 1e-6)
            tMinor = tMinor.GetNormal();

        // A negative lateral offset on the major alignment counts as the left side here; if the
        // point does not project, the sign of the 2D cross product of the two tangents decides
        // instead.
        if (TryStationOffset(major, farMinor, out _, out double latFar))
            minorOnLeft = latFar < 0;
        else
        {
            double crossZ = tMajor.X * tMinor.Y - tMajor.Y * tMinor.X;
            minorOnLeft = crossZ > 0;
        }

        // The explicit-point path leaves the note empty, so it gets this default.
        if (string.IsNullOrEmpty(note))
            note = "T-junction resolved.";
        return true;
    }

    /// <summary>Sign for pavement/minor-street side; bias toward the major-street quadrant the stem occupies (avoids opposite-corner tangent mirror).</summary>
    private static double ResolveNearSideSign(
        Alignment major,
        Alignment minor,
        JxCtx ctx,
        double absEpOff)
    {
        // Probes at least 0.5 m out from the major centreline.
        double dOut = Math.Max(Math.Abs(absEpOff), 0.5);
        // The sign follows the lateral convention in TryResolveTJunction, where left is negative.
        double onLeft = ctx.MinorOnLeft ? -1.0 : 1.0;
        double dMin = ctx.MinorTowardStart
            ? Math.Min(ctx.MinSta + 8.0, minor.EndingStation)
            : Math.Max(ctx.MinSta - 8.0, minor.StartingStation);
        var minorCenter = AlignmentPointHelper.GetPoint(minor, dMin);
        var pLeft = AlignmentPointHelper.GetPoint(major, ctx.MajSta, onLeft * dOut);
        var pRight = AlignmentPointHelper.GetPoint(major, ctx.MajSta, -onLeft * dOut);
        // Picks the side whose probe lies closer to a point 8 m into the stem; the 0.05 m margin
        // keeps onLeft on near-ties. Distances of 6.0 and 5.9 give -onLeft, while 6.0 and 5.97
        // keep onLeft.
        var pRing = pLeft.DistanceTo(minorCenter) > pRight.DistanceTo(minorCenter) + 0.05
            ? -onLeft
            : onLeft;
        return pRing;
    }

    /// <summary>Reject wrong-side arc seeds; near the major alignment, compare to the quadrant center.</summary>
    private static bool IsReturnCenterOnNearSide(
        Alignment major,
        Alignment minor,
        JxCtx ctx,
        Point3d center,
        double nearSign)
    {
        // A centre that cannot be projected onto the major alignment is accepted.
        if (!TryStationOffset(major, center, out _, out double latOnMajor))
            return true;

        // lateral is positive on the near side. Centres beyond DefaultCurbFaceWidthM are accepted
        // and those more than 0.15 m on the far side are rejected.
        double lateral = latOnMajor * nearSign;
        if (lateral > DefaultCurbFaceWidthM)
            return true;
        if (lateral < -0.15)
            return false;

        double dMin = ctx.MinorTowardStart
            ? Math.Min(ctx.MinSta + 8.0, minor.EndingStation)
            : Math.Max(ctx.MinSta - 8.0, minor.StartingStation);
        // In the band near the centreline, the centre passes if it is no more than 0.5 m farther
        // from the stem point than from a reference 3.5 m to the opposite side.
        var minorCenter = AlignmentPointHelper.GetPoint(minor, dMin);
        var quadrantRef = AlignmentPointHelper.GetPoint(major, ctx.MajSta, -nearSign * 3.5);
        return center.DistanceTo(minorCenter) <= center.DistanceTo(quadrantRef) + 0.5;
    }

    private static bool TryGetAlignments(Transaction tr, Database db, JObject raw, out Alignment major, out Alignment minor, out string majorName, out string minorName, out string? err)
    {
        major = null!;
        minor = null!;
        // The alignment1 and alignment2 keys are accepted as alternatives, and the names are
        // trimmed.
        majorName = (raw["alignmentMajor"] ?? raw["alignment1"])?.ToString()?.Trim()!;
        minorName = (raw["alignmentMinor"] ?? raw["alignment2"])?.ToString()?.Trim()!;
        err = null;
        if (string.IsNullOrWhiteSpace(majorName) || string.IsNullOrWhiteSpace(minorName))
        {
            err = "alignmentMajor and alignmentMinor are required (caller-supplied names).";
            return false;
        }

        var majId = FindAlignmentByName(tr, db, majorName);
        var minId = FindAlignmentByName(tr, db, minorName);
        if (!majId.IsValid)
        {
            err = $"Alignment '{majorName}' not found.";
            return false;
        }
        if (!minId.IsValid)
        {
            err = $"Alignment '{minorName}' not found.";
            return false;
        }

        major = (Alignment)tr.GetObject(majId, OpenMode.ForRead)!;
        minor = (Alignment)tr.GetObject(minId, OpenMode.ForRead)!;
        return true;
    }

    /// <summary>Explicit layer mapping only — never infer CAD layers from names.</summary>
    private static bool RequireLayerMap(JObject raw, out Dictionary<string, string> layers, out string? errorJson)
    {
        layers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        errorJson = null;
        // layerMap must be a JSON object; otherwise the caller gets a failure JSON that asks for
        // the layers to be probed and mapped.
        if (raw["layerMap"] is not JObject map)
        {
            errorJson = Fail("layerMap is required. Run step:probe_layers, ask the user to map each requiredLayerKey, then retry.");
            layers = null!;
            return false;
        }

        var plan = ResolveSectionPlan(raw);
        var requiredKeys = new List<string>(RequiredLayerKeys);
        // curbBack becomes required only when the section plan draws a curb back.
        if (plan.DrawCurbBack)
            requiredKeys.Add("curbBack");
        var missing = new List<string>();
        // Every missing or blank key is collected, so a single error lists them all.
        foreach (var key in requiredKeys)
        {
            var v = map[key]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(v))
                missing.Add(key);
            else
                layers[key] = v!;
        }

        if (missing.Count > 0)
        {
            errorJson = Fail($"layerMap missing keys: {string.Join(", ", missing)}. Ask the user to confirm layers before drawing.");
            layers = null!;
            return false;
        }

        // An explicit curbBack always wins; otherwise it falls back to the layer mapped to
        // curbFace.
        var backMap = map["curbBack"]?.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(backMap))
            layers["curbBack"] = backMap!;
        else if (!layers.ContainsKey("curbBack"))
            layers["curbBack"] = layers["curbFace"];

        // The return layers are added only when given, so HasExplicitLayerOverride can tell an
        // explicit override from a fallback.
        var retMap = map["curbReturn"]?.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(retMap))
            layers["curbReturn"] = retMap!;

        var retBackMap = map["curbReturnBack"]?.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(retBackMap))
            layers["curbReturnBack"] = retBackMap!;

        return true;
    }

    private static bool HasExplicitLayerOverride(Dictionary<string, string>? layers, string key)
        => layers is not null
           && layers.TryGetValue(key, out var v)
           && !string.IsNullOrWhiteSpace(v);

    private static string ResolveReturnLayerForFamily(
        Dictionary<string, string>? layers,
        string? family,
        ApproachEnt? source = null)
    {
        // The family is lower-cased, so "curbFace" from ResolveCurbReturnLayer matches "curbface".
        var f = (family ?? "").Trim().ToLowerInvariant();

        // Explicit return-layer overrides come first, then the source entity's layer, then the
        // family's mapped layer or a built-in default.
        if ((f is "ep" or "curbface" or "face") && HasExplicitLayerOverride(layers, "curbReturn"))
            return layers!["curbReturn"];
        if (f == "back" && HasExplicitLayerOverride(layers, "curbReturnBack"))
            return layers!["curbReturnBack"];

        if (source is not null && !string.IsNullOrWhiteSpace(source.layer))
            return source.layer;

        return f switch
        {
            "ep" => layers is not null && layers.TryGetValue("ep", out var epLayer) && !string.IsNullOrWhiteSpace(epLayer)
                ? epLayer!
                : "C-ROAD-EP",
            "curbface" or "face" => layers is not null && layers.TryGetValue("curbFace", out var faceLayer) && !string.IsNullOrWhiteSpace(faceLayer)
                ? faceLayer!
                : "C-ROAD-CURB-FACE",
            "back" => layers is not null && layers.TryGetValue("curbBack", out var backLayer) && !string.IsNullOrWhiteSpace(backLayer)
                ? backLayer!
                : layers is not null && layers.TryGetValue("curbFace", out var fbLayer) && !string.IsNullOrWhiteSpace(fbLayer)
                    ? fbLayer!
                    : "C-ROAD-CURB-BACK",
            "sw" or "sidewalk" or "swouter" => layers is not null && layers.TryGetValue("sidewalk", out var swLayer) && !string.IsNullOrWhiteSpace(swLayer)
                ? swLayer!
                : "C-ROAD-SWLK",
            _ => source is not null && !string.IsNullOrWhiteSpace(source.layer)
                ? source.layer
                : layers is not null && layers.TryGetValue("curbFace", out var cf) && !string.IsNullOrWhiteSpace(cf)
                    ? cf!
                    : "C-ROAD-CURB-FACE",
        };
    }

    /// <summary>Curb return layer — separate from C-ROAD-EP (approach EP trim line family).</summary>
    private static string ResolveCurbReturnLayer(Dictionary<string, string>? layers, bool face)
        => ResolveReturnLayerForFamily(layers, face ? "curbFace" : "back");

    private static void EnsureMappedLayers(Transaction tr, Database db, Dictionary<string, string> layers)
    {
        short color = 1;
        // Colours go 1, 2, 3… in the order the dictionary is enumerated.
        foreach (var kv in layers)
            RoadGeomHelper.EnsureLayer(tr, db, kv.Value, color++);
    }

    private static string AppendLine(Transaction tr, Database db, Point3d a, Point3d b, string layer)
    {
        var ln = new Line(a, b) { Layer = layer };
        // Returns the new entity's handle as a string.
        return RoadGeomHelper.AppendToModelSpace(tr, db, ln).Handle.ToString();
    }
}
