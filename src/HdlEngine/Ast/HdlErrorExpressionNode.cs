namespace TalnoLor.HdlEngine.Ast;

/// <summary>An expression the parser could not read and recovered from.</summary>
internal sealed class HdlErrorExpressionNode : HdlExpressionAstNode
{
    /// <summary>
    /// The constant evaluator has no case for this kind and rejects it as unsupported.
    /// </summary>
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ErrorExpression;
}
