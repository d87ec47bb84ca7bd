/*
 * Mutable result carrying a success flag, resource name, optional error message and optional rule
 * set, plus two lists created empty.
 */
namespace TalnoLor.HdlEngine.RuleEngine;

internal sealed class HdlRuleValidationResult
{
    public bool Success { get; set; }
    public string ResourceName { get; set; } = "";
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Both lists are get-only, so callers add entries to them but cannot replace them.
    /// </summary>
    public List<string> Warnings { get; } = new();
    public List<HdlRuleIssue> InvalidRuleDefinitions { get; } = new();
    public HdlRuleSet? RuleSet { get; set; }
}
