using TalnoLor.Editor;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;

namespace TalnoLor.Tests;

public sealed class FrontEndTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory. `Dispose`
    /// removes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fe-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Creates any intermediate folders so relative paths such as "inc/widths.vh" can be written.
    /// Returns the full path.
    /// </summary>
    private string Write(string relative, string text)
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void DefineIfdefAndIncludeAreExpandedWithTheIncludeFoundInAGivenDirectory()
    {
        Write("inc/widths.vh", "`define WIDTH 8\n");
        string top = Path.Combine(_dir, "rtl", "top.v");
        string source =
            "`include \"widths.vh\"\n" +
            "`define FAST\n" +
            "`ifdef FAST\n" +
            "wire [`WIDTH-1:0] a;\n" +
            "`else\n" +
            "wire slow;\n" +
            "`endif\n";

        // The header sits in "inc", not next to "rtl/top.v", so it can be found only through the
        // listed include directory. `WIDTH` expands to 8, and because `FAST` is defined the `else`
        // branch is dropped.
        HdlPreprocessResult result = HdlPreprocessor.Process(source, false, top, _dir, [Path.Combine(_dir, "inc")]);

        Assert.Empty(result.Diagnostics);
        Assert.Contains("wire [8-1:0] a;", result.PreprocessedText);
        Assert.DoesNotContain("slow", result.PreprocessedText);
        HdlIncludeRecord include = Assert.Single(result.Includes);
        Assert.Equal(Path.Combine(_dir, "inc", "widths.vh"), include.ResolvedFilePath);
        Assert.True(result.Macros.Contains("WIDTH"));
        // The line that used the macro maps back to line 4 of the including file.
        int expandedLine = result.PreprocessedText.Split('\n').ToList().FindIndex(l => l.Contains("wire [8-1:0]")) + 1;
        // Lines from the included file shift the expanded text, and the source map resolves the
        // expanded line back to its original line.
        Assert.Equal(4, result.SourceMap.Resolve(expandedLine).OriginalLine);
    }

    [Fact]
    public void MissingIncludeIsReportedAndUndefinedMacroUseIsAnError()
    {
        string top = Path.Combine(_dir, "top.v");

        HdlPreprocessResult result = HdlPreprocessor.Process("`include \"nowhere.vh\"\nassign x = `NOPE;\n", false, top, _dir);

        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0009" && d.Line == 1);
        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0007" && d.Line == 2);
        Assert.Single(result.UnresolvedIncludes);
    }

    [Fact]
    public void FunctionLikeMacroTakesArgumentsAndDefaults()
    {
        // The second call omits `b`, so its default of 1 is used. Spaces are stripped before
        // comparing, so the check does not depend on how the expansion is spaced.
        HdlPreprocessResult result = HdlPreprocessor.Process(
            "`define ADD(a, b = 1) ((a) + (b))\nassign y = `ADD(x, 2);\nassign z = `ADD(x);\n", false, "m.v");

        Assert.Empty(result.Diagnostics);
        string text = result.PreprocessedText.Replace(" ", "");
        Assert.Contains("assigny=((x)+(2));", text);
        Assert.Contains("assignz=((x)+(1));", text);
    }

    [Fact]
    public void GoToIncludedFileResolvesThroughTheIncludeDirectories()
    {
        string header = Write("hdr/defs.svh", "// defs\n");
        string top = Write("src/top.sv", "`include \"defs.svh\"\n");

        // Navigation works on one line of text, with leading spaces allowed. It returns the
        // resolved path and passes the quoted name out. A line without an include gives `null`.
        string? resolved = HdlPreprocessor.ResolveIncludeForNavigation("  `include \"defs.svh\"", top, _dir,
            [Path.Combine(_dir, "hdr")], null, out string? requested);

        Assert.Equal("defs.svh", requested);
        Assert.Equal(header, resolved);
        Assert.Null(HdlPreprocessor.ResolveIncludeForNavigation("wire a;", top, _dir, null, null, out _));
    }

    [Fact]
    public void TimescaleIsCheckedAndNormalized()
    {
        // Spaces around the units and the slash are normalized away. A precision coarser than the
        // unit (1ns against 1ps) raises `HDLX0006`.
        HdlPreprocessResult ok = HdlPreprocessor.Process("`timescale 1 ns / 10 ps\n", false, "t.v");
        HdlPreprocessResult coarse = HdlPreprocessor.Process("`timescale 1ps/1ns\n", false, "t.v");

        Assert.Equal("1ns/10ps", ok.ActiveTimescale);
        Assert.Contains(coarse.Diagnostics, d => d.Id == "HDLX0006");
    }

    [Fact]
    public void FoldingRegionsOfAModuleNestInSourceOrder()
    {
        const string source =
            "module top (input clk);\n" +        // 1
            "  /* two-line\n" +                   // 2
            "     comment */\n" +                 // 3
            "  always @(posedge clk) begin\n" +   // 4
            "    case (x)\n" +                    // 5
            "      1: y <= 0;\n" +                // 6
            "    endcase\n" +                     // 7
            "  end\n" +                           // 8
            "  begin end\n" +                     // 9: one line, no fold
            "  function automatic logic [3:0] f(input a);\n" + // 10
            "    f = a;\n" +                      // 11
            "  endfunction\n" +                   // 12
            "endmodule\n";                        // 13

        IReadOnlyList<HdlFoldRegion> regions = HdlFoldingScanner.Scan(HdlLexer.Lex(source, isSystemVerilog: true).Tokens);

        Assert.Equal(
            [(HdlFoldKind.Module, 1, 13), (HdlFoldKind.BlockComment, 2, 3), (HdlFoldKind.Begin, 4, 8),
             (HdlFoldKind.Case, 5, 7), (HdlFoldKind.Function, 10, 12)],
            regions.Select(r => (r.Kind, r.StartLine, r.EndLine)));
        Assert.Equal("module top ...", regions[0].Label);
        Assert.Equal("f", regions[4].Name);
        Assert.Equal(2, regions[3].Depth);
    }

    [Fact]
    public void StrayCloserIsIgnoredAndAnUnclosedOpenerIsDiscarded()
    {
        const string source = "module m;\n  end\n  begin\n    x = 1;\nendmodule\n";

        IReadOnlyList<HdlFoldRegion> regions = HdlFoldingScanner.Scan(HdlLexer.Lex(source).Tokens);

        HdlFoldRegion module = Assert.Single(regions);
        Assert.Equal((HdlFoldKind.Module, 1, 5), (module.Kind, module.StartLine, module.EndLine));
    }

    [Fact]
    public void LexerGivesKindsPositionsAndOffsets()
    {
        // Filtering out trivia leaves the significant tokens, whose `Line` and `Column` start at
        // 1. Comments remain in the full token list.
        LexResult lex = HdlLexer.Lex("wire [7:0] a = 8'hFF; // c\n$display(\"x\");", isSystemVerilog: false);

        Token[] significant = lex.Tokens.Where(t => !t.IsTrivia).ToArray();
        Assert.Empty(lex.Diagnostics);
        Assert.Equal((TokenKind.Keyword, "wire", 1, 1), (significant[0].Kind, significant[0].Text, significant[0].Line, significant[0].Column));
        Assert.Equal(TokenKind.BasedIntegerLiteral, significant.Single(t => t.Text == "8'hFF").Kind);
        Token display = significant.Single(t => t.Kind == TokenKind.SystemTask);
        Assert.Equal(("$display", 2, 1), (display.Text, display.Line, display.Column));
        Assert.Equal(display.Text.Length, display.Length);
        Assert.Contains(lex.Tokens, t => t.Kind == TokenKind.LineComment);
    }

    [Fact]
    public void LexerReportsMalformedInputAndGoesOn()
    {
        LexResult lex = HdlLexer.Lex("wire a;\n  # ok\n\"open\nwire b; /* never closed", isSystemVerilog: false);

        Assert.Contains(lex.Diagnostics, d => d.Id == LexerDiagnosticId.UnterminatedString && d.Line == 3);
        Assert.Contains(lex.Diagnostics, d => d.Id == LexerDiagnosticId.UnterminatedBlockComment && d.Line == 4);
        Assert.Contains(lex.Tokens, t => t.Kind == TokenKind.Identifier && t.Text == "b" && t.Line == 4);
    }

    [Fact]
    public void KeywordsDependOnTheLanguage()
    {
        // The text has no leading whitespace, so `Tokens[0]` is `logic` itself.
        Token logicInVerilog = HdlLexer.Lex("logic x;", isSystemVerilog: false).Tokens[0];
        Token logicInSv = HdlLexer.Lex("logic x;", isSystemVerilog: true).Tokens[0];

        Assert.Equal(TokenKind.Identifier, logicInVerilog.Kind);
        Assert.Equal(TokenKind.Keyword, logicInSv.Kind);
    }

    [Fact]
    public void SystemVerilogCastInAVerilogFileIsReported()
    {
        // Trivia and the end-of-file token are removed, leaving the parser only the expression's
        // own tokens.
        List<Token> tokens = HdlLexer.Lex("int'(a + 1)", isSystemVerilog: false).Tokens.Where(t => !t.IsTrivia && t.Kind != TokenKind.EndOfFile).ToList();

        HdlExpressionParseResult result = HdlExpressionParser.Parse(tokens, HdlLanguageMode.Verilog,
            HdlExpressionParseContext.Normal, new HdlExpressionParseAnchor(1, 1));

        // In Verilog mode the cast is still built as a cast. A single diagnostic at 1:1 marks it
        // as a SystemVerilog construct.
        var cast = Assert.IsType<CastExpressionSyntax>(result.Expression);
        Assert.Equal("int", cast.TypeName);
        Assert.IsType<BinaryExpressionSyntax>(cast.Operand);
        ParseDiagnostic diagnostic = Assert.Single(result.Diagnostics);
        Assert.Equal((ParseDiagnosticId.SystemVerilogConstructInVerilog, 1, 1), (diagnostic.Id, diagnostic.Line, diagnostic.Column));
    }

    [Fact]
    public void StreamingConcatenationKeepsDirectionAndSliceSize()
    {
        // "<<" streams right to left, so `IsLeftToRight` is false. "byte" is kept as the
        // slice-size text, and the braces hold two items.
        List<Token> tokens = HdlLexer.Lex("{<< byte {a, b}}", isSystemVerilog: true).Tokens.Where(t => !t.IsTrivia && t.Kind != TokenKind.EndOfFile).ToList();

        HdlExpressionParseResult result = HdlExpressionParser.Parse(tokens, HdlLanguageMode.SystemVerilog,
            HdlExpressionParseContext.Normal, new HdlExpressionParseAnchor(1, 1));

        var stream = Assert.IsType<StreamingConcatenationExpressionSyntax>(result.Expression);
        Assert.Empty(result.Diagnostics);
        Assert.False(stream.IsLeftToRight);
        Assert.Equal("byte", stream.SliceSizeTypeText);
        Assert.Equal(2, stream.Items.Items.Count);
    }

    [Fact]
    public void SourceLoaderDecodesByByteOrderMarkAndReportsBadBytesAndSize()
    {
        string utf16 = Path.Combine(_dir, "u16.v");
        // The bytes FF FE are the UTF-16 LE byte order mark, followed by "w" and "i". The second
        // file has the UTF-8 lead byte C3 followed by "b", which is not a continuation byte.
        File.WriteAllBytes(utf16, [0xFF, 0xFE, (byte)'w', 0, (byte)'i', 0]);
        string bad = Path.Combine(_dir, "bad.v");
        File.WriteAllBytes(bad, [(byte)'a', 0xC3, (byte)'b']);

        HdlSourceLoadOutcome u16 = HdlSourceTextLoader.TryLoad(utf16);
        HdlSourceLoadOutcome invalid = HdlSourceTextLoader.TryLoad(bad);
        HdlSourceLoadOutcome big = HdlSourceTextLoader.TryLoad(bad, maxBytes: 2);
        HdlSourceLoadOutcome missing = HdlSourceTextLoader.TryLoad(Path.Combine(_dir, "none.v"));

        // The invalid sequence still loads, with U+FFFD in its place and the error flag set. A
        // 2-byte limit against the 3-byte file gives `TooLarge` with the observed size, and a
        // missing file gives `Unavailable`.
        Assert.Equal(("wi", "UTF-16 LE", false), (u16.Result.Text, u16.Result.EncodingName, u16.Result.HadDecodingErrors));
        Assert.True(invalid.IsLoaded);
        Assert.True(invalid.Result.HadDecodingErrors);
        Assert.Equal("a\uFFFDb", invalid.Result.Text);
        Assert.Equal((HdlSourceLoadStatus.TooLarge, 3L), (big.Status, big.ObservedBytes));
        Assert.Equal(HdlSourceLoadStatus.Unavailable, missing.Status);
    }

    [Fact]
    public void ModuleParsesIntoTheExpectedAstNodes()
    {
        const string source =
            "`define W 8\n" +
            "module top #(parameter N = 4) (\n" +
            "  input wire clk,\n" +
            "  input wire [`W-1:0] d,\n" +
            "  output reg [1:0] q\n" +
            ");\n" +
            "  always @(posedge clk) begin\n" +
            "    case (d[1:0])\n" +
            "      2'd0: q <= 2'b01;\n" +
            "      default: q <= 2'b00;\n" +
            "    endcase\n" +
            "  end\n" +
            "  genvar i;\n" +
            "  generate\n" +
            "    for (i = 0; i < N; i = i + 1) begin : g\n" +
            "      leaf #(.W(`W)) u_leaf (.clk(clk), .x(d[i]));\n" +
            "    end\n" +
            "  endgenerate\n" +
            "endmodule\n";
        string path = Path.Combine(_dir, "top.v");

        HdlPreprocessResult pre = HdlPreprocessor.Process(source, false, path);
        LexResult lex = HdlLexer.Lex(pre.PreprocessedText);
        ParseResult parse = HdlParser.Parse(lex);
        HdlAstResult ast = HdlAstBuilder.Build(parse, lex, pre.SourceMap, path, HdlLanguageMode.Verilog);

        Assert.Empty(parse.Diagnostics);
        HdlModuleNode top = Assert.Single(HdlAstQuery.FindModules(ast));
        Assert.Equal(("top", 2, 19), (top.Name, top.Span.StartLine, top.Span.EndLine));
        Assert.Equal("module_declaration", top.GrammarProductionName);
        Assert.Equal(["clk", "d", "q"], top.Children.OfType<HdlPortNode>().Select(p => p.Name));
        HdlPortNode d = top.Children.OfType<HdlPortNode>().Single(p => p.Name == "d");
        Assert.Equal(("input", 4), (d.Direction, d.Span.StartLine));
        // The msb of `W-1 becomes a binary node, which shows the macro was expanded before
        // parsing.
        Assert.IsType<HdlBinaryExpressionNode>(d.RangeExpression!.Msb);
        Assert.Equal("N", Assert.Single(top.Children.OfType<HdlParameterNode>()).Name);
        HdlAlwaysBlockNode always = Assert.Single(top.Children.OfType<HdlAlwaysBlockNode>());
        HdlCaseStatementNode caseNode = Assert.Single(HdlAstQuery.Descendants(always).OfType<HdlCaseStatementNode>());
        Assert.Equal((2, true, 8), (caseNode.CaseItemCount, caseNode.HasDefault, caseNode.Span.StartLine));
        HdlGenerateForNode loop = Assert.Single(HdlAstQuery.Descendants(top).OfType<HdlGenerateForNode>());
        Assert.Equal(("i", "g"), (loop.GenVar, loop.BlockLabel));
        HdlModuleInstantiationNode leaf = Assert.Single(loop.Instantiations);
        // The parameter override's raw text is "8" because `W was already replaced by the
        // preprocessor.
        Assert.Equal(("leaf", "W", "8"), (leaf.ModuleType, leaf.ParameterOverrideNames[0], leaf.ParameterOverrideRawTexts[0]));
        HdlModuleInstanceNode instance = Assert.IsType<HdlModuleInstanceNode>(Assert.Single(leaf.Children.OfType<HdlModuleInstanceNode>()));
        Assert.Equal("u_leaf", instance.InstanceName);
        Assert.Equal([("clk", "clk"), ("x", "d[i]")],
            instance.Children.OfType<HdlPortConnectionNode>().Select(c => (c.FormalName, c.ActualText)));
        Assert.IsType<HdlBitSelectExpressionNode>(instance.Children.OfType<HdlPortConnectionNode>().Last().Expression);
    }

    [Fact]
    public void TranslateOffRegionIsBlankedAndCasePragmasAreRecorded()
    {
        const string source =
            "wire a;\n" +
            "// synopsys translate_off\n" +
            "initial $display(\"sim only\");\n" +
            "// synopsys translate_on\n" +
            "case (s) // synopsys full_case parallel_case\n" +
            "// translate_on\n";

        HdlPreprocessResult result = HdlPreprocessor.Process(source, false, "p.v");

        Assert.DoesNotContain("sim only", result.PreprocessedText);
        Assert.Equal(("p.v", 2, 4), (result.TranslateOffRegions[0].FilePath, result.TranslateOffRegions[0].StartLine, result.TranslateOffRegions[0].EndLine));
        HdlCasePragmaRecord pragma = Assert.Single(result.CasePragmas);
        Assert.Equal((5, true, true), (pragma.Line, pragma.FullCase, pragma.ParallelCase));
        HdlPreprocessorDiagnostic unmatched = Assert.Single(result.Diagnostics);
        Assert.Equal(("HDLX0016", 6), (unmatched.Id, unmatched.Line));
    }

    [Fact]
    public void UndefIfndefAndUnbalancedConditionalsFollowTheirRules()
    {
        const string source =
            "`define A\n" +
            "`undef A\n" +
            "`ifndef A\n" +
            "wire kept;\n" +
            "`endif\n" +
            "`endif\n" +
            "`ifdef B\n";

        HdlPreprocessResult result = HdlPreprocessor.Process(source, false, "c.v");

        Assert.Contains("wire kept;", result.PreprocessedText);
        Assert.False(result.Macros.Contains("A"));
        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0004" && d.Line == 6);
        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0004" && d.Line == 7);
    }

    [Fact]
    public void IncludeCycleIsReportedOnceAndExpansionStops()
    {
        string a = Write("a.vh", "`include \"b.vh\"\nwire from_a;\n");
        Write("b.vh", "`include \"a.vh\"\nwire from_b;\n");

        // `a.vh` includes `b.vh`, which includes `a.vh` again. The cycle is reported, and "from_b"
        // appears only once because expansion stops instead of repeating.
        HdlPreprocessResult result = HdlPreprocessor.Process(File.ReadAllText(a), false, a, _dir);

        Assert.Contains(result.Diagnostics, d => d.Id == "HDLX0010");
        Assert.Single(result.PreprocessedText.Split('\n'), l => l.Contains("from_b"));
    }

    [Fact]
    public void TrailingCommentOnTheLastContinuationLineStaysOutOfTheMacroBody()
    {
        // In the C# literal, "\\\n" is a backslash followed by a newline, so the macro continues
        // onto the next line. The body becomes "a + b", without the trailing comment.
        HdlPreprocessResult result = HdlPreprocessor.Process(
            "`define SUM a + \\\n  b // the sum\nassign y = `SUM;\n", false, "m.v");

        Assert.Contains("assigny=a+b;", result.PreprocessedText.Replace(" ", ""));
    }

    [Fact]
    public void ForwardClassDeclarationInAClassBodyOpensNoFold()
    {
        const string source = "class a;\n  typedef class b;\n  int x;\nendclass\n";

        IReadOnlyList<HdlFoldRegion> regions = HdlFoldingScanner.Scan(HdlLexer.Lex(source, isSystemVerilog: true).Tokens);

        HdlFoldRegion cls = Assert.Single(regions);
        Assert.Equal((HdlFoldKind.Class, "a", 1, 4), (cls.Kind, cls.Name, cls.StartLine, cls.EndLine));
    }
}
