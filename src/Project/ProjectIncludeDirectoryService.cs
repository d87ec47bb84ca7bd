using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace TalnoLor.Project;

/// <summary>
/// Validation and normalization for the project's include directories.
///
/// This service is the single point that turns typed and default-discovered text into the portable
/// stored form the whole application uses.
/// </summary>
internal static class ProjectIncludeDirectoryService
{
    /// <summary>
    /// Describes every entry of a stored list on demand.
    ///
    /// Builds the display model from the stored paths rather than mirroring an editor collection,
    /// so there is exactly one source of truth for the entries themselves.
    /// </summary>
    /// <param name="directoryExists">Optional override for an injectable filesystem (tests only).</param>
    internal static IReadOnlyList<ProjectIncludeDirectory> Describe(
        IEnumerable<string> stored, string? projectDirectory, Func<string, bool>? directoryExists = null)
    {
        // Falls back to the real filesystem when no probe is injected.
        directoryExists ??= Directory.Exists;
        var described = new List<ProjectIncludeDirectory>();
        // A null list yields an empty result rather than an exception.
        if (stored is null)
        {
            return described;
        }

        foreach (var entry in stored)
        {
            var resolution = ResolveEntry(projectDirectory, entry);
            if (!resolution.IsUsable)
            {
                // Unusable entries are never probed on disk. They keep a null absolute path and
                // carry the resolution's reason.
                described.Add(new ProjectIncludeDirectory(entry, null, resolution.Kind, Exists: false, resolution.Reason));
                continue;
            }

            bool exists;
            // A failed probe marks this one entry missing instead of aborting the description of
            // the whole list.
            try
            {
                exists = directoryExists(resolution.Absolute!);
            }
            catch (Exception ex) when (IsExpectedFailure(ex))
            {
                exists = false;
            }

            described.Add(new ProjectIncludeDirectory(entry, resolution.Absolute, resolution.Kind, exists, null));
        }

        return described;
    }

    /// <summary>
    /// Validates a directory the user chose or typed before it is added to the list.
    ///
    /// Returns null when the path may be added, otherwise a short reason shown in place of silence.
    /// The check is compositional: every candidate carries the same guarantees as an entry read back
    /// from disk, because it is normalized to the same portable form first.
    /// </summary>
    /// <param name="existing">
    /// Stored entries already in the list, so the same directory cannot be added under two spellings.
    /// </param>
    /// <param name="fileExists">Optional override for an injectable filesystem (tests only).</param>
    internal static string? ValidateForAdd(
        string? candidate, string? projectDirectory, IEnumerable<string> existing, Func<string, bool>? fileExists = null)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return "Enter a directory path.";
        }

        // The candidate is trimmed here. Entries in the existing list are resolved as stored,
        // without trimming.
        var resolution = ResolveEntry(projectDirectory, candidate.Trim());
        if (!resolution.IsUsable)
        {
            return resolution.Reason ?? "That path cannot be used.";
        }

        // Duplicates are found by resolved path with an ordinal key comparison, so two spellings
        // of one directory collide.
        var key = ProjectPathPolicy.ComparisonKey(resolution.Absolute!);
        foreach (var entry in existing)
        {
            var other = ResolveEntry(projectDirectory, entry);
            // Existing entries that fail to resolve are skipped, so an invalid entry never blocks
            // adding a valid one.
            if (other.Absolute is not null &&
                string.Equals(ProjectPathPolicy.ComparisonKey(other.Absolute), key, StringComparison.Ordinal))
            {
                return $"'{entry}' already refers to that directory.";
            }
        }

        // A directory that does not exist yet is allowed: sources may be added to immediately after
        // checkout, and the entry is reported as missing rather than refused.
        fileExists ??= File.Exists;
        try
        {
            // Only a file at the path is refused. A missing path passes, because File.Exists is
            // false for it.
            if (fileExists(resolution.Absolute!))
            {
                return "That path is a file. Include paths must be directories.";
            }
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            // Unreadable is not a contradiction of directory-ness; the entry is accepted.
        }

        return null;
    }

    /// <summary>
    /// Resolves a stored entry, including explicitly-written outside-project relative paths.
    ///
    /// The portable policy rejects every relative path that leaves the project root. That CLI rule
    /// is sound for data paths, but an include directory is different: Verilog points a project at
    /// its parent tree. An entry this service
    /// wrote itself (below) is therefore resolved relative to the project's own directory rather
    /// than being discarded.
    /// </summary>
    internal static ProjectPathResolution ResolveEntry(string? projectDirectory, string stored)
    {
        var resolution = ProjectPathPolicy.Resolve(projectDirectory, stored);
        // Only an escaping relative path gets the second attempt. Every other kind is returned
        // exactly as the portable policy decided.
        if (resolution.Kind != ProjectPathKind.EscapesProjectRoot)
        {
            return resolution;
        }

        var escaped = ProjectPathPolicy.TryResolveEscapingRelative(projectDirectory, stored);
        return escaped is null
            ? resolution
            : new ProjectPathResolution(ProjectPathKind.ExternalRelative, escaped, stored, Reason: null);
    }

    /// <summary>
    /// Converts a chosen directory into the portable stored form.
    ///
    /// A directory under the project is stored relative. One outside its parent chain is stored
    /// absolute: the portable relative rules forbid escaping the root, so forcing it relative would
    /// either fail or silently rewrite the user's intent.
    ///
    /// A relative result that climbs above the project's parent is refused and stored absolute.
    /// `Path.GetRelativePath` answers relative to any base and only reports an escape for a different
    /// root, so a choice under a sibling of the project's parent comes back as
    /// <c>../siblings/dir</c> — which the portable policy rightly refuses on the next open, losing
    /// the entry. Storing absolute trades portability for correctness and says exactly what it did.
    /// </summary>
    internal static string ToStoredPath(string? projectDirectory, string absoluteDirectory)
    {
        try
        {
            // Trims a trailing separator so "dir/" and "dir" store identically. If trimming
            // throws, the input is used unchanged.
            absoluteDirectory = Path.TrimEndingDirectorySeparator(absoluteDirectory);
        }
        catch (ArgumentException)
        {
        }

        var stored = ProjectPathPolicy.ToStoredPath(projectDirectory, absoluteDirectory);
        // A relative result from the policy is already in portable form and needs no climb check.
        if (!Path.IsPathRooted(stored))
        {
            return stored;
        }

        try
        {
            // A null project directory makes GetFullPath throw an ArgumentException. The catch
            // below then keeps the absolute form.
            var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDirectory!));
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(absoluteDirectory));
            var relative = Path.GetRelativePath(baseDir, target);
            if (Path.IsPathRooted(relative))
            {
                return stored; // different root: an absolute path is the only correct form
            }

            // Climbing above the project's parent is a traversal the portable rules will refuse.
            int climbs = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).TakeWhile(segment => segment == "..").Count();
            var ancestor = baseDir;
            for (var step = 0; step < climbs && ancestor is not null; step++)
            {
                // GetDirectoryName returns null at a root, which ends the climb early.
                ancestor = Path.GetDirectoryName(ancestor);
            }

            if (ancestor is null)
            {
                return stored; // nowhere left to climb: this is a root, or the path has none
            }

            var volume = ProjectPathPolicy.ComparisonKey(Path.GetPathRoot(baseDir));
            // Example: base /home/u/proj and target /home/u/lib/x give ../lib/x. That is 1 climb
            // to /home/u, which is not the volume root, so the path is stored relative. Target
            // /home/v/x needs 2 climbs and stays absolute. Base /proj with target /lib climbs to
            // "/" and also stays absolute.
            return climbs > 1 || string.Equals(ProjectPathPolicy.ComparisonKey(ancestor), volume, StringComparison.Ordinal)
                ? stored
                : relative;
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            return stored;
        }
    }

    /// <summary>
    /// Normalizes free-form typed text into a portable stored path before it is added.
    ///
    /// Typed paths bypass the folder chooser, so without this they could carry a traversal or a
    /// platform-specific form into the project file.
    /// </summary>
    internal static string NormalizeTyped(string? projectDirectory, string typed)
    {
        // Trimmed here as in ValidateForAdd, so both see the same text.
        var entry = typed.Trim();
        var resolution = ResolveEntry(projectDirectory, entry);
        if (!resolution.IsUsable || resolution.Absolute is not { Length: > 0 })
        {
            // Unusable text is returned as typed, so validation can still report why it was
            // refused.
            return entry;
        }

        try
        {
            var absolute = Path.TrimEndingDirectorySeparator(resolution.Absolute);
            var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDirectory!));
            // An absolute path inside the project falls through and becomes relative.
            if (resolution.Kind == ProjectPathKind.ExternalAbsolute && !ProjectPathPolicy.IsContainedIn(absolute, baseDir))
            {
                // A truly external absolute path stays absolute: rewriting it to a relative form
                // would change what the user asked for.
                return absolute;
            }

            // For an ExternalRelative entry, the result can still begin with "..".
            return Path.GetRelativePath(baseDir, absolute);
        }
        catch (Exception ex) when (IsExpectedFailure(ex))
        {
            return entry;
        }
    }

    /// <summary>
    /// Moves an entry one position up or down, returning false when the move is not possible.
    ///
    /// Entry order is part of the hierarchy: directories are searched in this order, so reordering
    /// can change which module a relative instantiation resolves to.
    /// </summary>
    internal static bool Move(IList<string> entries, int index, int delta) => ProjectListOrder.Move(entries, index, delta);

    /// <summary>
    /// Only these filesystem and path-format failures are absorbed. Any other exception propagates
    /// to the caller.
    /// </summary>
    private static bool IsExpectedFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException or ArgumentException or NotSupportedException;
}
