namespace TalnoLor.HdlEngine.Parser;

/// <summary>A binary property operator: and, or, iff, implies, until, s_until, until_with, s_until_with.</summary>
internal sealed class SvaPropertyBinarySyntax(SvaExprSyntax left, string operatorText, SvaExprSyntax right, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Left { get; } = left;

    public string Operator { get; } = operatorText;

    public SvaExprSyntax Right { get; } = right;
}
