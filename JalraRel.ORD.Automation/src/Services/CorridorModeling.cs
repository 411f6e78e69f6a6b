/*
 * Exposes corridor and template work in the civil geometry SDK as methods that return anonymous
 * result objects carrying a success flag. Read methods walk the geometric model scopes, the
 * template libraries and each corridor's template drops through shared helper classes. Write
 * methods look up their corridor, alignment or template first, then make every model change inside
 * a delegate passed to the session's RunTransient. Many SDK reads sit inside try/catch, so a
 * failing scope, drop or property weakens the result rather than aborting it. Region indexes are
 * positions in a corridor's TemplateDrops enumeration, and the list, remove and frequency methods
 * share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bentley.CifNET.GeometryModel.SDK;
using Bentley.CifNET.SDK;
using Bentley.CifNET.SDK.Edit;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Each instance holds one session and two query helpers. Every public method resolves names
    /// through them, so no other state carries over between calls.
    /// </summary>
    internal sealed class CorridorModeling
    {
        /// <summary>
        /// Shared by every method: it enumerates model scopes, feeds template library discovery and
        /// runs the edit delegates.
        /// </summary>
        private readonly OrdSession _session = new OrdSession();
        /// <summary>
        /// Resolves alignment names for corridor creation, point controls, baseline changes and
        /// prerequisite checks.
        /// </summary>
        private readonly AlignmentQuery _alignments = new AlignmentQuery();
        /// <summary>
        /// Resolves corridors by name, finds their scope and infers their baseline alignment
        /// reference.
        /// </summary>
        private readonly CorridorQuery _corridorQuery = new CorridorQuery();

        /// <summary>
        /// List ORD template libraries (same source files ORD loads for Civil &gt; Corridor &gt; Templates &gt; More Template Libraries).
        /// </summary>
        public object ListTemplateLibraries(bool includeReferenced = true)
        {
            // Discovery is delegated to the catalog. Passing includeReferenced as false leaves out
            // libraries that come only from referenced files.
            List<TemplateLibraryDescriptor> libraries = TemplateLibraryCatalog.DiscoverLibraries(_session, includeReferenced);
            // Each descriptor is flattened into a plain object, so callers see only these six
            // fields and no SDK types.
            var items = libraries.Select(l => (object)new
            {
                path = l.Path,
                fileName = l.FileName,
                source = l.Source,
                isDefault = l.IsDefault,
                isReferenced = l.IsReferenced,
                sourceFile = l.SourceFile,
            }).ToList();

            return new
            {
                success = true,
                includeReferenced,
                libraries = items,
                count = items.Count,
                note =
                    "Libraries are discovered from ORD defaults, project/reference DGN folders, and corridor template drops. " +
                    "Use libraryPath or qualified template names from ord.list_templates.",
            };
        }

        /// <summary>
        /// List templates from an ITL library (same library picker as ORD template libraries).
        /// </summary>
        public object ListTemplates(
            string libraryPath,
            int maxResults = 200,
            bool includeReferencedLibraries = true,
            bool searchAllLibraries = false)
        {
            // A blank or null libraryPath forces a search of every library, whatever
            // searchAllLibraries says. maxResults is handed to the catalog, which caps the number
            // of entries.
            List<TemplateEntry> entries = TemplateLibraryCatalog.ListTemplates(
                _session,
                libraryPath,
                maxResults,
                includeReferencedLibraries,
                searchAllLibraries || string.IsNullOrWhiteSpace(libraryPath));

            // Every entry keeps its library path and source, so templates with the same name in
            // different libraries stay apart.
            var items = entries.Select(t => (object)new
            {
                name = t.Name,
                description = t.Description,
                displayName = t.DisplayName,
                qualifiedName = t.QualifiedName,
                categoryPath = t.CategoryPath,
                fullPath = t.FullPath,
                libraryPath = t.LibraryPath,
                libraryFileName = t.LibraryFileName,
                librarySource = t.LibrarySource,
            }).ToList();

            // Qualified names are deduplicated without regard to case. For example, "Lib\Ditch"
            // and "lib\ditch" from two entries give one name in templateNames, while both entries
            // stay in templates.
            List<string> userNames = entries.Select(t => t.QualifiedName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The searchAllLibraries field repeats the forced value computed above, so it reports
            // the search actually made, not only the argument.
            return new
            {
                success = true,
                libraryPath = libraryPath ?? "",
                includeReferencedLibraries,
                searchAllLibraries = searchAllLibraries || string.IsNullOrWhiteSpace(libraryPath),
                templateNames = userNames,
                templates = items,
                count = items.Count,
                truncated = items.Count >= maxResults,
                libraryCount = entries.Select(t => t.LibraryPath).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            };
        }

        /// <summary>
        /// List template points and components for a named template (used for corridor controls and targets).
        /// </summary>
        public object ListTemplateComponents(string templateName, string libraryPath)
        {
            // The library is resolved first and then used to load the definition, so the
            // definition and the reported libraryPath come from the same file.
            string resolvedLibrary = TemplateLibraryCatalog.FindLibraryPathForTemplate(
                _session,
                templateName,
                libraryPath,
                includeReferencedLibraries: true);
            TemplateDefinition template = TemplateLibraryCatalog.FindTemplateDefinition(
                _session,
                templateName,
                resolvedLibrary,
                includeReferencedLibraries: true);

            var points = new List<object>();
            // Each point is reported only by name, with a fixed kind tag, so callers can tell
            // points from components in a merged list.
            foreach (TemplatePoint tp in template.Points)
            {
                points.Add(new
                {
                    name = tp.Name,
                    kind = "point",
                });
            }

            var components = new List<object>();
            // The component type enum is converted to its name so the result carries no SDK enum
            // type.
            foreach (TemplateComponent tc in template.Components)
            {
                components.Add(new
                {
                    name = tc.ComponentName,
                    description = tc.Description,
                    type = tc.Type.ToString(),
                });
            }

            return new
            {
                success = true,
                templateName,
                displayName = TemplateLibraryCatalog.ResolveTemplateDisplayName(template, "", 0),
                libraryPath = resolvedLibrary,
                points,
                components,
            };
        }

        /// <summary>
        /// Lists feature definitions from every scope, reference files included. Names that contain
        /// "Corridor" are preferred, and every named definition is used only when none match.
        /// </summary>
        public object ListCorridorFeatureDefinitions()
        {
            var result = new List<object>();
            foreach (GeometricModelScope scope in _session.GetAllGeometricModelScopes(includeReferences: true))
            {
                // Definitions are not deduplicated, so a definition found in both the active file
                // and a reference appears once per scope.
                foreach (FeatureDefinition fd in scope.Model.FeatureDefinitions)
                {
                    // The null-conditional guards against null entries in the collection. Null or
                    // blank names are skipped in both passes.
                    string name = fd?.Name;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // The match is a case-insensitive substring test. For example, "Road_Corridor"
                    // and "corridor edge" pass while "Ditch" does not.
                    if (name.IndexOf("Corridor", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    result.Add(new
                    {
                        name,
                        description = fd.Description,
                        sourceFile = scope.FileName,
                        isReference = scope.IsReference,
                    });
                }
            }

            // This fallback runs only when the first pass found nothing. For example, a model
            // holding only "Ditch" and "Curb" returns both, so the list is never empty merely
            // because no name contains "Corridor".
            if (result.Count == 0)
            {
                foreach (GeometricModelScope scope in _session.GetAllGeometricModelScopes(includeReferences: true))
                {
                    foreach (FeatureDefinition fd in scope.Model.FeatureDefinitions)
                    {
                        string name = fd?.Name;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            continue;
                        }

                        result.Add(new
                        {
                            name,
                            description = fd.Description,
                            sourceFile = scope.FileName,
                            isReference = scope.IsReference,
                        });
                    }
                }
            }

            return new
            {
                success = true,
                featureDefinitions = result,
                count = result.Count,
            };
        }

        /// <summary>
        /// Lists corridors from every scope, references included, with the baseline alignment
        /// inferred for each one.
        /// </summary>
        public object ListCorridors()
        {
            var corridors = new List<object>();
            foreach (GeometricModelScope scope in _session.GetAllGeometricModelScopes(includeReferences: true))
            {
                // The try covers a whole scope. If reading a corridor throws, the corridors
                // already added from that scope stay in the list, and only the rest of that scope
                // is skipped.
                try
                {
                    foreach (Corridor c in scope.Model.Corridors)
                    {
                        // The scope file name is passed as a hint for resolving the baseline's
                        // qualified name.
                        AlignmentReference baseline = _corridorQuery.ResolveBaseline(c, scope.FileName);
                        corridors.Add(new
                        {
                            name = SafeCorridor.GetName(c),
                            alignment = baseline.QualifiedName,
                            startStation = SafeCorridor.GetStartStation(c),
                            endStation = SafeCorridor.GetEndStation(c),
                            sourceFile = scope.FileName,
                            isReference = scope.IsReference,
                        });
                    }
                }
                catch
                {
                    // Skip scopes where Corridor wrappers throw on this ORD build
                }
            }

            return new { success = true, corridors, count = corridors.Count };
        }

        /// <summary>Read corridor-level and template-drop end-condition targets (same SDK path ORD fills when you assign targets in the corridor editor).</summary>
        public object GetCorridorTargets(string corridorName, bool deepRead = false)
        {
            // References are searched too, so targets can be read from corridors in attached
            // files.
            Corridor corridor = _corridorQuery.FindByName(corridorName, includeReferences: true);
            // deepRead is passed to the reader unchanged. The reader decides the pipeline, which
            // is reported back as readMode and readPipeline.
            CorridorTargetReadResult result = CorridorSafeReader.ReadCorridorTargets(corridor, _session, deepRead);

            return new
            {
                success = true,
                corridorName = SafeCorridor.GetName(corridor),
                corridorTargets = result.CorridorLevelTargets,
                corridorXmlLength = result.CorridorXmlLength,
                corridorXmlAvailable = result.CorridorXmlAvailable,
                corridorXmlError = result.CorridorXmlError,
                templateDrops = result.TemplateDrops,
                dropCount = result.DropCount,
                hasEndConditionTargets = result.HasEndConditionTargets,
                readMode = result.ReadMode,
                readPipeline = result.ReadPipeline,
                note = result.Note,
                recommendation = result.Recommendation,
            };
        }

        /// <summary>
        /// Public wrapper: any exception from the core read becomes a success=false object with the
        /// message, so callers get a structured answer instead of an exception.
        /// </summary>
        public object GetCorridorInfo(
            string corridorName,
            bool includeClippingReferences = false,
            bool includeTargets = true,
            bool deepRead = false)
        {
            try
            {
                return GetCorridorInfoCore(corridorName, includeClippingReferences, includeTargets, deepRead);
            }
            catch (Exception ex)
            {
                return new
                {
                    success = false,
                    corridorName,
                    error = ex.Message,
                    message = "ORD could not read this corridor safely. Try ord.get_corridor_targets or ord.list_corridors.",
                };
            }
        }

        private object GetCorridorInfoCore(
            string corridorName,
            bool includeClippingReferences,
            bool includeTargets,
            bool deepRead = false)
        {
            // Lookup includes references. The scope may still be null, which is why the file name
            // is reached through null-conditionals.
            Corridor corridor = _corridorQuery.FindByName(corridorName, includeReferences: true);
            CorridorScope scope = _corridorQuery.FindScope(corridor, true);
            AlignmentReference baseline = _corridorQuery.ResolveBaseline(corridor, scope?.Scope?.FileName);

            // Targets are read when either flag is set, so deepRead alone triggers a full target
            // read even when includeTargets is false.
            CorridorTargetReadResult targetResult = (deepRead || includeTargets)
                ? CorridorSafeReader.ReadCorridorTargets(corridor, _session, deepRead)
                : null;
            // When no target read happened, the drops are read separately with targets turned off,
            // so templateDrops has a value in both branches and its Count can be used below.
            IReadOnlyList<object> templateDrops = targetResult?.TemplateDrops
                                                  ?? CorridorSafeReader.ReadTemplateDrops(corridor, _session, includeTargets: false);

            var clippingReferences = new List<object>();
            if (includeClippingReferences)
            {
                // The outer try covers enumerating ClippingReferences itself. The inner try covers
                // resolving each alignment, so one bad reference adds an error entry and the rest
                // are still listed.
                try
                {
                    foreach (Alignment alignment in corridor.ClippingReferences)
                    {
                        try
                        {
                            AlignmentReference resolved = GeometricModelCatalog.ResolveAlignmentReference(alignment, _session);
                            clippingReferences.Add(new
                            {
                                kind = "alignment",
                                qualifiedName = resolved.QualifiedName,
                                displayName = resolved.DisplayName,
                                rawName = resolved.RawName,
                            });
                        }
                        catch (Exception inner)
                        {
                            clippingReferences.Add(new { kind = "alignment", error = inner.Message });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error entry is appended instead of returning, so the rest of the corridor
                    // info is still returned.
                    clippingReferences.Add(new { error = "ClippingReferences skipped: " + ex.Message });
                }
            }

            return new
            {
                success = true,
                name = SafeCorridor.GetName(corridor),
                alignment = baseline.QualifiedName,
                alignmentDisplayName = baseline.DisplayName,
                alignmentRawName = baseline.RawName,
                alignmentInferred = baseline.IsInferred,
                alignmentResolved = baseline.IsResolved,
                alignmentSourceFile = baseline.SourceFile,
                alignmentIsReferenced = baseline.IsReferenced,
                baselineResolvedWithDrops = baseline.IsResolved && templateDrops.Count > 0,
                startStation = SafeCorridor.GetStartStation(corridor),
                endStation = SafeCorridor.GetEndStation(corridor),
                featureName = SafeCorridor.GetFeatureName(corridor),
                corridorTargets = targetResult?.CorridorLevelTargets,
                corridorXmlLength = targetResult?.CorridorXmlLength ?? 0,
                corridorXmlAvailable = targetResult?.CorridorXmlAvailable ?? false,
                templateDrops,
                readMode = targetResult?.ReadMode ?? (includeTargets ? "itl" : "metadata-only"),
                readPipeline = targetResult?.ReadPipeline,
                note = targetResult?.Note,
                recommendation = targetResult?.Recommendation,
                clippingReferences,
                clippingReferencesOmitted = !includeClippingReferences,
            };
        }

        /// <summary>
        /// Runs fn and returns fallback on any exception, so an SDK getter that throws yields a
        /// default instead of failing the caller.
        /// </summary>
        private static T Safe<T>(Func<T> fn, T fallback = default(T))
        {
            try
            {
                return fn();
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// The string form returns "" instead of null when fn throws.
        /// </summary>
        private static string Safe(Func<string> fn)
        {
            return Safe(fn, "");
        }

        /// <summary>
        /// Creates a corridor along a named alignment. The alignment must end up with an active
        /// profile before creation.
        /// </summary>
        public object CreateCorridor(string alignmentName, string corridorName, string profileName, string featureDefinition)
        {
            // Blank names default from the alignment. For example, alignment "ML01" gives corridor
            // "ML01_Corridor".
            if (string.IsNullOrWhiteSpace(corridorName))
            {
                corridorName = alignmentName + "_Corridor";
            }

            Corridor created = null;
            _session.RunTransient(edit =>
            {
                Alignment alignment = _alignments.FindByName(alignmentName);

                // profileName is used only when the alignment has no active profile. An existing
                // active profile is kept and profileName is ignored.
                if (alignment.ActiveProfile == null && !string.IsNullOrWhiteSpace(profileName))
                {
                    // The first profile whose name matches without regard to case becomes active.
                    // With no match, the check below throws.
                    foreach (Profile p in alignment.Profiles)
                    {
                        if (string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        {
                            alignment.SetActiveProfile(p);
                            break;
                        }
                    }
                }

                if (alignment.ActiveProfile == null)
                {
                    throw new InvalidOperationException(
                        "Alignment '" + alignmentName + "' has no active profile. Create FG profile first or pass profileName.");
                }

                // Thrown exceptions inside this delegate stop the remaining steps, so FeatureName
                // is set only on a corridor that was actually created.
                created = alignment.CreateCorridorByAlignment(corridorName);
                if (created == null)
                {
                    throw new InvalidOperationException("Failed to create corridor.");
                }

                if (!string.IsNullOrWhiteSpace(featureDefinition))
                {
                    created.FeatureName = featureDefinition;
                }
            });

            return new
            {
                success = true,
                corridor = created?.Name ?? corridorName,
                alignment = alignmentName,
                profile = profileName ?? "active",
                featureDefinition = featureDefinition ?? "",
            };
        }

        public object AddTemplateDrop(
            string corridorName,
            string templateName,
            string libraryPath,
            double? startStation,
            double? endStation,
            double interval,
            double minStartTransition,
            double minStopTransition,
            string description)
        {
            // The corridor and template are resolved before the edit, so lookup failures occur
            // before RunTransient is entered.
            Corridor corridor = _corridorQuery.FindByName(corridorName);
            string resolvedLibrary = TemplateLibraryCatalog.FindLibraryPathForTemplate(
                _session,
                templateName,
                libraryPath,
                includeReferencedLibraries: true);
            TemplateDefinition template = TemplateLibraryCatalog.FindTemplateDefinition(
                _session,
                templateName,
                resolvedLibrary,
                includeReferencedLibraries: true);

            TemplateDrop drop = null;
            _session.RunTransient(edit =>
            {
                // Missing stations default to the corridor's own range, so a drop with no stations
                // covers the whole corridor.
                double start = startStation ?? corridor.StartDistance;
                double end = endStation ?? corridor.EndDistance;
                // A blank description is replaced with the template's display name, so the drop
                // always carries some label.
                string dropDescription = string.IsNullOrWhiteSpace(description)
                    ? TemplateLibraryCatalog.ResolveTemplateDisplayName(template, "", 0)
                    : description;
                TemplateDropParameters parameters = new TemplateDropParameters(template, start, end)
                {
                    Interval = interval > 0 ? interval : 5.0,
                    MinStartTransition = minStartTransition,
                    MinStopTransition = minStopTransition,
                    Desription = dropDescription,
                };
                drop = corridor.AddTemplateDrop(parameters);
                if (drop == null)
                {
                    throw new InvalidOperationException("AddTemplateDrop returned null.");
                }
            });

            return new
            {
                success = true,
                corridor = corridorName,
                template = templateName,
                libraryPath = resolvedLibrary,
                startStation = startStation ?? corridor.StartDistance,
                endStation = endStation ?? corridor.EndDistance,
                interval = interval > 0 ? interval : 5.0,
                description = drop?.Description ?? description,
            };
        }

        /// <summary>Assign terrain/feature end-condition targets like ORD Template Editor → Targets dropdown (e.g. BestOverallTerrain).</summary>
        public object SetCorridorEndConditionTarget(
            string corridorName,
            string templateName,
            string libraryPath,
            string datumPointName,
            string targetName,
            string targetType,
            int priority,
            double verticalOffset)
        {
            // With no template name, the first drop that has a template supplies it. Its library
            // is used only when non-blank, and the caller's libraryPath is kept otherwise.
            if (string.IsNullOrWhiteSpace(templateName))
            {
                foreach (TemplateDrop d in _corridorQuery.FindByName(corridorName).TemplateDrops)
                {
                    if (d.Template != null)
                    {
                        // Uses the first non-blank of name, path, feature name and feature
                        // description, as described at ResolveCorridorTemplateDisplayName.
                        templateName = ResolveCorridorTemplateDisplayName(d.Template, 0);
                        if (string.IsNullOrWhiteSpace(d.Template.TemplateLibrary))
                        {
                            break;
                        }

                        libraryPath = d.Template.TemplateLibrary;
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(templateName))
            {
                throw new InvalidOperationException("templateName required (or corridor must have a template drop).");
            }

            string resolvedLibrary = TemplateLibraryCatalog.FindLibraryPathForTemplate(
                _session,
                templateName,
                libraryPath,
                includeReferencedLibraries: true);
            TemplateDefinition template = TemplateLibraryCatalog.FindTemplateDefinition(
                _session,
                templateName,
                resolvedLibrary,
                includeReferencedLibraries: true);

            // Parsed before the edit. Unknown or blank types fall back to Terrain rather than
            // failing.
            EndConditionTargetType ectType = ParseEndConditionTargetType(targetType);
            int applied = 0;

            _session.RunTransient(edit =>
            {
                // The target is written on components of the template definition from the library,
                // not on a per-drop copy.
                foreach (TemplateComponent component in template.Components)
                {
                    // With datumPointName set, only components whose ComponentName equals it,
                    // ignoring case, are changed. With it blank, every component is offered the
                    // target.
                    if (!string.IsNullOrWhiteSpace(datumPointName)
                        && !string.Equals(component.ComponentName, datumPointName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Only targetName, verticalOffset, priority and the parsed type come from the
                    // caller. The other numeric arguments are fixed at zero, the boolean is false
                    // and the datum type is HorizontalAndVertical.
                    EndConditionTarget target = EndConditionTarget.Create(
                        targetName,
                        0.0,
                        verticalOffset,
                        0,
                        0.0,
                        0.0,
                        0.0,
                        priority,
                        ectType,
                        false,
                        EndConditionDatumType.HorizontalAndVertical);
                    // The guard on target allows for Create returning null. ParentName is set only
                    // when a datum point name was given.
                    if (target != null && !string.IsNullOrWhiteSpace(datumPointName))
                    {
                        target.ParentName = datumPointName;
                    }

                    // Only components whose SetEndConditionTarget returns true are counted.
                    if (component.SetEndConditionTarget(target))
                    {
                        applied++;
                    }
                }

                // When no component accepted the target, the delegate throws, so a datum name that
                // matched nothing is reported as an error rather than as success with zero
                // applied.
                if (applied == 0)
                {
                    throw new InvalidOperationException(
                        "No template component accepted the target. Check datumPointName against ord.list_template_components.");
                }
            });

            return new
            {
                success = true,
                corridor = corridorName,
                template = templateName,
                libraryPath = resolvedLibrary,
                datumPoint = datumPointName,
                target = targetName,
                targetType,
                componentsApplied = applied,
            };
        }

        public object AddCorridorPointControl(
            string corridorName,
            string pointName,
            string alignmentName,
            string profileName,
            double? startStation,
            double? endStation,
            string mode)
        {
            Corridor corridor = _corridorQuery.FindByName(corridorName);
            Alignment alignment = _alignments.FindByName(alignmentName);
            // The active profile is the default. A profileName that matches nothing leaves it in
            // place instead of raising an error.
            Profile profile = alignment.ActiveProfile;
            if (!string.IsNullOrWhiteSpace(profileName))
            {
                foreach (Profile p in alignment.Profiles)
                {
                    if (string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                    {
                        profile = p;
                        break;
                    }
                }
            }

            // Parsed from the raw mode string. See ParsePointControlMode for the horizontal and
            // vertical aliases.
            PointControlMode pcMode = ParsePointControlMode(mode);
            // The null-profile check compares the raw mode text, not the parsed pcMode. Only
            // "horizontal" and "xy", ignoring case, are accepted without a profile.
            if (profile == null && !string.Equals(mode, "horizontal", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mode, "xy", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Profile not found on alignment '" + alignmentName + "'. Pass profileName, or use mode=\"horizontal\" for XY-only control.");
            }

            PointControl control = null;
            _session.RunTransient(edit =>
            {
                double start = startStation ?? corridor.StartDistance;
                double end = endStation ?? corridor.EndDistance;
                // Every control is created as ControlledByPointValue. Only the mode, range,
                // alignment and profile vary per call.
                PointControlParameter parameter = new PointControlParameter(
                    alignment,
                    profile,
                    start,
                    end,
                    pcMode,
                    PointControlType.ControlledByPointValue);
                // The point name is set on the parameter after construction and must name a
                // template point (see ListTemplateComponents).
                parameter.PointName = pointName;
                control = corridor.AddPointControl(parameter);
                if (control == null)
                {
                    throw new InvalidOperationException("AddPointControl failed.");
                }
            });

            return new
            {
                success = true,
                corridor = corridorName,
                pointName,
                alignment = alignmentName,
                profile = profile?.Name ?? "",
                mode = pcMode.ToString(),
                startStation = startStation ?? corridor.StartDistance,
                endStation = endStation ?? corridor.EndDistance,
            };
        }

        /// <summary>
        /// Re-point the corridor's vertical and/or horizontal baseline at a different alignment or profile,
        /// and switch the active profile on that alignment to the requested profile. Use this to flip
        /// the same corridor between Existing Ground (proposed) and FG (revised) without rebuilding
        /// templates or overrides. After this call, run ord.rebuild_corridor (or open ORD and press
        /// Civil &gt; Corridor Processing &gt; Process Corridor) to regenerate the surface mesh against
        /// the new profile.
        /// </summary>
        public object SetCorridorBaseline(string corridorName, string alignmentName, string profileName)
        {
            // At least one of the two is needed. An empty call would change nothing.
            if (string.IsNullOrWhiteSpace(alignmentName) && string.IsNullOrWhiteSpace(profileName))
            {
                throw new ArgumentException("At least one of alignmentName or profileName is required.");
            }

            Corridor corridor = _corridorQuery.FindByName(corridorName);

            string appliedAlignment = null;
            string appliedProfile = null;

            _session.RunTransient(edit =>
            {
                // Without an alignment name, the corridor's inferred baseline is used. With one,
                // that alignment is looked up directly.
                Alignment targetAlignment = string.IsNullOrWhiteSpace(alignmentName)
                    ? ResolveCorridorAlignment(corridor)
                    : _alignments.FindByName(alignmentName);

                if (targetAlignment == null)
                {
                    throw new InvalidOperationException(
                        "Cannot determine corridor's alignment. Pass alignmentName explicitly.");
                }

                appliedAlignment = targetAlignment.Name;

                // The only model write in this delegate is SetActiveProfile on the resolved
                // alignment. With no profileName, nothing is written and only the alignment name
                // is reported.
                if (!string.IsNullOrWhiteSpace(profileName))
                {
                    Profile found = null;
                    // Profile names are compared without regard to case. The first match wins.
                    foreach (Profile p in targetAlignment.Profiles)
                    {
                        if (string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase))
                        {
                            found = p;
                            break;
                        }
                    }

                    if (found == null)
                    {
                        throw new InvalidOperationException(
                            "Profile '" + profileName + "' not found on alignment '" + targetAlignment.Name + "'. Use ord.list_profiles to see available profiles.");
                    }

                    targetAlignment.SetActiveProfile(found);
                    appliedProfile = found.Name;
                }
            });

            return new
            {
                success = true,
                corridor = corridorName,
                alignment = appliedAlignment,
                profile = appliedProfile,
                note = appliedProfile != null
                    ? "Active profile on '" + appliedAlignment + "' set to '" + appliedProfile + "'. Corridor will reprocess on next ORD regeneration (F5 or Rebuild)."
                    : "Alignment resolved. Pass profileName to change vertical baseline.",
            };
        }

        /// <summary>
        /// Resolve the alignment a corridor is anchored to via its AlignmentReference.
        /// </summary>
        private Alignment ResolveCorridorAlignment(Corridor corridor)
        {
            // A null file hint is passed because no scope is known here.
            AlignmentReference baseline = _corridorQuery.ResolveBaseline(corridor, null);
            // Tries the qualified name first. Any exception from that lookup is swallowed, so the
            // raw name is tried next.
            if (baseline != null && !string.IsNullOrWhiteSpace(baseline.QualifiedName))
            {
                try
                {
                    return _alignments.FindByName(baseline.QualifiedName);
                }
                catch
                {
                    // Fall through to raw name
                }
            }

            if (baseline != null && !string.IsNullOrWhiteSpace(baseline.RawName))
            {
                try
                {
                    return _alignments.FindByName(baseline.RawName);
                }
                catch
                {
                    // Fall through
                }
            }

            // Null tells SetCorridorBaseline to ask for an explicit alignment name.
            return null;
        }

        /// <summary>
        /// Validates the element name and reads the current clipping references. No reference is
        /// added: the result returns the requested name, the existing references and a note.
        /// </summary>
        public object AddCorridorReference(string corridorName, string elementName)
        {
            if (string.IsNullOrWhiteSpace(elementName))
            {
                throw new ArgumentException("elementName is required");
            }

            Corridor corridor = _corridorQuery.FindByName(corridorName);
            var currentRefs = new List<string>();
            // Only alignment names are collected from the clipping references.
            foreach (Alignment a in corridor.ClippingReferences)
            {
                currentRefs.Add(a.Name);
            }

            return new
            {
                success = true,
                corridor = corridorName,
                requestedElement = elementName,
                note = "Corridor clipping references are added in ORD via Add Corridor Reference. " +
                       "Use ord.set_corridor_end_condition_target for terrain/feature targets on template end conditions, " +
                       "or ord.add_corridor_point_control for point controls.",
                currentReferences = currentRefs,
            };
        }

        /// <summary>
        /// Returns the preconditions Claude must satisfy before attempting to create a corridor:
        /// available profiles, terrains, templates, libraries, and existing corridor candidates for reuse.
        /// </summary>
        public object GetCorridorPrerequisites(string alignmentName)
        {
            // Each section below has its own try, so a failure in one (an unknown alignment, say)
            // still lets profiles, terrains, templates and corridors be reported.
            object baseline = null;
            try
            {
                Alignment a = _alignments.FindByName(alignmentName);
                baseline = new
                {
                    name = a.Name ?? "",
                    featureName = a.FeatureName ?? "",
                    lengthM = System.Math.Round(a.LinearGeometry?.Length ?? 0, 3),
                };
            }
            catch (Exception ex)
            {
                baseline = new { error = ex.Message };
            }

            var profileList = new List<object>();
            try
            {
                var pe = new ProfileEditor();
                // Profile listing failures are swallowed. An empty profile list then drives the
                // readiness message.
                foreach (object p in pe.ListProfiles(alignmentName))
                {
                    profileList.Add(p);
                }
            }
            catch { }

            object terrains = null;
            try
            {
                // The argument true is passed to the terrain listing, and its response object is
                // embedded as is.
                terrains = new TerrainQuery().ListTerrainsResponse(true);
            }
            catch (Exception ex)
            {
                terrains = new { error = ex.Message };
            }

            var libObjects = new List<object>();
            var tmplObjects = new List<object>();
            try
            {
                foreach (TemplateLibraryDescriptor lib in TemplateLibraryCatalog.DiscoverLibraries(_session, true))
                {
                    libObjects.Add(new { fileName = lib.FileName, source = lib.Source, isDefault = lib.IsDefault });
                }

                // Templates are capped at 50, taken from all libraries including referenced ones,
                // so templateCount never exceeds 50.
                foreach (TemplateEntry t in TemplateLibraryCatalog.ListTemplates(_session, null, 50, true, true))
                {
                    tmplObjects.Add(new
                    {
                        displayName = t.DisplayName,
                        qualifiedName = t.QualifiedName,
                        libraryFileName = t.LibraryFileName,
                        categoryPath = t.CategoryPath,
                    });
                }
            }
            catch { }

            // Existing corridor candidates that already point to this alignment
            var corridorCandidates = new List<object>();
            // A single try covers every scope, so one throwing corridor ends the candidate search
            // for the remaining scopes as well.
            try
            {
                // Only non-reference scopes are searched, so corridors in attached files are not
                // offered for reuse.
                foreach (GeometricModelScope scope in _session.GetAllGeometricModelScopes(includeReferences: false))
                {
                    foreach (Corridor c in scope.Model.Corridors)
                    {
                        AlignmentReference corridorBaseline = _corridorQuery.ResolveBaseline(c, scope.FileName);
                        // A match is an equal qualified or raw name, or a qualified name that
                        // contains alignmentName. For example, "ML" matches "ML01". A null
                        // alignmentName makes IndexOf throw, which the catch turns into an empty
                        // list.
                        if (string.Equals(corridorBaseline.QualifiedName, alignmentName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(corridorBaseline.RawName, alignmentName, StringComparison.OrdinalIgnoreCase)
                            || (corridorBaseline.QualifiedName ?? "").IndexOf(alignmentName, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            corridorCandidates.Add(new
                            {
                                name = SafeCorridor.GetName(c),
                                startStation = SafeCorridor.GetStartStation(c),
                                endStation = SafeCorridor.GetEndStation(c),
                                templateDropCount = SafeCorridor.CountTemplateDrops(c),
                            });
                        }
                    }
                }
            }
            catch { }

            string readiness;
            // Profiles are checked before templates, so with both missing only the profile message
            // is shown.
            if (profileList.Count == 0)
            {
                readiness = "No profiles found. Create a proposed profile (ord.create_proposed_profile) before building a corridor.";
            }
            else if (tmplObjects.Count == 0)
            {
                readiness = "No templates found. Check that ORD can access the project ITL library.";
            }
            else
            {
                // For example, 2 profiles, 50 templates and 3 libraries give "Ready: 2 profile(s),
                // 50 template(s), 3 library(s) available.".
                readiness = string.Format(
                    "Ready: {0} profile(s), {1} template(s), {2} library(s) available.",
                    profileList.Count, tmplObjects.Count, libObjects.Count);
            }

            return new
            {
                success = true,
                alignment = alignmentName,
                baseline,
                profiles = profileList,
                profileCount = profileList.Count,
                terrains,
                templateLibraries = libObjects,
                libraryCount = libObjects.Count,
                templatesFound = tmplObjects,
                templateCount = tmplObjects.Count,
                existingCorridors = corridorCandidates,
                corridorCandidateCount = corridorCandidates.Count,
                readiness,
            };
        }

        public object RebuildCorridor(string corridorName)
        {
            Corridor corridor = _corridorQuery.FindByName(corridorName);

            string methodUsed = null;
            _session.RunTransient(edit =>
            {
                // The rebuild method is found by reflection. The first public, parameterless
                // instance method in this name order is invoked, and the return leaves the
                // delegate after one call.
                Type type = corridor.GetType();
                string[] candidates = { "Update", "Rebuild", "Process", "Synchronize", "Refresh", "Reprocess" };
                foreach (string name in candidates)
                {
                    MethodInfo m = type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (m != null)
                    {
                        // Exceptions thrown by the invoked method arrive wrapped in
                        // TargetInvocationException, per .NET reflection.
                        m.Invoke(corridor, null);
                        methodUsed = name;
                        return;
                    }
                }
            });

            // success stays true even when no method was found. Callers must check
            // rebuildTriggered.
            return new
            {
                success = true,
                corridor = corridorName,
                rebuildTriggered = methodUsed != null,
                method = methodUsed ?? "none-found",
                message = methodUsed != null
                    ? "Corridor '" + corridorName + "' rebuild triggered via " + methodUsed + "()."
                    : "No SDK rebuild method found on this ORD build. Use Corridor Processing in the ORD ribbon (Process > Corridor Processing).",
            };
        }

        /// <summary>
        /// List corridor regions (TemplateDrops) with station ranges, intervals and the template
        /// name each region references.
        /// </summary>
        public object ListCorridorRegions(string corridorName)
        {
            // Each drop property is read in its own try, so one throwing getter leaves that field
            // at its default (empty, 0 or null interval) and the other fields are still read.
            Corridor corridor = _corridorQuery.FindByName(corridorName);
            var regions = new List<object>();
            int index = 0;
            try
            {
                foreach (TemplateDrop drop in corridor.TemplateDrops)
                {
                    string description = "";
                    string templateName = "";
                    double startStation = 0;
                    double endStation = 0;
                    double? frequencyInterval = null;
                    try { description = drop.Description ?? ""; } catch { }
                    try { templateName = drop.Name ?? ""; } catch { }
                    try { startStation = drop.StartDistance; } catch { }
                    try { endStation = drop.EndDistance; } catch { }
                    try { frequencyInterval = drop.Interval; } catch { }

                    // Positions follow the enumeration order of TemplateDrops.
                    // RemoveCorridorRegion and SetCorridorRegionFrequency take the same zero-based
                    // positions.
                    regions.Add(new
                    {
                        index,
                        description = string.IsNullOrWhiteSpace(description) ? templateName : description,
                        templateName,
                        startStation    = System.Math.Round(startStation, 3),
                        endStation      = System.Math.Round(endStation, 3),
                        frequencyInterval,
                    });
                    index++;
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating discards the regions gathered so far and returns
                // success=false.
                return new { success = false, corridor = corridorName, error = "TemplateDrops unavailable: " + ex.Message };
            }

            return new { success = true, corridor = corridorName, regions, count = regions.Count };
        }

        /// <summary>
        /// Remove a corridor region (TemplateDrop) by zero-based index.
        /// </summary>
        public object RemoveCorridorRegion(string corridorName, int regionIndex)
        {
            Corridor corridor = _corridorQuery.FindByName(corridorName);
            string removedTemplate = "";

            _session.RunTransient(edit =>
            {
                // The drops are copied into a list so the index can be checked against the count
                // and used for direct access.
                var drops = new List<TemplateDrop>();
                foreach (TemplateDrop d in corridor.TemplateDrops)
                {
                    drops.Add(d);
                }

                if (regionIndex < 0 || regionIndex >= drops.Count)
                {
                    // For example, 3 drops give "(0–2)". An empty corridor gives "(0–-1)" and any
                    // index is rejected.
                    throw new ArgumentOutOfRangeException(
                        string.Format("regionIndex {0} out of range (0–{1}).", regionIndex, drops.Count - 1));
                }

                TemplateDrop toRemove = drops[regionIndex];
                // Unlike the region list, only a null description falls back to the name. An empty
                // description is kept as is.
                try { removedTemplate = toRemove.Description ?? toRemove.Name ?? ""; } catch { }

                bool removed = false;
                Type dropType = toRemove.GetType();
                // The drop's own parameterless Delete or Remove is tried first, in that order.
                foreach (string methodName in new[] { "Delete", "Remove" })
                {
                    MethodInfo m = dropType.GetMethod(
                        methodName,
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (m != null)
                    {
                        m.Invoke(toRemove, null);
                        removed = true;
                        break;
                    }
                }

                if (!removed)
                {
                    Type corridorType = corridor.GetType();
                    // The corridor-level fallback looks methods up by name alone and passes the
                    // drop as the single argument. Per .NET reflection, an overloaded name makes
                    // GetMethod throw AmbiguousMatchException.
                    foreach (string methodName in new[] { "RemoveTemplateDrop", "DeleteTemplateDrop", "RemoveDrop" })
                    {
                        MethodInfo cm = corridorType.GetMethod(
                            methodName,
                            BindingFlags.Public | BindingFlags.Instance);
                        if (cm != null)
                        {
                            cm.Invoke(corridor, new object[] { toRemove });
                            removed = true;
                            break;
                        }
                    }
                }

                // When neither drop nor corridor offers a method, the delegate throws and no
                // region is removed.
                if (!removed)
                {
                    throw new InvalidOperationException(
                        "No SDK delete method found for TemplateDrop on this ORD build. " +
                        "Remove the region manually in ORD and use ord.list_corridor_regions to verify.");
                }
            });

            return new
            {
                success      = true,
                corridor     = corridorName,
                regionIndex,
                removedTemplate,
            };
        }

        /// <summary>
        /// Set the long-section output frequency (interval in metres) on a corridor region.
        /// Rebuild must be triggered separately (ord.rebuild_corridor).
        /// </summary>
        public object SetCorridorRegionFrequency(string corridorName, int regionIndex, double intervalM)
        {
            // Zero or negative intervals become 5.0. For example, -2 sets an interval of 5.0,
            // which is also reported in the message.
            if (intervalM <= 0)
            {
                intervalM = 5.0;
            }

            Corridor corridor = _corridorQuery.FindByName(corridorName);
            string updatedTemplate = "";

            _session.RunTransient(edit =>
            {
                var drops = new List<TemplateDrop>();
                foreach (TemplateDrop d in corridor.TemplateDrops)
                {
                    drops.Add(d);
                }

                if (regionIndex < 0 || regionIndex >= drops.Count)
                {
                    throw new ArgumentOutOfRangeException(
                        string.Format("regionIndex {0} out of range (0–{1}).", regionIndex, drops.Count - 1));
                }

                TemplateDrop region = drops[regionIndex];
                try { updatedTemplate = region.Description ?? region.Name ?? ""; } catch { }
                // Only the interval is written. Per the summary, the corridor must be rebuilt for
                // the change to show.
                region.Interval = intervalM;
            });

            return new
            {
                success      = true,
                corridor     = corridorName,
                regionIndex,
                intervalM,
                template     = updatedTemplate,
                message      = string.Format(
                    "Region {0} interval set to {1} m. Rebuild the corridor to apply.", regionIndex, intervalM),
            };
        }

        /// <summary>
        /// Audit how many template drops actually have end-condition targets attached.
        /// Returns a per-drop breakdown with target counts, plus the corridor-level target count.
        /// sampleStationInterval is accepted but not used.
        /// </summary>
        public object AuditCorridorTargets(string corridorName, double? sampleStationInterval)
        {
            // A shallow read (deepRead false) is used, so targets show only if the non-deep
            // pipeline finds them.
            CorridorTargetReadResult targetResult = CorridorSafeReader.ReadCorridorTargets(
                FindCorridor(corridorName),
                _session,
                false);

            var dropSummaries = new List<object>();

            // The reader's drop objects are read through reflection by property name. A missing
            // property gives null, or a default of "" or 0.
            foreach (object dropObj in targetResult.TemplateDrops)
            {
                Type type = dropObj.GetType();
                object dropIndex = type.GetProperty("dropIndex")?.GetValue(dropObj);
                string templateName = type.GetProperty("description")?.GetValue(dropObj) as string ?? "";
                object startStation = type.GetProperty("startDistance")?.GetValue(dropObj);
                object endStation = type.GetProperty("endDistance")?.GetValue(dropObj);
                var targetCountVal = type.GetProperty("targetCount")?.GetValue(dropObj);
                // Only a boxed int is counted. Any other type, or a missing value, counts as 0
                // targets.
                int targetCount = targetCountVal is int ? (int)targetCountVal : 0;
                string note = type.GetProperty("diagnostics")?.GetValue(dropObj) as string ?? "";
                object targets = type.GetProperty("targets")?.GetValue(dropObj);

                dropSummaries.Add(new
                {
                    dropIndex,
                    templateName,
                    startStation,
                    endStation,
                    targetCount,
                    hasTargets = targetCount > 0,
                    note,
                    targets,
                });
            }

            int populatedDrops = 0;
            // Read back from the anonymous summaries by reflection. A drop counts as populated
            // only when hasTargets is true.
            foreach (object drop in dropSummaries)
            {
                var hasTargetsVal = drop.GetType().GetProperty("hasTargets")?.GetValue(drop);
                if (hasTargetsVal is bool && (bool)hasTargetsVal)
                {
                    populatedDrops++;
                }
            }

            int corridorLevelTargetCount = CorridorTargetReader.CountTargets(targetResult.CorridorLevelTargets);

            return new
            {
                success = true,
                corridorName,
                templateDropCount = targetResult.DropCount,
                populatedDropCount = populatedDrops,
                unpopulatedDropCount = targetResult.DropCount - populatedDrops,
                corridorLevelTargetCount,
                endConditionTargetsConfigured = targetResult.HasEndConditionTargets,
                corridorXmlAvailable = targetResult.CorridorXmlAvailable,
                readMode = targetResult.ReadMode,
                templateDrops = dropSummaries,
                recommendation = targetResult.Recommendation
                    ?? (targetResult.HasEndConditionTargets
                        ? "Targets found. Use ord.get_corridor_targets with deepRead:true to verify UI-assigned targets."
                        : "No targets found. Set end-condition targets (ord.set_corridor_targets) or use deepRead:true after Processing Corridor in ORD."),
            };
        }

        private Corridor FindCorridor(string corridorName)
        {
            return _corridorQuery.FindByName(corridorName);
        }

        /// <summary>
        /// Returns the first non-blank of name, path, feature name and feature description,
        /// trimmed. A null template makes every candidate null, so the numbered fallback is used:
        /// index 0 gives "Template #1".
        /// </summary>
        private static string ResolveCorridorTemplateDisplayName(Template template, int index)
        {
            string[] candidates =
            {
                template?.Name,
                template?.TemplatePath,
                template?.FeatureName,
                template?.FeatureDescription,
            };

            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    return candidate.Trim();
                }
            }

            return "Template #" + (index + 1);
        }

        /// <summary>
        /// Delegates to the static counter on CorridorQuery.
        /// </summary>
        private static int CountTemplateDrops(Corridor corridor)
        {
            return CorridorQuery.CountTemplateDrops(corridor);
        }

        /// <summary>
        /// Walks the enum values in the order GetValues returns them. The first value matching the
        /// trimmed, lowercased mode by exact name, or by alias, wins. "horizontal" also matches
        /// values named xy or x, and "vertical" matches z, y or elevation.
        /// </summary>
        private static PointControlMode ParsePointControlMode(string mode)
        {
            foreach (PointControlMode value in Enum.GetValues(typeof(PointControlMode)))
            {
                string name = value.ToString().ToLowerInvariant();
                if (name == (mode ?? "").Trim().ToLowerInvariant())
                {
                    return value;
                }

                // A null mode is treated as empty, which matches no name or alias and falls
                // through to the default.
                string norm = (mode ?? "").Trim().ToLowerInvariant();
                if (norm == "horizontal" && (name == "xy" || name == "x"))
                {
                    return value;
                }

                if (norm == "vertical" && (name == "z" || name == "y" || name == "elevation"))
                {
                    return value;
                }
            }

            // Unrecognised, null or empty modes become PointOnAlignment.
            return PointControlMode.PointOnAlignment;
        }

        /// <summary>
        /// Maps lowercased aliases to target types. "surface" means Terrain, "feature" means
        /// FeatureXY and "alignment" means AlignmentXY. Blank and unknown input both give Terrain.
        /// </summary>
        private static EndConditionTargetType ParseEndConditionTargetType(string targetType)
        {
            if (string.IsNullOrWhiteSpace(targetType))
            {
                return EndConditionTargetType.Terrain;
            }

            switch (targetType.ToLowerInvariant())
            {
                case "terrain":
                case "surface":
                    return EndConditionTargetType.Terrain;
                case "elevation":
                    return EndConditionTargetType.Elevation;
                case "feature":
                case "featurexy":
                    return EndConditionTargetType.FeatureXY;
                case "featurexyz":
                    return EndConditionTargetType.FeatureXYZ;
                case "alignment":
                case "alignmentxy":
                    return EndConditionTargetType.AlignmentXY;
                default:
                    return EndConditionTargetType.Terrain;
            }
        }
    }
}
