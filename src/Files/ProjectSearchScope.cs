using TalnoLor.Project;

namespace TalnoLor.Files;

/// <summary>
/// One stored project path resolved under the project directory.
/// </summary>
/// <param name="StoredPath">The raw <see cref="RtlProjectFile.FilePath"/> value.</param>
/// <param name="AbsolutePath">The resolved absolute path, or <c>null</c> when the path cannot be resolved without escaping the project
/// or is otherwise unusable.</param>
/// <param name="FileName">The base name of <paramref name="AbsolutePath"/> (or of the stored path when unresolved).</param>
/// <param name="DisplayPath">A short, stable location line for result rows. <c>(project root)</c> for files directly in the project directory.</param>
/// <param name="Exists">Whether the path resolved and the file is not marked as <see cref="RtlProjectFile.IsMissing"/>.</param>
internal sealed record ProjectSearchEntry(string StoredPath, string AbsolutePath, string FileName, string DisplayPath, bool Exists);

/// <summary>
/// Resolution of a project's files into search entries, used by Go to File and Search in Project. Every stored path is checked
/// against the project directory, and anything that escapes it (for example <c>..\..\Windows\win.ini</c> or an absolute path elsewhere)
/// is left unresolved instead of trusting the raw value.
/// </summary>
internal static class ProjectSearchScope
{
    /// <summary>
    /// Resolves every project file into an entry.
    /// </summary>
    /// <remarks>
    /// Every file with a stored path contributes an entry whether or not it resolves, so the Go-to-File list still shows files even when they cannot be read.
    /// </remarks>
    internal static IReadOnlyList<ProjectSearchEntry> Resolve(IEnumerable<RtlProjectFile> projectFiles, string projectDirectory)
    {
        if (projectFiles is null || string.IsNullOrEmpty(projectDirectory))
        {
            return System.Array.Empty<ProjectSearchEntry>();
        }

        List<ProjectSearchEntry> result = new();
        foreach (RtlProjectFile file in projectFiles)
        {
            if (file is null || string.IsNullOrEmpty(file.FilePath))
            {
                continue;
            }

            string? absolute = TryResolve(projectDirectory, file.FilePath);
            result.Add(new ProjectSearchEntry(
                StoredPath: file.FilePath,
                AbsolutePath: absolute,
                FileName: SafeFileName(absolute ?? file.FilePath),
                DisplayPath: DescribeLocation(absolute, projectDirectory),
                Exists: !file.IsMissing && absolute is not null));
        }

        return result;
    }

    /// <summary>
    /// The set of paths whose contents Search in Project should read: every resolved, existing, searchable text file.
    /// </summary>
    internal static IReadOnlyList<string> ContentCandidates(IEnumerable<ProjectSearchEntry> entries)
    {
        if (entries is null)
        {
            return System.Array.Empty<string>();
        }

        List<string> result = new();
        foreach (ProjectSearchEntry entry in entries)
        {
            string? absolute = entry.AbsolutePath;
            if (absolute is null || !entry.Exists || !TextFilePolicy.IsSearchableText(absolute))
            {
                continue;
            }

            result.Add(absolute);
        }

        return result;
    }

    /// <summary>
    /// Entries whose <em>file name</em> matches <paramref name="query"/>, for Go to File, ordered by file name and then location.
    /// Directory segments are not matched.
    /// </summary>
    internal static IReadOnlyList<ProjectSearchEntry> MatchByName(IEnumerable<ProjectSearchEntry> entries, string query)
    {
        if (entries is null || string.IsNullOrWhiteSpace(query))
        {
            return System.Array.Empty<ProjectSearchEntry>();
        }

        return entries
            .Where(e => SearchMatcher.FindMatches(e.FileName, query).Count > 0)
            .OrderBy(e => e.FileName, System.StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.DisplayPath, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Whether <paramref name="path"/> is one of the project's resolved files.
    /// </summary>
    internal static bool IsInScope(IEnumerable<ProjectSearchEntry> entries, string path)
    {
        if (entries is null || string.IsNullOrEmpty(path))
        {
            return false;
        }

        foreach (ProjectSearchEntry entry in entries)
        {
            string? absolute = entry.AbsolutePath;
            if (absolute is not null && RtlProjectFilePolicy.AreSameFile(absolute, path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a stored path against a project directory, returning <c>null</c> when it cannot be resolved without escaping the project.
    /// </summary>
    private static string? TryResolve(string projectDirectory, string storedPath)
    {
        TalnoLor.Project.ProjectSourceAccessDecision decision =
            TalnoLor.Project.ProjectSourceAccess.Evaluate(projectDirectory, storedPath);
        if (decision.IsBlocked)
        {
            return null;
        }

        try
        {
            return decision.AbsolutePath;
        }
        catch (System.Exception ex) when (ex is System.ArgumentException or System.IO.PathTooLongException or System.NotSupportedException)
        {
            return null;
        }
    }

    private static string DescribeLocation(string? absolutePath, string projectDirectory)
    {
        if (absolutePath is null)
        {
            return "(unresolved path)";
        }

        string? directory = System.IO.Path.GetDirectoryName(absolutePath);
        if (string.IsNullOrEmpty(directory))
        {
            return "(project root)";
        }

        string normalizedRoot = System.IO.Path.TrimEndingDirectorySeparator(RtlProjectFilePolicy.NormalizePath(projectDirectory));
        if (string.Equals(directory, normalizedRoot, System.StringComparison.OrdinalIgnoreCase))
        {
            return "(project root)";
        }

        string relative = normalizedRoot + System.IO.Path.DirectorySeparatorChar;
        if (directory.StartsWith(relative, System.StringComparison.OrdinalIgnoreCase))
        {
            return directory[relative.Length..];
        }

        return directory;
    }

    private static string SafeFileName(string path)
    {
        try
        {
            return System.IO.Path.GetFileName(path);
        }
        catch (System.ArgumentException)
        {
            return path;
        }
    }
}
