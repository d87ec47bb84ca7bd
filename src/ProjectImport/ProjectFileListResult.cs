/*
 * Builds the report of one file-list import from the plan and the admission results of the
 * candidates that were tried. Admission failures are gathered by path first, then the plan's
 * entries are walked in list order to count each status and write a detail line for the ones worth
 * reporting. The counts form the console line; the dialog adds up to 20 detail lines when
 * something was missing, unsupported or invalid.
 */
using System.IO;

namespace TalnoLor.ProjectImport
{
    /// <summary>What importing one file list did: the console line, the per-line details and the dialog text when something was skipped.</summary>
    internal sealed record ProjectFileListResult(string ConsoleLine, IReadOnlyList<string> DetailLines, bool HasProblems, string DialogText)
    {
        /// <summary>Joins the plan of a list with the admission result of each candidate that was added.</summary>
        internal static ProjectFileListResult Build(ProjectFileListPlan plan, IReadOnlyList<string> candidates, IReadOnlyList<RtlFileAdmissionResult> admissions)
        {
            // Candidates and admissions are matched by index; items past the end of the shorter
            // list are ignored.
            var rejected = new Dictionary<string, RtlFileAdmissionResult>(StringComparer.OrdinalIgnoreCase);
            int added = 0, existing = 0;
            for (int i = 0; i < candidates.Count && i < admissions.Count; i++)
            {
                // AlreadyExists joins the plan's AlreadyInProject count, so both show as "already
                // in project".
                if (admissions[i] == RtlFileAdmissionResult.Success) added++;
                else if (admissions[i] == RtlFileAdmissionResult.AlreadyExists) existing++;
                else rejected[candidates[i]] = admissions[i];
            }

            var details = new List<string>();
            int missing = 0, unsupported = 0, invalid = 0, repeated = 0;
            foreach (ProjectFileListEntry entry in plan.Entries)
            {
                switch (entry.Status)
                {
                    // AlreadyInProject and Repeated lines are counted but get no detail line.
                    case ProjectFileListStatus.AlreadyInProject: existing++; break;
                    case ProjectFileListStatus.Repeated: repeated++; break;
                    case ProjectFileListStatus.Missing: missing++; details.Add($"line {entry.Line}: '{entry.Text}' was not found."); break;
                    case ProjectFileListStatus.Unsupported: unsupported++; details.Add($"line {entry.Line}: '{entry.Text}' is not a supported project file."); break;
                    case ProjectFileListStatus.InvalidPath: invalid++; details.Add($"line {entry.Line}: '{entry.Text}' is not a valid path."); break;
                    // A New line is reported only when its path was rejected, and counts as
                    // unsupported; e.g. three New lines with admissions Success, Success and a
                    // failure give "2 file(s) added, 1 unsupported".
                    case ProjectFileListStatus.New when entry.FullPath is { } full && rejected.TryGetValue(full, out var why):
                        unsupported++; details.Add($"line {entry.Line}: '{entry.Text}' was rejected ({why})."); break;
                }
            }

            // The added count always appears, even when it is 0; the other parts only when
            // non-zero.
            var parts = new List<string> { $"{added} file(s) added" };
            if (existing > 0) parts.Add($"{existing} already in project");
            if (repeated > 0) parts.Add($"{repeated} repeated");
            if (missing > 0) parts.Add($"{missing} missing");
            if (unsupported > 0) parts.Add($"{unsupported} unsupported");
            if (invalid > 0) parts.Add($"{invalid} invalid");
            string name = Path.GetFileName(plan.ListPath);
            string consoleLine = $"Add files from list '{name}': {string.Join(", ", parts)}.";
            // Existing and repeated lines are not problems; without problems the dialog text
            // equals the console line.
            bool problems = missing + unsupported + invalid > 0;
            // With 25 detail lines the dialog shows the first 20 followed by "... and 5 more."
            string dialog = problems
                ? consoleLine + "\n\n" + string.Join("\n", details.Take(20)) + (details.Count > 20 ? $"\n... and {details.Count - 20} more." : "")
                : consoleLine;
            return new ProjectFileListResult(consoleLine, details, problems, dialog);
        }
    }
}
