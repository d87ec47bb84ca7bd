using System.IO;
using TalnoLor.Project;

namespace TalnoLor
{
    /// <summary>Maps paths under a renamed or moved file or folder onto its new location.</summary>
    internal static class PathRemapper
    {
        /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies below it.</summary>
        internal static bool IsUnderRoot(string? path, string? root) => ProjectPathPolicy.IsContainedIn(path, root);

        /// <summary>The path moved from under <paramref name="oldRoot"/> to under <paramref name="newRoot"/>, or null when it is not under the old root.</summary>
        internal static string? Remap(string path, string oldRoot, string newRoot)
        {
            if (!IsUnderRoot(path, oldRoot)) return null;
            string fullPath = Path.GetFullPath(path);
            // Trimming the separator lets "C:\a\" and "C:\a" give the same length for the cut
            // below.
            string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(oldRoot));
            // The +1 skips the separator after the root, e.g. root C:\a and path C:\a\b\x.v give
            // "b\x.v".
            string rest = fullPath.Length > fullRoot.Length ? fullPath[(fullRoot.Length + 1)..] : "";
            // A path equal to the old root maps to the new root itself.
            return rest.Length == 0 ? Path.GetFullPath(newRoot) : Path.GetFullPath(Path.Combine(newRoot, rest));
        }
    }
}
