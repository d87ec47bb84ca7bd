namespace TalnoLor.HdlEngine.Ast;

/// <summary>One entry of an assignment pattern: an optional key and its value.</summary>
internal sealed class HdlAssignmentPatternEntryNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.AssignmentPatternEntry;

    public string? KeyText { get; set; }

    public HdlAssignmentPatternKeyKind KeyKind { get; set; }

    public HdlExpressionAstNode? Value { get; private set; }

    public void SetValue(HdlExpressionAstNode node) { Value = node; AddChild(node); }
}
