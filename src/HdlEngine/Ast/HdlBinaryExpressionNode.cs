/*
 * Holds a binary operator's two operands; each setter stores its operand in the property and also
 * registers it as a child, so walks over children reach both operands.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A binary operator applied to two operands.</summary>
internal sealed class HdlBinaryExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.BinaryExpression;

    public HdlExpressionAstNode? Left { get; private set; }

    public void SetLeft(HdlExpressionAstNode node) { Left = node; AddChild(node); }

    public HdlExpressionAstNode? Right { get; private set; }

    public void SetRight(HdlExpressionAstNode node) { Right = node; AddChild(node); }
}
