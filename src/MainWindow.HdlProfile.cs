using Microsoft.Win32;
using TalnoLor.Inspector;
using TalnoLor.Logging;
using TalnoLor.Editor;

using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Editing;
using System.Threading;
using System.Text.Json;
using TalnoLor.ConsoleModel;
using TalnoLor.HdlEngine.Preprocessor;
namespace TalnoLor;

public partial class MainWindow
{
    // ----- The Navigation receiver ------------------------------------------
    // Reports an include that could not be resolved, and still says what was
    // searched - never a silent "No results".
    internal void ReportUnresolvedInclude(HdlIncludeResolution resolution)
    {
        // Only candidates the engine actually probed are counted here. The Console list below
        // shows every display candidate.
        int probed = resolution.Candidates.Count(candidate => candidate.WasProbed);

        ShowToolbarStatus(
            string.Create(CultureInfo.InvariantCulture,
                $"`include \"{resolution.RequestedPath}\" did not resolve ({probed} {(probed == 1 ? "location" : "locations")} searched). "
                + $"The Console lists every location."),
            null,
            3.5);

        // Show every location the engine examined, in the order it tried them,
        // so a missing include is diagnosable without instrumenting the build.
        IEnumerable<string> searchedLocations = resolution.DisplayCandidates.Select((candidate, candidateIndex) =>
            string.Create(CultureInfo.InvariantCulture,
                $"{candidateIndex + 1}. {(candidate.CandidatePath.Length > 0 ? candidate.CandidatePath : candidate.DirectoryPath)}"
                + $" - {candidate.OutcomeText} ({candidate.SourceText})"));

        AddConsoleMessage(
            $"Unable to resolve include file \"{resolution.RequestedPath}\". Searched, in order:",
            ConsoleMessageType.Warning,
            ConsoleSource.Project,
            ConsoleCategory.Navigation,
            resolution.DisplayCandidates.Count == 0
                ? "(no search locations were available)"
                : string.Join(Environment.NewLine, searchedLocations),
            resolution.IncludingFilePath.Length > 0 && resolution.DirectiveLine > 0
                ? new ConsoleSourceLocation(resolution.IncludingFilePath, resolution.DirectiveLine, 1, 0, 0)
                : null);
    }

    // Route an include file into the Inspector. The file is nobody's
    // "currently edited file", so the active document stays out of it.
    internal void InspectIncludeFile(string filePath, InspectorSelectionSource source)
    {
        // Empty paths are ignored. The path must not be null, because .Length would throw.
        if (filePath.Length == 0)
        {
            return;
        }

        InspectorSelectionRequest request = new()
        {
            Kind = InspectorTargetKind.IncludeFile,
            Source = source,
            ProjectId = CurrentProjectId,
            FilePath = filePath,
            ElaborationRevision = _hierarchyRevision.Current,
            AnalysisVersion = Interlocked.Read(ref _includeGraphGeneration),
            DisplayName = Path.GetFileName(filePath)
        };

        RequestInspectorSelection(request, true);
        DesignInspectorTabs.SelectedIndex = InspectorTabs.IndexOf("Symbol");
    }

    // Include data is real only for HDL sources: it has no meaning for C/C++,
    // constraints, project files, or documents.
    internal static bool CanHaveIncludeRelationships(string filePath)
    {
        // Null or empty paths are rejected. Otherwise only Verilog/SystemVerilog sources and
        // headers, or include-only fragments, qualify.
        if (!(!string.IsNullOrEmpty(filePath)
             && (RtlProjectFilePolicy.ClassifyFile(filePath) is RtlProjectFileRole.VerilogSource
                                                              or RtlProjectFileRole.SystemVerilogSource
                                                              or RtlProjectFileRole.VerilogHeader
                                                              or RtlProjectFileRole.SystemVerilogHeader
                 || RtlProjectFilePolicy.IsIncludeOnlyFragment(filePath))))
        {
            return false;
        }
        return true;
    }

    // The graph lives on the current project; nothing is parsed here.
    private InspectorSnapshot ProjectIncludeSnapshot(InspectorSelectionRequest request, InspectorContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An include fragment or header never stands alone: the role column
        // says so.
        string roleLabel = RtlProjectFilePolicy.IsIncludeOnlyFragment(request.FilePath)
            || IsIncludeFragment(request.FilePath)
            || RtlProjectFilePolicy.ClassifyFile(request.FilePath) is RtlProjectFileRole.VerilogHeader
                                                                    or RtlProjectFileRole.SystemVerilogHeader
            ? "Include file"
            : "Source file";

        InspectorIncludeSummary summary;
        if (ProjectService.IsProjectOpen == false)
        {
            summary = InspectorIncludeProjection.Unavailable(
                "Open a project to see which files include this one. The include graph is built from the project's files.");
        }
        else
        {
            // The graph is read once into a local, so the check and FromGraph see the same
            // instance.
            RtlIncludeGraph? graph = CurrentIncludeGraph;
            summary = graph is null || graph.IsEmpty
                ? InspectorIncludeProjection.Unavailable(
                    "The include graph has not been built yet. It is built when the project hierarchy is refreshed - use Refresh in the Project panel, or Check Project.")
                : InspectorIncludeProjection.FromGraph(graph, request.FilePath, InspectorDisplayPath);
        }

        // A second check after the projection, so a cancelled request never produces a snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        return InspectorSnapshotBuilder.FromIncludeFile(request, context, summary, roleLabel);
    }

    // The graph changed after an include view was built from it: the graph IS
    // the data, so the view no longer represents it. A visible Inspector
    // rebuilds immediately; a hidden one marks the snapshot stale.
    private void OnInspectorIncludeGraphChanged()
    {
        // Only an include-file view depends on the graph; any other target ignores the change.
        if (_inspectorRequest.Kind != InspectorTargetKind.IncludeFile)
        {
            return;
        }

        // Every include view depends on the graph: clear the whole cache,
        // then rebuild once.
        _inspectorCache.Clear();
        if (IsDesignInspectorVisible())
        {
            ReissueInspectorSelection();
            return;
        }

        // Only Current or Partial snapshots become stale; any other state is left as is.
        if (_inspectorSnapshot.State is InspectorState.Current or InspectorState.Partial)
        {
            _inspectorSnapshot = _inspectorSnapshot.AsStale();
            RenderDesignInspector();
        }
    }

    // Include rows are rendered as a tree. The remembered expansion state is
    // reset when the request's identity changes - one view's expander state
    // must not leak into another's tree.
    private List<InspectorListRow> BuildInspectorIncludeRows(InspectorSnapshot snapshot)
    {
        // The reset runs before the build, so CollapsedKeys always belongs to this request's tree.
        _inspectorIncludeViewState.ResetIfNewOrigin(snapshot.Request.Identity);
        return InspectorIncludeRowBuilder.Build(snapshot.Includes, _inspectorIncludeViewState.CollapsedKeys);
    }

    // Re-renders the snapshot (rows are built from it) and re-selects the
    // toggled row in its new visibility state.
    private void SetInspectorIncludeRowExpanded(InspectorTraceTreeRow row, bool expanded)
    {
        if (!row.HasChildren)
        {
            return;
        }

        // A false result returns before the re-render, so an unchanged state costs nothing.
        if (!_inspectorIncludeViewState.SetExpanded(row.Key, expanded))
        {
            return;
        }

        // The entry dies with the re-render: focus is captured before and
        // restored AFTER, and the re-focus uses the CONTAINER for the row's
        // NEW item.
        bool hadFocus = DesignInspectorReferenceList.IsKeyboardFocusWithin;
        // The re-render replaces the row objects, so the row is found again by its key with an
        // ordinal match rather than by reference.
        string targetKey = row.Key;

        RenderInspectorReferences(_inspectorSnapshot);

        foreach (object item in DesignInspectorReferenceList.Items)
        {
            if (item is InspectorTraceTreeRow
                    && string.Equals(((InspectorTraceTreeRow)item).Key, targetKey, StringComparison.Ordinal))
            {
                DesignInspectorReferenceList.SelectedItem = item;
                DesignInspectorReferenceList.ScrollIntoView(item);

                // Without prior focus the row is only selected and scrolled into view; keyboard
                // focus is not pulled into the list.
                if (hadFocus == false)
                {
                    break;
                }

                // ContainerFromItem returns null when the list has not generated a container for
                // the item yet. Focus is then left where it is.
                if (DesignInspectorReferenceList.ItemContainerGenerator.ContainerFromItem(item) is UIElement container)
                {
                    container.Focus();
                }
                break;
            }
        }
    }

    private void InitializeKeyBindings()
    {
        InputBindingCollection bindings = InputBindings;

        // Commands with a gesture bind from the catalog.
        foreach (CommandDescriptor cmd in CommandCatalog.All)
        {
            // Only commands with both a key and an invoke delegate are bound.
            if (cmd.Key is Key k && cmd.Invoke is { } invoke)
            {
                bindings.Add(Bind(
                    k,
                    cmd.Modifiers,
                    () => invoke(this)));
            }
        }

        // Preview = event runs BEFORE the focused control sees the key,
        // bypassing the editor's default key bindings.
        Editor.PreviewKeyDown += (s, e) =>
        {
            // Modifiers are compared for exact equality, so Ctrl+Shift+D or Ctrl+Alt+D does not
            // match.
            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                DuplicateCurrentLine();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                RenameSymbolCommand();
                return;
            }

            if ((e.Key == Key.Z || e.Key == Key.Y) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Mirror the handled flag: when the rename history does not
                // take the key, it is left unhandled for the editor.
                if (TryRouteRenameHistory(isRedo: e.Key == Key.Y))
                {
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                ShowCompletionsAsync(false);
            }
        };

        InitializeCompletionTriggers();
    }

    private static KeyBinding Bind(Key key, ModifierKeys mods, Action action) =>
        new(new ActionCommand(action), key, mods);

    // ---- Document tab switching ----

    internal void SwitchTabByOffset(int offset)
    {
        // With fewer than two tabs there is nothing to switch to.
        if (_openTabs.Count < 2)
        {
            return;
        }

        // With no active tab the walk starts from 0. An index of -1 from IndexOf still wraps into
        // 0..Count-1 through the modulo below.
        int currentIndex = _activeTab == null ? 0 : _openTabs.IndexOf(_activeTab);
        // C# % keeps the sign of the dividend, so the count is added back before the second
        // modulo. Example: 4 tabs, index 0, offset -1 gives (-1 % 4) = -1, then (-1 + 4) % 4 = 3,
        // the last tab.
        int targetIndex = (((currentIndex + offset) % _openTabs.Count) + _openTabs.Count) % _openTabs.Count;
        SwitchToTab(_openTabs[targetIndex]);
        Editor.TextArea.Focus();
    }

    private void DuplicateCurrentLine()
    {
        if (_activeTab?.IsTextDocument != true)
        {
            return;
        }

        ICSharpCode.AvalonEdit.Document.TextDocument doc = Editor.Document;

        // An empty document has no line to copy.
        if (doc.TextLength == 0)
        {
            return;
        }

        // A selection ENDING at a line's column 0 is one line, not two
        // (GetLineByOffset at a line start returns the line it begins).
        bool hadSelection = !Editor.TextArea.Selection.IsEmpty;
        // The two ends are normalized, whatever the sign of SelectionLength.
        int selStart = Math.Min(Editor.SelectionStart, Editor.SelectionStart + Editor.SelectionLength);
        int selEnd = Math.Max(Editor.SelectionStart, Editor.SelectionStart + Editor.SelectionLength);

        int firstLine, lastLine;

        if (!hadSelection)
        {
            firstLine = lastLine = Editor.TextArea.Caret.Line;
        }
        else
        {
            firstLine = doc.GetLineByOffset(selStart).LineNumber;
            int anchor = Math.Max(selStart, Math.Min(selEnd - 1, doc.TextLength - 1));
            lastLine = doc.GetLineByOffset(anchor).LineNumber;
        }

        ICSharpCode.AvalonEdit.Document.DocumentLine firstDocLine = doc.GetLineByNumber(firstLine);
        ICSharpCode.AvalonEdit.Document.DocumentLine lastDocLine = doc.GetLineByNumber(lastLine);
        // EndOffset excludes the last line's delimiter, so the block carries no trailing line
        // break.
        string block = doc.GetText(firstDocLine.Offset, (lastDocLine.EndOffset - firstDocLine.Offset));

        if (hadSelection)
        {
            // The selection is collapsed to its start before the insert. Afterwards the caret
            // placement below alone decides where the user lands.
            Editor.Select(selStart, 0);
        }

        // One update, so one undo step removes the whole copy.
        using (doc.RunUpdate())
        {
            doc.Insert(lastDocLine.EndOffset, "\n" + block);
        }

        Editor.TextArea.Caret.Line = (lastLine + 1);
        Editor.TextArea.Caret.Column = 1;
    }

    // Line-comment toggle. The prefix comes from the shared resolver; a
    // language without one - or without a document - is a no-op.
    internal void ToggleLineComment()
    {
        if (_activeTab?.IsTextDocument != true)
        {
            return;
        }

        string? prefix = EditorLanguageResolver.LineCommentPrefix(ActiveEditorLanguage);
        if (prefix == null)
        {
            return;
        }

        ICSharpCode.AvalonEdit.Document.TextDocument doc = Editor.Document;

        // Same line span as duplicate: the caret's line, or every line a
        // nonempty selection spans.
        bool hasSelection = !Editor.TextArea.Selection.IsEmpty;
        int selStart = Math.Min(Editor.SelectionStart, Editor.SelectionStart + Editor.SelectionLength);
        int selEnd = Math.Max(Editor.SelectionStart, Editor.SelectionStart + Editor.SelectionLength);

        int firstLine, lastLine;

        if (!hasSelection)
        {
            firstLine = lastLine = Editor.TextArea.Caret.Line;
        }
        else
        {
            firstLine = doc.GetLineByOffset(selStart).LineNumber;
            int anchor = Math.Max(selStart, Math.Min(selEnd - 1, doc.TextLength - 1));
            lastLine = doc.GetLineByOffset(anchor).LineNumber;
        }

        LineCommentEngine.Toggle(doc, firstLine, lastLine, prefix);

        // Keep the edited lines selected: inserting/removing the prefix moved
        // the original selection, and a lost selection reads as data loss.
        if (hasSelection)
        {
            ICSharpCode.AvalonEdit.Document.DocumentLine first = doc.GetLineByNumber(firstLine);
            ICSharpCode.AvalonEdit.Document.DocumentLine last = doc.GetLineByNumber(lastLine);
            // The reselection spans whole lines, from the first line's start to the last line's
            // end before its delimiter.
            Editor.Select(first.Offset, (last.EndOffset - first.Offset));
        }
    }

    // Swaps the caret's line with its neighbour and keeps the caret's column.
    // No-op at the document's first/last line. Both replacements run in one
    // update, so undo restores both lines in one step.
    internal void MoveLine(bool up)
    {
        if (_activeTab?.IsTextDocument != true)
        {
            return;
        }

        ICSharpCode.AvalonEdit.Document.TextDocument doc = Editor.Document;

        int caretLine = Editor.TextArea.Caret.Line;
        int caretColumn = Editor.TextArea.Caret.Column;

        if (up && caretLine <= 1)
        {
            return;
        }

        if (!up && caretLine >= doc.LineCount)
        {
            return;
        }

        int otherLine = (up ? caretLine - 1 : caretLine + 1);
        int maxLine = Math.Max(caretLine, otherLine);
        int minLine = Math.Min(caretLine, otherLine);

        ICSharpCode.AvalonEdit.Document.DocumentLine maxDocLine = doc.GetLineByNumber(maxLine);
        ICSharpCode.AvalonEdit.Document.DocumentLine minDocLine = doc.GetLineByNumber(minLine);
        // Length excludes the delimiter, so the line breaks stay in place and only the texts trade
        // places.
        string maxText = doc.GetText(maxDocLine.Offset, maxDocLine.Length);
        string minText = doc.GetText(minDocLine.Offset, minDocLine.Length);

        using (doc.RunUpdate())
        {
            // The later line is replaced first, so the earlier line's offset stays valid for the
            // second Replace. Swapping the order would shift minDocLine by the length difference
            // of the two texts.
            doc.Replace(maxDocLine.Offset, maxDocLine.Length, minText);
            doc.Replace(minDocLine.Offset, minDocLine.Length, maxText);
        }

        Editor.TextArea.Caret.Line = otherLine;
        Editor.TextArea.Caret.Column = caretColumn;
    }

    internal void SelectCurrentLine()
    {
        if (_activeTab?.IsTextDocument != true)
        {
            return;
        }

        ICSharpCode.AvalonEdit.Document.DocumentLine line = Editor.Document.GetLineByNumber(Editor.TextArea.Caret.Line);
        // TotalLength includes the line break, so the selection covers the whole line through its
        // delimiter.
        Editor.Select(line.Offset, line.TotalLength);
    }

    internal void DeleteCurrentLine()
    {
        if (_activeTab?.IsTextDocument != true)
        {
            return;
        }

        ICSharpCode.AvalonEdit.Document.TextDocument doc = Editor.Document;
        int caretLine = Editor.TextArea.Caret.Line;
        ICSharpCode.AvalonEdit.Document.DocumentLine line = doc.GetLineByNumber(caretLine);

        // Last line without a trailing newline: fall back to the previous
        // line's newline instead, so deleting here never leaves a phantom
        // empty final line behind.
        if (line.DelimiterLength > 0)
        {
            // TotalLength includes the delimiter, so the line and its break go together and the
            // next line moves up.
            doc.Remove(line.Offset, line.TotalLength);
            // The caret keeps its number and lands on the line that moved up. The Min keeps it
            // within LineCount.
            Editor.TextArea.Caret.Line = Math.Min(caretLine, doc.LineCount);
            return;
        }

        if (caretLine > 1)
        {
            ICSharpCode.AvalonEdit.Document.DocumentLine previous = doc.GetLineByNumber(caretLine - 1);
            doc.Remove(previous.EndOffset, previous.DelimiterLength + line.Length);
            Editor.TextArea.Caret.Line = caretLine - 1;
        }
        else
        {
            // The only line has no delimiter, so the text is cleared and one empty line remains.
            doc.Remove(line.Offset, line.Length);
        }
    }

    // ================= Left Workspace Rail =================

    public bool FolderPanelVisible
    {
        get => _folderPanelVisible;
        private set
        {
            // The equality guard means PropertyChanged fires only on a real change. The other rail
            // properties below follow the same rule.
            if (_folderPanelVisible == value)
            {
                return;
            }
            _folderPanelVisible = value;
            OnPropertyChanged(nameof(FolderPanelVisible));
        }
    }

    public bool ProjectPanelVisible
    {
        get => _projectPanelVisible;
        private set
        {
            if (_projectPanelVisible == value)
            {
                return;
            }
            _projectPanelVisible = value;
            OnPropertyChanged(nameof(ProjectPanelVisible));
        }
    }

    // Folder context exists when a folder is open; Project context when a
    // project is open.
    internal bool FolderContextExists => _currentFolderPath is not null;
    internal bool ProjectContextExists => ProjectService.IsProjectOpen;

    public LeftPanel ActiveLeftPanel
    {
        get => _activeLeftPanel;
        private set
        {
            if (_activeLeftPanel == value)
            {
                return;
            }
            _activeLeftPanel = value;
            OnPropertyChanged(nameof(ActiveLeftPanel));
        }
    }

    public LeftRailItemState FolderRailState
    {
        get => _folderRailState;
        private set
        {
            if (_folderRailState == value)
            {
                return;
            }
            _folderRailState = value;
            OnPropertyChanged(nameof(FolderRailState));
        }
    }

    public LeftRailItemState ProjectRailState
    {
        get => _projectRailState;
        private set
        {
            if (_projectRailState == value)
            {
                return;
            }
            _projectRailState = value;
            OnPropertyChanged(nameof(ProjectRailState));
        }
    }

    public bool LeftRailVisible
    {
        get => _leftRailVisible;
        private set
        {
            if (_leftRailVisible == value)
            {
                return;
            }
            _leftRailVisible = value;
            OnPropertyChanged(nameof(LeftRailVisible));
        }
    }

    // ---- Startup / lifecycle ----

    internal void InitLeftWorkspaceLayout()
    {
        // 220 is used when no width was ever stored. The stored value is still clamped before it
        // is applied.
        _leftWorkspaceLastWidth = _appSettings.LeftWorkspaceWidth ?? 220.0;
        MainLayoutGrid.ColumnDefinitions[0].Width = new GridLength(ClampLeftWorkspaceWidth(_leftWorkspaceLastWidth));

        // Intent is restored unconditionally; visibility waits for context.
        _folderPanelPreferred = _appSettings.FolderPanelVisible;
        _projectPanelPreferred = _appSettings.ProjectPanelVisible;

        // A panel shows only when the user wants it and its context exists.
        FolderPanelVisible = _folderPanelPreferred && FolderContextExists;
        ProjectPanelVisible = _projectPanelPreferred && ProjectContextExists;

        ActiveLeftPanel = LeftRailState.Resolve(
            LeftRailState.Parse(_appSettings.ActiveLeftPanel),
            FolderContextExists,
            FolderPanelVisible,
            ProjectContextExists,
            ProjectPanelVisible);

        RefreshLeftWorkspaceLayout();
    }

    // The stored divider position is "last user width", not a width to force:
    // clamp into a sane band scaled to the current window so a stale or
    // manipulated setting can neither starve the editor nor let the panel eat
    // the window.
    internal double ClampLeftWorkspaceWidth(double width)
    {
        // Unset, non-finite or too-narrow widths fall back to 220. Example: 50 gives 220, and 700
        // in a 1000-wide window gives 500.
        if (double.IsNaN(width) || double.IsInfinity(width) || width < 80.0)
        {
            return 220.0;
        }

        double windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        // Before the window has a size there is nothing to scale against, so the width passes
        // through unclamped.
        if (double.IsNaN(windowWidth) || windowWidth <= 0)
        {
            return width;
        }

        // The cap never drops below the 80 minimum. Example: a 120-wide window gives a max of 80,
        // not 60.
        double max = Math.Max(80.0, windowWidth / 2.0);
        return Math.Min(width, max);
    }

    // ---- Toolbar / rail commands ----

    internal void ToggleFolderPanel_Click(object sender, RoutedEventArgs e)
    {
        SetFolderPanelVisible(!FolderPanelVisible);
    }

    internal void ToggleProjectPanel_Click(object sender, RoutedEventArgs e)
    {
        SetProjectPanelVisible(!ProjectPanelVisible);
    }

    internal void CloseFolderPanel_Click(object sender, RoutedEventArgs e)
    {
        CloseFolder();
    }

    internal void FolderRailItem_Click(object sender, RoutedEventArgs e)
    {
        SetFolderPanelVisible(!FolderPanelVisible, focusPanel: _appSettings.RailFocusOnOpen);
    }

    internal void ProjectRailItem_Click(object sender, RoutedEventArgs e)
    {
        SetProjectPanelVisible(!ProjectPanelVisible, focusPanel: _appSettings.RailFocusOnOpen);
    }

    internal void ToggleFolderPanelCommand()
    {
        SetFolderPanelVisible(!FolderPanelVisible, focusPanel: true);
    }

    internal void ToggleProjectPanelCommand()
    {
        SetProjectPanelVisible(!ProjectPanelVisible, focusPanel: true);
    }

    internal void SetFolderPanelVisible(bool visible)
    {
        SetFolderPanelVisible(visible, focusPanel: false);
    }

    internal void SetFolderPanelVisible(bool visible, bool focusPanel)
    {
        // The preference is stored even when there is no context yet.
        // OnLeftWorkspaceContextChanged later shows the panel from it once a folder opens.
        _folderPanelPreferred = visible;

        if (visible && !FolderContextExists)
        {
            RefreshLeftWorkspaceLayout();
            return;
        }

        // When the panel is already in the requested state, only the optional focus request is
        // honoured.
        if (FolderPanelVisible == visible)
        {
            if (visible && focusPanel)
            {
                FocusLeftPanel(LeftPanel.Folder);
            }
            return;
        }

        // Focus moves before the panel collapses: to the other visible panel, else the editor.
        if (visible == false && FolderPanelContent.IsKeyboardFocusWithin)
        {
            // Hiding the focused panel would otherwise strand keyboard focus.
            if (ProjectPanelVisible)
            {
                ProjectHierarchyTree.Focus();
            }
            else
            {
                Editor.TextArea.Focus();
            }
        }

        FolderPanelVisible = visible;
        if (visible)
        {
            ActiveLeftPanel = LeftPanel.Folder;
        }

        // Layout refreshes before the focus request, so the deferred focus sees the panel laid
        // out.
        RefreshLeftWorkspaceLayout();
        if (visible && focusPanel)
        {
            FocusLeftPanel(LeftPanel.Folder);
        }
    }

    internal void SetProjectPanelVisible(bool visible)
    {
        SetProjectPanelVisible(visible, focusPanel: false);
    }

    internal void SetProjectPanelVisible(bool visible, bool focusPanel)
    {
        _projectPanelPreferred = visible;

        if (visible && !ProjectContextExists)
        {
            RefreshLeftWorkspaceLayout();
            return;
        }

        if (ProjectPanelVisible == visible)
        {
            if (visible && focusPanel)
            {
                FocusLeftPanel(LeftPanel.Project);
            }
            return;
        }

        if (visible == false && ProjectPanelContent.IsKeyboardFocusWithin)
        {
            if (FolderPanelVisible)
            {
                FolderTree.Focus();
            }
            else
            {
                Editor.TextArea.Focus();
            }
        }

        ProjectPanelVisible = visible;
        if (visible)
        {
            ActiveLeftPanel = LeftPanel.Project;
        }

        RefreshLeftWorkspaceLayout();
        if (visible && focusPanel)
        {
            FocusLeftPanel(LeftPanel.Project);
        }
    }

    // ---- Context lifecycle (Project open/close, OpenFolder, CloseFolder) ----

    internal void OnLeftWorkspaceContextChanged()
    {
        // Visibility is recomputed from the stored preferences, so a panel hidden by a lost
        // context returns when the context comes back.
        bool folderVisible = _folderPanelPreferred && FolderContextExists;
        bool projectVisible = _projectPanelPreferred && ProjectContextExists;

        // A panel hidden while focused must not strand keyboard focus.
        if (folderVisible == false && FolderPanelVisible && FolderPanelContent.IsKeyboardFocusWithin)
        {
            if (projectVisible)
            {
                ProjectHierarchyTree.Focus();
            }
            else
            {
                Editor.TextArea.Focus();
            }
        }

        if (projectVisible == false && ProjectPanelVisible && ProjectPanelContent.IsKeyboardFocusWithin)
        {
            if (folderVisible)
            {
                FolderTree.Focus();
            }
            else
            {
                Editor.TextArea.Focus();
            }
        }

        FolderPanelVisible = folderVisible;
        ProjectPanelVisible = projectVisible;

        RefreshLeftWorkspaceLayout();
    }

    private void FocusLeftPanel(LeftPanel panel)
    {
        // A superseded request or a panel closed before the deferred call ran
        // must not steal focus.
        long generation = ++_railFocusGeneration;

        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (generation != _railFocusGeneration)
            {
                return;
            }
            switch (panel)
            {
                case LeftPanel.Folder:
                    // Visibility is checked again when the deferred call runs, because the panel
                    // may have closed since the request.
                    if (FolderPanelVisible && FolderTree.IsVisible)
                    {
                        FolderTree.Focus();
                    }
                    break;
                case LeftPanel.Project:
                    if (ProjectPanelVisible && ProjectHierarchyTree.IsVisible)
                    {
                        ProjectHierarchyTree.Focus();
                    }
                    break;
            }
        });
    }

    internal void FolderPanel_GotKeyboardFocus(object sender, RoutedEventArgs e)
    {
        // Focus events from a hidden panel leave the active panel unchanged.
        if (!FolderPanelVisible)
        {
            return;
        }
        ActiveLeftPanel = LeftPanel.Folder;
        RefreshRailState();
    }

    internal void ProjectPanel_GotKeyboardFocus(object sender, RoutedEventArgs e)
    {
        if (!ProjectPanelVisible)
        {
            return;
        }
        ActiveLeftPanel = LeftPanel.Project;
        RefreshRailState();
    }

    // ---- One refresh for panel/column/row layout + rail ----

    internal void RefreshLeftWorkspaceLayout()
    {
        bool folderVisible = FolderPanelVisible;
        bool projectVisible = ProjectPanelVisible;
        bool anyVisible = folderVisible || projectVisible;

        ColumnDefinition workspaceColumn = MainLayoutGrid.ColumnDefinitions[0];

        if (anyVisible)
        {
            // An Auto or zero width reopens at the last user width, never as
            // a 0-wide column.
            if (workspaceColumn.Width.IsAuto || workspaceColumn.Width.Value <= 0.0)
            {
                workspaceColumn.Width = new GridLength(ClampLeftWorkspaceWidth(_leftWorkspaceLastWidth));
            }
            workspaceColumn.MinWidth = 80;
            MainLayoutGrid.ColumnDefinitions[1].Width = new GridLength(5);
        }
        else
        {
            // Capture the user's last width BEFORE collapsing so reopening the
            // panel restores it instead of the hardcoded 220.
            if (_leftWorkspaceWasVisible)
            {
                double current = workspaceColumn.ActualWidth > 0 ? workspaceColumn.ActualWidth : workspaceColumn.Width.Value;
                // Widths at or below the 80 minimum are not remembered, so a squeezed column never
                // becomes the reopen width.
                if (current > 80.0)
                {
                    _leftWorkspaceLastWidth = current;
                }
            }
            workspaceColumn.Width = new GridLength(0);
            workspaceColumn.MinWidth = 0;
            MainLayoutGrid.ColumnDefinitions[1].Width = new GridLength(0);
        }

        // This must be set after the capture branch above, which reads the previous value.
        _leftWorkspaceWasVisible = anyVisible;

        FolderPanelContent.Visibility = folderVisible ? Visibility.Visible : Visibility.Collapsed;
        ProjectPanelContent.Visibility = projectVisible ? Visibility.Visible : Visibility.Collapsed;
        FolderTreeRow.Height = folderVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        // When both panels are visible, the project row gets a fixed height and the folder row
        // takes the remaining star space.
        if (projectVisible && folderVisible)
        {
            ProjectPanelSplitterRow.Height = new GridLength(5);
            ProjectPanelRow.Height = new GridLength(GetProjectPanelOpenHeight());
        }
        else if (projectVisible)
        {
            ProjectPanelSplitterRow.Height = new GridLength(0);
            ProjectPanelRow.Height = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            ProjectPanelSplitterRow.Height = new GridLength(0);
            ProjectPanelRow.Height = new GridLength(0);
        }

        RefreshRailState();
    }

    internal void RefreshRailState()
    {
        LeftRailVisible = FolderContextExists || ProjectContextExists;

        // Resolve runs before the rail states below, which depend on ActiveLeftPanel.
        ActiveLeftPanel = LeftRailState.Resolve(
            ActiveLeftPanel,
            FolderContextExists,
            FolderPanelVisible,
            ProjectContextExists,
            ProjectPanelVisible);

        FolderRailState = LeftRailState.For(
            FolderContextExists,
            FolderPanelVisible,
            ActiveLeftPanel == LeftPanel.Folder);

        ProjectRailState = LeftRailState.For(
            ProjectContextExists,
            ProjectPanelVisible,
            ActiveLeftPanel == LeftPanel.Project);

        ApplyRailItemAccessibility(FolderRailItem, "Folder", FolderRailState, FolderPanelGesture);
        ApplyRailItemAccessibility(ProjectRailItem, "Project", ProjectRailState, ProjectPanelGesture);
    }

    // The catalog owns these gestures - one source for the label, menu,
    // tooltip, and binding.
    private static string FolderPanelGesture => CommandCatalog.GestureFor("Toggle Folder Panel");
    private static string ProjectPanelGesture => CommandCatalog.GestureFor("Toggle Project Panel");

    // Active and Available rail items activate their panel; Unavailable items
    // are disabled.
    private static void ApplyRailItemAccessibility(Button item, string panelName, LeftRailItemState state, string gesture)
    {
        // Only Disabled turns an item off; every other state stays clickable.
        item.IsEnabled = state != LeftRailItemState.Disabled;
        item.ToolTip = LeftRailState.TooltipFor(panelName, state, gesture);
        AutomationProperties.SetName(item, LeftRailState.AutomationNameFor(panelName, state));
        AutomationProperties.SetHelpText(item, LeftRailState.HelpTextFor(panelName, state));
    }

    // ---- Reset Layout ----

    internal void ResetLayout_Click(object sender, RoutedEventArgs e)
    {
        ResetLeftWorkspaceLayout();
    }

    internal void ResetLeftWorkspaceLayout()
    {
        // The session's project height + every left workspace key return to
        // defaults: 220 width, Folder and Project intent visible, Folder
        // active when the panel is visible else the safest resolution.
        // Visibility still follows context, and Document tabs are not mutated.
        _appSettings.ProjectPanelHeight = null;
        _leftWorkspaceLastWidth = 220;
        MainLayoutGrid.ColumnDefinitions[0].Width = new GridLength(220);

        _folderPanelPreferred = true;
        _projectPanelPreferred = true;

        // These go through the setters, so visibility still follows context while the preference
        // is set to true.
        SetFolderPanelVisible(_folderPanelPreferred);
        SetProjectPanelVisible(_projectPanelPreferred);

        // Both visibility calls above may set ActiveLeftPanel, and the project call runs last.
        // Resolving again from Folder makes Folder win whenever it is visible.
        ActiveLeftPanel = LeftRailState.Resolve(
            LeftPanel.Folder,
            FolderContextExists,
            FolderPanelVisible,
            ProjectContextExists,
            ProjectPanelVisible);

        RefreshRailState();
        Editor.TextArea.Focus();

        // Default settings survive an immediate restart, not only a
        // close-time save.
        _appSettings.FolderPanelVisible = _folderPanelPreferred;
        _appSettings.ProjectPanelVisible = _projectPanelPreferred;
        _appSettings.LeftWorkspaceWidth = 220;
        _appSettings.ActiveLeftPanel = LeftRailState.ToSetting(ActiveLeftPanel);

        // Reset Layout is an explicit settings change.
        MarkSettingsExplicitlyChanged();

        // A failed save keeps the reset in memory and reports it as a warning instead of a
        // success.
        SettingsSaveResult saveResult = SettingsService.Save(_appSettings);
        if (saveResult.Succeeded)
        {
            ShowToolbarStatus("Layout reset to defaults.", StatusSuccessBrush(), 3.5);
        }
        else
        {
            AppLog.Logger.Warning("Layout", $"Reset Layout could not save settings: {saveResult.Warning}");
            ShowToolbarStatus("Layout reset - could not save settings.", StatusWarningBrush(), 3.5);
        }
    }

    // ---- Close-time settings capture ----

    internal void CaptureLeftWorkspaceIntoSettings()
    {
        _appSettings.FolderPanelVisible = _folderPanelPreferred;
        _appSettings.ProjectPanelVisible = _projectPanelPreferred;
        // The left workspace width is not captured here.
        _appSettings.ActiveLeftPanel = LeftRailState.ToSetting(ActiveLeftPanel);
    }
}
