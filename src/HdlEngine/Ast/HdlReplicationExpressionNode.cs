/*
 * Holds the count and the concatenation body of a replication; each setter stores its node and
 * also registers it as a child of this node.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>A replication {n{...}}.</summary>
internal sealed class HdlReplicationExpressionNode : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ReplicationExpression;

    public HdlExpressionAstNode? Count { get; private set; }

    public void SetCount(HdlExpressionAstNode node) { Count = node; AddChild(node); }

    public HdlConcatenationExpressionNode? Body { get; private set; }

    public void SetBody(HdlConcatenationExpressionNode node) { Body = node; AddChild(node); }
}
