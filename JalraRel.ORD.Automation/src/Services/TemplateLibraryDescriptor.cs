/*
 * Plain data holders with settable properties and no behaviour. One describes a template library
 * file and where it came from. The other describes a single template and repeats its library's
 * path, file name and source.
 */
namespace JalraRel.ORD.Automation.Services
{
    internal sealed class TemplateLibraryDescriptor
    {
        public string Path { get; set; }

        public string FileName { get; set; }

        public string Source { get; set; }

        public bool IsDefault { get; set; }

        public bool IsReferenced { get; set; }

        public string SourceFile { get; set; }
    }

    internal sealed class TemplateEntry
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string DisplayName { get; set; }

        public string QualifiedName { get; set; }

        public string CategoryPath { get; set; }

        public string FullPath { get; set; }

        public string LibraryPath { get; set; }

        public string LibraryFileName { get; set; }

        public string LibrarySource { get; set; }
    }
}
