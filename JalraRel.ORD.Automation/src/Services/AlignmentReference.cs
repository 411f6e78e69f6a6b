/*
 * Holds one resolved or inferred alignment: its names, source file and model, how it was found,
 * and the alignment object.
 */
using Bentley.CifNET.GeometryModel.SDK;

namespace JalraRel.ORD.Automation.Services;

internal sealed class AlignmentReference
{
    public string RawName { get; set; } = "";

    public string FeatureName { get; set; } = "";

    public string DisplayName { get; set; } = "";

    public string QualifiedName { get; set; } = "";

    public string SourceFile { get; set; } = "";
    public string SourceModel { get; set; } = "";

    public bool IsLinked { get; set; }
    public bool IsInferred { get; set; }
    public bool IsReferenced { get; set; }
    public bool HasLinearGeometry { get; set; }

    public int InferenceScore { get; set; }

    public Alignment Alignment { get; set; }

    /// <summary>
    /// Linked always counts as resolved. Inferred counts only with a score of at least 40 and a
    /// non-blank qualified name, so a score of 39 never resolves.
    /// </summary>
    public bool IsResolved =>
        IsLinked || (IsInferred && InferenceScore >= 40 && !string.IsNullOrWhiteSpace(QualifiedName));
}
