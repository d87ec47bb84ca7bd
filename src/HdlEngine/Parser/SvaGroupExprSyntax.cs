namespace TalnoLor.HdlEngine.Parser;

/// <summary>A parenthesized sequence or property.</summary>
internal sealed class SvaGroupExprSyntax(SvaExprSyntax inner, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Inner { get; } = inner;
}
