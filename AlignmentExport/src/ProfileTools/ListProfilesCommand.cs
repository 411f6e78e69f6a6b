/*
 * Reports every alignment in model space as JSON, optionally limited to requested names, with each
 * of its profiles, a classification, elevations and grades at the alignment's start and end
 * stations, PVI points and per-entity geometry. Run drives the walk. For each profile it calls
 * IsSurfaceProfile and ScoreProfileName to classify it, GradeAtStation for the end grades and
 * DescribeEntity for each entity. GradeAtStation and DescribeEntity read grade, length and K
 * values through reflection via ReadDouble and CopyDouble, so a property missing on an entity type
 * just leaves that value out. Failures are contained at several levels: a failed value falls back
 * to 0 or is omitted, a failed profile becomes a warning, and only a failure outside the profile
 * loop turns the result into ok=false.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json;

namespace JalraRel.C3D.Automation.Commands
{
/// <summary>Profile traversal, read, and listing operations.</summary>
public static class ListProfilesCommand
{
    /// <summary>
    /// Every number in the output passes through this, so stations, elevations, grades and K values
    /// carry at most three decimals.
    /// </summary>
    private static double Round3(double value) => Math.Round(value, 3);

    /// <summary>
    /// Adds the weight of every keyword found as a substring of the lower-cased name, so matches
    /// stack. "Existing Ground" hits "existing ground" (-80), "existing" (-70) and "ground" (-30)
    /// for -180, while "FG Proposed" scores 80 + 70 = 150. Null or blank names score 0.
    /// </summary>
    public static Int32 ScoreProfileName(string name)
    {
        if (String.IsNullOrWhiteSpace(name)) return 0;
        String lower = name.ToLowerInvariant();
        Int32 score = 0;
        foreach ((String keyword, Int32 weight) in NameWeights)
        {
            if (lower.Contains(keyword)) score += weight;
        }
        return score;
    }

    /// <summary>
    /// Positive weights mark design-like names and negative ones existing-ground-like names. Run
    /// only uses the sign of the total, so the sizes matter only when keywords of both signs appear
    /// in one name.
    /// </summary>
    private static readonly (String, Int32)[] NameWeights = new[]
    {
        ("finished grade", 100), ("finished grading", 90), ("fg", 80),
        ("proposed", 70), ("design", 60), ("layout", 50),
        ("fgl", 80), ("fgrd", 80),
        ("existing ground", -80), ("existing", -70), ("eg", -60), ("xgnd", -90),
        ("ground", -30), ("surface", -40), ("natural", -50),
        ("topo", -40), ("survey", -35),
    };

    public static String Run(Transaction transaction, Database database, String[] alignmentNames)
    {
        String units = DrawingUnitsHelper.Label(DrawingUnitsHelper.GetUnitType(database));
        var items = new System.Collections.Generic.List<Object>();
        var warnings = new System.Collections.Generic.List<String>();

        try
        {
            using var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            using var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // A null or empty list means no filtering. Otherwise names match case-insensitively,
            // and duplicate names collapse in the set.
            Boolean filtered = alignmentNames != null && alignmentNames.Length > 0;
            System.Collections.Generic.HashSet<String> nameFilter = filtered
                ? new System.Collections.Generic.HashSet<String>(alignmentNames, StringComparer.OrdinalIgnoreCase)
                : null;

            foreach (ObjectId entityId in (System.Collections.IEnumerable)modelSpace)
            {
                // Filters on the runtime class name before opening the object, so only alignment
                // entities are fetched from the transaction.
                if (entityId.ObjectClass.Name != "AeccDbAlignment") continue;
                var alignment = transaction.GetObject(entityId, OpenMode.ForRead) as Alignment;
                if (alignment == null) continue;
                if (filtered && !nameFilter.Contains(alignment.Name)) continue;

                var profiles = new System.Collections.Generic.List<Object>();

                foreach (ObjectId profileId in alignment.GetProfileIds())
                {
                    // Any exception escaping one profile becomes a warning and that profile is
                    // left out, while the alignment and its other profiles are still reported.
                    try
                    {
                        var profile = transaction.GetObject(profileId, OpenMode.ForRead) as Profile;
                        if (profile == null) continue;

                        var isSurface = IsSurfaceProfile(profile);
                        var type = isSurface ? "existing_ground" : "layout";
                        var rank = ScoreProfileName(profile.Name);
                        // Surface profiles are existing_ground whatever their name. Otherwise the
                        // sign of the name score decides: 150 gives proposed, -180 gives
                        // likely_existing and 0 gives unknown.
                        var kind = isSurface ? "existing_ground" : rank > 0 ? "proposed" : rank < 0 ? "likely_existing" : "unknown";
                        // Stations come from the alignment, not the profile, so every profile of
                        // one alignment reports the same range and is evaluated at those ends.
                        var startStation = Round3(alignment.StartingStation);
                        var endStation = Round3(alignment.EndingStation);

                        // Each value is read in its own try, so one failing evaluation leaves only
                        // that value at 0 rather than dropping the profile.
                        Double startElevation = 0, endElevation = 0, startGrade = 0, endGrade = 0;
                        try { startElevation = Round3(profile.ElevationAt(alignment.StartingStation)); } catch { }
                        try { endElevation = Round3(profile.ElevationAt(alignment.EndingStation)); } catch { }
                        // The start grade prefers the entity that begins at the start station, and
                        // the end grade prefers the entity that ends at the end station.
                        try { startGrade = Round3(GradeAtStation(profile, alignment.StartingStation, true)); } catch { }
                        try { endGrade = Round3(GradeAtStation(profile, alignment.EndingStation, false)); } catch { }

                        var pvis = new System.Collections.Generic.List<Object>();
                        if (profile.PVIs != null)
                        {
                            foreach (ProfilePVI pvi in profile.PVIs)
                            {
                                pvis.Add(new { station = Round3(pvi.RawStation), elevation = Round3(pvi.Elevation) });
                            }
                        }

                        var entities = new System.Collections.Generic.List<Object>();
                        // If enumerating the entities fails, the failure is swallowed and the
                        // entities described before it are kept.
                        try
                        {
                            foreach (ProfileEntity ent in profile.Entities)
                            {
                                entities.Add(DescribeEntity(ent));
                            }
                        }
                        catch { }

                        profiles.Add(new { name = profile.Name, type = type, kind = kind, rank = rank, style = units, st = startStation, en = endStation, elev = startElevation, elevEnd = endElevation, elevSt = startGrade, elevEn = endGrade, pvitCnt = profile.PVIs?.Count ?? 0, pvis, entities });
                    }
                    catch (Exception ex)
                    {
                        warnings.Add(alignment.Name + ": profile read error — " + ex.Message);
                    }
                }

                // An alignment is listed even when it has no profiles or all of its profiles
                // failed.
                items.Add(new { name = alignment.Name, profiles = profiles });
            }

            return JsonConvert.SerializeObject(new
            {
                ok = true,
                drawingFingerprint = units,
                items = items,
                warnings = warnings.Count > 0 ? warnings.ToArray() : Array.Empty<String>()
            });
        }
        catch (Exception ex)
        {
            // Only failures outside the per-profile try reach here, such as opening the block
            // table, and any partial results are discarded.
            return JsonConvert.SerializeObject(new { ok = false, errors = new[] { ex.Message } });
        }
    }

    /// <summary>Evaluates the vertical grade in percent at a station.
    /// Where a station lies on the boundary between two entities:
    /// - forNextSegment=true: prefer the entity starting there
    /// - forNextSegment=false: prefer the entity ending there</summary>
    public static Double GradeAtStation(Profile profile, Double station, Boolean forNextSegment)
    {
        ProfileEntity best = null;
        // Starts above every possible priority, so the first covering entity is always taken.
        Double bestPriority = Double.MaxValue;

        foreach (ProfileEntity candidate in profile.Entities)
        {
            Double start = candidate.StartStation;
            Double end = candidate.EndStation;

            // Coverage allows 0.001 of slack beyond each end, while boundary detection uses 0.01.
            // A station 0.0005 past an entity's end is therefore covered and counts as at that
            // end.
            if (station < start - 0.001 || station > end + 0.001) continue;

            Boolean atStart = Math.Abs(station - start) < 0.01;
            Boolean atEnd = Math.Abs(station - end) < 0.01;

            // Priority order: preferred boundary match (0), strictly inside (1), other boundary match (2).
            Double priority = (forNextSegment && atStart) ? 0
                : (!forNextSegment && atEnd) ? 0
                : (!atStart && !atEnd) ? 1
                : 2;

            // Entities 0–100 and 100–200 at station 100 with forNextSegment true give the second
            // entity priority 0 and the first priority 2, so the second wins; with false the first
            // wins. The strict < keeps the earlier entity when priorities tie.
            if (priority < bestPriority)
            {
                best = candidate;
                bestPriority = priority;
            }
        }

        // Callers get NaN when no entity covers the station.
        if (best == null) return Double.NaN;

        Type entityType = best.GetType();

        // Use start and end grade properties via reflection
        Double? startGrade = ReadDouble(best, entityType, "StartGrade");
        Double? endGrade = ReadDouble(best, entityType, "EndGrade");

        if (startGrade.HasValue && endGrade.HasValue)
        {
            // Interpolate between start and end grades
            Double length = best.EndStation - best.StartStation;
            // A near-zero-length entity has no usable position along it, so its start grade is
            // returned.
            if (length < 0.001) return startGrade.Value * 100;
            // Grades are treated as fractions and scaled to percent, and clamping keeps
            // slack-covered stations from extrapolating. Grades 0.02 to -0.01 over 100–200 at
            // station 150 give fraction 0.5 and (0.02 - 0.015) * 100 = 0.5%.
            Double fraction = Math.Min(1.0, Math.Max(0.0, (station - best.StartStation) / length));
            return (startGrade.Value + (endGrade.Value - startGrade.Value) * fraction) * 100;
        }
        else
        {
            // Check for single grade property
            Double? grade = ReadDouble(best, entityType, "Grade");
            if (grade.HasValue) return grade.Value * 100;

            // Default to start-to-end segment grade derived from elevations
            Double span = best.EndStation - best.StartStation;
            // Falls back to the chord grade from the end elevations; a span of 0.001 or less gives
            // NaN.
            return span > 0.001 ? (best.EndElevation - best.StartElevation) / span * 100 : Double.NaN;
        }
    }

    /// <summary>
    /// Looks up public or non-public instance properties and returns a value only when it is a
    /// boxed Double. A missing property, another type or any exception gives null.
    /// </summary>
    private static Double? ReadDouble(Object target, Type type, String propertyName)
    {
        try
        {
            var property = type.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (property == null) return null;
            Object value = property.GetValue(target);
            if (value is Double number) return number;
        }
        catch { }
        return null;
    }

    /// <summary>Normalized extraction of a profile entity's stations, elevations and curve parameters.</summary>
    private static Object DescribeEntity(ProfileEntity entity)
    {
        // The entity type name, start and end stations and elevations are always emitted; the
        // other keys appear only when their data exists.
        var type = entity.GetType().Name;
        var data = new System.Collections.Generic.Dictionary<String, Object>
        {
            ["entityType"] = type,
            ["startStation"] = Round3(entity.StartStation),
            ["endStation"] = Round3(entity.EndStation),
            ["startElev"] = Round3(entity.StartElevation),
            ["endElev"] = Round3(entity.EndElevation)
        };

        Double span = entity.EndStation - entity.StartStation;
        // gradePct is the chord grade in percent and is left out for entities spanning 0.001 or
        // less.
        if (span > 0.001)
        {
            data["gradePct"] = Round3((entity.EndElevation - entity.StartElevation) / span * 100);
        }

        Type entityType = entity.GetType();

        // Extract curve parameters (K-values and crest/sag evaluation)
        CopyDouble(data, entity, entityType, "Length", "length");
        CopyDouble(data, entity, entityType, "Radius", "radius");
        CopyDouble(data, entity, entityType, "StartGrade", "startGradePct");
        CopyDouble(data, entity, entityType, "EndGrade", "endGradePct");
        CopyDouble(data, entity, entityType, "KValue", "kValue");

        // isCrest is true when the grade falls along the entity, such as 0.02 to -0.01. The grades
        // used are the copies already rounded into the dictionary.
        if (data.ContainsKey("startGradePct") && data.ContainsKey("endGradePct"))
        {
            Double startGrade = (Double)data["startGradePct"];
            Double endGrade = (Double)data["endGradePct"];
            data["isCrest"] = endGrade < startGrade;

            // A K value read from the entity takes precedence. Otherwise, with length 200 and
            // grades 0.02 and -0.02, the change of 0.04 gives K = 200 / 4 = 50.
            if (!data.ContainsKey("kValue") && data.ContainsKey("length"))
            {
                Double gradeChange = Math.Abs(endGrade - startGrade);
                // K is computed as length divided by the grade change in percent, the properties
                // returning fractions. A zero grade change gives a K of 0 instead of infinity.
                data["kValue"] = gradeChange > 0.0001
                    ? Round3((Double)data["length"] / (gradeChange * 100))
                    : 0.0;
            }
        }

        return data;
    }

    /// <summary>
    /// Unlike ReadDouble, this sees only public properties. A Double value is stored rounded under
    /// the output key, and anything else leaves the dictionary unchanged.
    /// </summary>
    private static void CopyDouble(System.Collections.Generic.Dictionary<String, Object> data, Object target, Type type, String propertyName, String key)
    {
        try
        {
            var property = type.GetProperty(propertyName);
            if (property == null) return;
            Object value = property.GetValue(target);
            if (value is Double number) data[key] = Round3(number);
        }
        catch { }
    }

    /// <summary>
    /// Classifies a profile by whether the text of its ProfileType property contains "Surface",
    /// ignoring case. A missing property, a null value or an exception gives false.
    /// </summary>
    public static Boolean IsSurfaceProfile(Profile profile)
    {
        try
        {
            var property = profile.GetType().GetProperty("ProfileType");
            if (property == null) return false;
            Object value = property.GetValue(profile);
            return value != null && value.ToString().IndexOf("Surface", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }
}
}
