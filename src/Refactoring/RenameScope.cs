using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.Analysis;

namespace TalnoLor.Refactoring
{
    /// <summary>
    /// Which files a rename is entitled to touch, decided once, up front, and shown to the human — so
    /// the rename never decides this silently and the preview can be honest about it.
    /// </summary>
    internal sealed record RenameScope(
        IReadOnlySet<string> ExcludedPaths,
        string Description,
        string? TopModule,
        int FileCount)
    {
        /// <summary>
        /// One shared empty set, compared ignoring case like every other excluded-path set here.
        /// </summary>
        private static readonly IReadOnlySet<string> NoPaths =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static readonly RenameScope SingleFile =
            new(NoPaths, "Scope: this file", null, 1);

        public static RenameScope WholeProject(int fileCount) =>
            new(NoPaths, "Scope: the whole project (no top module is selected)", null, fileCount);

        /// <summary>
        /// Paths are normalized before lookup, so ExcludedPaths must hold normalized paths.
        /// </summary>
        public bool Excludes(string filePath) =>
            ExcludedPaths.Count > 0
            && ExcludedPaths.Contains(RtlProjectModuleIndexBuilder.NormalizePath(filePath));

        /// <summary>
        /// Resolves the scope from the top the designer has actually selected. When that top is
        /// hierarchy-restricted the designer has already decided what is part of the design, so the
        /// rename reuses that decision rather than inventing a second one.
        ///
        /// Otherwise the scope is the active design under the selected top, or the whole project
        /// when no top is named.
        /// </summary>
        public static RenameScope Resolve(ProjectAnalysisScopeSnapshot? hierarchyScope,
                                          RtlProject? project, string? projectDir,
                                          RtlProjectModuleIndex? fullIndex)
        {
            // Without a project there is nothing beyond the open file to rename in.
            if (project is null)
            {
                return SingleFile;
            }

            // The top as resolved against the index.
            string? top = fullIndex is null ? null
                : RtlProjectModuleIndexBuilder.ResolveEffectiveTopModuleName(project, fullIndex);

            // A restricted hierarchy scope wins; the project's own top name is used when the index
            // resolves none.
            if (hierarchyScope is { State: ProjectAnalysisScopeState.Restricted })
            {
                return FromSnapshot(hierarchyScope, top ?? project.TopModuleName, project);
            }

            // The active design cannot be classified without the index, the directory and a top,
            // so the scope widens to every project file.
            if (fullIndex is null || projectDir is null || string.IsNullOrEmpty(top))
            {
                return WholeProject(project.RtlFiles.Count);
            }

            RtlActiveDesignResult active = RtlActiveDesignAnalyzer.Classify(project, projectDir, fullIndex);
            if (!active.HasActiveRoot)
            {
                return WholeProject(project.RtlFiles.Count);
            }

            ProjectAnalysisScopeSnapshot scope = RtlProjectAnalysisScope.Compute(active, fullIndex, project, projectDir);

            // An unrestricted result excludes nothing, so it is reported as the whole project.
            if (scope.State != ProjectAnalysisScopeState.Restricted)
            {
                return WholeProject(project.RtlFiles.Count);
            }

            return FromSnapshot(scope, top, project);
        }

        private static RenameScope FromSnapshot(ProjectAnalysisScopeSnapshot snapshot, string? top,
                                                RtlProject project)
        {
            IReadOnlySet<string> excluded = snapshot.ExcludedPaths.Count > 0
                ? new HashSet<string>(snapshot.ExcludedPaths, StringComparer.OrdinalIgnoreCase)
                : NoPaths;

            // Per-file InAnalysis flags are preferred. Otherwise, e.g. 10 files with 3 excluded
            // gives 7, floored at 0 when more paths are excluded than there are files.
            int included = snapshot.Files.Count > 0
                ? snapshot.Files.Count(static f => f.InAnalysis)
                : Math.Max(0, project.RtlFiles.Count - excluded.Count);

            // Exclusions still apply here even though the description names no top.
            if (string.IsNullOrEmpty(top))
            {
                return new RenameScope(excluded, "Scope: the whole project (no top module is selected)", null, included);
            }

            return new RenameScope(excluded, RenameText.ScopeActiveDesign(top, included), top, included);
        }
    }
}
