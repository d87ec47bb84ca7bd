/*
 * Models a cast whose form is shown by which of TypeName, SigningKeyword or SizeExpr is set; the
 * size expression and operand also become children through their setters, while the two strings do
 * not.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A cast type'(expr), size'(expr) or signed'(expr).</summary>
internal sealed class HdlCastExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.CastExpression;

    public string? TypeName { get; set; }

    public string? SigningKeyword { get; set; }

    public HdlExpressionAstNode? SizeExpr { get; private set; }

    public void SetSizeExpr(HdlExpressionAstNode node) { SizeExpr = node; AddChild(node); }

    public HdlExpressionAstNode? Operand { get; private set; }

    public void SetOperand(HdlExpressionAstNode node) { Operand = node; AddChild(node); }
}
