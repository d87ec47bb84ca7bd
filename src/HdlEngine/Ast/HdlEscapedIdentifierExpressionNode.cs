namespace TalnoLor.HdlEngine.Ast;

/// <summary>A reference to an escaped identifier.</summary>
internal sealed class HdlEscapedIdentifierExpressionNode(string name) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EscapedIdentifierExpression;

    public string Name { get; } = name;
}
