using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>A defparam statement: the hierarchical path it names, the value it assigns and where it is written.</summary>
internal sealed record RtlProjectDefparamDirective(
    IReadOnlyList<string> PathSegments,
    string TargetText,
    HdlExpressionAstNode? ValueExpression,
    string FilePath,
    int Line,
    int Column)
{
    /// <summary>The value already evaluated where the defparam was collected (inside a generate scope).</summary>
    public long? PreEvaluatedValue { get; init; }

    /// <summary>
    /// This separates a pre-evaluated null from no pre-evaluation at all, which PreEvaluatedValue
    /// alone cannot tell apart.
    /// </summary>
    public bool HasPreEvaluatedValue { get; init; }

    /// <summary>Identifies the directive by where it is written: file, line, column and target.</summary>
    public string SourceKey => $"{FilePath}|{Line}|{Column}|{TargetText}";
}
