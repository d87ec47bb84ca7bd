/*
 * Lexes and parses Verilog and SystemVerilog snippets and checks the syntax tree that comes back:
 * module headers, declarations, procedural blocks, generate loops, instances, assertions and
 * constraints. The diagnostic tests pin the diagnostic id and its position, then show that parsing
 * went on, usually by finding a later module or statement intact. The instantiation-template test
 * instead goes through a service that takes raw source text.
 */
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.Tests;

public class ParserTests
{
    /// <summary>
    /// Passes the SystemVerilog flag to the lexer only, then parses its tokens; every test except
    /// the template test goes through this pair.
    /// </summary>
    private static ParseResult Parse(string source, bool systemVerilog = false) =>
        HdlParser.Parse(HdlLexer.Lex(source, systemVerilog));

    [Fact]
    public void ModuleWithPortsParametersAlwaysCaseGenerateAndInstanceParses()
    {
        const string source = """
            module top #(parameter WIDTH = 8, parameter N = 4) (
                input wire clk,
                input wire [WIDTH-1:0] d,
                output reg [1:0] q
            );
                always @(posedge clk) begin
                    case (d[1:0])
                        2'd0: q <= 2'b01;
                        2'd1, 2'd2: q <= 2'b10;
                        default: q <= 2'b00;
                    endcase
                end
                genvar i;
                generate
                    for (i = 0; i < N; i = i + 1) begin : g
                        leaf #(.W(WIDTH)) u_leaf (.clk(clk), .x(d[i]));
                    end
                endgenerate
                sub u_sub (clk, q);
            endmodule
            """;

        ParseResult result = Parse(source);

        Assert.Empty(result.Diagnostics);
        ModuleDeclarationSyntax top = Assert.Single(result.Modules);
        Assert.Equal("top", top.Name);
        Assert.Equal(20, top.EndLine);
        // Header parameters are stored among the declarations with TypeText parameter, in source
        // order, so index 0 is WIDTH and its value text is 8.
        Assert.Equal(["WIDTH", "N"], top.Declarations.Where(d => d.TypeText == "parameter").Select(d => d.Name));
        Assert.Equal("8", top.Declarations[0].ValueText);
        Assert.Equal(["clk", "d", "q"], top.Ports.Select(p => p.Name));
        Assert.Equal(PortDirection.Output, top.Ports[2].Direction);
        Assert.Equal("reg", top.Ports[2].TypeText);
        // Range, type and expression texts keep the source spelling, such as [WIDTH-1:0] and
        // d[1:0], rather than any evaluated value.
        Assert.Equal("[WIDTH-1:0]", top.Ports[1].RangeText);

        ProceduralBlockSyntax always = Assert.Single(top.ProceduralBlocks);
        Assert.Equal("@(posedge clk)", always.HeaderText);
        SensitivityEntrySyntax edge = Assert.Single(always.SensitivityEntries);
        Assert.Equal((HdlSensitivityEdgeKind.Posedge, "clk"), (edge.EdgeKind, edge.SignalName));
        var block = Assert.IsType<BlockStatementSyntax>(always.Body);
        var caseStmt = Assert.IsType<CaseStatementSyntax>(Assert.Single(block.Statements));
        Assert.Equal("d[1:0]", caseStmt.ExpressionText);
        Assert.Equal(3, caseStmt.CaseItems.Count);
        // The second item has two labels, 2'd1 and 2'd2, that share one statement; default is the
        // third item.
        Assert.Equal(2, caseStmt.CaseItems[1].LabelExpressions.Count);
        Assert.True(caseStmt.CaseItems[2].IsDefault);
        Assert.Equal(11, caseStmt.EndLine);
        var nonBlocking = Assert.IsType<ProceduralAssignmentSyntax>(caseStmt.CaseItems[0].Statement);
        // The operator text is kept as written, so <= marks this as the non-blocking form.
        Assert.Equal(("q", "<=", "2'b01"), (nonBlocking.LeftText, nonBlocking.OperatorText, nonBlocking.RightText));

        GenerateRegionSyntax region = Assert.Single(top.GenerateRegions);
        GenerateForSyntax loop = Assert.IsType<GenerateForSyntax>(region.ForLoop);
        // From the loop header the parser records the genvar, the comparison operator, the
        // operator of the step i = i + 1, and the block label after the colon.
        Assert.Equal(("i", "<", "+", "g"), (loop.GenVar, loop.CompareOp, loop.StepOp, loop.BlockLabel));
        // The instance inside the loop belongs to the loop and not to the module's own
        // instantiation list, which holds only u_sub.
        ModuleInstantiationSyntax leaf = Assert.Single(loop.Instantiations);
        Assert.Equal(("leaf", "u_leaf"), (leaf.ModuleType, leaf.InstanceName));
        Assert.Equal(("W", "WIDTH"), (leaf.ParameterOverrides[0].Name, leaf.ParameterOverrides[0].ValueText));
        Assert.Equal(["clk", "x"], leaf.PortConnections.Select(c => c.FormalName));
        Assert.Equal("d[i]", leaf.PortConnections[1].ActualText);

        ModuleInstantiationSyntax sub = Assert.Single(top.Instantiations);
        Assert.Equal(("sub", "u_sub"), (sub.ModuleType, sub.InstanceName));
        // Positional connections have an empty formal name and keep only the actual text.
        Assert.Equal(["", ""], sub.PortConnections.Select(c => c.FormalName));
        Assert.Equal(["clk", "q"], sub.PortConnections.Select(c => c.ActualText));
        Assert.True(sub.HasCompleteConnectionList);
    }

    [Fact]
    public void SyntaxErrorIsReportedAtItsPositionAndTheNextModuleStillParses()
    {
        const string source = """
            module a(input x, output y);
              assign y = x
            endmodule
            module b(input p);
              wire q;
            endmodule
            """;

        ParseResult result = Parse(source);

        ParseDiagnostic error = Assert.Single(result.Diagnostics);
        Assert.Equal(ParseDiagnosticId.ExpectedSemicolonAfterAssign, error.Id);
        Assert.Equal((3, 1), (error.Line, error.Column));
        Assert.False(result.Success);
        Assert.Equal(["a", "b"], result.Modules.Select(m => m.Name));
        // The assignment is still kept despite the missing semicolon, with right-hand side x, and
        // module b parses untouched.
        Assert.Equal("x", Assert.Single(result.Modules[0].Assignments).RhsText);
        Assert.Equal("q", Assert.Single(result.Modules[1].Declarations).Name);
    }

    [Fact]
    public void MissingEndmoduleIsReportedAndTheFollowingModuleIsKept()
    {
        ParseResult result = Parse("module a;\n  wire w;\nmodule b;\nendmodule\n");

        ParseDiagnostic error = Assert.Single(result.Diagnostics);
        Assert.Equal(ParseDiagnosticId.ExpectedEndModule, error.Id);
        Assert.Equal((3, 1), (error.Line, error.Column));
        Assert.Equal(["a", "b"], result.Modules.Select(m => m.Name));
    }

    [Fact]
    public void NonAnsiHeaderPortNeedsADirectionDeclaration()
    {
        ParseResult result = Parse("module m(a, b);\n  input a;\nendmodule\n");

        ParseDiagnostic error = Assert.Single(result.Diagnostics);
        Assert.Equal(ParseDiagnosticId.NonAnsiPortMissingDirection, error.Id);
        // Column 13 is where b sits in the header: both a and b are listed, but only a gets an
        // input declaration.
        Assert.Equal((1, 13), (error.Line, error.Column));
        Assert.False(Assert.Single(result.Modules).Ports[0].IsAnsiStyle);
    }

    [Fact]
    public void AssignmentWithoutAssignKeywordIsReportedAndParsingGoesOn()
    {
        // Only one of the two lines ends up in Assignments, and the bare b = a draws the single
        // diagnostic.
        ParseResult result = Parse("module m(input a, output b);\n  b = a;\n  assign b = a;\nendmodule\n");

        Assert.Equal(ParseDiagnosticId.MissingContinuousAssignKeyword, Assert.Single(result.Diagnostics).Id);
        Assert.Single(Assert.Single(result.Modules).Assignments);
    }

    [Fact]
    public void AlwaysFfWithoutEventControlIsReported()
    {
        ParseResult result = Parse("module m(input logic d, output logic q);\n  always_ff q <= d;\nendmodule\n", systemVerilog: true);

        Assert.Equal(ParseDiagnosticId.AlwaysFfRequiresEventControl, Assert.Single(result.Diagnostics).Id);
        Assert.Equal("", result.Modules[0].ProceduralBlocks[0].HeaderText);
    }

    [Fact]
    public void GenerateStepFormsGiveTheirOperator()
    {
        const string source = """
            module m;
              for (genvar i = 8; i > 0; i = i - 2) begin : down end
              for (genvar j = 0; j < 4; j++) begin : up end
            endmodule
            """;

        ParseResult result = Parse(source, systemVerilog: true);

        Assert.Empty(result.Diagnostics);
        var loops = result.Modules[0].GenerateRegions.Select(r => r.ForLoop!).ToList();
        // The first loop declares its genvar inline and counts down, so it reports - and >; the
        // second loop uses j++, which still reports its step as +.
        Assert.Equal(("-", ">", true), (loops[0].StepOp, loops[0].CompareOp, loops[0].HasInlineGenvar));
        Assert.Equal(("+", "<", "up"), (loops[1].StepOp, loops[1].CompareOp, loops[1].BlockLabel));
    }

    [Fact]
    public void CompoundAssignmentIsABlockingAssignmentWithItsOperator()
    {
        ParseResult result = Parse("module m;\n  int a;\n  always_comb begin a += 2; end\nendmodule\n", systemVerilog: true);

        Assert.Empty(result.Diagnostics);
        var block = Assert.IsType<BlockStatementSyntax>(result.Modules[0].ProceduralBlocks[0].Body);
        var assign = Assert.IsType<ProceduralAssignmentSyntax>(Assert.Single(block.Statements));
        // a += 2 is reported as a blocking = with the compound operator kept separately, so it can
        // be told apart from a plain a = 2.
        Assert.Equal(("a", "=", "2", "+="), (assign.LeftText, assign.OperatorText, assign.RightText, assign.CompoundOperatorText));
    }

    [Fact]
    public void InstantiationTemplateOfAModuleListsItsParametersAndPorts()
    {
        const string source = """
            module adder #(parameter WIDTH = 8, parameter CARRY = 1) (
                input  [WIDTH-1:0] a, b,
                output [WIDTH:0]   sum
            );
                localparam HALF = WIDTH / 2;
                assign sum = a + b;
            endmodule
            """;

        string template = ModuleInstantiationService.BuildEmptyInstantiation(source, isSystemVerilog: false);

        // The template lists the header parameters and the ports in order with empty connections
        // and names the instance adder_inst here. The localparam is left out, and line endings are
        // normalised before comparing.
        Assert.Equal(
            "adder #(\n    .WIDTH(),\n    .CARRY()\n) adder_inst\n(\n    .a(),\n    .b(),\n    .sum()\n);",
            template.Replace("\r\n", "\n"));
    }

    [Fact]
    public void ConcurrentAssertionAndPropertyBodiesAreStructured()
    {
        const string source = """
            module m(input logic clk, rst, req, gnt);
              a1: assert property (@(posedge clk) disable iff (rst) req |-> ##[1:2] gnt);
              property p(x); @(posedge clk) x |=> !x; endproperty
              a2: assert property (@(posedge clk) req |-> ##);
            endmodule
            """;

        ParseResult result = Parse(source, systemVerilog: true);

        ParseDiagnostic error = Assert.Single(result.Diagnostics);
        Assert.Equal((ParseDiagnosticId.ExpectedCycleDelayValue, 4), (error.Id, error.Line));
        ModuleDeclarationSyntax m = result.Modules[0];
        ConcurrentAssertionSyntax a1 = m.ConcurrentAssertions[0];
        Assert.Equal("a1", a1.Label);
        Assert.Equal(("posedge", "clk"), (a1.Sva!.ClockingEvent!.EdgeKeyword, a1.Sva.ClockingEvent.SignalName));
        Assert.NotNull(a1.Sva.DisableIff);
        var implication = Assert.IsType<SvaImplicationExprSyntax>(a1.Sva.Body);
        Assert.Equal("|->", implication.Operator);
        var chain = Assert.IsType<SvaDelayChainExprSyntax>(implication.Consequent);
        // ##[1:2] is a single cycle delay with both a minimum and a maximum, so Max is set.
        SvaCycleDelaySyntax delay = Assert.Single(chain.Delays);
        Assert.NotNull(delay.Max);
        PropertyDeclarationSyntax p = Assert.Single(m.Properties);
        Assert.Equal("x", Assert.Single(p.Formals).Name);
        Assert.Equal("|=>", Assert.IsType<SvaImplicationExprSyntax>(p.Sva.Body).Operator);
        Assert.False(m.ConcurrentAssertions[1].Sva!.IsStructured);
    }

    [Fact]
    public void ConstraintsAndInlineRandomizeConstraintsAreStructured()
    {
        // The dist list has 1 := 2 as a single value and [2:3] :/ 1 as a range, where :/ is the
        // divided weight.
        const string source = """
            class pkt;
              rand bit [3:0] len;
              constraint c { len inside {[1:4]}; len dist {1 := 2, [2:3] :/ 1}; }
              function void go(); void'(this.randomize() with { len == 2; }); endfunction
            endclass
            """;

        ParseResult result = Parse(source, systemVerilog: true);

        Assert.Empty(result.Diagnostics);
        ConstraintDeclarationSyntax c = Assert.Single(Assert.Single(result.FileScopeClasses).ConstraintDeclarations);
        Assert.IsType<ExpressionConstraintSyntax>(c.Body!.Items[0]);
        var dist = Assert.IsType<DistributionConstraintSyntax>(c.Body.Items[1]);
        Assert.Equal(2, dist.Items.Count);
        Assert.True(dist.Items[1].IsRange);
        Assert.Equal(DistWeightKind.Divided, dist.Items[1].WeightKind);
        // The randomize call is collected at file level as an object method call, with one inline
        // constraint item.
        RandomizeCallSyntax call = Assert.Single(result.RandomizeCalls);
        Assert.Equal(RandomizeCallForm.ObjectMethod, call.Form);
        Assert.Single(call.With!.Body.Items);
    }

    [Fact]
    public void NestingPastTheDepthLimitIsReportedOnceAndTheNextModuleStillParses()
    {
        string source = "module deep;\n  initial " + string.Concat(Enumerable.Repeat("begin ", 300)) + "x = 1;"
            + string.Concat(Enumerable.Repeat(" end", 300)) + "\nendmodule\nmodule next_one;\n  wire w;\nendmodule\n";

        ParseResult result = Parse(source);

        Assert.Equal(ParseDiagnosticId.RecursionLimitExceeded, Assert.Single(result.Diagnostics).Id);
        Assert.Equal(["deep", "next_one"], result.Modules.Select(m => m.Name));
        Assert.Equal(3, result.Modules[0].EndLine);
    }
}
