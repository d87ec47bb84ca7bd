namespace TalnoLor.HdlEngine.Ast;

/// <summary>One port connection of an instance: .formal(actual), or positional with no formal name.</summary>
internal sealed class HdlPortConnectionNode(string? formalName, string actualText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.PortConnection;

    public string? FormalName { get; } = formalName;

    public string ActualText { get; } = actualText;

    public HdlExpressionAstNode? Expression { get; private set; }

    public void SetExpression(HdlExpressionAstNode node) { Expression = node; AddChild(node); }
}
