using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.Refactoring
{
    /// <summary>
    /// Everything the rename dialog shows about the chosen symbol: its declaration, whether it can be
    /// renamed at all (and if not, <b>what stops it</b>), notes, and every occurrence site grouped per file.
    ///
    /// <para><b>What goes in <see cref="Files"/>:</b> only the sites that may be rewritten. Sites that
    /// stop the rename go in <see cref="Blockers"/> and NOT in <see cref="Files"/>.</para>
    /// </summary>
    internal sealed record RenameAnalysis(
        RenameTarget Target,
        IReadOnlyList<RenameFileSites> Files,
        IReadOnlyList<RenameBlocker> Blockers,
        IReadOnlyList<string> Notes,
        IReadOnlyList<RenameDeclaration> Declarations,
        IReadOnlySet<string> DesignUnitNames,
        IReadOnlySet<string> InstantiatedTypesInModule,
        Func<string, bool> IsImportedIntoModule,
        bool IsProjectWide,
        string ProjectId,
        long ProjectRevision)
    {
        /// <summary>
        /// Counts only rewritable sites, because blocking sites are kept out of Files.
        /// </summary>
        public int SiteCount => Files.Sum(static f => f.Sites.Count);
        public int FileCount => Files.Count;

        /// <summary>A blocker means <i>do not rename</i>.</summary>
        public bool IsBlocked => Blockers.Count > 0;

        /// <summary>The scope statement the dialog shows.</summary>
        public string ScopeDescription { get; init; } = "Scope: this file";

        /// <summary>Both languages may go in the same rename.</summary>
        public bool UsesSystemVerilog => Files.Any(static f => f.Document.IsSystemVerilog);
        /// <summary>
        /// Both this and UsesSystemVerilog are false when Files is empty.
        /// </summary>
        public bool UsesVerilog => Files.Any(static f => !f.Document.IsSystemVerilog);

        /// <summary>
        /// IsBlocked is true only if at least one blocker is passed. With none, the result has no
        /// sites and is still not blocked.
        /// </summary>
        public static RenameAnalysis Refused(RenameTarget target, RenameScope scope, params RenameBlocker[] blockers)
            => new(target,
                   Array.Empty<RenameFileSites>(),
                   blockers,
                   Array.Empty<string>(),
                   Array.Empty<RenameDeclaration>(),
                   new HashSet<string>(StringComparer.Ordinal),
                   new HashSet<string>(StringComparer.Ordinal),
                   _ => false,
                   IsProjectWide: false,
                   ProjectId: "",
                   ProjectRevision: -1)
            { ScopeDescription = scope.Description };
    }

    /// <summary>Validation result for a proposed new name.</summary>
    internal sealed record RenameNameVerdict(RenameNameProblem Problem, string Message)
    {
        public bool IsValid => Problem == RenameNameProblem.None;
        public static readonly RenameNameVerdict Ok = new(RenameNameProblem.None, "");
    }

    /// <summary>
    /// One file's edits for a rename, together with the sites they came from and the resulting text.
    /// </summary>
    internal sealed record RenameFileEdit(
        RenameSourceDocument Document,
        IReadOnlyList<RenameSite> Sites,
        IReadOnlyList<TalnoLor.CodeActions.SourceEdit> Edits,
        string NewText)
    {
        public string FilePath => Document.FilePath;
        public string OriginalText => Document.Text;

        /// <summary>The edit set positioned in the rewritten text, ordered by offset.</summary>
        public IReadOnlyList<TalnoLor.CodeActions.SourceEdit> ReverseEdits()
        {
            // applying the forward edits ascending shifts each later edit by the length change of the earlier ones.
            var reverse = new List<TalnoLor.CodeActions.SourceEdit>(Edits.Count);
            int drift = 0;
            // The edits are sorted here, so the drift is correct even when Edits arrives out of
            // order.
            foreach (var e in Edits.OrderBy(static e => e.Offset))
            {
                reverse.Add(new TalnoLor.CodeActions.SourceEdit(
                    e.FilePath, e.Offset + drift, e.ReplacementText.Length, e.ReplacementText, e.ExpectedOriginalText));
                // Added only after this edit is placed, so an edit is shifted by the edits before
                // it and never by its own length change. For example, a 3-character span at offset
                // 10 replaced by 5 characters moves a later edit at offset 20 to offset 22.
                drift += e.ReplacementText.Length - e.Length;
            }
            return reverse;
        }
    }

    internal sealed record RenamePlan(
        RenameAnalysis Analysis,
        string NewName,
        RenameNameVerdict Verdict,
        IReadOnlyList<RenameFileEdit> Files)
    {
        public string OldName => Analysis.Target.Name;
        /// <summary>
        /// Requires at least one file, so an unblocked analysis with no sites still gives no
        /// applicable plan.
        /// </summary>
        public bool IsApplicable => Verdict.IsValid && !Analysis.IsBlocked && Files.Count > 0;
        public int SiteCount => Files.Sum(static f => f.Sites.Count);
        public int FileCount => Files.Count;
    }
}
