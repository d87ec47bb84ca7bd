namespace TalnoLor.HdlEngine.Ast;

/// <summary>Base of every expression node: operator, raw text and constness.</summary>
internal abstract class HdlExpressionAstNode : HdlAstNode
{
    public string OperatorText { get; set; } = "";

    public string RawText { get; set; } = "";

    public bool IsConstantExpression { get; set; }

    public bool RequiresConstant { get; set; }
}
