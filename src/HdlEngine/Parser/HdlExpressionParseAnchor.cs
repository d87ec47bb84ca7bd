namespace TalnoLor.HdlEngine.Parser;

/// <summary>Where an expression starts, for diagnostics on an empty token list.</summary>
internal readonly record struct HdlExpressionParseAnchor(int Line, int Column);
