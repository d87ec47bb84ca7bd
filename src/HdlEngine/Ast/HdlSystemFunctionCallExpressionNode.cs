namespace TalnoLor.HdlEngine.Ast;

/// <summary>A call of a system function ($clog2, $bits...); the arguments are its children.</summary>
internal sealed class HdlSystemFunctionCallExpressionNode(string name) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.SystemFunctionCallExpression;

    public string Name { get; } = name;
}
