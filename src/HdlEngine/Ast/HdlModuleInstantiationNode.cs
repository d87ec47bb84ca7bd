/*
 * Records one module instantiation: its type name and raw override text, connection flags, the
 * type name's position, an optional instance-array range, and parameter overrides kept in four
 * parallel lists that share an index when filled through AddParameterOverride; the range and every
 * override expression also become children.
 */
namespace TalnoLor.HdlEngine.Ast;

/// <summary>An instantiation of a module: its type, parameter overrides and (as child) the instance.</summary>
internal sealed class HdlModuleInstantiationNode(string moduleType, string parameterOverrideText) : HdlAstNode
{
    public override HdlAstNodeKind Kind => HdlAstNodeKind.ModuleInstantiation;

    public string ModuleType { get; } = moduleType;

    public string ParameterOverrideText { get; } = parameterOverrideText;

    public bool HasWildcardConnection { get; set; }

    public bool HasCompleteConnectionList { get; set; } = true;

    public int TypeNameLine { get; set; }

    public int TypeNameColumn { get; set; }

    public HdlRangeExpressionNode? ArrayRange { get; private set; }

    public List<HdlExpressionAstNode> ParameterOverrideExpressions { get; } = [];

    /// <summary>Override names in source order; null for a positional override.</summary>
    public List<string> ParameterOverrideNames { get; } = [];

    public List<string> ParameterOverrideRawTexts { get; } = [];

    public List<bool> ParameterOverrideIsType { get; } = [];

    public void SetArrayRange(HdlRangeExpressionNode node) { ArrayRange = node; AddChild(node); }

    public void AddParameterOverride(string? name, HdlExpressionAstNode value, string rawText, bool isType)
    {
        // A positional override stores null here despite the non-nullable list type, so each name
        // keeps the same index as its expression.
        ParameterOverrideNames.Add(name!);
        ParameterOverrideRawTexts.Add(rawText ?? "");
        ParameterOverrideIsType.Add(isType);
        AddParameterOverrideExpression(value);
    }

    /// <summary>
    /// Fills only the expression list and the children; the name, raw text and type lists grow only
    /// through AddParameterOverride.
    /// </summary>
    public void AddParameterOverrideExpression(HdlExpressionAstNode value)
    {
        ParameterOverrideExpressions.Add(value);
        AddChild(value);
    }
}
