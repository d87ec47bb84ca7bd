/*
 * Holds the inner expression of a parenthesized expression; the setter stores it and also
 * registers it as a child.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>An expression in parentheses.</summary>
internal sealed class HdlParenthesizedExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ParenthesizedExpression;

    public HdlExpressionAstNode? Inner { get; private set; }

    public void SetInner(HdlExpressionAstNode node) { Inner = node; AddChild(node); }
}
