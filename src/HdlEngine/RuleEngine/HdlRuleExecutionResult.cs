namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>Counts of one rule run over a file: the rules that can run for its language, those pending a checker, and the findings.</summary>
    internal sealed record HdlRuleExecutionResult(int ExecutableRuleCount, int PendingRuleCount, int DiagnosticCount);
}
