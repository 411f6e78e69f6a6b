/*
 * Draws a left-turn pocket along a Civil 3D alignment as plain AutoCAD Line and Arc entities in
 * model space, driven by a JSON request, and returns a JSON summary of what it drew.
 * DrawLeftTurnPocket checks the parameters, asks ResolveLaneEdgeLayout for a list of lane edges
 * (each with a midblock offset and a developed offset), and turns the pocket-end station into
 * storage-end and pocket-start stations. It then draws send-side tapers and storage lines, and
 * optional receiving lines and tapers. All drawing goes down through DrawLinePath and DrawArcPath,
 * which append each entity inside the caller's transaction and hand back its handle. Those handles
 * are gathered into the returned entity records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Exception = System.Exception;
using Newtonsoft.Json.Linq;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

using JalraRel.C3D.Automation.Pipes;
using JalraRel.C3D.Automation.Commands.Params;
using JalraRel.C3D.Automation.Geometry;
using JalraRel.C3D.Automation.Roads;
namespace JalraRel.C3D.Automation.Commands.AlignmentCmds;

/// <summary>
/// Left-turn lane pocket drawing along an alignment
/// (FHWA <i>Signalized Intersection Informational Guide</i>, Chapter 12, Figure 116).
///
/// <para>Send side: each non-turn lane edge runs a taper (straight Line, or Line+Arc reverse
/// curves with radius <c>R</c>) over length <c>T</c> from the pocket start to the storage end,
/// then a straight Line over the storage length <c>L</c> to the pocket end.
/// Left-turn lane edges are drawn as a straight Line over the storage length only.</para>
///
/// <para>Receive side (optional): one Line per receiving lane, with an optional straight
/// taper of length <c>receiveTaperLengthM</c> at the end.</para>
/// </summary>
internal static class DrawLeftTurnPocketCommand
{
    /// <summary>
    /// Every entity is added through the given transaction, so the caller owns commit or abort. Any
    /// ArgumentException or InvalidOperationException thrown here can leave entities from earlier
    /// steps pending in that transaction.
    /// </summary>
    public static string DrawLeftTurnPocket(Transaction tx, Database db, PipeRequest request)
    {
        // A missing Data object becomes an empty JObject, so every lookup below yields null and
        // falls through to its default or its required-value exception.
        JObject ind = request.Data ?? new JObject();
        // The alignment name in the data wins over request.AlignmentName. When neither is present,
        // the command stops before anything is opened.
        string alignName = ind["alignmentName"]?.Value<string>()
            ?? request.AlignmentName
            ?? throw new ArgumentException("alignmentName required.");

        // Each required value accepts a primary key and one short or legacy alias. The first
        // non-null one is used.
        double pocketEndStation = ind["stationPocketEnd"]?.Value<double?>()
            ?? ind["stationStop"]?.Value<double?>()
            ?? throw new ArgumentException("stationPocketEnd required (junction end of LT storage / stop).");
        double taperLengthM = ind["taperLengthM"]?.Value<double?>()
            ?? ind["T"]?.Value<double?>()
            ?? throw new ArgumentException("taperLengthM (T) required.");
        double storageLengthM = ind["storageLengthM"]?.Value<double?>()
            ?? ind["L"]?.Value<double?>()
            ?? throw new ArgumentException("storageLengthM (L) required.");
        // Both lengths must exceed half a metre. This keeps every storage and taper segment long
        // enough to pass the near-zero-length check in DrawLinePath.
        if (taperLengthM <= 0.5)
            throw new ArgumentException("taperLengthM (T) must be > 0.5 m.");
        if (storageLengthM <= 0.5)
            throw new ArgumentException("storageLengthM (L) must be > 0.5 m.");

        // Only one method string is accepted, compared after trimming and ignoring case. An absent
        // key defaults to that same value.
        string method = ind["method"]?.Value<string>() ?? "fhwa_outbound_through";
        if (!string.Equals(method.Trim(), "fhwa_outbound_through", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("method must be fhwa_outbound_through (canonical FHWA outbound-through LT).");

        // Lane width defaults to 3.5 m. Outside 2.4 to 5.5 m it is rejected, not clamped.
        double laneW = ind["laneWidthM"]?.Value<double?>() ?? 3.50;
        if (laneW < 2.4 || laneW > 5.5)
            throw new ArgumentException("laneWidthM out of plausible range (2.4–5.5 m).");

        // R is only required for reverse curves. For straight tapers it may be null or ignored.
        double? reverseR = ind["reverseCurveRadiusM"]?.Value<double?>()
            ?? ind["R"]?.Value<double?>();
        string taperType = ind["taperType"]?.Value<string>();
        // Without an explicit taperType, a positive R selects reverse curves and anything else
        // selects straight. So sending just R=50 is enough to request arcs.
        if (taperType is null)
            taperType = reverseR is > 0 ? "reverse_curves" : "straight";
        string taperLower = taperType.Trim().ToLowerInvariant();
        if (taperLower != "reverse_curves" && taperLower != "straight")
            throw new ArgumentException("taperType must be reverse_curves or straight.");
        if (taperLower == "reverse_curves" && (reverseR is null or <= 0))
            throw new ArgumentException("reverseCurveRadiusM (R) required when taperType=reverse_curves.");

        // travelSign flips every offset that ResolveLaneEdgeLayout derives from counts or shift
        // widths. +1 develops toward positive offsets and -1 toward negative ones.
        string travelSide = ResolveTravelSide(ind);
        double travelSign = travelSide == "left" ? -1.0 : 1.0;

        var layout = ResolveLaneEdgeLayout(
            ind, laneW, travelSign,
            out int leftTurnLanes, out int throughLaneCount, out double pocketHalf);

        // Each of the three input forms in ResolveLaneEdgeLayout can return an empty list, for
        // example a lanes[] array that holds only non-object rows.
        if (layout.Count == 0)
            throw new ArgumentException(
                "No lane edges resolved. Pass lanes[] / shiftingEdges[] / midblockOffsetsM[], " +
                "or throughLaneCount + leftTurnLaneCount + medianEdgeOffsetM.");

        // upDir is the station sign of moving away from the junction. Example: pocketEnd 500, L
        // 60, T 30, upDir -1 gives storageEnd 440, pocketStart 410 and pocketLength 90.
        double upDir = ResolveUpstreamStationDirection(ind);
        double pocketEnd = pocketEndStation;
        double storageEnd = pocketEnd + upDir * storageLengthM;
        double pocketStart = pocketEnd + upDir * (storageLengthM + taperLengthM);
        double pocketLength = taperLengthM + storageLengthM;

        // Send-side drawing is on by default and receiving is off. Receiving stations are read
        // even when drawReceiving is false, and are echoed in the result.
        bool drawSend = ind["drawSend"]?.Value<bool?>() ?? true;
        bool drawReceiving = ind["drawReceiving"]?.Value<bool?>() ?? false;

        double? receiveFrom = ind["stationReceiveStart"]?.Value<double?>()
            ?? ind["stationReceiveFrom"]?.Value<double?>();
        double? receiveTo = ind["stationReceiveEnd"]?.Value<double?>()
            ?? ind["stationReceiveTo"]?.Value<double?>();
        double receiveTaperM = ind["receiveTaperLengthM"]?.Value<double?>() ?? 0.0;
        if (drawReceiving)
        {
            // Both receiving stations must be present before any geometry is drawn, so a
            // half-specified receive request fails early.
            if (receiveFrom is null || receiveTo is null)
                throw new ArgumentException(
                    "drawReceiving requires stationReceiveStart and stationReceiveEnd.");
        }

        // Layer defaults are used only when the request omits them. ltLayer falls back to
        // laneLayer, so left-turn edges share the lane layer unless told otherwise.
        string epLayer = ind["epLayer"]?.Value<string>() ?? "C-ROAD-EP";
        string laneLayer = ind["laneLayer"]?.Value<string>() ?? "C-ROAD-LANE";
        string ltLayer = ind["ltLayer"]?.Value<string>() ?? laneLayer;
        string curbLayer = ind["curbFaceLayer"]?.Value<string>() ?? "C-ROAD-CURB-FACE";
        string swLayer = ind["sidewalkLayer"]?.Value<string>() ?? "C-ROAD-SWLK";

        // The lookup returns null rather than throwing for an unknown name. This turns that into
        // an error that carries the name.
        var alignment = AlignmentCommands.ResolveAlignment(tx, db, alignName)
            ?? throw new InvalidOperationException("Alignment not found: " + alignName);

        // Model space is opened for write because every entity below is appended to it.
        BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord space = (BlockTableRecord)tx.GetObject(
            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        var notes = new List<string>();
        if (taperLower == "reverse_curves")
        {
            // The widest lateral shift among non-left-turn edges decides whether the reverse-curve
            // taper fits at all. Left-turn edges never taper.
            double maxOffset = layout.Where(l => !l.IsLeftTurn)
                .Select(l => Math.Abs(l.ToOffsetM - l.FromOffsetM)).DefaultIfEmpty(0.0).Max();
            // An arc that raises the offset by W/2 needs R > W/2, so that 1 - W/(2R) stays
            // positive and the turning angle stays under 90 degrees.
            if (maxOffset > 1e-6 && reverseR!.Value > maxOffset / 2.0 + 1e-6)
            {
                // Example: W 3.5 and R 50 give theta = acos(0.965) ≈ 0.265 rad. The two arcs then
                // need 2·R·sin(theta) ≈ 26.2 m of taper length, so T = 30 leaves about 3.8 m of
                // straight between them.
                double theta = Math.Acos(1.0 - maxOffset / (2.0 * reverseR!.Value));
                double geomMin = 2.0 * reverseR!.Value * Math.Sin(theta);
                if (taperLengthM + 1e-3 < geomMin)
                {
                    notes.Add($"T={taperLengthM:F2} m shorter than geometric min ~{geomMin:F2} m for R={reverseR.Value:F1} W={maxOffset:F2}; " +
                              "using straight Line taper.");
                    // This downgrade holds for every lane in the request. The result reports it
                    // through taperType and a null reverseCurveRadiusM.
                    taperLower = "straight";
                }
            }
            else if (maxOffset > 1e-6 && reverseR!.Value <= maxOffset / 2.0)
            {
                // R at or below half the shift cannot make two tangent arcs meet, so the straight
                // taper is used and the reason is recorded in notes.
                notes.Add($"R={reverseR.Value:F1} too small for W={maxOffset:F2}; using straight Line taper.");
                taperLower = "straight";
            }
        }

        // This note is always added, after any taper-downgrade note, so notes keeps the order in
        // which the decisions were made.
        notes.Add(
            $"FHWA parametric: K={leftTurnLanes} LT + N={throughLaneCount} through; " +
            $"send=K+N lanes; receive=N through at developed offsets (aligned); LT ends at pocket; Line+Arc only.");

        // A single straight frame (base point, unit tangent, right-hand normal) at the pocket
        // start is shared by every lane's taper. The storage lines are placed from alignment
        // station and offset points instead.
        PointOnCurve2d(alignment, pocketStart, out var basePt, out var travelDir, out var normal);
        // Because T > 0.5, storageEnd and pocketStart always differ, and the sign tells whether
        // increasing station runs toward storage.
        int towardStorage = Math.Sign(storageEnd - pocketStart);
        if (towardStorage == 0) towardStorage = -Math.Sign(upDir);
        // The taper frame is pointed toward the storage end, so positive along-distance in
        // pointAtOffset moves from the pocket start toward storage.
        Vector3d taperDir = towardStorage > 0 ? travelDir : -travelDir;

        var lispEntities = new JArray();

        // ---------------------------------------------------------------- SEND
        if (drawSend)
        {
            // Edges are drawn in layout order. Each edge's layer is ensured before its first
            // entity, so repeated roles call EnsureLayer again with the same values.
            foreach (var lane in layout.Where(l => l.DrawOnSend))
            {
                string pavementLayer = ResolvePavementLayer(lane.Role, laneLayer, ltLayer, epLayer, curbLayer, swLayer);
                RoadGeomHelper.EnsureLayer(tx, db, pavementLayer, ColorForPocketRole(lane.Role));
                if (lane.IsLeftTurn)
                {
                    // A left-turn edge is only the storage stretch, at its developed offset, from
                    // storage end to pocket end. Its midblock offset is not used for drawing.
                    string lh = DrawLineAtOffset(tx, space, alignment, storageEnd, pocketEnd, lane.ToOffsetM, pavementLayer);
                    // stationFrom and stationTo are sorted, so the record reads low to high
                    // whatever the upstream direction.
                    lispEntities.Add(new JObject
                    {
                        ["role"] = lane.Role,
                        ["layer"] = pavementLayer,
                        ["handle"] = lh,
                        ["handles"] = new JArray(lh),
                        ["entities"] = new JArray(new JObject { ["type"] = "line", ["handle"] = lh }),
                        ["offsetM"] = lane.ToOffsetM,
                        ["stationFrom"] = Math.Min(storageEnd, pocketEnd),
                        ["stationTo"] = Math.Max(storageEnd, pocketEnd),
                    });
                }
                else
                {
                    // Non-left-turn edges get a taper from their midblock offset to their
                    // developed offset over T, then a storage line at the developed offset up to
                    // the pocket end.
                    var handles = DrawTaperPath(
                        tx, space, alignment,
                        pocketStart, storageEnd, pocketEnd,
                        lane.FromOffsetM, lane.ToOffsetM,
                        taperLower, reverseR,
                        basePt, taperDir, normal,
                        pavementLayer);
                    lispEntities.Add(BuildLispEntityRecord(lane.Role, pavementLayer, lane.FromOffsetM, lane.ToOffsetM, handles));
                }
            }
        }

        // ---------------------------------------------------------------- RECEIVE
        if (drawReceiving && receiveFrom.HasValue && receiveTo.HasValue)
        {
            double recFrom = receiveFrom.Value;
            double recTo = receiveTo.Value;
            double recTaperM = Math.Max(0.0, receiveTaperM);

            // Example: receive 520 to 600 with a 20 m taper gives recDir +1 and taperEnd 580.
            // Equal stations default to +1, and the taper is skipped unless the span exceeds the
            // taper length plus 0.5 m.
            int recDir = Math.Sign(recTo - recFrom);
            if (recDir == 0) recDir = 1;
            double taperEnd = recTo;
            if (recTaperM > 0.5 && Math.Abs(recTo - recFrom) > recTaperM + 0.5)
                taperEnd = recTo - recDir * recTaperM;

            // Only edges flagged DrawOnReceive are drawn here. This excludes left-turn edges by
            // default and, in lanes[] input, curb and sidewalk edges.
            foreach (var lane in layout.Where(l => l.DrawOnReceive))
            {
                string pavementLayer = ResolvePavementLayer(lane.Role, laneLayer, ltLayer, epLayer, curbLayer, swLayer);
                RoadGeomHelper.EnsureLayer(tx, db, pavementLayer, ColorForPocketRole(lane.Role));

                // Each receiving edge stays at its developed offset until the taper start. With no
                // taper, it runs to the receive end.
                string handle = DrawLineAtOffset(
                    tx, space, alignment,
                    recFrom, taperEnd,
                    lane.ToOffsetM,
                    pavementLayer);

                // Roles are prefixed with receive_ so the caller can tell them apart from the
                // send-side records for the same edge.
                lispEntities.Add(new JObject
                {
                    ["role"] = "receive_" + lane.Role,
                    ["layer"] = pavementLayer,
                    ["handle"] = handle,
                    ["handles"] = new JArray(handle),
                    ["entities"] = new JArray(new JObject { ["type"] = "line", ["handle"] = handle }),
                    ["offsetM"] = lane.ToOffsetM,
                    ["stationFrom"] = Math.Min(recFrom, taperEnd),
                    ["stationTo"] = Math.Max(recFrom, taperEnd),
                });
            }

            // The taper is drawn only when taperEnd was actually moved away from recTo, which
            // needs both conditions tested above.
            if (recTaperM > 0.5 && Math.Abs(taperEnd - recTo) > 1e-6)
            {
                // The taper gets its own straight frame at taperEnd. It is aimed toward recTo and
                // runs the taper length there.
                PointOnCurve2d(alignment, taperEnd, out var basePointR, out var travelDirR, out var normalR);
                var recDirSigned = Math.Sign(recTo - taperEnd) > 0 ? travelDirR : -travelDirR;
                double recTaperLen = Math.Abs(recTo - taperEnd);

                foreach (var lane in layout.Where(l => l.DrawOnReceive))
                {
                    // Layers were already ensured in the receiving-line loop, so the layer is only
                    // looked up again here.
                    string pavementLayer = ResolvePavementLayer(lane.Role, laneLayer, ltLayer, epLayer, curbLayer, swLayer);
                    // Taper from the receiving-lane offset back to the lane's starting offset.
                    Point3d p1r = pointAtOffset(basePointR, recDirSigned, normalR, 0.0, lane.ToOffsetM);
                    // The far end of the taper returns to the edge's midblock offset, mirroring
                    // the send-side shift.
                    Point3d p2r = pointAtOffset(basePointR, recDirSigned, normalR, recTaperLen, lane.FromOffsetM);
                    var recTaperPart = DrawLinePath(tx, space, p1r, p2r, pavementLayer);
                    // Offsets are recorded in drawing order, developed then midblock, which is the
                    // reverse of the send-side records.
                    lispEntities.Add(BuildLispEntityRecord(
                        "receive_taper_" + lane.Role, pavementLayer,
                        lane.ToOffsetM, lane.FromOffsetM,
                        new List<CreatedEntity> { recTaperPart }));
                }
            }
        }

        // ---------------------------------------------------------------- summary
        int totalLanes = leftTurnLanes + throughLaneCount;
        // Receiving is counted as the through lanes only, since left-turn lanes end at the pocket.
        int receiveLanes = throughLaneCount;
        // reverseCurveRadiusM is null whenever the final taper type is straight, including after a
        // downgrade. pocketSide defaults to near_median only in this report.
        return ParamsHelper.Ok(new
        {
            success = true,
            feature = "draw_left_turn_pocket",
            method = "fhwa_outbound_through",
            alignment = alignName,
            pocketEndStation = pocketEnd,
            storageEndStation = storageEnd,
            pocketStartStation = pocketStart,
            taperLengthM,
            storageLengthM,
            pocketLength = pocketLength,
            reverseCurveRadiusM = taperLower == "reverse_curves" ? reverseR : null,
            taperType = taperLower,
            taperGeometry = "line_arc",
            spiralTransition = false,
            laneWidthM = laneW,
            throughLaneCount,
            leftTurnLanes,
            shiftWidthM = pocketHalf,
            travelSide,
            pocketSide = ind["pocketSide"]?.Value<string>() ?? "near_median",
            drawSend,
            drawReceiving,
            receiveFrom,
            receiveTo,
            parametricLanes = totalLanes,
            receiveThroughLaneCount = receiveLanes,
            laneCount = layout.Count,
            lanes = layout.Select(l => new
            {
                role = l.Role,
                fromOffsetM = l.FromOffsetM,
                toOffsetM = l.ToOffsetM,
                drawOnSend = l.DrawOnSend,
                drawOnReceive = l.DrawOnReceive,
                isLeftTurn = l.IsLeftTurn,
            }),
            lane1 = "N throughs align send↔receive at developed offsets; K LT end at pocket — receive has N lanes only.",
            entities = lispEntities,
            notes,
            method_reference = "FHWA SIIG Ch.12 Fig.116 — https://www.fhwa.dot.gov/publications/research/safety/04091/12.cfm",
            description = $"FHWA LT Line+Arc on '{alignName}': K={leftTurnLanes} LT + N={throughLaneCount} through; " +
                          $"T={taperLengthM:F1} L={storageLengthM:F1} taperType={taperLower}; " +
                          $"send={totalLanes} receive={receiveLanes}. LT ends STA {pocketEnd:F2}.",
        });
    }

    /// <summary>
    /// Builds lane edges from the first input form present: lanes[] or laneEdges[]; then
    /// shiftingEdges[] or midblockOffsetsM[]; then plain counts. It also reports the left-turn
    /// count, the through count and the largest shift through its out parameters.
    /// </summary>
    private static List<LaneEdge> ResolveLaneEdgeLayout(
        JObject ind,
        double laneW,
        double travelSign,
        out int leftTurnLanes,
        out int throughLaneCount,
        out double pocketHalf)
    {
        // The out values start at zero, so every return path sets them even if a branch does not.
        leftTurnLanes = 0;
        throughLaneCount = 0;
        pocketHalf = 0;

        // A non-array value under either key is treated as absent and the next input form is
        // tried.
        var laneEdgesToken = ind["lanes"] as JArray ?? ind["laneEdges"] as JArray;
        if (laneEdgesToken != null && laneEdgesToken.Count > 0)
        {
            var layout = new List<LaneEdge>();
            foreach (JToken row in laneEdgesToken)
            {
                // Rows that are not JSON objects are skipped without error.
                if (row is not JObject laneObj)
                    continue;

                // A missing role defaults to through. Roles are trimmed and lower-cased before any
                // comparison.
                string role = (laneObj["role"]?.Value<string>() ?? "through").Trim().ToLowerInvariant();
                // The midblock offset accepts two key names. The developed offset accepts three,
                // with a plain offsetM last.
                double? fromOff = laneObj["midblockOffsetM"]?.Value<double?>()
                    ?? laneObj["offsetFromM"]?.Value<double?>();
                double? toOff = laneObj["developedOffsetM"]?.Value<double?>()
                    ?? laneObj["offsetToM"]?.Value<double?>()
                    ?? laneObj["offsetM"]?.Value<double?>();

                // Any role equal to lt, lt_inner or left_turn, or starting with lt_, counts as a
                // left-turn edge.
                bool isLt = role == "lt" || role == "lt_inner" || role == "left_turn"
                    || role.StartsWith("lt_");
                bool isEp = role == "ep" || role == "edge_of_pavement";
                bool isCurb = role.StartsWith("curb");
                bool isSw = role.StartsWith("sw") || role == "sidewalk";

                if (isLt)
                {
                    // A left-turn edge needs just one offset. The developed one is preferred, and
                    // the midblock one is used if it is absent.
                    double o = toOff ?? fromOff
                        ?? throw new ArgumentException("lanes[] LT entry needs offsetM / developedOffsetM.");
                    // A bare lt role is renamed lt_inner, so layer and color lookups by prefix
                    // still match.
                    layout.Add(new LaneEdge
                    {
                        Role = role == "lt" ? "lt_inner" : role,
                        FromOffsetM = fromOff ?? o,
                        ToOffsetM = o,
                        DrawOnSend = laneObj["drawOnSend"]?.Value<bool?>() ?? true,
                        DrawOnReceive = laneObj["drawOnReceive"]?.Value<bool?>() ?? false,
                        IsLeftTurn = true,
                    });
                    leftTurnLanes++;
                    continue;
                }

                if (fromOff is null || toOff is null)
                {
                    // A non-left-turn edge with only a midblock offset is shifted by
                    // |shiftWidthM|, or else by leftTurnLaneCount lane widths. Example: from 1.75,
                    // count 1, width 3.5, sign +1 gives 5.25.
                    if (fromOff is not null && ind["shiftWidthM"]?.Value<double?>() is { } sw0)
                        toOff = fromOff.Value + travelSign * Math.Abs(sw0);
                    else if (fromOff is not null && ind["leftTurnLaneCount"]?.Value<int?>() is { } ct && ct >= 0)
                        toOff = fromOff.Value + travelSign * ct * laneW;
                    else
                        throw new ArgumentException($"lanes[] '{role}' needs midblockOffsetM and developedOffsetM.");
                }

                // Roles collapse to ep, curb, sw, the three through names, or through for anything
                // else. By default, curb and sidewalk edges are kept off the receiving side.
                layout.Add(new LaneEdge
                {
                    Role = isEp ? "ep"
                        : isCurb ? "curb"
                        : isSw ? "sw"
                        : role == "through" || role == "through_inner" || role == "through_outer" ? role
                        : "through",
                    FromOffsetM = fromOff.Value,
                    ToOffsetM = toOff.Value,
                    DrawOnSend = laneObj["drawOnSend"]?.Value<bool?>() ?? true,
                    DrawOnReceive = laneObj["drawOnReceive"]?.Value<bool?>() ?? (!isCurb && !isSw),
                    IsLeftTurn = false,
                });
                if (!isEp && !isCurb && !isSw)
                    throughLaneCount++;
            }

            // A positive throughLaneCount in the request wins. Otherwise the count of
            // through-prefixed edges is used, with a floor of one.
            throughLaneCount = ind["throughLaneCount"]?.Value<int?>() is { } throughCtOverride && throughCtOverride > 0
                ? throughCtOverride
                : Math.Max(1, layout.Count(l => l.Role.StartsWith("through")));
            // A non-negative leftTurnLaneCount overrides the number of left-turn edges counted in
            // the loop.
            leftTurnLanes = ind["leftTurnLaneCount"]?.Value<int?>() is { } ltCtOverride && ltCtOverride >= 0
                ? ltCtOverride
                : leftTurnLanes == 0 ? layout.Count(l => l.IsLeftTurn) : leftTurnLanes;
            // pocketHalf becomes the largest lateral shift among non-left-turn edges, or 0 when
            // there are none.
            pocketHalf = layout
                .Where(l => !l.IsLeftTurn)
                .Select(l => Math.Abs(l.ToOffsetM - l.FromOffsetM))
                .DefaultIfEmpty(0.0)
                .Max();
            return layout;
        }

        JArray? shiftEdges = ind["shiftingEdges"] as JArray ?? ind["midblockOffsetsM"] as JArray;
        if (shiftEdges != null && shiftEdges.Count > 0)
        {
            // The left-turn count falls back to the length of the left-turn offset array, then to
            // 0.
            var laneOffsets = ind["ltOffsetsM"] as JArray ?? ind["ltInnerOffsetsM"] as JArray;
            leftTurnLanes = ind["leftTurnLaneCount"]?.Value<int?>()
                ?? ind["leftTurnLanes"]?.Value<int?>() ?? laneOffsets?.Count ?? 0;
            // The shift width defaults to K lane widths, or to one lane width when K is 0.
            double pocketHalfW = ind["shiftWidthM"]?.Value<double?>()
                ?? (leftTurnLanes > 0 ? leftTurnLanes * laneW : laneW);
            pocketHalf = pocketHalfW;
            var developedOffsets = ind["developedOffsetsM"] as JArray;

            var layoutSE = new List<LaneEdge>();
            for (int i = 0; i < shiftEdges.Count; i++)
            {
                double offset;
                string role = "through";
                // Object items may name a role. Without one, the last item becomes the ep edge and
                // the rest become through edges, as for plain numbers.
                if (shiftEdges[i] is JObject edgeObj)
                {
                    offset = edgeObj["midblockOffsetM"]?.Value<double?>()
                        ?? edgeObj["offsetM"]?.Value<double?>()
                        ?? throw new ArgumentException("shiftingEdges[] item needs offsetM.");
                    role = edgeObj["role"]?.Value<string>() ?? (i == shiftEdges.Count - 1 ? "ep" : "through");
                }
                else
                {
                    offset = shiftEdges[i].Value<double>();
                    role = i == shiftEdges.Count - 1 ? "ep" : "through";
                }

                double devOffset;
                // Developed offsets are matched by index. Items beyond that array's length, or
                // objects without an offset, get the midblock offset plus the signed shift width.
                if (developedOffsets != null && i < developedOffsets.Count)
                {
                    if (developedOffsets[i] is JObject devObj)
                        devOffset = devObj["developedOffsetM"]?.Value<double?>()
                            ?? devObj["offsetM"]?.Value<double?>()
                            ?? offset + travelSign * pocketHalfW;
                    else
                        devOffset = developedOffsets[i].Value<double>();
                }
                else
                {
                    // Example: offset 3.5, shift 3.5, sign -1 gives a developed offset of 0.
                    devOffset = offset + travelSign * pocketHalfW;
                }

                bool isEp = role == "ep";
                // In this form every edge is drawn on both send and receive.
                layoutSE.Add(new LaneEdge
                {
                    Role = isEp ? "ep" : role.StartsWith("through") ? role : "through",
                    FromOffsetM = offset,
                    ToOffsetM = devOffset,
                    DrawOnSend = true,
                    DrawOnReceive = true,
                    IsLeftTurn = false,
                });
            }

            // Unlike lanes[] input, any explicit throughLaneCount is taken here, even zero or
            // negative.
            throughLaneCount = ind["throughLaneCount"]?.Value<int?>()
                ?? Math.Max(1, layoutSE.Count(l => l.Role.StartsWith("through")));

            JArray? leftTurnOff = ind["ltOffsetsM"] as JArray ?? ind["ltInnerOffsetsM"] as JArray;
            if (leftTurnOff != null && leftTurnOff.Count > 0)
            {
                foreach (JToken t in leftTurnOff)
                {
                    double? ltOff = t is JObject ltObj
                        ? ltObj["offsetM"]?.Value<double?>() ?? ltObj["developedOffsetM"]?.Value<double?>()
                        : t.Value<double?>();
                    // Entries without a readable offset are skipped.
                    if (ltOff is null)
                        continue;
                    // Each left-turn edge is inserted at the front, so these edges end up in
                    // reverse order of the input array.
                    layoutSE.Insert(0, new LaneEdge
                    {
                        Role = "lt_inner",
                        FromOffsetM = ltOff.Value,
                        ToOffsetM = ltOff.Value,
                        DrawOnSend = true,
                        DrawOnReceive = false,
                        IsLeftTurn = true,
                    });
                }
            }
            else if (ind["medianEdgeOffsetM"]?.Value<double?>() is { } med)
            {
                // With no explicit left-turn offsets, K edges are stepped one lane width apart
                // from the median edge, in the travel direction.
                for (int lt = 0; lt < leftTurnLanes; lt++)
                {
                    double ltOff = med + travelSign * lt * laneW;
                    layoutSE.Insert(lt, new LaneEdge
                    {
                        Role = lt == 0 ? "lt_inner" : $"lt_{lt}",
                        FromOffsetM = ltOff,
                        ToOffsetM = ltOff,
                        DrawOnSend = true,
                        DrawOnReceive = false,
                        IsLeftTurn = true,
                    });
                }
            }

            return layoutSE;
        }

        // Count form: a through count of at least one is required, and the left-turn count must
        // not be negative.
        throughLaneCount = ind["throughLaneCount"]?.Value<int?>()
            ?? ind["throughLanes"]?.Value<int?>() ?? 0;
        leftTurnLanes = ind["leftTurnLaneCount"]?.Value<int?>()
            ?? ind["leftTurnLanes"]?.Value<int?>() ?? 0;

        if (throughLaneCount <= 0 || leftTurnLanes < 0)
            throw new ArgumentException(
                "Provide lanes[], shiftingEdges[]/midblockOffsetsM[], " +
                "or throughLaneCount (≥1) + leftTurnLaneCount (≥0) + medianEdgeOffsetM.");

        // The median offset falls back to medianHalfWidthM, then to 0 (the alignment line).
        double medianOff = ind["medianEdgeOffsetM"]?.Value<double?>()
            ?? ind["medianHalfWidthM"]?.Value<double?>()
            ?? 0.0;
        pocketHalf = ind["shiftWidthM"]?.Value<double?>()
            ?? (leftTurnLanes * laneW);

        var list = new List<LaneEdge>();
        // Left-turn edges sit at fixed offsets, one lane width apart, starting at the median edge.
        for (int lt = 0; lt < leftTurnLanes; lt++)
        {
            double ltOff = medianOff + travelSign * lt * laneW;
            list.Add(new LaneEdge
            {
                Role = lt == 0 ? "lt_inner" : $"lt_{lt}",
                FromOffsetM = ltOff,
                ToOffsetM = ltOff,
                DrawOnSend = true,
                DrawOnReceive = false,
                IsLeftTurn = true,
            });
        }
        // N lanes have N+1 edges. Example: N 2, median 0, width 3.5, shift 3.5 gives through_inner
        // 0→3.5, through_outer 3.5→7 and ep 7→10.5.
        for (int th = 0; th <= throughLaneCount; th++)
        {
            double off = medianOff + travelSign * th * laneW;
            // The ep test comes first and through_inner is tested before through_outer, so a
            // single through lane yields through_inner plus ep.
            string role = th == throughLaneCount ? "ep"
                : th == 0 ? "through_inner"
                : th == throughLaneCount - 1 ? "through_outer"
                : $"through_{th}";
            list.Add(new LaneEdge
            {
                Role = role,
                FromOffsetM = off,
                ToOffsetM = off + travelSign * pocketHalf,
                DrawOnSend = true,
                DrawOnReceive = true,
                IsLeftTurn = false,
            });
        }
        return list;
    }

    // --------------------------------------------------------------- helpers

    private static string ResolvePavementLayer(
        string role,
        string laneLayer,
        string ltLayer,
        string epLayer,
        string curbLayer,
        string swLayer)
    {
        // Matched by prefix, so lt_inner and lt_1 both map to the left-turn layer. Unrecognised
        // roles, including the through variants, use the lane layer.
        string r = role.ToLowerInvariant();
        if (r.StartsWith("lt")) return ltLayer;
        if (r == "ep") return epLayer;
        if (r.StartsWith("curb")) return curbLayer;
        if (r.StartsWith("sw") || r == "sidewalk") return swLayer;
        return laneLayer;
    }

    /// <summary>
    /// Returns a color number for EnsureLayer. Roles other than ep and curb fall through to the
    /// same value as left-turn roles.
    /// </summary>
    private static short ColorForPocketRole(string role)
    {
        string r = role.ToLowerInvariant();
        if (r == "ep") return 1;
        if (r.StartsWith("lt")) return 2;
        if (r.StartsWith("curb")) return 3;
        return (short)2;
    }

    private static string ResolveTravelSide(JObject ind)
    {
        // Precedence is an explicit travelSide, then pocketSide, then the sign of
        // midblockEpOffsetM. Anything else gives right.
        string? side = ind["travelSide"]?.Value<string>()?.Trim().ToLowerInvariant();
        if (side is "left" or "right") return side!;
        string? pocket = ind["pocketSide"]?.Value<string>()?.Trim().ToLowerInvariant();
        if (pocket is "left" or "right") return pocket!;
        double? midEp = ind["midblockEpOffsetM"]?.Value<double?>();
        if (midEp is < 0) return "left";
        return "right";
    }

    private static double ResolveUpstreamStationDirection(JObject ind)
    {
        // Accepts words or a sign symbol. Other strings, including empty, defer to the boolean
        // flag.
        string? dir = ind["upstreamStationDirection"]?.Value<string>()
            ?? ind["upstreamDirection"]?.Value<string>();
        string d = (dir ?? "").Trim().ToLowerInvariant();
        if (d is "increasing" or "up" or "+") return 1.0;
        if (d is "decreasing" or "down" or "-") return -1.0;
        bool? up = ind["stationIncreasesTowardJunction"]?.Value<bool?>();
        // stationIncreasesTowardJunction true, or missing, means upstream lies at lower stations
        // (-1). Only an explicit false gives +1.
        return up == true ? -1.0 : (up == false ? 1.0 : -1.0);
    }

    private static void PointOnCurve2d(
        Alignment alignment,
        double station,
        out Point3d basePt,
        out Vector3d travelDir,
        out Vector3d normal)
    {
        // The tangent is a central difference over 0.5 station on each side. If that collapses,
        // the forward half is tried, and then the world X axis.
        basePt = AlignmentPointHelper.GetPoint(alignment, station, 0.0);
        Point3d p0 = AlignmentPointHelper.GetPoint(alignment, station - 0.5, 0.0);
        Point3d p1 = AlignmentPointHelper.GetPoint(alignment, station + 0.5, 0.0);
        travelDir = (p1 - p0);
        if (travelDir.LengthSqrd < 1e-12) travelDir = p1 - basePt;
        if (travelDir.LengthSqrd < 1e-12) travelDir = Vector3d.XAxis;
        travelDir = travelDir.GetNormal();
        // (y, -x) is the unit tangent turned a quarter turn clockwise. In this frame a positive
        // offset lies to the right of the tangent direction.
        normal = new Vector3d(travelDir.Y, -travelDir.X, 0.0);
    }

    private static Point3d pointAtOffset(
        Point3d basePt,
        Vector3d travelDir,
        Vector3d normal,
        double uDist,
        double offsetM)
    {
        // Works only in the straight local frame: uDist runs along the tangent and offsetM along
        // the normal, with no alignment curvature.
        return basePt + travelDir * uDist + normal * offsetM;
    }

    private static JObject BuildLispEntityRecord(
        string role,
        string pavementLayer,
        double offsetFrom,
        double offsetTo,
        List<CreatedEntity> parts)
    {
        // The handles and entities arrays keep the order of parts, which is the drawing order from
        // taper start to storage end.
        var handles = new JArray();
        var entities = new JArray();
        foreach (var p in parts)
        {
            handles.Add(p.Handle);
            entities.Add(new JObject { ["type"] = p.EntityType, ["handle"] = p.Handle });
        }
        // The handle is the first part's handle, or null when parts is empty.
        return new JObject
        {
            ["role"] = role,
            ["layer"] = pavementLayer,
            ["handle"] = parts.Count > 0 ? parts[0].Handle : null,
            ["handles"] = handles,
            ["entities"] = entities,
            ["offsetFromM"] = offsetFrom,
            ["offsetToM"] = offsetTo,
        };
    }

    /// <summary>
    /// Returns the taper pieces followed by exactly one storage line. stationFrom→stationTo is the
    /// taper span and stationTo→stationEnd the storage span.
    /// </summary>
    private static List<CreatedEntity> DrawTaperPath(
        Transaction tx,
        BlockTableRecord space,
        Alignment alignment,
        double stationFrom,
        double stationTo,
        double stationEnd,
        double offsetFrom,
        double offsetTo,
        string taperLower,
        double? reverseR,
        Point3d basePt,
        Vector3d travelDir,
        Vector3d normal,
        string layer)
    {
        var segments = new List<CreatedEntity>();
        // Only the station distance is used for the taper. Its direction comes from the travelDir
        // passed in, which the caller has already pointed toward storage.
        double uDist = Math.Abs(stationTo - stationFrom);
        double dOffset = offsetTo - offsetFrom;

        // The taper is skipped only when both the length and the lateral shift are effectively
        // zero.
        if (!(uDist < 1e-6) || !(Math.Abs(dOffset) < 1e-9))
        {
            // An edge that does not shift gets a straight line along the alignment at its own
            // offset instead of a taper.
            if (Math.Abs(dOffset) < 1e-9)
            {
                segments.Add(DrawLinePath(tx, space,
                    AlignmentPointHelper.GetPoint(alignment, stationFrom, offsetFrom),
                    AlignmentPointHelper.GetPoint(alignment, stationTo, offsetTo),
                    layer));
            }
            else if (taperLower == "reverse_curves" && reverseR.HasValue && reverseR.Value > Math.Abs(dOffset) / 2.0)
            {
                // R is checked again per edge. An edge whose own shift is too wide for R falls
                // through to the straight taper.
                segments.AddRange(ReverseCurveTaperDraws(tx, space, basePt, travelDir, normal,
                    offsetFrom, offsetTo, uDist, reverseR.Value, layer));
            }
            else
            {
                // A straight taper is one diagonal line in the local frame, from the midblock
                // offset at the pocket start to the developed offset after the taper length.
                var p1 = pointAtOffset(basePt, travelDir, normal, 0.0, offsetFrom);
                var p2 = pointAtOffset(basePt, travelDir, normal, uDist, offsetTo);
                segments.Add(DrawLinePath(tx, space, p1, p2, layer));
            }
        }

        // The storage line is built from alignment station and offset points, so it follows the
        // alignment rather than the local taper frame.
        segments.Add(DrawLinePath(tx, space,
            AlignmentPointHelper.GetPoint(alignment, stationTo, offsetTo),
            AlignmentPointHelper.GetPoint(alignment, stationEnd, offsetTo),
            layer));
        return segments;
    }

    /// <summary>
    /// Builds two opposite arcs of equal radius. Each raises the offset by half the shift, with an
    /// optional straight between them, all in the straight frame at the pocket start.
    /// </summary>
    private static List<CreatedEntity> ReverseCurveTaperDraws(
        Transaction tx,
        BlockTableRecord space,
        Point3d basePt,
        Vector3d travelDir,
        Vector3d normal,
        double offsetFrom,
        double offsetTo,
        double uDist,
        double R,
        string layer)
    {
        var results = new List<CreatedEntity>();
        double dOffset = offsetTo - offsetFrom;
        double adOffset = Math.Abs(dOffset);
        // ltSign carries the direction of the shift. A zero shift is treated as positive, so the
        // offsets below stay well defined.
        int ltSign = Math.Sign(dOffset);
        if (ltSign == 0) ltSign = 1;
        // From R(1 - cos theta) = W/2 for each arc. theta is the angle each arc turns, and arcLeg
        // is its length along the tangent.
        double theta = Math.Acos(1.0 - adOffset / (2.0 * R));
        double arcLeg = R * Math.Sin(theta);
        // When the two arc legs are longer than the taper length, no straight is used and the
        // curves run past the taper length.
        double straightMid = Math.Max(0.0, uDist - 2.0 * arcLeg);
        double halfTheta = theta * 0.5;
        double vStart = offsetFrom;
        double vMid = offsetFrom + ltSign * (adOffset / 2.0);

        Point3d pArc1Start = pointAtOffset(basePt, travelDir, normal, 0.0, vStart);
        // The midpoint is the point at half the turning angle, so the three-point arc in
        // DrawArcPath has exactly radius R.
        Point3d pArc1Mid = pointAtOffset(basePt, travelDir, normal, R * Math.Sin(halfTheta), vStart + ltSign * R * (1.0 - Math.Cos(halfTheta)));
        Point3d pArc1End = pointAtOffset(basePt, travelDir, normal, arcLeg, vMid);
        results.Add(DrawArcPath(tx, space, pArc1Start, pArc1Mid, pArc1End, layer));

        // stGore is where the second arc starts, after the first arc's leg and any straight.
        double stGore = arcLeg + straightMid;
        if (straightMid > 1e-6)
            results.Add(DrawLinePath(tx, space, pArc1End, pointAtOffset(basePt, travelDir, normal, stGore, vMid), layer));

        double stEnd = stGore + arcLeg;
        Point3d pArc2Start = pointAtOffset(basePt, travelDir, normal, stGore, vMid);
        Point3d pArc2End = pointAtOffset(basePt, travelDir, normal, stEnd, offsetTo);
        // The second arc's midpoint mirrors the first from the far end. Its offset is measured
        // back from offsetTo, toward the start.
        Point3d pArc2Mid = pointAtOffset(basePt, travelDir, normal, stEnd - R * Math.Sin(halfTheta), offsetTo - ltSign * R * (1.0 - Math.Cos(halfTheta)));
        results.Add(DrawArcPath(tx, space, pArc2Start, pArc2Mid, pArc2End, layer));

        if (stEnd + 1e-4 < uDist)
            results.Add(DrawLinePath(tx, space, pArc2End, pointAtOffset(basePt, travelDir, normal, uDist, offsetTo), layer));

        return results;
    }

    private static string DrawLineAtOffset(
        Transaction tx,
        BlockTableRecord space,
        Alignment alignment,
        double stationFrom,
        double stationTo,
        double offset,
        string layer)
    {
        // Both ends come from the alignment at the same offset, so on a curved alignment the chord
        // is straight between those two points.
        return DrawLinePath(tx, space,
            AlignmentPointHelper.GetPoint(alignment, stationFrom, offset),
            AlignmentPointHelper.GetPoint(alignment, stationTo, offset),
            layer).Handle;
    }

    private static CreatedEntity DrawLinePath(
        Transaction tx,
        BlockTableRecord space,
        Point3d p1,
        Point3d p2,
        string layer)
    {
        // Segments shorter than 1e-6 abort the command with an exception rather than adding a
        // degenerate entity.
        if (p1.DistanceTo(p2) < 1e-6)
            throw new InvalidOperationException("Left-turn Line segment has near-zero length.");

        var ln = new Line(p1, p2) { Layer = layer };
        var id = space.AppendEntity(ln);
        // Registering the new entity with the transaction lets it be committed or rolled back
        // along with the caller's other changes.
        tx.AddNewlyCreatedDBObject(ln, true);
        // The handle string returned here is what the JSON entity records use to identify each
        // drawn object.
        return new CreatedEntity { EntityType = "line", Handle = ParamsHelper.HandleStr(id) };
    }

    private static CreatedEntity DrawArcPath(
        Transaction tx,
        BlockTableRecord space,
        Point3d p1,
        Point3d p2,
        Point3d p3,
        string layer)
    {
        // The circle through the three points gives the center and radius. Only X and Y are used,
        // so the arc is placed at Z = 0.
        var c = new CircularArc2d(
            new Point2d(p1.X, p1.Y),
            new Point2d(p2.X, p2.Y),
            new Point2d(p3.X, p3.Y));

        var center = new Point3d(c.Center.X, c.Center.Y, 0.0);
        double r = c.Radius;
        if (r < 1e-6)
            throw new InvalidOperationException("Left-turn Arc radius near zero.");

        // Angles come from atan2, in (-π, π], and are measured about the fitted center.
        double ang1 = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        double ang3 = Math.Atan2(p3.Y - center.Y, p3.X - center.X);
        double ang2 = Math.Atan2(p2.Y - center.Y, p2.X - center.X);

        double posSweep = NormalizeSweep(ang3 - ang1);
        double startA, endA;
        // AutoCAD arcs run counter-clockwise from start angle to end angle. If the midpoint lies
        // on the counter-clockwise sweep from p1 to p3, the arc starts at p1; otherwise it starts
        // at p3 and sweeps to p1.
        if (NormalizeSweep(ang2 - ang1) <= posSweep + 1e-9)
        {
            startA = ang1;
            endA = ang1 + posSweep;
        }
        else
        {
            startA = ang3;
            // The end angle may exceed 2π. Only the start angle plus the sweep matters.
            endA = ang3 + NormalizeSweep(ang1 - ang3);
        }

        var arc = new Arc(center, r, startA, endA) { Layer = layer };
        var id = space.AppendEntity(arc);
        tx.AddNewlyCreatedDBObject(arc, true);
        return new CreatedEntity { EntityType = "arc", Handle = ParamsHelper.HandleStr(id) };
    }

    /// <summary>
    /// Brings an angle difference into [0, 2π), e.g. -π/2 becomes 3π/2, so it reads as a
    /// counter-clockwise sweep.
    /// </summary>
    private static double NormalizeSweep(double a)
    {
        while (a < 0) a += 2 * Math.PI;
        while (a >= 2 * Math.PI) a -= 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// One lane edge line. FromOffsetM is its midblock offset and ToOffsetM its developed offset at
    /// the storage section; left-turn edges are drawn at ToOffsetM only.
    /// </summary>
    private sealed class LaneEdge
    {
        public string Role;
        public double FromOffsetM;
        public double ToOffsetM;
        /// <summary>
        /// These two flags choose which of the send and receive loops draws the edge.
        /// </summary>
        public bool DrawOnSend;
        public bool DrawOnReceive;
        public bool IsLeftTurn;
    }

    /// <summary>
    /// A drawn entity's kind (line or arc) and handle string, as collected for the JSON entity
    /// records.
    /// </summary>
    private sealed class CreatedEntity
    {
        public string EntityType;
        public string Handle;
    }
}
