namespace TalnoLor.HdlEngine.Parser;

/// <summary>An expression parsed from a token list and the diagnostics found on the way.</summary>
internal sealed record HdlExpressionParseResult(ExpressionSyntax Expression, IReadOnlyList<ParseDiagnostic> Diagnostics);
