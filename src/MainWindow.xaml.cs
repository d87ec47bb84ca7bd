/*
 * Declares the window's shared state (caches, coordinators, services and per-panel view state used
 * across the partial class) and runs its startup. The constructor wires key bindings, file-watch
 * events marshaled to the UI thread, and a one-time caret handler that keeps the status bar and
 * side panels in step with the editor. The Loaded handler then works through ten reported stages,
 * 0 to 9, in a fixed order: settings, theme and window placement, editor features, panels, HDL
 * rules and grammar, document recovery, folder restore, tab restore, project restore, and the
 * startup-open request. Window placement is checked against the monitors' current work areas; a
 * window started hidden records its placement for RevealRestoredWindow. Session restore reopens
 * the saved files, reapplies their colors, pins and view states, and then removes the welcome tab.
 */
using TalnoLor.Files.Binary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using TalnoLor.Analysis;
using TalnoLor.ConsoleModel;
using TalnoLor.Diagnostics;
using TalnoLor.Import;
using TalnoLor.Logging;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.VisualBasic.CompilerServices;
using RtlProjectService = TalnoLor.AppServices.RtlProjectService;
using TalnoLor.Views.Controls;
using TalnoLor.FileWatching;
using TalnoLor.Recovery;
using TalnoLor.Files;
using TalnoLor.Inspector;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Grammar;
using TalnoLor.WindowGeometry;

namespace TalnoLor;

public partial class MainWindow : Window, global::System.ComponentModel.INotifyPropertyChanged
{
    // ─── SNAPSHOT STALE TRACKING ────────────────────────────────
    private long _activeSnapshotId = -1;
    /// <summary>
    /// Case-insensitive, like the other path sets and dictionaries here, so paths that differ only
    /// in letter case count as one file.
    /// </summary>
    private HashSet<string> _snapshotStaleFiles = new(StringComparer.OrdinalIgnoreCase);

    #region Project Watched Paths

    private readonly HashSet<string> _watchedIncludeGraphPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _watchedProjectMemberPaths = new(StringComparer.OrdinalIgnoreCase);
    #endregion

    #region Console Monitor

    private readonly ConsoleBuffer _consoleBuffer = new(ConsoleBuffer.DefaultMaxEntries);
    private ConsoleFilter _consoleFilter = ConsoleFilter.None;
    private ConsoleSnapshot _consoleSnapshot = ConsoleSnapshot.Empty;
    private ConsoleProjection _consoleProjection = ConsoleProjection.Empty;
    private bool _consoleFollowLatest = true;
    private bool _consoleAutoScrollEnabled = true;
    #endregion

    #region Design Inspector

    private readonly InspectorSnapshotCache _inspectorCache = new(64);
    private InspectorSnapshot _inspectorSnapshot = InspectorSnapshot.Empty;
    private InspectorSelectionRequest _inspectorRequest = InspectorSelectionRequest.None;
    private InspectorSelectionRequest _inspectorPendingRequest = InspectorSelectionRequest.None;
    private readonly InspectorTraceViewState _inspectorTraceViewState = new();
    private readonly InspectorSectionViewState _inspectorSectionViewState = new();
    private DroppedItemRequest _activeDrop = DroppedItemRequest.None;
    private int _contextMenuOffset = -1;
    #endregion

    #region FOLDER SEARCH

    /// <summary>
    /// The folder search keeps these two in step: index i of _nameResultPaths is the row the
    /// navigator selects at index i.
    /// </summary>
    private readonly FolderSearchCoordinator _folderSearch = new();
    private readonly List<string> _nameResultPaths = new();
    private readonly SearchResultNavigator _nameNavigator = new();

    #endregion

    #region FSM File Panel Fields

    private long _fsmModelRevision = -1;
    private string _fsmFilePath = "";
    #endregion

    #region Hex File Viewer

    // ── Hex infrastructure ─────────────────────────────────────
    private readonly Files.Binary.AtomicBinaryFileWriter _binaryFileWriter = new();

    // ---- Navigate back/forward -------------------------------------
    private readonly TalnoLor.Editor.NavigationHistory _navigationHistory = new();
    #endregion

    #region Panel Visibility Toggle Handlers

    // ── Folder Panel Visibility & Layout Restore ───────────

    private int _rightClickOffset = -1;
    private readonly InspectorTraceViewState _inspectorIncludeViewState = new();
    private bool _folderPanelVisible = true;
    private bool _folderPanelPreferred = true;
    private double _leftWorkspaceLastWidth = 220;
    #endregion

    #region Problems — view + interaction

    /// <summary>UI-thread–only display state (scroll, focus, expansion, selection, filter,
    /// grouping).</summary>
    internal readonly ProblemsPanelState _problemsState = new();

    /// <summary>Most recent published snapshot.</summary>
    private ProblemsWorkspaceSnapshot _problemsSnapshot = ProblemsWorkspaceSnapshot.Empty;
    private ProblemsProjectionResult _problemsProjection = new();

    private readonly ProblemsRowCache _problemsRowCache = new();
    #endregion

    #region Project Mode Controller

    /// <summary>
    /// A single readonly service lives as long as the window; other parts detect a closed or
    /// replaced project by comparing ProjectService.Project with a captured reference.
    /// </summary>
    internal readonly RtlProjectService ProjectService = new(null);
    internal readonly List<HdlSyntaxError> _projectCheckDiagnostics = new();
    /// <summary>
    /// Keyed by file path without regard to case.
    /// </summary>
    internal readonly Dictionary<string, List<HdlStructureItem>> _projectCheckStructureByFile
        = new(StringComparer.OrdinalIgnoreCase);
    #endregion

    /// <summary>The analysis cache for aggregate project analysis.</summary>
    internal readonly HdlProjectAnalysisCache _projectAnalysisCache = new();
    #region Project Streaming State

    /// <summary>
    /// -1 means no stream request yet; the flush time starts at MinValue, so time measured since it
    /// is always very large at first.
    /// </summary>
    private long _streamRequestId = -1L;
    private readonly Dictionary<string, IReadOnlyList<HdlSyntaxError>> _streamedByFile
        = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _streamLastFlushUtc = DateTime.MinValue;

    #endregion
    private RtlProjectWarningSummary _lastProjectWarningSummary = RtlProjectWarningSummary.None;
    private string _lastModulePreferenceWarning = "";
    private string _lastIpComponentWarning = "";
    // Per-row data for project tree
    private readonly List<ProjectTreeRow> _projectTreeRows = new();
    #region Inactive (Dimmed) Project Sources

    private readonly List<string> _inactiveDesignFilePaths = new();
    #endregion

    private readonly TalnoLor.Project.ProjectHierarchyRevision _hierarchyRevision = new();
    private TalnoLor.Project.ProjectHierarchySnapshot _hierarchySnapshot
        = TalnoLor.Project.ProjectHierarchySnapshot.None(0);
    private readonly TalnoLor.Project.ProjectRefreshState _projectRefresh = new();
    private readonly Dictionary<ProjectPanelSection, bool> _projectSectionExpansion = new();
    /// <summary>
    /// Ordinal and case-sensitive, unlike the path sets: tree keys must match exactly.
    /// </summary>
    private readonly HashSet<string> _projectTreeExpandedKeys = new(StringComparer.Ordinal);
    #region Project Search

    /// <summary>Engine driving the find/replace box directly under the Project Files tree.</summary>
    private readonly FolderSearchCoordinator _projectSearch = new();
    private readonly SearchResultNavigator _projectNavigator = new();
    private bool _syncingProjectSearchOptions = true;
    private readonly List<System.Windows.Controls.TreeViewItem> _projectContentMatches = new();
    #endregion

    #region Incremental analysis caches

    private readonly Dictionary<string, RtlProjectFileSemantics> _projectSemanticIndexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RtlProjectFileContextArtifacts> _projectContextArtifacts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RtlProjectFragmentContext> _projectFragmentContexts = new(StringComparer.OrdinalIgnoreCase);

    // Document capture baseline for the structural workers.
    private readonly Dictionary<string, (Guid DocumentId, long Revision)> _projectSemanticCapture
        = new(StringComparer.OrdinalIgnoreCase);
    #endregion

    #region Safe rename

    private readonly TalnoLor.Refactoring.RenameJournal _renameJournal = new();
    #endregion

    #region Helpers

    private string _activePanelName = "";
    private double _rightPanelLastWidth = 280;
    #endregion

    #region Right Sidebar State

    #region Capability Trail

    /// <summary>
    /// long.MinValue stands for never synced, so the first real revision always compares unequal.
    /// </summary>
    private long _scopeTrailRevision = long.MinValue;
    private TalnoLor.HdlEngine.FileStructure.HdlOutlineModel _scopeTrailModel = TalnoLor.HdlEngine.FileStructure.HdlOutlineModel.Empty;
    private int _scopeTrailLine = -1;
    #endregion

    #region FindReplace State

    private readonly List<int> _matchOffsets = new();
    private int _currentMatchIdx = -1;
    #endregion

    #region Controls State

    // Caret position the tree was last synced to. AvalonEdit raises PositionChanged for undo,
    // selection and edits that don't move the caret - those must not collapse the user's region.
    private int _structureSyncedCaretLine = -1;
    private int _structureSyncedCaretColumn = -1;

    private HdlOutlineModel _structureModel = HdlOutlineModel.Empty;
    private Guid _structureModelDocumentId = Guid.Empty;
    private HdlOutlineProjection _structureProjection = HdlOutlineProjection.Empty;
    private readonly HashSet<string> _collapsedStructureCategories = new(StringComparer.Ordinal);

    private readonly SearchResultNavigator _structureNavigator = new();

    #region Symbol Info Tooltip

    private readonly TalnoLor.Editor.SymbolInfoCache _symbolInfoCache = new(256);
    #endregion

    #region Line Marker Margin

    /// <summary>
    /// Line with an active overlay mark (-1 = none).
    /// </summary>
    private int _overlayLine = -1;
    #endregion

    #endregion

    #endregion

    #region TODO View

    /// <summary>
    /// Document the TODO view models were built from
    /// (<see cref="System.Guid.Empty"/> = never built).
    /// </summary>
    private Guid _todoDocumentId = Guid.Empty;

    /// <summary>Revision of that document the view models were built from.</summary>
    private long _todoTokenRevision = -1;
    private string _todoFilter = "All";
    #endregion

    #region Tab Models & Helpers

    private bool _toolbarVisible = true;

    private double _toolbarNaturalHeight = double.NaN;
    private readonly List<EditorTab> _openTabs = new();

    // Undo/Redo proxy — reflects the active tab's document history
    private readonly UndoStackProxy _undoProxy = new();
    #endregion

    #region File Watching

    private readonly FileWatchManager _fileWatchManager = new();
    #endregion

    #region Recovery

    private readonly DocumentRecoveryService _recoveryService = new();
    #endregion

    #region Analysis infrastructure

    private readonly AnalysisCoordinator _analysisCoordinator = new();
    #endregion

    /// <summary>
    /// Holds the folder import request; RunFolderImportAsync begins, checks and completes requests
    /// on it.
    /// </summary>
    private readonly FolderImportCoordinator _folderImportCoordinator = new();
    #region Storage writes

    private readonly Files.ISourceFileWriter _sourceFileWriter = new Files.AtomicSourceFileWriter();
    #endregion

    #region Settings

    /// <summary>
    /// Current persisted settings. Populated from the settings file when the
    /// window loads.
    /// </summary>
    private AppSettings _appSettings = new();

    /// <summary>
    /// How the settings file was loaded, and whether saving it is safe.
    /// Treated as a first run until the settings file has been loaded.
    /// </summary>
    private SettingsPersistenceState _settingsPersistence = new(SettingsLoadStatus.FirstRun);

    public MainWindow()
    {
        // InitializeComponent comes first because every later step uses controls named in XAML,
        // such as Editor.
        InitializeComponent();
        InitializeKeyBindings();
        InitActiveWindowBorder();
        _userDecisions = new WpfUserDecisionService(this);
        // File-watch events are posted to the dispatcher so HandleExternalFileEvent and
        // HandleDirectoryHealthChanged always run on the UI thread.
        _fileWatchManager.FileEvent += evt =>
            Dispatcher.BeginInvoke(new Action(() => HandleExternalFileEvent(evt)));
        _fileWatchManager.DirectoryHealthChanged += (dir, health) =>
            Dispatcher.BeginInvoke(new Action(() => HandleDirectoryHealthChanged(dir, health)));

        Editor.Loaded += (_, _) =>
        {
            // WPF can raise Loaded again when an element is re-added to the visual tree; the flag
            // keeps the caret handler from being attached twice.
            if (_editorCaretHandlerWired) return;
            _editorCaretHandlerWired = true;
            // Every caret move refreshes the status bar, current-line highlight, delimiter match,
            // structure panel and inspector; the explicit Redraw makes the new current line show
            // at once.
            Editor.TextArea.Caret.PositionChanged += (_, _) =>
            {
                UpdateStatusBar();
                if (_currentLineRenderer != null)
                {
                    _currentLineRenderer.SetCurrentLine(Editor.TextArea.Caret.Line);
                    Editor.TextArea.TextView.Redraw();
                }
                RefreshDelimiterMatch();
                SyncStructureToCaret();
                SyncDesignInspectorToCaret();
            };
        };

        Loaded += (_, _) =>
        {
            HideToolBarOverflow();
            InitUndoProxyVisual();

            ReportStartupStage("Loading settings...", 0);
            // The load result carries the settings, a status kept in _settingsPersistence and an
            // optional warning; the warning is reported after InitConsole so the console exists to
            // receive it.
            var loadResult = SettingsService.Load(null, null, null);
            _appSettings = loadResult.Settings;
            _settingsPersistence = new SettingsPersistenceState(loadResult.Status);
            InitConsole();
            if (loadResult.Warning != null)
            {
                AddConsoleMessage(loadResult.Warning,
                    ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.Persistence);
                ShowToolbarStatus("Settings warning - see Console for details", StatusWarningBrush(), 6);
            }
            // Must come before ApplyStartupSettings, which calls
            // _editorSettingsService.ApplyToEditor.
            InitEditorSettingsService();

            ReportStartupStage("Applying theme and window state...", 1);
            ApplyStartupSettings(_appSettings);
            SyncEditorToggleButtons(_appSettings.Editor);
            InitToolbarVisibility();
            InitSearchOptions();

            ReportStartupStage("Preparing the editor...", 2);
            _wordHighlighter = new SelectedWordHighlighter(Editor);
            // Added as a background renderer, so it paints behind the text.
            Editor.TextArea.TextView.BackgroundRenderers.Add(_wordHighlighter);
            Editor.TextArea.SelectionChanged += Editor_SelectionChanged;
            InitEditorContextMenu();
            InitHighlightColorizer();
            InitSyntaxErrorSystem();
            InitSyntaxOverlay();
            InitSymbolHover();
            InitLineMarkerMargin();
            InitDelimiterMatching();

            ReportStartupStage("Preparing panels...", 3);
            InitRightSidebar();
            InitDesignInspector();
            InitFsmPanel();
            InitHexViewerPanel();
            InitAnalysisSurface();
            InitStructurePanel();
            InitTodoPanel();
            InitLeftWorkspaceLayout();
            InitProjectSearch();
            InitFolderSearch();

            ReportStartupStage("Loading HDL rules and grammar...", 4);
            HdlRuleRegistry.Initialize();
            // Registry load errors are collected rather than thrown; each becomes a console
            // warning and startup goes on.
            foreach (var error in HdlRuleRegistry.LoadErrors)
                AddConsoleMessage("Warning: HDL rule file failed to load - " + error,
                    ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.Startup);
            HdlGrammarRegistry.Initialize();
            foreach (var error in HdlGrammarRegistry.LoadErrors)
                AddConsoleMessage("Warning: HDL grammar file failed to load - " + error,
                    ConsoleMessageType.Warning, ConsoleSource.Application, ConsoleCategory.Startup);

            UpdateStatusBar();
            // The welcome tab opens before tab restore, which removes it again when any recorded
            // file still exists.
            OpenWelcomeTab();

            ReportStartupStage("Checking for recovered documents...", 5);
            InitializeDocumentRecovery();

            ReportStartupStage("Restoring folder...", 6);
            var folder = _appSettings.OpenedFolder;
            // The folder is restored only if it still exists; OnFolderRootChanged runs after
            // _currentFolderPath is set so the search toggle is enabled for it.
            if (folder != null && Directory.Exists(folder))
            {
                _currentFolderPath = folder;
                OnFolderRootChanged();
                FolderPanelHeader.Text = FolderPanelHeaderText(folder);
                FolderPanelHeaderBorder.ToolTip = folder;
                LoadFolderTree(folder);
                StartFolderWatcher(folder);
                OnLeftWorkspaceContextChanged();
            }

            ReportStartupStage("Restoring editor tabs...", 7);
            if (_editorSettingsService.Current.RestoreTabsOnStartup)
                RestoreLastOpenedFiles(_appSettings);
            InstallProjectConflictPrompt();

            ReportStartupStage("Restoring project...", 8);
            // A project named on the command line wins over the last-project setting; when the
            // setting is off, the project not reopened is only logged.
            if (StartupOpen?.Kind == StartupOpenKind.Project)
                AppLog.Logger.Information("Project", "Last-project restore skipped: the command line named a project.");
            else if (_appSettings.ReopenLastProject)
                RestoreLastProject();
            else if (_appSettings.LastOpenedProjectFile is { } lastProject)
                AppLog.Logger.Information("Project",
                    $"Not reopening '{lastProject}': the 'Reopen the last project' setting is off.");

            ReportStartupStage("Preparing workspace...", 9);
            // Runs after all restores, so the startup-open request is handled with the session
            // already in place.
            HandleStartupOpenRequest();
            StartStorageMaintenance();
            MemoryTelemetry.Log("Startup complete", _projectAnalysisCache, null);
        };
    }

    /// <summary>
    /// Applies persisted settings (theme/window state) after the UI exists.
    /// Called from the Loaded handler BEFORE opening the welcome tab so the
    /// window lands at the right size before tabs render.
    /// </summary>
    private void ApplyStartupSettings(AppSettings s)
    {
        // Theme.
        var mode = ThemeManager.Parse(s.ThemeMode);
        ThemeManager.SetMode(mode);
        var isDark = ThemeManager.IsDark(mode);
        InstallHighContrastHook();
        InstallPowerEventsHook();
        ApplyFullTheme(isDark,
            isDark ? Color.FromRgb(0x1E, 0x1E, 0x1E) : Color.FromRgb(0xFF, 0xFF, 0xFF),
            isDark ? Color.FromRgb(0xD4, 0xD4, 0xD4) : Color.FromRgb(0x1E, 0x1E, 0x1E));
        // Depends on _editorSettingsService, which the Loaded handler initializes before calling
        // this method.
        _editorSettingsService.ApplyToEditor(Editor);
        ApplyConsoleWordWrap(s.ConsoleWordWrap);

        // Window size/position. HiddenStartup means the window was materialized
        // hidden; keep it off-screen until RevealRestoredWindow() reveals it,
        // recording the final on-screen placement for that reveal. A position that
        // no connected monitor still contains (detached monitor, shrunk resolution)
        // is replaced by an on-screen placement before the window shows.
        var hasPosition = !double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop);
        // Example: a saved Left of 3000 on a monitor that is no longer attached is moved into a
        // work area by ClampedGeometry; the window takes the clamped size now, and the clamped
        // position waits in _revealPosition.
        if (HiddenStartup)
        {
            Width = s.WindowWidth;
            Height = s.WindowHeight;
            if (hasPosition)
            {
                var target = ClampedGeometry(s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight);
                Width = target.Width;
                Height = target.Height;
                _revealPosition = new Point(target.Left, target.Top);
            }
            else
            {
                _revealPosition = null;
            }
        }
        else if (hasPosition)
        {
            // A window shown at once gets its saved bounds first, then ClampWindowToScreen
            // corrects them in place.
            Width = s.WindowWidth;
            Height = s.WindowHeight;
            Left = s.WindowLeft;
            Top = s.WindowTop;
            ClampWindowToScreen();
        }
        else
        {
            // Without a saved position only the size is applied, and WPF chooses where the window
            // appears.
            Width = s.WindowWidth;
            Height = s.WindowHeight;
        }

        // For a hidden start the maximized flag is only recorded; RevealRestoredWindow applies it.
        if (HiddenStartup)
            _revealMaximized = s.IsWindowMaximized;
        else if (s.IsWindowMaximized)
            WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Brings a window started hidden onto the screen at its recorded placement
    /// (or centered on the primary work area), then makes it visible.
    /// </summary>
    internal void RevealRestoredWindow()
    {
        // HiddenStartup is cleared, so a second call only sets Opacity; Opacity becomes 1 in every
        // case.
        if (HiddenStartup)
        {
            if (_revealPosition is { } position)
            {
                Left = position.X;
                Top = position.Y;
            }
            else
            {
                CenterOnPrimaryWorkArea();
            }
            if (_revealMaximized)
                WindowState = WindowState.Maximized;
            HiddenStartup = false;
        }
        Opacity = 1;
    }

    private void CenterOnPrimaryWorkArea()
    {
        var workAreas = TalnoLor.Views.MonitorTopology.GetWorkAreas(DipsPerPixel());
        // With no work areas reported, the window stays where it is.
        if (workAreas.Count == 0) return;
        // The first work area is treated as primary. Example: area 0,0 sized 1920x1040 and a
        // 1200x800 window give Left 360 and Top 120; ClampWindowToScreen then corrects a window
        // larger than the area.
        var primary = workAreas[0];
        Left = primary.Left + (primary.Width - Width) / 2;
        Top = primary.Top + (primary.Height - Height) / 2;
        ClampWindowToScreen();
    }

    /// <summary>
    /// Reopens the files captured in the last session, skipping files that no
    /// longer exist: the rest still open, and the welcome tab goes away once
    /// any tab opens.
    /// </summary>
    private void RestoreLastOpenedFiles(AppSettings settings)
    {
        var colors = settings.LastOpenedFileColors;
        // Colors pair with files by index, and a shorter color list leaves the extra files without
        // a color; empty paths and files no longer on disk are dropped.
        var existing = settings.LastOpenedFiles
            .Select((f, i) => (Path: f, Color: i < colors.Count ? colors[i] : null))
            .Where(x => !string.IsNullOrEmpty(x.Path) && File.Exists(x.Path))
            .ToList();
        if (existing.Count == 0)
        {
            AppLog.Logger.Information("Session",
                $"No tabs to restore ({settings.LastOpenedFiles.Count} recorded, none available).");
            return;
        }

        var welcome = _openTabs.Find(t => t.IsWelcomeTab);
        // skipped starts with the files missing on disk and grows for each file that exists but
        // does not become a tab. Example: 5 recorded, 1 missing and 1 failing to open gives
        // skipped = 2.
        var skipped = settings.LastOpenedFiles.Count - existing.Count;
        var restoreIndex = 0;
        foreach (var item in existing)
        {
            restoreIndex++;
            // Progress moves from 0.7 toward 0.8, inside stage 7's tenth of the bar; with 4 files
            // the third reports (7 + 0.75) / 10 = 0.775.
            StartupProgress?.Invoke(
                $"Restoring editor tabs... ({restoreIndex} of {existing.Count})",
                (7 + (double)restoreIndex / existing.Count) / 10);
            OpenOrSwitchTab(item.Path, false);
            // A file that fails to open leaves no matching tab and is counted as skipped.
            var tab = _openTabs.Find(t => t.MatchesPath(item.Path));
            if (tab == null) skipped++;
            else if (item.Color != null) tab.TabHighlightColor = ParseHexColor(item.Color);
        }

        // The last active file wins if it reopened; otherwise the last non-welcome tab becomes
        // active.
        EditorTab active = null;
        if (settings.LastActiveFile != null)
            active = _openTabs.Find(t => !t.IsWelcomeTab && t.MatchesPath(settings.LastActiveFile));
        active ??= _openTabs.LastOrDefault(t => !t.IsWelcomeTab);
        if (active != null) SwitchToTab(active);
        // View states are set on every restored tab, then applied again to the active tab so its
        // editor shows the saved caret and scroll.
        RestoreViewStatesForSession(settings);
        if (active != null) RestoreViewState(active);

        // Reached only when at least one recorded file exists on disk; the early return above
        // keeps the welcome tab when none does.
        if (welcome != null)
        {
            _openTabs.Remove(welcome);
            if (welcome.Header != null) TabBar.Children.Remove(welcome.Header);
        }
        AppLog.Logger.Information("Session",
            $"Restored {_openTabs.Count(t => !t.IsWelcomeTab)} tab(s) of {settings.LastOpenedFiles.Count} recorded; " +
            $"{skipped} skipped; active tab {(active != null ? "restored" : "not restored")}.");
        if (skipped > 0)
            AddConsoleMessage(
                $"Session restore: {skipped} file(s) could not be reopened and were skipped.",
                ConsoleMessageType.Info, ConsoleSource.Application, ConsoleCategory.Startup);
    }

    /// <summary>
    /// Restores pins from the session, then reapplies the view state (caret,
    /// selection, scroll) to every restored tab. Runs after the tabs exist but
    /// before the welcome tab is removed, so the restored layout is in place
    /// when the welcome tab goes away.
    /// </summary>
    private void RestoreViewStatesForSession(AppSettings settings)
    {
        foreach (var record in settings.LastOpenedFileViewStates)
        {
            // Null or blank records are skipped, and so is a record whose file did not reopen as a
            // tab.
            if (record == null || string.IsNullOrWhiteSpace(record.NormalizedPath)) continue;
            var tab = _openTabs.Find(t => !t.IsWelcomeTab && t.MatchesPath(record.NormalizedPath));
            if (tab == null) continue;
            // PersistedFileViewState is storage; EditorViewState is the editor contract.
            tab.ViewState = new TalnoLor.Editor.EditorViewState(
                record.CaretOffset, record.SelectionStart, record.SelectionLength,
                record.VerticalOffset, record.HorizontalOffset);
            // A tab is pinned only when the record says so and the tab allows pinning.
            tab.IsPinned = record.IsPinned && tab.CanBePinned;
            RefreshTabHeader(tab);
        }
    }

    internal static Color? ParseHexColor(string hex)
    {
        // Expects "#RRGGBB": the first character is skipped, the next six are read as three hex
        // pairs, and anything after them is ignored; shorter strings give null. Example: "#102030"
        // gives R=0x10, G=0x20, B=0x30.
        if (hex.Length < 7) return null;
        // Characters that are not hex digits make Convert.ToByte throw, and the catch turns that
        // into null.
        try
        {
            return Color.FromRgb(
                Convert.ToByte(hex.Substring(1, 2), 16),
                Convert.ToByte(hex.Substring(3, 2), 16),
                Convert.ToByte(hex.Substring(5, 2), 16));
        }
        catch { return null; }
    }

    private void ClampWindowToScreen()
    {
        // The validated bounds are applied in full, so the size can shrink as well as the position
        // move.
        var target = ClampedGeometry(Left, Top, Width, Height);
        Left = target.Left;
        Top = target.Top;
        Width = target.Width;
        Height = target.Height;
    }

    /// <summary>
    /// Validates <paramref name="left"/>,<paramref name="top"/>,<paramref name="width"/>×
    /// <paramref name="height"/> against the connected monitors' work areas and returns
    /// the adjusted bounds, or the input unchanged when it already fits. Guards a saved
    /// WindowLeft/Top that a detached monitor or shrunk resolution left offscreen.
    /// </summary>
    private ScreenRect ClampedGeometry(double left, double top, double width, double height)
    {
        var workAreas = TalnoLor.Views.MonitorTopology.GetWorkAreas(DipsPerPixel());
        var result = WindowGeometryValidator.Validate(new ScreenRect(left, top, width, height), workAreas);
        // Input that fits is returned as a new rectangle built from the arguments; an adjustment
        // is logged with the validator's description of it.
        if (!result.WasChanged)
            return new ScreenRect(left, top, width, height);
        TalnoLor.Logging.AppLog.Logger.Information(
            "Window", $"Restored window geometry was adjusted ({result.Adjustment}).");
        return result.Bounds;
    }

    /// <summary>
    /// DIPs per device pixel for this window (1.0 at 100% scaling). When no
    /// positive scale is reported the answer is 1.0.
    /// </summary>
    private double DipsPerPixel()
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
        // Example: 150% scaling reports DpiScaleX 1.5, giving about 0.667 DIPs per pixel; a zero
        // or negative scale falls back to 1.
        return dpi.DpiScaleX > 0 ? 1 / dpi.DpiScaleX : 1;
    }

    /// <summary>
    /// Suppresses the ToolBar's auto-populated chevron overflow button.
    /// </summary>
    private void HideToolBarOverflow()
    {
        // Called from Loaded, once the template has been applied; if the template has no element
        // of that name, nothing changes.
        var overflowButton = MainToolBar.Template.FindName("OverflowButton", MainToolBar) as FrameworkElement;
        if (overflowButton != null) overflowButton.Visibility = Visibility.Collapsed;
    }

    // ─── Undo/Redo Visual Feedback ──────────────────────

    private void InitUndoProxyVisual()
    {
        // Any proxy property change refreshes both buttons, and the direct call sets their state
        // at start.
        _undoProxy.PropertyChanged += (_, _) => UpdateUndoRedoVisual();
        UpdateUndoRedoVisual();
    }

    private void UpdateUndoRedoVisual()
    {
        SetArrowBrush(UndoBtn, _undoProxy.CanUndo);
        SetArrowBrush(RedoBtn, _undoProxy.CanRedo);
    }
    #endregion
}
