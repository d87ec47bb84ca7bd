namespace TalnoLor.HdlEngine.Ast;

/// <summary>An expression form the AST does not model.</summary>
internal sealed class HdlUnknownExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.UnknownExpression;
}
