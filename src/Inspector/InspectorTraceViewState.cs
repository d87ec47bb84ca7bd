namespace TalnoLor.Inspector;

/// <summary>Which rows of a trace (or include) tree the user folded; forgotten when another trace is shown.</summary>
internal sealed class InspectorTraceViewState
{
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    private string? _origin;

    public IReadOnlySet<string> CollapsedKeys => _collapsed;

    /// <summary>
    /// The identity pairs target and hierarchy stamp, so a rebuilt hierarchy for the same target
    /// also clears the folds. The invariant culture keeps the stamp text independent of locale.
    /// </summary>
    public void ResetIfNewTrace(InspectorTraceHierarchy hierarchy)
        => ResetIfNewOrigin(hierarchy.TargetIdentity + "|" + hierarchy.HierarchyStamp.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public void ResetIfNewOrigin(string identity)
    {
        // An identical identity keeps the folds. The first call always resets, because the stored
        // origin is still null.
        if (string.Equals(_origin, identity, StringComparison.Ordinal)) return;
        _origin = identity;
        _collapsed.Clear();
    }

    /// <summary>Folds or unfolds a row; false when it already was in that state.</summary>
    public bool SetExpanded(string key, bool expanded)
        => expanded ? _collapsed.Remove(key) : _collapsed.Add(key);
}
