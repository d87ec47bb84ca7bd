namespace TalnoLor.HdlEngine.Ast;

/// <summary>A reference to a simple identifier.</summary>
internal sealed class HdlIdentifierExpressionNode(string name) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.IdentifierExpression;

    /// <summary>
    /// Matched by exact key against the AST evaluator's parameter map, with no scope lookup.
    /// </summary>
    public string Name { get; } = name;
}
