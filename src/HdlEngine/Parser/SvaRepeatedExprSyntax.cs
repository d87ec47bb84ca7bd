/*
 * Syntax node for an SVA repetition, keeping the repeated operand, the operator text and optional
 * bound expressions.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>A repetition: inner [*min:max], [=min:max], [->min:max], [+] or [*].</summary>
internal sealed class SvaRepeatedExprSyntax(SvaExprSyntax inner, string operatorText, ExpressionSyntax? min, ExpressionSyntax? max, int line, int column) : SvaExprSyntax(line, column)
{
    public SvaExprSyntax Inner { get; } = inner;

    public string Operator { get; } = operatorText;

    /// <summary>
    /// Nullable, so a repetition can carry no bound expressions.
    /// </summary>
    public ExpressionSyntax? Min { get; } = min;

    public ExpressionSyntax? Max { get; } = max;
}
