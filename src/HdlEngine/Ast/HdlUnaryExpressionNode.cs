/*
 * Holds the single operand of a unary operator; the setter stores it and also registers it as a
 * child.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A unary operator applied to one operand.</summary>
internal sealed class HdlUnaryExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.UnaryExpression;

    public HdlExpressionAstNode? Operand { get; private set; }

    public void SetOperand(HdlExpressionAstNode node) { Operand = node; AddChild(node); }
}
