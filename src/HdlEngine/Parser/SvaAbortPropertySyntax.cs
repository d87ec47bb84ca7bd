/*
 * Syntax node for an abort property: the keyword text as written, the abort condition and the
 * property it guards.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>accept_on / reject_on / sync_accept_on / sync_reject_on (condition) property.</summary>
internal sealed class SvaAbortPropertySyntax(string operatorText, ExpressionSyntax condition, SvaExprSyntax operand, int line, int column) : SvaExprSyntax(line, column)
{
    public string Operator { get; } = operatorText;

    public ExpressionSyntax Condition { get; } = condition;

    public SvaExprSyntax Operand { get; } = operand;
}
