/*
 * Reads a file list into a plan of its lines without adding anything to the project. Each line is
 * stripped of comments, surrounding whitespace and quotes; empty lines and option lines are
 * dropped without an entry. The rest get environment variables expanded, are resolved against the
 * list's folder, and are classified against earlier lines, the project's member paths, the
 * admissible file types and the disk.
 */
using System.IO;

namespace TalnoLor.ProjectImport
{
    /// <summary>
    /// Reads an ".f"-style file list: one source per line, relative to the list's folder, with "//" and "#"
    /// comments; tool options ("+incdir+...", "-f ...", "-v ...") are not sources and are skipped.
    /// </summary>
    internal static class ProjectFileListPlanner
    {
        /// <summary>Classifies each source line against the files already in the project.</summary>
        internal static ProjectFileListPlan Plan(string listPath, string text, IReadOnlySet<string> memberPaths)
        {
            // Relative lines resolve against the folder of the list itself, not the current
            // directory.
            string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(listPath)) ?? "";
            var entries = new List<ProjectFileListEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting on '\n' alone leaves the '\r' of CRLF lines, which the Trim below removes.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Comments are cut before quotes are trimmed, so a '#' or "//" inside a quoted
                // path ends the line there.
                string line = StripComment(lines[i]).Trim().Trim('"');
                // Options such as "-f other.f" are skipped, not followed, and leave no entry in
                // the plan.
                if (line.Length == 0 || line[0] is '+' or '-') continue;

                string? full;
                try
                {
                    string expanded = Environment.ExpandEnvironmentVariables(line);
                    // Example: a list at C:\proj\lists\a.f with the line ../rtl/top.v resolves to
                    // C:\proj\rtl\top.v.
                    full = Path.GetFullPath(Path.IsPathFullyQualified(expanded) ? expanded : Path.Combine(baseDirectory, expanded));
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    entries.Add(new ProjectFileListEntry(i + 1, line, null, ProjectFileListStatus.InvalidPath));
                    continue;
                }

                // The first matching check wins: a second line naming the same path is Repeated
                // even if the file is missing; only resolved paths enter the seen set.
                ProjectFileListStatus status =
                    !seen.Add(full) ? ProjectFileListStatus.Repeated
                    : memberPaths.Contains(full) ? ProjectFileListStatus.AlreadyInProject
                    : !RtlProjectFilePolicy.IsAdmissibleProjectFile(full) ? ProjectFileListStatus.Unsupported
                    : !File.Exists(full) ? ProjectFileListStatus.Missing
                    : ProjectFileListStatus.New;
                // Line numbers are 1-based, matching what the details text shows.
                entries.Add(new ProjectFileListEntry(i + 1, line, full, status));
            }

            return new ProjectFileListPlan(listPath, entries);
        }

        private static string StripComment(string line)
        {
            int slash = line.IndexOf("//", StringComparison.Ordinal);
            if (slash >= 0) line = line[..slash];
            int hash = line.IndexOf('#');
            return hash >= 0 ? line[..hash] : line;
        }
    }
}
