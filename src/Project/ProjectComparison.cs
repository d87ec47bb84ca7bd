/*
 * Compares two RtlProject descriptions and returns one ProjectDifference per field whose two sides
 * differ. Compare turns each field on each side into a display string, and AddIfDifferent keeps
 * the pair only when the two strings differ ordinally. Path lists are matched by
 * ProjectPathPolicy.ComparisonKey rather than by spelling, and sub-fields are sorted so that a
 * different ordering alone reports no change. AreEquivalent and Summarize are built on the list
 * that Compare returns.
 */
using System.IO;

namespace TalnoLor.Project;

/// <summary>
/// One differing field: its label plus the display text for each side, as produced by the Describe
/// helpers.
/// </summary>
internal readonly record struct ProjectDifference(string Field, string Mine, string Theirs);

/// <summary>Compares two project descriptions field by field. Paths are compared by their
/// comparison key.</summary>
internal static class ProjectComparison
{
    /// <summary>
    /// Fields are checked in a fixed order, and the result keeps that order, which Summarize then
    /// lists.
    /// </summary>
    internal static IReadOnlyList<ProjectDifference> Compare(RtlProject mine, RtlProject theirs)
    {
        var differences = new List<ProjectDifference>();
        // When either project is null, no field is compared, so the list comes back empty.
        if (mine is null || theirs is null)
        {
            return differences;
        }

        AddIfDifferent(differences, "Top module", mine.TopModuleName ?? "(none)", theirs.TopModuleName ?? "(none)");
        AddIfDifferent(differences, "Top module file", Display(mine.TopModuleFilePath), Display(theirs.TopModuleFilePath));
        AddIfDifferent(differences, "Project name", Display(mine.ProjectName), Display(theirs.ProjectName));
        CompareCollection(differences, "Project files",
            mine.RtlFiles.Select(f => f.FilePath),
            theirs.RtlFiles.Select(f => f.FilePath));
        // The arguments are swapped for the second call so that each side shows its own ordering.
        // For example, mine [a, b] and theirs [b, a] give "a > b" against "b > a".
        AddIfDifferent(differences, "Source order",
            DescribeSourceOrder(mine, theirs), DescribeSourceOrder(theirs, mine));
        AddIfDifferent(differences, "Compilation roles",
            DescribeCompilationRoles(mine), DescribeCompilationRoles(theirs));
        CompareCollection(differences, "Include directories", mine.IncludeDirectories, theirs.IncludeDirectories);
        // Only the counts are compared here, so editing an entry without changing how many there
        // are reports nothing.
        AddIfDifferent(differences, "Ignored diagnostics",
            $"{mine.IgnoredDiagnostics.Count}", $"{theirs.IgnoredDiagnostics.Count}");
        AddIfDifferent(differences, "Suppression rules",
            $"{mine.DiagnosticSuppressionRules.Count}", $"{theirs.DiagnosticSuppressionRules.Count}");
        AddIfDifferent(differences, "Module definition choices",
            DescribeModulePreferences(mine), DescribeModulePreferences(theirs));
        AddIfDifferent(differences, "IP components", DescribeIpComponents(mine), DescribeIpComponents(theirs));
        AddIfDifferent(differences, "Test files",
            DescribeTestFiles(mine), DescribeTestFiles(theirs));
        AddIfDifferent(differences, "Supported files",
            DescribeSupportedFiles(mine), DescribeSupportedFiles(theirs));
        AddIfDifferent(differences, "Language overrides",
            DescribeLanguageOverrides(mine), DescribeLanguageOverrides(theirs));
        AddIfDifferent(differences, "Notes",
            DescribeNotes(mine.Notes), DescribeNotes(theirs.Notes));
        AddIfDifferent(differences, "Automatic refresh",
            DescribeRefreshAfterChanges(mine.RefreshAfterChanges),
            DescribeRefreshAfterChanges(theirs.RefreshAfterChanges));
        AddIfDifferent(differences, "Workspace cache",
            DescribeUseWorkspaceCache(mine.UseWorkspaceCache),
            DescribeUseWorkspaceCache(theirs.UseWorkspaceCache));
        AddIfDifferent(differences, "File metadata",
            DescribeFileMetadata(mine), DescribeFileMetadata(theirs));
        // A missing metadata schema version shows as "-", so "3/-" and "3/1" count as different.
        AddIfDifferent(differences, "Schema version",
            $"{mine.SchemaVersion}/{mine.MetadataSchemaVersion?.ToString() ?? "-"}",
            $"{theirs.SchemaVersion}/{theirs.MetadataSchemaVersion?.ToString() ?? "-"}");
        return differences;
    }

    // The file metadata described for an equality check - path, id, fingerprint,
    // classification, index state and declared units, sorted by path.
    private static string DescribeFileMetadata(RtlProject project)
    {
        // Null text fields become empty and null unit lists become empty lists, so one file reads
        // like "key=id;fp;class;state;module:top@3,package:p@10".
        return string.Join("|", project.RtlFiles
            .OrderBy(f => ProjectPathPolicy.ComparisonKey(f.FilePath), StringComparer.Ordinal)
            .Select(f => $"{ProjectPathPolicy.ComparisonKey(f.FilePath)}=" +
                $"{f.Id ?? ""};{f.Fingerprint ?? ""};" +
                $"{f.Classification ?? ""};{f.IndexState ?? ""};" +
                string.Join(",", (f.DeclaredUnits ?? new()).Select(u => $"{u.Kind}:{u.Name}@{u.Line}"))));
    }

    /// <summary>
    /// Null is labelled separately, so an unset value and an explicit on or off count as different.
    /// </summary>
    private static string DescribeRefreshAfterChanges(bool? value)
        => value switch { true => "on", false => "off", null => "(application default)" };

    private static string DescribeUseWorkspaceCache(bool? value)
        => value switch { true => "on", false => "off", null => "(on, not set)" };

    /// <summary>
    /// Both projects count as equivalent when Compare returns an empty list, which includes the
    /// case where either one is null.
    /// </summary>
    internal static bool AreEquivalent(RtlProject mine, RtlProject theirs)
        => Compare(mine, theirs).Count == 0;

    /// <summary>A single line saying whether the two documents match.</summary>
    internal static string Summarize(IReadOnlyList<ProjectDifference> differences)
        => differences.Count switch
        {
            0 => "The two versions are identical.",
            1 => "1 difference: " + differences[0].Field + ".",
            _ => $"{differences.Count} differences: " +
                 string.Join(", ", differences.Select(d => d.Field)) + "."
        };

    /// <summary>
    /// An ordinal comparison means that values differing only in case are reported.
    /// </summary>
    private static void AddIfDifferent(List<ProjectDifference> into, string field, string mine, string theirs)
    {
        if (!string.Equals(mine, theirs, StringComparison.Ordinal))
        {
            into.Add(new ProjectDifference(field, mine, theirs));
        }
    }

    /// <summary>
    /// Only which entries are present is compared, not their order or how many times they repeat;
    /// entries that share a comparison key collapse into the first one seen.
    /// </summary>
    private static void CompareCollection(List<ProjectDifference> into, string field,
        IEnumerable<string> mine, IEnumerable<string> theirs)
    {
        // paths are matched by their comparison key, but the displayed spelling is kept
        var mineKeys = mine.GroupBy(ProjectPathPolicy.ComparisonKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var theirsKeys = theirs.GroupBy(ProjectPathPolicy.ComparisonKey, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // These are the entries whose key is missing from the other side, shown with their
        // original spelling.
        var onlyMine = mineKeys.Where(kv => !theirsKeys.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        var onlyTheirs = theirsKeys.Where(kv => !mineKeys.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        if (onlyMine.Count == 0 && onlyTheirs.Count == 0)
        {
            return;
        }

        // Each side's total counts distinct keys, not raw entries.
        into.Add(new ProjectDifference(field,
            Describe(mineKeys.Count, onlyMine, "only here"),
            Describe(theirsKeys.Count, onlyTheirs, "only on disk")));
    }

    /// <summary>
    /// With 5 exclusive entries out of 7 this gives "7 entries (5 only here: a.v, b.v, c.v, +2
    /// more)". With none exclusive it gives just the total.
    /// </summary>
    private static string Describe(int total, IReadOnlyList<string> exclusive, string label)
    {
        if (exclusive.Count == 0)
        {
            return $"{total} entries";
        }

        // only the file name of each path is shown
        string shown = string.Join(", ", exclusive.Take(3).Select(SafeName));
        string more = exclusive.Count > 3 ? $", +{exclusive.Count - 3} more" : "";
        return $"{total} entries ({exclusive.Count} {label}: {shown}{more})";
    }

    private static string DescribeModulePreferences(RtlProject project)
        => project.ModuleDefinitionPreferences.Count == 0
            ? "none"
            : string.Join(", ", project.ModuleDefinitionPreferences
                .OrderBy(p => p.ModuleName, StringComparer.Ordinal)
                .Select(p => p.ModuleName + " -> " + p.FilePath));

    private static string DescribeIpComponents(RtlProject project)
        => project.IpComponents.Count == 0
            ? "none"
            : string.Join(", ", project.IpComponents.OrderBy(n => n, StringComparer.Ordinal));

    /// <summary>Reports when two projects hold the same files in a different order - otherwise
    /// the file lists would sit apparently identical despite the order actually mattering.</summary>
    private static string DescribeSourceOrder(RtlProject project, RtlProject other)
    {
        var mine = project.RtlFiles.Select(f => ProjectPathPolicy.ComparisonKey(f.FilePath)).ToList();
        var theirs = other.RtlFiles.Select(f => ProjectPathPolicy.ComparisonKey(f.FilePath)).ToList();
        // When the two file sets differ, both sides return "same files" and no order difference is
        // added. The set difference is already reported under the project files.
        if (mine.Count != theirs.Count || !new HashSet<string>(mine, StringComparer.Ordinal).SetEquals(theirs))
        {
            return "same files";
        }

        // Identical sequences give "same order" on both sides, so only a real reordering creates
        // an entry.
        return mine.SequenceEqual(theirs, StringComparer.Ordinal) ? "same order" : string.Join(" > ", mine);
    }

    /// <summary>The per-file compilation roles, sorted by path.</summary>
    private static string DescribeCompilationRoles(RtlProject project)
    {
        // Files with no role are left out, so the roles are listed only where one is set.
        var roles = project.RtlFiles
            .Where(f => f.CompilationRole is not null)
            .Select(f => ProjectPathPolicy.ComparisonKey(f.FilePath) + "=" + f.CompilationRole!)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();
        return roles.Count == 0 ? "none set" : string.Join(", ", roles);
    }

    private static string DescribeSupportedFiles(RtlProject project) => DescribeMarked(project, f => f.IsSupportedFile);

    /// <summary>
    /// A null test flag counts as unmarked.
    /// </summary>
    private static string DescribeTestFiles(RtlProject project) => DescribeMarked(project, f => f.IsTestFile == true);

    /// <summary>
    /// Marked files are listed by comparison key in ordinal order, so the result depends only on
    /// which files are marked.
    /// </summary>
    private static string DescribeMarked(RtlProject project, Func<RtlProjectFile, bool> marked)
    {
        var paths = project.RtlFiles
            .Where(marked)
            .Select(f => ProjectPathPolicy.ComparisonKey(f.FilePath))
            .OrderBy(k => k, StringComparer.Ordinal).ToList();
        return paths.Count == 0 ? "none marked" : string.Join(", ", paths);
    }

    private static string DescribeLanguageOverrides(RtlProject project)
    {
        // Only files with an explicit language appear, each written as "key=language".
        var overrides = project.RtlFiles
            .Where(f => f.Language is not null)
            .Select(f => ProjectPathPolicy.ComparisonKey(f.FilePath) + "=" + f.Language!)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();
        return overrides.Count == 0 ? "none" : string.Join(", ", overrides);
    }

    private static string DescribeNotes(string notes)
    {
        if (string.IsNullOrEmpty(notes))
        {
            return "(none)";
        }
        // length plus a hash of the text, so any change to the notes shows up
        uint hash = 2166136261;
        foreach (char c in notes)
        {
            hash = (hash ^ c) * 16777619;
        }
        // Formatting uses the invariant culture so that the same text gives the same string on
        // every machine.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{notes.Length} characters ({hash:x8})");
    }

    /// <summary>
    /// Null, empty and whitespace-only values all display as "(none)" and so compare equal.
    /// </summary>
    private static string Display(string value) =>
        string.IsNullOrWhiteSpace(value) ? "(none)" : value;

    // a file's name, falling back to the path itself when there is no file name to show
    private static string SafeName(string path)
    {
        try
        {
            // A path ending in a separator has an empty file name, so the whole path is shown
            // instead.
            string name = Path.GetFileName(path);
            return name is { Length: > 0 } ? name : path;
        }
        catch (ArgumentException)
        {
            // If Path.GetFileName throws an ArgumentException, the raw path is shown in its place.
            return path;
        }
    }
}

/// <summary>The file-metadata fields of one project file.</summary>
internal sealed record ProjectFileMetadataEntry(
    string Fingerprint,
    List<RtlProjectDeclaredUnit> DeclaredUnits,
    string Classification,
    string IndexState);
