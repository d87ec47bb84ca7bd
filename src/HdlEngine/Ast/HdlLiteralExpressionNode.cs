namespace TalnoLor.HdlEngine.Ast;

/// <summary>A literal: integer, based, real, time or string.</summary>
internal sealed class HdlLiteralExpressionNode(string literalKindText) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.LiteralExpression;

    public string LiteralKindText { get; } = literalKindText;
}
