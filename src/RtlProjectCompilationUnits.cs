/*
 * Decides whether each project source compiles on its own or only through being included, and
 * groups the standalone ones into compilation units. EffectiveRole applies a fixed precedence:
 * include-only file kinds, then an explicit override, then a subroutine-only Verilog check, then
 * membership in the probe's set of included designless sources, and finally a split by header or
 * source kind. IncludeFragmentPaths and Describe run the probe once and pass its set into
 * EffectiveRole for every entry; otherwise EffectiveRole would run the probe again for each file.
 * Describe also reads an include graph to attach direct includers to every member and transitive
 * includes to every standalone unit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalnoLor;

/// <summary>
/// One independently parseable source before elaboration.
/// </summary>
internal sealed record RtlCompilationUnit(
    string NormalizedPath,
    int SourceOrder,
    IReadOnlyList<string> Includes);

/// <summary>
/// Members holds one entry per distinct normalized project path in project order. Units holds only
/// the standalone members. IncludedDependencies lists each file reached through an include once, in
/// first-seen order.
/// </summary>
internal sealed record RtlCompilationUnitModel(
    IReadOnlyList<RtlCompilationUnitEntry> Members,
    IReadOnlyList<RtlCompilationUnit> Units,
    IReadOnlyList<string> IncludedDependencies)
{
    public RtlCompilationUnitEntry Find(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // The argument goes through the same normalizer Describe used and is then compared
        // case-insensitively in a linear scan, so the first matching member wins. A null or empty
        // path returns null without scanning.
        var key = RtlProjectModuleIndexBuilder.NormalizePath(path);
        foreach (var member in Members)
            if (string.Equals(member.NormalizedPath, key, System.StringComparison.OrdinalIgnoreCase))
                return member;
        return null;
    }
}

internal static class RtlProjectCompilationUnits
{
    /// <summary>
    /// ToStored and Parse map between the two roles and these strings. Any other role or string
    /// maps to null, and Parse matches exactly, so "Standalone" with a capital S parses to null.
    /// </summary>
    public const string StandaloneValue = "standalone";
    public const string IncludeFragmentValue = "includeFragment";

    public static string ToStored(RtlCompilationRole? role) => role switch
    {
        RtlCompilationRole.Standalone => StandaloneValue,
        RtlCompilationRole.IncludeFragment => IncludeFragmentValue,
        _ => null
    };

    public static RtlCompilationRole? Parse(string stored) => stored switch
    {
        StandaloneValue => RtlCompilationRole.Standalone,
        IncludeFragmentValue => RtlCompilationRole.IncludeFragment,
        _ => null
    };

    /// <summary>
    /// Computes the effective role for one project file. The explicit override wins;
    /// an absent override falls to the inclusion heuristic.
    /// </summary>
    public static RtlCompilationRole EffectiveRole(
        RtlProjectFile entry,
        string path,
        RtlProject project = null,
        IReadOnlySet<string> includedDesignless = null)
    {
        // Include-only file kinds are fragments regardless of any override.
        var kind = RtlProjectFilePolicy.ClassifyFile(path);
        if (RtlProjectFilePolicy.IsIncludeOnlyFragmentRole(kind))
            return RtlCompilationRole.IncludeFragment;

        // A null entry, meaning the file is not listed in the project, skips both the override and
        // the subroutine check below. Such a file is decided only by the probe set and by its
        // kind.
        if (entry?.CompilationRoleOverride is { } explicitRole)
            return explicitRole;

        // A Verilog source holding only subroutine declarations is treated as
        // an include fragment.
        if (entry != null
            && kind == RtlProjectFileRole.VerilogSource
            && RtlSubroutineOnlySource.IsSubroutineOnlyFile(path))
        {
            return RtlCompilationRole.IncludeFragment;
        }

        var isSource = kind == RtlProjectFileRole.VerilogSource
            || kind == RtlProjectFileRole.SystemVerilogSource;
        if (isSource)
        {
            // A caller-supplied set is used as it is; otherwise the probe runs here, and it yields
            // null when there is no usable project directory. The pattern on the next line treats
            // a null set and an empty set alike.
            var included = includedDesignless ?? IncludedDesignlessOf(project);
            // The lookup uses the normalized path, so a match requires the set to hold normalized
            // paths.
            if (included is { Count: > 0 }
                && included.Contains(RtlProjectModuleIndexBuilder.NormalizePath(path)))
            {
                return RtlCompilationRole.IncludeFragment;
            }
        }

        // Headers are not normally added to Sources. If one is nevertheless a project
        // source, treating it as a standalone top would redefine every module it carries.
        var isHeader = kind == RtlProjectFileRole.VerilogHeader
            || kind == RtlProjectFileRole.SystemVerilogHeader;
        // For example, a Verilog source with no override, not subroutine-only and absent from the
        // probe set ends here as Standalone, while any header kind ends as IncludeFragment.
        return isHeader
            ? RtlCompilationRole.IncludeFragment
            : RtlCompilationRole.Standalone;
    }

    /// <summary>True when the file's effective role is IncludeFragment.</summary>
    public static bool IsIncludeFragment(RtlProject project, string path)
    {
        // A null or empty path is never a fragment and never reaches EffectiveRole.
        if (string.IsNullOrEmpty(path)) return false;
        var entry = FindEntry(project, path);
        // When the path is not in the project, the entry is null, so the role comes only from the
        // kind rules and the probe set.
        return EffectiveRole(entry, path, project) == RtlCompilationRole.IncludeFragment;
    }

    /// <summary>Included sources without a design of their own, as found by the
    /// included-source probe for the project's directory.</summary>
    public static IReadOnlySet<string> IncludedDesignlessOf(RtlProject project)
    {
        string dir;
        try
        {
            // An invalid project file path makes GetDirectoryName throw ArgumentException. That
            // case is reported as null, just like a missing project file, so no probe set is
            // produced.
            dir = project == null || string.IsNullOrEmpty(project.ProjectFilePath)
                ? null
                : Path.GetDirectoryName(project.ProjectFilePath);
        }
        catch (ArgumentException)
        {
            return null;
        }

        if (dir == null) return null;
        return RtlIncludedSourceProbe.IncludedDesignlessSources(project, dir);
    }

    public static RtlProjectFile FindEntry(RtlProject project, string path)
    {
        if (project == null) return null;
        var projectDir = ProjectDirectoryOf(project);
        foreach (var entry in project.RtlFiles)
        {
            // Without a project directory, entries are compared by their stored FilePath as
            // written.
            var resolved = projectDir == null
                ? entry.FilePath
                : RtlProjectFileStore.ResolvePath(projectDir, entry.FilePath);
            // AreSameFile decides equality, and the first matching entry is returned.
            if (RtlProjectFilePolicy.AreSameFile(resolved, path))
                return entry;
        }
        return null;
    }

    /// <summary>Normalized paths of every project source whose effective
    /// role is IncludeFragment.</summary>
    public static HashSet<string> IncludeFragmentPaths(RtlProject project, string projectDir)
    {
        // The set is case-insensitive, matching the comparisons Find and Describe use on
        // normalized paths.
        var result = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var includedDesignless = RtlIncludedSourceProbe.IncludedDesignlessSources(project, projectDir);
        foreach (var entry in project.RtlFiles)
        {
            var resolved = RtlProjectFileStore.ResolvePath(projectDir, entry.FilePath);
            if (EffectiveRole(entry, resolved, project, includedDesignless)
                == RtlCompilationRole.IncludeFragment)
                result.Add(RtlProjectModuleIndexBuilder.NormalizePath(resolved));
        }
        return result;
    }

    /// <summary>
    /// The project's members with their effective roles and direct includers, its standalone
    /// sources as compilation units in project order (each with the files it transitively
    /// includes), and every file some unit reaches through an include.
    /// </summary>
    public static RtlCompilationUnitModel Describe(RtlProject project, string projectDir, RtlIncludeGraph graph)
    {
        var includedDesignless = RtlIncludedSourceProbe.IncludedDesignlessSources(project, projectDir);
        var sources = new List<(RtlProjectFile Entry, string Resolved, string Normalized)>();
        var memberPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in project.RtlFiles)
        {
            var resolved = RtlProjectFileStore.ResolvePath(projectDir, entry.FilePath);
            var normalized = RtlProjectModuleIndexBuilder.NormalizePath(resolved);
            // Entries that resolve to an already-seen normalized path are dropped, so the first
            // occurrence alone sets the member's entry and order.
            if (memberPaths.Add(normalized))
                sources.Add((entry, resolved, normalized));
        }

        var members = new List<RtlCompilationUnitEntry>();
        var units = new List<RtlCompilationUnit>();
        var dependencies = new List<string>();
        var seenDependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (entry, resolved, normalized) in sources)
        {
            var role = EffectiveRole(entry, resolved, project, includedDesignless);
            var includers = new List<string>();
            // A null graph gives every member an empty includer list and every unit an empty
            // include list.
            foreach (var edge in graph?.GetFilesIncluding(resolved) ?? Array.Empty<RtlIncludeEdge>())
            {
                var includer = RtlProjectModuleIndexBuilder.NormalizePath(edge.IncluderPath);
                // Each includer is listed once, even when several edges name it.
                if (!includers.Contains(includer, StringComparer.OrdinalIgnoreCase))
                    includers.Add(includer);
            }

            // Only includers that are themselves project members count here; an include coming
            // from a file outside the project leaves this false.
            bool includedByMember = includers.Exists(memberPaths.Contains);
            members.Add(new RtlCompilationUnitEntry(entry.FilePath, normalized, role,
                entry.CompilationRoleOverride is not null, includers, includedByMember));
            // Fragments appear among the members but never become units.
            if (role != RtlCompilationRole.Standalone)
                continue;

            var includes = new List<string>();
            // The integer in each tuple is ignored. The includes list keeps the graph's order
            // without removing duplicates, while dependencies removes duplicates across all units.
            foreach (var (file, _) in graph?.GetTransitiveIncludes(resolved) ?? Array.Empty<(string, int)>())
            {
                var included = RtlProjectModuleIndexBuilder.NormalizePath(file);
                includes.Add(included);
                if (seenDependencies.Add(included))
                    dependencies.Add(included);
            }

            // SourceOrder counts only standalone members. For example, members A (standalone), B
            // (fragment) and C (standalone) give A order 0 and C order 1.
            units.Add(new RtlCompilationUnit(normalized, units.Count, includes));
        }

        return new RtlCompilationUnitModel(members, units, dependencies);
    }

    public static string DescribeRole(RtlCompilationRole role, bool isExplicit, int includerCount)
    {
        if (role == RtlCompilationRole.IncludeFragment)
        {
            // Any count below 1, including zero or a negative value, takes the last text.
            return includerCount switch
            {
                1 => "include fragment · included by 1 file",
                > 1 => $"include fragment · included by {includerCount} files",
                _ => "include fragment · no project source includes it"
            };
        }
        // For standalone roles, includerCount has no effect on the text.
        return isExplicit ? "standalone source (explicit)" : "standalone source";
    }

    private static string ProjectDirectoryOf(RtlProject project)
    {
        try
        {
            // Unlike IncludedDesignlessOf, this dereferences project without a null check;
            // FindEntry has already returned when project is null.
            return string.IsNullOrEmpty(project.ProjectFilePath)
                ? null
                : Path.GetDirectoryName(project.ProjectFilePath);
        }
        catch (ArgumentException) { return null; }
    }
}
