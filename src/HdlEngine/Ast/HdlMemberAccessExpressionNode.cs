/*
 * Holds the member name of an access and its target expression; the setter stores the target and
 * also registers it as a child.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A member access target.member.</summary>
internal sealed class HdlMemberAccessExpressionNode(string memberName) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.MemberAccessExpression;

    public string MemberName { get; } = memberName;

    public HdlExpressionAstNode? Target { get; private set; }

    public void SetTarget(HdlExpressionAstNode node) { Target = node; AddChild(node); }
}
