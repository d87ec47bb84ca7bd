using System.Globalization;

namespace TalnoLor.Inspector;

/// <summary>
/// What the Design Inspector is asked to show, and the document, analysis and elaboration
/// revisions it was asked against (-1 where a revision does not apply).
/// </summary>
internal sealed record InspectorSelectionRequest
{
    /// <summary>
    /// Kind stays None here, so HasTarget is false.
    /// </summary>
    public static readonly InspectorSelectionRequest None = new();

    public InspectorTargetKind Kind { get; init; } = InspectorTargetKind.None;
    public InspectorSelectionSource Source { get; init; }
    public string ProjectId { get; init; } = "";
    public Guid DocumentId { get; init; }
    public string FilePath { get; init; } = "";
    public long DocumentRevision { get; init; } = -1;
    public long AnalysisVersion { get; init; } = -1;
    public long ElaborationRevision { get; init; } = -1;
    public long HierarchyStamp { get; init; } = -1;
    public string? SymbolKey { get; init; }
    public string? ModuleName { get; init; }
    public string? InstanceName { get; init; }
    public string? InstancePath { get; init; }
    public int Line { get; init; }
    public int Column { get; init; }
    public string DisplayName { get; init; } = "";

    public bool HasTarget => Kind != InspectorTargetKind.None;

    /// <summary>The target alone, without the revisions: two requests for the same thing share it.</summary>
    public string Identity => string.Join('|',
        Kind, FilePath, SymbolKey ?? "", ModuleName ?? "", InstanceName ?? "", InstancePath ?? "",
        Line.ToString(CultureInfo.InvariantCulture), Column.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Revisions, Source, ProjectId, DocumentId and DisplayName do not take part in this
    /// comparison. A null request never matches.
    /// </summary>
    public bool SameTarget(InspectorSelectionRequest? other)
        => other is not null && string.Equals(Identity, other.Identity, StringComparison.Ordinal);

    /// <summary>
    /// Invariant culture keeps numbers free of group separators. Null names print as empty, and the
    /// instance path is preferred over the bare instance name.
    /// </summary>
    public string DescribeForLog() => string.Create(CultureInfo.InvariantCulture,
        $"kind={Kind} source={Source} file={FilePath} line={Line} col={Column} symbol={SymbolKey} module={ModuleName} instance={InstancePath ?? InstanceName} docRev={DocumentRevision} analysis={AnalysisVersion} elab={ElaborationRevision}");
}
