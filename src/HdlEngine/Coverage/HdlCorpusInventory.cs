using TalnoLor.HdlEngine.Grammar.Features;

namespace TalnoLor.HdlEngine.Coverage;

internal enum HdlAnalysisStage
{
    Parser,
    SymbolResolution,
    ReferenceResolution,
    TypeResolution,
    WidthAndSign,
    ConstantEvaluation,
    Elaboration,
    Hierarchy,
    DriverAnalysis,
    ProceduralSemantics,
    AssignmentCompatibility,
    PackageAndInterface,
    AssertionSemantics,
    ProjectChecks,
}

internal enum HdlCompatibilityExpectation
{
    Valid,
    Invalid,
    Limitation,
    Project,
}

/// <summary>Natural home of a synthetic corpus file. The two external corpora
/// keep their own layouts and manifests; their cases reference the order via
/// normal relative paths rather than being moved by this order.</summary>
internal enum HdlCorpusCategory
{
    VerilogHeavy,

    SystemVerilogHeavy,

    InterfaceAndPackageHeavy,

    ParameterAndGenerateHeavy,

    MacroHeavy,

    ClassConstraintCoverageSva,
}

/// <summary>Provenance defines ownership, update policy, and how a failure is
/// classified — fixtures of different origins are never mixed into one family
/// without this.</summary>
internal enum HdlCorpusProvenance
{
    /// <summary>Copied from an external open-source corpus. Owned by its
    /// external-corpus tag and pinned manifest; repaired only through the
    /// existing decision-record process, never through this order.</summary>
    VendoredThirdParty,

    /// <summary>Written for this qualification order; treated as first-party
    /// project code, with defects classifiable separately from findings in
    /// vendored third-party code.</summary>
    AuthoredForQualification,
}

/// <summary>Synthetic fixtures are not corpora and must never be measured
/// beside the external rule-corpus exposures they compensate for.</summary>
internal enum HdlRuleCorpusExposure
{
    /// <summary>
    /// None means the fixture is measured against no external rule corpus. This enum has no Flags
    /// attribute, so both corpora need the separate value ExternalBoth, not a combination.
    /// </summary>
    None,

    ExternalVerilog,

    ExternalSystemVerilog,

    ExternalBoth,
}

/// <summary>Classification taxonomy for corpus findings, aligned with the
/// stage-attribution model in <see cref="HdlGrammarCorpusFinding"/> so a
/// triage report never invents a parallel case taxonomy. A finding is not a
/// bug merely because it occurred during a corpus run.</summary>
internal enum HdlCorpusFindingDisposition
{
    ConfirmedDraviLiaDefect,

    ConfirmedRealSourceDefect,

    UnsupportedLanguageFeature,

    IntentionallyConservativeWarning,

    NeedsInvestigation,

    Uncategorized,
}

/// <summary>Corpus coverage is vertical: depth in one language region, never
/// breadth across unrelated projects. A
/// fixture advances exactly the categories it actually exercises — a file is
/// never credited with an axis its integration table does not cover.</summary>
[System.Flags]
internal enum HdlCorpusDiversityCategory
{
    /// <summary>
    /// Each member is a single bit, so one fixture can carry several categories; for example,
    /// Packages | Interfaces is 4 | 8 = 12. None (0) credits no axis, and a new member takes the
    /// next unused bit, 1 &lt;&lt; 9.
    /// </summary>
    None = 0,

    SynthesizableRtl = 1 << 0,

    Testbench = 1 << 1,

    Packages = 1 << 2,

    Interfaces = 1 << 3,

    Assertions = 1 << 4,

    ClockingBlocks = 1 << 5,

    Parameterised = 1 << 6,

    GenerateConstructs = 1 << 7,

    Classes = 1 << 8,
}
