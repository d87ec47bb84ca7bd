/*
 * Holds an immutable snapshot of what is known about one HDL symbol at a source token: its
 * identity, type facts, dimensions, declaration site, elaboration data, constant and usage
 * details, and macro text. Every property is init-only, so instances are built with object
 * initializers or with-expressions, and any member left unset keeps the default shown here.
 * Several facts sit beside an HdlSymbolInfoState that qualifies them.
 */
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// As a record it compares by value, but the list properties compare by reference, so two snapshots
/// with equal contents in separately built lists are not equal.
/// </summary>
internal sealed record HdlSymbolInfo
{
    public string SymbolKey { get; init; } = "";

    public string ProjectId { get; init; } = "";

    public string FilePath { get; init; } = "";

    public long DocumentRevision { get; init; }

    public long AnalysisVersion { get; init; }

    /// <summary>
    /// Defaults to -1, so an instance built without an offset does not read as a token at offset 0.
    /// </summary>
    public int TokenStartOffset { get; init; } = -1;

    public int TokenLength { get; init; }

    /// <summary>
    /// Also defaults to -1, unlike DocumentRevision and AnalysisVersion, which default to 0.
    /// </summary>
    public long ElaborationRevision { get; init; } = -1;

    public string Name { get; init; } = "";

    public string KindLabel { get; init; } = "";

    public HdlSymbolKind Kind { get; init; } = HdlSymbolKind.Unknown;

    public bool IsDeclarationSite { get; init; }

    public string? DeclaredType { get; init; }

    public string? ResolvedType { get; init; }

    public HdlSymbolInfoState WidthState { get; init; }

    public int? WidthBits { get; init; }

    public string? WidthDetail { get; init; }

    public HdlSymbolInfoState SignednessState { get; init; }

    public string? Signedness { get; init; }

    public bool ValueRangeApplies { get; init; }

    public HdlValueRange? ValueRange { get; init; }

    public IReadOnlyList<HdlDimensionInfo> PackedDimensions { get; init; } = Array.Empty<HdlDimensionInfo>();

    public IReadOnlyList<HdlDimensionInfo> UnpackedDimensions { get; init; } = Array.Empty<HdlDimensionInfo>();

    public HdlSymbolInfoState DirectionState { get; init; }

    public string? Direction { get; init; }

    public HdlSymbolLocation? Declaration { get; init; }

    /// <summary>
    /// The other state properties take the enum's zero value, but this one starts as Unavailable,
    /// so DeclarationAvailable stays false until it is set.
    /// </summary>
    public HdlSymbolInfoState DeclarationState { get; init; } = HdlSymbolInfoState.Unavailable;

    public string? DeclarationNote { get; init; }

    public string ScopePath { get; init; } = "";

    public HdlElaborationState ElaborationState { get; init; }

    public IReadOnlyList<string> InstancePaths { get; init; } = Array.Empty<string>();

    public string? ModuleType { get; init; }

    public IReadOnlyList<HdlParameterOverrideInfo> ParameterOverrides { get; init; } = Array.Empty<HdlParameterOverrideInfo>();

    public IReadOnlyList<HdlParameterEffectiveValue> EffectiveValues { get; init; } = Array.Empty<HdlParameterEffectiveValue>();

    public HdlConstantInfo Constant { get; init; } = HdlConstantInfo.NotApplicable;

    public string? RuntimeValueNotice { get; init; }

    public HdlUsageCounts Usage { get; init; } = HdlUsageCounts.NotApplicable;

    public bool ReferencesAvailable { get; init; }

    public int ReferenceCount { get; init; }

    public string? MacroSignature { get; init; }

    public string? MacroBody { get; init; }

    public string? MacroExpansion { get; init; }

    /// <summary>
    /// A null Declaration makes the null-conditional yield null, which does not equal true, so this
    /// is true only when the state is Known and the location has a line.
    /// </summary>
    public bool DeclarationAvailable
        => DeclarationState == HdlSymbolInfoState.Known &&
           Declaration?.HasLine == true;
}
