/*
 * Syntax node for a property case: the selector expression and the list of its items, the default
 * item included.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>case (selector) item: property; ... endcase.</summary>
internal sealed class SvaCasePropertySyntax(ExpressionSyntax selector, List<SvaCasePropertyItemSyntax> items, int line, int column) : SvaExprSyntax(line, column)
{
    public ExpressionSyntax Selector { get; } = selector;

    public List<SvaCasePropertyItemSyntax> Items { get; } = items;
}
