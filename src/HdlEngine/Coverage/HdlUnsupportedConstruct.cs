namespace TalnoLor.HdlEngine.Coverage
{
    /// <summary>One construct the engine knowingly does not support, the diagnostic it reports instead, and why.</summary>
    internal sealed record HdlUnsupportedConstruct(
        string ConstructId,
        string DiagnosticId,
        string Reason);
}
