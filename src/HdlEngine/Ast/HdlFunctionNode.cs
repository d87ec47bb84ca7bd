using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Ast;

/// <summary>A function declaration; its body stays on the parser's syntax node.</summary>
internal sealed class HdlFunctionNode(string name) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.FunctionDeclaration;

    public string Name { get; } = name;

    public TaskOrFunctionSyntax? Declaration { get; init; }

    public IReadOnlyList<string> Formals { get; init; } = [];
}
