/*
 * Probes one folder-tree row on disk for existence and the read-only attribute, then places its
 * path relative to the open folder root so command rules can be decided without touching the disk
 * again.
 */
using TalnoLor.Project;

namespace TalnoLor.Files;

/// <summary>What the folder tree knows about one row when its commands are offered.</summary>
internal sealed record FolderItemContext(string Path, bool IsFile, bool Exists, bool IsRoot, bool IsReadOnly, bool IsUnderRoot)
{
    /// <summary>Examines the row's path against the open folder root.</summary>
    public static FolderItemContext Probe(string path, bool isFile, string? rootPath)
    {
        // If the probe throws, the row counts as missing and not read-only.
        bool exists, readOnly = false;
        try
        {
            // The isFile flag picks the check, so a folder path passed with isFile true reports
            // missing.
            exists = isFile ? File.Exists(path) : Directory.Exists(path);
            if (exists)
                readOnly = isFile
                    ? new FileInfo(path).IsReadOnly
                    : new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReadOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            exists = false;
        }
        // Only a folder can be the root. A missing root path makes both this and underRoot false.
        bool isRoot = !isFile && rootPath is not null && ProjectPathPolicy.AreSameFile(path, rootPath);
        bool underRoot = rootPath is not null && ProjectPathPolicy.IsContainedIn(path, rootPath);
        return new FolderItemContext(path, isFile, exists, isRoot, readOnly, underRoot);
    }
}
