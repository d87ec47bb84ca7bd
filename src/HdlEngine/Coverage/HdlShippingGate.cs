using System.Linq;
using System.Text.Json;
using TalnoLor.HdlEngine.Grammar.Features;
using TalnoLor.HdlEngine.RuleEngine;

namespace TalnoLor.HdlEngine.Coverage;

/// <summary>
/// Shipping qualification summary over the durable verification substrate. Evaluate() computes gates from the
/// live substrate sources — it is never a frozen constant set — and BuildManifestJson() serializes that computed
/// evidence.
/// </summary>
internal sealed record HdlShippingQualification(
    string Version,
    bool DiagnosticIntegrityValid,
    int UnapprovedIdCount,
    int DuplicateRuleIdCount,
    int BrokenRuleReferenceCount,
    int VerilogRuleCount,
    int SystemVerilogRuleCount,
    int ProjectRuleCount,
    int FeaturesSupported,
    int FeaturesPartial,
    int FeaturesUnsupported,
    int RulesImplemented,
    int RulesExcludedFromSyntaxChecking,
    int RulesAwaitingClosure,
    int RulesPendingChecker,
    int RulesWithCompleteFixtureSet,
    string ShippingStatus)
{
    /// <summary>
    /// Truth: every grounding gate (diagnostic integrity, unapproved ids, duplicate rule ids, broken rule
    /// references) holds over the live substrate.
    /// </summary>
    public bool GatesPassed =>
        DiagnosticIntegrityValid &&
        UnapprovedIdCount == 0 &&
        DuplicateRuleIdCount == 0 &&
        BrokenRuleReferenceCount == 0;
}

/// <summary>
/// The gate only reads the registries and catalogs. It holds no state of its own.
/// </summary>
internal static class HdlShippingGate
{
    /// <summary>
    /// Stable basename of the qualification manifest. The version lives inside the JSON (the record's Version
    /// field), never baked into the filename.
    /// </summary>
    public const string ManifestFileName = "QualificationManifest.json";

    /// <summary>
    /// Evaluates the shipping-qualification summary from the live substrate: per-id classifications vs. the
    /// registry, registry duplicates/broken references, syntax-catalog support counts, rule-catalog implementation
    /// counts, and fixture coverage. Derived per call — nothing is cached.
    /// </summary>
    public static HdlShippingQualification Evaluate()
    {
        // Initialize the registry first, because the duplicate ids, rule counts and capability
        // report below are all read from it.
        if (!HdlRuleRegistry.IsInitialized)
            HdlRuleRegistry.Initialize();

        var classifications = HdlDiagnosticRegistry.ClassifyAll();

        var unapprovedIdCount = classifications.Count(c => !c.IsApproved);
        var duplicateRuleIdCount = HdlRuleRegistry.DuplicateRuleIds.Count;
        // A classification counts once here even when both its Verilog and SystemVerilog
        // references are broken.
        var brokenRuleReferenceCount = classifications.Count(c =>
            (c.HasVerilogRule && !c.VerilogRuleExists) ||
            (c.HasSystemVerilogRule && !c.SystemVerilogRuleExists));

        // Diagnostic integrity: every registered diagnostic id classifies as approved/traceable, no
        // registry-wide duplicate rule ids, and no diagnostic carries a broken language rule reference.
        var diagnosticIntegrityValid = unapprovedIdCount == 0 && duplicateRuleIdCount == 0 && brokenRuleReferenceCount == 0;

        var featuresSupported = 0;
        var featuresPartial = 0;
        var featuresUnsupported = 0;
        // A feature whose SyntaxOverall is none of the three cases is not counted anywhere, so the
        // three totals can add up to less than the catalog size.
        foreach (var feature in HdlSyntaxFeatureCatalog.Features)
        {
            switch (feature.Support.SyntaxOverall)
            {
                case HdlFeatureSupport.Supported:
                    featuresSupported++;
                    break;
                case HdlFeatureSupport.Partial:
                    featuresPartial++;
                    break;
                case HdlFeatureSupport.Unsupported:
                    featuresUnsupported++;
                    break;
            }
        }

        // The status depends only on the integrity gates. Feature and rule counts never move a
        // build between Qualified and NotQualified.
        var shippingStatus = diagnosticIntegrityValid ? "QualifiedWithDocumentedLimitations" : "NotQualified";

        var capabilityReport = HdlRuleRegistry.CapabilityReport;
        // The version is a literal here, not read from the assembly, so it has to be changed by
        // hand.
        return new HdlShippingQualification(
            Version: "1.0.74",
            DiagnosticIntegrityValid: diagnosticIntegrityValid,
            UnapprovedIdCount: unapprovedIdCount,
            DuplicateRuleIdCount: duplicateRuleIdCount,
            BrokenRuleReferenceCount: brokenRuleReferenceCount,
            VerilogRuleCount: HdlRuleRegistry.GetRulesForLanguage("verilog").Count,
            SystemVerilogRuleCount: HdlRuleRegistry.GetRulesForLanguage("systemverilog").Count,
            ProjectRuleCount: HdlProjectDiagnosticCatalog.Entries.Count,
            FeaturesSupported: featuresSupported,
            FeaturesPartial: featuresPartial,
            FeaturesUnsupported: featuresUnsupported,
            RulesImplemented: capabilityReport.ImplementedCount,
            RulesExcludedFromSyntaxChecking: capabilityReport.ExcludedCount,
            RulesAwaitingClosure: HdlRuleDispositionCatalog.AwaitingClosure.Count,
            RulesPendingChecker: capabilityReport.MissingCheckerCount,
            RulesWithCompleteFixtureSet: HdlRuleFixtureCatalog.Entries.Count,
            ShippingStatus: shippingStatus);
    }

    /// <summary>
    /// Serializes the evaluated qualification summary as indented JSON with a trailing newline.
    /// </summary>
    public static string BuildManifestJson()
    {
        // Every call evaluates again, so two manifests built in one run reflect the live substrate
        // at each moment.
        var q = Evaluate();
        var dto = new
        {
            Version = q.Version,
            ShippingStatus = q.ShippingStatus,
            GatesPassed = q.GatesPassed,
            Gates = new
            {
                DiagnosticIntegrityValid = q.DiagnosticIntegrityValid,
                UnapprovedIdCount = q.UnapprovedIdCount,
                DuplicateRuleIdCount = q.DuplicateRuleIdCount,
                BrokenRuleReferenceCount = q.BrokenRuleReferenceCount
            },
            Counts = new
            {
                VerilogRuleCount = q.VerilogRuleCount,
                SystemVerilogRuleCount = q.SystemVerilogRuleCount,
                ProjectRuleCount = q.ProjectRuleCount
            },
            SyntaxFeatures = new
            {
                FeaturesSupported = q.FeaturesSupported,
                FeaturesPartial = q.FeaturesPartial,
                FeaturesUnsupported = q.FeaturesUnsupported
            },
            Rules = new
            {
                RulesImplemented = q.RulesImplemented,
                RulesExcludedFromSyntaxChecking = q.RulesExcludedFromSyntaxChecking,
                RulesAwaitingClosure = q.RulesAwaitingClosure,
                RulesPendingChecker = q.RulesPendingChecker,
                RulesWithCompleteFixtureSet = q.RulesWithCompleteFixtureSet
            }
        };

        // Default serializer options keep the PascalCase property names. The trailing newline is
        // added because the serializer does not write one.
        return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }) + "\n";
    }
}
