/*
 * Holds the target, most significant and least significant bound of a part select; each setter
 * stores its node in the property and also registers it as a child of this node.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A part select target[msb:lsb].</summary>
internal sealed class HdlPartSelectExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.PartSelectExpression;

    public HdlExpressionAstNode? Target { get; private set; }

    public void SetTarget(HdlExpressionAstNode node) { Target = node; AddChild(node); }

    public HdlExpressionAstNode? Msb { get; private set; }

    public void SetMsb(HdlExpressionAstNode node) { Msb = node; AddChild(node); }

    public HdlExpressionAstNode? Lsb { get; private set; }

    public void SetLsb(HdlExpressionAstNode node) { Lsb = node; AddChild(node); }
}
