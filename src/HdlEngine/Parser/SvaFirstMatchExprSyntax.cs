/*
 * Syntax node that wraps the sequence given to first_match.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>first_match(sequence).</summary>
internal sealed class SvaFirstMatchExprSyntax(SvaExprSyntax sequence, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Sequence { get; } = sequence;
}
