/*
 * Edits one layout profile of a named alignment by copying its PVIs into three parallel arrays,
 * changing those arrays, and then writing them back to the profile. RunProfileEdit checks the
 * request, finds the alignment and profile, and reads each PVI's station, elevation and curve
 * length into arrays rounded to three decimals. ApplyEdit then sends those arrays by ref to the
 * one action named in EditAction. Actions that insert or drop PVIs replace the arrays, while the
 * others change them in place. RebuildPvis writes the result back inside the caller's transaction.
 * Every outcome is returned as a JSON string carrying success, errors and, on the normal path,
 * successes and nPVIs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using AlignmentExport;
using CivilDoc = Autodesk.Civil.ApplicationServices.CivilDocument;
using MAPTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Newtonsoft.Json;
using CivilEntity = Autodesk.Civil.DatabaseServices.Entity;
using ACEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ProfileTools
{
    /// <summary>
    /// Edit an existing Civil 3D profile in place (PVI insert / move / remove, minimize vs surface, grade).
    /// </summary>
    public static class ProfileEditor
    {
        /// <summary>
        /// Rounds to three decimals with Math.Round's default midpoint rule (halves go to the even
        /// digit). Stations and elevations pass through this on read, on edit and on write-back, so
        /// values compare at the same precision everywhere.
        /// </summary>
        private static double Round3(double value)
        {
            return Math.Round(value, 3);
        }

        /// <summary>
        /// Returns JSON rather than throwing. Missing inputs or lookups that fail return a
        /// one-message error from ErrorJson before the profile is touched. Exceptions from the edit
        /// action become a failure object, also without touching the profile. Otherwise the profile
        /// is rebuilt, and success is true only when no warning or write-back error was collected.
        /// </summary>
        public static string RunProfileEdit(MAPTransaction trans, Database db, PipeRequest data)
        {
            var errors = new List<string>();
            var successes = new List<string>();
            // Lowercases and trims the action, so " Add_PVI " matches the "add_pvi" case in
            // ApplyEdit.
            string action = (data.EditAction ?? "").ToLowerInvariant().Trim();
            // Only the first alignment name is used; any others in the array are ignored here.
            string alignmentName = data.AlignmentNames != null && data.AlignmentNames.Length > 0 ? data.AlignmentNames[0].Trim() : "";
            // A blank or missing profile name falls back to "FG".
            string layoutProfileName = string.IsNullOrWhiteSpace(data.ProposedProfileName) ? "FG" : data.ProposedProfileName.Trim();

            if (string.IsNullOrEmpty(action))
            {
                return ErrorJson("edit_action is required (add_pvi | move_pvi | raise_between | remove_pvi | minimize_cut | set_grade_at | balance_cut_fill).");
            }

            if (string.IsNullOrEmpty(alignmentName))
            {
                return ErrorJson("alignmentNames[0] is required.");
            }

            // FindAlignment returns the first alignment with a case-insensitive name match, or
            // ObjectId.Null, whose IsValid is false.
            ObjectId alignId = FindAlignment(trans, db, alignmentName);
            if (!alignId.IsValid)
            {
                return ErrorJson($"Alignment '{alignmentName}' not found.");
            }

            ObjectId profId = FindLayoutProfile(trans, alignId, layoutProfileName);
            if (!profId.IsValid)
            {
                return ErrorJson($"Layout profile '{layoutProfileName}' not found on alignment '{alignmentName}'.");
            }

            // Opened for read only; RebuildPvis calls UpgradeOpen before it modifies the PVIs.
            Autodesk.Civil.DatabaseServices.Profile prof = trans.GetObject(profId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Profile;
            if (prof == null)
            {
                return ErrorJson("Cannot open profile.");
            }

            // Builds parallel snapshots: index i in sArr, eArr and kArr describes the same PVI.
            // Every action keeps the three arrays the same length and in station order, and
            // RebuildPvis checks that the lengths match.
            int cnt = prof.PVIs.Count;
            var sArr = new double[cnt];
            var eArr = new double[cnt];
            var kArr = new double[cnt];
            for (int i = 0; i < cnt; i++)
            {
                ProfilePVI v = prof.PVIs[i];
                sArr[i] = Round3(v.RawStation);
                eArr[i] = Round3(v.Elevation);
                try
                {
                    // Reads CurveLength through reflection. A PVI without that property, or one
                    // whose read throws, keeps the default 0, which RebuildPvis treats as a plain
                    // PVI with no curve.
                    PropertyInfo p = v.GetType().GetProperty("CurveLength", BindingFlags.Public | BindingFlags.Instance);
                    if (p != null)
                    {
                        kArr[i] = Convert.ToDouble(p.GetValue(v));
                    }
                }
                catch
                {
                }
            }

            string detail;
            try
            {
                // Missing parameters, an unknown action or invalid geometry throw inside the
                // action. They end up in the catch below, so the profile is left unchanged.
                detail = ApplyEdit(action, data, alignId, trans, db, ref sArr, ref eArr, ref kArr, errors);
            }
            catch (Exception ex)
            {
                errors.Add("Edit failed: " + ex.Message);
                return JsonConvert.SerializeObject(new { success = false, errors = errors.ToArray() });
            }

            // Actions that only report a problem, such as a missing surface, leave the arrays
            // non-null. Execution therefore continues, the profile is rebuilt from the arrays as
            // they stand, and success comes out false because errors is not empty.
            if (errors.Count > 0 && sArr == null)
            {
                return JsonConvert.SerializeObject(new { success = false, errors = errors.ToArray() });
            }

            // Write-back failures are appended to errors and counted. A partly rebuilt profile is
            // still reported with its summary line.
            int addErrs = RebuildPvis(prof, sArr, eArr, kArr, errors);
            // Builds, for example, "Main/FG: add_pvi sta=120.000 elev=45.200, 6 PVIs" and adds "
            // (2 add errors)" when write-back failed twice.
            string summary = string.Format("{0}/{1}: {2}, {3} PVIs{4}", alignmentName, layoutProfileName, detail, sArr.Length, addErrs > 0 ? " (" + addErrs + " add errors)" : "");
            successes.Add(summary);

            return JsonConvert.SerializeObject(new
            {
                success = errors.Count == 0,
                successes = successes.ToArray(),
                nPVIs = sArr.Length,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Dispatches on the normalized action. Only minimize_cut and balance_cut_fill receive the
        /// transaction and database, because they sample a surface. An unrecognized action throws,
        /// and RunProfileEdit catches that.
        /// </summary>
        private static string ApplyEdit(string action, PipeRequest d, ObjectId alignId, MAPTransaction trans, Database db, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            switch (action)
            {
                case "add_pvi":
                    return AddPvi(d, ref s, ref e, ref k);
                case "move_pvi":
                    return MovePvi(d, ref s, ref e, ref k, errors);
                case "raise_between":
                    return RaiseBetween(d, ref s, ref e, ref k, errors);
                case "remove_pvi":
                    return RemovePvi(d, ref s, ref e, ref k, errors);
                case "minimize_cut":
                    return MinimizeCut(d, alignId, trans, db, ref s, ref e, ref k, errors);
                case "set_grade_at":
                    return SetGradeAt(d, ref s, ref e, ref k, errors);
                case "balance_cut_fill":
                    return BalanceCutFill(d, alignId, trans, db, ref s, ref e, ref k, errors);
                default:
                    throw new ArgumentException("Unknown edit_action '" + action + "'. Use: add_pvi | move_pvi | raise_between | remove_pvi | minimize_cut | set_grade_at | balance_cut_fill");
            }
        }

        /// <summary>
        /// Inserts a new PVI with no curve, at a sorted position, without moving any existing PVI.
        /// </summary>
        private static string AddPvi(PipeRequest d, ref double[] s, ref double[] e, ref double[] k)
        {
            double? x0 = d.StationAt;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationAt is required for add_pvi.");
            }

            double st = x0.GetValueOrDefault();
            x0 = d.ElevationAt;
            if (!x0.HasValue)
            {
                throw new ArgumentException("elevationAt is required for add_pvi.");
            }

            double el = x0.GetValueOrDefault();
            st = Round3(st);
            el = Round3(el);
            // The station must lie within the first and last PVIs inclusive. An empty profile
            // makes s[0] throw, which RunProfileEdit reports as an edit failure.
            if (st < s[0] || st > s[s.Length - 1])
            {
                throw new ArgumentException("stationAt must lie within the profile's first and last PVI stations for add_pvi.");
            }

            var ls = s.ToList();
            var le = e.ToList();
            var lk = k.ToList();
            // Inserts before the first station strictly greater than st, so a duplicate station
            // goes after the existing one. For example, s=[0,50,100] with st=50 gives idx=2 and
            // s=[0,50,50,100]; st=100 gives idx=3 and appends.
            int idx = ls.Count;
            for (int i = 0; i < ls.Count; i++)
            {
                if (ls[i] > st)
                {
                    idx = i;
                    break;
                }
            }

            ls.Insert(idx, st);
            le.Insert(idx, el);
            lk.Insert(idx, 0.0);
            s = ls.ToArray();
            e = le.ToArray();
            k = lk.ToArray();
            return string.Format("add_pvi sta={0} elev={1}", st.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), el.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Changes the elevation of the PVI nearest to stationAt; the station itself never moves.
        /// When both are supplied, elevationAt wins over deltaElevation. For example, old 100.000
        /// with delta -0.25 gives 99.750.
        /// </summary>
        private static string MovePvi(PipeRequest d, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            double? x0 = d.StationAt;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationAt is required for move_pvi.");
            }

            double st = x0.GetValueOrDefault();
            double? elNew = d.ElevationAt;
            double? delta = d.DeltaElevation;
            if (!elNew.HasValue && !delta.HasValue)
            {
                throw new ArgumentException("elevationAt or deltaElevation is required for move_pvi.");
            }

            int idx = FindNearestIndex(s, st);
            double old = e[idx];
            double neo = elNew.HasValue ? Round3(elNew.Value) : Round3(old + delta.Value);
            e[idx] = neo;
            // Clears the curve length of the moved PVI, so it is re-added as a plain PVI.
            k[idx] = 0.0;
            return string.Format("move_pvi sta={0} elev {1} -> {2}", s[idx].ToString("F3", System.Globalization.CultureInfo.InvariantCulture), old.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), neo.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Shifts every PVI inside a station range by the same vertical amount and clears their
        /// curve lengths. A reversed range is swapped first. A range that contains no PVI changes
        /// nothing and reports 0 PVIs shifted.
        /// </summary>
        private static string RaiseBetween(PipeRequest d, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            double? xa = d.StationStart;
            if (!xa.HasValue)
            {
                throw new ArgumentException("stationStart is required for raise_between.");
            }

            double sa = xa.GetValueOrDefault();
            xa = d.StationEnd;
            if (!xa.HasValue)
            {
                throw new ArgumentException("stationEnd is required for raise_between.");
            }

            double sb = xa.GetValueOrDefault();
            xa = d.DeltaElevation;
            if (!xa.HasValue)
            {
                throw new ArgumentException("deltaElevation is required for raise_between (negative to lower).");
            }

            double dz = xa.GetValueOrDefault();
            if (sa > sb)
            {
                double t = sa;
                sa = sb;
                sb = t;
            }

            int n = 0;
            for (int i = 0; i < s.Length; i++)
            {
                // The bounds are inclusive, with a tolerance of 0.001. For example, a range of 100
                // to 200 includes a PVI at 200.0005.
                if (s[i] >= sa - 0.001 && s[i] <= sb + 0.001)
                {
                    e[i] = Round3(e[i] + dz);
                    k[i] = 0.0;
                    n++;
                }
            }

            return string.Format("raise_between sta={0}-{1} dZ={2:+0.000;-0.000} ({3} PVIs shifted)", sa.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), sb.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), dz, n);
        }

        /// <summary>
        /// Removes one interior PVI near stationAt. The first and last PVIs are never removed, so
        /// at least three PVIs are required.
        /// </summary>
        private static string RemovePvi(PipeRequest d, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            double? x0 = d.StationAt;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationAt is required for remove_pvi.");
            }

            double st = x0.GetValueOrDefault();
            int n = s.Length;
            if (n <= 2)
            {
                throw new InvalidOperationException("Profile has only 2 PVIs (endpoints); cannot remove any.");
            }

            int i0 = FindNearestIndex(s, st);
            // When the nearest PVI is an endpoint, the closest interior PVI is used instead. For
            // example, s=[0,50,100] with st=5 removes 50. The warning goes into errors, so the
            // response reports success false even though the edit is applied.
            if (i0 == 0 || i0 == n - 1)
            {
                errors.Add("Cannot remove an endpoint PVI; nearest interior PVI will be removed instead.");
                i0 = -1;
                double best = double.MaxValue;
                for (int j = 1; j < n - 1; j++)
                {
                    double dd = Math.Abs(s[j] - st);
                    if (dd < best)
                    {
                        best = dd;
                        i0 = j;
                    }
                }

                if (i0 < 0)
                {
                    throw new InvalidOperationException("No interior PVIs to remove.");
                }
            }

            double removedSta = s[i0];
            var ls = s.ToList();
            ls.RemoveAt(i0);
            var le = e.ToList();
            le.RemoveAt(i0);
            var lk = k.ToList();
            lk.RemoveAt(i0);
            s = ls.ToArray();
            e = le.ToArray();
            k = lk.ToArray();
            return "remove_pvi sta=" + removedSta.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Set elevation of PVI at station to achieve target grade (% slope) into or out of this vertex.</summary>
        private static string SetGradeAt(PipeRequest d, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            double? x0 = d.StationAt;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationAt is required for set_grade_at.");
            }

            double st = x0.GetValueOrDefault();
            x0 = d.TargetGradePercent;
            if (!x0.HasValue)
            {
                throw new ArgumentException("targetGradePercent is required for set_grade_at (e.g. -0.5 for -0.5% slope).");
            }

            double gradePct = x0.GetValueOrDefault();
            // A null GradeSegment counts as "outgoing". Any value other than "incoming", compared
            // case-insensitively, also selects the outgoing segment.
            bool outgoingToNext = !string.Equals(d.GradeSegment ?? "outgoing", "incoming", StringComparison.OrdinalIgnoreCase);
            int idx = FindNearestIndex(s, st);
            double oldElev = e[idx];
            double newElev;
            // The outgoing case keeps the next PVI fixed and solves for this one. For example,
            // next elevation 50, segment length 40 and grade -0.5% give 50 - (-0.005*40) = 50.2,
            // so the grade from here to the next PVI is (50-50.2)/40 = -0.5%.
            if (outgoingToNext && idx < s.Length - 1)
            {
                double lenSeg = s[idx + 1] - s[idx];
                if (lenSeg < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }

                newElev = e[idx + 1] - (gradePct / 100.0) * lenSeg;
            }
            else if (!outgoingToNext && idx > 0)
            {
                double lenSeg = s[idx] - s[idx - 1];
                if (lenSeg < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }

                newElev = e[idx - 1] + (gradePct / 100.0) * lenSeg;
            }
            else if (idx == 0 && s.Length > 1)
            {
                double lenSeg = s[1] - s[0];
                if (lenSeg < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }

                newElev = e[1] - (gradePct / 100.0) * lenSeg;
            }
            else if (idx == s.Length - 1 && s.Length > 1)
            {
                double lenSeg = s[idx] - s[idx - 1];
                if (lenSeg < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }

                newElev = e[idx - 1] + (gradePct / 100.0) * lenSeg;
            }
            else
            {
                // Reached only for a profile with a single PVI.
                throw new InvalidOperationException("Cannot set grade at this PVI (single PVI or invalid segment).");
            }

            e[idx] = Round3(newElev);
            k[idx] = 0.0;
            // The reported new elevation is the unrounded value formatted to three decimals, while
            // the array stores the rounded value.
            return string.Format("set_grade_at sta={0} grade={1}% elev {2} -> {3}", s[idx].ToString("F3", System.Globalization.CultureInfo.InvariantCulture), gradePct.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), oldElev.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), newElev.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Replaces every PVI inside a station window with a simplified line that follows the
        /// surface under the alignment centreline, raised by MinOffsetM (default 0.3). PVIs outside
        /// the window keep their elevations and curve lengths.
        /// </summary>
        private static string MinimizeCut(PipeRequest d, ObjectId alignId, MAPTransaction trans, Database db, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            double offsetM = 0.3;
            double? x0 = d.StationStart;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationStart is required for minimize_cut.");
            }

            double sta0 = x0.GetValueOrDefault();
            x0 = d.StationEnd;
            if (!x0.HasValue)
            {
                throw new ArgumentException("stationEnd is required for minimize_cut.");
            }

            double sta1 = x0.GetValueOrDefault();
            x0 = d.MinOffsetM;
            offsetM = x0.GetValueOrDefault(0.3);
            if (sta0 > sta1)
            {
                double tmp = sta0;
                sta0 = sta1;
                sta1 = tmp;
            }

            // Rejects windows that lie entirely outside the profile, then clamps the window to the
            // first and last PVI stations.
            if (sta1 < s[0] || sta0 > s[s.Length - 1])
            {
                throw new ArgumentException("stationStart-stationEnd must overlap the profile for minimize_cut.");
            }

            sta0 = Math.Max(sta0, s[0]);
            sta1 = Math.Min(sta1, s[s.Length - 1]);

            // A missing surface name defaults to "Surface1". A surface that cannot be found only
            // adds an error and leaves the arrays unchanged.
            string surfName = d.SurfaceName ?? "Surface1";
            ObjectId surfId = FindSurface(trans, db, surfName);
            if (!surfId.IsValid)
            {
                errors.Add($"Surface '{surfName}' not found; cannot minimize cut.");
                return "minimize_cut (no surface)";
            }

            // Any surface whose type is not a TIN surface gives null here. Sampling then finds no
            // points and the action reports that no samples were taken.
            TinSurface tin = trans.GetObject(surfId, OpenMode.ForRead) as TinSurface;
            Autodesk.Civil.DatabaseServices.Alignment al = trans.GetObject(alignId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
            // Samples roughly every 2 station units, with at least 20 intervals. For example, a
            // window from 0 to 100 gives max(20, 50) = 50 intervals, or 51 stations; a window from
            // 0 to 30 gives 20 intervals.
            int samples = Math.Max(20, (int)((sta1 - sta0) / 2.0));
            var rawPts = new List<(double sta, double elev)>();
            for (int i = 0; i <= samples; i++)
            {
                double st = sta0 + (sta1 - sta0) * i / samples;
                double x = 0.0;
                double y = 0.0;
                try
                {
                    al.PointLocation(st, 0.0, ref x, ref y);
                }
                catch
                {
                    // Stations that cannot be located, or that fall off the surface, are skipped,
                    // so the samples can have gaps.
                    continue;
                }

                double? se = null;
                if (tin != null)
                {
                    try
                    {
                        se = tin.FindElevationAtXY(x, y);
                    }
                    catch
                    {
                    }
                }

                if (se.HasValue)
                {
                    rawPts.Add((Round3(st), Round3(se.Value)));
                }
            }

            if (rawPts.Count == 0)
            {
                errors.Add("Could not sample surface in range.");
                return "minimize_cut (no samples)";
            }

            // Adds the offset before simplifying with a vertical tolerance of 0.025. Each dropped
            // sample therefore lies within 0.025 of the retained line through the raised ground.
            List<(double sta, double elev)> simp = Simplify(rawPts.Select(p => (p.sta, Round3(p.elev + offsetM))).ToList(), 0.025);
            var newS = new List<double>();
            var newE = new List<double>();
            var newK = new List<double>();
            // Keeps the original PVIs lying more than 0.001 before the window. The loop further
            // down keeps those more than 0.001 after it, and original PVIs inside the window are
            // discarded.
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < sta0 - 0.001)
                {
                    newS.Add(s[i]);
                    newE.Add(e[i]);
                    newK.Add(k[i]);
                }
            }

            foreach ((double sta, double elev) p in simp)
            {
                newS.Add(p.sta);
                newE.Add(p.elev);
                newK.Add(0.0);
            }

            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] > sta1 + 0.001)
                {
                    newS.Add(s[i]);
                    newE.Add(e[i]);
                    newK.Add(k[i]);
                }
            }

            // When the first sample failed, or the window started after the first PVI and no
            // earlier PVI was kept, the original first PVI is restored with its elevation so the
            // profile still starts at its original station.
            if (newS.Count == 0 || newS[0] > s[0] + 0.001)
            {
                newS.Insert(0, s[0]);
                newE.Insert(0, e[0]);
                newK.Insert(0, 0.0);
            }

            int lastIdx = s.Length - 1;
            // Does the same at the far end, so the last original station is always present.
            if (newS.Count == 0 || newS[newS.Count - 1] < s[lastIdx] - 0.001)
            {
                newS.Add(s[lastIdx]);
                newE.Add(e[lastIdx]);
                newK.Add(0.0);
            }

            // Zips the three lists into tuples and sorts them by station. This keeps station,
            // elevation and curve length together.
            var combined = newS.Zip(newE, (a, b) => (a, b)).Zip(newK, (sa, c) => (sa.a, sa.b, c)).OrderBy(t => t.a)
                .ToList();
            s = combined.Select(t => t.a).ToArray();
            e = combined.Select(t => t.b).ToArray();
            k = combined.Select(t => t.Item3).ToArray();
            return string.Format("minimize_cut sta={0}-{1} surface={2} offset={3}m ({4} zone PVIs)", sta0.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), sta1.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), surfName, offsetM.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), simp.Count);
        }

        /// <summary>
        /// Shifts the profile inside a station range up or down so that fill and cut balance, then
        /// enforces a minimum grade on every segment. Missing start or end stations default to the
        /// profile ends. The minimum grade defaults to 0.3% and is stored as a fraction.
        /// </summary>
        private static string BalanceCutFill(PipeRequest d, ObjectId alignId, MAPTransaction trans, Database db, ref double[] s, ref double[] e, ref double[] k, List<string> errors)
        {
            string surfaceName = d.SurfaceName ?? "Surface1";
            double minGrade = d.MinGradePercent ?? 0.3;
            minGrade /= 100.0;
            double? x0 = d.StationStart ?? s[0];
            double stFrom = x0.HasValue ? x0.GetValueOrDefault() : s[0];
            x0 = d.StationEnd ?? s[s.Length - 1];
            double stTo = x0.HasValue ? x0.GetValueOrDefault() : s[s.Length - 1];
            if (stFrom > stTo)
            {
                double tmp = stFrom;
                stFrom = stTo;
                stTo = tmp;
            }

            ObjectId surfId = FindSurface(trans, db, surfaceName);
            if (!surfId.IsValid)
            {
                errors.Add($"Surface '{surfaceName}' not found.");
                return "balance_cut_fill (no surface)";
            }

            TinSurface tin = trans.GetObject(surfId, OpenMode.ForRead) as TinSurface;
            Autodesk.Civil.DatabaseServices.Alignment al = trans.GetObject(alignId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
            if (al == null || tin == null)
            {
                errors.Add("Could not open alignment or surface.");
                return "balance_cut_fill";
            }

            // Reads ground at each PVI station only. Where the location or the surface lookup
            // fails, the PVI's own elevation is used, so that point adds no difference.
            var ground = new double[e.Length];
            for (int i = 0; i < e.Length; i++)
            {
                double x = 0.0;
                double y = 0.0;
                try
                {
                    al.PointLocation(s[i], 0.0, ref x, ref y);
                }
                catch
                {
                    ground[i] = e[i];
                    continue;
                }

                try
                {
                    ground[i] = tin.FindElevationAtXY(x, y);
                }
                catch
                {
                    ground[i] = e[i];
                }
            }

            double volDiff = 0.0;
            double lenIn = 0.0;
            for (int i = 0; i < s.Length - 1; i++)
            {
                // Any segment that overlaps the range, even partly, counts with its full length.
                if (s[i + 1] < stFrom - 0.001 || s[i] > stTo + 0.001)
                {
                    continue;
                }

                double seg = s[i + 1] - s[i];
                if (seg < 0.001)
                {
                    continue;
                }

                // Uses the mean of the end differences times the length, which is the trapezoid
                // area between profile and ground. For example, segments of 50 with mean
                // differences +1 and +0.2 give volDiff 60 and lenIn 100.
                double e1 = (e[i] + e[i + 1]) / 2.0;
                double g1 = (ground[i] + ground[i + 1]) / 2.0;
                volDiff += (e1 - g1) * seg;
                lenIn += seg;
            }

            // Subtracts the length-weighted mean difference, so the shifted profile has zero net
            // area against the ground. In the example above, shift = -0.6. The shift is 0 when no
            // segment qualifies.
            double shift = lenIn > 0.001 ? -(volDiff / lenIn) : 0.0;
            shift = Round3(shift);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] >= stFrom - 0.001 && s[i] <= stTo + 0.001)
                {
                    e[i] = Round3(e[i] + shift);
                }
            }

            // Sweeps forward over the whole profile, not only the range. Each segment flatter than
            // the minimum has its end PVI moved so the grade equals the minimum in the same
            // direction, with a flat segment going uphill. Later segments start from the moved
            // elevations. For example, e=[10,10.1] over 100 gives g=0.001, which is below 0.003,
            // so e[1]=10.3.
            for (int pass = 0; pass < s.Length - 1; pass++)
            {
                double seg = s[pass + 1] - s[pass];
                if (seg < 0.001)
                {
                    continue;
                }

                double g = (e[pass + 1] - e[pass]) / seg;
                double min = minGrade;
                if (Math.Abs(g) >= min)
                {
                    continue;
                }

                double dir = g >= 0 ? min : -min;
                double ne = e[pass] + dir * seg;
                e[pass + 1] = Round3(ne);
                k[pass + 1] = 0.0;
            }

            return string.Format("balance_cut_fill surface={0} minGrade={1}% shift={2}m", surfaceName, ((double)(minGrade * 100.0)).ToString("F1", System.Globalization.CultureInfo.InvariantCulture), shift.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the index of the station closest to the target. Ties keep the earlier index
        /// because the comparison is strict, and an empty array throws.
        /// </summary>
        private static int FindNearestIndex(double[] arr, double target)
        {
            int idx = 0;
            double best = Math.Abs(arr[0] - target);
            for (int i = 1; i < arr.Length; i++)
            {
                double dd = Math.Abs(arr[i] - target);
                if (dd < best)
                {
                    best = dd;
                    idx = i;
                }
            }

            return idx;
        }

        /// <summary>
        /// Simplifies a polyline by recursive splitting, measuring vertical deviation from the
        /// chord between the end points rather than perpendicular distance. The point with the
        /// largest deviation becomes a split point and is kept by both halves. The left half drops
        /// its last point so the split point appears once. For example, (0,10),(10,10.1),(20,10)
        /// deviates 0.1 at index 1, which exceeds 0.025, so all three points stay.
        /// </summary>
        private static List<(double sta, double elev)> Simplify(List<(double sta, double elev)> pts, double tol)
        {
            if (pts.Count <= 2)
            {
                return new List<(double sta, double elev)>(pts);
            }

            int splitIdx = 0;
            double maxDev = 0.0;
            double dx = pts[pts.Count - 1].sta - pts[0].sta;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                // Guards against a zero-length chord: t=0 measures each point against the first
                // elevation.
                double t = dx < 0.001 ? 0.0 : (pts[i].sta - pts[0].sta) / dx;
                double exp = pts[0].elev + t * (pts[pts.Count - 1].elev - pts[0].elev);
                double dev = Math.Abs(pts[i].elev - exp);
                if (dev > maxDev)
                {
                    maxDev = dev;
                    splitIdx = i;
                }
            }

            if (maxDev <= tol)
            {
                return new List<(double sta, double elev)> { pts[0], pts[pts.Count - 1] };
            }

            var left = Simplify(pts.Take(splitIdx + 1).ToList(), tol);
            var right = Simplify(pts.Skip(splitIdx).ToList(), tol);
            return left.Take(left.Count - 1).Concat(right).ToList();
        }

        /// <summary>
        /// Writes the arrays back to the existing profile. It removes interior PVIs from the
        /// highest index down, so the indices still to be removed do not shift. The two end PVIs
        /// are kept and only their elevations are set from the arrays; their stations are not
        /// changed. Each interior entry is then added back. Every failure is logged and counted
        /// rather than thrown.
        /// </summary>
        private static int RebuildPvis(Autodesk.Civil.DatabaseServices.Profile prof, double[] sta, double[] elev, double[] kand, List<string> errors)
        {
            if (prof == null)
            {
                throw new ArgumentNullException("profile");
            }

            if (sta == null || elev == null || kand == null)
            {
                throw new ArgumentNullException("PVI arrays must not be null.");
            }

            if (sta.Length != elev.Length || sta.Length != kand.Length || sta.Length < 2)
            {
                throw new ArgumentException("Invalid PVI arrays.");
            }

            int errCnt = 0;
            // Needed because RunProfileEdit opened the profile for read.
            prof.UpgradeOpen();
            for (int i = prof.PVIs.Count - 2; i >= 1; i--)
            {
                string rm;
                if (!TryRemovePvi(prof, i, out rm))
                {
                    errors.Add("Failed to remove existing interior PVI at index " + i + ": " + rm);
                    errCnt++;
                }
            }

            // The endpoint updates below index 0 and Count-1, so both original endpoints must
            // still exist.
            if (prof.PVIs.Count < 2)
            {
                throw new InvalidOperationException("Profile became invalid while removing interior PVIs.");
            }

            string serr;
            if (!TrySetPviElevation((object)prof.PVIs[0], Round3(elev[0]), out serr))
            {
                errors.Add("Failed to set start PVI elevation: " + serr);
                errCnt++;
            }

            int lastIdx = sta.Length - 1;
            string eerr;
            if (!TrySetPviElevation((object)prof.PVIs[prof.PVIs.Count - 1], Round3(elev[lastIdx]), out eerr))
            {
                errors.Add("Failed to set end PVI elevation: " + eerr);
                errCnt++;
            }

            for (int i = 1; i < sta.Length - 1; i++)
            {
                try
                {
                    double xx = Round3(sta[i]);
                    double ee = Round3(elev[i]);
                    double kk = kand != null && i < kand.Length ? kand[i] : 0.0;
                    // A value of at least 0.1 is passed to AddPVISymParabola as its third
                    // argument. Smaller values, including the 0 that edits assign, add a plain
                    // PVI.
                    if (kk >= 0.1)
                    {
                        prof.PVIs.AddPVISymParabola(xx, ee, kk);
                    }
                    else
                    {
                        prof.PVIs.AddPVI(xx, ee);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("PVI#" + i + " sta=" + sta[i].ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ": " + ex.Message);
                    errCnt++;
                }
            }

            return errCnt;
        }

        /// <summary>
        /// Removes the PVI at an index by reflection. It tries RemoveAt(int) first. If that is
        /// absent or throws, it tries public one-parameter methods named RemovePVI, Remove or
        /// Delete that accept the PVI object, which was fetched before any attempt. msg keeps the
        /// last exception message, or a generic one when no method applied.
        /// </summary>
        private static bool TryRemovePvi(Autodesk.Civil.DatabaseServices.Profile prof, int idx, out string msg)
        {
            msg = "";
            if (prof == null)
            {
                msg = "Profile is null.";
                return false;
            }

            if (idx < 0 || idx >= prof.PVIs.Count)
            {
                msg = "Index out of range.";
                return false;
            }

            object col = prof.PVIs;
            object pviObj = null;
            try
            {
                pviObj = prof.PVIs[idx];
            }
            catch
            {
            }

            try
            {
                MethodInfo m1 = col.GetType().GetMethod("RemoveAt", new[] { typeof(int) });
                if (m1 != null)
                {
                    m1.Invoke(col, new object[] { idx });
                    return true;
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            string[] mits = new[] { "RemovePVI", "Remove", "Delete" };
            for (int mi = 0; mi < mits.Length; mi++)
            {
                string nm = mits[mi];
                try
                {
                    MethodInfo[] meths = col.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => string.Equals(m.Name, nm, StringComparison.Ordinal)).ToArray();
                    foreach (MethodInfo m in meths)
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 1 && pviObj != null)
                        {
                            Type pt = ps[0].ParameterType;
                            if (pt.IsAssignableFrom(pviObj.GetType()) || pt == typeof(object))
                            {
                                m.Invoke(col, new object[] { pviObj });
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.Message;
                }
            }

            if (string.IsNullOrWhiteSpace(msg))
            {
                msg = "No supported remove API found on Profile.PVIs collection.";
            }

            return false;
        }

        /// <summary>
        /// Sets a PVI's elevation by reflection. It looks for an Elevation property up the type
        /// hierarchy, and a read-only one ends that search. It then falls back to a
        /// SetElevation(double) method. Returns false with the last exception message when neither
        /// works.
        /// </summary>
        private static bool TrySetPviElevation(object pvi, double elev, out string msg)
        {
            msg = "";
            if (pvi == null)
            {
                msg = "PVI is null.";
                return false;
            }

            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            try
            {
                for (Type t = pvi.GetType(); t != null; t = t.BaseType)
                {
                    PropertyInfo p = t.GetProperty("Elevation", flags);
                    if (p != null)
                    {
                        if (!p.CanWrite)
                        {
                            break;
                        }

                        p.SetValue(pvi, elev);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            try
            {
                for (Type t = pvi.GetType(); t != null; t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod("SetElevation", flags, null, new[] { typeof(double) }, null);
                    if (m != null)
                    {
                        m.Invoke(pvi, new object[] { elev });
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            if (string.IsNullOrWhiteSpace(msg))
            {
                msg = "Could not set elevation on PVI object.";
            }

            return false;
        }

        /// <summary>
        /// Scans every block table record, not only model space, and returns the first alignment
        /// matching the name case-insensitively. Objects that throw on open are skipped.
        /// </summary>
        private static ObjectId FindAlignment(MAPTransaction trans, Database db, string name)
        {
            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                BlockTableRecord btr = trans.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    continue;
                }

                foreach (ObjectId eid in btr)
                {
                    try
                    {
                        Autodesk.Civil.DatabaseServices.Alignment al = trans.GetObject(eid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
                        if (al == null)
                        {
                            continue;
                        }

                        if (string.Equals(al.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return eid;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Looks only at profiles attached to the alignment. It keeps an object whose runtime type
        /// name contains "Layout", or that contains "Profile" without "Surface"; a type named
        /// "Profile" passes. It then matches the name case-insensitively.
        /// </summary>
        private static ObjectId FindLayoutProfile(MAPTransaction trans, ObjectId alignId, string name)
        {
            Autodesk.Civil.DatabaseServices.Alignment al = trans.GetObject(alignId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Alignment;
            if (al == null)
            {
                return ObjectId.Null;
            }

            ObjectIdCollection profIds = al.GetProfileIds();
            foreach (ObjectId pid in profIds)
            {
                try
                {
                    DBObject o = trans.GetObject(pid, OpenMode.ForRead) as DBObject;
                    string tn = (((object)o)?.GetType().Name ?? "");
                    if (!tn.Contains("Layout") && (tn.Contains("Surface") || !tn.Contains("Profile")))
                    {
                        continue;
                    }

                    Autodesk.Civil.DatabaseServices.Profile pr = o as Autodesk.Civil.DatabaseServices.Profile;
                    if (pr != null && string.Equals(pr.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return pid;
                    }
                }
                catch
                {
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first surface of any kind whose name matches case-insensitively across all
        /// block table records. The callers then cast it to TinSurface.
        /// </summary>
        private static ObjectId FindSurface(MAPTransaction trans, Database db, string name)
        {
            BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                BlockTableRecord btr = trans.GetObject(bid, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    continue;
                }

                foreach (ObjectId eid in btr)
                {
                    try
                    {
                        Autodesk.Civil.DatabaseServices.Surface surf = trans.GetObject(eid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (surf != null && string.Equals(surf.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return eid;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Prefers layer "0" and otherwise the first layer in the table. Returns ObjectId.Null when
        /// the table is empty or reading it throws.
        /// </summary>
        private static ObjectId GetDefaultLayerId(MAPTransaction trans, Database db)
        {
            try
            {
                LayerTable lt = (LayerTable)trans.GetObject(db.LayerTableId, OpenMode.ForRead);
                if (lt.Has("0"))
                {
                    return lt["0"];
                }

                foreach (ObjectId id in lt)
                {
                    return id;
                }
            }
            catch
            {
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Searches, in order, for the properties and then the parameterless methods listed, up the
        /// type hierarchy. It returns the first valid ObjectId found. A value that is not an
        /// ObjectId, or an invalid one, moves on to the next candidate name.
        /// </summary>
        private static ObjectId GetLabelSetId(Autodesk.Civil.DatabaseServices.Profile prof)
        {
            if (prof == null)
            {
                return ObjectId.Null;
            }

            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            string[] props = new[] { "LabelSetId", "ProfileLabelSetId", "LabelSetStyleId" };
            for (int pi = 0; pi < props.Length; pi++)
            {
                string pn = props[pi];
                try
                {
                    for (Type t = prof.GetType(); t != null; t = t.BaseType)
                    {
                        PropertyInfo p = t.GetProperty(pn, flags);
                        if (p != null)
                        {
                            object v = p.GetValue(prof);
                            if (!(v is ObjectId id))
                            {
                                break;
                            }

                            if (!id.IsValid)
                            {
                                break;
                            }

                            return id;
                        }
                    }
                }
                catch
                {
                }
            }

            string[] meths = new[] { "GetLabelSetId", "GetProfileLabelSetId" };
            for (int mi = 0; mi < meths.Length; mi++)
            {
                string mn = meths[mi];
                try
                {
                    for (Type t = prof.GetType(); t != null; t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(mn, flags, null, Type.EmptyTypes, null);
                        if (m != null && m.ReturnType == typeof(ObjectId))
                        {
                            object v = m.Invoke(prof, null);
                            if (!(v is ObjectId id))
                            {
                                break;
                            }

                            if (!id.IsValid)
                            {
                                break;
                            }

                            return id;
                        }
                    }
                }
                catch
                {
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the first profile style whose Name contains Design, Layout, FG or Proposed
        /// (ignoring case), or the first style when none match. Returns ObjectId.Null if listing
        /// the styles throws. The name is read by reflection, and a style that throws is skipped.
        /// </summary>
        private static ObjectId GetProfileStyleId(MAPTransaction trans, Database db)
        {
            try
            {
                CivilDocument doc = CivilDocument.GetCivilDocument(db);
                ObjectId first = ObjectId.Null;
                foreach (ObjectId pif in doc.Styles.ProfileStyles)
                {
                    if (first == ObjectId.Null)
                    {
                        first = pif;
                    }

                    try
                    {
                        DBObject o = trans.GetObject(pif, OpenMode.ForRead) as DBObject;
                        string n = (((object)o)?.GetType().GetProperty("Name")?.GetValue(o) as string ?? "");
                        if (n.IndexOf("Design", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Layout", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("FG", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Proposed", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return pif;
                        }
                    }
                    catch
                    {
                    }
                }

                return first;
            }
            catch
            {
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Produces the same failure shape that RunProfileEdit builds inline: success false and an
        /// errors array, here holding one message.
        /// </summary>
        private static string ErrorJson(string msg)
        {
            return JsonConvert.SerializeObject(new { success = false, errors = new[] { msg } });
        }
    }
}
