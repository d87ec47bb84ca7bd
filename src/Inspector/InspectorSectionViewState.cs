namespace TalnoLor.Inspector;

/// <summary>
/// Which Inspector sections the user folded, by section key. Sections are expanded unless
/// folded; the state is dropped when the Inspector shows a new target.
/// </summary>
internal sealed class InspectorSectionViewState
{
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    private string? _targetKey;

    public bool IsExpanded(string key) => !_collapsed.Contains(key);

    public void Toggle(string key)
    {
        // Remove returns false only when the key was absent, so a single call flips the section:
        // folded becomes expanded, expanded becomes folded.
        if (!_collapsed.Remove(key)) _collapsed.Add(key);
    }

    public void ResetIfNewTarget(string targetKey)
    {
        // The same target keeps its folds. The comparison is ordinal, so keys differing only in
        // case count as different targets.
        if (string.Equals(_targetKey, targetKey, StringComparison.Ordinal)) return;
        _targetKey = targetKey;
        _collapsed.Clear();
    }
}
