/*
 * Gathers the helper types and static tables that the main window uses. It holds a command wrapper
 * that runs a delegate, colour palettes for text and tab highlights, and dialog filter strings
 * built once from the file type catalog. It also holds console filter reset handlers, a path
 * de-duplicating helper, and immutable records that carry snapshot, analysis and diagram results
 * between steps. A nesting batch defers folder tree state refreshes until the outermost batch
 * ends, and row objects describe every kind of entry in the project panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using TalnoLor.Files;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.Snapshots;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Wraps a parameterless delegate as a command whose CanExecute always returns true and
        /// which ignores its parameter.
        /// </summary>
        private sealed class ActionCommand : System.Windows.Input.ICommand
        {
            private readonly Action _execute;

            internal ActionCommand(Action execute) => _execute = execute;

            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter) => _execute();
            /// <summary>
            /// The accessors discard handlers, so subscribers are never notified; CanExecute never
            /// changes, so there is nothing to report.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }
        }

        /// <summary>
        /// Every entry has alpha 0x70, which is 112 of 255, or about 44 percent opacity, so
        /// highlighted text stays readable underneath.
        /// </summary>
        private static readonly ValueTuple<string, System.Windows.Media.Color>[] HighlightColors =
        [
            ("Yellow", System.Windows.Media.Color.FromArgb(0x70, 0xFF, 0xEB, 0x3B)),
            ("Green",  System.Windows.Media.Color.FromArgb(0x70, 0x4C, 0xAF, 0x50)),
            ("Blue",   System.Windows.Media.Color.FromArgb(0x70, 0x29, 0xB6, 0xF6)),
            ("Pink",   System.Windows.Media.Color.FromArgb(0x70, 0xF0, 0x6A, 0x92)),
            ("Orange", System.Windows.Media.Color.FromArgb(0x70, 0xFF, 0x98, 0x00)),
            ("Purple", System.Windows.Media.Color.FromArgb(0x70, 0xAB, 0x47, 0xBC)),
        ];

        /// <summary>
        /// FromRgb gives full alpha, so tab colours are opaque, unlike the translucent text
        /// highlights above.
        /// </summary>
        private static readonly ValueTuple<string, System.Windows.Media.Color>[] TabHighlightColors =
        [
            ("Red",    System.Windows.Media.Color.FromRgb(0xBF, 0x3A, 0x2E)),
            ("Orange", System.Windows.Media.Color.FromRgb(0xB8, 0x65, 0x00)),
            ("Yellow", System.Windows.Media.Color.FromRgb(0x9B, 0x89, 0x00)),
            ("Green",  System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32)),
            ("Blue",   System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0)),
            ("Purple", System.Windows.Media.Color.FromRgb(0x6A, 0x1B, 0x9A)),
        ];

        /// <summary>
        /// The filter strings are built once, when the type is initialized; HdlFilterText exposes
        /// the same string as HdlFilter.
        /// </summary>
        private static readonly string HdlFilter = FileTypeCatalog.BuildOpenDialogFilter();
        internal static readonly string HdlFilterText = HdlFilter;
        internal static readonly string SaveFilterText = FileTypeCatalog.BuildSaveDialogFilter();
        private static readonly string ProjectAddFilesFilter = FileTypeCatalog.BuildProjectAddFilesFilter();
        private static readonly string HexSaveAsFilter = FileTypeCatalog.BuildBinarySaveDialogFilter();

        /// <summary>
        /// A fixed 600 millisecond duration shared by the whole class.
        /// </summary>
        private static readonly TimeSpan RailCompletionHold = TimeSpan.FromMilliseconds(600);

        private void ConsoleShowAllSeverities_Click(object sender, RoutedEventArgs e)
        {
            // The with expression copies the filter and changes only Severities, so source and
            // session settings survive; the console is then asked to render again.
            _consoleFilter = _consoleFilter with { Severities = null };
            RequestConsoleRender();
        }

        private void ConsoleShowAllSources_Click(object sender, RoutedEventArgs e)
        {
            _consoleFilter = _consoleFilter with { Sources = null };
            RequestConsoleRender();
        }

        private void ConsoleShowAllSessions_Click(object sender, RoutedEventArgs e)
        {
            // The selected session field and the filter's SessionId are both cleared, so the two
            // do not disagree after the reset.
            _consoleSelectedSession = null;
            _consoleFilter = _consoleFilter with { SessionId = null };
            RequestConsoleRender();
        }

        /// <summary>
        /// Adds the normalized form of a path to the accumulator once, keeping first-seen order.
        /// Null or empty paths are skipped.
        /// </summary>
        private static void AddSourceRootPath(
            string? path,
            ref (HashSet<string> seen, List<string> order) accumulator)
        {
            // Null and empty paths return before normalization, so NormalizePath never sees them.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string normalized = RtlProjectModuleIndexBuilder.NormalizePath(path);
            // HashSet.Add returns false for a repeat, so two inputs that normalize to the same
            // string leave a single list entry in the position of the first.
            if (accumulator.seen.Add(normalized))
            {
                accumulator.order.Add(normalized);
            }
        }

        /// <summary>
        /// Carries one snapshot's id with its hierarchy result, elaboration result and file entries
        /// as a single immutable value.
        /// </summary>
        private sealed record SnapshotSwap(
            long SnapshotId,
            RtlProjectHierarchyResult Light,
            RtlProjectElaborationResult Elaboration,
            IReadOnlyList<SnapshotFileEntry> Files);

        /// <summary>
        /// Bundles the results of restoring a snapshot: header, diagnostics, structure items keyed
        /// by file string, elaboration, index provider and elapsed time in milliseconds.
        /// </summary>
        private sealed record RestoredAnalysis(
            RestoredSnapshotHeader Header,
            List<HdlSyntaxError> Diagnostics,
            Dictionary<string, List<HdlStructureItem>> StructureByFile,
            RtlProjectElaborationResult Elaboration,
            SnapshotIndexProvider Provider,
            long ElapsedMilliseconds);

        /// <summary>
        /// Defers folder tree state refreshes while batches are open; the owner's depth counter
        /// lets batches nest. With two nested batches the depth goes 1, then 2; disposing the inner
        /// one drops it to 1 with no refresh, and disposing the outer one drops it to 0, so the
        /// refresh runs once.
        /// </summary>
        private sealed class FolderTreeStateRefreshBatch : IDisposable
        {
            private readonly MainWindow _owner;
            private bool _disposed;

            public FolderTreeStateRefreshBatch(MainWindow owner)
            {
                _owner = owner;
                // The depth rises as soon as the batch exists, so each batch must be disposed;
                // otherwise the depth never returns to zero and the refresh never runs.
                _owner._folderTreeStateRefreshDepth++;
            }

            public void Dispose()
            {
                // This guard keeps a second Dispose from decrementing again, which would unbalance
                // the shared counter.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                if (--_owner._folderTreeStateRefreshDepth == 0)
                {
                    _owner.RefreshFolderTreeItemStates();
                }
            }
        }

        private sealed record FsmDiagramBuild(
            FsmDiagramLayoutResult Layout,
            IReadOnlyList<FsmLabelText> Labels,
            IReadOnlyList<string> NodeTexts);

        /// <summary>
        /// Holds the problems list's selection key, top visible row key and focus flag as a value
        /// type.
        /// </summary>
        private readonly record struct ProblemsViewStateSnapshot(
            string? SelectedIdentity,
            string? TopVisibleKey,
            bool ListHadFocus);

        /// <summary>
        /// A single row class covers nodes, section headers, placeholders, empty states and include
        /// directories. Each factory sets only the properties for its kind; Section defaults to
        /// Hierarchy and ShowCount to true.
        /// </summary>
        private sealed class ProjectTreeRow
        {
            public RtlProjectHierarchyNode? Node { get; init; }
            public bool IsTopModule { get; init; }
            public string? Label { get; init; }
            public string? AccessibleName { get; init; }
            public bool IsExpandedLabel { get; init; }
            public bool IsSectionHeader { get; init; }
            public TalnoLor.Project.ProjectIncludeDirectory? IncludeDirectory { get; init; }
            public int ItemCount { get; init; }
            public string? StatusText { get; init; }
            public string? StatusDescription { get; init; }
            public string? TopModuleText { get; init; }
            public bool IsTopModuleUnresolved { get; init; }
            public ProjectPanelEmptyState EmptyState { get; init; }
            public ProjectPanelSection Section { get; init; } = ProjectPanelSection.Hierarchy;
            public bool ShowCount { get; init; } = true;

            public static ProjectTreeRow ForNode(
                RtlProjectHierarchyNode node,
                bool isTopModule = false,
                ProjectPanelSection section = ProjectPanelSection.Hierarchy) =>
                new() { Node = node, IsTopModule = isTopModule, Section = section };

            /// <summary>
            /// The label comes from the catalog title for the section, and IsSectionHeader marks
            /// the row as a header.
            /// </summary>
            public static ProjectTreeRow SectionHeader(
                ProjectPanelSection section,
                int itemCount,
                string? accessibleName,
                bool isExpanded = false,
                bool showCount = true,
                string? statusText = null,
                string? statusDescription = null,
                string? topModuleText = null,
                bool isTopModuleUnresolved = false) =>
                new()
                {
                    Label = ProjectPanelSectionCatalog.Title(section),
                    AccessibleName = accessibleName,
                    IsExpandedLabel = isExpanded,
                    IsSectionHeader = true,
                    Section = section,
                    ItemCount = itemCount,
                    ShowCount = showCount,
                    StatusText = statusText,
                    StatusDescription = statusDescription,
                    TopModuleText = topModuleText,
                    IsTopModuleUnresolved = isTopModuleUnresolved,
                };

            public static ProjectTreeRow Placeholder(
                string? label,
                ProjectPanelSection section = ProjectPanelSection.Hierarchy) =>
                new() { Label = label, Section = section };

            /// <summary>
            /// Only EmptyState and Section are set, so Node, Label and IncludeDirectory stay null.
            /// </summary>
            public static ProjectTreeRow Empty(ProjectPanelSection section, ProjectPanelEmptyState state) =>
                new() { EmptyState = state, Section = section };

            /// <summary>
            /// Include directory rows are always placed in the IncludeDirectories section, whatever
            /// section the caller is filling.
            /// </summary>
            public static ProjectTreeRow ForIncludeDirectory(TalnoLor.Project.ProjectIncludeDirectory directory) =>
                new() { IncludeDirectory = directory, Section = ProjectPanelSection.IncludeDirectories };
        }
    }
}
