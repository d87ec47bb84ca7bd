namespace TalnoLor.HdlEngine.Grammar;

/// <summary>
/// Honest per-family readiness recorded by the grammar registry.
/// </summary>
internal enum HdlGrammarProductionStatus
{
    /// <summary>
    /// Unknown is the default, so a family with no recorded status never reads as Complete.
    /// </summary>
    Unknown,

    Stub,

    Partial,

    Complete,
}
