/*
 * Syntax node pairing a strength keyword with the sequence it wraps.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>strong(sequence) or weak(sequence).</summary>
internal sealed class SvaStrengthExprSyntax(string keyword, SvaExprSyntax inner, int line, int column) : SvaExprSyntax(line, column)
{
    /// <summary>
    /// Stored as the written text.
    /// </summary>
    public string Keyword { get; } = keyword;

    public SvaExprSyntax Inner { get; } = inner;
}
