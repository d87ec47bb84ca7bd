namespace TalnoLor.HdlEngine.Ast;

/// <summary>A range [msb:lsb] or an indexed range [base +: width] of a declaration or instance array.</summary>
internal sealed class HdlRangeExpressionNode(bool isIndexed, string indexedOperatorText) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.RangeExpression;

    public bool IsIndexed { get; } = isIndexed;

    public string IndexedOperatorText { get; } = indexedOperatorText;

    public HdlExpressionAstNode? Msb { get; private set; }

    public HdlExpressionAstNode? Lsb { get; private set; }

    public void SetMsb(HdlExpressionAstNode node) { Msb = node; AddChild(node); }

    public void SetLsb(HdlExpressionAstNode node) { Lsb = node; AddChild(node); }
}
