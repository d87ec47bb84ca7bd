namespace TalnoLor.HdlEngine.Ast;

/// <summary>An assignment pattern '{...}; the entries are its children.</summary>
internal sealed class HdlAssignmentPatternNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.AssignmentPattern;

    public string? TypeName { get; set; }
}
