namespace TalnoLor.HdlEngine.Parser;

/// <summary>A property implication |-> (overlapped) or |=> (non-overlapped), or a followed-by #-# / #=#.</summary>
internal sealed class SvaImplicationExprSyntax(SvaExprSyntax antecedent, string operatorText, SvaExprSyntax consequent, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Antecedent { get; } = antecedent;

    public string Operator { get; } = operatorText;

    public SvaExprSyntax Consequent { get; } = consequent;
}
