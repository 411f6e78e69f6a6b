/*
 * Applies one named edit to the PVIs of an existing Civil 3D layout profile in the current drawing
 * and reports the outcome as a JSON string. Run finds the alignment and then the profile by name
 * and copies each PVI's station, elevation and curve length into three parallel arrays rounded to
 * millimetres. ApplyEdit then sends the arrays to one edit action, which either changes them in
 * place or replaces them through ref. ApplyPvisInPlace writes the result back by deleting the
 * interior PVIs, resetting the two end elevations and re-adding the interior points. Two actions
 * sample a surface along the alignment, and several helpers use reflection to reach PVI and
 * profile members by name. Every call runs inside the caller's transaction, so nothing here
 * commits or aborts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using JalraRel.C3D.Automation.Pipes;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
    /// <summary>
    /// 在 AutoCAD Civil 3D 中直接修改现有设计纵断面 (Profile) 的 PVI，修改在当前图形中立即生效。
    /// </summary>
    public static class EditProfileCommand
    {
        /// <summary>取整到毫米（3 位小数）。</summary>
        private static double Mm(double v)
            => Math.Round(v, 3);

        /// <summary>
        /// 按 edit_action 修改现有 Profile 的 PVI，结果以 JSON 返回。
        /// </summary>
        public static string Run(Transaction tr, Database db, PipeRequest req)
        {
            // edits receives the single summary line added after a write-back. errors collects the
            // non-fatal messages from the actions and the write-back, and any entry in it makes
            // the final ok false.
            var edits = new List<string>();
            var errors = new List<string>();
            // Actions are matched case-insensitively, ignoring surrounding spaces.
            string subAction = (req.EditAction ?? "").ToLowerInvariant().Trim();

            // Only the first entry of alignmentNames is used and any further names are ignored; a
            // null or empty array leaves alignmentName empty, which the check below rejects.
            var alignmentNameList = req.AlignmentNames;
            string alignmentName = alignmentNameList != null && alignmentNameList.Length > 0 ? alignmentNameList[0].Trim() : "";
            // With no name given, the profile "FG" is edited.
            string profileName = string.IsNullOrWhiteSpace(req.ProposedProfileName) ? "FG" : req.ProposedProfileName.Trim();

            // Every early return goes through Fail, so validation failures produce {ok:false,
            // edits:[message]} before anything is opened for write.
            if (string.IsNullOrEmpty(subAction))
            {
                return Fail("edit_action is required (add_pvi | move_pvi | raise_between | remove_pvi | minimize_cut | set_grade_at | balance_cut_fill).");
            }

            if (string.IsNullOrEmpty(alignmentName))
            {
                return Fail("alignmentNames[0] is required.");
            }

            // The search is by name, ignoring case; ObjectId.Null is returned when nothing
            // matches, and its IsValid is false.
            ObjectId alignId = FindAlignmentByName(tr, db, alignmentName);
            if (!alignId.IsValid)
            {
                return Fail("Alignment '" + alignmentName + "' not found.");
            }

            // Only profiles that FindLayoutProfile classes as layout profiles on this alignment
            // are candidates, so a surface profile with the requested name is not picked.
            ObjectId profileId = FindLayoutProfile(tr, alignId, profileName);
            if (!profileId.IsValid)
            {
                return Fail("Layout profile '" + profileName + "' not found on alignment '" + alignmentName + "'.");
            }

            // The profile is opened for read here; ApplyPvisInPlace calls UpgradeOpen on this same
            // object before it changes anything.
            Profile profile = tr.GetObject(profileId, OpenMode.ForRead) as Profile;
            if (profile == null)
            {
                return Fail("Cannot open profile.");
            }

            // Index i of sta, elev and clen always describes the same PVI. Every action must keep
            // the three arrays the same length, and the write-back rejects them otherwise.
            int pviCount = profile.PVIs.Count;
            var sta = new double[pviCount];
            var elev = new double[pviCount];
            var clen = new double[pviCount];
            // PVIs are read in the collection's index order. Later code treats index 0 and the
            // last index as the profile's fixed start and end.
            for (int i = 0; i < pviCount; i++)
            {
                var pvi = profile.PVIs[i];
                // Rounding to three decimals here is what makes the 0.001 tolerances used by the
                // actions mean one millimetre.
                sta[i] = Mm(pvi.RawStation);
                elev[i] = Mm(pvi.Elevation);
                try
                {
                    // CurveLength is read by reflection because not every PVI type exposes it. If
                    // the property is missing or throws, clen stays 0.0, and that PVI is written
                    // back without a curve.
                    var clProp = pvi.GetType().GetProperty("CurveLength", BindingFlags.Public | BindingFlags.Instance);
                    if (clProp != null)
                    {
                        clen[i] = Convert.ToDouble(clProp.GetValue(pvi));
                    }
                }
                catch
                {
                    // ignore
                }
            }

            string detail;
            try
            {
                // The ArgumentException and InvalidOperationException thrown by the edit actions
                // end up here. The profile is left untouched, because ApplyPvisInPlace is never
                // reached.
                detail = ApplyEdit(subAction, req, alignId, tr, db, ref sta, ref elev, ref clen, errors);
            }
            catch (Exception ex)
            {
                // Warnings that an action added before throwing stay in errors and are returned
                // alongside this message, and no summary line is produced.
                errors.Add("Edit failed: " + ex.Message);
                return JsonConvert.SerializeObject(new { ok = false, edits = errors.ToArray() });
            }

            // The edit actions never set sta to null, so surface errors such as "not found" do not
            // stop here. The arrays, unchanged, are still written back.
            if (errors.Count > 0 && sta == null)
            {
                return JsonConvert.SerializeObject(new { ok = false, edits = errors.ToArray() });
            }

            // 直接在当前 Profile 上改写 PVI。
            int addErrors = ApplyPvisInPlace(profile, sta, elev, clen, errors);
            // The summary reports the final PVI count, and how many removals, elevation sets or
            // adds failed.
            edits.Add($"{alignmentName}/{profileName}: {detail}, {sta.Length} PVIs{(addErrors > 0 ? " (" + addErrors + " add errors)" : "")}");

            // ok is true only when errors is empty, so a completed edit that carries a warning
            // (for example the endpoint substitution in remove_pvi) still reports ok=false.
            // pviCount is the array length, not the PVI count actually left in the profile after
            // any failed adds.
            return JsonConvert.SerializeObject(new
            {
                ok = errors.Count == 0,
                edits = edits.ToArray(),
                pviCount = sta.Length,
                errors = errors.Count > 0 ? errors.ToArray() : Array.Empty<string>()
            });
        }

        /// <summary>
        /// Maps the trimmed, lower-cased action to its handler and returns that handler's one-line
        /// description. Handlers that insert or remove PVIs swap in new arrays through ref, and the
        /// others edit elements in place.
        /// </summary>
        private static string ApplyEdit(string subAction, PipeRequest req, ObjectId alignId,
            Transaction tr, Database db, ref double[] sta, ref double[] elev, ref double[] clen,
            List<string> errors)
        {
            // An action string that matches none of the cases throws ArgumentException; Run
            // catches it and returns ok=false without touching the profile.
            switch (subAction)
            {
                case "add_pvi":
                    return DoAddPvi(req, ref sta, ref elev, ref clen);
                case "move_pvi":
                    return DoMovePvi(req, ref sta, ref elev, ref clen, errors);
                case "raise_between":
                    return DoRaiseBetween(req, ref sta, ref elev, ref clen, errors);
                case "remove_pvi":
                    return DoRemovePvi(req, ref sta, ref elev, ref clen, errors);
                case "minimize_cut":
                    return DoMinimizeCut(req, alignId, tr, db, ref sta, ref elev, ref clen, errors);
                case "set_grade_at":
                    return DoSetGradeAt(req, ref sta, ref elev, ref clen, errors);
                case "balance_cut_fill":
                    return DoBalanceCutFill(req, alignId, tr, db, ref sta, ref elev, ref clen, errors);
                default:
                    throw new ArgumentException("Unknown edit_action '" + subAction + "'. Use: add_pvi | move_pvi | raise_between | remove_pvi | minimize_cut | set_grade_at | balance_cut_fill");
            }
        }

        /// <summary>
        /// Inserts one PVI with no curve at a given station and elevation; both values are required
        /// and are rounded to millimetres before use.
        /// </summary>
        private static string DoAddPvi(PipeRequest req, ref double[] sta, ref double[] elev, ref double[] clen)
        {
            if (req.StationAt is null)
            {
                throw new ArgumentException("stationAt is required for add_pvi.");
            }
            if (req.ElevationAt is null)
            {
                throw new ArgumentException("elevationAt is required for add_pvi.");
            }
            double at = req.StationAt.Value;
            double elevAt = req.ElevationAt.Value;
            at = Mm(at);
            elevAt = Mm(elevAt);
            // The check runs after rounding, so a station equal to the first or last PVI is
            // allowed. With the insert rule below, an equal last station is appended after the old
            // end and becomes the array's final entry.
            if (at < sta[0] || at > sta[sta.Length - 1])
            {
                throw new ArgumentException("stationAt must lie between the first and last PVI stations for add_pvi.");
            }

            // The arrays are copied into lists so all three can take the insert at the same index
            // and then be turned back into arrays.
            var lsta = sta.ToList();
            var lelev = elev.ToList();
            var lclen = clen.ToList();
            // A new PVI goes before the first station strictly greater than it, or at the end if
            // there is none. With stations 0, 100, 200 and at=100, the insert index is 2, so an
            // equal station lands after the existing one.
            int ins = lsta.Count;
            for (int i = 0; i < lsta.Count; i++)
            {
                if (lsta[i] > at)
                {
                    ins = i;
                    break;
                }
            }
            lsta.Insert(ins, at);
            lelev.Insert(ins, elevAt);
            // A new PVI starts with no curve.
            lclen.Insert(ins, 0.0);
            sta = lsta.ToArray();
            elev = lelev.ToArray();
            clen = lclen.ToArray();
            // InvariantCulture keeps a dot as the decimal separator in the description whatever
            // the machine's locale.
            return "add_pvi sta=" + at.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " elev=" + elevAt.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Changes the elevation of the PVI nearest to stationAt and leaves its station unchanged.
        /// When both are supplied, elevationAt wins over deltaElevation.
        /// </summary>
        private static string DoMovePvi(PipeRequest req, ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            if (req.StationAt is null)
            {
                throw new ArgumentException("stationAt is required for move_pvi.");
            }
            if (req.ElevationAt is null && req.DeltaElevation is null)
            {
                throw new ArgumentException("elevationAt or deltaElevation is required for move_pvi.");
            }
            double at = req.StationAt.Value;
            double? elevNew = req.ElevationAt;
            double? delta = req.DeltaElevation;

            // There is no distance limit, so a far-off stationAt still picks the closest PVI,
            // possibly an endpoint. Example: stations 0, 100, 200 and at=140 give index 1, since
            // 40 is less than 60.
            int idx = FindNearest(sta, at);
            double oldEl = elev[idx];
            // delta! is reached only when ElevationAt is null, and the check above guarantees
            // DeltaElevation then has a value.
            double newEl = elevNew.HasValue ? Mm(elevNew.Value) : Mm(oldEl + delta!.Value);
            elev[idx] = newEl;
            // Any vertical curve on the moved PVI is dropped.
            clen[idx] = 0.0; // 取消抛物线，改为直线交点
            return $"move_pvi sta={sta[idx].ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} elev {oldEl.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} -> {newEl.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Adds deltaElevation to every PVI whose station falls in the range and drops its curve.
        /// Stations are not changed, and a range that holds no PVI returns a description with 0
        /// shifted and no error.
        /// </summary>
        private static string DoRaiseBetween(PipeRequest req, ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            if (req.StationStart is null)
            {
                throw new ArgumentException("stationStart is required for raise_between.");
            }
            if (req.StationEnd is null)
            {
                throw new ArgumentException("stationEnd is required for raise_between.");
            }
            if (req.DeltaElevation is null)
            {
                throw new ArgumentException("deltaElevation is required for raise_between (negative to lower).");
            }
            double s0 = req.StationStart.Value;
            double s1 = req.StationEnd.Value;
            double dz = req.DeltaElevation.Value;
            // Swapping lets the caller give the range in either order.
            if (s0 > s1)
            {
                (s0, s1) = (s1, s0);
            }

            // n counts only the PVIs that were shifted, and it is reported in the description.
            int n = 0;
            for (int i = 0; i < sta.Length; i++)
            {
                // Both bounds allow 1 mm of slack, so a PVI at exactly s0 or s1 after rounding is
                // included.
                if (sta[i] >= s0 - 0.001 && sta[i] <= s1 + 0.001)
                {
                    elev[i] = Mm(elev[i] + dz);
                    clen[i] = 0.0;
                    n++;
                }
            }
            return $"raise_between sta={s0.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}-{s1.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} dZ={dz:+0.000;-0.000} ({n} PVIs shifted)";
        }

        /// <summary>
        /// Deletes the PVI nearest to stationAt from all three arrays, never removing the first or
        /// last entry.
        /// </summary>
        private static string DoRemovePvi(PipeRequest req, ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            if (req.StationAt is null)
            {
                throw new ArgumentException("stationAt is required for remove_pvi.");
            }
            double at = req.StationAt.Value;

            // The two endpoints can never be removed, so at least three PVIs are needed.
            if (sta.Length <= 2)
            {
                throw new InvalidOperationException("Profile has only 2 PVIs (endpoints); cannot remove any.");
            }

            // Example: stations 0, 100, 200 with at=10 find index 0, so the loop below picks index
            // 1, the only interior PVI, and a warning is recorded.
            int idx = FindNearest(sta, at);
            // If the nearest PVI is an endpoint, the closest interior PVI is used instead, and a
            // warning is added to errors.
            if (idx == 0 || idx == sta.Length - 1)
            {
                errors.Add("Cannot remove an endpoint PVI; nearest interior PVI will be removed instead.");
                idx = -1;
                double best = double.MaxValue;
                for (int i = 1; i < sta.Length - 1; i++)
                {
                    double d = Math.Abs(sta[i] - at);
                    if (d < best)
                    {
                        best = d;
                        idx = i;
                    }
                }
                if (idx < 0)
                {
                    throw new InvalidOperationException("No interior PVIs to remove.");
                }
            }
            // The station is saved before removal so the description names the PVI that was
            // actually removed, which can differ from stationAt.
            double removed = sta[idx];
            var lsta = sta.ToList();
            var lelev = elev.ToList();
            var lclen = clen.ToList();
            lsta.RemoveAt(idx);
            lelev.RemoveAt(idx);
            lclen.RemoveAt(idx);
            sta = lsta.ToArray();
            elev = lelev.ToArray();
            clen = lclen.ToArray();
            return $"remove_pvi sta={removed.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Recomputes the elevation of the PVI nearest to stationAt so that the segment to one
        /// neighbour has the target grade. The neighbour stays fixed, and the PVI's curve is
        /// dropped.
        /// </summary>
        private static string DoSetGradeAt(PipeRequest req, ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            if (req.StationAt is null)
            {
                throw new ArgumentException("stationAt is required for set_grade_at.");
            }
            if (req.TargetGradePercent is null)
            {
                throw new ArgumentException("targetGradePercent is required for set_grade_at (e.g. -0.5 for -0.5% slope).");
            }
            double at = req.StationAt.Value;
            double grade = req.TargetGradePercent.Value; // %
            // Any GradeSegment other than "incoming", null included, means the outgoing segment.
            bool outgoing = !string.Equals(req.GradeSegment ?? "outgoing", "incoming", StringComparison.OrdinalIgnoreCase);

            // The PVI is chosen with FindNearest, so stationAt need not match a PVI station
            // exactly.
            int idx = FindNearest(sta, at);
            double oldEl = elev[idx];
            double newEl;

            // The first two branches handle the requested segment. The next two cover a request
            // that points off the profile's end and switch to the only segment the PVI has.
            if (outgoing && idx < sta.Length - 1)
            {
                double len = sta[idx + 1] - sta[idx];
                if (len < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }
                // Outgoing: the elevation is solved back from the next PVI. grade=-0.5 over
                // len=100 from a next elevation of 50.000 gives 50.000 - (-0.005 × 100) = 50.500.
                newEl = elev[idx + 1] - (grade / 100.0) * len;
            }
            else if (!outgoing && idx > 0)
            {
                double len = sta[idx] - sta[idx - 1];
                if (len < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }
                // Incoming: the elevation is solved forward from the previous PVI. grade=2 over
                // len=50 from 10.000 gives 11.000.
                newEl = elev[idx - 1] + (grade / 100.0) * len;
            }
            else if (idx == 0 && sta.Length > 1)
            {
                // Reached when "incoming" is asked for at the first PVI: the segment to the second
                // PVI is used and the grade is applied as outgoing, solved back from the second
                // PVI.
                double len = sta[1] - sta[0];
                if (len < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }
                newEl = elev[1] - (grade / 100.0) * len;
            }
            else if (idx == sta.Length - 1 && sta.Length > 1)
            {
                // Reached when "outgoing" is asked for at the last PVI: the segment from the
                // previous PVI is used and the grade is applied as incoming.
                double len = sta[idx] - sta[idx - 1];
                if (len < 0.001)
                {
                    throw new InvalidOperationException("Adjacent PVIs too close; cannot set grade.");
                }
                newEl = elev[idx - 1] + (grade / 100.0) * len;
            }
            else
            {
                // Only a single-entry array, where the PVI has no neighbour, falls through to
                // here.
                throw new InvalidOperationException("Cannot set grade at this PVI (single PVI or invalid segment).");
            }

            // The stored elevation is rounded, while the description below prints the unrounded
            // newEl.
            elev[idx] = Mm(newEl);
            clen[idx] = 0.0;
            return $"set_grade_at sta={sta[idx].ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} grade={grade.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}% elev {oldEl.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} -> {newEl.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Replaces the PVIs inside a station range with a simplified copy of the ground line
        /// raised by minOffsetM (0.3 m when not given), read from the named surface ("Surface1"
        /// when not given). PVIs outside the range keep their values and curves.
        /// </summary>
        private static string DoMinimizeCut(PipeRequest req, ObjectId alignId, Transaction tr, Database db,
            ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            if (req.StationStart is null)
            {
                throw new ArgumentException("stationStart is required for minimize_cut.");
            }
            if (req.StationEnd is null)
            {
                throw new ArgumentException("stationEnd is required for minimize_cut.");
            }
            double s0 = req.StationStart.Value;
            double s1 = req.StationEnd.Value;
            double minOffset = req.MinOffsetM ?? 0.3;
            if (s0 > s1)
            {
                (s0, s1) = (s1, s0);
            }

            // A missing surface is a warning, not an exception: the arrays are returned unchanged
            // and Run still writes them back.
            string surfaceName = req.SurfaceName ?? "Surface1";
            ObjectId sid = FindSurfaceByName(tr, db, surfaceName);
            if (!sid.IsValid)
            {
                errors.Add($"Surface '{surfaceName}' not found; cannot minimize cut.");
                return "minimize_cut (no surface)";
            }
            // The surface is cast to TinSurface, so a surface of another kind gives null. Every
            // sample is then skipped and the action ends with "no samples"; a null alignment ends
            // the same way, because the null call throws inside the try.
            TinSurface surface = tr.GetObject(sid, OpenMode.ForRead) as TinSurface;
            var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;

            // 1. 沿区间等距采样原始地面高程
            int samples = Math.Max(20, (int)((s1 - s0) / 2.0));
            // samples is the number of intervals: one per 2 m, but at least 20. A 100 m range
            // gives 50 intervals, or 51 stations 2 m apart. A 10 m range gives 20 intervals 0.5 m
            // apart, and a zero-length range takes 21 samples at one station.
            var ground = new List<(double sta, double el)>();
            var dtm = surface as Autodesk.Civil.DatabaseServices.Surface;
            for (int s = 0; s <= samples; s++)
            {
                // The loop includes s=samples, so both s0 and s1 themselves are sampled when the
                // alignment and surface can resolve them.
                double t = s0 + (s1 - s0) * s / samples;
                double x = 0, y = 0;
                try
                {
                    align.PointLocation(t, 0.0, ref x, ref y);
                }
                catch
                {
                    // A station the alignment cannot locate is skipped, which leaves a gap in the
                    // ground samples.
                    continue;
                }
                double? el = null;
                if (dtm is not null)
                {
                    try
                    {
                        el = dtm.FindElevationAtXY(x, y);
                    }
                    catch
                    {
                        // ignore
                    }
                }
                if (el is null)
                {
                    continue;
                }
                // Samples are stored rounded to millimetres, matching the PVI arrays they will
                // join.
                ground.Add((Mm(t), Mm(el.Value)));
            }

            // No usable samples means the arrays are left unchanged and a warning is added.
            if (ground.Count == 0)
            {
                errors.Add("Could not sample surface in range.");
                return "minimize_cut (no samples)";
            }

            // 2. 地面线加偏移量后，简化到控制点（道格拉斯-普克式垂直距离简化）
            var simplified = DouglasPeuckerVertical(ground.Select(p => (p.sta, Mm(p.el + minOffset))).ToList(), 0.025);

            // 3. 替换区间内的 PVI
            // 仅移除区间内的旧 PVI，保留区间外
            var lsta = new List<double>();
            // The zone points come from the offset ground line simplified with a 0.025 m
            // tolerance, so a sample survives only if it lies more than 25 mm off the chord it
            // would be dropped from. The first and last points kept are the first and last
            // successful samples.
            var lel = new List<double>();
            var lcl = new List<double>();

            // 区间外的原有 PVI（区间之前）
            for (int i = 0; i < sta.Length; i++)
            {
                // The 1 mm slack means a PVI within a millimetre of s0 counts as inside the range
                // and is replaced rather than kept.
                if (sta[i] < s0 - 0.001)
                {
                    lsta.Add(sta[i]); lel.Add(elev[i]); lcl.Add(clen[i]);
                }
            }

            // 区间内的新 PVI
            foreach (var (sx, ex) in simplified)
            {
                // Zone PVIs are added as straight tangent intersections with no curve.
                lsta.Add(sx); lel.Add(ex); lcl.Add(0.0);
            }

            // 区间外的原有 PVI（区间之后）
            for (int i = 0; i < sta.Length; i++)
            {
                // As with the start, a PVI within 1 mm of s1 counts as inside and is dropped.
                if (sta[i] > s1 + 0.001)
                {
                    lsta.Add(sta[i]); lel.Add(elev[i]); lcl.Add(clen[i]);
                }
            }

            // 4. 保证原起点/终点 PVI 仍然存在
            if (lsta.Count == 0 || lsta[0] > sta[0] + 0.001)
            {
                // The start PVI comes back with its old elevation and no curve if no kept or new
                // point lies within 1 mm of it. Example: stations 0, 100, 200 and range 0 to 200
                // where the sample at 0 failed, so the first zone point is at 2; station 0 is
                // re-inserted.
                lsta.Insert(0, sta[0]); lel.Insert(0, elev[0]); lcl.Insert(0, 0.0);
            }
            int endIdx = sta.Length - 1;
            if (lsta.Count == 0 || lsta[lsta.Count - 1] < sta[endIdx] - 0.001)
            {
                // Same rule for the end: the last original PVI is re-added with no curve when
                // nothing ends within 1 mm of it.
                lsta.Add(sta[endIdx]); lel.Add(elev[endIdx]); lcl.Add(0.0);
            }

            // 按站号升序排
            var triples = lsta.Zip(lel, (s, e) => (s, e)).Zip(lcl, (se, c) => (se.s, se.e, c))
                .OrderBy(t => t.s).ToList();
            // Sorting is needed because the re-inserted start or end can be out of place in the
            // combined lists. The three arrays are rebuilt from the sorted triples, so their
            // indices still line up.
            sta = triples.Select(t => t.s).ToArray();
            elev = triples.Select(t => t.e).ToArray();
            clen = triples.Select(t => t.c).ToArray();
            return $"minimize_cut sta={s0.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}-{s1.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)} surface={surfaceName} offset={minOffset.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}m ({simplified.Count} zone PVIs)";
        }

        /// <summary>
        /// Shifts the PVIs in a range up or down by one amount so that the fill and cut between the
        /// design and the ground cancel out, then steepens any segment flatter than minGradePercent
        /// (0.3 % when not given).
        /// </summary>
        private static string DoBalanceCutFill(PipeRequest req, ObjectId alignId, Transaction tr, Database db,
            ref double[] sta, ref double[] elev, ref double[] clen, List<string> errors)
        {
            string surfaceName = req.SurfaceName ?? "Surface1";
            // Percent to ratio: 0.3 becomes 0.003.
            double minGrade = (req.MinGradePercent ?? 0.3) / 100.0;
            // With no range given, the whole profile from its first to its last PVI is used.
            double s0 = req.StationStart ?? sta[0];
            double s1 = req.StationEnd ?? sta[sta.Length - 1];
            if (s0 > s1)
            {
                (s0, s1) = (s1, s0);
            }

            ObjectId sid = FindSurfaceByName(tr, db, surfaceName);
            if (!sid.IsValid)
            {
                errors.Add($"Surface '{surfaceName}' not found.");
                return "balance_cut_fill (no surface)";
            }
            // The as casts give null for a non-TIN surface or a missing alignment, and the check
            // below turns either into a warning that leaves the arrays unchanged.
            TinSurface surface = tr.GetObject(sid, OpenMode.ForRead) as TinSurface;
            var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
            if (align == null || surface == null)
            {
                errors.Add("Could not open alignment or surface.");
                return "balance_cut_fill";
            }

            // 1. 求各 PVI 处的地面高程
            var ground = new double[sta.Length];
            // Ground is read only at the PVI stations, not between them. Where the station or the
            // surface cannot be resolved, ground is set to the design elevation, so that point
            // adds no difference to the area.
            for (int i = 0; i < sta.Length; i++)
            {
                double x = 0, y = 0;
                try
                {
                    align.PointLocation(sta[i], 0.0, ref x, ref y);
                }
                catch
                {
                    ground[i] = elev[i];
                    continue;
                }
                try
                {
                    ground[i] = surface.FindElevationAtXY(x, y);
                }
                catch
                {
                    ground[i] = elev[i];
                }
            }

            // 2. 区间梯形积分：填方 - 挖方（带符号）
            double netSigned = 0.0;
            double totalLen = 0.0;
            // Example of one segment: dx=100, design 10 and 12 (average 11), ground 10 and 10
            // (average 10). It adds +100 m² of fill and 100 m to totalLen.
            for (int i = 0; i < sta.Length - 1; i++)
            {
                // A segment counts if it overlaps the range at all, so end segments that stick out
                // are integrated over their full length.
                if (sta[i + 1] < s0 - 0.001 || sta[i] > s1 + 0.001)
                {
                    continue;
                }
                double dx = sta[i + 1] - sta[i];
                // Segments shorter than 1 mm, such as two PVIs at the same station, are skipped so
                // they add nothing to the area or the length.
                if (dx < 0.001)
                {
                    continue;
                }
                double avgDesign = (elev[i] + elev[i + 1]) / 2.0;
                double avgGround = (ground[i] + ground[i + 1]) / 2.0;
                // 正 = 填方（设计高于地面），负 = 挖方
                netSigned += (avgDesign - avgGround) * dx;
                totalLen += dx;
            }
            // This is the uniform vertical shift that brings the signed area to zero. A net of
            // +200 m² over 100 m gives -2.000. A range with no qualifying segments gives no shift.
            double shift = (totalLen > 0.001) ? -netSigned / totalLen : 0.0; // 目标：平衡
            // The shift is rounded to millimetres before use, so the balance holds only to within
            // that rounding.
            shift = Mm(shift);

            // 3. 把目标区间内的 PVI 整体上移/下移 shift
            for (int i = 0; i < sta.Length; i++)
            {
                // Only PVIs whose own station lies inside the range (with 1 mm slack) are moved,
                // endpoints included, and their curves are kept.
                if (sta[i] < s0 - 0.001 || sta[i] > s1 + 0.001)
                {
                    continue;
                }
                elev[i] = Mm(elev[i] + shift);
            }

            // 4. 保证坡度不小于 minGrade（过平则按 minGrade 反推下一点高程）
            for (int i = 0; i < sta.Length - 1; i++)
            {
                // A segment is checked when its end PVI is inside the range. The pass runs left to
                // right, so raising one PVI changes the grade of the next segment before that
                // segment is tested.
                if (sta[i + 1] < s0 - 0.001 || sta[i + 1] > s1 + 0.001)
                {
                    continue;
                }
                double dx = sta[i + 1] - sta[i];
                if (dx < 0.001)
                {
                    continue;
                }
                // grade is a ratio, so it compares directly with minGrade, which was divided by
                // 100.
                double grade = (elev[i + 1] - elev[i]) / dx;
                double minGrade2 = minGrade;
                if (Math.Abs(grade) < minGrade2)
                {
                    // Zero grade is treated as rising. Example: dx=50 and minGrade=0.003 set the
                    // next PVI 0.150 above the current one.
                    double targetDz = (grade >= 0 ? minGrade2 : -minGrade2) * dx;
                    double newNext = elev[i] + targetDz;
                    elev[i + 1] = Mm(newNext);
                    // Only the next PVI is moved; the current PVI, already settled by the previous
                    // step, stays fixed.
                    clen[i + 1] = 0.0;
                }
            }

            // minGrade is shown back as a percent with one decimal, so 0.003 prints as 0.3%.
            return $"balance_cut_fill surface={surfaceName} minGrade={(minGrade * 100.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}% shift={shift.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)}m";
        }

        /// <summary>
        /// Returns the index of the station closest to target, and the lower index on a tie.
        /// stations must not be empty.
        /// </summary>
        private static int FindNearest(double[] stations, double target)
        {
            int best = 0;
            double bestDel = Math.Abs(stations[0] - target);
            for (int i = 1; i < stations.Length; i++)
            {
                double d = Math.Abs(stations[i] - target);
                // The strict comparison keeps the earlier index on a tie: stations 0 and 100 with
                // target 50 give 0.
                if (d < bestDel)
                {
                    bestDel = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>垂直 DP 简化：输入 (sta, el)，返回保留的折点</summary>
        private static List<(double sta, double el)> DouglasPeuckerVertical(List<(double sta, double el)> pts, double tolerance)
        {
            // Two or fewer points cannot be simplified and are returned as a new list, so callers
            // never share the input list.
            if (pts.Count <= 2)
            {
                return new List<(double, double)>(pts);
            }
            // Distances are measured vertically from the straight chord between the first and last
            // points, in elevation units, not perpendicular to the chord. Example: (0,10),
            // (5,10.1), (10,10) gives a chord elevation of 10 at station 5 and a distance of 0.1.
            int idx = 0;
            double dmax = 0.0;
            double x0 = pts[0].sta, y0 = pts[0].el;
            double x1 = pts[pts.Count - 1].sta, y1 = pts[pts.Count - 1].el;
            double dx = x1 - x0;
            for (int i = 1; i < pts.Count - 1; i++)
            {
                // If the chord spans less than 1 mm, every point is measured against the start
                // elevation.
                double t = (dx < 0.001) ? 0.0 : (pts[i].sta - x0) / dx;
                double projY = y0 + t * (y1 - y0);
                double vertDist = Math.Abs(pts[i].el - projY);
                if (vertDist > dmax)
                {
                    dmax = vertDist;
                    idx = i;
                }
            }
            // A distance equal to the tolerance still lets the interior points drop. With
            // tolerance 0.025, the 0.1 of the example above keeps station 5, and the result is all
            // three points.
            if (dmax <= tolerance)
            {
                return new List<(double, double)> { pts[0], pts[pts.Count - 1] };
            }
            // The split point ends the left part and starts the right part. It is dropped from the
            // left so it appears only once in the result.
            var left = DouglasPeuckerVertical(pts.Take(idx + 1).ToList(), tolerance);
            var right = DouglasPeuckerVertical(pts.Skip(idx).ToList(), tolerance);
            return left.Take(left.Count - 1).Concat(right).ToList();
        }

        /// <summary>
        /// Writes the arrays back into the profile and returns how many PVI operations failed.
        /// Array index 0 and the last index map to the profile's existing first and last PVIs,
        /// whose stations are not changed; only the interior entries are re-created.
        /// </summary>
        private static int ApplyPvisInPlace(Profile profile, double[] sta, double[] elev, double[] clen, List<string> errors)
        {
            if (profile == null)
            {
                throw new ArgumentNullException(nameof(profile));
            }
            // These checks run before UpgradeOpen, so bad arrays throw without changing the
            // profile; Run does not catch exceptions thrown here.
            if (sta == null || elev == null || clen == null)
            {
                throw new ArgumentNullException("PVI arrays must not be null.");
            }
            if (sta.Length != elev.Length || sta.Length != clen.Length || sta.Length < 2)
            {
                throw new ArgumentException("Invalid PVI arrays.");
            }

            // addErrors counts every failure: failed removals, failed endpoint elevation sets and
            // failed adds. Each failure also puts a message in errors.
            int addErrors = 0;
            // 直接在原 Profile 上修改：先删除内部 PVI，设置起终点高程，再按顺序逐个添加内部 PVI。
            profile.UpgradeOpen();

            // Interior PVIs are removed from the second-to-last index down to 1, so each removal
            // leaves the lower indices in place. Index 0 and the last PVI are never removed, so
            // the profile keeps its start and end throughout.
            for (int i = profile.PVIs.Count - 2; i >= 1; i--)
            {
                if (!TryRemovePviAt(profile, i, out string rmErr))
                {
                    errors.Add("Failed to remove existing interior PVI at index " + i + ": " + rmErr);
                    addErrors++;
                }
            }
            // A profile with fewer than two PVIs here has lost an endpoint, and the remaining
            // steps would index past it.
            if (profile.PVIs.Count < 2)
            {
                throw new InvalidOperationException("Profile became invalid while removing interior PVIs.");
            }
            // The start and end PVIs get a new elevation only; their stations stay as they are.
            // This relies on sta[0] and sta[^1] matching the profile's own endpoints, which every
            // edit action below preserves.
            if (!TrySetPviElevation(profile.PVIs[0], Mm(elev[0]), out string startSetErr))
            {
                errors.Add("Failed to set start PVI elevation: " + startSetErr);
                addErrors++;
            }

            // The array's last index is used for the elevation, and the profile's own last index
            // for the PVI; the two can differ when some removals failed.
            int endIdx = sta.Length - 1;
            if (!TrySetPviElevation(profile.PVIs[profile.PVIs.Count - 1], Mm(elev[endIdx]), out string endSetErr))
            {
                errors.Add("Failed to set end PVI elevation: " + endSetErr);
                addErrors++;
            }

            // Interior PVIs are re-added one by one from the arrays. A failed add is recorded and
            // counted, and the loop goes on, so the profile can end up with fewer interior PVIs
            // than the arrays.
            for (int i = 1; i < sta.Length - 1; i++)
            {
                try
                {
                    // Values are rounded again so the profile receives exactly the millimetre
                    // values the arrays describe.
                    double s = Mm(sta[i]);
                    double e = Mm(elev[i]);
                    // Despite the name, radius holds the stored curve length taken from clen.
                    double radius = clen != null && i < clen.Length ? clen[i] : 0.0;
                    // A stored length of 0.1 or more is re-added as a symmetric parabola using
                    // that value. Anything smaller, including the 0.0 that edited PVIs get,
                    // becomes a plain tangent intersection.
                    if (radius >= 0.1)
                    {
                        // AddPVISymParabola：保存为曲线 PVI（抛物线过渡）。
                        profile.PVIs.AddPVISymParabola(s, e, radius);
                    }
                    else
                    {
                        profile.PVIs.AddPVI(s, e);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add("PVI#" + i + " sta=" + sta[i].ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + ": " + ex.Message);
                    addErrors++;
                }
            }

            return addErrors;
        }

        /// <summary>通过反射调用 PVI 集合的移除方法删除指定 PVI。</summary>
        private static bool TryRemovePviAt(Profile profile, int index, out string error)
        {
            // error starts empty so the fallback message at the end is used only when no attempt
            // raised an exception.
            error = "";
            if (profile == null)
            {
                error = "Profile is null.";
                return false;
            }
            // The index is checked against the live collection, which shrinks as the caller
            // removes PVIs from the top down.
            if (index < 0 || index >= profile.PVIs.Count)
            {
                error = "Index out of range.";
                return false;
            }

            var pvis = profile.PVIs;
            object target = null;
            try
            {
                // The PVI object is fetched before any removal so the object-based overloads below
                // can be given it; if the fetch fails, target stays null and those overloads are
                // skipped.
                target = profile.PVIs[index];
            }
            catch
            {
                // ignore
            }

            // 首选集合自带的 RemoveAt(int)；其余方法按名称精确匹配。
            try
            {
                // RemoveAt(int) is tried first. If it throws, its message is kept and the
                // name-based methods below are still tried.
                var rm0 = pvis.GetType().GetMethod("RemoveAt", new[] { typeof(int) });
                // GetMethod with an exact int parameter list matches only RemoveAt(int). A
                // successful call returns true at once and skips the name search.
                if (rm0 != null)
                {
                    rm0.Invoke(pvis, new object[] { index });
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // Names are tried in this order and the first compatible overload found wins. An
            // exception from one name records its message and the search goes on to the next, so
            // error ends up holding the last failure.
            string[] wantedNames = new[] { "RemovePVI", "Remove", "Delete" };
            for (int n = 0; n < wantedNames.Length; n++)
            {
                string methodName = wantedNames[n];
                try
                {
                    var candidates = pvis.GetType()
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                        .ToArray();
                    foreach (var m in candidates)
                    {
                        var ps = m.GetParameters();
                        // Only single-parameter overloads that accept the PVI object itself are
                        // used; index-based overloads of these names are skipped.
                        if (ps.Length != 1 || target == null)
                        {
                            continue;
                        }
                        var p0 = ps[0].ParameterType;
                        // An overload is also accepted when its parameter is typed object, since
                        // any PVI can be passed to it.
                        if (!p0.IsAssignableFrom(target.GetType()) && p0 != typeof(object))
                        {
                            continue;
                        }
                        m.Invoke(pvis, new[] { target });
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            // When every attempt found no method and none threw, this generic message is used.
            if (string.IsNullOrWhiteSpace(error))
            {
                error = "No supported remove API found on Profile.PVIs collection.";
            }
            return false;
        }

        /// <summary>设置 PVI 高程；优先 Elevation setter，其次调用反射方法 SetElevation。</summary>
        private static bool TrySetPviElevation(object pvi, double elevation, out string error)
        {
            error = "";
            if (pvi == null)
            {
                error = "PVI is null.";
                return false;
            }

            // Public instance lookups already include inherited public properties and methods, so
            // the walk up BaseType matters only when the derived type itself yields nothing.
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            try
            {
                // 优先：按继承链取可写的 Elevation 属性并直接赋值
                for (var t = pvi.GetType(); t != null; t = t.BaseType)
                {
                    // If a derived type hides Elevation with new, GetProperty throws
                    // AmbiguousMatchException; the catch records it and SetElevation is tried
                    // next.
                    var p = t.GetProperty("Elevation", flags);
                    if (p != null)
                    {
                        // A read-only Elevation ends the property search, and SetElevation(double)
                        // is tried next.
                        if (!p.CanWrite)
                        {
                            break;
                        }
                        p.SetValue(pvi, elevation);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            try
            {
                // Only a method named SetElevation taking exactly one double is accepted.
                for (var t = pvi.GetType(); t != null; t = t.BaseType)
                {
                    var m = t.GetMethod("SetElevation", flags, null, new[] { typeof(double) }, null);
                    if (m != null)
                    {
                        m.Invoke(pvi, new object[] { elevation });
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // The generic message is used only when neither attempt threw, so an exception message
            // from an attempt is kept in preference.
            if (string.IsNullOrWhiteSpace(error))
            {
                error = "Could not set elevation on PVI object.";
            }
            return false;
        }

        /// <summary>
        /// Opens every entity in every block table record, model space, paper space layouts and
        /// block definitions alike, so lookup time grows with the whole drawing.
        /// </summary>
        private static ObjectId FindAlignmentByName(Transaction tr, Database db, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    continue;
                }
                foreach (ObjectId eid in btr)
                {
                    // Entities that fail to open or cast are skipped, so one bad object does not
                    // end the search.
                    try
                    {
                        var a = tr.GetObject(eid, OpenMode.ForRead) as Alignment;
                        if (a == null)
                        {
                            continue;
                        }
                        // The first alignment whose name matches, ignoring case, is returned,
                        // searching every block, not only model space.
                        if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return eid;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            return ObjectId.Null;
        }

        private static ObjectId FindLayoutProfile(Transaction tr, ObjectId alignId, string profileName)
        {
            // A null alignment gives ObjectId.Null, which Run reports as profile not found.
            var align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
            if (align == null)
            {
                return ObjectId.Null;
            }
            foreach (ObjectId pid in align.GetProfileIds())
            {
                try
                {
                    var p = tr.GetObject(pid, OpenMode.ForRead);
                    string tname = p?.GetType().Name ?? "";
                    // Layout profiles are picked out by type name: any name containing "Layout",
                    // or any "Profile" type that is not a surface profile.
                    bool layout = tname.Contains("Layout") || (!tname.Contains("Surface") && tname.Contains("Profile"));
                    if (layout)
                    {
                        var pr = p as Profile;
                        // The name match ignores case, and the first matching profile in
                        // GetProfileIds order is returned.
                        if (pr != null && string.Equals(pr.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        {
                            return pid;
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }
            return ObjectId.Null;
        }

        private static ObjectId FindSurfaceByName(Transaction tr, Database db, string name)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in bt)
            {
                var btr = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null)
                {
                    continue;
                }
                foreach (ObjectId eid in btr)
                {
                    try
                    {
                        // Any Surface kind can match by name, but both callers cast the result to
                        // TinSurface. A non-TIN surface with the requested name is therefore found
                        // here yet gives null there.
                        var s = tr.GetObject(eid, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                        if (s is not null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return eid;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the Id of layer "0", or of the first layer if there is none named "0", and
        /// ObjectId.Null when the table cannot be read or has no layers.
        /// </summary>
        private static ObjectId GetLayerZero(Transaction tr, Database db)
        {
            try
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Prefers layer "0"; otherwise the first layer in the table.
                if (lt.Has("0"))
                {
                    return lt["0"];
                }
                // The loop returns on its first pass; it only serves to take the first entry from
                // the table.
                foreach (ObjectId id in lt)
                {
                    return id;
                }
            }
            catch
            {
                // ignore
            }

            return ObjectId.Null;
        }

        /// <summary>从纵断面取标注集 Id（按名称反射查找属性或方法）。</summary>
        private static ObjectId GetProfileLabelSetFromProfile(Profile profile)
        {
            if (profile == null)
            {
                return ObjectId.Null;
            }
            var f = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            // Each property name is checked up the type chain. A value that is not a valid
            // ObjectId moves on to the next name.
            foreach (string pn in new[] { "LabelSetId", "ProfileLabelSetId", "LabelSetStyleId" })
            {
                try
                {
                    // Each name is looked up on the profile's type and then on its base types
                    // until a property is found.
                    for (var t = profile.GetType(); t != null; t = t.BaseType)
                    {
                        var p = t.GetProperty(pn, f);
                        if (p is not null)
                        {
                            object v = p.GetValue(profile);
                            if (v is not ObjectId labelId)
                            {
                                break;
                            }
                            if (!labelId.IsValid)
                            {
                                break;
                            }
                            return labelId;
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // If none of the properties gives a valid Id, parameterless methods with these names
            // that return ObjectId are tried, in the same way.
            foreach (string mn in new[] { "GetLabelSetId", "GetProfileLabelSetId" })
            {
                try
                {
                    for (var t = profile.GetType(); t != null; t = t.BaseType)
                    {
                        var m = t.GetMethod(mn, f, null, Type.EmptyTypes, null);
                        // Requiring an ObjectId return type skips methods of the same name that
                        // return something else.
                        if (m is not null && m.ReturnType == typeof(ObjectId))
                        {
                            object o = m.Invoke(profile, null);
                            if (o is not ObjectId lb)
                            {
                                break;
                            }
                            if (!lb.IsValid)
                            {
                                break;
                            }
                            return lb;
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return ObjectId.Null;
        }

        private static ObjectId GetProfileStyleId(Transaction tr, Database db)
        {
            try
            {
                // Returns a profile style Id from the drawing's Civil style collection, preferring
                // one whose name suggests a design profile. It returns ObjectId.Null when there
                // are no styles or the collection cannot be read.
                var doc = CivilDocument.GetCivilDocument(db);
                ObjectId first = ObjectId.Null;
                foreach (ObjectId id in doc.Styles.ProfileStyles)
                {
                    // The first style is remembered as the fallback before its name is tested, so
                    // a style whose name cannot be read can still be returned.
                    if (first == ObjectId.Null)
                    {
                        first = id;
                    }
                    try
                    {
                        var o = tr.GetObject(id, OpenMode.ForRead);
                        // The name is read through reflection, and any style without a readable
                        // string Name is treated as having an empty name, which matches nothing.
                        string name = (o?.GetType().GetProperty("Name")?.GetValue(o)) as string ?? "";
                        // The first style whose name contains Design, Layout, FG or Proposed is
                        // used; otherwise the first style found.
                        if (name.IndexOf("Design", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Layout", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("FG", StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Proposed", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return id;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // Reached when no style name matched; this is ObjectId.Null when the collection is
                // empty.
                return first;
            }
            catch
            {
                // ignore
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Same shape as the failure result in Run: ok=false, with the message in edits.
        /// </summary>
        private static string Fail(string msg)
        {
            // The anonymous type's property names become the JSON keys exactly as written, lower
            // case included.
            return JsonConvert.SerializeObject(new { ok = false, edits = new[] { msg } });
        }
    }
}
