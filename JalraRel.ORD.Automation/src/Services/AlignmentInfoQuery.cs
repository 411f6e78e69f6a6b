/*
 * Reports on an alignment found by name, and renames it or sets its stationing. The read methods
 * wrap each SDK call in a try block, so a failing property leaves a default value instead of
 * aborting the whole report. The two edits run inside the session's RunTransient callback.
 * Displayed stations are the distance along plus the offset StartStation minus DistanceAlong.
 * GetSubElements splits complex geometry into pieces for the geometry list and the tangency check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.LinearGeometry;
using Bentley.CifNET.SDK.Edit;
using Bentley.GeometryNET;

namespace JalraRel.ORD.Automation.Services;

internal sealed class AlignmentInfoQuery
{
    /// <summary>
    /// One session per instance serves both reference resolution in GetAlignmentInfo and the
    /// transient edit transactions.
    /// </summary>
    private readonly OrdSession _session = new OrdSession();
    private readonly AlignmentQuery _alignments = new AlignmentQuery();

    /// <summary>
    /// Returns basic info about a named alignment — length, stationing, end points and profiles.
    /// </summary>
    public object GetAlignmentInfo(string alignmentName)
    {
        var al = _alignments.FindByName(alignmentName);
        // Supplies the display name, qualified name, source file and referenced flag that are
        // copied into the result.
        var source = GeometricModelCatalog.ResolveAlignmentReference(al, _session);
        var geom = al.LinearGeometry;

        // With no linear geometry, the length is 0, and without stationing the station range is 0
        // to 0.
        double length = geom?.Length ?? 0;

        // Read stationing properties directly from the Stationing object.
        double startSta = 0;
        double endSta = length;
        // If Stationing is null or throws, the station range keeps its defaults of 0 to length.
        try
        {
            var sta = al.Stationing;
            if (sta != null)
            {
                // For example, StartStation 1000 and DistanceAlong 20 give a start of 980 and, for
                // a length of 500, an end of 1480.
                startSta = sta.StartStation - sta.DistanceAlong;
                endSta = startSta + length;
            }
        }
        catch { }

        // Start/end coords.
        DPoint3d? startPt = null, endPt = null;
        try
        {
            // A missing point leaves the matching X and Y fields null in the result.
            startPt = geom?.StartPoint?.Coordinates;
            endPt = geom?.EndPoint?.Coordinates;
        }
        catch { }

        // Read profiles, read-only.
        int profileCount = 0;
        string activeProfileName = null;
        var profileNames = new List<string>();

        // If enumeration throws partway, the profiles already counted are kept and the active
        // profile name stays null.
        try
        {
            foreach (var prof in al.Profiles)
            {
                profileCount++;
                profileNames.Add(prof.Name ?? "");
            }
            activeProfileName = al.ActiveProfile?.Name;
        }
        catch { /* alignment has no profile data */ }

        // All distances and coordinates are rounded to 3 decimals.
        return new
        {
            ok = true,
            alignmentName = al.Name,
            displayName = source.DisplayName,
            qualifiedName = source.QualifiedName,
            sourceFile = source.SourceFile,
            isReferenced = source.IsReferenced,
            masterUnit = ModelUnits.GetMasterUnitLabel(),
            lengthM = Math.Round(length, 3),
            stationStartM = Math.Round(startSta, 3),
            stationEndM = Math.Round(endSta, 3),
            startX = startPt.HasValue ? (double?)Math.Round(startPt.Value.X, 3) : null,
            startY = startPt.HasValue ? (double?)Math.Round(startPt.Value.Y, 3) : null,
            endX = endPt.HasValue ? (double?)Math.Round(endPt.Value.X, 3) : null,
            endY = endPt.HasValue ? (double?)Math.Round(endPt.Value.Y, 3) : null,
            profileCount,
            activeProfile = activeProfileName,
            profiles = profileNames,
        };
    }

    /// <summary>
    /// Returns the geometry breakdown of an alignment — each tangent, arc, and spiral
    /// with length, start/end coordinates, and type.
    /// </summary>
    public object GetAlignmentGeometry(string alignmentName)
    {
        var al = _alignments.FindByName(alignmentName);
        var geom = al.LinearGeometry ?? throw new InvalidOperationException(
            $"Alignment '{alignmentName}' has no linear geometry.");

        // A complex alignment is split into its pieces; any other geometry is reported as one
        // element.
        var elements = GetSubElements(geom);
        var segments = new List<object>();
        double totalLen = 0;

        foreach (var elem in elements)
        {
            var typeName = elem.GetType().Name;
            string segType;
            double radius = 0;

            // Classification goes by the runtime type name; an unrecognised type is reported under
            // its own class name.
            if (typeName == "CircularArc")
            {
                segType = "Arc";
                try
                {
                    // The radius comes from the curvature at the arc's start. A curvature within
                    // 1e-10 of zero, or a failed call, leaves radius 0, so radiusM is omitted.
                    var curve = elem.GetCurvatureAtParameter(elem.StartPoint.DistanceAlong);
                    if (curve != null && Math.Abs(curve.Value) > 1e-10)
                        radius = Math.Round(Math.Abs(curve.SignedRadius), 3);
                }
                catch { }
            }
            else if (typeName == "Spiral")
            {
                segType = "Spiral";
            }
            else if (typeName == "Line" || typeName == "Line3d")
            {
                segType = "Tangent";
            }
            else if (typeName == "LineString" || typeName == "LineString3d")
            {
                segType = "LineString";
            }
            else
            {
                segType = typeName;
            }

            var sp = elem.StartPoint?.Coordinates;
            var ep = elem.EndPoint?.Coordinates;
            // startDist is the sum of earlier element lengths; with lengths 100 and 50, the third
            // element starts at 150.
            var seg = new Dictionary<string, object>
            {
                ["type"] = segType,
                ["lengthM"] = Math.Round(elem.Length, 3),
                ["startDist"] = Math.Round(totalLen, 3),
            };

            // Coordinate keys are added only when the SDK returns a point, so segments may lack
            // startX or endX.
            if (sp.HasValue)
            {
                seg["startX"] = Math.Round(sp.Value.X, 3);
                seg["startY"] = Math.Round(sp.Value.Y, 3);
            }
            if (ep.HasValue)
            {
                seg["endX"] = Math.Round(ep.Value.X, 3);
                seg["endY"] = Math.Round(ep.Value.Y, 3);
            }

            if (radius > 0)
                seg["radiusM"] = radius;

            segments.Add(seg);
            totalLen += elem.Length;
        }

        // totalLengthM comes from the whole geometry's Length, not from the summed element
        // lengths.
        return new
        {
            ok = true,
            alignmentName,
            totalLengthM = Math.Round(geom.Length, 3),
            elementCount = segments.Count,
            elements = segments,
        };
    }

    /// <summary>
    /// Renames an alignment in a Consensus edit transaction.
    /// Returns the name reported by SetName, or the requested name.
    /// </summary>
    public object RenameAlignment(string alignmentName, string newName)
    {
        // A blank name is rejected before any transaction is opened.
        if (string.IsNullOrWhiteSpace(newName))
            throw new ArgumentException("newName is required");

        string result = null;
        // The lookup and the rename both run inside the callback. The name returned by SetName is
        // captured through the closure; if it is null, the requested name is reported.
        _session.RunTransient(_ =>
        {
            var al = _alignments.FindByName(alignmentName);
            result = al.SetName(newName);
        });
        return new
        {
            ok = true,
            previousName = alignmentName,
            newName = result ?? newName,
        };
    }

    /// <summary>
    /// Sets the stationing start (StartStation) for an alignment.
    /// </summary>
    public object SetStationing(string alignmentName, double startStation)
    {
        _session.RunTransient(_ =>
        {
            var al = _alignments.FindByName(alignmentName);
            // The requested station is passed with the other two arguments fixed at 0 and true.
            // The response echoes the input and does not read the value back.
            al.AddStationing(startStation, 0, true);
        });
        return new
        {
            ok = true,
            alignmentName,
            startStation,
        };
    }

    /// <summary>
    /// Returns raw stationing and profile baseline info for diagnosing station/offset drift.
    /// </summary>
    public object DebugStationing(string alignmentName)
    {
        var al = _alignments.FindByName(alignmentName);
        var geom = al.LinearGeometry;
        var length = geom?.Length ?? 0;

        // Reflection lists every public instance property of the stationing object. A getter that
        // throws is recorded as ERROR text, so one bad property does not stop the dump.
        var stationingProps = new System.Collections.Generic.List<object>();
        var sta = al.Stationing;
        if (sta != null)
        {
            var staType = sta.GetType();
            foreach (var p in staType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                try
                {
                    var val = p.GetValue(sta);
                    stationingProps.Add(new { name = p.Name, type = p.PropertyType.Name, value = val?.ToString() });
                }
                catch (Exception ex)
                {
                    stationingProps.Add(new { name = p.Name, type = p.PropertyType.Name, value = "ERROR: " + ex.Message });
                }
            }
        }

        double? profileX = null, profileY = null;
        try
        {
            // Only the first profile is examined: the loop always breaks after one pass, and null
            // profile geometry leaves both start values null.
            foreach (var prof in al.Profiles)
            {
                var pgeom = prof.ProfileGeometry;
                if (pgeom == null) break;
                // The first vertex of the vertical control points gives the reported profile start
                // X and Y.
                var vcp = ((LinearElement)pgeom).GetVerticalControlPoints(VerticalControlPointTypes.AtHorizontalControlPoints);
                var verts = vcp?.GetVertices();
                if (verts != null && verts.Length > 0)
                {
                    profileX = verts[0].X;
                    profileY = verts[0].Y;
                }
                break;
            }
        }
        catch { }

        return new
        {
            ok = true,
            alignmentName,
            lengthM = Math.Round(length, 3),
            stationingProps,
            profileStartX = profileX != null ? (double?)Math.Round(profileX.Value, 3) : null,
            profileStartY = profileY != null ? (double?)Math.Round(profileY.Value, 3) : null,
        };
    }

    /// <summary>
    /// Walks horizontal alignment geometry and reports element transitions
    /// where heading angles change by more than tolerance or the elements do not meet.
    /// </summary>
    public object CheckAlignmentTangency(string alignmentName, double angleTolDeg)
    {
        // A zero or negative tolerance is replaced with 0.01 degrees.
        if (angleTolDeg <= 0) angleTolDeg = 0.01;

        var gm = _alignments.FindByName(alignmentName);
        var geom = gm.LinearGeometry
            ?? throw new InvalidOperationException($"Alignment '{alignmentName}' has no linear geometry.");

        // The offset is added to each joint distance for stationDisplay, in the same way as in
        // GetAlignmentInfo.
        double stationOffset = GetStationOffset(gm);
        var elements = GetSubElements(geom);
        var transitionDists = new List<double>();
        double acc = 0;
        // Joints sit at the cumulative end of every element but the last; lengths 100, 50 and 80
        // give joints at 100 and 150.
        for (int i = 0; i < elements.Count - 1; i++)
        {
            acc += elements[i].Length;
            transitionDists.Add(acc);
        }

        var issues = new List<object>();
        var transitions = new List<object>();

        foreach (var dist in transitionDists)
        {
            // Headings are sampled 0.001 before and after each joint, clamped to the start and end
            // of the geometry.
            var pBefore = geom.GetPointAtDistanceOffset(Math.Max(0, dist - 0.001), 0);
            var pAt = geom.GetPointAtDistanceOffset(dist, 0);
            var pAfter = geom.GetPointAtDistanceOffset(Math.Min(geom.Length, dist + 0.001), 0);

            if (pBefore == null || pAt == null || pAfter == null)
                continue;

            // Atan2(dx, dy) gives a bearing measured from +Y toward +X, converted to degrees.
            double headingBefore = Math.Atan2(
                pAt.Coordinates.X - pBefore.Coordinates.X,
                pAt.Coordinates.Y - pBefore.Coordinates.Y) * 180.0 / Math.PI;
            double headingAfter = Math.Atan2(
                pAfter.Coordinates.X - pAt.Coordinates.X,
                pAfter.Coordinates.Y - pAt.Coordinates.Y) * 180.0 / Math.PI;

            // The difference is wrapped into -180..180, so headings 179 and -179 give -358, which
            // wraps to 2 degrees rather than 358.
            double headingDelta = headingAfter - headingBefore;
            while (headingDelta > 180) headingDelta -= 360;
            while (headingDelta < -180) headingDelta += 360;
            double absDelta = Math.Abs(headingDelta);

            double gapDist = 0;
            try
            {
                // The gap is the plan distance between the end of element idx and the start of the
                // next element; failures leave it at 0.
                var idx = transitionDists.IndexOf(dist);
                var endA = elements[idx].EndPoint?.Coordinates;
                var startB = elements[idx + 1].StartPoint?.Coordinates;
                if (endA.HasValue && startB.HasValue)
                {
                    double dx = endA.Value.X - startB.Value.X;
                    double dy = endA.Value.Y - startB.Value.Y;
                    gapDist = Math.Sqrt(dx * dx + dy * dy);
                }
            }
            catch { }

            double stationDisplay = dist + stationOffset;
            // A joint is an issue if its turn exceeds the tolerance or its gap exceeds 0.001.
            bool angleIssue = absDelta > angleTolDeg;
            bool gapIssue = gapDist > 0.001;
            bool isIssue = angleIssue || gapIssue;

            var entry = new
            {
                stationDisplay = Math.Round(stationDisplay, 3),
                distAlongM = Math.Round(dist, 3),
                headingBeforeDeg = Math.Round(headingBefore, 4),
                headingAfterDeg = Math.Round(headingAfter, 4),
                deltaDeg = Math.Round(absDelta, 4),
                gapM = Math.Round(gapDist, 4),
                angleIssue,
                gapIssue,
                status = isIssue ? "ISSUE" : "OK",
            };

            transitions.Add(entry);
            // Every joint goes into transitions; only flagged joints are also added to issues.
            if (isIssue)
                issues.Add(entry);
        }

        // The verdict is PASS only when no joint was flagged.
        return new
        {
            ok = true,
            unit = ModelUnits.GetMasterUnitLabel(),
            alignmentName,
            subElementCount = elements.Count,
            transitionCount = transitions.Count,
            toleranceDeg = angleTolDeg,
            issueCount = issues.Count,
            verdict = issues.Count == 0 ? "PASS" : "FAIL",
            issues,
            transitions,
        };
    }

    /// <summary>
    /// Returns StartStation minus DistanceAlong, or 0 when there is no stationing or reading it
    /// throws.
    /// </summary>
    private static double GetStationOffset(Alignment al)
    {
        try
        {
            var sta = al.Stationing;
            if (sta != null)
                return sta.StartStation - sta.DistanceAlong;
        }
        catch { }
        return 0;
    }

    private static IReadOnlyList<LinearElement> GetSubElements(LinearElement geom)
    {
        if (geom is LinearComplex cx)
        {
            // A null or empty sub-element list falls back to wrapping the whole geometry as a
            // single element.
            var subs = cx.GetSubLinearElements();
            if (subs != null && subs.Length > 0)
                return subs;
        }

        return new[] { geom };
    }
}
