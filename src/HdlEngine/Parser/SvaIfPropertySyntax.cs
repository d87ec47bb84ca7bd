/*
 * Syntax node holding an SVA if-property's condition, its then-property and an optional
 * else-property.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>if (condition) property [else property].</summary>
internal sealed class SvaIfPropertySyntax(ExpressionSyntax condition, SvaExprSyntax thenProperty, SvaExprSyntax? elseProperty, int line, int column) : SvaExprSyntax(line, column)
{
    public ExpressionSyntax Condition { get; } = condition;

    public SvaExprSyntax ThenProperty { get; } = thenProperty;

    /// <summary>
    /// Null when the property has no else branch.
    /// </summary>
    public SvaExprSyntax? ElseProperty { get; } = elseProperty;
}
