using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Folding;
using TalnoLor.Accessibility;
using TalnoLor.ConsoleModel;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.Files.Binary;
using TalnoLor.FileWatching;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.Snapshots;
using TalnoLor.WorkspaceCache;
namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // ---- Analysis snapshot persistence ----
        private AnalysisSnapshotRepository? _snapshotRepository;
        private bool _snapshotRestoreAttempted;
        // Hold unchanged per-file persisted entries while a rewrite is in flight so
        // imports and folder rescans do not prune them before the final batch.
        private IReadOnlyList<Snapshots.SnapshotFileEntry>? _activeSnapshotFiles;
        // Bumped whenever the open/parsed project's source files change, so a
        // queued project-scope diagnostics pass can detect that a newer one
        // should run instead.
        private long _projectSourceRevision;
        // Set when the surfaces that show the analysis (Problems, outline, bracket
        // matches) still need one refresh once the analysis has completed.
        private bool _analysisSurfaceRefreshPending;
        // Stripe-fill progress indicators on the file and project analysis rail bars:
        // the session each fill belongs to, its 0..1 position, and the timer that
        // clears it once the operation is done.
        private long _fileRailSessionId;
        /// <summary>
        /// Meaningful only together with _fileRailSessionId. A fraction reported under an older
        /// session id belongs to a finished fill and must not move the bar.
        /// </summary>
        private double _fileRailFraction;
        private long _projectRailSessionId;
        /// <summary>
        /// Same pairing as the file rail, keyed by _projectRailSessionId.
        /// </summary>
        private double _projectRailFraction;
        /// <summary>
        /// One clear timer per rail, so clearing the file bar never cuts short a fill still showing
        /// on the project bar.
        /// </summary>
        private DispatcherTimer? _fileRailClearTimer;
        private DispatcherTimer? _projectRailClearTimer;
        // =====================================================================
        //                      LIVE ACCESSIBILITY ANNOUNCEMENTS
        // =====================================================================
        //
        // One announcer per window, created lazily on the first event.
        private DeduplicatingAnnouncer? _announcer;
        // ---- Auto-Completion Triggering (HDL Outline Completion) ----
        private CompletionWindow? _completionWindow;
        /// <summary>
        /// Paired with _completionGeneration. Cancelling this source stops the running request, but
        /// a result that was already computed is still dropped by the generation check, so both are
        /// needed.
        /// </summary>
        private CancellationTokenSource? _completionCts;
        // Generation counter shared by every completion path (auto-popup, Ctrl+Space,
        // the toolbar button and the right-click menu). Each request captures the
        // current value; anything that could make its results stale bumps it, and a
        // result that arrives after its generation changed is discarded.
        private long _completionGeneration;
        // Minimum identifier prefix length before completion requests are dispatched.
        // The request queue coalesces and drops superseded work, so this is a UX gate rather than a required throttle.
        private const int AutoTriggerMinimumPrefix = 2;
        // ---- Diagnostics Console ----
        private ConsoleSession? _applicationConsoleSession;
        /// <summary>
        /// Coalescing flag: many console appends between two dispatcher passes produce one render,
        /// not one per entry.
        /// </summary>
        private bool _consoleRenderPending;
        /// <summary>
        /// Same coalescing for scrolling to the newest entry. Kept apart from the render flag so a
        /// scroll can be requested without a rebuild.
        /// </summary>
        private bool _consoleScrollPending;
        // Distance from the bottom, in device-independent pixels, within which the
        // projection still counts as "following" the newest entry. A rendering
        // layout pass leaves the scroller at (near) the bottom without ever raising
        // ScrollChanged, so an exact-equality test would misread every render as the
        // operator scrolling away and freeze tail-follow for the rest of the session.
        private const double ConsoleScrollBottomTolerance = 4.0;
        // Invalidates an in-flight render pass: a pass that captured an older
        // generation applies nothing and lets the rebuild win.
        private long _consoleProjectionGeneration;
        // Signature of the last warning summary toast raised for the selected
        // console; keeps the toast from repeating every time the console is
        // re-selected or cleared.
        private string? _lastConsoleWarningSignature;
        // The console's selected scope - the open project's console or the
        // app-level one.
        private ConsoleSession? _consoleSelectedSession;
        private DelimiterMatchRenderer? _delimiterRenderer;
        // ---- Design Inspector ----
        private const int InspectorFollowDelayMs = 250;
        /// <summary>
        /// Cancels the previous inspect query. _inspectorSequence still decides whether a completed
        /// result applies.
        /// </summary>
        private CancellationTokenSource? _inspectorCts;
        // Monotonic stamp assigned to each inspect call. Every query captures the value at issue and
        // applies its result only while the captured value is still current: structure selection,
        // caret moves, and problem clicks all issue queries concurrently, so arrival order is not issue
        // order.
        private long _inspectorSequence;
        /// <summary>
        /// Delays following the caret by InspectorFollowDelayMs (250 ms), so rapid caret moves
        /// issue one query.
        /// </summary>
        private DispatcherTimer? _inspectorFollowTimer;
        /// <summary>
        /// While pinned, caret moves do not retarget the Inspector. Only a non-deliberate move
        /// clears this (see _inspectorNavigationInProgress).
        /// </summary>
        private bool _inspectorPinned;
        // Set while a deliberate navigation runs and cleared when it completes, so such a move
        // does not unpin a pinned Inspector.
        private bool _inspectorNavigationInProgress;
        // Problem whose provenance chain is currently shown in Overview.
        private string? _inspectorProblemContext;
        // Label column width for the Overview key/value rows.
        private const double InspectorLabelWidth = 104;
        // ---- Problems ----
        internal DiagnosticSessionKind _diagnosticSession;
        // Problems panel context-menu headers.
        internal const string HideProblemsFromEditorHeader = "Hide All Problems from Editor";
        /// <summary>
        /// Menu header text is kept as constants so the menu build and any lookup by header stay
        /// identical.
        /// </summary>
        internal const string ShowInProblemsPanelHeader = "Show in Problems Panel";
        internal const string ShowProblemsInEditorHeader = "Show All Problems in Editor";
        private EditorSettingsService? _editorSettingsService;
        // ---- Active Line Highlight ----
        private CurrentLineHighlightRenderer? _currentLineRenderer;
        // Right-click context menu target: the signal / symbol resolved
        // under the caret when the menu opened (the caret is placed at
        // the pointer by the editor handler).
        private HdlSymbolInfoResult? _contextMenuSymbolResult;
        private SymbolHoverRequest? _contextMenuSymbolRequest;
        // Submenu header holding the instance-assistance items, built on every
        // menu open so it appears only when an HDL file is active.
        internal const string PrefillSubmenuHeader = "Pre-fill";
        // ---- Folder and project panels ----
        // Coalesces rebuild requests while one is already running.
        private bool _projectPanelRefreshQueued;
        /// <summary>
        /// Null until the first name search fills it from _folderSearchLastScan. It must be dropped
        /// whenever that scan is replaced.
        /// </summary>
        private List<string>? _folderSearchFileCache;
        // Last scan behind the Folders name-search cache - the same snapshot
        // the tree renders.
        private FolderScanResult? _folderSearchLastScan;
        /// <summary>
        /// Tree expansion captured before a search began, so it can be put back when the search
        /// ends.
        /// </summary>
        private FolderTreeState? _preSearchTreeState;
        private FolderTreeWatcher? _folderWatcher;
        private const int NameTextIndex = 2;
        private const int StateMarkerIndex = 3;
        // Generation counter so a rebuild superseded by a newer one stops
        // restoring folder tree state.
        private long _folderTreeRestoreGeneration;
        /// <summary>
        /// Static, so the logo is shared by every MainWindow instance and decoded at most once per
        /// process rather than once per window.
        /// </summary>
        private static BitmapImage? _draviLiaLogo;
        // Re-entrant guard for WithFolderTreeStateRefreshSuppressed: nested open/close/undo flows can
        // be protected independently without re-enabling state refresh while an outer operation is
        // still running.
        private int _folderTreeStateRefreshDepth;
        // ---- Folding ----
        private FoldingManager? _foldingManager;
        private bool _foldingUpdatePending;
        // Superseded when a newer analysis of the same document completes.
        private CancellationTokenSource? _foldScanCts;
        private const string NoIdentity = "";
        // ---- FSM Diagram ----
        // Horizontal padding inside each rounded-rect node (breathing room for
        // the initial/reset marker arrows drawn on the left edge).
        private const double FsmNodeTextInset = 18.4;
        // Panel-level messages - one per empty state, never mixed.
        internal const string FsmNoFileText =
            "Open a Verilog or SystemVerilog file to detect its state machines.";
        internal const string FsmNoAnalysisText =
            "No analysis is available for this file yet. Run Check File (F7) to analyze it.";
        internal const string FsmNoneDetectedText =
            "No state machines detected in the active file.";
        private List<HdlFsm>? _fsmMachines;   // detected machines of the active file, open order
        /// <summary>
        /// Guid.Empty means no document. _fsmMachines, _fsmSelectedIndex and _fsmSourceMap describe
        /// only the document with this id and are stale once another document becomes active.
        /// </summary>
        private Guid _fsmModelDocId = Guid.Empty;
        /// <summary>
        /// Index into _fsmMachines, starting at 0. It is only valid while the list is non-null and
        /// longer than the index.
        /// </summary>
        private int _fsmSelectedIndex;
        // Coordinate map of the analysis the model was detected from, carried
        // alongside the machines so every derived view agrees about where a
        // state lives.
        private HdlSourceMap? _fsmSourceMap;
        // Compact node sizing - short labels like "HIGH_SPEED" must not
        // balloon a card (the FSM deck's labels use the same 11px UI face,
        // see MainWindow.xaml).
        private const double FsmNodeMaxWidth = 170;
        /// <summary>
        /// Node width ranges from 56 to 170 DIPs while the height stays at 26. At 11px, 170 leaves
        /// room for labels like the one above without a card growing past that width.
        /// </summary>
        private const double FsmNodeMinWidth = 56;
        private const double FsmNodeHeight = 26;
        private const double FsmNodeFontSize = 11;
        // True while a back/forward snapshot is being applied, so the restore itself does not push a
        // new history entry.
        private bool _navigatingBack;
        // ---- Hex editing ----
        private bool _hexSaveActive;
        /// <summary>
        /// True while a Replace All runs. It is separate from _hexSaveActive because a save and a
        /// replace are distinct operations.
        /// </summary>
        private bool _hexReplaceAllActive;
        private CancellationTokenSource? _hexReplaceCts;
        /// <summary>
        /// Generation for Replace All, used like the search and checksum generations. A replace
        /// that finishes after this value changed applies nothing.
        /// </summary>
        private long _hexReplaceGeneration;
        /// <summary>
        /// Guard for updates the code itself makes to the read-only toggle. A change event seen
        /// while this is set is that sync and not a user request.
        /// </summary>
        private bool _syncingHexReadOnlyToggle;
        // Replace All asks for explicit confirmation above this many replacements.
        internal const int HexReplaceAllConfirmThreshold = 1000;
        internal const string HexHighlightSelectionHeader = "Highlight Selection";
        internal const string HexClearHighlightHeader = "Clear Highlight";
        internal const string HexClearAllHighlightsHeader = "Clear All Highlights";
        // ---- Hex Viewer High-Level UI Logic ----
        // Owned by the Hex Viewer tab and released when the tab closes rather than held for the
        // window's life.
        private BinaryFileByteSource? _hexViewerSource;
        // The editable layer over the disk source - the single byte source the view renders and
        // every tool reads.
        private HexEditedByteSource? _hexViewerLogical;
        private EditorTab? _hexViewerTab;
        // Metadata summary of the open file.
        private HexViewerFileInfo? _hexViewerInfo;
        // Centered text the empty state shows while no bytes can be shown.
        internal const string HexViewerNoFileText =
            "Open a binary or firmware file to inspect its bytes.";
        internal const string HexViewerEmptyFileText = "The file is empty.";
        internal const string HexViewerUnreadableText =
            "The file could not be read. It may have been moved, deleted or locked.";
        // Search and checksum runs are fenced by generations so late results from older
        // runs are ignored.
        private CancellationTokenSource? _hexSearchCts;
        private long _hexSearchGeneration;
        private CancellationTokenSource? _hexChecksumCts;
        private long _hexChecksumGeneration;
        /// <summary>
        /// File the running or last checksum belongs to. A result for any other path does not
        /// belong to the open file.
        /// </summary>
        private string? _hexChecksumPath;
        // Checksums already shown for the open file.
        private FileChecksums? _hexShownChecksums;
        /// <summary>
        /// Ensures the high-contrast change handler is attached only once. A second subscription
        /// would run every theme refresh twice.
        /// </summary>
        private bool _highContrastHookInstalled;
        private HighlightColorizer? _highlightColorizer;
        // Generation fences actions on the include graph against its current lifetime.
        private long _includeGraphGeneration;
        // ---- Left panels and rail ----
        private bool _projectPanelVisible;
        private bool _projectPanelPreferred;
        /// <summary>
        /// Folders is the active left panel until the user or restored state picks another.
        /// </summary>
        private LeftPanel _activeLeftPanel = LeftPanel.Folder;
        private LeftRailItemState _folderRailState = LeftRailItemState.Visible;
        private LeftRailItemState _projectRailState = LeftRailItemState.Visible;
        private bool _leftRailVisible;
        // Generation for at most one deferred rail focus restore.
        private long _railFocusGeneration;
        // Remembers whether the editor section (grid and left sidebar) was open
        // when hex mode locked it, so ReleaseTabFromHexViewer can reopen it.
        private bool _leftWorkspaceWasVisible;
        private LineMarkerMargin? _lineMarkerMargin;
        // The marker collection currently subscribed to, so the subscription can be moved when the
        // active tab changes.
        private EditorLineMarkerCollection? _markerNavSubscribed;
        /// <summary>
        /// Same one-time guard for the power-event subscription.
        /// </summary>
        private bool _powerEventsHookInstalled;
        private const string SuppressFolderHeader = "Suppress Same Rule in Folder";
        private const string RestoreFolderHeader = "Restore Same Rule in Folder";
        private long _problemsViewGeneration;
        private bool _problemsRefreshing;
        // Identifies the last analysis completion summary line for the active file or project,
        // so the diagnostics source row is regenerated (not left stale) when the classification policy changes.
        private string? _lastAnalysisCompletionSummary;
        // Debounce window for the Problems search box: keystrokes restart the timer
        // instead of refreshing per character, and only the last query after a quiet
        // interval applies.
        private const int ProblemsSearchDebounceMs = 150;
        private DispatcherTimer? _problemsSearchTimer;
        private long _problemsSearchQueryId;
        // Problems panel - outdated state
        private bool _problemsShowsStale;
        // Problems panel - outdated state (banner, no rerun yet)
        private bool _problemsStaleRefreshQueued;
        // Newest pending search query - only the newest query is ever computed.
        private (long Generation, string Query) _pendingProblemsSearch;
        /// <summary>
        /// Internal so project-diagnostics code outside this class can compare a captured value
        /// against the current one.
        /// </summary>
        internal long _projectDiagnosticsGeneration;
        internal WorkspaceCacheStore? _workspaceCache;
        private WpfProjectConflictPrompt? _projectConflictPrompt;
        // ---- Large-XML startup streaming ----
        // True only while an XML tab shows its bounded excerpt.
        private bool _descriptorPlaceholderActive;
        /// <summary>
        /// Flushing every 250 ms bounds the syntax-error merges to about four per second, however
        /// fast the stream reports errors.
        /// </summary>
        private const int StreamFlushIntervalMs = 250;
        // Project whose syntax errors are appended at the next flush tick.
        private RtlProject? _streamProject;
        // Errors already merged into that project record before the flush armed.
        private List<HdlSyntaxError>? _streamSavedStore;
        private bool _streamFlushPending;
        /// <summary>
        /// Null until the first progress report. Current counts up toward Total.
        /// </summary>
        private (int Current, int Total)? _streamProgress;
        // Flush timing and count only - never content, path, or index contents.
        private long _streamFlushMs;
        private int _streamFlushCount;
        // ---- Rtl Project package (.rtlstation) -------------------------------
        private const string ProjectFilter = "RTLStation Project (*.rtlstation)|*.rtlstation";
        private TalnoLor.Project.ProjectRefreshPass? _pendingRefreshPass;
        // When true, the queued pass is a Verify pass.
        private bool _projectRefreshPassIsVerify;
        // Starting status is a 120s countdown line: if the normal ending is missed,
        // the line simply becomes the warning.
        private const double RefreshingStatusSeconds = 120;
        // Tracks the async root-validate or verify task. A stale completion whose token
        // is no longer this field is ignored, so it cannot clear the new pass's
        // status/activity or restart a refresh the user no longer wants.
        private CancellationTokenSource? _projectRefreshCts;
        // Pre-computed project hierarchy built on a background thread.
        private RtlProjectHierarchyResult? _precomputedHierarchy;
        private bool _projectRefreshSpinRunning;
        /// <summary>
        /// Null while no refresh is reporting progress.
        /// </summary>
        private (int current, int total)? _projectRefreshProgress;
        // Set when a mutation hits WorkspaceProjectState's refresh-in-flight guard while
        // a load is already running; consumed in the load finally block to re-run one
        // pass, so a refused save is picked up even while a load is in flight.
        private bool _projectRefreshRerunRequested;
        private RtlProjectModuleIndex? _scopeModuleIndex;
        private bool _projectTreeInSearchMode;
        private bool _projectTreeRenderPending;
        private string? _projectSearchProjectPath;   // project the Project-panel search tree shows
        private bool _projectTreeHasRecordedState;
        // Tree-state sidecar path for the open project. Null when no project tree is showing.
        private string? _projectTreeStatePath;
        // Single-flight guard for the Top Module popup window: reopening mid-open is ignored.
        private bool _topModulePickerBusy;
        private PanelSearchMode _projectSearchMode = PanelSearchMode.FileName;
        private bool _projectSearchWholeWord;
        private bool _projectContentSearchRunning;
        private bool _projectDiagnosticsRestoredFromSnapshot;
        // Rename preflight context, dropped whenever the selection it was captured for could
        // have moved.
        private MainWindow.RenameEnvironment? _renameEnvironment;
        // Superseded or cancelled rename plans never publish.
        private CancellationTokenSource? _renamePlanCts;
        // ---- Right Structure panel -----------------------------------------
        private bool _rightPanelOpen;
        /// <summary>
        /// Width floor, in DIPs, below which the right panel is not resized.
        /// </summary>
        internal const double MinRightPanelWidth = 180;
        private Guid _scopeTrailDocumentId;
        private object? _scopeTrailItems;
        private bool _searchHasRun;
        /// <summary>
        /// Set while saved search options are written back into the controls, so their change
        /// handlers do not rerun or re-save the search.
        /// </summary>
        private bool _restoringSearchOptions;
        private CancellationTokenSource? _storageMaintenanceCts;
        /// <summary>
        /// Set while the code itself selects a Structure node, so the selection-changed handler can
        /// tell that apart from the user browsing (_structureUserBrowsing).
        /// </summary>
        private bool _structureApplyingSelection;
        private bool _structureUserBrowsing;
        private string? _structureSyncedIdentity;
        private long _structureRevealGeneration;
        internal const string RevealCurrentLocationHeader = "Reveal Current Location";
        private const string RevealCurrentLocationDisabledTip = "Open an HDL file with an outline to reveal the caret's location.";
        private const double StructurePanelFixedWidth = 140;
        private bool _structurePanelOpen;
        private bool _structureRenderPending;
        private bool _structureRendering;
        private const int StructureEmptyProbeLimit = 4096;
        private HashSet<string>? _preSearchCollapsedCategories;
        private string? _preSearchSelectedIdentity;
        private bool _structureTreeInSearchMode;
        // ---- Symbol hover ----
        private const int SymbolHoverDelayMs = 350;
        private DispatcherTimer? _symbolHoverTimer;
        private CancellationTokenSource? _symbolHoverCts;
        private SymbolToken? _hoveredSymbolToken;
        private Point _symbolHoverAnchor;
        private SymbolHoverRequest? _shownSymbolRequest;
        private HdlSymbolInfo? _shownSymbolInfo;
        private long _semanticAnalysisVersion;
        // ---- Syntax check ----
        private ErrorLineMarkerRenderer? _errorMarkerRenderer;
        private DispatcherTimer? _syntaxCheckTimer;
        /// <summary>
        /// The syntax check runs 400 ms after the last edit that restarted _syntaxCheckTimer, not
        /// on every keystroke.
        /// </summary>
        private const int SyntaxCheckDelayMs = 400;
        private EditorTab? _overlayTab;
        // ---- Tab drag ----
        private EditorTab? _dragTab;
        private Border? _dragBorder;
        private Point _dragStartPoint;
        private bool _isDragging;
        private Border? _dropIndicator;
        /// <summary>
        /// Movement under 6 DIPs from _dragStartPoint stays a click. Beyond it, _isDragging begins
        /// a tab drag.
        /// </summary>
        private const double DragThreshold = 6;
        // ---- Settings ----
        private SettingsWindow? _settingsWindow;
        private IInputElement? _preSettingsFocus;
        // ---- TODO / FIXME panel ----
        internal const string TodoNoFileText = "Open an HDL file to see its TODO and FIXME comments.";
        internal const string TodoUnsupportedFileText = "No comment scan is available for this file type.";
        internal const string TodoScanPendingText = "The comment scan for this file has not completed yet.";
        internal const string TodoNoneFoundText = "No TODO or FIXME comments found in the active file.";
        private bool _todoPanelOpen;
        private List<HdlCommentTag>? _todoItems;
        // ---- Toolbar ----
        private DispatcherTimer? _toolbarStatusTimer;
        private const double ToolbarAnimationDurationMs = 160;
        private ToolbarTransitionState _toolbarTransitionState;
        // ---- Welcome page ----
        private const double WelcomeTwoColumnMinViewportWidth = 600;
        private const double WelcomeSecondaryColumnWidth = 240;
        private const double WelcomeRecentProjectNameMaxWidth = 240;
        // ---- Startup and window state ----
        private bool _isLoading;
        private long _viewStateRestoreGeneration;
        /// <summary>
        /// The same coordinate Windows reports for a minimized window's Left and Top, so a window
        /// placed here sits outside every monitor. _revealPosition and _revealMaximized hold where
        /// and how it is shown afterwards.
        /// </summary>
        private const double OffScreenCoordinate = -32000;
        private Point? _revealPosition;
        private bool _revealMaximized;
        private const int StartupStageCount = 10;
        /// <summary>
        /// Tab restore is stage 7 of StartupStageCount, that is 7/10 = 0.7 of the way through
        /// startup.
        /// </summary>
        private const int StartupStageTabRestore = 7;
        // ---- Editor ----
        private bool _syncingWordWrap;
        /// <summary>
        /// Same guard for show-whitespace.
        /// </summary>
        private bool _syncingShowWhitespace;
        private string? _currentFolderPath;
        private EditorTab? _activeTab;
        private bool _editorCaretHandlerWired;
        private IUserDecisionService? _userDecisions;
        private SelectedWordHighlighter? _wordHighlighter;
    }
}
