namespace TalnoLor;

/// <summary>
/// A request to open a workspace file and place the caret at a line and
/// column, optionally selecting a range.
/// </summary>
internal sealed class SourceNavigationRequest
{
    public string FilePath { get; set; }
    /// <summary>
    /// With neither EndLine/EndColumn nor Length set, only the caret is placed and nothing is
    /// selected.
    /// </summary>
    public int Line { get; set; }
    public int Column { get; set; }

    /// <summary>End line of the symbol to select, when known.</summary>
    public int? EndLine { get; set; }

    /// <summary>End column of the symbol to select, when known.</summary>
    public int? EndColumn { get; set; }

    /// <summary>Selection length in characters, when reported instead of an end position.</summary>
    public int? Length { get; set; }

    /// <summary>
    /// The diagnostic the request came from, when there is one.
    /// </summary>
    public HdlSyntaxError? TrackedDiagnostic { get; set; }

    /// <summary>
    /// Requests are treated as references unless the caller sets another kind.
    /// </summary>
    public SourceNavigationTargetKind TargetKind { get; set; } = SourceNavigationTargetKind.Reference;

    /// <summary>The symbol the click resolved, when there is one.</summary>
    public string? SymbolName { get; set; }

    /// <summary>
    /// When supplied, the workspace root to navigate in rather than resolving one.
    /// </summary>
    public string? ProjectRoot { get; set; }

    /// <summary>Other places the finding points at, for the Problems panel.</summary>
    public IReadOnlyList<HdlRelatedLocation>? RelatedLocations { get; set; }

    /// <summary>Whether the editor should take keyboard focus once it is open.</summary>
    public bool FocusEditor { get; set; } = true;
}
