namespace TalnoLor;

using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.Analysis;
using TalnoLor.ConstraintEngine;

/// <summary>
/// Computes the live ANALYSIS SET: the source files whose present bytes
/// contribute to the Active Design analysis context.
///
/// Algorithm:
///   seed ⊇ active root hierarchy
///        ∪ SharedDesignContent (packages / interfaces)
///        ∪ SupportedFiles
///        ∪ TestFiles
///   closure over:
///        module instantiation edges   (inst -> definition file)
///        `include edges               (includer -> include target)
///
/// Scope is pure; it touches no file system and no GUI.
/// </summary>
internal static class RtlProjectAnalysisScope
{
    /// <summary>
    /// Scope for the current project view, or an explicit Pending reason when
    /// it cannot be computed from the CURRENT design index (absent or stale).
    /// Unrestricted is used only for the allow-outside-Active-Design mode.
    /// </summary>
    public static ProjectAnalysisScopeSnapshot Resolve(
        AnalysisPolicy policy,
        RtlProject project,
        string? projectDir,
        RtlProjectModuleIndex? designIndex,
        bool designIndexIsStale)
    {
        // The outside-design policy wins even over a stale or missing index, and staleness is
        // reported before absence.
        if (policy.AnalyzeFilesOutsideActiveDesign)
        {
            return ProjectAnalysisScopeSnapshot.Unrestricted(ProjectAnalysisScopeReason.OutsideDesignAllowed);
        }
        if (designIndexIsStale)
        {
            return ProjectAnalysisScopeSnapshot.Pending(ProjectAnalysisScopeReason.DesignIndexStale);
        }
        if (designIndex == null)
        {
            return ProjectAnalysisScopeSnapshot.Pending(ProjectAnalysisScopeReason.NoDesignIndex);
        }
        var design = RtlActiveDesignAnalyzer.Classify(project, projectDir, designIndex);
        return Compute(design, designIndex, project, projectDir);
    }

    public static ProjectAnalysisScopeSnapshot Compute(
        RtlActiveDesignResult design,
        RtlProjectModuleIndex index,
        RtlProject project,
        string? projectDir)
    {
        // Every project member with its resolved full path and entry metadata.
        var members = new List<(string Path, RtlProjectFile Entry)>();
        // Membership is case-insensitive on normalized paths; when two entries resolve to the same
        // file, only the first entry is kept.
        var memberSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in project.RtlFiles)
        {
            var path = Norm(RtlProjectFileStore.ResolvePath(projectDir, entry.FilePath));
            if (memberSet.Add(path))
            {
                members.Add((path, entry));
            }
        }

        // Reason for every non-compilation member, null for an HDL source.
        var kind = new Dictionary<string, AnalysisScopeFileReason?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, entry) in members)
        {
            // A non-null kind keeps a member from being seeded and from pulling in its includers,
            // but instantiation and include edges can still add it.
            kind[path] = NonCompilationReason(entry, path, index);
        }

        // Definitions per file so the closure can walk the hierarchy of any
        // file it keeps.
        var definitionsInFile = DefinitionsByFile(index);
        var forwardIncludes = ForwardIncludes(index);

        var reasons = new Dictionary<string, (AnalysisScopeFileReason Reason, string? RequiredBy)>(StringComparer.OrdinalIgnoreCase);
        var work = new Queue<string>();

        if (design.HasActiveRoot)
        {
            // Seed with the instantiation hierarchy rooted at the effective top.
            var top = index.GetPrimaryDefinition(design.EffectiveTopModuleName);
            if (top != null)
            {
                var seen = new HashSet<RtlProjectModuleDefinition>();
                var queue = new Queue<RtlProjectModuleDefinition>();
                queue.Enqueue(top);
                while (queue.Count > 0)
                {
                    var def = queue.Dequeue();
                    // Guards against instantiation cycles; each definition is walked once.
                    if (!seen.Add(def))
                    {
                        continue;
                    }
                    // Hierarchy files are recorded before any other seed, so they keep
                    // ActiveHierarchy even when later seeds or the closure reach them again.
                    Include(def.FilePath, AnalysisScopeFileReason.ActiveHierarchy, null);
                    foreach (var inst in InstancesOf(def, index))
                    {
                        var target = Target(inst, index);
                        if (target != null)
                        {
                            queue.Enqueue(target);
                        }
                    }
                }
            }

            // Non-hierarchy project members that BIND to the design.
            var sharedFiles = new HashSet<string>(
                index.PackagesByName.Values.Select(p => Norm(p.FilePath))
                    .Concat(index.FilesWithInterfaces.Select(Norm)),
                StringComparer.OrdinalIgnoreCase);
            foreach (var (path, entry) in members)
            {
                // Only plain sources are seeded here, and the branches are in priority order, so a
                // test file is never relabeled as shared content.
                if (!Undecided(path))
                {
                    continue;
                }
                var status = design.StatusOf(path);
                if (status == RtlActiveDesignFileStatus.TestFile)
                {
                    Include(path, AnalysisScopeFileReason.TestFile, null);
                }
                else if (status == RtlActiveDesignFileStatus.Supported
                         && RtlProjectTestFileClassifier.IsSupportedFile(entry))
                {
                    Include(path, AnalysisScopeFileReason.SupportedFile, null);
                }
                else if (sharedFiles.Contains(path))
                {
                    Include(path, AnalysisScopeFileReason.SharedDesignContent, null);
                }
            }
        }
        else
        {
            // No root module resolved: every undecided member joins the set.
            foreach (var (path, entry) in members)
            {
                if (!Undecided(path))
                {
                    continue;
                }
                // Every plain source is included here, so retainedMissing ends up empty and the
                // reason is NoActiveDesignRoot.
                Include(path, AnalysisScopeFileReason.NoActiveDesign, null);
            }
        }

        // Dependency closure.
        while (work.Count > 0)
        {
            // Each file is dequeued at most once, because Include enqueues only on first
            // acceptance; the loop ends when no new member is reached.
            var containing = work.Dequeue();

            // (a) modules INSTANTIATED by anything defined in this file.
            if (definitionsInFile.TryGetValue(containing, out var defsHere))
            {
                foreach (var def in defsHere)
                {
                    foreach (var inst in InstancesOf(def, index))
                    {
                        var target = Target(inst, index);
                        if (target != null)
                        {
                            Include(target.FilePath, AnalysisScopeFileReason.ModuleDependency, requiredBy: containing);
                        }
                        else if (index.PrimitivesByName.TryGetValue(inst.InstanceType, out var prim))
                        {
                            Include(prim.FilePath, AnalysisScopeFileReason.ModuleDependency, requiredBy: containing);
                        }
                    }
                }

                // (b) includers that REACH this file through a resolved `include.
                if (!Undecided(containing))
                {
                    if (index.IncludersByFile.TryGetValue(containing, out var includers))
                    {
                        foreach (var (host, _) in members)
                        {
                            if (!includers.Any(h => string.Equals(Norm(h.IncluderPath), host, StringComparison.OrdinalIgnoreCase)))
                            {
                                continue;
                            }
                            // Stops after the first includer that is newly added, in member order;
                            // includers already in scope do not stop the search.
                            if (Include(host, AnalysisScopeFileReason.ModuleDependency, requiredBy: containing))
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // (c) everything this file pulls in over `include.
            if (forwardIncludes.TryGetValue(containing, out var included))
            {
                foreach (var target in included)
                {
                    // Targets are already transitive, so one step covers the whole chain.
                    Include(target, AnalysisScopeFileReason.IncludeDependency, requiredBy: containing);
                }
            }
        }

        // Materialize in project member order.
        var files = new List<AnalysisScopeFile>(members.Count);
        var retainedMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, _) in members)
        {
            var status = design.StatusOf(path);
            if (reasons.TryGetValue(path, out var why))
            {
                files.Add(new AnalysisScopeFile(path, status, why.Reason, true, why.RequiredBy));
                continue;
            }
            if (kind[path] is { } nonCompilationReason)
            {
                files.Add(new AnalysisScopeFile(path, status, nonCompilationReason, false, null));
                continue;
            }

            // An HDL source that the closure did not reach.
            AnalysisScopeFileReason outcome;
            // Unreached plain sources are the only entries counted in retainedMissing.
            if (status == RtlActiveDesignFileStatus.LibraryOnly)
            {
                outcome = AnalysisScopeFileReason.StandardLibrary;
            }
            else if (status == RtlActiveDesignFileStatus.Active || DeclaresUnusedDuplicate(path, index, reasons))
            {
                outcome = AnalysisScopeFileReason.UnreferencedMigration;
            }
            else
            {
                outcome = AnalysisScopeFileReason.UnreferencedOutOfScope;
            }
            files.Add(new AnalysisScopeFile(path, status, outcome, false, null));
            retainedMissing.Add(path);
        }

        // Duplicate-definition diagnostics for sets that are only partly in scope.
        IReadOnlyList<HdlSyntaxError> retainedDiagnostics = RetainedDuplicateDiagnostics(index, reasons);

        // With an active root, any unreached plain source turns the result into
        // AnalysisSetRetainedRisky.
        return ProjectAnalysisScopeSnapshot.Restricted(
            retainedMissing,
            design.HasActiveRoot ? (retainedMissing.Count != 0
                                        ? ProjectAnalysisScopeReason.AnalysisSetRetainedRisky
                                        : ProjectAnalysisScopeReason.ActiveDesignClosure)
                                    : ProjectAnalysisScopeReason.NoActiveDesignRoot,
            files, retainedDiagnostics);

        bool Include(string path, AnalysisScopeFileReason reason, string? requiredBy)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            var canonical = Norm(path);
            // First reason wins: a path already in reasons is neither relabeled nor enqueued
            // again. Non-members are ignored, so reference targets outside the project never enter
            // the set.
            if (!memberSet.Contains(canonical) || reasons.ContainsKey(canonical))
            {
                return false;
            }
            // Supplied files name a role and never bind.
            if (kind[canonical] is AnalysisScopeFileReason.Readme or AnalysisScopeFileReason.ProjectReport)
            {
                return false;
            }
            // A module dependency declared by a LibraryOnly file is recorded
            // as a library dependency.
            if (reason == AnalysisScopeFileReason.ModuleDependency
                && design.StatusOf(canonical) == RtlActiveDesignFileStatus.LibraryOnly)
            {
                reason = AnalysisScopeFileReason.LibraryDependency;
            }
            reasons[canonical] = (reason, requiredBy);
            work.Enqueue(canonical);
            return true;
        }

        // A member whose reason has not been decided up front.
        bool Undecided(string path) => kind[path] == null;
    }

    // ------------------------------------------------------------------
    // Pure classification helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Why a project member that is not simply an HDL source must NOT be
    /// analyzed, or null when it must be.
    /// </summary>
    private static AnalysisScopeFileReason? NonCompilationReason(
        RtlProjectFile entry,
        string path,
        RtlProjectModuleIndex index)
    {
        // Constraint files are recognized by their dialect.
        if (ConstraintDialects.FromPath(path).HasValue)
        {
            // Constraint files are matched first, so a constraint extension never falls through to
            // the HDL tests below.
            return AnalysisScopeFileReason.ConstraintAnalysis;
        }

        var role = RtlProjectFilePolicy.ClassifyFile(path);
        if (RtlProjectFilePolicy.IsProjectSupportRole(role)
            || !RtlProjectFilePolicy.IsAnalyzableHdlSource(path))
        {
            return AnalysisScopeFileReason.NotHdlAnalysis;
        }

        // No analysis engine parses VHDL.
        var overridden = RtlProjectFilePolicy.SanitizeLanguageOverride(entry.Language);
        // A sanitized per-entry language override takes precedence over the extension role.
        var language = overridden ?? RtlProjectFilePolicy.GetLanguage(role);
        if (language == RtlLanguage.Vhdl)
        {
            return AnalysisScopeFileReason.NotHdlAnalysis;
        }
        // Any one of these signals marks the file as an include fragment.
        if (index.IncludeFragmentPaths.Contains(path)
            || RtlProjectFilePolicy.IsIncludeOnlyFragment(path)
            || RtlActiveDesignAnalyzer.IsHeaderRole(path)
            || RtlProjectCompilationUnits.EffectiveRole(entry, path, null, null) == RtlCompilationRole.IncludeFragment)
        {
            return AnalysisScopeFileReason.UnreferencedIncludeFile;
        }
        return null;
    }

    /// <summary>Definitions grouped by their CANONICAL containing file.</summary>
    private static Dictionary<string, List<RtlProjectModuleDefinition>> DefinitionsByFile(RtlProjectModuleIndex index)
    {
        var map = new Dictionary<string, List<RtlProjectModuleDefinition>>(StringComparer.OrdinalIgnoreCase);
        // Walk names in byte order so the per-file lists are built in a fixed
        // sequence, then sort each by (Line, Name) for a total order.
        var names = index.DefinitionsByName.Keys.OrderBy(n => n, StringComparer.Ordinal);
        foreach (var name in names)
        {
            foreach (var def in index.DefinitionsByName[name])
            {
                var file = RtlProjectModuleIndexBuilder.NormalizePath(def.FilePath);
                if (!map.TryGetValue(file, out var list))
                {
                    map[file] = list = new List<RtlProjectModuleDefinition>();
                }
                list.Add(def);
            }
        }
        foreach (var list in map.Values)
        {
            list.Sort((a, b) => a.Line == b.Line
                ? string.CompareOrdinal(a.Name, b.Name)
                : a.Line.CompareTo(b.Line));
        }
        return map;
    }

    /// <summary>
    /// Forward include edges keyed by CANONICAL including file. Transitive, so
    /// a file reaching one member of an include chain pulls in the whole chain.
    /// </summary>
    private static Dictionary<string, List<string>> ForwardIncludes(RtlProjectModuleIndex index)
    {
        var forward = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        void Add(string from, string to)
        {
            var f = RtlProjectModuleIndexBuilder.NormalizePath(from);
            var t = RtlProjectModuleIndexBuilder.NormalizePath(to);
            if (!forward.TryGetValue(f, out var list))
            {
                forward[f] = list = new List<string>();
            }
            // Duplicates are detected case-insensitively, and the first spelling seen is kept.
            if (!list.Contains(t, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(t);
            }
        }

        foreach (var file in index.IncludeGraph.Files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // The walk is bounded by MaxDepth, so longer chains are cut at that depth.
            foreach (var (target, _) in index.IncludeGraph.GetTransitiveIncludes(file, RtlIncludeGraph.MaxDepth))
            {
                Add(file, target);
            }
        }
        // The reverse adjacency contributes its edges as well.
        foreach (var file in index.IncludersByFile.Keys.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var host in index.IncludersByFile[file])
            {
                Add(host.IncluderPath, file);
            }
        }
        foreach (var list in forward.Values)
        {
            // Sorting makes the closure's visiting order independent of dictionary order.
            list.Sort(StringComparer.OrdinalIgnoreCase);
        }
        return forward;
    }

    /// <summary>
    /// The instances that belong to THIS DEFINITION and not to a duplicate of
    /// the same module name declared in another file. Instance parents are
    /// recorded by bare module name, so instances located in the files of the
    /// other copies are filtered out.
    /// </summary>
    private static IEnumerable<RtlProjectInstanceReference> InstancesOf(
        RtlProjectModuleDefinition definition,
        RtlProjectModuleIndex index)
    {
        if (!index.InstancesByParentModule.TryGetValue(definition.Name, out var all))
        {
            return Array.Empty<RtlProjectInstanceReference>();
        }
        // With a single definition every instance belongs to it.
        if (!index.DefinitionsByName.TryGetValue(definition.Name, out var set) || set.Count <= 1)
        {
            return all;
        }

        var self = RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath);
        var otherCopies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in set)
        {
            var file = RtlProjectModuleIndexBuilder.NormalizePath(d.FilePath);
            if (!string.Equals(file, self, StringComparison.OrdinalIgnoreCase))
            {
                otherCopies.Add(file);
            }
        }
        // Instances located in a file that declares none of the copies are kept. Example: with m
        // in a.v and b.v, the a.v copy drops instances found in b.v.
        return all.Where(i => !otherCopies.Contains(RtlProjectModuleIndexBuilder.NormalizePath(i.FilePath)));
    }

    /// <summary>Target BY THIS REFERENCE: resolved definition, else the primary one.</summary>
    private static RtlProjectModuleDefinition? Target(RtlProjectInstanceReference instance, RtlProjectModuleIndex index) =>
        instance.ResolvedDefinition ?? index.GetPrimaryDefinition(instance.InstanceType);

    /// <summary>
    /// Whether <paramref name="path"/> declares a non-primary copy of a
    /// duplicated module name whose primary definition file is in scope.
    /// </summary>
    private static bool DeclaresUnusedDuplicate(
        string path,
        RtlProjectModuleIndex index,
        Dictionary<string, (AnalysisScopeFileReason, string?)> inScope)
    {
        foreach (var set in index.DefinitionsByName.Values)
        {
            if (set.Count <= 1)
            {
                continue;
            }
            // The first definition in each set is taken as the primary; only copies at index 1 and
            // above can match.
            var primaryFile = RtlProjectModuleIndexBuilder.NormalizePath(set[0].FilePath);
            if (!inScope.ContainsKey(primaryFile))
            {
                continue;
            }
            for (var i = 1; i < set.Count; i++)
            {
                if (string.Equals(RtlProjectModuleIndexBuilder.NormalizePath(set[i].FilePath), path, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The PROJ0002 diagnostics for duplicate sets whose primary definition is
    /// in scope while at least one other copy is not.
    /// </summary>
    private static IReadOnlyList<HdlSyntaxError> RetainedDuplicateDiagnostics(
        RtlProjectModuleIndex index,
        Dictionary<string, (AnalysisScopeFileReason, string?)> inScope)
    {
        var list = new List<HdlSyntaxError>();
        // Ordinal name order keeps the diagnostics list in a fixed sequence.
        var names = index.DefinitionsByName.Keys.OrderBy(n => n, StringComparer.Ordinal);
        foreach (var name in names)
        {
            var set = index.DefinitionsByName[name];
            if (set.Count <= 1)
            {
                continue;
            }
            var primaryFile = RtlProjectModuleIndexBuilder.NormalizePath(set[0].FilePath);
            // Only partly retained sets are reported: primary in scope, at least one copy out.
            if (!inScope.ContainsKey(primaryFile) || set.All(d => inScope.ContainsKey(RtlProjectModuleIndexBuilder.NormalizePath(d.FilePath))))
            {
                continue; // not retained (fully out of scope) or fully retained
            }
            foreach (var diag in index.Diagnostics)
            {
                // A diagnostic is matched by rule id, the primary's line and file, and the quoted
                // module name in its message.
                if (diag.RuleId == "PROJ0002"
                    && diag.Line == set[0].Line
                    && string.Equals(RtlProjectModuleIndexBuilder.NormalizePath(diag.FilePath), primaryFile, StringComparison.OrdinalIgnoreCase)
                    && diag.Message.Contains("'" + name + "'", StringComparison.Ordinal))
                {
                    list.Add(diag);
                }
            }
        }
        return list;
    }

    private static string Norm(string path) => RtlProjectModuleIndexBuilder.NormalizePath(path);
}
