/*
 * Drives the code-action pipeline end to end on small Verilog modules. The analysis stages produce
 * diagnostics, and the service offers an action for one diagnostic id. The preview builder renders
 * that action, and the edit applier writes it into a document. Check and Fix hold this shared
 * pipeline, and each test then inspects the action kind, the resulting text or the preview
 * regions. The last tests build edits by hand to pin down how shared offsets and outdated text are
 * handled.
 */
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.CodeActions;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Tests;

public class CodeActionTests
{
    /// <summary>The file check's stages over <paramref name="text"/>: its context and every diagnostic as the Problems panel lists it.</summary>
    private static (CodeActionContext Context, List<HdlSyntaxError> Diagnostics) Check(string text)
    {
        // Each stage feeds the next. ResolveAll's result is not kept, so it works on the symbol
        // table itself, and it runs before the reference graph and the semantic analysis read that
        // table.
        ParseResult parse = HdlParser.Parse(HdlLexer.Lex(text, false));
        SymbolTableResult symbols = HdlSymbolTableBuilder.Build(parse, null, default);
        HdlTypeResolver.ResolveAll(symbols);
        ReferenceGraphResult references = HdlReferenceGraphBuilder.Build(parse, symbols);
        // Semantic findings are rewrapped as warnings for m.v that carry their analyzer id,
        // because the code-action service looks providers up by InternalId.
        var diagnostics = HdlSemanticAnalyzer.Analyze(parse, symbols, references).Diagnostics
            .Select(d => new HdlSyntaxError("m.v", RtlLanguage.Verilog, d.Line, d.Column, d.Message, HdlDiagnosticSeverity.Warning)
            {
                InternalId = d.Id,
            })
            .ToList();
        // Incomplete-case findings come from a separate analyzer already in diagnostic form, so
        // they are appended unchanged.
        diagnostics.AddRange(HdlIncompleteCaseAnalyzer.Analyze(parse, symbols, "m.v", RtlLanguage.Verilog));
        var context = new CodeActionContext
        {
            DocumentId = Guid.NewGuid(),
            FilePath = "m.v",
            DocumentRevision = 1,
            Language = RtlLanguage.Verilog,
            Parse = parse,
            Scopes = symbols,
            References = references,
        };
        return (context, diagnostics);
    }

    /// <summary>Offers the fix for the diagnostic with <paramref name="id"/>, previews it and applies it to a document.</summary>
    private static (CodeAction Action, CodeActionPreview Preview, TextDocument Document) Fix(string text, string id)
    {
        var (context, diagnostics) = Check(text);
        // First throws if the check did not report the id, so a test fails here as soon as the
        // analysis stops flagging its input.
        HdlSyntaxError diagnostic = diagnostics.First(d => d.InternalId == id);
        Assert.True(CodeActionService.HasProvider(id));

        CodeActionResult result = CodeActionService.GetActions(context, diagnostic, text);

        CodeAction action = Assert.Single(result.Actions);
        CodeActionPreview preview = CodeActionPreviewBuilder.Build(action, text)!;
        var document = new TextDocument(text);
        Assert.True(SourceEditApplier.ApplyTo(document, action.Edits).Succeeded);
        // The preview's text must equal what the applier actually produced, so the preview can
        // never show a different result.
        Assert.Equal(preview.ResultingText, document.Text);
        // A single undo restores the original text, so all of an action's edits form one undo
        // step. The redo then leaves the document with the edits applied for the caller.
        document.UndoStack.Undo();
        Assert.Equal(text, document.Text);
        document.UndoStack.Redo();
        return (action, preview, document);
    }

    [Fact]
    public void DeclareMissingSignalInsertsAWireOfTheDriversWidthAfterTheLastDeclaration()
    {
        const string text = "module m(input [3:0] a, output [3:0] y);\n  wire [3:0] t;\n  assign t = a;\n  assign z = t;\n  assign y = z;\nendmodule\n";

        // The wire for z takes t's [3:0] width because t drives it. It goes right after t's
        // declaration, which is the last declaration in the module.
        var (action, preview, document) = Fix(text, "HDLW0001");

        Assert.Equal(CodeActionKind.DeclareMissingSignal, action.Kind);
        Assert.Equal("module m(input [3:0] a, output [3:0] y);\n  wire [3:0] t;\n  wire [3:0] z;\n  assign t = a;\n  assign z = t;\n  assign y = z;\nendmodule\n",
            document.Text);
        CodeActionPreviewRegion region = Assert.Single(preview.Regions);
        Assert.Equal(1, region.FirstLine);
        Assert.DoesNotContain("wire [3:0] z;", region.BeforeText);
        Assert.Contains("wire [3:0] z;", region.AfterText);
        Assert.Equal("Declare 'z' as wire [3:0] z", action.Title);
    }

    [Fact]
    public void RemoveUnusedDeclarationTakesItsWholeLine()
    {
        const string text = "module m(input a, output y);\n  wire unused_w;\n  assign y = a;\nendmodule\n";

        // Removing the unused wire also deletes its indentation and newline, so no blank line is
        // left.
        var (action, _, document) = Fix(text, "HDLW0003");

        Assert.Equal(CodeActionKind.RemoveUnusedDeclaration, action.Kind);
        Assert.Equal("module m(input a, output y);\n  assign y = a;\nendmodule\n", document.Text);
    }

    [Fact]
    public void AddCaseDefaultPutsAnEmptyArmBeforeEndcase()
    {
        const string text = "module m(input [1:0] sel, output reg [3:0] y);\n  always @(*) begin\n    case (sel)\n      2'b00: y = 4'd1;\n      2'b01: y = 4'd2;\n    endcase\n  end\nendmodule\n";

        // The case covers only two of the four values of the 2-bit sel and has no default. The
        // action therefore adds an empty default arm, at the arms' indentation, just before
        // endcase.
        var (action, _, document) = Fix(text, "HDLR0005");

        Assert.Equal(CodeActionKind.AddCaseDefault, action.Kind);
        Assert.Contains("      2'b01: y = 4'd2;\n      default: ;\n    endcase\n", document.Text);
    }

    [Fact]
    public void EachPreviewRegionShowsItsOwnLinesAfterEarlierRegionsInsertLines()
    {
        const string text = "module m(input a, output y);\n  wire t;\n  assign t = a;\n  assign y = t;\nendmodule\n";
        int wire = text.IndexOf("  wire t;", StringComparison.Ordinal), assign = text.IndexOf("  assign y = t;", StringComparison.Ordinal);
        // Edits use offsets into the original text. Each one replaces a single line, checked
        // against its expected old text, with that line plus one new line.
        var action = new CodeAction("a", CodeActionKind.DeclareMissingSignal, "t", "e",
            new CodeActionTarget(Guid.NewGuid(), "m.v", 1, "", 1, 1, null),
            [new SourceEdit("m.v", wire, 9, "  wire t;", "  wire t;\n  wire u;"),
             new SourceEdit("m.v", assign, 15, "  assign y = t;", "  assign y = t;\n  assign u = a;")]);

        CodeActionPreview preview = CodeActionPreviewBuilder.Build(action, text)!;

        // Each region shows its edited lines with one line of context on each side. The second
        // region's lines are taken from their own place, not shifted down by the line the first
        // edit adds.
        Assert.Equal("module m(input a, output y);\n  wire t;\n  wire u;\n  assign t = a;", preview.Regions[0].AfterText);
        Assert.Equal("  assign t = a;\n  assign y = t;\n  assign u = a;\nendmodule", preview.Regions[1].AfterText);
    }

    [Fact]
    public void AnInsertListedBeforeAReplacementAtTheSameOffsetKeepsBoth()
    {
        const string text = "module m(input a, output y);\n  assign y = a;\nendmodule\n";
        int at = text.IndexOf("a;", StringComparison.Ordinal);
        // An empty insert of ~ and a one-character replacement of a both start at the same offset.
        // Because the insert is listed first, the result keeps the ~ ahead of the replacement b.
        var edits = new[] { new SourceEdit("m.v", at, 0, "", "~"), new SourceEdit("m.v", at, 1, "a", "b") };
        var document = new TextDocument(text);

        // The string form and the document form of the applier must agree on the outcome.
        Assert.Equal("module m(input a, output y);\n  assign y = ~b;\nendmodule\n", SourceEditApplier.Apply(text, edits));
        Assert.True(SourceEditApplier.ApplyTo(document, edits).Succeeded);
        Assert.Equal("module m(input a, output y);\n  assign y = ~b;\nendmodule\n", document.Text);
    }

    [Fact]
    public void AFixPlannedForOtherTextIsNotApplied()
    {
        const string text = "module m(input a, output y);\n  wire unused_w;\n  assign y = a;\nendmodule\n";
        var (context, diagnostics) = Check(text);
        CodeAction action = CodeActionService.GetActions(context, diagnostics.First(d => d.InternalId == "HDLW0003"), text).Actions[0];
        // The edit's recorded old text no longer matches the document at its offset, so applying
        // the edit fails.
        var document = new TextDocument(text.Replace("unused_w", "unused_x"));

        Assert.Equal(SourceEditFailure.ExpectedTextMismatch, SourceEditApplier.ApplyTo(document, action.Edits).Failure);
        // HDLW0007 has no registered provider, so the service returns a refusal instead of
        // actions.
        Assert.Equal(CodeActionRefusal.NoProvider,
            CodeActionService.GetActions(context, new HdlSyntaxError("m.v", RtlLanguage.Verilog, 1, 1, "x", HdlDiagnosticSeverity.Warning) { InternalId = "HDLW0007" }, text).Refusal);
    }
}
