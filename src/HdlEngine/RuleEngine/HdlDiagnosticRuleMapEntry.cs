/*
 * Immutable positional record holding three string ids, compared by value as records are.
 */
namespace TalnoLor.HdlEngine.RuleEngine
{
    internal sealed record HdlDiagnosticRuleMapEntry(
        string InternalId,
        string VerilogRuleId,
        string SystemVerilogRuleId);
}
