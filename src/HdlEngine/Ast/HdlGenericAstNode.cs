namespace TalnoLor.HdlEngine.Ast;

/// <summary>An AST node of a kind that has no node class of its own.</summary>
internal sealed class HdlGenericAstNode(HdlAstNodeKind kind) : HdlAstNode
{
    public override HdlAstNodeKind Kind { get; } = kind;
}
