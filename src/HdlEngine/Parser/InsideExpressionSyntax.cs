/*
 * Syntax node for a SystemVerilog inside test: the tested operand and the expressions in its brace
 * list.
 */
namespace TalnoLor.HdlEngine.Parser;

/// <summary>A set membership test: operand inside { elements }.</summary>
internal sealed class InsideExpressionSyntax(ExpressionSyntax operand, List<ExpressionSyntax> elements, int line, int column)
    : ExpressionSyntax(line, column)
{
    public ExpressionSyntax Operand { get; } = operand;

    public List<ExpressionSyntax> Elements { get; } = elements;

    /// <summary>
    /// Settable after construction; stays 0 unless the parser assigns it.
    /// </summary>
    public int OpenBraceLine { get; set; }

    public int OpenBraceColumn { get; set; }
}
