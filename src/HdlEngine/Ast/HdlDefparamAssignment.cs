namespace TalnoLor.HdlEngine.Ast;

/// <summary>One hierarchical assignment of a defparam statement.</summary>
internal sealed record HdlDefparamAssignment(
    IReadOnlyList<string> PathSegments,
    string TargetText,
    HdlExpressionAstNode? ValueExpression,
    int Line,
    int Column);
