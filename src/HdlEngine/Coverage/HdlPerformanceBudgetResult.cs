namespace TalnoLor.HdlEngine.Coverage;

// Summary: Maps one performance benchmark to its baseline, time budget, allocation ceiling, and pass/fail state.
internal sealed record HdlPerformanceBudgetResult(
    string BenchmarkName,
    double BaselineMs,
    double CurrentMs,
    double AllowedRegressionPercent,
    long BaselineAllocatedBytes,
    long CurrentAllocatedBytes,
    double AllowedAllocationRegressionPercent,
    bool Passed);
