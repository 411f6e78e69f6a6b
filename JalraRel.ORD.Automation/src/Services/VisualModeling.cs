/*
 * Catalogs the geometric models reachable from an OpenRoads connection and resolves names for
 * alignments, terrains and corridor baselines across them. GetAllScopes builds one
 * GeometricModelScope per distinct file-and-model key, with the active model first. Describe marks
 * a scope as a reference from attachment data or from a file name that differs from the active
 * one. The naming helpers build a display name from name, feature path leaf and description, and
 * produce 'Name@File' qualified names that ParseQualifiedName splits again. InferCorridorBaseline
 * scores each final alignment in the session's scopes against a corridor's name, feature, file and
 * length, and keeps the best match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;
using Bentley.CifNET.SDK.Edit;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.TerrainModelNET;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Stateless helpers; every member is static and works only from its arguments.
    /// </summary>
    internal static class GeometricModelCatalog
    {
        /// <summary>
        /// Returns the active model first, then the other models in enumeration order, skipping
        /// duplicate file-and-model keys. A null connection throws, but a failure getting the
        /// active model just leaves it out.
        /// </summary>
        public static IReadOnlyList<GeometricModelScope> GetAllScopes(ConsensusConnection connection)
        {
            if (connection == null)
            {
                throw new InvalidOperationException("No active OpenRoads connection.");
            }

            GeometricModel active = null;
            // An exception here leaves active null, so the list comes from GetAllGeometricModels
            // alone and no scope is marked active.
            try
            {
                active = connection.GetActiveGeometricModel();
            }
            catch
            {
            }

            var scopes = new List<GeometricModelScope>();
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (active != null)
            {
                string activeKey = BuildScopeKey(active);
                // Registering the active key first makes the later loop skip that model when
                // GetAllGeometricModels also returns it, so it appears once and keeps IsActive
                // true.
                seenKeys.Add(activeKey);
                scopes.Add(Describe(active, isActive: true));
            }

            foreach (GeometricModel gm in connection.GetAllGeometricModels())
            {
                // A null model, a duplicate key or an exception while describing one model skips
                // only that model.
                try
                {
                    if (gm == null)
                    {
                        continue;
                    }

                    string key = BuildScopeKey(gm);
                    if (!seenKeys.Add(key))
                    {
                        continue;
                    }

                    scopes.Add(Describe(gm, isActive: false));
                }
                catch
                {
                }
            }

            return scopes;
        }

        private static bool IsPlanArtifactName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            // Matches 'Plan', optionally followed by a hyphen and digits, after trimming and
            // ignoring case. 'Plan', 'plan-2', 'PLAN7' and 'Plan-' match; 'Plan A' and 'Planner'
            // do not.
            return Regex.IsMatch(name.Trim(), @"^Plan-?\d*$", RegexOptions.IgnoreCase);
        }

        public static bool IsDesignAlignment(Alignment al)
        {
            // Only final elements qualify. One with a feature name is accepted outright; otherwise
            // it needs a non-blank name that is not a plan-style name.
            if (al == null || !al.IsFinalElement)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(al.FeatureName))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(al.Name) && !IsPlanArtifactName(al.Name);
        }

        /// <summary>
        /// Splits "Name@Reference.dgn" into base name + optional GM hint.
        /// Plain names return hint = null.
        /// </summary>
        public static (string baseName, string gmHint) ParseQualifiedName(string input)
        {
            // Blank input gives an empty base name and no hint.
            if (string.IsNullOrWhiteSpace(input))
            {
                return ("", null);
            }

            int at = input.LastIndexOf('@');
            if (at <= 0 || at >= input.Length - 1)
            {
                return (input.Trim(), null);
            }

            return (input.Substring(0, at).Trim(), input.Substring(at + 1).Trim());
        }

        public static string BuildQualifiedName(string displayName, GeometricModelScope scope)
        {
            // Only reference scopes get a suffix. Names in the active file stay bare, so
            // ParseQualifiedName returns no hint for them.
            if (scope == null || !scope.IsReference)
            {
                return displayName;
            }

            string gmRef = !string.IsNullOrWhiteSpace(scope.FileBaseName)
                ? scope.FileBaseName
                : (!string.IsNullOrWhiteSpace(scope.ModelName) ? scope.ModelName : "reference");
            return displayName + "@" + gmRef;
        }

        public static string ResolveAlignmentDisplayName(Alignment alignment, int index, GeometricModelScope scope)
        {
            string name = alignment?.Name?.Trim() ?? "";
            string featureName = alignment?.FeatureName?.Trim() ?? "";
            string desc = alignment?.FeatureDescription?.Trim() ?? "";
            string featureLeaf = "";
            if (!string.IsNullOrWhiteSpace(featureName))
            {
                // The leaf is the text after the last backslash or slash, so 'Alignment\Baseline'
                // gives 'Baseline'. A feature name ending in a separator, or with none, is kept
                // whole.
                int slash = Math.Max(featureName.LastIndexOf('\\'), featureName.LastIndexOf('/'));
                featureLeaf = slash >= 0 && slash < featureName.Length - 1
                    ? featureName.Substring(slash + 1)
                    : featureName;
            }

            // Priority is raw name, then feature leaf, then description, then a generated name;
            // blank values count as missing.
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            if (!string.IsNullOrWhiteSpace(featureLeaf))
            {
                return featureLeaf;
            }

            if (!string.IsNullOrWhiteSpace(desc))
            {
                return desc;
            }

            // Reference scopes get the 'Ref alignment' prefix and others get 'Alignment'; the
            // generated name shows the index plus one.
            string prefix = scope != null && scope.IsReference ? "Ref alignment" : "Alignment";
            return BuildGeometryFallbackName(prefix, index, alignment?.LinearGeometry);
        }

        /// <summary>
        /// Uses the same leaf rule as the display name, without the other fallbacks; an alignment
        /// with no feature name gives an empty string.
        /// </summary>
        public static string GetFeatureDefinitionLeaf(Alignment alignment)
        {
            string featureName = alignment?.FeatureName?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(featureName))
            {
                return "";
            }

            int slash = Math.Max(featureName.LastIndexOf('\\'), featureName.LastIndexOf('/'));
            return slash >= 0 && slash < featureName.Length - 1
                ? featureName.Substring(slash + 1)
                : featureName;
        }

        /// <summary>
        /// Takes the first non-blank of name, feature name and description, trimmed. Otherwise it
        /// returns 'Terrain #n' or 'Ref terrain #n' with n one more than index, so index 0 gives
        /// 'Terrain #1'.
        /// </summary>
        public static string ResolveTerrainDisplayName(TerrainSurface terrain, int index, GeometricModelScope scope)
        {
            string[] candidates =
            {
                terrain?.Name,
                terrain?.FeatureName,
                terrain?.FeatureDescription
            };
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate.Trim();
                }
            }

            string prefix = scope != null && scope.IsReference ? "Ref terrain" : "Terrain";
            return prefix + " #" + (index + 1);
        }

        /// <summary>
        /// With geometry and a start point, the name includes length and start X,Y rounded to whole
        /// numbers in invariant culture. Index 2, length 250.4 and start (1000.2, 1999.6) give
        /// 'Alignment #3 (250m @ 1000,2000)'. No geometry, no start point or an exception while
        /// reading them gives just 'Alignment #3'.
        /// </summary>
        private static string BuildGeometryFallbackName(string prefix, int index, Bentley.CifNET.LinearGeometry.LinearElement geometry)
        {
            try
            {
                if (geometry != null)
                {
                    double len = geometry.Length;
                    DPoint3d? sp = geometry.StartPoint?.Coordinates;
                    if (sp.HasValue)
                    {
                        return string.Format(
                            CultureInfo.InvariantCulture,
                            "{0} #{1} ({2:0}m @ {3:0},{4:0})",
                            prefix,
                            index + 1,
                            len,
                            sp.Value.X,
                            sp.Value.Y);
                    }
                }
            }
            catch
            {
                // fall through
            }

            return prefix + " #" + (index + 1);
        }

        /// <summary>
        /// Looks for a case-insensitive exact match against each non-blank candidate. Candidates
        /// are trimmed but the requested name is compared as given, and a blank request never
        /// matches.
        /// </summary>
        public static bool NameMatches(string requested, IEnumerable<string> candidates)
        {
            if (string.IsNullOrWhiteSpace(requested))
            {
                return false;
            }

            foreach (string candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                if (string.Equals(candidate.Trim(), requested, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazily yields, in order: the trimmed name, the full feature name, the feature leaf and
        /// the description. The leaf is yielded only when the feature name has a separator that is
        /// not its last character. Blanks are skipped, and the same text can appear twice when
        /// fields coincide.
        /// </summary>
        public static IEnumerable<string> AlignmentNameCandidates(Alignment alignment)
        {
            if (!string.IsNullOrWhiteSpace(alignment?.Name))
            {
                yield return alignment.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(alignment?.FeatureName))
            {
                yield return alignment.FeatureName.Trim();
                int slash = alignment.FeatureName.LastIndexOf('\\');
                int posix = alignment.FeatureName.LastIndexOf('/');
                int cut = Math.Max(slash, posix);
                if (cut >= 0 && cut < alignment.FeatureName.Length - 1)
                {
                    yield return alignment.FeatureName.Substring(cut + 1).Trim();
                }
            }

            if (!string.IsNullOrWhiteSpace(alignment?.FeatureDescription))
            {
                yield return alignment.FeatureDescription.Trim();
            }
        }

        /// <summary>
        /// Terrains have no leaf step: name, feature name and description, each trimmed and only
        /// when not blank.
        /// </summary>
        public static IEnumerable<string> TerrainNameCandidates(TerrainSurface terrain)
        {
            if (!string.IsNullOrWhiteSpace(terrain?.Name))
            {
                yield return terrain.Name.Trim();
            }

            if (!string.IsNullOrWhiteSpace(terrain?.FeatureName))
            {
                yield return terrain.FeatureName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(terrain?.FeatureDescription))
            {
                yield return terrain.FeatureDescription.Trim();
            }
        }

        /// <summary>
        /// A null alignment gives an unlinked reference. Otherwise the scopes are searched for this
        /// exact instance so its file, model and reference flag can be reported.
        /// </summary>
        public static AlignmentReference ResolveAlignmentReference(Alignment alignment, OrdSession session)
        {
            if (alignment == null)
            {
                return new AlignmentReference { IsLinked = false };
            }

            if (session != null)
            {
                foreach (GeometricModelScope scope in session.GetAllGeometricModelScopes(true))
                {
                    // designIndex counts every alignment before the match, final or not, so it is
                    // the position in the model's list that feeds the generated display name.
                    int designIndex = 0;
                    foreach (Alignment row in scope.Model.Alignments)
                    {
                        if (!row.IsFinalElement)
                        {
                            designIndex++;
                            continue;
                        }

                        // Object identity, not name, decides the match, so same-named alignments
                        // in different files are kept apart.
                        if (!ReferenceEquals(row, alignment))
                        {
                            designIndex++;
                            continue;
                        }

                        string display = ResolveAlignmentDisplayName(row, designIndex, scope);
                        return new AlignmentReference
                        {
                            IsLinked = true,
                            RawName = row.Name ?? "",
                            FeatureName = row.FeatureName ?? "",
                            DisplayName = display,
                            QualifiedName = BuildQualifiedName(display, scope),
                            SourceFile = scope.FileName,
                            SourceModel = scope.ModelName,
                            IsReferenced = scope.IsReference,
                            HasLinearGeometry = row.LinearGeometry != null
                        };
                    }
                }
            }

            // When no scope holds the instance or no session is given, the alignment is still
            // reported as linked. It is named with index 0 and no scope, so no source file, no
            // model and no '@' suffix is filled in.
            string fallbackDisplay = ResolveAlignmentDisplayName(alignment, 0, null);
            return new AlignmentReference
            {
                IsLinked = true,
                RawName = alignment.Name ?? "",
                FeatureName = alignment.FeatureName ?? "",
                DisplayName = fallbackDisplay,
                QualifiedName = fallbackDisplay,
                HasLinearGeometry = alignment.LinearGeometry != null
            };
        }

        /// <summary>
        /// Resolve the host baseline from corridor name / feature + linear length.
        /// </summary>
        public static AlignmentReference InferCorridorBaseline(
            Corridor corridor,
            OrdSession session,
            string corridorSourceFile = null)
        {
            // If either argument is null, an unlinked reference is returned without searching.
            if (corridor == null || session == null)
            {
                return new AlignmentReference { IsLinked = false };
            }

            string corridorName = corridor.Name ?? "";
            string corridorFeature = corridor.FeatureName ?? "";
            string stem = corridorName;
            const string suffix = "_Corridor";
            // The stem drops a trailing '_Corridor', ignoring case, so 'Main_Corridor' gives
            // 'Main'.
            if (stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                stem = stem.Substring(0, stem.Length - suffix.Length);
            }

            double endStation = 0;
            try
            {
                // If the end station can't be read, it stays 0, which turns off both length checks
                // below.
                endStation = SafeCorridor.GetEndStation(corridor);
            }
            catch
            {
                // ignore
            }

            AlignmentReference best = null;
            int bestScore = 0;

            foreach (GeometricModelScope scope in session.GetAllGeometricModelScopes(true))
            {
                int designIndex = 0;
                foreach (Alignment al in scope.Model.Alignments)
                {
                    if (!al.IsFinalElement)
                    {
                        designIndex++;
                        continue;
                    }

                    double len = 0;
                    try
                    {
                        len = al.LinearGeometry?.Length ?? 0;
                    }
                    catch
                    {
                        // ignore
                    }

                    // With a known end station, alignments shorter than half of it are skipped.
                    // For end station 1000, a 400-long alignment is skipped, a 600-long one is
                    // scored, and one 1000 or longer gets 15 extra points.
                    if (endStation > 0 && len < endStation * 0.5)
                    {
                        designIndex++;
                        continue;
                    }

                    string display = ResolveAlignmentDisplayName(al, designIndex, scope);
                    int score = ScoreAlignmentMatch(
                        corridorName,
                        stem,
                        corridorFeature,
                        display,
                        al.Name,
                        al.FeatureName,
                        scope.FileName,
                        corridorSourceFile);
                    if (endStation > 0 && len >= endStation)
                    {
                        score += 15;
                    }

                    // Strict greater-than keeps the earlier alignment on a tie, and a score of 0
                    // never wins, so with no match the result is an unlinked reference.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        // The result is marked inferred rather than linked, and keeps the
                        // alignment object and its score for the caller.
                        best = new AlignmentReference
                        {
                            IsLinked = false,
                            IsInferred = true,
                            RawName = al.Name ?? "",
                            FeatureName = al.FeatureName ?? "",
                            DisplayName = display,
                            QualifiedName = BuildQualifiedName(display, scope),
                            SourceFile = scope.FileName,
                            SourceModel = scope.ModelName,
                            IsReferenced = scope.IsReference,
                            HasLinearGeometry = al.LinearGeometry != null,
                            InferenceScore = score,
                            Alignment = al
                        };
                    }

                    designIndex++;
                }
            }

            return best ?? new AlignmentReference { IsLinked = false };
        }

        /// <summary>
        /// Adds fixed weights: 100 when the stem equals the display or raw name, and 80 when the
        /// corridor feature equals the display name or alignment feature. It adds 40 when the
        /// corridor name contains the display name or the display name contains the stem, and 20
        /// when both files are given and equal. All comparisons ignore case. 'Main_Corridor'
        /// against alignment 'Main' in the same file scores 100 + 40 + 20 = 160.
        /// </summary>
        private static int ScoreAlignmentMatch(
            string corridorName,
            string corridorStem,
            string corridorFeature,
            string displayName,
            string alignmentName,
            string alignmentFeature,
            string alignmentFile,
            string corridorFile)
        {
            int score = 0;
            if (string.Equals(corridorStem, displayName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(corridorStem, alignmentName, StringComparison.OrdinalIgnoreCase))
            {
                score += 100;
            }

            if (!string.IsNullOrWhiteSpace(corridorFeature))
            {
                if (string.Equals(corridorFeature, displayName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(corridorFeature, alignmentFeature, StringComparison.OrdinalIgnoreCase))
                {
                    score += 80;
                }
            }

            if (!string.IsNullOrWhiteSpace(corridorName)
                && (corridorName.IndexOf(displayName, StringComparison.OrdinalIgnoreCase) >= 0
                    || displayName.IndexOf(corridorStem, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                score += 40;
            }

            if (!string.IsNullOrWhiteSpace(corridorFile)
                && !string.IsNullOrWhiteSpace(alignmentFile)
                && string.Equals(corridorFile, alignmentFile, StringComparison.OrdinalIgnoreCase))
            {
                score += 20;
            }

            return score;
        }

        /// <summary>
        /// The key is the upper-cased file path, '|' and the model name. A model with no DgnModel,
        /// or one that throws, falls back to a key built from its hash code.
        /// </summary>
        private static string BuildScopeKey(GeometricModel gm)
        {
            try
            {
                var dm = gm.DgnModel;
                if (dm == null)
                {
                    return "hash:" + gm.GetHashCode();
                }

                string file = dm.GetDgnFile()?.GetFileName() ?? "";
                return file.ToUpperInvariant() + "|" + dm.ModelName;
            }
            catch
            {
                return "hash:" + gm.GetHashCode();
            }
        }

        /// <summary>
        /// Starts from empty names and not-reference, then fills in what the DgnModel provides.
        /// Each lookup has its own try block, so a failure keeps the values set so far.
        /// </summary>
        private static GeometricModelScope Describe(GeometricModel gm, bool isActive)
        {
            string modelName = "";
            string fileName = "";
            bool isReference = false;
            string attachDesc = null;

            try
            {
                var dm = gm.DgnModel;
                if (dm != null)
                {
                    modelName = dm.ModelName ?? "";
                    try
                    {
                        fileName = dm.GetDgnFile()?.GetFileName() ?? "";
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        // For an attachment, the attachment's file and model names replace the
                        // host model's when they are not blank, and its description is kept for
                        // hint matching.
                        if (dm.IsDgnAttachment)
                        {
                            isReference = true;
                            var attachment = dm.AsDgnAttachment();
                            if (attachment != null)
                            {
                                attachDesc = attachment.AttachDescription ?? "";
                                if (!string.IsNullOrWhiteSpace(attachment.AttachFileName))
                                {
                                    fileName = attachment.AttachFileName;
                                }

                                if (!string.IsNullOrWhiteSpace(attachment.AttachModelName))
                                {
                                    modelName = attachment.AttachModelName;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // some models are not attachments
                    }
                }
            }
            catch
            {
                // keep defaults
            }

            // A model that is neither an attachment nor active, and whose file differs from the
            // active model's file, is also treated as a reference. The active scope is never
            // flagged by this check.
            if (!isReference && !isActive && !string.IsNullOrWhiteSpace(fileName))
            {
                try
                {
                    var connection = gm.Connection;
                    string activeFile = connection?.GetActiveGeometricModel()?.DgnModel?.GetDgnFile()?.GetFileName();
                    if (!string.IsNullOrWhiteSpace(activeFile)
                        && !string.Equals(activeFile, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        isReference = true;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            return new GeometricModelScope(gm, modelName, fileName, isReference, attachDesc, isActive);
        }
    }

    internal sealed class GeometricModelScope
    {
        public GeometricModelScope(
            GeometricModel model,
            string modelName,
            string fileName,
            bool isReference,
            string attachmentDescription,
            bool isActive)
        {
            // Nulls become empty strings so callers can compare fields without null checks.
            Model = model;
            ModelName = modelName ?? "";
            FileName = fileName ?? "";
            // Only the file name part is kept, so a path ending in Roads.dgn gives 'Roads.dgn';
            // BuildQualifiedName prefers this as its suffix.
            FileBaseName = string.IsNullOrWhiteSpace(fileName)
                ? ""
                : System.IO.Path.GetFileName(fileName);
            IsReference = isReference;
            AttachmentDescription = attachmentDescription ?? "";
            IsActive = isActive;
        }

        public GeometricModel Model { get; }
        public string ModelName { get; }
        public string FileName { get; }
        public string FileBaseName { get; }
        public bool IsReference { get; }
        public string AttachmentDescription { get; }
        public bool IsActive { get; }

        /// <summary>
        /// A blank hint matches every scope. Otherwise the hint must occur, ignoring case, in the
        /// model name, full path, base file name or attachment description, so an '@' hint from
        /// ParseQualifiedName can be a partial file name.
        /// </summary>
        public bool MatchesReferenceHint(string hint)
        {
            if (string.IsNullOrWhiteSpace(hint))
            {
                return true;
            }

            return ContainsHint(ModelName, hint)
                || ContainsHint(FileName, hint)
                || ContainsHint(FileBaseName, hint)
                || ContainsHint(AttachmentDescription, hint);
        }

        private static bool ContainsHint(string value, string hint)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
