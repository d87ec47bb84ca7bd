using System.IO;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.CodeActions;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.Files.Binary;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor;

/// <summary>One open document tab: its text or bytes, where it lives on disk, and the per-tab editor and analysis state.</summary>
internal sealed class EditorTab
{
    public EditorTab()
    {
        DiagnosticTracking = new DiagnosticTracking(Document);
    }

    public EditorTabKind Kind { get; init; } = EditorTabKind.Text;

    public bool IsTextDocument => Kind == EditorTabKind.Text;

    public bool IsHexView => Kind == EditorTabKind.Hex;

    public bool IsWelcomeTab => Kind == EditorTabKind.Welcome;

    /// <summary>The welcome page is never pinned; documents are.</summary>
    public bool CanBePinned => !IsWelcomeTab;

    /// <summary>Identity of the document for the tab's lifetime (analysis requests and results carry it).</summary>
    public Guid DocumentId { get; } = Guid.NewGuid();

    /// <summary>The file's normalised path, or null for an untitled document.</summary>
    public string? FilePath { get; set; }

    public string DisplayName => FilePath != null ? Path.GetFileName(FilePath)
        : IsWelcomeTab ? "Welcome" : "Untitled";

    /// <summary>True when <paramref name="path"/> names this tab's file.</summary>
    public bool MatchesPath(string? path) =>
        FilePath != null && !string.IsNullOrEmpty(path)
        && string.Equals(RtlProjectFilePolicy.NormalizePath(FilePath), RtlProjectFilePolicy.NormalizePath(path), StringComparison.OrdinalIgnoreCase);

    /// <summary>The folder an untitled file created from the folder panel will be saved into.</summary>
    public string? PendingFolderPath { get; set; }

    /// <summary>Language chosen for an untitled document (its check and highlighting), until it is saved under a name.</summary>
    public RtlLanguage? UntitledLanguage { get; set; }

    public TabHeaderBorder? Header { get; set; }

    public bool IsPinned { get; set; }

    public Color? TabHighlightColor { get; set; }

    public bool WordWrap { get; set; }

    public EditorViewState ViewState { get; set; } = EditorViewState.Start;

    // ---- Text ----

    public TextDocument Document { get; } = new();

    /// <summary>The document's text (the editor's own text when the tab is active).</summary>
    public string Content => Document.Text;

    public bool HasUnsavedChanges { get; set; }

    /// <summary>Counts the edits of the document; analysis results carry the count they were computed for.</summary>
    public long DocumentChangeCounter { get; set; }

    /// <summary>The <see cref="DocumentChangeCounter"/> the shown analysis was computed for.</summary>
    public long AnalyzedChangeCounter { get; set; } = -1;

    public SourceTextEncoding Encoding { get; set; } = SourceTextEncoding.Default;

    public bool DecodedExactly { get; set; } = true;

    public bool DecoderIntroducedReplacements { get; set; }

    public bool ContainsNulCharacters { get; set; }

    public string? EncodingProblem { get; set; }

    /// <summary>Saving writes back what was read: only a file decoded exactly and free of NUL characters.</summary>
    public bool IsSafeToSaveWithoutWarning => DecodedExactly && !DecoderIntroducedReplacements && !ContainsNulCharacters;

    public NewlineStyle OriginalNewline { get; set; }

    public NewlineStyle DetectedNewline { get; set; }

    public IndentationInfo Indentation { get; set; }

    // ---- Disk ----

    public DateTime LastKnownWriteTimeUtc { get; set; }

    public DocumentDiskBaseline DiskBaseline { get; set; } = DocumentDiskBaseline.None;

    public bool IsMissingOnDisk { get; set; }

    public string? RenamedToPath { get; set; }

    public bool IsExternallyModified { get; set; }

    public bool IsReloadPromptOpen { get; set; }

    public bool SaveInProgress { get; set; }

    // ---- Recovery and line markers ----

    public string? RecoveredFromMetaPath { get; set; }

    public bool RecoverySnapshotUnavailable { get; set; }

    public bool RecoveryNoticeShown { get; set; }

    public EditorLineMarkerCollection LineMarkers { get; } = new();

    public bool MarkersRestored { get; set; }

    /// <summary>Saved markers whose line could not be found again in the file; kept so the next save does not lose them.</summary>
    public List<PersistedLineMarker> QuarantinedMarkers { get; set; } = new();

    public EditorHighlightCollection ManualHighlights { get; } = new();

    // ---- Analysis ----

    public bool AnalysisEverRan { get; set; }

    public bool AnalysisFailed { get; set; }

    public bool AnalysisCancelled { get; set; }

    public List<HdlSyntaxError> SyntaxErrors { get; set; } = new();

    public DiagnosticTracking DiagnosticTracking { get; }

    public HashSet<string> IgnoredDiagnosticKeys { get; } = new(StringComparer.Ordinal);

    public HashSet<string> IgnoredRuleIds { get; } = new(StringComparer.Ordinal);

    public DiagnosticBaseline? ActiveFileBaseline { get; set; }

    public DiagnosticBaseline? ProjectBaseline { get; set; }

    public HdlRuleExecutionResult? LastRuleStats { get; set; }

    public List<HdlStructureItem>? StructureItems { get; set; }

    public HdlSymbolInfoIndex? SymbolIndex { get; set; }

    public IReadOnlyList<HdlFoldRegion>? FoldRegions { get; set; }

    /// <summary>Identities of the fold regions that were collapsed when the tab was last shown.</summary>
    public HashSet<string> CollapsedFoldIdentities { get; set; } = new(StringComparer.Ordinal);

    public CodeActionContext? CodeActionContext { get; set; }

    public IncludeFragmentContext? FragmentContext { get; set; }

    public IReadOnlyList<string>? FragmentIncluders { get; set; }

    public IReadOnlyList<Token>? CachedTokens { get; set; }

    /// <summary>The <see cref="DocumentChangeCounter"/> <see cref="CachedTokens"/> were lexed from.</summary>
    public long CachedTokensRevision { get; set; } = -1;

    // ---- Binary (hex) ----

    public HexEditDocument? HexDocument { get; init; }

    public HexViewerFileInfo? BinaryInfo { get; set; }

    public HexViewState HexViewState { get; set; } = HexViewState.Start;

    public HexHighlightSet? HexHighlights { get; set; }

    public HexChecksumState? HexChecksums { get; set; }
}
