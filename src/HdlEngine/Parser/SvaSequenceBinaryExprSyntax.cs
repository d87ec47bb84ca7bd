namespace TalnoLor.HdlEngine.Parser;

/// <summary>A binary sequence operator: and, or, intersect, within, throughout.</summary>
internal sealed class SvaSequenceBinaryExprSyntax(SvaExprSyntax left, string operatorText, SvaExprSyntax right, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Left { get; } = left;

    public string Operator { get; } = operatorText;

    public SvaExprSyntax Right { get; } = right;
}
