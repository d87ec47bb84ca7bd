namespace TalnoLor;

/// <summary>
/// The one project, folder or file named on the command line (or forwarded by a second instance),
/// validated; further arguments are counted and ignored.
/// </summary>
internal sealed record StartupOpenRequest(StartupOpenKind Kind, string Path, string Reason, int IgnoredArgumentCount)
{
    /// <summary>Reads the arguments: the first non-blank one is opened.</summary>
    public static StartupOpenRequest Parse(string[]? args)
    {
        var items = (args ?? []).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim().Trim('"')).ToList();
        if (items.Count == 0)
            return new(StartupOpenKind.None, "", "", 0);

        int ignored = items.Count - 1;
        string path;
        try { path = System.IO.Path.GetFullPath(items[0]); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new(StartupOpenKind.Unsupported, items[0], "The argument is not a valid path.", ignored);
        }

        var kind = DroppedItemRequest.ClassifyItem(path, out string reason) switch
        {
            DroppedItemKind.Project or DroppedItemKind.Folder => StartupOpenKind.Project,
            DroppedItemKind.EditorFile => StartupOpenKind.EditorFile,
            _ => StartupOpenKind.Unsupported,
        };
        return new(kind, path, reason, ignored);
    }
}
