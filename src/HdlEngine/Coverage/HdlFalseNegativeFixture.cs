namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>One fixture pair for a conservative skip: the source the rule must stay silent on, and the nearby source it must still fire on.</summary>
    internal sealed record HdlFalseNegativeFixture(
        string SkipId,
        string SilentFixture,
        string FiringFixture);
}
