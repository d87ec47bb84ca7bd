namespace TalnoLor.HdlEngine.RuleEngine
{
    /// <summary>A rule entry of a rule pack that is invalid: where it stands and what is wrong with it.</summary>
    internal sealed record HdlRuleIssue(string ResourceName, int Index, string RuleId, string Problem);
}
