/*
 * Scans a folder tree depth-first with an explicit stack, reading each folder's files and
 * subfolders and keeping the files the project file policy admits as candidates. Each candidate
 * carries its normalized path, its path relative to the root, its role and whether the project
 * already lists it. Cancellation is checked before each folder is read and returns what was found
 * so far, and progress is reported after each folder that could be read. A root that cannot be
 * resolved, found or read yields a failed result with a message and empty lists.
 */
using System.IO;

namespace TalnoLor.Import
{
    /// <summary>Scans a folder tree for the files a project can hold, for the Add Folder review.</summary>
    internal static class FolderDiscoveryService
    {
        /// <summary>
        /// Walks <paramref name="rootPath"/> (links to other folders are not followed) and lists every
        /// admissible project file, marking those already in <paramref name="existingPaths"/>. Folders that
        /// cannot be read are listed and skipped; a root that cannot be read fails the scan.
        /// </summary>
        internal static FolderImportResult Discover(string rootPath, IReadOnlySet<string> existingPaths,
            IProgress<FolderImportProgress>? progress, CancellationToken cancellationToken)
        {
            string root;
            try
            {
                // GetFullPath resolves a relative path against the current directory, so relative
                // paths and messages are based on an absolute root; malformed input becomes a
                // failed result instead of an exception.
                root = Path.GetFullPath(rootPath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return Failed(rootPath, $"'{rootPath}' is not a valid folder path: {ex.Message}");
            }

            if (!Directory.Exists(root))
                return Failed(root, $"The folder '{root}' does not exist.");

            var candidates = new List<FolderImportCandidate>();
            var inaccessible = new List<string>();
            int directories = 0, files = 0;
            // An explicit stack instead of recursion keeps deep trees from growing the call stack.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                if (cancellationToken.IsCancellationRequested)
                    return new FolderImportResult(root, candidates, directories, files, inaccessible, WasCanceled: true);

                string directory = pending.Pop();
                string[] entries, subdirectories;
                try
                {
                    entries = Directory.GetFiles(directory);
                    subdirectories = Directory.GetDirectories(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The root is popped first, so directories is still zero only when the root
                    // itself cannot be read; any later unreadable folder is recorded in
                    // inaccessible and the scan goes on.
                    if (directories == 0)
                        return Failed(root, $"The folder '{root}' could not be read: {ex.Message}");
                    inaccessible.Add(directory);
                    continue;
                }

                directories++;
                // Files are visited in case-insensitive name order, so candidates come out in a
                // stable order within each folder.
                foreach (string file in entries.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    files++;
                    if (!RtlProjectFilePolicy.IsAdmissibleProjectFile(file)) continue;
                    string normalized = RtlProjectFilePolicy.NormalizePath(file);
                    candidates.Add(new FolderImportCandidate(normalized, Path.GetRelativePath(root, normalized),
                        RtlProjectFilePolicy.ClassifyFile(file), existingPaths.Contains(normalized)));
                }

                // Subfolders are pushed in descending order so the stack pops them in ascending
                // order: a, b and c are pushed as c, b, a, and a is scanned next. Reparse points
                // such as symbolic links and junctions are never pushed, so linked folders are not
                // entered.
                foreach (string sub in subdirectories.OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    if (!new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(sub);
                }

                // Reported once per folder that was read, after its files are counted; unreadable
                // folders report nothing.
                progress?.Report(new FolderImportProgress(directory, directories, files, candidates.Count));
            }

            return new FolderImportResult(root, candidates, directories, files, inaccessible);
        }

        private static FolderImportResult Failed(string root, string message) =>
            new(root, [], 0, 0, [], RootFailed: true, FailureMessage: message);
    }
}
