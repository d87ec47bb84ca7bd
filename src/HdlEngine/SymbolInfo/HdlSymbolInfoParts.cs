/*
 * Immutable records that carry facts about one symbol: usage counts, a constant's value in several
 * radixes, and a parameter override's expression and effective value. Shared static instances
 * cover symbols whose counts or constant value are missing or do not apply.
 */
namespace TalnoLor.HdlEngine.SymbolInfo;

internal sealed record HdlUsageCounts(
    bool Available,
    int Drivers,
    int Readers,
    int PortConnections,
    bool IsPartial,
    string Basis,
    int UnclassifiedConnections = 0,
    HdlDriverEvidenceState DriverEvidence = HdlDriverEvidenceState.Complete)
{
    /// <summary>
    /// Unavailable and NotApplicable both set Available false and all counts to zero, and differ
    /// only in their Basis text.
    /// </summary>
    public static readonly HdlUsageCounts Unavailable = new(
        false,
        0,
        0,
        0,
        false,
        "Counts unavailable in the current analysis");

    public static readonly HdlUsageCounts NotApplicable = new(
        false,
        0,
        0,
        0,
        false,
        "Driver and reader counts do not apply to this symbol kind");

    /// <summary>
    /// Any DriverEvidence other than the default Complete marks Drivers as not authoritative.
    /// </summary>
    public bool DriverCountIsAuthoritative => DriverEvidence == HdlDriverEvidenceState.Complete;
}

internal sealed record HdlConstantInfo(
    HdlConstantValueState State,
    string? Display,
    string? Binary,
    string? Decimal,
    string? Hexadecimal,
    int? Width,
    bool? IsSigned,
    bool HasUnknownBits,
    bool HasHighImpedanceBits,
    string? UnresolvedReason)
{
    public static readonly HdlConstantInfo NotApplicable = new(
        HdlConstantValueState.NotApplicable,
        null,
        null,
        null,
        null,
        null,
        null,
        false,
        false,
        null);

    /// <summary>
    /// True only for a Known or PartiallyUnknown state with a non-empty Display, so
    /// PartiallyUnknown with a null Display yields false.
    /// </summary>
    public bool HasDisplayableValue =>
        State is HdlConstantValueState.Known or HdlConstantValueState.PartiallyUnknown &&
        !string.IsNullOrEmpty(Display);
}

/// <summary>
/// DeclaredDefault and OverrideLocation may be null, while OverrideExpression and EffectiveValue
/// are always given.
/// </summary>
internal sealed record HdlParameterOverrideInfo(
    string Name,
    bool IsExplicitOverride,
    bool IsPositional,
    string? DeclaredDefault,
    string OverrideExpression,
    string EffectiveValue,
    HdlSymbolInfoState EffectiveState,
    HdlSymbolLocation? OverrideLocation);
