/*
 * Supplies the main window's helpers for editor documents and what surrounds them. It picks which
 * diagnostics and suppression index belong to the active tab, and it writes Markdown or HTML
 * documentation from the tab's cached analysis. It swaps a tab's whole text in as a new undo
 * baseline, and it saves and restores caret, selection and scroll per tab. Deferred scrolls share
 * one generation counter, so only the newest pending request runs. It also classifies dragged
 * files, folders and projects for the drop overlay and for opening, and it builds the editor
 * context menu, whose item states are recomputed every time it opens.
 */
using Microsoft.VisualBasic;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;
using TalnoLor.Diagnostics;
using TalnoLor.Editor;
using TalnoLor.Logging;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Diagnostics;
using TalnoLor.CodeActions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using TalnoLor.Documentation;
using TalnoLor.Project;
using TalnoLor.ConsoleModel;
using SystemIOPath = System.IO.Path;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfControlsMessageBox = System.Windows.MessageBox;
using WpfControlsMessageBoxImage = System.Windows.MessageBoxImage;
using WpfControlsMessageBoxResult = System.Windows.MessageBoxResult;
using WpfControlsMessageBoxButton = System.Windows.MessageBoxButton;
using WpfWindow = System.Windows.Window;
namespace TalnoLor;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    // --- Helpers ---
    private List<HdlSyntaxError> GetActiveTabDiagnosticsForDisplay()
    {
        // A missing tab and an unsaved tab (null FilePath) both yield a fresh empty list, so
        // callers never receive null.
        if (_activeTab?.FilePath == null)
            return new List<HdlSyntaxError>();

        // In a project session the project check's results are filtered down to this file. Both
        // sides are normalized to full paths and compared case-insensitively, so "src\Top.v"
        // (resolved against the current directory) and "C:\proj\src\top.v" match when they resolve
        // to the same file.
        if (_diagnosticSession == DiagnosticSessionKind.ActiveProject)
        {
            string normalized = NormalizeFilePath(_activeTab.FilePath);
            return _projectCheckDiagnostics
                .Where(d => string.Equals(
                    NormalizeFilePath(d.FilePath),
                    normalized,
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Outside a project session this returns the tab's own SyntaxErrors object, not a copy.
        return _activeTab.SyntaxErrors;
    }

    internal DiagnosticSuppressionIndex BuildSuppressionIndexForSession()
    {
        // The session index is simply the active tab's index, so a null active tab yields a
        // project-only index.
        return BuildSuppressionIndexForTab(_activeTab);
    }

    internal DiagnosticSuppressionIndex BuildSuppressionIndexForTab(
        EditorTab? tab)
    {
        // Project-level suppressions are merged with the tab's ignored keys and rule ids. When tab
        // is null, all three per-tab arguments are passed as null.
        return DiagnosticSuppressionService.BuildIndex(
            ProjectService.Project,
            ProjectService.ProjectDirectory,
            tab?.IgnoredDiagnosticKeys,
            tab?.IgnoredRuleIds,
            tab?.FilePath);
    }

    internal static string NormalizeFilePath(string path)
    {
        // GetFullPath throws on empty or malformed input. Falling back to the raw string keeps
        // comparisons going instead of failing the whole filter.
        try { return Path.GetFullPath(path); } catch { return path; }
    }

    // -------------------------------------------------------------------------
    // Document generation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Sidebar "Generate documentation" command button.
    /// </summary>
    internal void DocumentationSidebarBtn_Click(object sender, RoutedEventArgs e)
    {
        GenerateDocumentationCommand();
    }

    /// <summary>
    /// Generates a Markdown or standalone HTML document for the active
    /// saved Verilog / SystemVerilog file from its current analysis and
    /// writes the result to the configured output folder (or the
    /// source file's directory when no folder is configured).
    /// </summary>
    internal void GenerateDocumentationCommand()
    {
        // The property pattern rejects both a null tab and a tab that is not a text document.
        if (_activeTab is not { IsTextDocument: true })
        {
            ShowToolbarStatus("No active file to generate documentation for.", null, 3.5);
            return;
        }

        string? filePath = _activeTab.FilePath;
        if (filePath is null)
        {
            ShowToolbarStatus("Save the file before generating documentation.", null, 3.5);
            return;
        }

        // Only Verilog and SystemVerilog files are documented.
        RtlLanguage? language = DetectLanguage(filePath);
        if (language != RtlLanguage.Verilog && language != RtlLanguage.SystemVerilog)
        {
            ShowToolbarStatus("Documentation: file is not Verilog or SystemVerilog.", null, 3.5);
            AddConsoleMessage(
                "Documentation: file is not Verilog or SystemVerilog.",
                ConsoleMessageType.Info,
                ConsoleSource.Application,
                ConsoleCategory.General);
            return;
        }

        // The extractor needs a current parse + per-scope cache; reading
        // the CodeActionContext avoids running a fresh analysis pass
        // when the cached result is still valid.
        var codeActions = _activeTab.CodeActionContext;
        // The cached context is used only if it was built for this DocumentId at the current
        // DocumentChangeCounter. Any bump of the counter, such as the one in
        // ReplaceDocumentAsNewBaseline, makes it stale, and the command stops instead of
        // documenting outdated text.
        if (codeActions is null || !codeActions.DescribesRevision(_activeTab.DocumentId, _activeTab.DocumentChangeCounter))
        {
            ShowToolbarStatus(
                "No current analysis for this file. Run Check File (F7), then generate again.",
                null,
                3.5);
            return;
        }

        DocumentationSettings docSettings = _appSettings.Documentation;
        // The resolver has already shown its own error status, so this return needs no further
        // message.
        if (!TryResolveDocumentationOutputFolder(filePath, out string outputFolder))
        {
            return;
        }

        string displayName = _activeTab.DisplayName;
        // The comparison is exact and case-sensitive, so any Format other than "Html" produces
        // Markdown.
        bool isHtml = docSettings.Format == "Html";

        HdlDocumentationModel model;
        string content;
        try
        {
            // The state-machine diagram renderer is passed only for HTML output. Markdown
            // extraction receives null and gets no rendered diagrams.
            model = HdlDocumentationExtractor.Extract(
                codeActions.Parse,
                codeActions.Scopes,
                displayName,
                codeActions.Language,
                docSettings.ToSections(),
                isHtml
                    ? sm => RenderDocumentationStateDiagram(sm)
                    : null);

            // With zero design units the command stops before rendering, so no empty output file
            // is written.
            if (model.Units.Count == 0)
            {
                ShowToolbarStatus("No documentable HDL design units were found in the active file.", null, 3.5);
                AddConsoleMessage(
                    $"Documentation: no documentable HDL design units were found in '{displayName}'.",
                    ConsoleMessageType.Info,
                    ConsoleSource.Application,
                    ConsoleCategory.General);
                return;
            }

            content = isHtml
                ? HdlDocumentationHtmlWriter.Write(model)
                : HdlDocumentationMarkdownWriter.Write(model);
        }
        catch (Exception ex)
        {
            // Only extraction and rendering are inside this try. File-writing failures come back
            // through writeResult below instead of through this catch.
            AppLog.Logger.Error("Documentation", $"Documentation generation failed for '{filePath}'.", ex);
            ShowToolbarStatus(
                "The documentation could not be generated for this file.",
                StatusErrorBrush(),
                3.5);
            return;
        }

        // The output name is derived from the source path and the chosen format, then joined onto
        // the resolved folder.
        string outputFileName = HdlDocumentationFileName.For(filePath, isHtml);
        string outputPath = Path.Combine(outputFolder, outputFileName);

        // Success and failure are reported through the result object. UserMessage may be null,
        // which is why a generic text is used in its place.
        var writeResult = DiagnosticExportFileWriter.Write(outputPath, content);
        if (writeResult.Succeeded)
        {
            ShowToolbarStatus(
                $"Documentation generated: {Path.GetFileName(outputPath)}.",
                StatusSuccessBrush(),
                3.5);
            AddConsoleMessage(
                $"Documentation generated: {outputPath}",
                ConsoleMessageType.Info,
                ConsoleSource.Application,
                ConsoleCategory.FileSystem);
        }
        else
        {
            ShowToolbarStatus(
                writeResult.UserMessage ?? "The documentation could not be written.",
                StatusErrorBrush(),
                3.5);
        }
    }

    /// <summary>
    /// Resolves the documentation output folder: the configured
    /// <see cref="DocumentationSettings.OutputFolder"/>, or
    /// <paramref name="sourcePath"/>'s enclosing directory when none is
    /// set. Returns false (and reports it) when the configured folder is
    /// not an absolute path.
    /// </summary>
    internal bool TryResolveDocumentationOutputFolder(string sourcePath, out string folder)
    {
        string configured = _appSettings.Documentation.OutputFolder;
        // An empty string means "not configured". A non-empty relative value such as "docs" is
        // rejected, while "C:\docs" is used as given.
        if (configured.Length > 0 && !Path.IsPathRooted(configured))
        {
            ShowToolbarStatus(
                "The configured documentation output folder is not an absolute path. Fix it in Settings > Documentation.",
                StatusErrorBrush(),
                3.5);
            folder = "";
            return false;
        }

        folder = configured.Length > 0
            ? configured
            : (Path.GetDirectoryName(sourcePath) ?? "");
        return true;
    }

    // ReplaceDocumentAsNewBaseline replaces the tab's whole text and
    // makes the replacement the new baseline: the undo stack is cleared
    // and the line markers are detached and reattached for the active tab.
    //
    // Re-entrancy guard: _isLoading stays high for the entire
    // load+clear sequence below.
    private void ReplaceDocumentAsNewBaseline(EditorTab tab, string newText)
    {
        // Only the active tab is bound to the editor, so marker detach and reattach, caret
        // placement and undo-proxy wiring happen only in that case.
        bool isActive = tab == _activeTab;
        if (isActive)
        {
            DetachLineMarkersBeforeReload(tab);
        }
        // Highlights are suspended and diagnostic tracking is cleared before the text changes, and
        // highlights resume only after the new text and the cleared undo stack are in place.
        tab.ManualHighlights.Suspend();
        tab.DiagnosticTracking.Clear();
        // The finally block lowers the flag even if assigning the text throws, so it cannot stay
        // stuck high.
        _isLoading = true;
        try
        {
            tab.Document.Text = newText;
            // Clear the undo stack so the previous content cannot be
            // restored by Undo.
            tab.Document.UndoStack.ClearAll();
        }
        finally
        {
            _isLoading = false;
        }
        tab.ManualHighlights.Resume();
        // Without this bump the new text can be treated as the same
        // revision as the old one and the cached analysis reused.
        tab.DocumentChangeCounter++;

        if (isActive)
        {
            // The stored caret may lie beyond the shorter new text, so it is clamped to the new
            // length before it is applied.
            var clampedState = tab.ViewState.ClampTo(tab.Document.TextLength);
            Editor.CaretOffset = clampedState.CaretOffset;
            ReattachLineMarkersAfterReload(tab);
            // The proxy is re-attached to the freshly cleared undo stack of the replaced document.
            _undoProxy.Attach(tab.Document.UndoStack);

            // Stale error underlines / overview markers from the prior
            // content would render at the wrong offsets.
            ClearErrorRenderers();
            UpdateScrollMarkers();
        }
        // Inactive tabs also get a clamped view state, so a later RestoreViewState starts from
        // in-range values.
        tab.ViewState = tab.ViewState.ClampTo(tab.Document.TextLength);
    }

    // Captures AvalonEdit's caret, selection, and scroll state into
    // the tab so a later tab switch back can restore the user's view
    // of the document. No-op for tabs that are not text documents.
    private void CaptureViewState(EditorTab tab)
    {
        if (!tab.IsTextDocument)
        {
            return;
        }
        // Only the tab's stored record is replaced. The editor itself is left untouched.
        tab.ViewState = new EditorViewState(
            CaretOffset: Editor.CaretOffset,
            SelectionStart: Editor.SelectionStart,
            SelectionLength: Editor.SelectionLength,
            VerticalOffset: Editor.VerticalOffset,
            HorizontalOffset: Editor.HorizontalOffset);
    }

    // Reapplies the tab's stored view state to the active editor.
    // Clamps to the current document's text length first so a
    // stored caret or selection cannot index past the document end.
    //
    // The scroll calls are deferred to a Loaded-priority dispatcher
    // callback so AvalonEdit has laid out the new document first.
    // A later restore or navigation scroll supersedes a pending one.
    private void RestoreViewState(EditorTab tab)
    {
        if (!tab.IsTextDocument)
        {
            return;
        }
        // The clamp uses the editor's current document length, so the tab's document should
        // already be attached (see AttachDocumentToEditor) before this runs.
        var state = tab.ViewState.ClampTo(Editor.Document.TextLength);
        tab.ViewState = state;

        // The selection is applied first and the caret afterwards, so the stored caret offset wins
        // over wherever the selection leaves it.
        if (state.HasSelection)
        {
            Editor.Select(state.SelectionStart, state.SelectionLength);
        }
        else
        {
            Editor.SelectionLength = 0;
        }
        Editor.CaretOffset = state.CaretOffset;

        // Example: a restore takes generation 5, then CommitNavigationScroll takes 6 before layout
        // finishes. The callback for 5 sees 6 and exits, and only the navigation scroll runs.
        _viewStateRestoreGeneration++;
        var generation = _viewStateRestoreGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (generation != _viewStateRestoreGeneration)
            {
                return;
            }
            // The callback also exits when the user has switched to another tab before layout
            // completed, so the old tab's offsets are never applied to a different document.
            if (!ReferenceEquals(_activeTab, tab))
            {
                return;
            }
            Editor.ScrollToVerticalOffset(state.VerticalOffset);
            Editor.ScrollToHorizontalOffset(state.HorizontalOffset);
        });
    }

    // Scrolls to a line after layout (Loaded priority). Shares the
    // generation counter with RestoreViewState, so a later scroll
    // request cancels any earlier one that has not yet fired.
    private void CommitNavigationScroll(EditorTab? tab, int line)
    {
        // A null tab leaves the counter unchanged, so any pending restore still runs.
        if (tab == null)
        {
            return;
        }
        _viewStateRestoreGeneration++;
        var generation = _viewStateRestoreGeneration;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (generation != _viewStateRestoreGeneration)
            {
                return;
            }
            if (!ReferenceEquals(_activeTab, tab))
            {
                return;
            }
            Editor.ScrollToLine(line);
        });
    }

    private void AttachDocumentToEditor(EditorTab tab)
    {
        // The Document is swapped only when it differs, so re-activating the same tab does not
        // reload it. The undo proxy is attached in both cases.
        if (!ReferenceEquals(Editor.Document, tab.Document))
        {
            // The flag is raised around the swap and lowered in finally, matching the guard used
            // in ReplaceDocumentAsNewBaseline.
            _isLoading = true;
            try
            {
                Editor.Document = tab.Document;
            }
            finally
            {
                _isLoading = false;
            }
        }
        _undoProxy.Attach(tab.Document.UndoStack);
    }

    // Seeds the document with its initial text and clears its undo stack
    // so Undo cannot replay earlier contents.
    private static void SeedNewDocument(EditorTab tab, string initialText)
    {
        // Only the text and the undo stack are touched here. No loading flag, markers or view
        // state are involved.
        tab.Document.Text = initialText;
        tab.Document.UndoStack.ClearAll();
    }

    // Freezes the document text into a snapshot for later recovery; the
    // text is only materialised when the returned function is invoked.
    private static Func<string> CaptureTextForRecovery(EditorTab tab)
    {
        // An AvalonEdit snapshot is immutable, so later edits to the document do not change what
        // the returned function yields.
        ITextSource snapshot = tab.Document.CreateSnapshot();
        return () => snapshot.Text;
    }

    // --- Drag and Drop ---

    /// <summary>
    /// Reads the full document text from the tab's AvalonEdit document.
    /// </summary>
    internal static string TextOf(EditorTab tab) => tab.Document.Text;

    private void RootWindow_PreviewDragEnter(object sender, DragEventArgs e)
    {
        HandleDragHover(e);
    }

    private void RootWindow_PreviewDragOver(object sender, DragEventArgs e)
    {
        HandleDragHover(e);
    }

    private void HandleDragHover(DragEventArgs e)
    {
        // Drags that carry no file list hide the overlay and are left unhandled, with their
        // effects unchanged.
        if (!IsFileDrop(e))
        {
            HideDropTargetOverlay();
            return;
        }

        // Classification runs on every enter and over event, and the latest result is kept in
        // _activeDrop. Copy signals acceptance to the drag source, and None refuses the drop.
        _activeDrop = DroppedItemRequest.Classify(GetDroppedPaths(e));
        e.Effects = _activeDrop.IsAcceptable ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;

        if (_activeDrop.IsAcceptable)
        {
            ShowDropTargetOverlay();
        }
        else
        {
            HideDropTargetOverlay();
        }
    }

    private void RootWindow_DragLeave(object sender, DragEventArgs e)
    {
        // Leaving the window forgets the hovered classification and hides the overlay.
        _activeDrop = DroppedItemRequest.None;
        HideDropTargetOverlay();
    }

    private void RootWindow_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!IsFileDrop(e))
        {
            return;
        }

        HideDropTargetOverlay();
        // The drop classifies the paths again rather than reusing _activeDrop, and then clears the
        // hover state.
        var request = DroppedItemRequest.Classify(GetDroppedPaths(e));
        _activeDrop = DroppedItemRequest.None;
        e.Handled = true;
        AppLog.Logger.Information("DragDrop", $"Drop request: {request.Action} '{request.Path}' ({request.Files.Count} file(s)).");

        // Only the four listed actions do anything. Any other action value falls through with no
        // effect.
        switch (request.Action)
        {
            case DropActionKind.OpenFiles:
                OpenDroppedFiles(request);
                break;
            case DropActionKind.OpenFolder:
                OpenDroppedFolder(request.Path);
                break;
            case DropActionKind.OpenProject:
                OpenProjectWithReplacementCheck(request.Path);
                break;
            case DropActionKind.Rejected:
                // The rejection dialog shows the classifier's reason plus the supported source
                // extensions and the project extension.
                RtlMessageBox.Show(
                    this,
                    $"{request.Reason}\n\n" +
                    $"Supported source extensions: {SupportedTextExtensionList()}. " +
                    "Projects use .rtlstation.",
                    "Unsupported File Type",
                    WpfControlsMessageBoxButton.OK,
                    WpfControlsMessageBoxImage.Information);
                break;
        }
    }

    private void OpenDroppedFiles(DroppedItemRequest request)
    {
        // Each accepted file is opened in a new tab or switches to its existing tab, and is
        // recorded as recent.
        foreach (var file in request.Files)
        {
            OpenOrSwitchTab(file, recordAsRecent: true);
        }

        // Skipped files are reported as a single console warning with their count, not one message
        // per file.
        if (request.SkippedFiles.Count > 0)
        {
            AddConsoleMessage(
                $"Skipped {request.SkippedFiles.Count} dropped file(s) RTLStation does not open. " +
                $"Supported extensions: {SupportedTextExtensionList()}.",
                ConsoleMessageType.Warning,
                ConsoleSource.Application,
                ConsoleCategory.General);
        }
    }

    private void OpenDroppedFolder(string folderPath)
    {
        // Dropping the folder that is already open does nothing.
        if (_currentFolderPath != null &&
            RtlProjectFilePolicy.AreSameFile(_currentFolderPath, folderPath))
        {
            return;
        }

        if (_currentFolderPath != null)
        {
            // Trailing separators are trimmed first, so "C:\rtl\" yields "rtl". A root such as
            // "C:\" yields an empty name, and the full path is shown in its place.
            string requestedName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(requestedName))
            {
                requestedName = folderPath;
            }

            var choice = RtlMessageBox.Show(
                this,
                $"Close the current folder and open '{requestedName}'?\n\n" +
                "Open editor tabs are not affected, and any open project stays open.",
                "Open Folder",
                WpfControlsMessageBoxButton.OKCancel,
                WpfControlsMessageBoxImage.Question,
                defaultResult: WpfControlsMessageBoxResult.Cancel,
                kind: RtlDialogKind.Confirmation);

            // Cancel is the default, and any result other than OK keeps the current folder open.
            if (choice != WpfControlsMessageBoxResult.OK)
            {
                return;
            }

            // The current folder is closed before the new one is opened.
            CloseFolder();
        }

        OpenFolderAtPath(folderPath);
    }

    private static bool IsFileDrop(DragEventArgs e) =>
        e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);

    private static string[] GetDroppedPaths(DragEventArgs e)
    {
        try
        {
            // A payload that is not a string array, or a GetData call that throws, both produce an
            // empty array for Classify.
            return e.Data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    private void ShowDropTargetOverlay()
    {
        // The check skips setting Visibility when the overlay is already in the wanted state,
        // which happens on every repeated DragOver.
        if (DropTargetOverlay.Visibility != Visibility.Visible)
        {
            DropTargetOverlay.Visibility = Visibility.Visible;
        }
    }

    private void HideDropTargetOverlay()
    {
        if (DropTargetOverlay.Visibility != Visibility.Collapsed)
        {
            DropTargetOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void InitEditorContextMenu()
    {
        // The menu is built once. Its items are fixed here, and their enabled states are
        // recomputed in the Opened handler below.
        var undoItem = new MenuItem { Header = "_Undo", InputGestureText = "Ctrl+Z" };
        var redoItem = new MenuItem { Header = "_Redo", InputGestureText = "Ctrl+Y" };
        var cutItem = new MenuItem { Header = "Cu_t", InputGestureText = "Ctrl+X" };
        var copyItem = new MenuItem { Header = "_Copy", InputGestureText = "Ctrl+C" };
        var pasteItem = new MenuItem { Header = "_Paste", InputGestureText = "Ctrl+V" };
        var selectAllItem = new MenuItem { Header = "Select _All", InputGestureText = "Ctrl+A" };

        undoItem.Click += Undo_Toolbar_Click;
        redoItem.Click += Redo_Toolbar_Click;
        cutItem.Click += Cut_Click;
        copyItem.Click += Copy_Click;
        pasteItem.Click += Paste_Click;
        selectAllItem.Click += SelectAll_Click;

        // These two entries are color submenus, each bound to its own highlight action.
        var highlightThisOccurrenceItem = MakeColorSubmenu("Highlight this Occurrence", HighlightThisOccurrence);
        var highlightAllOccurrencesItem = MakeColorSubmenu("Highlight All Occurrences", HighlightAllOccurrences);
        var clearHighlightItem = CreateMenuItem(HexClearHighlightHeader, ClearHighlightAt);
        var clearHighlightOnAllOccurrencesItem = CreateMenuItem(
            "Clear Highlight on all Occurrences", ClearHighlightOnAllOccurrences);
        var clearAllHighlightsItem = CreateMenuItem(HexClearAllHighlightsHeader, ClearHighlights);

        // Only the editor decorations are toggled; diagnostics stay active.
        var hideProblemsItem = new MenuItem
        {
            ToolTip = "Only the editor decorations change. Diagnostics stay active and the Problems panel keeps showing every problem."
        };
        // The header text is not set here. The Opened handler sets it to match the current
        // visibility.
        hideProblemsItem.Click += (_, _) => SetProblemDecorationsVisible(!ProblemDecorationsVisible);

        var showInProblemsItem = new MenuItem
        {
            Header = ShowInProblemsPanelHeader,
            ToolTip = "Open the Problems panel and select this problem."
        };
        showInProblemsItem.Click += (_, _) =>
        {
            // The offset used here was captured when the menu opened, so it refers to the
            // right-clicked position rather than the caret.
            var diagnostic = DiagnosticAtOffset(_contextMenuOffset);
            if (diagnostic != null)
            {
                ShowDiagnosticInProblemsPanel(diagnostic);
            }
        };

        var findItem = new MenuItem { Header = "_Find...", InputGestureText = "Ctrl+F" };
        var gotoItem = new MenuItem { Header = "_Go to Line...", InputGestureText = "Ctrl+G" };
        var commentItem = new MenuItem { Header = "Toggle Co_mment", InputGestureText = "Ctrl+/" };
        var declItem = new MenuItem { Header = "Go to _Declaration", InputGestureText = "F12" };
        var designItem = new MenuItem { Header = "_Show in Design Inspector" };
        var traceItem = new MenuItem { Header = "Sho_w Trace" };
        var refsItem = new MenuItem { Header = "Find All Refere_nces" };
        var renameItem = new MenuItem { Header = "R_ename Symbol...", InputGestureText = "F2" };
        var gotoIncludeItem = new MenuItem { Header = "Go to _Included File" };
        findItem.Click += (_, _) => ShowSearchBar();
        gotoItem.Click += (_, _) => ShowGoToLineBar();
        commentItem.Click += (_, _) => ToggleLineComment();
        declItem.Click += GoToDeclaration_Click;
        designItem.Click += ShowInDesignInspector_Click;
        traceItem.Click += ShowTrace_Click;
        refsItem.Click += ShowReferences_Click;
        renameItem.Click += RenameSymbol_Click;
        gotoIncludeItem.Click += GoToIncludedFile_Click;

        var contextMenu = new ContextMenu();

        // Undo/Redo
        contextMenu.Items.Add(undoItem);
        contextMenu.Items.Add(redoItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Clipboard
        contextMenu.Items.Add(cutItem);
        contextMenu.Items.Add(copyItem);
        contextMenu.Items.Add(pasteItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Authoring (find / goto / comment)
        contextMenu.Items.Add(findItem);
        contextMenu.Items.Add(gotoItem);
        contextMenu.Items.Add(commentItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Language navigation
        contextMenu.Items.Add(declItem);
        contextMenu.Items.Add(designItem);
        contextMenu.Items.Add(traceItem);
        contextMenu.Items.Add(refsItem);
        contextMenu.Items.Add(renameItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Include cross-file navigation
        contextMenu.Items.Add(gotoIncludeItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Selection
        contextMenu.Items.Add(selectAllItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Highlights
        contextMenu.Items.Add(highlightThisOccurrenceItem);
        contextMenu.Items.Add(highlightAllOccurrencesItem);
        contextMenu.Items.Add(CreateMenuSeparator());
        contextMenu.Items.Add(clearHighlightItem);
        contextMenu.Items.Add(clearHighlightOnAllOccurrencesItem);
        contextMenu.Items.Add(clearAllHighlightsItem);
        contextMenu.Items.Add(CreateMenuSeparator());

        // Problems
        contextMenu.Items.Add(showInProblemsItem);
        contextMenu.Items.Add(CreateMenuSeparator());
        contextMenu.Items.Add(hideProblemsItem);

        contextMenu.Opened += (_, _) =>
        {
            bool show = ProblemDecorationsVisible;
            hideProblemsItem.Header = show ? HideProblemsFromEditorHeader : ShowProblemsInEditorHeader;
            // The automation name is kept equal to the header, so screen readers announce the
            // current toggle direction.
            System.Windows.Automation.AutomationProperties.SetName(
                hideProblemsItem,
                show ? HideProblemsFromEditorHeader : ShowProblemsInEditorHeader);
            hideProblemsItem.IsEnabled = _activeTab is not null && _activeTab.IsTextDocument;

            _contextMenuOffset = ContextMenuTargetOffset();
            CaptureContextMenuSymbol();
            showInProblemsItem.IsEnabled = DiagnosticAtOffset(_contextMenuOffset) != null;

            bool hasSelection = Editor.SelectionLength > 0;
            bool hasSymbol = GetHighlightTarget().Length > 0;
            // With no active tab the lifted comparison null > 0 is false, so the clear-all item is
            // disabled.
            bool hasActiveHighlights = _activeTab?.ManualHighlights.Count > 0;
            bool hasTextDocument = _activeTab is not null && _activeTab.IsTextDocument;
            string symbol = ContextMenuSymbol;

            undoItem.IsEnabled = Editor.Document.UndoStack.CanUndo;
            redoItem.IsEnabled = Editor.Document.UndoStack.CanRedo;
            cutItem.IsEnabled = hasSelection;
            copyItem.IsEnabled = hasSelection;

            highlightThisOccurrenceItem.IsEnabled = hasSymbol;
            highlightAllOccurrencesItem.IsEnabled = hasSymbol;
            clearHighlightItem.IsEnabled = hasSymbol && HasHighlightAtTarget();
            clearHighlightOnAllOccurrencesItem.IsEnabled = hasSymbol;
            clearAllHighlightsItem.IsEnabled = hasActiveHighlights;

            findItem.IsEnabled = hasTextDocument;
            gotoItem.IsEnabled = hasTextDocument;
            // Toggle Comment also needs the active language to have a line-comment prefix.
            commentItem.IsEnabled = hasTextDocument
                && EditorLanguageResolver.LineCommentPrefix(ActiveEditorLanguage) is not null;

            // Go to Declaration is enabled when any one of three sources resolves: a captured
            // declaration target, a symbol lookup, or an include directive under the offset.
            declItem.IsEnabled = ContextMenuDeclarationTarget() is not null
                || ResolveDeclaration(symbol) != null
                || IncludeTargetAt(_contextMenuOffset, out _) != null;
            designItem.IsEnabled = ContextMenuSymbolInfo() != null;
            renameItem.IsEnabled = CanRenameContextMenuSymbol(symbol);
            // The include target is looked up again here only to obtain its path for the Go to
            // Included File item.
            IncludeTargetAt(_contextMenuOffset, out string? contextMenuInclude);
            gotoIncludeItem.IsEnabled = contextMenuInclude != null;
            traceItem.IsEnabled = ContextMenuSymbolInfo() != null;
            // Find All References also accepts a bare token when no symbol info is available.
            refsItem.IsEnabled = ContextMenuSymbolInfo() != null || CanFindReferencesForToken(symbol);
        };

        this.Editor.TextArea.ContextMenu = contextMenu;
    }
    private int ContextMenuTargetOffset()
    {
        // Non-text tabs return -1, which serves as "no offset" for the checks in the Opened
        // handler.
        if (_activeTab is not { IsTextDocument: true })
        {
            return -1;
        }

        try
        {
            ICSharpCode.AvalonEdit.Rendering.TextView textView = Editor.TextArea.TextView;
            // The mouse position is made relative to the text view and shifted by the scroll
            // offset into document coordinates. A pointer that is not over text, or any exception,
            // falls back to the caret offset.
            var pos = System.Windows.Input.Mouse.GetPosition(textView) + textView.ScrollOffset;
            var position = textView.GetPosition(pos);
            return position.HasValue ? Editor.Document.GetOffset(position.Value.Location) : Editor.CaretOffset;
        }
        catch
        {
            return Editor.CaretOffset;
        }
    }

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        // In hex view these clipboard commands do nothing.
        if (_activeTab?.IsHexView == true)
        {
            return;
        }

        // Focus is moved first so that the routed command is executed with the text area as its
        // target.
        Editor.TextArea.Focus();
        ApplicationCommands.Cut.Execute(null, Editor.TextArea);
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab?.IsHexView == true)
        {
            return;
        }

        Editor.TextArea.Focus();
        ApplicationCommands.Copy.Execute(null, Editor.TextArea);
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTab?.IsHexView == true)
        {
            return;
        }

        Editor.TextArea.Focus();
        ApplicationCommands.Paste.Execute(null, Editor.TextArea);
    }
}
