namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    /// <summary>
    /// One annotation entry: a titled item spanning a start/end offset, drawn on
    /// a layer with a style, plus free-form notes.
    /// </summary>
    public sealed class AnnotationItem
    {
        /// <summary>
        /// String properties start empty rather than null.
        /// </summary>
        public string Title { get; set; } = "";

        /// <summary>
        /// Nothing here requires StartOffset to be at most EndOffset.
        /// </summary>
        public double StartOffset { get; set; }

        public double EndOffset { get; set; }

        public string Layer { get; set; } = "";

        public string Style { get; set; } = "";

        public string Notes { get; set; } = "";
    }
}
