namespace JalraRel.C3D.Automation.Commands.AssemblyLayout
{
    /// <summary>
    /// A collection of annotation entries with a shared spacing value.
    /// </summary>
    public sealed class AnnotationSet
    {
        public double Spacing { get; set; }

        /// <summary>
        /// Starts as an empty list, so reading it without assigning it first never gives null.
        /// </summary>
        public System.Collections.Generic.List<AnnotationItem> Annotations { get; set; }
            = new System.Collections.Generic.List<AnnotationItem>();
    }
}
