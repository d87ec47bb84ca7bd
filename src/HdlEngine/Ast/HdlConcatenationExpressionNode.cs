namespace TalnoLor.HdlEngine.Ast;

/// <summary>A concatenation {a, b, ...}; the items are its children.</summary>
internal sealed class HdlConcatenationExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ConcatenationExpression;
}
