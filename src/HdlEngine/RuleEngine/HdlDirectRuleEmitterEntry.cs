namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>A rule whose diagnostic is emitted under its own public id directly by one component, not through the diagnostic mapper.</summary>
internal sealed record HdlDirectRuleEmitterEntry(
    string RuleId,
    string EmitterType,
    bool RequiresProjectContext);
