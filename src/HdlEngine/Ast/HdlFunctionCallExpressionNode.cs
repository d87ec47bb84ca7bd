namespace TalnoLor.HdlEngine.Ast;

/// <summary>A call of a user function; the arguments are its children.</summary>
internal sealed class HdlFunctionCallExpressionNode(string name) : HdlExpressionAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.FunctionCallExpression;

    public string Name { get; } = name;
}
