namespace TalnoLor.HdlEngine.Ast;

/// <summary>An expression kept only as its source text, where the parser captured no expression tree.</summary>
internal sealed class HdlExpressionNode(string text) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.Expression;

    public string Text { get; } = text;
}
