/*
 * Immutable records describe what the Design Inspector shows for a selection. InspectorContext
 * groups a language label, display path, analysis status text, state and optional partial reason.
 * InspectorSnapshot holds one selected item's content; its defaults describe an empty panel.
 * Factory methods build Loading, Error and Unavailable snapshots from a request. StateLabel,
 * StateDescription and AccessibleName derive display text from State and the matching reason
 * field, and AsStale re-marks a finished snapshot.
 */
using System.Text;

namespace TalnoLor.Inspector;

internal sealed record InspectorContext(
    string LanguageLabel,
    string DisplayPath,
    string AnalysisStatusText,
    InspectorState State,
    string? PartialReason);

internal sealed record InspectorSnapshot
{
    /// <summary>
    /// Shared all-default instance with State Empty; it cannot be altered because every property is
    /// init-only.
    /// </summary>
    public static readonly InspectorSnapshot Empty = new();

    public InspectorSelectionRequest Request { get; init; } = InspectorSelectionRequest.None;
    public string Title { get; init; } = "";
    public string KindLabel { get; init; } = "";
    public InspectorState State { get; init; } = InspectorState.Empty;
    public IReadOnlyList<InspectorSection> Overview { get; init; } = Array.Empty<InspectorSection>();
    public IReadOnlyList<InspectorSection> Declaration { get; init; } = Array.Empty<InspectorSection>();
    public IReadOnlyList<InspectorParameterSummary> Parameters { get; init; } = Array.Empty<InspectorParameterSummary>();
    public IReadOnlyList<InspectorPortSummary> Ports { get; init; } = Array.Empty<InspectorPortSummary>();
    public string? ParametersNote { get; init; }
    public string? PortsNote { get; init; }
    public string? PartialReason { get; init; }
    public string? ErrorText { get; init; }
    public string? UnavailableReason { get; init; }
    public InspectorSourceLink? DeclarationTarget { get; init; }
    public InspectorReferenceSet References { get; init; } = InspectorReferenceSet.Empty;
    public InspectorInstanceConnectivity Connectivity { get; init; } = InspectorInstanceConnectivity.None;
    public InspectorModuleSummary ModuleSummary { get; init; } = InspectorModuleSummary.None;
    public InspectorSignalTrace Trace { get; init; } = InspectorSignalTrace.None;
    public InspectorIncludeSummary Includes { get; init; } = InspectorIncludeSummary.None;
    /// <summary>
    /// True when either the instance connectivity or the module summary is present.
    /// </summary>
    public bool HasConnectivity => Connectivity.IsPresent || ModuleSummary.IsPresent;
    public bool HasTrace => Trace.IsPresent;
    public bool IsInstance { get; init; }

    /// <summary>
    /// Short label; Empty and any undefined enum value both yield an empty string.
    /// </summary>
    public string StateLabel => State switch
    {
        InspectorState.Empty => "",
        InspectorState.Loading => "Loading",
        InspectorState.Current => "Current",
        InspectorState.Partial => "Partial",
        InspectorState.Stale => "Stale",
        InspectorState.Error => "Error",
        InspectorState.Unavailable => "Unavailable",
        _ => "",
    };

    /// <summary>
    /// A reason field is used only when non-empty, so null or "" falls back to the generic
    /// sentence. For example, Partial with PartialReason "x" gives "Partial: x".
    /// </summary>
    public string StateDescription => State switch
    {
        InspectorState.Empty => "Nothing is selected.",
        InspectorState.Loading => "Loading the selected item.",
        InspectorState.Current => "Current: this matches the latest analysis.",
        InspectorState.Partial => PartialReason is { Length: > 0 } p
            ? $"Partial: {p}"
            : "Partial: some information is unavailable or unresolved.",
        InspectorState.Stale => "Stale: this came from an earlier analysis and may no longer describe the source.",
        InspectorState.Error => ErrorText is { Length: > 0 } e ? $"Error: {e}" :
            "Error: this item could not be inspected.",
        InspectorState.Unavailable => UnavailableReason is { Length: > 0 } u ? $"Unavailable: {u}" :
            "Unavailable: this information is not computed for the selected item.",
        _ => "",
    };

    public string AccessibleName
    {
        get
        {
            // Empty returns early and skips Title. For Title "top", KindLabel "Module" and
            // Current, the result is "Design Inspector, top, Module. Current: this matches the
            // latest analysis."; the kind part is dropped when KindLabel is empty.
            if (State == InspectorState.Empty) return "Design Inspector, nothing selected.";
            var sb = new StringBuilder(160);
            sb.Append("Design Inspector, ").Append(Title);
            if (KindLabel.Length > 0) sb.Append(", ").Append(KindLabel);
            sb.Append(". ").Append(StateDescription);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Only the request, title and state are set, so every section, list and summary keeps its
    /// empty default.
    /// </summary>
    public static InspectorSnapshot Loading(InspectorSelectionRequest request) => new()
    {
        Request = request,
        Title = request.DisplayName,
        State = InspectorState.Loading,
    };

    /// <summary>
    /// A null or empty message makes StateDescription use the generic error sentence.
    /// </summary>
    public static InspectorSnapshot Error(InspectorSelectionRequest request, string? message) => new()
    {
        Request = request,
        Title = request.DisplayName,
        State = InspectorState.Error,
        ErrorText = message,
    };

    public static InspectorSnapshot Unavailable(InspectorSelectionRequest request, string kindLabel, string? reason) => new()
    {
        Request = request,
        Title = request.DisplayName,
        KindLabel = kindLabel,
        State = InspectorState.Unavailable,
        UnavailableReason = reason,
    };

    /// <summary>
    /// Returns the same instance if already Stale; otherwise it returns a copy that keeps all
    /// content. The Stale description ignores every reason field.
    /// </summary>
    public InspectorSnapshot AsStale() => State == InspectorState.Stale ? this : this with { State = InspectorState.Stale };
}
