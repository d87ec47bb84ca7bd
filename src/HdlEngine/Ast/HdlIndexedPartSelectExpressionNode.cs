/*
 * Holds the target, base and width of an indexed part select, with the operator's direction fixed
 * at construction; each setter stores its node and also registers it as a child.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>An indexed part select target[base +: width] or target[base -: width].</summary>
internal sealed class HdlIndexedPartSelectExpressionNode(bool isPlus) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.IndexedPartSelectExpression;

    /// <summary>
    /// True for the +: form and false for the -: form.
    /// </summary>
    public bool IsPlus { get; } = isPlus;

    public HdlExpressionAstNode? Target { get; private set; }

    public void SetTarget(HdlExpressionAstNode node) { Target = node; AddChild(node); }

    public HdlExpressionAstNode? Base { get; private set; }

    public void SetBase(HdlExpressionAstNode node) { Base = node; AddChild(node); }

    public HdlExpressionAstNode? Width { get; private set; }

    public void SetWidth(HdlExpressionAstNode node) { Width = node; AddChild(node); }
}
