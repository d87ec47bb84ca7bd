/*
 * Holds the target and index of a bit select; each setter stores its node in the property and also
 * registers it as a child of this node.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A bit select target[index].</summary>
internal sealed class HdlBitSelectExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.BitSelectExpression;

    public HdlExpressionAstNode? Target { get; private set; }

    public void SetTarget(HdlExpressionAstNode node) { Target = node; AddChild(node); }

    public HdlExpressionAstNode? Index { get; private set; }

    public void SetIndex(HdlExpressionAstNode node) { Index = node; AddChild(node); }
}
