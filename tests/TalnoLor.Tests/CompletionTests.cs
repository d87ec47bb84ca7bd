/*
 * Exercises code completion the way the editor requests it. A helper turns a caret marker into a
 * full completion context, built from fresh lexing, parsing and symbol analysis. The tests then
 * check which identifiers, ports and snippets come back and where they replace text. Further tests
 * cover whether a finished result may still be published, and how the instantiation resolver
 * classifies a caret inside or outside a module instance.
 */
using ICSharpCode.AvalonEdit.Document;
using TalnoLor.CodeActions;
using TalnoLor.Completion;
using TalnoLor.Editor;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Tests;

public class CompletionTests
{
    /// <summary>
    /// Two modules: sub owns the data_in and data_out ports, and top owns data_mid, data_cnt and
    /// data_fn. Top's last assign ends in the incomplete identifier data_, which the tests
    /// complete.
    /// </summary>
    private const string Source = """
        module sub(input clk, input [7:0] data_in, output [7:0] data_out);
          assign data_out = data_in;
        endmodule

        module top(input clk, input [7:0] din, output [7:0] dout);
          wire [7:0] data_mid;
          reg  [3:0] data_cnt;
          function [7:0] data_fn(input [7:0] v); data_fn = v; endfunction
          sub u0 (.clk(clk), .data_in(din), .data_out(data_mid));
          assign dout = data_
        endmodule
        """;

    /// <summary>A completion request at <paramref name="marker"/>'s end in <paramref name="text"/>, as the editor builds it.</summary>
    private static Task<CompletionResult> CompleteAt(string text, string marker, long generation = 1)
    {
        // The caret sits just past the marker. If IndexOf returned -1, the caret would silently
        // land at marker.Length - 1, so each marker must occur in the text.
        int caret = text.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
        // The text is lexed twice: once for the caret probe and the instantiation resolver, and
        // once for the parser.
        var tokens = HdlLexer.Lex(text, false).Tokens;
        ParseResult parse = HdlParser.Parse(HdlLexer.Lex(text, false));
        SymbolTableResult symbols = HdlSymbolTableBuilder.Build(parse, null, default);
        HdlTypeResolver.ResolveAll(symbols);
        var document = new TextDocument(text);
        // The editor's TextDocument converts the caret offset into the line and column that the
        // context also carries.
        TextLocation location = document.GetLocation(caret);
        // The probe supplies the typed prefix, the span it replaces, and whether the caret lies
        // inside a comment or a string.
        CaretProbeResult probe = CompletionCaretProbe.Probe(tokens, 5, 5, caret);
        var context = new CompletionContext
        {
            DocumentId = Guid.Empty,
            FilePath = "top.v",
            DocumentRevision = 5,
            Language = EditorLanguage.Verilog,
            CaretOffset = caret,
            CaretLine = location.Line,
            CaretColumn = location.Column,
            Prefix = probe.Prefix,
            ReplacementStartOffset = probe.ReplacementStartOffset,
            ReplacementLength = probe.ReplacementLength,
            IsInComment = probe.IsInComment,
            IsInString = probe.IsInString,
            TokensAreCurrent = probe.TokensAreCurrent,
            AnalysisIsStale = false,
            Analysis = new CodeActionContext
            {
                DocumentId = Guid.Empty,
                FilePath = "top.v",
                DocumentRevision = 5,
                Language = RtlLanguage.Verilog,
                Parse = parse,
                Scopes = symbols,
                References = HdlReferenceGraphBuilder.Build(parse, symbols),
            },
            Instantiation = InstantiationContextResolver.Resolve(tokens, caret),
        };
        return CompletionService.GetCompletionsAsync(context, generation, CancellationToken.None);
    }

    [Fact]
    public async Task PartialIdentifierInsideAModuleListsItsSignalsNotAnotherModules()
    {
        CompletionResult result = await CompleteAt(Source, "assign dout = data_");

        var names = result.Items.Select(i => i.Label).ToList();
        // Only top's names that start with data_ are offered. Sub's data_in shares the prefix but
        // is not listed.
        Assert.Contains("data_mid", names);
        Assert.Contains("data_cnt", names);
        Assert.Contains("data_fn", names);
        Assert.DoesNotContain("data_in", names);
        Assert.Equal(CompletionItemKind.Signal, result.Items.Single(i => i.Label == "data_mid").Kind);
        // The replacement span starts where data_ begins and covers its five characters, so
        // accepting an item overwrites the typed prefix.
        Assert.Equal(Source.IndexOf("data_\n", StringComparison.Ordinal), result.ReplacementStartOffset);
        Assert.Equal("data_".Length, result.ReplacementLength);
    }

    [Fact]
    public async Task InstantiationPortListOffersTheUnconnectedPortsOfTheModule()
    {
        // Cutting the instance line after .clk(clk), leaves the caret in an open port list where
        // clk is already connected.
        string text = Source.Replace("sub u0 (.clk(clk), .data_in(din), .data_out(data_mid));", "sub u1 (.clk(clk), .");

        CompletionResult result = await CompleteAt(text, "sub u1 (.clk(clk), .");

        // Only the two sub ports not yet connected are offered, data_in then data_out.
        Assert.Equal(["data_in", "data_out"], result.Items.Where(i => i.ProviderId == "hdl.instantiation").Select(i => i.Label));
        Assert.All(result.Items.Where(i => i.ProviderId == "hdl.instantiation"), i => Assert.Equal(CompletionItemKind.Port, i.Kind));
    }

    [Fact]
    public async Task KeywordPrefixOffersTheSnippetAboveTheKeyword()
    {
        string text = Source.Replace("  assign dout = data_\n", "  alwa\n");

        CompletionResult result = await CompleteAt(text, "  alwa");

        CompletionItem snippet = result.Items.First(i => i.Kind == CompletionItemKind.Snippet);
        Assert.Equal("always", snippet.Label);
        Assert.Equal(HdlSnippetCatalog.TemplateFor("always"), snippet.SnippetTemplate);
        // This Verilog request gets the always snippet but no always_ff item.
        Assert.DoesNotContain(result.Items, i => i.Label == "always_ff");
        // Snippets must sort ahead of the first plain keyword item.
        Assert.True(result.Items.ToList().IndexOf(snippet) < result.Items.ToList().FindIndex(i => i.Kind == CompletionItemKind.Keyword));
    }

    [Fact]
    public async Task AResultForAnOlderRequestOrRevisionIsNotShown()
    {
        CompletionResult result = await CompleteAt(Source, "assign dout = data_", generation: 3);

        // The result came from generation 3 at revision 5, so matching both publishes it. A newer
        // generation 4 supersedes it, and revision 6 means the text changed. The cancelled flag
        // rejects it even when everything else matches.
        Assert.Equal(CompletionPublicationVerdict.Publish, CompletionPublicationModel.Resolve(result, 3, Guid.Empty, 5, false, true, true));
        Assert.Equal(CompletionPublicationVerdict.RejectSuperseded, CompletionPublicationModel.Resolve(result, 4, Guid.Empty, 5, false, true, true));
        Assert.Equal(CompletionPublicationVerdict.RejectDocumentChanged, CompletionPublicationModel.Resolve(result, 3, Guid.Empty, 6, false, true, true));
        Assert.Equal(CompletionPublicationVerdict.RejectCancelled, CompletionPublicationModel.Resolve(result, 3, Guid.Empty, 5, true, true, true));
    }

    private static InstantiationCaretContext? At(string text, string marker)
    {
        // Resolve takes only the tokens and the caret, so the instantiation context is judged
        // without any parse or symbols.
        int caret = text.IndexOf(marker, StringComparison.Ordinal) + marker.Length;
        return InstantiationContextResolver.Resolve(HdlLexer.Lex(text, false).Tokens, caret);
    }

    [Fact]
    public void CaretInAnInstantiationIsPlacedInItsPortOrParameterList()
    {
        const string text = "module top; fifo #(.DEPTH(4), .W) u0 (.clk(clk), .din(d), .do); endmodule";

        InstantiationCaretContext? member = At(text, ".din(d), .");
        Assert.NotNull(member);
        // After .din(d), . the caret awaits a member of fifo instance u0, with the dot already
        // typed. The used names are clk and din; the trailing do is not among them.
        Assert.Equal((InstantiationCaretKind.NamedPortOrPositionalValue, "fifo", "u0", true),
            (member!.Kind, member.ModuleType, member.InstanceName, member.DotAlreadyTyped));
        Assert.Equal(["clk", "din"], member.UsedNames.Order());

        InstantiationCaretContext? value = At(text, ".din(");
        // Inside .din( the caret is on the value connected to din.
        Assert.Equal((InstantiationCaretKind.ConnectionValue, "din"), (value!.Kind, value.MemberName));

        // Inside #(...) the same dotted shape belongs to a parameter list, so .W is a
        // parameter-name position of fifo.
        InstantiationCaretContext? parameter = At(text, ".DEPTH(4), .W");
        Assert.Equal((InstantiationCaretKind.ParameterName, "fifo"), (parameter!.Kind, parameter.ModuleType));
        Assert.True(parameter.IsMemberNamePosition);
    }

    [Fact]
    public void CaretOutsideAnInstantiationHasNoContext()
    {
        const string text = "module top(input a, output y); assign y = f(a, ";
        // A module's own port list, a function call's arguments and code after a closed instance
        // all yield null.
        Assert.Null(At(text, "module top("));
        Assert.Null(At(text, "f(a, "));
        Assert.Null(At("module m; sub u0 (.a(x)); assign y = ", "assign y = "));
    }
}
