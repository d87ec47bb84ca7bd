namespace TalnoLor.Inspector;

/// <summary>
/// The include relationships of one file as the Inspector shows them: who includes it and
/// through which chains, what it includes, and its unresolved includes, or why none are known.
/// </summary>
internal sealed record InspectorIncludeSummary
{
    /// <summary>
    /// Empty instance: no file path and no reason, so IsPresent is false.
    /// </summary>
    public static readonly InspectorIncludeSummary None = new();

    public string FilePath { get; init; } = "";

    public string DisplayPath { get; init; } = "";

    /// <summary>Why the relationships are not known, or null.</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Direct includers, one edge per `include line.</summary>
    public IReadOnlyList<RtlIncludeEdge> Includers { get; init; } = Array.Empty<RtlIncludeEdge>();

    /// <summary>
    /// Kept apart from Includers, which holds one edge per include line rather than one per file.
    /// </summary>
    public int IncluderFileCount { get; init; }

    /// <summary>Include chains from a file nothing includes down to this file (capped).</summary>
    public IReadOnlyList<RtlIncludeChain> Chains { get; init; } = Array.Empty<RtlIncludeChain>();

    /// <summary>Chains found, including those past the cap; a lower bound when the search was truncated.</summary>
    public int ChainCount { get; init; }

    public bool ChainSearchTruncated { get; init; }

    /// <summary>Shortest distance to a file nothing includes, or null when none is reached.</summary>
    public int? Depth { get; init; }

    /// <summary>Files this file includes directly, one edge per `include line.</summary>
    public IReadOnlyList<RtlIncludeEdge> Includes { get; init; } = Array.Empty<RtlIncludeEdge>();

    public int DirectIncludeCount { get; init; }

    public int TransitiveIncludeCount { get; init; }

    public IReadOnlyList<RtlUnresolvedIncludeRef> Unresolved { get; init; } = Array.Empty<RtlUnresolvedIncludeRef>();

    /// <summary>
    /// A summary that carries only an UnavailableReason still counts as present, so the reason can
    /// be shown without a file.
    /// </summary>
    public bool IsPresent => FilePath.Length > 0 || UnavailableReason is { Length: > 0 };
}
