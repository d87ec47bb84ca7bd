using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Ast;

/// <summary>The AST built for one source file: its root and the checker instances of its bind directives.</summary>
internal sealed class HdlAstResult(HdlSourceFileNode root)
{
    public HdlSourceFileNode Root { get; } = root;

    public Dictionary<BindDirectiveSyntax, HdlModuleInstantiationNode> BindCheckerInstantiations { get; } = [];
}
