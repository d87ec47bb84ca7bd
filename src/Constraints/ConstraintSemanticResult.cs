/*
 * Bundles a constraint design index with the syntax diagnostics reported alongside it.
 */
namespace TalnoLor.Constraints;

internal sealed record ConstraintSemanticResult(
    ConstraintDesignIndex Index,
    IReadOnlyList<HdlSyntaxError> Diagnostics)
{
    /// <summary>
    /// One shared instance with an empty index and no diagnostics.
    /// </summary>
    public static readonly ConstraintSemanticResult Empty = new(ConstraintDesignIndex.Empty, Array.Empty<HdlSyntaxError>());
}
