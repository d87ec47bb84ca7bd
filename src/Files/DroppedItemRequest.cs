/*
 * Classify drops blank paths and runs ClassifyItem once per path; ClassifyItem probes the disk for
 * a folder or a missing file, then checks the project extension and the workspace catalog. A
 * single item maps straight to an action. Among several items, any folder or project rejects the
 * whole drop, and otherwise supported files open while unsupported ones go to SkippedFiles. Reason
 * is empty unless the drop is rejected.
 */
using TalnoLor.Files;

namespace TalnoLor;

/// <summary>
/// What a drop of files or folders asks for: open files (skipping types RTLStation does not open),
/// open one folder, open one project, or nothing with the reason.
/// </summary>
internal sealed record DroppedItemRequest(
    DropActionKind Action,
    string Path,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> SkippedFiles,
    string Reason)
{
    private const string ProjectExtension = ".rtlstation";

    /// <summary>No drop in progress.</summary>
    public static DroppedItemRequest None { get; } = new(DropActionKind.None, "", [], [], "");

    /// <summary>Whether the drop opens something.</summary>
    public bool IsAcceptable => Action is DropActionKind.OpenFiles or DropActionKind.OpenFolder or DropActionKind.OpenProject;

    /// <summary>Classifies the dropped paths.</summary>
    public static DroppedItemRequest Classify(IReadOnlyList<string>? paths)
    {
        // A null list counts as empty, and blanks are dropped before counting, so one real path
        // plus blank entries is treated as a single drop.
        var items = (paths ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (items.Count == 0)
            return None;

        var kinds = items.Select(p => (Path: p, Kind: ClassifyItem(p, out string reason), Reason: reason)).ToList();
        if (kinds.Count == 1)
        {
            var (path, kind, reason) = kinds[0];
            return kind switch
            {
                DroppedItemKind.Project => new(DropActionKind.OpenProject, path, [], [], ""),
                DroppedItemKind.Folder => new(DropActionKind.OpenFolder, path, [], [], ""),
                DroppedItemKind.EditorFile => new(DropActionKind.OpenFiles, path, [path], [], ""),
                _ => new(DropActionKind.Rejected, path, [], [path], $"RTLStation cannot open '{path}'.\n\n{reason}"),
            };
        }

        // A mix such as two files and one folder is rejected, with every item listed as skipped
        // and the first item as Path.
        if (kinds.Any(k => k.Kind is DroppedItemKind.Project or DroppedItemKind.Folder))
            return new(DropActionKind.Rejected, items[0], [], items,
                "Drop one project, one folder, or any number of files - not a mix.");

        var files = kinds.Where(k => k.Kind == DroppedItemKind.EditorFile).Select(k => k.Path).ToList();
        var skipped = kinds.Where(k => k.Kind == DroppedItemKind.Unsupported).Select(k => k.Path).ToList();
        // The drop is rejected only when no file is supported. If one of three files is
        // unsupported, the other two open, the first of them becomes Path, and the third goes to
        // SkippedFiles.
        return files.Count == 0
            ? new(DropActionKind.Rejected, items[0], [], skipped, "None of the dropped files is of a type RTLStation opens.")
            : new(DropActionKind.OpenFiles, files[0], files, skipped, "");
    }

    /// <summary>The kind of one path, with the reason when it is unsupported.</summary>
    internal static DroppedItemKind ClassifyItem(string path, out string reason)
    {
        reason = "";
        try
        {
            // The folder test comes first; a path that is neither a folder nor an existing file is
            // unsupported. A probe failure passes its exception message on as the reason.
            if (Directory.Exists(path))
                return DroppedItemKind.Folder;
            if (!File.Exists(path))
            {
                reason = "The file does not exist.";
                return DroppedItemKind.Unsupported;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            reason = ex.Message;
            return DroppedItemKind.Unsupported;
        }

        // The project extension is compared case-insensitively and checked before the catalog, so
        // a project file is never opened as an editor file.
        if (string.Equals(System.IO.Path.GetExtension(path), ProjectExtension, StringComparison.OrdinalIgnoreCase))
            return DroppedItemKind.Project;
        if (FileTypeCatalog.CanOpenInWorkspace(path))
            return DroppedItemKind.EditorFile;
        // The policy's specific reason is preferred, with a generic sentence when it returns null.
        reason = TextFilePolicy.DescribeWhyNotOpenable(path) ?? "RTLStation does not open this file type.";
        return DroppedItemKind.Unsupported;
    }
}
