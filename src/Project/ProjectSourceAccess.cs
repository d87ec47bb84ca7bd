using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalnoLor.Project;

/// <summary>
/// Classifies HOW a project may touch a path before any caller reads it.
///
/// <para><b>Blocked paths stay on disk and in the project file.</b> An unresolvable or escaping
/// entry is REPORTED only. Nothing in this file removes an entry or overwrites the project
/// file.</para>
/// </summary>
/// <param name="Outcome">How the path may be used.</param>
/// <param name="AbsolutePath">The resolved path, or <c>null</c> when the entry is blocked and
/// resolution must not be attempted.</param>
/// <param name="StoredPath">The value exactly as recorded, for round-tripping unchanged.</param>
/// <param name="Reason">A user-safe sentence when the path cannot be used; <c>null</c>
/// otherwise. Project-controlled text, so it must stay a DIAGNOSTIC and never be assigned to a
/// process start info's FileName/Arguments or a shell string.</param>
internal readonly record struct ProjectSourceAccessDecision(
    ProjectSourceAccessOutcome Outcome,
    string? AbsolutePath,
    string StoredPath,
    string? Reason)
{
    /// <summary>True when the path may be opened or compiled, either inside the project or as an
    /// external reference.</summary>
    public bool IsAllowed => Outcome == ProjectSourceAccessOutcome.AllowedInsideProject
        || Outcome == ProjectSourceAccessOutcome.AllowedExternalReference;

    /// <summary>True when the path must not be used.</summary>
    public bool IsBlocked => !IsAllowed;

    /// <summary>
    /// The sentence an action reports when this access is refused, so the refusal explains itself.
    /// </summary>
    public string UserMessage => Reason ?? "This path cannot be used.";
}

/// <summary>
/// The place a path a project names is classified before anything reads it, and where the roots
/// an include may resolve under are collected.
/// </summary>
internal static class ProjectSourceAccess
{
    /// <summary>
    /// A stable diagnostic id for a member whose stored path escapes the project root.
    /// </summary>
    internal const string BlockedPathDiagnosticId = "PROJ0068";

    /// <summary>
    /// The title paired with <see cref="BlockedPathDiagnosticId"/>.
    /// </summary>
    internal const string BlockedPathDiagnosticTitle =
        "Project file path is outside the project";

    /// <summary>
    /// Classifies how <paramref name="storedPath"/> may be used under
    /// <paramref name="projectDirectory"/>.
    /// </summary>
    /// <remarks>
    /// An absolute path is an <b>external reference</b>, and deliberately so: only a
    /// project-relative path is held to the project folder, because an absolute path is exactly
    /// how a project legitimately names a file that lives elsewhere.
    /// </remarks>
    internal static ProjectSourceAccessDecision Evaluate(string? projectDirectory, string? storedPath)
    {
        ProjectPathResolution resolution = ProjectPathPolicy.Resolve(projectDirectory, storedPath);
        // The stored text is kept as given for round-tripping. Null becomes "".
        string stored = storedPath ?? "";

        switch (resolution.Kind)
        {
            // Inside the project: usable, and no explicit trust needed.
            case ProjectPathKind.ProjectRelative:
                return new ProjectSourceAccessDecision(
                    ProjectSourceAccessOutcome.AllowedInsideProject,
                    resolution.Absolute, stored, null);

            // Absolute: usable as a REFERENCE.
            case ProjectPathKind.ExternalAbsolute:
                return new ProjectSourceAccessDecision(
                    ProjectSourceAccessOutcome.AllowedExternalReference,
                    resolution.Absolute, stored, null);

            // NEVER silently repaired. The observable result is a diagnostic, not a resolution
            // and not a document.
            case ProjectPathKind.EscapesProjectRoot:
                // Absolute is null, so no caller can open an escaping entry from this decision.
                return new ProjectSourceAccessDecision(
                    ProjectSourceAccessOutcome.BlockedEscapesProjectRoot,
                    null, stored,
                    $"'{stored}' is stored as a project-relative path but points outside the project " +
                    "folder. RTLStation did not open it. The entry has been left in the project file " +
                    "unchanged - if the reference is deliberate, store it as a full path instead.");

            // Not a path at all.
            default:
                // Every kind not handled above lands here and is blocked. Resolve as shown yields
                // Invalid, ExternalAbsolute, ProjectRelative or EscapesProjectRoot only.
                return new ProjectSourceAccessDecision(
                    ProjectSourceAccessOutcome.BlockedInvalidPath,
                    null, stored,
                    $"'{stored}' is not a usable file path" +
                    (!string.IsNullOrEmpty(resolution.Reason)
                        ? ": " + resolution.Reason
                        : ".") +
                    " RTLStation did not open it, and the entry was left in the project file unchanged.");
        }
    }

    /// <summary>
    /// The roots an <b>include token</b> may resolve under: the project folder, the root source
    /// directory, every usable declared include directory and any given member roots, with
    /// duplicates (by comparison key) and empty entries skipped.
    /// </summary>
    internal static IReadOnlyList<string> BuildAllowedIncludeRoots(
        string? projectDirectory,
        IEnumerable<string>? declaredIncludeDirectories,
        string? rootSourceDirectory,
        IEnumerable<string>? memberRoots = null)
    {
        // Roots are added in order: project folder, root source directory, include directories,
        // member roots. The first spelling of a duplicate is the one kept.
        var roots = new List<string>();
        AddRoot(projectDirectory, roots);
        AddRoot(rootSourceDirectory, roots);

        // Declared include directories are skipped entirely when there is no project folder.
        if (declaredIncludeDirectories is not null && !string.IsNullOrWhiteSpace(projectDirectory))
        {
            foreach (string raw in declaredIncludeDirectories)
            {
                ProjectPathResolution resolution = ProjectIncludeDirectoryService.ResolveEntry(projectDirectory, raw);
                // Only usable resolutions add a root. Any other entry is dropped without a report
                // here.
                if (resolution.IsUsable && !string.IsNullOrEmpty(resolution.Absolute))
                {
                    AddRoot(resolution.Absolute, roots);
                }
            }
        }

        if (memberRoots is not null)
        {
            foreach (string memberRoot in memberRoots)
            {
                AddRoot(memberRoot, roots);
            }
        }

        return roots;
    }

    /// <summary>
    /// The folders holding analysable member sources that lie outside the project folder.
    ///
    /// <para>Blocked entries are skipped. The project directory is excluded because it is already
    /// a root. Each folder is listed once.</para>
    /// </summary>
    internal static IReadOnlyList<string> BuildMemberIncludeRoots(
        string? projectDirectory,
        IEnumerable<string>? storedMemberPaths)
    {
        var discovered = new List<string>();
        // Null input gives an empty list.
        if (storedMemberPaths is null)
        {
            return discovered;
        }

        string normalisedProject = ProjectPathPolicy.ComparisonKey(projectDirectory);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string stored in storedMemberPaths)
        {
            ProjectSourceAccessDecision decision = Evaluate(projectDirectory, stored);
            // Blocked entries, unresolved paths and files that are not analysable HDL sources
            // contribute no folder.
            if (decision.IsBlocked
                || string.IsNullOrEmpty(decision.AbsolutePath)
                || !RtlProjectFilePolicy.IsAnalyzableHdlSource(decision.AbsolutePath!))
            {
                continue;
            }

            string? containing;
            try
            {
                containing = Path.GetDirectoryName(decision.AbsolutePath);
            }
            catch (ArgumentException)
            {
                continue;
            }

            // A root path has no containing folder and is skipped.
            if (string.IsNullOrEmpty(containing))
            {
                continue;
            }

            // With no project folder, every containing folder counts as outside it.
            bool insideProject = normalisedProject.Length > 0
                && ProjectPathPolicy.IsContainedIn(containing, projectDirectory);
            if (insideProject)
            {
                continue;
            }

            // Duplicates are found by comparison key, so "C:\Ext" and "c:/ext/" are listed once,
            // in the first spelling seen.
            string key = ProjectPathPolicy.ComparisonKey(containing);
            if (key.Length == 0 || !seen.Add(key))
            {
                continue;
            }

            discovered.Add(containing);
        }

        return discovered;
    }

    /// <summary>
    /// True when a resolved path lies inside at least one of the allowed roots. An empty path or
    /// an empty root set is never allowed.
    /// </summary>
    internal static bool IsIncludeAllowed(string resolvedPath, IReadOnlyList<string>? allowedRoots)
    {
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            return false;
        }

        if (allowedRoots is null || allowedRoots.Count == 0)
        {
            return false;
        }

        foreach (string root in allowedRoots)
        {
            // Containment uses comparison keys, so case and separator style do not affect the
            // result.
            if (ProjectPathPolicy.IsContainedIn(resolvedPath, root))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Adds <paramref name="candidate"/> unless it is empty or its comparison path is
    /// already present — an empty canonical string is skipped, since admitting it widens the
    /// test to rooted absolute paths.</summary>
    private static void AddRoot(string? candidate, List<string> roots)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return;
        }

        string key = ProjectPathPolicy.ComparisonKey(candidate);
        if (key.Length == 0)
        {
            return;
        }

        // Existing roots are re-keyed on every call. The list stores the original spelling, not
        // the key.
        bool redundant =
            roots.Any(r => string.Equals(ProjectPathPolicy.ComparisonKey(r), key, StringComparison.Ordinal));
        if (!redundant)
        {
            roots.Add(candidate);
        }
    }
}
