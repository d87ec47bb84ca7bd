namespace TalnoLor.HdlEngine.Coverage;

/// <summary>How a rule's results respond to absent evidence. Presence-based
/// rules (a confirmed defect should either fire or not) and absence-based
/// rules (e.g. "every case has a default") read empty evidence opposite ways,
/// so one shared zero-finding policy cannot serve both — each rule owns its
/// declared language.</summary>
internal enum HdlRuleEvidenceRequirement
{
    PresenceBased,

    AbsenceBased,

    NotApplicable,
}

/// <summary>Strength of a rule's proof accounting. <c>Proven</c> requires a
/// dedicated fixture whose each case is asserted through the real
/// parser→lexer→referenced-file resolution→engine loading→public diagnostic
/// path — Linter-only, Compiler-only, Source-scan-only, and direct production
/// object construction are all explicitly non-proving. A rule measured only
/// against an external corpus or an audit snapshot is <c>Mapped</c> and must
/// keep a corpus-dependent empty-family caveat.</summary>
internal enum HdlRuleProofStatus
{
    /// <summary>
    /// Proven is the first member and therefore the default, so an unset status reads as the
    /// strongest proof; always set it explicitly.
    /// </summary>
    Proven,

    Mapped,

    Partial,

    Unsupported,

    Excluded,
}

/// <summary>Proof standards stronger than <see cref="HdlRuleProofStatus.Mapped"/>.
/// A rule with no standard yet needed stays <c>None</c>.</summary>
internal enum HdlRuleProofKind
{
    None,

    DedicatedFixtureSet,

    DedicatedProjectFixtureSet,

    GrammarManifestCase,

    /// <summary>A registered audit fixture exercises the rule.</summary>
    AuditFixturePresent,
}

/// <summary>
/// Unclassified is the default, so a skip nobody has classified stays distinct from every real
/// classification.
/// </summary>
internal enum HdlConservativeSkipClassification
{
    Unclassified,

    RequiredToAvoidFalsePositive,

    RemovableNow,

    InsufficientInformation,

    UnsupportedSemantics,

    ImplementationDebt,
}
