using System.IO;

namespace TalnoLor.ProjectImport
{
    /// <summary>Tells the file lists (".f"-style command files naming sources) apart from sources picked for a project.</summary>
    internal static class ProjectImportSources
    {
        /// <summary>
        /// Path.GetExtension includes the dot. The comparison ignores case, so "list.F" counts.
        /// </summary>
        private static readonly string[] FileListExtensions = [".f", ".vc"];

        /// <summary>True when the path names a file list to import rather than a source.</summary>
        internal static bool IsImportSource(string path) =>
            !string.IsNullOrWhiteSpace(path)
            && FileListExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    }
}
