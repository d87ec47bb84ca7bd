/*
 * Checks the editor's text services against AvalonEdit `TextDocument` instances and plain strings:
 * search and replace, line-comment toggling, bookmark saving, relocation and tracking, code
 * headers and file templates, the status bar model, indentation and newline detection, FSM export
 * sizing, and comment-tag scanning. Each test builds its own input inline and asserts exact text,
 * offsets or counts. Several tests also assert that one `Undo` restores the original text, which
 * pins down that an operation's edits form a single undo step.
 */
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.Editor;
using TalnoLor.Files;
using TalnoLor.HdlEngine.Lexer;

namespace TalnoLor.Tests;

public class EditorTests
{
    [Fact]
    public void ReplaceAllWholeWordLeavesLongerNamesAndUndoesInOneStep()
    {
        // Only two occurrences qualify under whole-word, case-sensitive matching: "wire data;" and
        // "= data &". In "data_out" the match is joined to an underscore, and "DATA" differs in
        // case.
        const string text = "wire data;\nassign data_out = data & DATA;\n";
        var document = new TextDocument(text);

        int count = SearchReplaceEngine.ReplaceAll(document, "data", "din", wholeWord: true, matchCase: true);

        Assert.Equal(2, count);
        Assert.Equal("wire din;\nassign data_out = din & DATA;\n", document.Text);
        // One `Undo` call restoring the full original text shows that `ReplaceAll` groups both
        // replacements into one undo step.
        document.UndoStack.Undo();
        Assert.Equal(text, document.Text);
    }

    [Fact]
    public void FindMatchesIgnoresCaseUnlessAskedAndSkipsJoinedWords()
    {
        const string text = "clk Clk clk_en $clk";
        // With the defaults, matching ignores case and accepts joined words. That gives offsets 0
        // ("clk"), 4 ("Clk"), 8 (inside "clk_en") and 16 (after the "$" at 15).
        Assert.Equal([0, 4, 8, 16], SearchMatcher.FindMatches(text, "clk"));
        // Whole-word matching drops "clk_en", where the underscore joins, and "$clk", where the
        // dollar sign joins. Case sensitivity drops "Clk", which leaves offset 0 alone.
        Assert.Equal([0], SearchMatcher.FindMatches(text, "clk", wholeWord: true, caseSensitive: true));
    }

    [Fact]
    public void ToggleCommentOnTwoLinesAndBack()
    {
        const string text = "module m;\n  wire a;\n    wire b;\nendmodule\n";
        var document = new TextDocument(text);

        LineCommentEngine.Toggle(document, 2, 3, "//");
        Assert.Equal("module m;\n  // wire a;\n  //   wire b;\nendmodule\n", document.Text);

        // When every selected line already carries the marker, toggling removes the marker and its
        // following space, giving back the exact original text.
        LineCommentEngine.Toggle(document, 2, 3, "//");
        Assert.Equal(text, document.Text);
    }

    [Fact]
    public void ToggleCommentOnPartlyCommentedLinesCommentsThemAll()
    {
        var document = new TextDocument("// a;\nb;\n");
        // Neither line starts with "--", so the toggle comments both. The line that already has a
        // "//" comment simply gets "-- " in front of it.
        LineCommentEngine.Toggle(document, 1, 2, "--");
        Assert.Equal("-- // a;\n-- b;\n", document.Text);
    }

    [Fact]
    public void BookmarksSavedThenFoundAgainAfterLinesAreInserted()
    {
        const string saved = "module m;\n  wire a;\n  assign a = 1;\nendmodule\n";
        var lines = LineMarkerPersistenceService.SplitLines(saved);
        // The marker list holds a duplicate 3 and a 9 past the end of the four-line file. After
        // relocation only one line resolves and nothing is reported unresolved, so neither extra
        // entry survives as a separate marker.
        PersistedFileMarkers? record = LineMarkerPersistenceService.BuildRecord("c:/p/m.v", "m.v", [3, 3, 9], lines, null);
        Assert.NotNull(record);
        var records = new List<PersistedFileMarkers>();
        LineMarkerPersistenceService.Upsert(records, record!);

        string edited = "// header\n\n" + saved;
        // The lookup path differs from the stored "c:/p/m.v" only in case, yet the record is still
        // found.
        PersistedFileMarkers found = LineMarkerPersistenceService.Find(records, "C:/P/M.V")!;
        var result = LineMarkerRelocationCalculator.Relocate(found, LineMarkerPersistenceService.SplitLines(edited));

        Assert.Equal([5], result.ResolvedLines);
        Assert.Empty(result.Unresolved);
        Assert.Equal(5, LineMarkerNavigationCalculator.NextLine(result.ResolvedLines, 9));
        Assert.Equal(5, LineMarkerNavigationCalculator.PreviousLine(result.ResolvedLines, 2));
    }

    [Fact]
    public void BookmarkFollowsInsertedLinesAndUndo()
    {
        var document = new TextDocument("a\nb\nc\n");
        var markers = new EditorLineMarkerCollection();
        // Attaching links the collection to the document, so `CurrentLine` follows edits made to
        // it.
        markers.AttachToDocument(document);
        Assert.True(markers.Toggle(2));

        document.Insert(0, "x\ny\n");
        Assert.Equal(4, markers.Markers.Single().CurrentLine);
        document.UndoStack.Undo();
        Assert.Equal(2, markers.Markers.Single().CurrentLine);

        document.Insert(0, "new\n");
        markers.DetachFromDocument();
        Assert.Equal(3, markers.Markers.Single().Line);
        markers.AttachToDocument(new TextDocument("only"));
        Assert.Equal(1, markers.Markers.Single().Line);
        Assert.False(markers.Toggle(1));
        Assert.Empty(markers.Markers);
    }

    [Fact]
    public void CodeHeaderIsRecognisedAsOneAndNamesUnsetSettings()
    {
        // The third setting is passed empty. The built header then points the reader to "Settings
        // > Code Header" instead of leaving that value blank.
        string header = CodeHeaderBuilder.Build("top.sv", "Acme", "", "Jo", 2026, "\r\n", "//");

        Assert.StartsWith("// ====", header);
        Assert.Contains("// File        : top.sv\r\n", header);
        Assert.Contains("Copyright (c) 2026 Acme", header);
        Assert.Contains("Settings > Code Header", header);
        // Once every "\r\n" is removed, no bare "\n" remains, so every line break in the header
        // uses the requested newline.
        Assert.DoesNotContain("\n", header.Replace("\r\n", ""));
        // A header preceded by a blank line still counts as starting with the border, while an
        // ordinary leading comment does not.
        Assert.True(CodeHeaderBuilder.StartsWithHeaderBorder("\n" + header + "module top;"));
        Assert.False(CodeHeaderBuilder.StartsWithHeaderBorder("// plain comment\nmodule top;"));
    }

    [Fact]
    public void NewFileTemplateReplacesTheTextUnderHeaderAndUndoesAsOneStep()
    {
        var document = new TextDocument("scratch");
        var header = new CodeHeaderInputs("Acme", "Core", "Jo", 2026);

        // The VHDL template puts its "--" marker on the header lines. The returned `NameOffset`
        // and `NameLength` locate the entity name within the inserted text.
        HdlFileTemplateText applied = HdlFileTemplateInserter.Apply(document, HdlFileTemplates.Vhdl, "\r\n", header);

        Assert.Equal(applied.Text, document.Text);
        Assert.True(CodeHeaderBuilder.StartsWithHeaderBorder(document.Text));
        Assert.StartsWith("-- ====", document.Text);
        Assert.Contains("-- File        : new_entity.vhd", document.Text);
        Assert.Equal("new_entity", document.Text.Substring(applied.NameOffset, applied.NameLength));
        Assert.Contains("\r\nentity new_entity is\r\n", document.Text);
        // A single `Undo` restores "scratch". Replacing the old text and adding the header
        // together form one undo step.
        document.UndoStack.Undo();
        Assert.Equal("scratch", document.Text);
    }

    [Fact]
    public void StatusBarShowsTheDetectedLineEndingsAndIndentation()
    {
        const string text = "module m;\r\n    if (a)\r\n        b = 1;\r\n    c = 2;\r\nendmodule\r\n";
        // The sample uses only CRLF line breaks and indents in steps of four spaces, so both
        // detectors return definite answers for the status model.
        var inputs = new EditorStatusInputs(true, false, EditorLanguage.Verilog, SourceTextEncoding.Default, true,
            NewlineStyleDetector.Detect(text), IndentationDetector.Detect(text, 500), true, 4,
            null, null, false, EditorDiagnosticScope.ActiveFile, 1, 0, false, true, false, false, 3, 3);

        EditorStatusInfo status = EditorStatusModel.Build(in inputs);

        Assert.Equal("CRLF", status.LineEndings);
        Assert.Equal("Spaces: 4", status.Indentation);
        Assert.StartsWith("This document is indented with 4 spaces.", status.IndentationTooltip);
        // The counts 1 and 0 passed in the inputs produce singular "error" and plural "warnings".
        Assert.Equal("File: 1 error, 0 warnings", status.Diagnostics);
        Assert.Equal("Analysis: current", status.AnalysisState);
    }

    [Fact]
    public void StatusBarClaimsNoCleanResultForAFileNeverChecked()
    {
        const string text = "module m;\nendmodule\n";
        var inputs = new EditorStatusInputs(true, false, EditorLanguage.Verilog, SourceTextEncoding.Default, true,
            NewlineStyleDetector.Detect(text), IndentationDetector.Detect(text, 500), true, 4,
            null, null, false, EditorDiagnosticScope.ActiveFile, 0, 0, false, false, false, false, 1, 0);

        EditorStatusInfo status = EditorStatusModel.Build(in inputs);

        // For a file that was never analyzed, the diagnostics text stays empty rather than showing
        // zero counts, so no clean result is claimed.
        Assert.Equal("Not analyzed", status.AnalysisState);
        Assert.Equal("", status.Diagnostics);
    }

    [Fact]
    public void IndentationAndLineEndingDetectionEdgeCases()
    {
        // One line is tab-indented and another is space-indented, which makes the result `Mixed`.
        // With a second argument of 1, a file whose only indented line is its second gives
        // `Unknown`.
        Assert.Equal(IndentationKind.Mixed, IndentationDetector.Detect("a\n\tb\n  c\n", 500).Kind);
        Assert.Equal(IndentationInfo.Unknown, IndentationDetector.Detect("a\n  b\n", 1));
        // One CRLF plus one bare LF is `Mixed`, and text with no line break is `None`.
        Assert.Equal(NewlineStyle.Mixed, NewlineStyleDetector.Detect("a\r\nb\n"));
        Assert.Equal(NewlineStyle.None, NewlineStyleDetector.Detect("a"));
    }

    [Fact]
    public void FsmPictureSizeIsDoubledAndBoundedByThePixelCeiling()
    {
        // Both dimensions are doubled: 240.5 × 2 = 481 and 60 × 2 = 120. Doubling 5000 × 5000
        // exceeds the pixel ceiling, and a zero width is rejected.
        Assert.True(FsmPngExportLimits.TryGetPixelSize(240.5, 60, out int width, out int height));
        Assert.Equal((481, 120), (width, height));
        Assert.False(FsmPngExportLimits.TryGetPixelSize(5000, 5000, out _, out _));
        Assert.False(FsmPngExportLimits.TryGetPixelSize(0, 60, out _, out _));
        Assert.Equal("ctrl_FSM_state.png", FsmExportFileName.For("ctrl", "state", FsmExportFormat.Png));
        // Empty module and state names fall back to "module" and "fsm" in the file name.
        Assert.Equal("module_FSM_fsm.svg", FsmExportFileName.For("", "", FsmExportFormat.Svg));
    }

    [Fact]
    public void TodoScanFindsTagsInCommentsOnlyAndFilters()
    {
        const string source =
            "module m; // TODO: add reset\n" +
            "  wire TODO_count; /* FIXME widen\n   later TODO check */\n" +
            "  // TODOS are not tags\n" +
            "endmodule\n";
        var tokens = HdlLexer.Lex(source, false).Tokens;

        List<HdlCommentTag> tags = HdlCommentTagScanner.Scan(tokens);

        // Only whole-word tags inside comment tokens are collected, in source order.
        Assert.Equal(["TODO", "FIXME", "TODO"], tags.Select(t => t.Tag));
        // `Text` is what follows the tag and its colon. `StartOffset` points at the tag itself,
        // and `Line` is the source line where the tag sits, even inside a multi-line comment.
        Assert.Equal(("add reset", 1), (tags[0].Text, tags[0].Line));
        Assert.Equal(source.IndexOf("TODO:", StringComparison.Ordinal), tags[0].StartOffset);
        Assert.Equal(("widen", 2), (tags[1].Text, tags[1].Line));
        Assert.Equal(("check", 3), (tags[2].Text, tags[2].Line));
        Assert.Equal(source.IndexOf("TODO check", StringComparison.Ordinal), tags[2].StartOffset);
        Assert.Single(HdlCommentTagScanner.Filter(tags, "FIXME"));
        // The "All" filter keeps every tag, and the count label uses the plural.
        Assert.Equal(3, HdlCommentTagScanner.Filter(tags, "All").Count);
        Assert.Equal("2 comments", HdlCommentTagScanner.CountLabel(2));
    }
}
