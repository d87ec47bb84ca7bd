using TalnoLor.Project;

namespace TalnoLor.Files;

/// <summary>The folder tree's expanded rows, selection and scroll anchor, kept across a reload.</summary>
internal sealed record FolderTreeState(
    IReadOnlyList<string> ExpandedPaths,
    string? SelectedPath,
    string? ActiveFilePath,
    string? TopVisiblePath,
    string? SearchQuery)
{
    private readonly HashSet<string> _expanded = new(ExpandedPaths.Select(ProjectPathPolicy.ComparisonKey));

    public bool IsExpanded(string path) => _expanded.Contains(ProjectPathPolicy.ComparisonKey(path));

    /// <summary>The same state after <paramref name="oldPath"/> was renamed to <paramref name="newPath"/>.</summary>
    public FolderTreeState Remap(string oldPath, string newPath)
    {
        string? Move(string? path)
        {
            if (path is null || !ProjectPathPolicy.IsContainedIn(path, oldPath))
                return path;
            string relative = Path.GetRelativePath(oldPath, path);
            return relative == "." ? newPath : Path.Combine(newPath, relative);
        }
        return new FolderTreeState(ExpandedPaths.Select(p => Move(p)!).ToList(), Move(SelectedPath), Move(ActiveFilePath),
            Move(TopVisiblePath), SearchQuery);
    }
}
