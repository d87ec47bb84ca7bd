using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Symbols;

// The rule registry is process-wide and some tests reset it: no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalnoLor.Tests;

public class AnalysisTests
{
    private static HdlFsm ThreeStateFsm() => new()
    {
        Name = "state",
        ModuleName = "ctrl",
        StateVariableName = "state",
        NextStateVariableName = "next_state",
        States =
        [
            new HdlFsmState("RUN", 20, 13, 3, 20, true, "2'd1"),
            new HdlFsmState("IDLE", 18, 13, 3, 14, true, "2'd0"),
            new HdlFsmState("DONE", 22, 13, 3, 25, true, "2'd2"),
        ],
        Transitions =
        [
            new HdlFsmTransition("IDLE", "RUN", "start", 18, 30),
            new HdlFsmTransition("RUN", "DONE", "last", 20, 30),
            new HdlFsmTransition("DONE", "IDLE", null, 22, 20),
            new HdlFsmTransition("RUN", "RUN", "!last", 20, 40),
        ],
        ResetStateName = "IDLE",
    };

    [Fact]
    public void FsmLayoutPlacesStatesFromResetDownTheSpine()
    {
        HdlFsm fsm = ThreeStateFsm();
        var sizes = fsm.States.Select(_ => new FsmNodeSize(60, 26)).ToList();

        FsmDiagramLayoutResult layout = FsmDiagramLayout.Compute(fsm, sizes);

        Assert.Equal(["IDLE", "RUN", "DONE"], layout.Nodes.Select(n => n.StateName));
        Assert.True(layout.Nodes[0].IsReset);
        Assert.True(layout.Nodes[0].Y < layout.Nodes[1].Y && layout.Nodes[1].Y < layout.Nodes[2].Y);
        Assert.Equal(4, layout.Edges.Count);
        Assert.True(layout.Edges.Single(e => e.FromState == "RUN" && e.ToState == "RUN").IsSelfLoop);
        FsmEdgeLayout back = layout.Edges.Single(e => e.FromState == "DONE");
        Assert.True(back.ApexX < layout.Nodes[2].X, "a backward edge runs left of the spine");
        Assert.NotNull(layout.ResetMarker);
        Assert.True(layout.CanvasWidth > 60 && layout.CanvasHeight > 3 * 26);
    }

    [Fact]
    public void FsmLayoutRejectsMissingSizes()
    {
        Assert.Throws<ArgumentException>(() =>
            FsmDiagramLayout.Compute(ThreeStateFsm(), [new FsmNodeSize(60, 26)]));
    }
    /// <summary>The active-file check (F7) of one Verilog text.</summary>
    private static HdlEngine.HdlCheckResult Check(string source, string path = "t.v")
    {
        var result = HdlEngine.HdlAnalysisService.Check(path, source, RtlLanguage.Verilog);
        Assert.DoesNotContain(result.Diagnostics, d => d.SourceStage is HdlDiagnosticSourceStage.Parser or HdlDiagnosticSourceStage.InternalFailure);
        return result;
    }

    [Fact]
    public void UndeclaredSignalIsReportedAtItsUse()
    {
        var r = Check("""
            module m(input clk, output reg q);
              always @(posedge clk) q <= d_in;
            endmodule
            """);

        var d = Assert.Single(r.Diagnostics);
        Assert.Equal(("HDLW0001", HdlDiagnosticSeverity.Warning, 2), (d.InternalId, d.Severity, d.Line));
        Assert.Contains("'d_in'", d.Message);
    }

    [Fact]
    public void WidthMismatchIsReportedAsTruncation()
    {
        var r = Check("""
            module m(input [7:0] a, output [3:0] y);
              assign y = a;
            endmodule
            """);

        var d = Assert.Single(r.Diagnostics);
        Assert.Equal(("HDLW0007", HdlDiagnosticSeverity.Warning, 2), (d.InternalId, d.Severity, d.Line));
        Assert.Contains("8-bit value to 4 bits", d.Message);

        // An unsized literal's 32 bits are headroom, not a truncation.
        Assert.Empty(Check("""
            module m(input clk, output reg [3:0] c);
              always @(posedge clk) c <= c + 1;
            endmodule
            """).Diagnostics);
    }

    [Fact]
    public void PortWidthOfAnOverriddenParameterGivesNoWidthWarning()
    {
        const string source = """
            module counter #(parameter WIDTH = 8) (input clk, output reg [WIDTH-1:0] count);
              always @(posedge clk) count <= count + 1'b1;
            endmodule
            module top(input clk, output [3:0] cnt4);
              counter #(.WIDTH(4)) u (.clk(clk), .count(cnt4));
            endmodule
            """;

        Assert.DoesNotContain(Check(source).Diagnostics, d => d.InternalId == "HDLW0048");
        Assert.Contains(Check(source.Replace("#(.WIDTH(4)) ", "")).Diagnostics, d => d.InternalId == "HDLW0048");
        Assert.Contains(Check(source.Replace("parameter WIDTH = 8", "parameter WIDTH = 8, DEPTH = 2").Replace(".WIDTH(4)", ".DEPTH(4)")).Diagnostics,
            d => d.InternalId == "HDLW0048");
    }

    [Fact]
    public void IncompleteCaseNamesTheMissingValuesAndItsRule()
    {
        var r = Check("""
            module m(input [1:0] sel, output reg [3:0] y);
              always @(*) begin
                case (sel)
                  2'b00: y = 4'd1;
                  2'b01: y = 4'd2;
                endcase
              end
            endmodule
            """);

        var d = Assert.Single(r.Diagnostics, x => x.InternalId == "HDLR0005");
        Assert.Equal(("V1364_0059", HdlDiagnosticSeverity.Warning, 3), (d.RuleId, d.Severity, d.Line));
        Assert.Contains("Values 2 through 3 are not handled", d.Message);
        Assert.Contains(r.Diagnostics, x => x.InternalId == "HDLR0001" && x.Line == 3);
    }

    [Fact]
    public void CasezWildcardLabelsCoverTheSelector()
    {
        var r = Check("""
            module m(input [1:0] sel, output reg y);
              always @(*) begin
                casez (sel)
                  2'b1?: y = 1'b1;
                  2'b0?: y = 1'b0;
                endcase
              end
            endmodule
            """);

        Assert.DoesNotContain(r.Diagnostics, d => d.InternalId == "HDLR0005");
    }

    [Fact]
    public void SignalDrivenFromTwoAlwaysBlocksIsReportedWithItsFirstDriver()
    {
        var r = Check("""
            module m(input clk, input a, input b, output reg q);
              always @(posedge clk) q <= a;
              always @(posedge clk) q <= b;
            endmodule
            """);

        var d = Assert.Single(r.Diagnostics);
        Assert.Equal(("HDLR0002", HdlDiagnosticSeverity.Warning, 3), (d.InternalId, d.Severity, d.Line));
        Assert.Equal(2, Assert.Single(d.RelatedLocations).Line);
    }

    [Fact]
    public void CleanFileGivesNoDiagnostics()
    {
        var r = Check("""
            module counter #(parameter W = 4) (input clk, input rst, output reg [W-1:0] count);
              always @(posedge clk) begin
                if (rst) count <= {W{1'b0}};
                else count <= count + 1'b1;
              end
            endmodule
            """);

        Assert.Empty(r.Diagnostics);
        Assert.Empty(r.SecondaryDiagnostics);
    }

    [Fact]
    public void ConstantsFoldThroughParametersSystemAndUserFunctions()
    {
        var r = Check("""
            module m #(parameter DEPTH = 16) (input [ADDR-1:0] addr, output [HALF-1:0] h);
              function integer half(input integer n);
                half = n / 2;
              endfunction
              localparam ADDR = $clog2(DEPTH);
              localparam HALF = half(DEPTH) + 8'shFF;
              assign h = addr;
            endmodule
            """);

        var scope = r.Scopes!.ModuleScopes["m"];
        Assert.Equal(4, scope.Resolve("ADDR")!.TypeInfo!.ConstantValue.Value);
        Assert.Equal(4, scope.Resolve("addr")!.TypeInfo!.PackedWidth.BitWidth);
        // 8'shFF is -1 (signed), so HALF is 16/2 - 1.
        Assert.Equal(7, scope.Resolve("HALF")!.TypeInfo!.ConstantValue.Value);
        Assert.Equal(7, scope.Resolve("h")!.TypeInfo!.PackedWidth.BitWidth);
    }

    [Fact]
    public void TwoProcessFsmIsDetectedAndLaidOut()
    {
        var r = Check("""
            module ctrl(input clk, input rst, input go, input done, output busy);
              localparam IDLE = 2'd0, RUN = 2'd1, STOP = 2'd2;
              reg [1:0] state, next_state;
              always @(posedge clk) begin
                if (rst) state <= IDLE;
                else state <= next_state;
              end
              always @(*) begin
                next_state = state;
                case (state)
                  IDLE: if (go) next_state = RUN;
                  RUN: if (done) next_state = STOP;
                  STOP: next_state = IDLE;
                  default: next_state = IDLE;
                endcase
              end
              assign busy = state == RUN;
            endmodule
            """);

        var fsm = Assert.Single(HdlFsmDetector.Detect(r.Parse!, r.Scopes!));
        Assert.Equal(("state", "next_state", "IDLE", 2), (fsm.StateVariableName, fsm.NextStateVariableName, fsm.ResetStateName, fsm.StateWidth));
        Assert.Equal(["IDLE", "RUN", "STOP"], fsm.States.Select(s => s.Name));
        Assert.Contains(fsm.Transitions, t => t.FromState == "IDLE" && t.ToState == "RUN" && t.ConditionText == "go");
        Assert.Contains(fsm.Transitions, t => t.FromState == "STOP" && t.ToState == "IDLE");

        var layout = FsmDiagramLayout.Compute(fsm, fsm.States.Select(_ => new FsmNodeSize(50, 24)).ToList());
        Assert.Equal("IDLE", layout.Nodes[0].StateName);
        Assert.Equal(fsm.Transitions.Count, layout.Edges.Count);
    }

    [Fact]
    public void RuleRegistryLoadsTheShippedCatalogsClassifiesAndEnrichesDiagnostics()
    {
        const string brokenRules = """
            { "rulesetId": "v", "language": "verilog", "rules": [
              { "id": "V1364_0999", "title": "Style", "severity": "info", "checkType": "lint-style" },
              { "id": "V1364_0998", "title": "Off", "severity": "warning", "enabled": false },
              { "title": "No id", "severity": "error" } ] }
            """;
        try
        {
            HdlRuleRegistry.ResetForTests();
            HdlRuleRegistry.Initialize();

            Assert.Empty(HdlRuleRegistry.LoadErrors);
            Assert.Empty(HdlRuleRegistry.LoadWarnings);
            Assert.Empty(HdlRuleRegistry.InvalidRuleDefinitions);
            Assert.Empty(HdlRuleRegistry.DuplicateRuleIds);
            Assert.Equal(["verilog", "systemverilog"], HdlRuleRegistry.AllRuleSets.Select(s => s.SafeLanguage));
            Assert.All(HdlRuleRegistry.AllRuleSets, s => Assert.NotEmpty(s.SafeRules));
            // Every rule with fixtures is in the catalogs, with the fixtures' severity.
            foreach (var f in HdlEngine.Coverage.HdlRuleFixtureCatalog.Entries)
            {
                var fixtureRule = HdlRuleRegistry.GetRuleById(f.RuleId, f.Language == RtlLanguage.SystemVerilog ? "systemverilog" : "verilog");
                Assert.Equal(f.ExpectedSeverity.ToString().ToLowerInvariant(), fixtureRule?.SafeSeverity);
            }
            var (_, coverageJson) = HdlEngine.Coverage.HdlCoverageReportWriter.BuildRuleImplementationCoverage();
            using (var coverage = System.Text.Json.JsonDocument.Parse(coverageJson))
                Assert.Equal(HdlRuleRegistry.TotalRuleCount, coverage.RootElement.GetProperty("totals").GetProperty("totalRuleCount").GetInt32());

            var rule = HdlRuleRegistry.GetRuleById("V1364_0059", "verilog")!;
            Assert.Equal(HdlRuleImplementationStatus.Implemented, rule.ImplementationStatus);
            var r = Check("""
                module m(input sel, output reg y);
                  always @(*) case (sel) 1'b0: y = 1'b1; endcase
                endmodule
                """);
            var d = Assert.Single(r.Diagnostics, d => d.InternalId == "HDLR0005");
            Assert.Equal(("V1364_0059", rule.SafeTitle, "Verilog-1364-2005"), (d.RuleId, d.RuleTitle, d.RuleStandard));
            Assert.NotEmpty(rule.SafeTitle);

            HdlRuleRegistry.ResetForTests();
            HdlRuleRegistry.InitializeForTests(brokenRules, """{ "rulesetId": "sv", "language": "systemverilog", "rules": [] }""");
            Assert.Equal(HdlRuleExecutionStatus.Disabled, HdlRuleRegistry.GetRuleById("V1364_0998", "verilog")!.ExecutionStatus);
            Assert.Equal(HdlRuleImplementationStatus.MetadataOnly, HdlRuleRegistry.GetRuleById("V1364_0999", "verilog")!.ImplementationStatus);
            Assert.Single(HdlRuleRegistry.InvalidRuleDefinitions);
            Assert.Equal(2, HdlRuleRegistry.TotalRuleCount);
        }
        finally
        {
            HdlRuleRegistry.ResetForTests();
        }
    }
    [Fact]
    public void OutlineOfAModuleIsGroupedSearchedAndFollowsTheCaret()
    {
        const string src = """
            module top #(parameter W = 4) (input clk, output [W-1:0] cnt);
              reg [W-1:0] count_q;
              always @(posedge clk) begin
                count_q <= count_q + 1'b1;
              end
              assign cnt = count_q;
            endmodule
            """;
        var check = Check(src, "top.v");
        var index = HdlEngine.SymbolInfo.HdlSymbolInfoExtractor.Build(check, "top.v", "p", 1, 1);

        var model = HdlEngine.FileStructure.HdlOutlineBuilder.Build(check.Structure, index, null, "top.v", 1);
        var settings = new HdlFileStructureSettings { ShowDesignUnits = true, ShowPorts = true, ShowSignalsAndVariables = true, ShowProceduralBlocks = true };
        var view = HdlEngine.FileStructure.HdlOutlineViewProjection.Project(
            model, settings, HdlEngine.FileStructure.HdlOutlineSearchResult.Inactive, new HashSet<string>());

        var headers = view.Rows.Where(r => r.RowKind == HdlEngine.FileStructure.HdlOutlineRowKind.CategoryHeader)
            .Select(r => r.Category).ToList();
        Assert.Equal(HdlEngine.FileStructure.HdlStructureCategory.DesignUnits, headers[0]);
        Assert.Contains(view.VisibleItems, i => i.Name == "cnt" && i.Category == HdlEngine.FileStructure.HdlStructureCategory.Ports && i.WidthBits == 4);

        var search = HdlEngine.FileStructure.HdlOutlineSearch.Match(model, "COUNT");
        Assert.Equal(["count_q"], search.Matches.Select(m => m.Name));
        var filtered = HdlEngine.FileStructure.HdlOutlineViewProjection.Project(model, settings, search, new HashSet<string>());
        Assert.Equal(["count_q"], filtered.VisibleItems.Select(i => i.Name));

        settings.CategoryOrder = HdlEngine.FileStructure.HdlOutlineCategoryOrder.Move(
            settings.CategoryOrder, HdlEngine.FileStructure.HdlStructureCategory.Ports, -10);
        var reordered = HdlEngine.FileStructure.HdlOutlineViewProjection.Project(
            model, settings, HdlEngine.FileStructure.HdlOutlineSearchResult.Inactive, new HashSet<string> { "DesignUnits" });
        Assert.Equal(HdlEngine.FileStructure.HdlStructureCategory.Ports, reordered.Rows[0].Category);
        Assert.Contains(reordered.CollapsedIdentities, id => id.EndsWith("Module:top", StringComparison.Ordinal));

        var atIncrement = HdlEngine.FileStructure.HdlOutlineCaretResolver.Resolve(model, 4, 5, view.VisibleIdentities);
        Assert.Equal(HdlEngine.FileStructure.HdlStructureItemKind.AlwaysBlock, atIncrement!.Kind);
        var trail = HdlEngine.FileStructure.ScopeTrailBuilder.Build(model, 4, "top.v");
        Assert.StartsWith("top.v \u203A top \u203A always", trail.Text);
    }

    [Fact]
    public void VhdlEntityWithSyntaxErrorsIsReported()
    {
        var errors = VhdlSyntaxChecker.Check("e.vhd", """
            entity e is
              port (a : in std_logic;
            end entity;
            architecture rtl of e is
            begin
              process (a)
              begin
              end process;
            """);

        Assert.Contains(errors, e => e.InternalId == "VHDL0013" && e.Line == 2 && e.Severity == HdlDiagnosticSeverity.Error);
        Assert.Contains(errors, e => e.InternalId == "VHDL0008" && e.Line == 4);
        Assert.All(errors, e => Assert.Equal(RtlLanguage.Vhdl, e.Language));
        Assert.Empty(VhdlSyntaxChecker.Check("ok.vhd", """
            entity e is
              port (a : in std_logic);
            end entity;
            architecture rtl of e is
            begin
            end architecture;
            """));
    }
    [Fact]
    public void BeginEndAndBracketsMatchAcrossNestingAndComments()
    {
        const string src = "module m;\n  always begin // end\n    if (a[1]) begin x = (b); end\n  end\nendmodule\n";
        var tokens = HdlLexer.Lex(src, false).Tokens;
        int outerBegin = src.IndexOf("begin", StringComparison.Ordinal);
        int outerEnd = src.LastIndexOf("  end", StringComparison.Ordinal) + 2;

        var m = Editor.HdlDelimiterMatcher.FindAt(tokens, outerBegin)!;
        Assert.Equal((outerBegin, 5, outerEnd, 3), (m.FirstOffset, m.FirstLength, m.SecondOffset, m.SecondLength));

        int paren = src.IndexOf("(b)", StringComparison.Ordinal);
        m = Editor.HdlDelimiterMatcher.FindAt(tokens, paren + 3)!; // caret just after ')'
        Assert.Equal((paren, paren + 2), (m.FirstOffset, m.SecondOffset));

        int module = src.IndexOf("endmodule", StringComparison.Ordinal);
        Assert.Equal(0, Editor.HdlDelimiterMatcher.FindAt(tokens, module)!.FirstOffset);
        Assert.Null(Editor.HdlDelimiterMatcher.FindAt(tokens, src.IndexOf("x =", StringComparison.Ordinal)));
    }

    [Fact]
    public void DelimiterWithoutPartnerIsUnmatched()
    {
        const string src = "module m;\n  initial begin\n    wait fork;\n    x = (a;\nendmodule\n";
        var tokens = HdlLexer.Lex(src, true).Tokens;

        var begin = Editor.HdlDelimiterMatcher.FindAt(tokens, src.IndexOf("begin", StringComparison.Ordinal))!;
        Assert.False(begin.IsMatched);
        Assert.False(Editor.HdlDelimiterMatcher.FindAt(tokens, src.IndexOf("(a", StringComparison.Ordinal))!.IsMatched);
        Assert.Null(Editor.HdlDelimiterMatcher.FindAt(tokens, src.IndexOf("fork", StringComparison.Ordinal) + 1));
        Assert.True(Editor.HdlDelimiterMatcher.FindAt(tokens, 0)!.IsMatched);
    }
    [Fact]
    public void HoverCardOfAPortShowsTypeWidthAndDirection()
    {
        const string src = """
            module m #(parameter W = 8) (input clk, output reg signed [W-1:0] q);
              always @(posedge clk) q <= q + 1;
            endmodule
            """;
        var index = HdlEngine.SymbolInfo.HdlSymbolInfoExtractor.Build(Check(src, "m.v"), "m.v", "p", 1, 1);
        int pointer = src.IndexOf("q <=", StringComparison.Ordinal) + 1; // mouse at the end of 'q'
        var token = Editor.SymbolTokenResolver.Resolve(HdlLexer.Lex(src, false).Tokens, pointer)!;
        Assert.Null(Editor.SymbolTokenResolver.Resolve(HdlLexer.Lex(src, false).Tokens, src.IndexOf("<=", StringComparison.Ordinal) + 1));
        var info = Assert.Single(index.Resolve(token.Line, token.Column, token.Text));
        var card = Editor.SymbolHoverCardBuilder.Build(info);

        Assert.Equal("q", card.Title);
        Assert.Contains("8 bits", card.AccessibleName);
        Assert.Contains("output", card.AccessibleName);
        var rows = card.Sections.SelectMany(s => s.Rows).Select(r => r.Label + ": " + r.Value).ToList();
        Assert.Contains(rows, r => r.Contains("signed"));
        Assert.Contains(rows, r => r.Contains("[7:0]"));
    }
    [Fact]
    public void IncludeFragmentIsCheckedThroughItsIncluder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rtl-include-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string host = Path.Combine(dir, "top.v");
            string fragment = Path.Combine(dir, "body.vh");
            File.WriteAllText(host, "module top(input a, output y);\n`include \"body.vh\"\nendmodule\n");
            const string fragmentText = "// shared body\nassign y = a & missing_b;\n";
            File.WriteAllText(fragment, fragmentText);

            var result = Editor.IncludeContextAnalyzer.Analyze(new Editor.IncludeContextRequest(
                fragment, fragmentText, [new Editor.IncludeContextHost(host, RtlLanguage.Verilog, null!, 1)],
                dir, [], [], "p", 1, 1));

            Assert.Equal(Editor.IncludeContextKind.Single, result.Kind);
            Assert.Equal([host], result.Includers);
            var d = Assert.Single(result.Diagnostics);
            Assert.Equal(("HDLW0001", 2), (d.InternalId, d.Line));
            Assert.Equal(Path.GetFullPath(fragment), Path.GetFullPath(d.FilePath));
            Assert.Equal("top.v", Path.GetFileName(result.Context.IncluderPath));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
    [Fact]
    public void CircularParametersStayUnknownInsteadOfLooping()
    {
        var r = Check("""
            module m(output [3:0] y);
              localparam A = B + 1;
              localparam B = A + 1;
              assign y = A;
            endmodule
            """);

        var scope = r.Scopes!.ModuleScopes["m"];
        Assert.False(scope.Resolve("A")!.TypeInfo!.ConstantValue.IsKnown);
        Assert.False(scope.Resolve("B")!.TypeInfo!.ConstantValue.IsKnown);
    }

    [Fact]
    public void NonAnsiPortsMergeTheirDeclarationsAndRejectARedeclaration()
    {
        var r = Check("""
            module m(a, q, z);
              input [3:0] a;
              output q;
              reg q;
              output reg z;
              reg z;
              always @(*) q = a[0];
              always @(*) z = a[1];
            endmodule
            """);

        var scope = r.Scopes!.ModuleScopes["m"];
        var q = scope.Resolve("q")!;
        Assert.Equal((HdlSymbolKind.Port, HdlPortDirection.Output, HdlSymbolKind.Variable), (q.Kind, q.Direction, q.PortObjectKind));
        Assert.Equal(4, scope.Resolve("a")!.TypeInfo!.PackedWidth.BitWidth);
        var d = Assert.Single(r.Diagnostics, x => x.InternalId == "HDLS0006");
        Assert.Equal((HdlDiagnosticSeverity.Error, 6), (d.Severity, d.Line));
        Assert.DoesNotContain(r.Diagnostics, x => x.RuleId == "V1364_0052");
    }
    [Fact]
    public void GenerateLoopUsesItsGenvarAndAnInactiveBranchIsNotChecked()
    {
        var r = Check("""
            module m #(parameter N = 4) (input [N-1:0] a, output [N-1:0] y);
              genvar i;
              generate
                for (i = 0; i < N; i = i + 1) begin : g
                  assign y[i] = ~a[i];
                end
              endgenerate
              generate if (N > 8) begin : big
                assign y = undeclared_x;
              end endgenerate
            endmodule
            """);

        Assert.Empty(r.Diagnostics);
    }
    [Fact]
    public void UnreadableRulePackIsALoadErrorNotAFailure()
    {
        try
        {
            HdlRuleRegistry.ResetForTests();
            HdlRuleRegistry.InitializeForTests("{ not json", """{ "rulesetId": "sv", "language": "systemverilog", "rules": [] }""");

            Assert.True(HdlRuleRegistry.IsInitialized);
            Assert.Contains(HdlRuleRegistry.LoadErrors, e => e.Contains("not valid JSON", StringComparison.Ordinal));
            Assert.Empty(HdlRuleRegistry.GetRulesForLanguage("verilog"));
        }
        finally
        {
            HdlRuleRegistry.ResetForTests();
        }
    }

    [Fact]
    public void BitSelectOfATypedefArrayIsOneElementWide()
    {
        var r = HdlEngine.HdlAnalysisService.Check("t.sv", """
            module m(input logic [31:0] a, output logic [3:0] y);
              typedef logic [7:0] byte_t;
              byte_t [3:0] w;
              assign w = a;
              assign y = w[1];
            endmodule
            """, RtlLanguage.SystemVerilog);

        Assert.Contains(r.Diagnostics, d => d.InternalId == "HDLW0007" && d.Line == 5 && d.Message.Contains("8-bit value to 4 bits"));
    }

    [Fact]
    public void ParameterReadsAWideParameterThroughItsValueExpression()
    {
        var r = Check("""
            module m(output [3:0] y);
              localparam [127:0] BIG = 128'h1 << 100;
              localparam S = BIG >> 98;
              assign y = S;
            endmodule
            """);

        Assert.Equal(4, r.Scopes!.ModuleScopes["m"].Resolve("S")!.TypeInfo!.ConstantValue.Value);
    }

    [Fact]
    public void AlwaysStarBlockShowsNoClockInTheOutline()
    {
        var r = Check("""
            module m(input a, output reg y);
              always @* y = a;
            endmodule
            """);

        Assert.Equal("clk: [none]", Assert.Single(r.Structure, i => i.Kind == HdlEngine.FileStructure.HdlStructureItemKind.AlwaysBlock).ClockDisplay);
    }

    [Fact]
    public void SignalReadBeforeTheBlockAssignsItIsAMissingSensitivityEntry()
    {
        var r = Check("""
            module m;
              reg b, y, t;
              always @(b) begin
                y = t;
                t = b;
              end
            endmodule
            """);

        var d = Assert.Single(r.Diagnostics, d => d.InternalId == "HDLR0008");
        Assert.Contains("'t'", d.Message);
    }

    [Fact]
    public void SignalAssignedInBothBranchesIsNotReadBeforeAssignedAfterThem()
    {
        var r = HdlEngine.HdlAnalysisService.Check("t.sv", """
            module m(input logic s, input logic a, input logic b, output logic y, output logic z);
              always_comb begin
                if (s) y = a; else y = b;
                z = y;
              end
            endmodule
            """, RtlLanguage.SystemVerilog);

        Assert.DoesNotContain(r.Diagnostics, d => d.InternalId == "HDLR0006");
    }

    [Fact]
    public void BlackBoxBodyWithADpiExportIsCutToItsPorts()
    {
        const string source = """
            module ip(input logic a, output logic y);
              export "DPI-C" function ip_ping;
              function void ip_ping(); endfunction
              assign y = a;
            endmodule
            """;
        var entry = HdlEngine.HdlAnalysisService.ParseOnly("ip.sv", source, RtlLanguage.SystemVerilog, "ip", source.Length);

        var view = HdlEngine.HdlAnalysisService.InterfaceView(entry, new HashSet<string> { "ip" });

        Assert.Equal("ip", Assert.Single(view.IpBlackBoxRegions!).ModuleName);
    }

    [Fact]
    public void BinsofACrossedVariableIsNotAnUndeclaredCoverpoint()
    {
        var r = HdlEngine.HdlAnalysisService.Check("t.sv", """
            module m(input logic clk, input logic [1:0] a, input logic [1:0] b);
              covergroup cg @(posedge clk);
                ab: cross a, b { bins low = binsof(a) intersect {0}; }
              endgroup
            endmodule
            """, RtlLanguage.SystemVerilog);

        Assert.DoesNotContain(r.Diagnostics, d => d.InternalId == "HDLW0088");
    }

    [Fact]
    public void InlineConstraintOnAnObjectSeesItsMembersAndReportsAnUndeclaredName()
    {
        var r = HdlEngine.HdlAnalysisService.Check("t.sv", """
            class pkt;
              rand bit [3:0] len;
            endclass
            class gen;
              pkt p;
              function void go(int lim);
                p = new;
                void'(p.randomize() with { len < lim; lenn > 0; });
              endfunction
            endclass
            """, RtlLanguage.SystemVerilog);

        var d = Assert.Single(r.Diagnostics);
        Assert.Equal(("HDLW0069", 8), (d.InternalId, d.Line));
        Assert.Contains("'lenn'", d.Message);
    }
}
