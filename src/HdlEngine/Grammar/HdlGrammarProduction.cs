namespace TalnoLor.HdlEngine.Grammar;

/// <summary>One production of the language grammar (IEEE 1364-2005 / 1800-2023 BNF name) and the rule ids that check it.</summary>
internal sealed record HdlGrammarProduction(
    string Name,
    string Language,
    HdlGrammarProductionStatus Status,
    IReadOnlyList<string> SafeRuleIds);
