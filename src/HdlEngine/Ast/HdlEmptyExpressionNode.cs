namespace TalnoLor.HdlEngine.Ast;

/// <summary>The place of an absent expression.</summary>
internal sealed class HdlEmptyExpressionNode : HdlExpressionAstNode
{
    /// <summary>
    /// The constant evaluator has no case for this kind and reports it as an unsupported construct.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.EmptyExpression;
}
