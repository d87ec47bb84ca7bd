using System.Collections.Generic;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>The outcome of running one <see cref="HdlCompatibilityCase"/>.</summary>
internal sealed record HdlCompatibilityCaseResult(
    HdlCompatibilityCase Case,
    bool Passed,
    IReadOnlyList<string> ErrorIds,
    int DiagnosticCount,
    bool Crashed,
    string Detail);
