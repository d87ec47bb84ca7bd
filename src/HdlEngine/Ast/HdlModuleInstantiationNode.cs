namespace TalnoLor.HdlEngine.Ast;

/// <summary>An instantiation of a module: its type, parameter overrides and (as child) the instance.</summary>
internal sealed class HdlModuleInstantiationNode(string moduleType, string parameterOverrideText) : HdlAstNode
{
    private readonly List<HdlExpressionAstNode> _parameterOverrideExpressions = [];
    private readonly List<string?> _parameterOverrideNames = [];
    private readonly List<string> _parameterOverrideRawTexts = [];
    private readonly List<bool> _parameterOverrideIsType = [];

    public override HdlAstNodeKind Kind => HdlAstNodeKind.ModuleInstantiation;

    public string ModuleType { get; } = moduleType;

    public string ParameterOverrideText { get; } = parameterOverrideText;

    public bool HasWildcardConnection { get; set; }

    public bool HasCompleteConnectionList { get; set; } = true;

    public int TypeNameLine { get; set; }

    public int TypeNameColumn { get; set; }

    public HdlRangeExpressionNode? ArrayRange { get; private set; }

    /// <summary>Override values in source order; a positional override has a null name.</summary>
    public IReadOnlyList<HdlExpressionAstNode> ParameterOverrideExpressions => _parameterOverrideExpressions;

    public IReadOnlyList<string?> ParameterOverrideNames => _parameterOverrideNames;

    public IReadOnlyList<string> ParameterOverrideRawTexts => _parameterOverrideRawTexts;

    public IReadOnlyList<bool> ParameterOverrideIsType => _parameterOverrideIsType;

    public void SetArrayRange(HdlRangeExpressionNode node) { ArrayRange = node; AddChild(node); }

    public void AddParameterOverride(string? name, HdlExpressionAstNode value, string rawText, bool isType)
    {
        _parameterOverrideNames.Add(name);
        _parameterOverrideRawTexts.Add(rawText ?? "");
        _parameterOverrideIsType.Add(isType);
        AddParameterOverrideExpression(value);
    }

    public void AddParameterOverrideExpression(HdlExpressionAstNode value)
    {
        _parameterOverrideExpressions.Add(value);
        AddChild(value);
    }
}
