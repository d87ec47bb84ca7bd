/*
 * Syntax node for a ranged SVA temporal operator, holding its operator text, optional range bounds
 * and operand property.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>A ranged temporal operator: nexttime[n], always[min:max], s_eventually[min:max] and the like.</summary>
internal sealed class SvaTemporalQuantifierSyntax(string operatorText, ExpressionSyntax? rangeMin, ExpressionSyntax? rangeMax, SvaExprSyntax operand, int line, int column) : SvaExprSyntax(line, column)
{
    public string Operator { get; } = operatorText;

    /// <summary>
    /// Nullable, like RangeMax, so a bound may be absent.
    /// </summary>
    public ExpressionSyntax? RangeMin { get; } = rangeMin;

    public ExpressionSyntax? RangeMax { get; } = rangeMax;

    public SvaExprSyntax Operand { get; } = operand;
}
