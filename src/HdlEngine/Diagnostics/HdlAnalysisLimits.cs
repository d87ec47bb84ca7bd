namespace TalnoLor.HdlEngine.Diagnostics;

/// <summary>How much semantic analysis a request earns. Parse diagnostics are
/// never suppressed at any level; semantic diagnostics shrink in step.</summary>
internal enum HdlAnalysisLevel
{
    Full,
    LimitedStructural,
    Disabled,
}

internal static class HdlAnalysisLimits
{
    /// <summary>
    /// These are const values, so each use copies the number in at compile time; a change takes
    /// effect only where the reading code is rebuilt.
    /// </summary>
    public const int MaxDiagnosticsPerAnalysis = 200;
    public const int MaxParserRecursionDepth = 256;
    public const int MaxGenerateNestingDepth = 64;
    public const int MaxSvaExpressionDepth = 64;
}
