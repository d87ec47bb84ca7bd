using TalnoLor.Project;

namespace TalnoLor.Files;

/// <summary>Which folder tree commands apply to a row; the context menu and the keyboard shortcuts ask the same rules.</summary>
internal static class FolderCommandAvailability
{
    public static bool CanOpen(FolderItemContext ctx) => ctx.Exists;

    public static bool CanRevealInExplorer(FolderItemContext ctx) => ctx.Exists;

    /// <summary>New files and folders go into an existing, writable folder.</summary>
    public static bool CanCreateIn(FolderItemContext ctx) => ctx.Exists && !ctx.IsFile && !ctx.IsReadOnly;

    /// <summary>The open folder itself is neither renamed nor deleted from inside the tree.</summary>
    public static bool CanRename(FolderItemContext ctx) => ctx.Exists && !ctx.IsRoot && !ctx.IsReadOnly;

    public static bool CanDelete(FolderItemContext ctx) => ctx.Exists && !ctx.IsRoot && !ctx.IsReadOnly;

    public static bool CanRefresh(bool folderOpen) => folderOpen;

    public static bool CanCopyFullPath(FolderItemContext ctx) => !string.IsNullOrEmpty(ctx.Path);

    public static bool CanCopyRelativePath(FolderItemContext ctx, string? rootPath) => BuildRelativePath(ctx.Path, rootPath) != null;

    /// <summary>The path relative to the open folder ("." for the folder itself), or null outside it.</summary>
    public static string? BuildRelativePath(string path, string? rootPath)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath) || !ProjectPathPolicy.IsContainedIn(path, rootPath))
            return null;
        return Path.GetRelativePath(rootPath, path);
    }
}
