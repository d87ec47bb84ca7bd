/*
 * Holds a streaming concatenation's direction, optional slice size given as type text or as an
 * expression, and its item concatenation; the two setters store their node and also register it as
 * a child.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A streaming concatenation {<< size {items}} or {>> ...}.</summary>
internal sealed class HdlStreamingConcatenationExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.StreamingConcatenationExpression;

    public bool IsLeftToRight { get; set; }

    public string? SliceSizeTypeText { get; set; }

    public HdlExpressionAstNode? SliceSize { get; private set; }

    public void SetSliceSize(HdlExpressionAstNode node) { SliceSize = node; AddChild(node); }

    public HdlConcatenationExpressionNode? Items { get; private set; }

    public void SetItems(HdlConcatenationExpressionNode node) { Items = node; AddChild(node); }
}
