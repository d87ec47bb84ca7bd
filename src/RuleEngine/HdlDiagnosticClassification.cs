namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// Data-driven health-check result for one internal diagnostic ID: whether it has a
/// dedicated rule mapping, whether that mapped rule actually exists in the loaded
/// Verilog/SystemVerilog rules, and (for fallback entries) the approved reason string.
/// </summary>
/// <param name="InternalId">The internal diagnostic ID, e.g. "HDLP0058".</param>
/// <param name="HasVerilogRule">True when a Verilog rule mapping is defined.</param>
/// <param name="VerilogRuleId">Empty when <paramref name="HasVerilogRule"/> is false.</param>
/// <param name="VerilogRuleExists">True only when <paramref name="VerilogRuleId"/> is actually present
/// in the loaded Verilog rules.</param>
/// <param name="HasSystemVerilogRule">True when a SystemVerilog rule mapping is defined.</param>
/// <param name="SystemVerilogRuleId">Empty when <paramref name="HasSystemVerilogRule"/> is false.</param>
/// <param name="SystemVerilogRuleExists">True only when <paramref name="SystemVerilogRuleId"/> is
/// actually present in the loaded SystemVerilog rules.</param>
/// <param name="IsFallback">True when this ID has no mapped rule that exists.</param>
/// <param name="FallbackReason">Non-null only when <paramref name="IsFallback"/> is true and the ID
/// is listed in <see cref="HdlDiagnosticFallbackCatalog"/>.</param>
internal sealed record HdlDiagnosticClassification(
    string InternalId,
    bool HasVerilogRule,
    string VerilogRuleId,
    bool VerilogRuleExists,
    bool HasSystemVerilogRule,
    string SystemVerilogRuleId,
    bool SystemVerilogRuleExists,
    bool IsFallback,
    string? FallbackReason)
{
    /// <summary>
    /// True when this ID is acceptable by some standard: it has at least one dedicated
    /// rule mapping that exists in the loaded rules, OR it is one of the approved
    /// fallback entries with a non-null reason.
    /// </summary>
    public bool IsApproved =>
        (HasVerilogRule && VerilogRuleExists) ||
        (HasSystemVerilogRule && SystemVerilogRuleExists) ||
        (IsFallback && FallbackReason != null);
}
