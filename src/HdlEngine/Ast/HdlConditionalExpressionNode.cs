/*
 * Holds the three parts of a conditional expression; each setter stores its node in the matching
 * property and also registers it as a child, so the condition and both arms appear among the
 * children.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A conditional expression cond ? a : b.</summary>
internal sealed class HdlConditionalExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ConditionalExpression;

    public HdlExpressionAstNode? Condition { get; private set; }

    public void SetCondition(HdlExpressionAstNode node) { Condition = node; AddChild(node); }

    public HdlExpressionAstNode? TrueExpression { get; private set; }

    public void SetTrue(HdlExpressionAstNode node) { TrueExpression = node; AddChild(node); }

    public HdlExpressionAstNode? FalseExpression { get; private set; }

    public void SetFalse(HdlExpressionAstNode node) { FalseExpression = node; AddChild(node); }
}
