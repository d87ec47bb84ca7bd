/*
 * Holds every persisted preference, layout value and last-session path as a settable property set
 * to its first-run default. A new instance carries the current schema, so
 * SettingsMigration.EnsureMigrated leaves it alone. A loaded object with a null version is
 * migrated, and migration refills its null lists and section objects. No range is enforced in this
 * class; RecentFilesModel and EditorSettingsService clamp counts and editor values.
 */
namespace TalnoLor;

/// <summary>Everything saved in the user's settings file: preferences, layout and the last session.</summary>
internal sealed class AppSettings
{
    /// <summary>The schema the file was written in; null for a file older than schema versions.</summary>
    public int? SettingsSchemaVersion { get; set; } = SettingsMigration.CurrentSchemaVersion;

    // General
    public bool ReopenLastProject { get; set; } = true;
    public bool RestorePanelLayout { get; set; } = true;
    /// <summary>
    /// Stored as given; RecentFilesModel.ClampMaxEntries turns it into a kept count between 5 and
    /// 50, so 10 stays 10, 3 becomes 5 and 80 becomes 50.
    /// </summary>
    public int RecentFileCount { get; set; } = 10;
    /// <summary>
    /// Both lists start empty rather than null, and EnsureMigrated replaces a null one from an
    /// older file with an empty list.
    /// </summary>
    public List<string> RecentFiles { get; set; } = new();
    public List<string> RecentProjects { get; set; } = new();
    public bool RefreshProjectAfterChanges { get; set; } = true;

    // Appearance
    public string ThemeMode { get; set; } = "Dark";
    /// <summary>
    /// Stored separately from ThemeMode; nothing in this class derives one from the other, so each
    /// is saved exactly as last assigned.
    /// </summary>
    public bool IsDarkTheme { get; set; } = true;
    public bool ReduceMotion { get; set; }

    // Editor
    public EditorSettings Editor { get; set; } = new();
    public bool EnableCodeFolding { get; set; } = true;
    public bool EnableBracketMatching { get; set; } = true;
    public bool EnableOccurrenceHighlighting { get; set; } = true;
    public bool SearchMatchCase { get; set; }
    public bool SearchMatchWholeWord { get; set; }
    public bool SearchReplaceExpanded { get; set; }

    // Analysis and problems
    public bool RevealProblemsOnError { get; set; } = true;
    public bool EnableVhdlStructuralCheck { get; set; } = true;
    public bool AnalyzeFilesOutsideActiveDesign { get; set; }
    public bool IgnoreIpComponentDiagnostics { get; set; } = true;
    public bool ProblemsExportIncludeIgnored { get; set; }
    public string? ProblemsActiveTab { get; set; }

    // Panels
    public bool FolderPanelFollowsActiveFile { get; set; } = true;
    public bool RailFocusOnOpen { get; set; } = true;
    public bool InspectorFollowsSelection { get; set; } = true;
    public bool StructurePanelFollowsEditorCursor { get; set; } = true;
    /// <summary>
    /// InspectorTabs.IsKnownTab matches this against InspectorTabs.All ignoring case, so "overview"
    /// is known, while an unlisted name gets -1 from IndexOf; the default is the first tab.
    /// </summary>
    public string InspectorDefaultTab { get; set; } = "Overview";
    public string? InspectorTraceView { get; set; }

    // Console
    public bool ConsoleWordWrap { get; set; }
    public int ConsoleMaxEntries { get; set; } = 5000;
    public bool ConsoleAutoScroll { get; set; } = true;
    public bool ConsoleShowTimestamps { get; set; } = true;

    // Recovery
    public bool RecoveryEnabled { get; set; } = true;
    public int RecoveryIdleDelaySeconds { get; set; } = 3;
    public int RecoveryMaxIntervalSeconds { get; set; } = 15;
    public int RecoveryMaxEntryCount { get; set; } = 100;
    public int RecoveryMaxAgeDays { get; set; } = 30;
    public int RecoveryMaxTotalMegabytes { get; set; } = 250;
    public int RecoveryMaxSnapshotMegabytes { get; set; } = 20;

    // HDL File Structure, code header, documentation
    public HdlFileStructureSettings HdlFileStructure { get; set; } = new();
    public string CodeHeaderCompanyName { get; set; } = "";
    public string CodeHeaderProjectName { get; set; } = "";
    public string CodeHeaderAuthor { get; set; } = "";
    public DocumentationSettings Documentation { get; set; } = new();

    // Window and layout
    public double WindowLeft { get; set; } = double.NaN;
    /// <summary>
    /// WindowLeft and WindowTop default to NaN, meaning no saved position; NaN never equals itself,
    /// so a check for it must use double.IsNaN rather than ==.
    /// </summary>
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 900;
    public bool IsWindowMaximized { get; set; }
    public bool ToolbarVisible { get; set; } = true;
    public string? ActiveLeftPanel { get; set; }
    public bool FolderPanelVisible { get; set; } = true;
    public bool ProjectPanelVisible { get; set; } = true;
    /// <summary>
    /// Null here and in LeftWorkspaceWidth means no size was saved, unlike RightPanelWidth, which
    /// starts at 320.
    /// </summary>
    public double? ProjectPanelHeight { get; set; }
    public double? LeftWorkspaceWidth { get; set; }
    public bool RightPanelOpen { get; set; }
    public string? RightPanelName { get; set; }
    public double RightPanelWidth { get; set; } = 320;
    public bool IsHdlFileStructurePanelOpen { get; set; }
    public bool IsTodoPanelOpen { get; set; }

    // Last session
    public string? OpenedFolder { get; set; }
    public string? LastOpenedProjectFile { get; set; }
    public List<string> LastOpenedFiles { get; set; } = new();
    public List<string?> LastOpenedFileColors { get; set; } = new();
    /// <summary>
    /// Each view state carries its own NormalizedPath, so it can be matched to its file by path
    /// rather than by position in LastOpenedFiles.
    /// </summary>
    public List<PersistedFileViewState> LastOpenedFileViewStates { get; set; } = new();
    public string? LastActiveFile { get; set; }
    public List<PersistedFileMarkers> FileMarkers { get; set; } = new();
}
