/*
 * Builds a list of template library descriptors from two sources and resolves template names
 * against it. The first source is the folders of the session's model scopes, and the second is the
 * libraries that corridor template drops point to. DiscoverLibraries collects each library once;
 * ResolveLibrary maps a caller's library argument onto that list. The list and lookup methods open
 * each candidate with TemplateLibrary.Open and compare templates through Matches and FullPath.
 * Nothing is cached between calls, so every lookup discovers the libraries again and sees files
 * added since the last call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services
{
    /// <summary>
    /// Finds template libraries (.itl) and the templates in them. Libraries are the .itl files in the
    /// folder of the active DGN (project defaults), in the folders of referenced DGNs, and those named
    /// by corridor template drops. A template is named by its name, its category path
    /// ("Category\Name") or its qualified name ("Category\Name@library.itl").
    /// </summary>
    internal static class TemplateLibraryCatalog
    {
        /// <summary>
        /// Folder libraries are added before drop libraries, and Add keeps the first entry for a
        /// path. A library that sits in a scope folder and is also used by a drop therefore keeps
        /// its folder source and flags.
        /// </summary>
        public static List<TemplateLibraryDescriptor> DiscoverLibraries(OrdSession session, bool includeReferenced)
        {
            var found = new List<TemplateLibraryDescriptor>();
            // Skips paths that do not exist and paths already collected, comparing full paths
            // ignoring case. A relative drop path is resolved against the process's current
            // directory by Path.GetFullPath.
            void Add(string path, string source, bool isDefault, bool isReferenced, string sourceFile)
            {
                string full = Path.GetFullPath(path);
                if (File.Exists(full) && !found.Any(l => string.Equals(l.Path, full, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new TemplateLibraryDescriptor { Path = full, FileName = Path.GetFileName(full), Source = source, IsDefault = isDefault, IsReferenced = isReferenced, SourceFile = sourceFile });
            }

            IReadOnlyList<GeometricModelScope> scopes = session.GetAllGeometricModelScopes(includeReferenced);
            foreach (GeometricModelScope scope in scopes)
            {
                // A scope without a file name has no folder to scan and is skipped.
                string folder = string.IsNullOrWhiteSpace(scope.FileName) ? null : Path.GetDirectoryName(Path.GetFullPath(scope.FileName));
                if (folder == null || !Directory.Exists(folder)) continue;
                // Sorting ignoring case gives the same order on every call, and
                // FindLibraryPathForTemplate relies on that order to choose between libraries.
                foreach (string itl in Directory.GetFiles(folder, "*.itl").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                    Add(itl, scope.IsReference ? "reference-folder" : "project-folder", scope.IsActive, scope.IsReference, scope.FileName);
            }

            foreach (GeometricModelScope scope in scopes)
            foreach (Corridor corridor in scope.Model.Corridors)
            foreach (TemplateDrop drop in corridor.TemplateDrops)
            {
                // A drop with no template, or a template whose library is blank, adds nothing.
                string library = drop.Template?.TemplateLibrary;
                if (!string.IsNullOrWhiteSpace(library))
                    Add(library, "corridor-template-drop", false, scope.IsReference, scope.FileName);
            }
            return found;
        }

        /// <summary>
        /// Puts the caller's library first, then the discovered libraries not already listed. The
        /// maxResults cap applies to the total across all libraries. For example, with two
        /// libraries of 30 templates and maxResults 50, the result is all 30 of the first and 20 of
        /// the second. A blank libraryPath with searchAllLibraries false returns an empty list.
        /// </summary>
        public static List<TemplateEntry> ListTemplates(OrdSession session, string libraryPath, int maxResults, bool includeReferencedLibraries, bool searchAllLibraries)
        {
            var libraries = new List<TemplateLibraryDescriptor>();
            if (!string.IsNullOrWhiteSpace(libraryPath))
                libraries.Add(ResolveLibrary(session, libraryPath, includeReferencedLibraries));
            if (searchAllLibraries)
                libraries.AddRange(DiscoverLibraries(session, includeReferencedLibraries)
                    .Where(l => !libraries.Any(x => string.Equals(x.Path, l.Path, StringComparison.OrdinalIgnoreCase))));

            // Holds the path of the caller's library, or null when none was named. A null value
            // lets every library that fails to open be skipped.
            string named = string.IsNullOrWhiteSpace(libraryPath) ? null : libraries[0].Path;
            var entries = new List<TemplateEntry>();
            foreach (TemplateLibraryDescriptor lib in libraries)
            {
                List<TemplateDefinition> templates;
                try { templates = TemplateLibrary.Open(lib.Path).Templates; }
                // A library named by the caller must open; others that don't are passed over.
                catch when (lib.Path != named) { continue; }

                // The index i counts within one library, so fallback display names such as
                // "Template #1" restart for each library.
                for (int i = 0; i < templates.Count && entries.Count < maxResults; i++)
                {
                    TemplateDefinition t = templates[i];
                    entries.Add(new TemplateEntry
                    {
                        Name = t.Name,
                        Description = t.Description,
                        DisplayName = ResolveTemplateDisplayName(t, "", i),
                        QualifiedName = FullPath(t) + "@" + lib.FileName,
                        CategoryPath = t.CategoryPath,
                        FullPath = FullPath(t),
                        LibraryPath = lib.Path,
                        LibraryFileName = lib.FileName,
                        LibrarySource = lib.Source,
                    });
                }
            }
            return entries;
        }

        /// <summary>
        /// An explicit libraryPath takes precedence over any "@" hint in the name. The hint is a
        /// substring match on the file name, so "design" matches both design.itl and
        /// old-design.itl. The first candidate in discovery order that holds a match wins. Unlike
        /// ListTemplates, a library that fails to open here throws.
        /// </summary>
        public static string FindLibraryPathForTemplate(OrdSession session, string templateName, string libraryPath, bool includeReferencedLibraries)
        {
            var (name, libraryHint) = GeometricModelCatalog.ParseQualifiedName(templateName);
            IEnumerable<TemplateLibraryDescriptor> candidates = !string.IsNullOrWhiteSpace(libraryPath)
                ? new[] { ResolveLibrary(session, libraryPath, includeReferencedLibraries) }
                : DiscoverLibraries(session, includeReferencedLibraries)
                    .Where(l => string.IsNullOrWhiteSpace(libraryHint) || l.FileName.IndexOf(libraryHint, StringComparison.OrdinalIgnoreCase) >= 0);

            foreach (TemplateLibraryDescriptor lib in candidates)
                if (TemplateLibrary.Open(lib.Path).Templates.Any(t => Matches(t, name)))
                    return lib.Path;

            throw new InvalidOperationException(string.IsNullOrWhiteSpace(libraryPath)
                ? $"Template '{templateName}' not found in any template library. Use ord.list_templates."
                : $"Template '{templateName}' not found in '{libraryPath}'.");
        }

        /// <summary>Throws when the template is not found, so callers can use the definition directly.</summary>
        public static TemplateDefinition FindTemplateDefinition(OrdSession session, string templateName, string libraryPath, bool includeReferencedLibraries)
        {
            string path = FindLibraryPathForTemplate(session, templateName, libraryPath, includeReferencedLibraries);
            // Reopens the library that was just found and applies the same predicate to get the
            // definition.
            string name = GeometricModelCatalog.ParseQualifiedName(templateName).baseName;
            return TemplateLibrary.Open(path).Templates.First(t => Matches(t, name));
        }

        /// <summary>The template's name, else its description, else "&lt;prefix or Template&gt; #&lt;index+1&gt;".</summary>
        public static string ResolveTemplateDisplayName(TemplateDefinition template, string prefix, int index)
        {
            // Name and description are tried in that order, and whitespace-only values are passed
            // over.
            foreach (string candidate in new[] { template?.Name, template?.Description })
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate.Trim();
            // For example, a blank prefix with index 2 gives "Template #3".
            return (string.IsNullOrWhiteSpace(prefix) ? "Template" : prefix) + " #" + (index + 1);
        }

        /// <summary>
        /// For example, category "Roads\Urban" and name "Lane" give "Roads\Urban\Lane"; an empty
        /// category gives just "Lane".
        /// </summary>
        private static string FullPath(TemplateDefinition t)
            => string.IsNullOrEmpty(t.CategoryPath) ? t.Name : t.CategoryPath + "\\" + t.Name;

        /// <summary>
        /// A bare name can match templates in several categories, and the caller takes the first
        /// one.
        /// </summary>
        private static bool Matches(TemplateDefinition t, string name)
            => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(FullPath(t), name, StringComparison.OrdinalIgnoreCase);

        /// <summary>A library path is an existing file, or the file name or path of a discovered library.</summary>
        private static TemplateLibraryDescriptor ResolveLibrary(OrdSession session, string libraryPath, bool includeReferenced)
        {
            // An existing file reuses its discovered descriptor so that its source and flags are
            // kept. Otherwise it gets a "request" descriptor with IsDefault and IsReferenced
            // false.
            if (File.Exists(libraryPath))
            {
                string full = Path.GetFullPath(libraryPath);
                return DiscoverLibraries(session, includeReferenced).FirstOrDefault(l => string.Equals(l.Path, full, StringComparison.OrdinalIgnoreCase))
                    ?? new TemplateLibraryDescriptor { Path = full, FileName = Path.GetFileName(full), Source = "request", SourceFile = "" };
            }
            // A value that is not an existing file must equal a discovered library's file name or
            // full path, ignoring case.
            return DiscoverLibraries(session, includeReferenced).FirstOrDefault(l =>
                       string.Equals(l.FileName, libraryPath, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(l.Path, libraryPath, StringComparison.OrdinalIgnoreCase))
                   ?? throw new FileNotFoundException($"Template library not found: '{libraryPath}'. Use ord.list_template_libraries.");
        }
    }
}
