using System.Reflection;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.RuleEngine;

/// <summary>
/// Static inventory for every RTLStation-internal HDL diagnostic ID. Discovery is via
/// reflection over the diagnostic-ID constant classes; never a hand-maintained list.
/// This is an in-memory inventory and data-driven health check only.
/// </summary>
internal static class HdlDiagnosticRegistry
{
    /// <summary>
    /// Every diagnostic-ID constant class that holds RTLStation-internal diagnostic IDs.
    /// </summary>
    private static readonly Type[] IdCatalogTypes =
    {
        typeof(HdlPreprocessorDiagnosticId),
        typeof(LexerDiagnosticId),
        typeof(ParseDiagnosticId),
        typeof(SymbolDiagnosticId),
        typeof(HdlSemanticDiagnosticId),
        typeof(HdlRtlDiagnosticId),
    };

    /// <summary>
    /// Discovers every distinct RTLStation-internal diagnostic ID via reflection over
    /// <see cref="IdCatalogTypes"/>. Distinct by value; no fixed count assertion --
    /// the set is allowed to grow as new diagnostics are added elsewhere.
    /// </summary>
    public static IReadOnlyList<string> AllInternalDiagnosticIds()
    {
        // Values may repeat across catalog classes, so duplicates are kept here and removed below.
        var collected = new List<string>();
        foreach (var type in IdCatalogTypes)
        {
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // Only const strings qualify; static readonly fields are not literals and have no
                // raw constant value.
                if (field.FieldType == typeof(string) && field.IsLiteral && !field.IsInitOnly)
                {
                    collected.Add((string)field.GetRawConstantValue()!);
                }
            }
        }

        // Ordinal ordering keeps the output independent of culture, e.g. "HDLP0058" sorts before
        // "HDLW0016".
        return collected
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Classifies one internal diagnostic ID against <see cref="HdlDiagnosticRuleMapper"/>,
    /// <see cref="HdlDiagnosticFallbackCatalog"/>, and the rules loaded through
    /// <see cref="HdlRuleRegistry"/>. Never throws for a completely unknown ID -- an ID that
    /// is neither mapped nor fallback-listed simply reports <c>IsApproved == false</c>.
    /// </summary>
    public static HdlDiagnosticClassification Classify(string internalId)
    {
        // Loads the rules on first use so the existence checks below run against loaded rules.
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        // Exact ordinal match; if an ID is mapped twice, the first entry wins.
        var mapEntry = HdlDiagnosticRuleMapper.AllEntries.FirstOrDefault(e => e.InternalId == internalId);
        // A missing entry or absent ID becomes "", which makes the matching Has flag false.
        string verilogRuleId = mapEntry?.VerilogRuleId ?? "";
        string systemVerilogRuleId = mapEntry?.SystemVerilogRuleId ?? "";

        bool hasVerilog = verilogRuleId.Length > 0;
        bool hasSystemVerilog = systemVerilogRuleId.Length > 0;

        // The short-circuit skips the lookup for an empty ID; each ID is checked only in its own
        // language's rules.
        bool verilogRuleExists = hasVerilog && HdlRuleRegistry.GetRuleById(verilogRuleId, "verilog") != null;
        bool systemVerilogRuleExists = hasSystemVerilog && HdlRuleRegistry.GetRuleById(systemVerilogRuleId, "systemverilog") != null;

        // A mapped ID missing from the loaded rules does not count, so the ID falls through to the
        // fallback catalog.
        bool isApprovedMapped = (hasVerilog && verilogRuleExists) || (hasSystemVerilog && systemVerilogRuleExists);

        // True for any ID without an existing mapped rule, listed or not.
        bool isFallback = !isApprovedMapped;
        string? fallbackReason = null;
        if (isFallback)
        {
            // Stays null when the ID is not listed, which leaves IsApproved false.
            fallbackReason = HdlDiagnosticFallbackCatalog.Entries.FirstOrDefault(e => e.InternalId == internalId)?.Reason;
        }

        return new HdlDiagnosticClassification(
            InternalId: internalId,
            HasVerilogRule: hasVerilog,
            VerilogRuleId: verilogRuleId,
            VerilogRuleExists: verilogRuleExists,
            HasSystemVerilogRule: hasSystemVerilog,
            SystemVerilogRuleId: systemVerilogRuleId,
            SystemVerilogRuleExists: systemVerilogRuleExists,
            IsFallback: isFallback,
            FallbackReason: fallbackReason);
    }

    /// <summary>Classifies every distinct discovered internal diagnostic ID.</summary>
    public static IReadOnlyList<HdlDiagnosticClassification> ClassifyAll()
        => AllInternalDiagnosticIds().Select(Classify).ToList();
}
