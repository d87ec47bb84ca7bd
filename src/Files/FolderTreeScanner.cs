/*
 * Lists files depth first from the root using an explicit stack: each popped folder's files are
 * added in name order and its subfolders are pushed. A visited set of canonical paths and the
 * reparse-point check skip linked or repeated folders. Unreadable folders, skipped links and the
 * depth cut are counted into the result instead of thrown.
 */
namespace TalnoLor.Files;

/// <summary>
/// Lists every file under a folder for the name search, within the scan limits: linked folders
/// (junctions, symbolic links) are not followed, and an unreadable folder is counted, not fatal.
/// </summary>
internal static class FolderTreeScanner
{
    public static FolderScanResult Scan(string root, FolderScanLimits limits, IFolderScanFileSystem fileSystem,
        CancellationToken token = default)
    {
        var files = new List<string>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hitFiles = false, hitDepth = false;
        int unreadable = 0, links = 0;

        try
        {
            // Probing the root first turns an unreadable root into an empty result with only its
            // first flag set.
            visited.Add(fileSystem.GetCanonicalPath(root));
            fileSystem.EnumerateDirectories(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new FolderScanResult(files, true, false, false, 0, 0);
        }

        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            var (directory, depth) = pending.Pop();
            List<string> subdirectories;
            try
            {
                foreach (string file in fileSystem.EnumerateFiles(directory).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                {
                    // This is checked before adding, so at most MaxFiles are kept: with MaxFiles
                    // 2, a third file ends the scan with the file flag set.
                    if (files.Count >= limits.MaxFiles)
                    {
                        hitFiles = true;
                        return new FolderScanResult(files, false, true, hitDepth, unreadable, links);
                    }
                    files.Add(file);
                }
                // Sorted descending because the stack reverses order: C, B, A are pushed, so A
                // pops first.
                subdirectories = fileSystem.EnumerateDirectories(directory).OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable++;
                continue;
            }

            foreach (string sub in subdirectories)
            {
                try
                {
                    if (fileSystem.GetDirectoryAttributes(sub).HasFlag(FileAttributes.ReparsePoint)
                        || !visited.Add(fileSystem.GetCanonicalPath(sub)))
                    {
                        links++;
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    unreadable++;
                    continue;
                }
                // The root is depth 0, so with MaxDepth 0 only the root's files are listed, and
                // any subfolder that is not a link sets the depth flag.
                if (depth + 1 > limits.MaxDepth)
                {
                    hitDepth = true;
                    continue;
                }
                pending.Push((sub, depth + 1));
            }
        }
        return new FolderScanResult(files, false, hitFiles, hitDepth, unreadable, links);
    }
}
