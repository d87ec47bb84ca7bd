namespace TalnoLor.HdlEngine.Ast;

/// <summary>A task declaration; its body stays on the parser's syntax node.</summary>
internal sealed class HdlTaskNode(string name) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.TaskDeclaration;

    public string Name { get; } = name;
}
