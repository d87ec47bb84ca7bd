/*
 * Exercises the diagnostics pipeline behind the problems panel: the JSON, SARIF and plain-text
 * exporters, rule suppression and restore, editor jump and line tracking, the panel's grouping,
 * sorting and search, suppression impact counts, and resolving an export request and writing it to
 * disk. Most facts share one fixture of three diagnostics from Diagnostics(), which
 * ManyDiagnostics() widens to six by adding three warnings of one rule across two files.
 * Suppression state is kept on an RtlProject and reaches snapshots only through the index that
 * Index() builds, so each test rebuilds that index after every ignore or restore call.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using TalnoLor.Diagnostics;

namespace TalnoLor.Tests;

public class ProblemsTests
{
    /// <summary>
    /// Project root passed to every exporter, snapshot and suppression call; paths under it come
    /// out project-relative with forward slashes, e.g. TopFile becomes rtl/top.sv.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "problems-proj");
    private static readonly string TopFile = Path.Combine(Root, "rtl", "top.sv");
    private static readonly string SubFile = Path.Combine(Root, "rtl", "sub.sv");
    private static readonly string OutsideFile = Path.Combine(Path.GetTempPath(), "elsewhere", "lib.v");

    // An undriven output (error with a rule and a declaration), a hierarchical reference
    // (warning known only by its internal id) and an info outside the project.
    private static List<HdlSyntaxError> Diagnostics()
    {
        var undriven = new HdlSyntaxError(TopFile, RtlLanguage.SystemVerilog, 3, 5,
            "Semantic: [HDLW0045] Output port 'q' in module 'top' is never driven.", HdlDiagnosticSeverity.Error)
        {
            InternalId = "HDLW0045",
            RuleId = "SV1800_23_2",
            Length = 1,
            Details = "Output port 'q' in module 'top' is never driven.",
            RuleSuggestion = "Assign q.",
            ModuleName = " top ",
        };
        // The related location keeps its role, file and line in JSON and becomes the message
        // 'declaration: q declared here' in SARIF.
        undriven.RelatedLocations.Add(new HdlRelatedLocation("declaration", SubFile, 7, 2, "q declared here", 1, "SV1800_23_2"));

        // Neither RuleId nor InternalId is set, yet JSON and SARIF report HDLP0081 as its rule id,
        // while the panel item's RuleId stays null. Column 0 means no column in SARIF, but the
        // text report still prints 12:0.
        var hierarchical = new HdlSyntaxError(SubFile, RtlLanguage.SystemVerilog, 12, 0,
            "Parser: [HDLP0081] Hierarchical reference top.u.x is not supported.", HdlDiagnosticSeverity.Warning);

        // Info severity on a Verilog file outside the root; SARIF maps Info to the note level.
        var outside = new HdlSyntaxError(OutsideFile, RtlLanguage.Verilog, 1, 1,
            "Lint: [HDLR0001] Library file note.", HdlDiagnosticSeverity.Info)
        {
            RuleId = "V1364_4_1",
        };

        // Order matters: the SARIF and text tests take index 1, the hierarchical warning, to build
        // its ignore key.
        return [undriven, hierarchical, outside];
    }

    [Fact]
    public void JsonExportHoldsFieldsSummaryAndSession()
    {
        // Context values are copied into the export, so SessionId 7 appears as session.sessionId.
        var context = new HdlDiagnosticExportContext { SessionId = 7, AnalysisScope = "ActiveProject", ExportMode = "CompleteSession" };

        // With no ignored identities, no diagnostic is marked as suppressed.
        string json = HdlDiagnosticJsonExporter.Export(Diagnostics(), Root, "demo", context, ignoredIdentities: null);

        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        Assert.Equal("2.0", root.GetProperty("schemaVersion").GetString());
        Assert.Equal("demo", root.GetProperty("project").GetProperty("name").GetString());
        Assert.Equal(7, root.GetProperty("session").GetProperty("sessionId").GetInt64());
        JsonElement summary = root.GetProperty("summary");
        // Each severity is counted once, and the hierarchical warning is counted again under
        // unsupported, so total stays 3 while the four counters sum to 4.
        Assert.Equal((1, 1, 1, 1, 3), (summary.GetProperty("errors").GetInt32(), summary.GetProperty("warnings").GetInt32(),
            summary.GetProperty("info").GetInt32(), summary.GetProperty("unsupported").GetInt32(), summary.GetProperty("total").GetInt32()));

        var diags = root.GetProperty("diagnostics").EnumerateArray().ToList();
        // Sorted by file: the outside (absolute) path first, then rtl/sub.sv, then rtl/top.sv.
        Assert.Equal(OutsideFile.Replace('\\', '/'), diags[0].GetProperty("file").GetString());
        // The hierarchical warning gets the category Unsupported rather than the Parser prefix of
        // its message.
        JsonElement hier = diags[1];
        Assert.Equal("rtl/sub.sv", hier.GetProperty("file").GetString());
        Assert.Equal("HDLP0081", hier.GetProperty("ruleId").GetString());
        Assert.Equal("Unsupported", hier.GetProperty("category").GetString());
        JsonElement top = diags[2];
        Assert.Equal("SV1800_23_2", top.GetProperty("ruleId").GetString());
        Assert.Equal("Error", top.GetProperty("severity").GetString());
        Assert.Equal("SystemVerilog-1800-2023", top.GetProperty("standard").GetString());
        Assert.Equal("Semantic", top.GetProperty("category").GetString());
        // endColumn is column plus Length on the same line: 5 + 1 = 6.
        Assert.Equal((3, 5, 3, 6), (top.GetProperty("line").GetInt32(), top.GetProperty("column").GetInt32(),
            top.GetProperty("endLine").GetInt32(), top.GetProperty("endColumn").GetInt32()));
        Assert.Equal("top", top.GetProperty("module").GetString());
        Assert.Equal("Assign q.", top.GetProperty("suggestion").GetString());
        JsonElement related = top.GetProperty("relatedLocations")[0];
        Assert.Equal(("declaration", "rtl/sub.sv", 7), (related.GetProperty("role").GetString(), related.GetProperty("file").GetString(), related.GetProperty("line").GetInt32()));
    }

    [Fact]
    public void SarifExportHoldsRunRulesResultsLocationsAndSuppression()
    {
        List<HdlSyntaxError> diagnostics = Diagnostics();
        // The ignore key is built from the diagnostic itself, and the exporter matches the warning
        // against it to mark it suppressed.
        var ignored = new HashSet<string> { HdlEngine.Diagnostics.RtlDiagnosticIdentity.BuildKey(diagnostics[1]) };

        // A null context is accepted for SARIF.
        string sarif = HdlDiagnosticSarifExporter.Export(diagnostics, Root, context: null, ignoredIdentities: ignored);

        using var doc = JsonDocument.Parse(sarif);
        JsonElement run = doc.RootElement.GetProperty("runs")[0];
        var rules = run.GetProperty("tool").GetProperty("driver").GetProperty("rules").EnumerateArray()
            .Select(r => r.GetProperty("id").GetString()).ToList();
        // Each distinct rule id is listed once, sorted by id, and results refer to this list by
        // position.
        Assert.Equal(["HDLP0081", "SV1800_23_2", "V1364_4_1"], rules);

        var results = run.GetProperty("results").EnumerateArray().ToList();
        Assert.Equal(3, results.Count);
        JsonElement top = results.Single(r => r.GetProperty("ruleId").GetString() == "SV1800_23_2");
        // ruleIndex 1 is the position of SV1800_23_2 in the rule list above.
        Assert.Equal(1, top.GetProperty("ruleIndex").GetInt32());
        Assert.Equal("error", top.GetProperty("level").GetString());
        JsonElement location = top.GetProperty("locations")[0].GetProperty("physicalLocation");
        Assert.Equal("rtl/top.sv", location.GetProperty("artifactLocation").GetProperty("uri").GetString());
        Assert.Equal(3, location.GetProperty("region").GetProperty("startLine").GetInt32());
        Assert.Equal(6, location.GetProperty("region").GetProperty("endColumn").GetInt32());
        Assert.Equal("declaration: q declared here", top.GetProperty("relatedLocations")[0].GetProperty("message").GetProperty("text").GetString());
        // Only diagnostics whose identities are in the ignored set get a suppressions array.
        Assert.False(top.TryGetProperty("suppressions", out _));

        JsonElement hier = results.Single(r => r.GetProperty("ruleId").GetString() == "HDLP0081");
        Assert.Equal("warning", hier.GetProperty("level").GetString());
        // The ignored warning is still emitted as a result, with an external suppression, instead
        // of being dropped.
        Assert.Equal("external", hier.GetProperty("suppressions")[0].GetProperty("kind").GetString());
        // Column 0 means "no column": the region holds the line only.
        Assert.False(hier.GetProperty("locations")[0].GetProperty("physicalLocation").GetProperty("region").TryGetProperty("startColumn", out _));
        JsonElement outside = results.Single(r => r.GetProperty("ruleId").GetString() == "V1364_4_1");
        Assert.Equal("note", outside.GetProperty("level").GetString());
        // A path outside Root becomes a file URI instead of a relative uri.
        Assert.StartsWith("file://", outside.GetProperty("locations")[0].GetProperty("physicalLocation").GetProperty("artifactLocation").GetProperty("uri").GetString());
    }

    [Fact]
    public void TextReportHoldsHeaderAndOneBlockPerDiagnostic()
    {
        List<HdlSyntaxError> diagnostics = Diagnostics();
        var ignored = new HashSet<string> { HdlEngine.Diagnostics.RtlDiagnosticIdentity.BuildKey(diagnostics[1]) };
        // IsStale, ExportMode and VisibleTab each add a header line, and IncludeIgnored lets the
        // ignored warning appear with its marker.
        var context = new HdlDiagnosticExportContext
        {
            SessionId = 3, SessionState = "Completed", IsStale = true, TargetDisplayName = "demo",
            ExportMode = "VisibleResults", VisibleTab = "Warnings", IncludeIgnored = true,
        };

        string text = HdlDiagnosticTextReportExporter.Export(diagnostics, Root, context, ignored);

        Assert.StartsWith("RTLStation Diagnostics Report\n", text);
        Assert.Contains("Session id: 3\n", text);
        Assert.Contains("Results are stale: yes\n", text);
        Assert.Contains("Export mode: visible results (tab: Warnings)\n", text);
        // The counts cover every diagnostic passed in, including ignored ones, and the ignored
        // ones are reported again as a subset.
        Assert.Contains("Total diagnostics: 3\nErrors: 1\nWarnings: 1\nInfo: 1\nOf which ignored: 1\n", text);
        // Each block begins with the relative path, the 1-based line and column, the lowercase
        // severity, the rule id and the category in brackets.
        Assert.Contains("rtl/top.sv:3:5: error SV1800_23_2 [Semantic] ", text);
        Assert.Contains("Details: Output port 'q' in module 'top' is never driven.\nSuggestion: Assign q.\nDesign unit: top\nRelated:\n  declaration: rtl/sub.sv:7:2 q declared here\n", text);
        // The first line of the ignored diagnostic ends with (ignored).
        Assert.Matches(@"rtl/sub\.sv:12:0: warning HDLP0081 \[Unsupported\] .* \(ignored\)\n", text);
    }

    private static List<HdlSyntaxError> ManyDiagnostics()
    {
        List<HdlSyntaxError> list = Diagnostics();
        list.Add(new HdlSyntaxError(TopFile, RtlLanguage.SystemVerilog, 9, 1, "Lint: width mismatch", HdlDiagnosticSeverity.Warning) { RuleId = "SV1800_11_8" });
        list.Add(new HdlSyntaxError(TopFile, RtlLanguage.SystemVerilog, 2, 1, "Lint: width mismatch", HdlDiagnosticSeverity.Warning) { RuleId = "SV1800_11_8" });
        list.Add(new HdlSyntaxError(SubFile, RtlLanguage.SystemVerilog, 4, 1, "Lint: width mismatch", HdlDiagnosticSeverity.Warning) { RuleId = "SV1800_11_8" });
        return list;
    }

    /// <summary>
    /// Lists both in-root fixture files by relative path; the outside file is not a project member.
    /// </summary>
    private static RtlProject Project() => new()
    {
        ProjectName = "demo",
        RtlFiles = [new RtlProjectFile { FilePath = "rtl/top.sv" }, new RtlProjectFile { FilePath = "rtl/sub.sv" }],
    };

    /// <summary>
    /// Builds the suppression index from the ignore and restore entries the project holds at the
    /// time of the call; snapshots and IsIgnored read this index, so tests call it again after each
    /// change.
    /// </summary>
    private static DiagnosticSuppressionIndex Index(RtlProject project) => DiagnosticSuppressionService.BuildIndex(project, Root, [], [], null);

    [Fact]
    public void RestoringOneDiagnosticUnderAProjectRuleKeepsTheOthersHidden()
    {
        List<HdlSyntaxError> diagnostics = ManyDiagnostics();
        RtlProject project = Project();
        DiagnosticSuppressionService.IgnoreProjectScope(project, "SV1800_11_8");
        HdlSyntaxError one = diagnostics.First(d => d.RuleId == "SV1800_11_8" && d.Line == 9);

        // Restoring one diagnostic under a project rule adds a restore exception instead of
        // removing the rule.
        Assert.True(DiagnosticSuppressionService.RestoreIndividual(project, one, Root));

        Assert.Single(project.DiagnosticRestoreExceptions);
        Assert.Equal([2, 4], diagnostics.Where(Index(project).IsIgnored).Select(d => d.Line).Order());
    }

    [Fact]
    public void JumpResolvesTheSpanAndClampsAPositionPastTheText()
    {
        var document = new ICSharpCode.AvalonEdit.Document.TextDocument("module top;\n  wire q;\nendmodule\n");

        var span = DiagnosticNavigationCalculator.ResolveSpan(document, 2, 8, null, null, 20);
        var past = DiagnosticNavigationCalculator.ResolveSpan(document, 9, 3, null, null, 2);

        Assert.Equal((19, 2, 8, 2, false, true), (span.Offset, span.Line, span.Column, span.Length, span.WasClamped, span.SpanWasTruncated));
        Assert.True(past.WasClamped);
        Assert.Equal(4, past.Line);
    }

    [Fact]
    public void TrackedDiagnosticFollowsItsTextAfterAnEditAbove()
    {
        var document = new ICSharpCode.AvalonEdit.Document.TextDocument("module top;\n  wire q;\n  assign q = 1;\nendmodule\n");
        var error = new HdlSyntaxError(TopFile, RtlLanguage.SystemVerilog, 3, 10, "Lint: constant", HdlDiagnosticSeverity.Warning);
        var untracked = new HdlSyntaxError(TopFile, RtlLanguage.SystemVerilog, 1, 1, "other", HdlDiagnosticSeverity.Error);
        // Tracking attaches to the document and follows its edits until Detach.
        var tracking = new DiagnosticTracking(document);
        // The baseline records the state of the document that the diagnostics were computed
        // against.
        tracking.Publish([error], DiagnosticBaseline.Current(document));
        // Publishing marks the layout dirty; ConsumeLayoutDirty returns the flag and clears it.
        Assert.True(tracking.ConsumeLayoutDirty());

        document.Insert(0, "// header\n// more\n");

        Assert.True(tracking.ConsumeLayoutDirty());
        // False, because the read just before cleared the flag.
        Assert.False(tracking.ConsumeLayoutDirty());
        Assert.True(tracking.TryGetCurrentLine(error, out int line, out bool valid));
        Assert.Equal((5, true), (line, valid));
        Assert.Equal([error], tracking.DiagnosticsOnLine(5));
        // Only published diagnostics are tracked.
        Assert.False(tracking.TryGetCurrentLine(untracked, out _, out _));
        // The filter keeps errors, but the only published diagnostic is a warning.
        Assert.Empty(tracking.CurrentMarkers(e => e.Severity == HdlDiagnosticSeverity.Error));
        tracking.Detach();
        // After Detach, no line reports any diagnostics.
        Assert.Empty(tracking.DiagnosticsOnLine(5));
    }

    /// <summary>
    /// Builds an active-project snapshot with TopFile as the active file; when no suppression index
    /// is given, every diagnostic lands in ActiveItems.
    /// </summary>
    private static ProblemsWorkspaceSnapshot Snapshot(IReadOnlyList<HdlSyntaxError> diagnostics, DiagnosticSuppressionIndex? suppression = null)
        => ProblemsWorkspaceSnapshot.Build(diagnostics, suppression, new ProblemsSessionInfo
        {
            Kind = DiagnosticSessionKind.ActiveProject,
            SessionId = 1,
            ProjectRoot = Root,
            ProjectName = "demo",
            ActiveFilePath = TopFile,
            CompletionSummary = "",
        });

    [Fact]
    public void ProjectionGroupsBySeverityOnAllTabAndSortsBySourcePosition()
    {
        ProblemsWorkspaceSnapshot snapshot = Snapshot(ManyDiagnostics());
        var state = new ProblemsPanelState();

        // A new state is the All tab with every group expanded.
        ProblemsProjectionResult all = ProblemsViewProjection.Project(snapshot, state);

        // On the All tab, rows are grouped by severity with the most severe first, and each group
        // row comes before its diagnostic rows.
        Assert.Equal(["Error", "Warning", "Info"], all.GroupKeys);
        var headers = all.Rows.OfType<ProblemsGroupRow>().Select(g => g.Header).ToList();
        Assert.Equal(["Errors (1)", "Warnings (4)", "Info (1)"], headers);
        // Takes the diagnostic rows after the Warning group row, up to the next group row.
        var warnings = all.Rows.SkipWhile(r => r.RowKey != "Warning").Skip(1).TakeWhile(r => r is ProblemsDiagnosticRow)
            .Cast<ProblemsDiagnosticRow>().Select(r => (r.Item.FileName, r.Item.Line)).ToList();
        // Canonical path first (sub.sv before top.sv), then line.
        Assert.Equal([("sub.sv", 4), ("sub.sv", 12), ("top.sv", 2), ("top.sv", 9)], warnings);
        // Error, warning and info rows show three different severity glyphs.
        var glyphs = all.Rows.OfType<ProblemsDiagnosticRow>().Select(r => r.SeverityGlyph).Distinct().ToList();
        Assert.Equal(3, glyphs.Count);

        // Collapsing a group hides its four diagnostic rows but keeps the group row.
        state.SetGroupExpanded("Warning", false);
        ProblemsProjectionResult collapsed = ProblemsViewProjection.Project(snapshot, state);
        Assert.Equal(all.Rows.Count - 4, collapsed.Rows.Count);

        state.ActiveTab = ProblemsTab.Warnings;
        // The query is trimmed and matched without regard to case, here against the file name.
        state.SearchQuery = "  TOP.SV ";
        ProblemsProjectionResult searched = ProblemsViewProjection.Project(snapshot, state);
        // A tab that shows a single severity has no group rows.
        Assert.Empty(searched.GroupKeys);
        Assert.Equal([2, 9], searched.Rows.Cast<ProblemsDiagnosticRow>().Select(r => r.Item.Line));
        // UnfilteredTabCount counts the tab's rows before the search is applied: all four
        // warnings.
        Assert.Equal(4, searched.UnfilteredTabCount);
    }

    [Fact]
    public void RuleSortPutsBlankRuleIdsLastAndRuleGroupsAreOrdinal()
    {
        ProblemsWorkspaceSnapshot snapshot = Snapshot(ManyDiagnostics());

        // Sorting by rule id puts the hierarchical warning last, since its item has no RuleId.
        var sorted = ProblemsViewProjection.Sort(snapshot.ActiveItems, ProblemsSortMode.RuleId);
        // Groups follow the sorted order, and items without a rule go into an Unmapped group.
        var groups = ProblemsViewProjection.BuildGroups(sorted, ProblemsGroupMode.RuleId);

        Assert.Equal(["SV1800_11_8", "SV1800_11_8", "SV1800_11_8", "SV1800_23_2", "V1364_4_1", null], sorted.Select(i => i.RuleId));
        Assert.Equal(["Rule SV1800_11_8 (3)", "Rule SV1800_23_2 (1)", "Rule V1364_4_1 (1)", "Unmapped (1)"], groups.Select(g => g.Header));
        // Module groups use the trimmed ModuleName, and the five diagnostics without one share a
        // catch-all group.
        var modules = ProblemsViewProjection.BuildGroups(sorted, ProblemsGroupMode.Module);
        Assert.Equal(["top (1)", "No design unit (5)"], modules.Select(g => g.Header));
    }

    [Fact]
    public void SuppressionImpactCountsSameRuleInFileAcrossSessionAndView()
    {
        ProblemsWorkspaceSnapshot snapshot = Snapshot(ManyDiagnostics());
        ProblemsDiagnosticItem target = snapshot.ActiveItems.First(i => i.RuleId == "SV1800_11_8" && i.FileName == "top.sv");
        IReadOnlyList<ProblemsDiagnosticItem> visible = snapshot.ActiveItems.Where(i => i.Line == 9).ToList();

        // File scope affects both top.sv items in the session, one of them visible, and as a rule
        // scope it also covers future matches.
        SuppressionImpact inFile = SuppressionImpactCalculator.Compute(target, SuppressionScopeKind.SameRuleInFile, false,
            snapshot, visible, SuppressionPersistenceTarget.ProjectFile);
        SuppressionImpact inProject = SuppressionImpactCalculator.Compute(target, SuppressionScopeKind.SameRuleInProject, false,
            snapshot, visible, SuppressionPersistenceTarget.ProjectFile);
        // A restore while nothing is ignored yet.
        SuppressionImpact restore = SuppressionImpactCalculator.Compute(target, SuppressionScopeKind.ThisDiagnostic, true,
            snapshot, visible, SuppressionPersistenceTarget.ProjectFile);

        Assert.Equal((2, 1, true), (inFile.SessionAffected, inFile.VisibleAffected, inFile.AffectsFutureMatches));
        // The confirmation names the file by its project-relative path; backslashes are replaced
        // because Path.Combine uses the platform separator.
        Assert.Contains("Suppress rule SV1800_11_8 for the file 'rtl/top.sv'.", inFile.BuildConfirmationText().Replace('\\', '/'));
        // Appears because one match in the session is not in the visible list.
        Assert.Contains("hidden by the current tab, search or filters", inFile.BuildConfirmationText());
        // Project scope counts all three SV1800_11_8 items, across both files.
        Assert.Equal(3, inProject.SessionAffected);
        Assert.False(restore.HasEffect); // nothing is ignored yet, so a restore changes nothing
    }

    [Fact]
    public void SuppressingARuleInAFileHidesItsRowsAndRestoreBringsThemBack()
    {
        List<HdlSyntaxError> diagnostics = ManyDiagnostics();
        RtlProject project = Project();

        // Records a file-scoped ignore on the project and returns true.
        Assert.True(DiagnosticSuppressionService.IgnoreFileScope(project, "SV1800_11_8", "rtl/top.sv"));
        ProblemsWorkspaceSnapshot suppressed = Snapshot(diagnostics, Index(project));

        // Only the two top.sv items move to IgnoredItems, and each carries a description of the
        // suppression that hides it.
        Assert.Equal([2, 9], suppressed.IgnoredItems.Select(i => i.Line).Order());
        Assert.All(suppressed.IgnoredItems, i => Assert.NotNull(i.SuppressionDescription));
        Assert.Contains(suppressed.ActiveItems, i => i.RuleId == "SV1800_11_8" && i.FileName == "sub.sv");
        ProblemsDiagnosticItem ignoredRow = suppressed.IgnoredItems[0];
        // Restoring the same file scope from an ignored row would bring back both items.
        SuppressionImpact restoreImpact = SuppressionImpactCalculator.Compute(ignoredRow, SuppressionScopeKind.SameRuleInFile, true,
            suppressed, suppressed.IgnoredItems, SuppressionPersistenceTarget.ProjectFile);
        Assert.Equal(2, restoreImpact.SessionAffected);
        var ignoredTab = ProblemsViewProjection.Project(suppressed, new ProblemsPanelState { ActiveTab = ProblemsTab.Ignored });
        // AllCount leaves out ignored items: 6 - 2 = 4.
        Assert.Equal(2, ignoredTab.IgnoredCount);
        Assert.Equal(4, ignoredTab.AllCount);
        // The row's state line says it is ignored; a row of the All tab has none.
        Assert.All(ignoredTab.Rows.OfType<ProblemsDiagnosticRow>(), r => Assert.Equal("(ignored)", r.StateLine));
        var allTab = ProblemsViewProjection.Project(suppressed, new ProblemsPanelState());
        Assert.All(allTab.Rows.OfType<ProblemsDiagnosticRow>(), r => Assert.Null(r.StateLine));

        // Removing the file-scoped entry and rebuilding the index makes all six items active
        // again.
        Assert.True(DiagnosticSuppressionService.RestoreFileScope(project, "SV1800_11_8", "rtl/top.sv"));
        ProblemsWorkspaceSnapshot restored = Snapshot(diagnostics, Index(project));

        Assert.Empty(restored.IgnoredItems);
        Assert.Equal(6, restored.ActiveItems.Count);
    }

    [Fact]
    public void ExportRequestChoosesTheSessionOrTheViewAndTheWriterPutsItOnDisk()
    {
        RtlProject project = Project();
        // Hides all three SV1800_11_8 warnings and leaves three active items.
        DiagnosticSuppressionService.IgnoreProjectScope(project, "SV1800_11_8");
        ProblemsWorkspaceSnapshot snapshot = Snapshot(ManyDiagnostics(), Index(project));
        // Fixed clock value that becomes the timestamp in the export file names.
        var now = new DateTimeOffset(2026, 12, 10, 18, 30, 5, TimeSpan.Zero);
        var view = ProblemsViewProjection.Project(snapshot, new ProblemsPanelState { ActiveTab = ProblemsTab.Errors });

        // A complete session without ignored items gives only the three active items and no
        // ignored identities.
        var session = ProblemsExportRequest.Resolve(snapshot, view.VisibleItems, ProblemsTab.Errors,
            DiagnosticExportSource.CompleteSession, DiagnosticExportFormat.Sarif, includeIgnored: false, ProblemsSortMode.SourcePosition, now);
        // With includeIgnored, all six items are exported and the context reports three ignored.
        var withIgnored = ProblemsExportRequest.Resolve(snapshot, view.VisibleItems, ProblemsTab.Errors,
            DiagnosticExportSource.CompleteSession, DiagnosticExportFormat.PlainText, includeIgnored: true, ProblemsSortMode.SourcePosition, now);
        // Visible results take the view's items, which on the Errors tab is the single error.
        var visible = ProblemsExportRequest.Resolve(snapshot, view.VisibleItems, ProblemsTab.Errors,
            DiagnosticExportSource.VisibleResults, DiagnosticExportFormat.Json, includeIgnored: false, ProblemsSortMode.SourcePosition, now);

        Assert.Equal(3, session.Items.Count);
        Assert.Empty(session.IgnoredIdentities);
        Assert.Equal((6, 3), (withIgnored.Items.Count, withIgnored.BuildContext().IgnoredCount));
        Assert.Equal(["SV1800_23_2"], visible.Items.Select(i => i.RuleId));
        Assert.Equal("VisibleResults", visible.BuildContext().ExportMode);
        // A file name is made of the project name, either session or visible plus the tab, the
        // timestamp and the format's extension.
        Assert.Equal("demo_diagnostics_session_20261210-183005.sarif", ExportFileNameBuilder.Build(session));
        Assert.Equal("demo_diagnostics_visible_errors_20261210-183005.json", ExportFileNameBuilder.Build(visible));

        // A real temporary folder, deleted in finally.
        string dir = Directory.CreateTempSubdirectory("problems-export").FullName;
        try
        {
            string path = Path.Combine(dir, ExportFileNameBuilder.Build(withIgnored));
            string text = HdlDiagnosticTextReportExporter.Export(withIgnored.Diagnostics, Root, withIgnored.BuildContext(), withIgnored.IgnoredIdentities);
            Assert.True(DiagnosticExportFileWriter.Write(path, text).Succeeded);
            Assert.Equal(text, File.ReadAllText(path));
            // Each of the three ignored diagnostics ends the first line of its block with the
            // marker.
            Assert.Equal(3, File.ReadAllText(path).Split('\n').Count(l => l.EndsWith("(ignored)")));
            // The writer leaves no other file in the folder.
            Assert.Single(Directory.GetFiles(dir));
            // A path whose folder does not exist gives a failed result with a user message rather
            // than an exception.
            var missingFolder = DiagnosticExportFileWriter.Write(Path.Combine(dir, "no", "such", "x.json"), "{}");
            Assert.False(missingFolder.Succeeded);
            Assert.NotNull(missingFolder.UserMessage);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
