using System.IO;
using System.Text;

namespace TalnoLor.Project;

/// <summary>
/// The one policy for project paths: the portable stored form (project-relative with '/' inside the
/// project folder, absolute outside it), how a stored path resolves, and the key paths are compared by.
/// </summary>
internal static class ProjectPathPolicy
{
    /// <summary>A key two spellings of the same path share: full path for rooted paths, '/' separators,
    /// no trailing separator, composed Unicode, case-folded (project paths are compared case-insensitively).</summary>
    internal static string ComparisonKey(string? path)
    {
        // Null, empty and whitespace all key to "", which the comparisons below treat as no path,
        // so they never match anything.
        if (string.IsNullOrWhiteSpace(path)) return "";
        string text = path.Trim();
        try
        {
            // Only fully qualified paths are expanded, which collapses "." and "..". A relative
            // path is keyed as written, so "src/a.v" and the full path of the same file get
            // different keys. If expansion throws, the trimmed text is used.
            if (Path.IsPathFullyQualified(text)) text = Path.GetFullPath(text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        text = text.Replace('\\', '/');
        while (text.StartsWith("./", StringComparison.Ordinal)) text = text[2..];
        // A drive root like "C:/" and a lone "/" keep their slash. "C:\Src\" keys as "c:/src".
        if (text.Length > 1 && text.EndsWith('/') && !text.EndsWith(":/", StringComparison.Ordinal)) text = text.TrimEnd('/');
        // An input of only slashes trims to nothing and is keyed as "/".
        if (text.Length == 0) text = "/";
        // FormC makes a decomposed accented letter key the same as its precomposed form.
        // Lower-casing then makes "C:\Src\Top.V" and "c:/src/top.v" equal.
        return text.Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>True when both paths name the same file.</summary>
    internal static bool AreSameFile(string? pathA, string? pathB)
    {
        string a = ComparisonKey(pathA);
        // Two empty keys are never the same file.
        return a.Length > 0 && string.Equals(a, ComparisonKey(pathB), StringComparison.Ordinal);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies below it.</summary>
    internal static bool IsContainedIn(string? path, string? root)
    {
        string p = ComparisonKey(path);
        string r = ComparisonKey(root);
        if (p.Length == 0 || r.Length == 0) return false;
        if (string.Equals(p, r, StringComparison.Ordinal)) return true;
        // The added "/" stops "/a/bc" counting as below "/a/b". The key already ends in '/' only
        // for a root such as "/" or "c:/".
        return p.StartsWith(r.EndsWith('/') ? r : r + "/", StringComparison.Ordinal);
    }

    /// <summary>True when a canonical stored path is the canonical folder or lies below it.</summary>
    internal static bool IsStoredPathWithin(string? storedPath, string? folder)
    {
        // Plain ordinal comparison with no normalising, so both arguments must already be in
        // canonical stored form.
        if (string.IsNullOrEmpty(storedPath) || string.IsNullOrEmpty(folder)) return false;
        return string.Equals(storedPath, folder, StringComparison.Ordinal)
            || storedPath.StartsWith(folder + "/", StringComparison.Ordinal);
    }

    /// <summary>The stored form of a path: relative with '/' when it lies inside the project folder, else the full path.</summary>
    internal static string ToStoredPath(string? projectDirectory, string path)
    {
        string full;
        try
        {
            // With no project folder, a relative path is expanded against the process's current
            // directory.
            full = Path.GetFullPath(string.IsNullOrWhiteSpace(projectDirectory) ? path : Path.Combine(projectDirectory, path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be expanded is returned unchanged.
            return path;
        }

        if (string.IsNullOrWhiteSpace(projectDirectory) || !IsContainedIn(full, projectDirectory)) return full;
        // For example, project "C:\p" and path "src\a.v" give "src/a.v". The project folder itself
        // becomes ".".
        return Path.GetRelativePath(Path.GetFullPath(projectDirectory), full).Replace('\\', '/');
    }

    /// <summary>Resolves a stored path: an absolute path is an external reference, a relative one must stay inside the project folder.</summary>
    internal static ProjectPathResolution Resolve(string? projectDirectory, string? storedPath)
    {
        string stored = storedPath ?? "";
        if (string.IsNullOrWhiteSpace(stored))
            return new ProjectPathResolution(ProjectPathKind.Invalid, null, stored, "The path is empty.");
        // '\0' is tested separately as well as through the platform's invalid-character list.
        if (stored.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || stored.Contains('\0'))
            return new ProjectPathResolution(ProjectPathKind.Invalid, null, stored, "The path contains characters that are not allowed.");

        try
        {
            // Fully qualified is tested before rooted. A rooted but not fully qualified path, such
            // as "\x" or "C:x" on Windows, would otherwise be taken as absolute.
            if (Path.IsPathFullyQualified(stored))
                return new ProjectPathResolution(ProjectPathKind.ExternalAbsolute, Path.GetFullPath(stored), stored, null);
            if (Path.IsPathRooted(stored))
                return new ProjectPathResolution(ProjectPathKind.Invalid, null, stored, "The path is relative to a drive or root rather than to the project.");
            if (string.IsNullOrWhiteSpace(projectDirectory))
                return new ProjectPathResolution(ProjectPathKind.Invalid, null, stored, "The project has no folder to resolve a relative path against.");

            // Backslashes become the platform separator, so a path stored on Windows resolves
            // elsewhere too.
            string full = Path.GetFullPath(Path.Combine(projectDirectory, stored.Replace('\\', Path.DirectorySeparatorChar)));
            // Containment is tested after ".." has been collapsed, so "../x" is reported as
            // escaping.
            return IsContainedIn(full, projectDirectory)
                ? new ProjectPathResolution(ProjectPathKind.ProjectRelative, full, stored, null)
                : new ProjectPathResolution(ProjectPathKind.EscapesProjectRoot, null, stored, "The relative path leaves the project folder.");
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return new ProjectPathResolution(ProjectPathKind.Invalid, null, stored, ex.Message);
        }
    }

    /// <summary>The full path of a relative stored path that leaves the project folder, or null when it is not one.</summary>
    internal static string? TryResolveEscapingRelative(string? projectDirectory, string? storedPath)
    {
        // Rooted paths give null because an absolute path is an external reference rather than an
        // escape.
        if (string.IsNullOrWhiteSpace(projectDirectory) || string.IsNullOrWhiteSpace(storedPath) || Path.IsPathRooted(storedPath))
            return null;
        try
        {
            string full = Path.GetFullPath(Path.Combine(projectDirectory, storedPath.Replace('\\', Path.DirectorySeparatorChar)));
            return IsContainedIn(full, projectDirectory) ? null : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
