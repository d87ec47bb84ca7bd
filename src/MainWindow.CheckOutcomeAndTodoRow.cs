using System.Collections.Generic;
using TalnoLor.CodeActions;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor
{
    public partial class MainWindow : System.Windows.Window, System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Every input the active file's check reads, captured on the UI thread
        /// before the check runs so the off-thread execution never reads UI state.
        /// </summary>
        private readonly partial record struct ActiveFileCheckInput;

        /// <summary>
        /// Written by the active file's check and read afterwards by the presentation. Every field
        /// describes the same run, so a consumer should take them together rather than mix them
        /// with the tab's later state.
        /// </summary>
        private sealed class ActiveFileCheckOutcome
        {
            public bool Disabled;
            /// <summary>
            /// This starts as an empty list, so it can be iterated without a null check even when a
            /// run adds nothing. The other reference fields have no initializer and stay null until
            /// assigned.
            /// </summary>
            public List<HdlSyntaxError> Diagnostics = [];
            public HdlRuleExecutionResult RuleStats;
            public List<HdlStructureItem> StructureItems;
            public HdlSymbolInfoIndex SymbolIndex;

            public HdlAnalysisCapability Capability;
            /// <summary>
            /// Forwarded rather than re-derived at the consumer, so the include
            /// directories the user configured reach the code actions.
            /// </summary>
            public CodeActionContext CodeActionContext;

            /// <summary>
            /// The file's inclusion coverage and the files it is included from,
            /// reported by the same computation that produced <see cref="Diagnostics"/>.
            /// </summary>
            public IncludeFragmentContext FragmentContext;
            public IReadOnlyList<string> FragmentIncluders;

            /// <summary>
            /// What the user was told about an issue in this run that does not
            /// fit one diagnostic entry. Never substituted for the diagnostics
            /// themselves.
            /// </summary>
            public string Notice;

            /// <summary>
            /// The user's accepted problems for this document, read in the same
            /// execution that produced Diagnostics, so the presentation reads it
            /// beside those very diagnostics rather than against whatever file
            /// the active tab is showing once the check completes.
            /// </summary>
            public DiagnosticBaseline Baseline;
            /// <summary>
            /// A fresh instance keeps only the field initializers, so Diagnostics is the only
            /// reference field that is non-null.
            /// </summary>
            public ActiveFileCheckOutcome()
            {
            }
        }

        /// <summary>
        /// This is a positional record, so two rows are equal only when all six values are equal,
        /// including Item.
        /// </summary>
        internal sealed record TodoRowModel(string Tag, string Text, string FullText, string Location,
            string AccessibleName, HdlCommentTag Item);
    }
}
