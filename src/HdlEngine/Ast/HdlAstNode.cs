using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.HdlEngine.Ast;

/// <summary>Base of every AST node: its kind, children, source span and build status.</summary>
internal abstract class HdlAstNode
{
    private readonly List<HdlAstNode> _children = [];

    public abstract HdlAstNodeKind Kind { get; }

    public IReadOnlyList<HdlAstNode> Children => _children;

    /// <summary>The node this one was added to; null for the root.</summary>
    public HdlAstNode? Parent { get; private set; }

    public HdlAstSourceSpan Span { get; set; } = HdlAstSourceSpan.Unknown;

    public HdlAstSourceExtent Extent { get; set; } = HdlAstSourceExtent.None;

    public HdlLanguageMode Language { get; set; }

    public HdlAstNodeStatus Status { get; set; } = HdlAstNodeStatus.Complete;

    public string Notes { get; set; } = "";

    public string? GrammarProductionName { get; set; }

    public List<string> RelatedRuleIds { get; } = [];

    public void AddChild(HdlAstNode child)
    {
        child.Parent = this;
        _children.Add(child);
    }
}
