/*
 * Tests for constraint handling and the inspector. They cover parsing XDC and SDC text, resolving
 * get_ports queries against a design index, project-wide constraint checks, the caret-following
 * policy, and the module, signal-trace, reference, declaration, include and connectivity views.
 * TopIndex and ResolveAll build an in-memory design with no files: text is parsed, split into port
 * names and resolved one name at a time. Tests that need real sources write Verilog into a
 * temporary folder, build a module index from it and delete the folder afterwards, either in a
 * finally block or through TwoFileProject.Dispose.
 */
using System.Linq;
using TalnoLor.ConstraintEngine;
using TalnoLor.Constraints;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Inspector;

namespace TalnoLor.Tests;

public class InspectorTests
{
    /// <summary>
    /// Fixed index for a resolved top module named top. clk is given null bounds, so it has no bit
    /// range. led is given 0 and 7, which the out-of-range test reads back as Bounds (0, 7).
    /// </summary>
    private static ConstraintDesignIndex TopIndex() => new(
        ConstraintTopModuleState.Resolved, "top",
        [
            new ConstraintTopPort("clk", "input", "top.sv", 2, 11, null, null),
            new ConstraintTopPort("led", "output", "top.sv", 3, 24, 0, 7),
        ],
        [], []);

    /// <summary>
    /// Parses the text as XDC and keeps only arguments whose nested command is get_ports. It
    /// flattens their positional arguments, splits each into names with NamesIn and resolves every
    /// name separately. The result therefore has one entry per name, in command order and then
    /// argument order, so {ledd[2] clk} contributes two entries.
    /// </summary>
    private static IReadOnlyList<ConstraintPortResolution> ResolveAll(string xdc)
    {
        ConstraintDocument doc = ConstraintParser.Parse("pins.xdc", xdc, ConstraintDialect.Xdc);
        ConstraintDesignIndex index = TopIndex();
        return doc.Commands
            .SelectMany(c => c.Arguments.Where(a => a.NestedCommand is { Kind: ConstraintCommandKind.GetPorts }))
            .SelectMany(a => a.NestedCommand!.PositionalArguments)
            .SelectMany(ConstraintQueryMatcher.NamesIn)
            .Select(index.Resolve)
            .ToList();
    }

    [Fact]
    public void ConstraintNamingAMissingPortResolvesNotFoundWithItsSpanAndNearMiss()
    {
        const string xdc = "# pins\nset_property PACKAGE_PIN W5 [get_ports clk]\nset_property -dict { PACKAGE_PIN U16 IOSTANDARD LVCMOS33 } [get_ports {ledd[2] clk}]\n";

        var results = ResolveAll(xdc);

        Assert.Equal(3, results.Count);
        Assert.Equal(ConstraintPortResolutionState.Resolved, results[0].State);
        ConstraintPortResolution missing = results[1];
        Assert.Equal(ConstraintPortResolutionState.NotFound, missing.State);
        // An unknown name in a resolved top is reported as a provable defect. The [2] suffix is
        // split off into BitIndex, and the base name ledd yields led as its near miss.
        Assert.True(missing.IsProvableDefect);
        Assert.Equal("led", missing.NearMiss);
        Assert.Equal(2, missing.BitIndex);
        Assert.Equal(("ledd[2]", 3, 72, 7), (missing.Query.Text, missing.Query.Span.Line, missing.Query.Span.Column, missing.Query.Span.Length));
        Assert.Equal(ConstraintPortResolutionState.Resolved, results[2].State);
    }

    [Fact]
    public void BitOutsideThePortRangeIsADefectAndAWildcardIsNot()
    {
        // led[8] lies past the declared 0..7 range. c* matches only clk. x* matches no port but is
        // still marked as a pattern.
        var results = ResolveAll("set_property PACKAGE_PIN E19 [get_ports {led[8]}]\nset_property IOSTANDARD LVCMOS33 [get_ports {c*}]\nset_property IOSTANDARD LVCMOS33 [get_ports {x*}]\n");

        Assert.Equal(ConstraintPortResolutionState.OutOfRange, results[0].State);
        Assert.Equal((0L, 7L), results[0].Bounds);
        Assert.Equal(ConstraintPortResolutionState.ResolvedWildcard, results[1].State);
        Assert.Equal("clk", results[1].Matches.Single().PortName);
        Assert.Equal(ConstraintPortResolutionState.NotFound, results[2].State);
        Assert.True(results[2].IsPattern);
    }

    [Fact]
    public void ParserReadsPropertiesOptionsAndReportsAnUnclosedBracket()
    {
        ConstraintDocument doc = ConstraintParser.Parse("t.sdc",
            "create_clock -period 10.000 -name sys_clk [get_ports clk]; set_property -dict {PACKAGE_PIN W5 IOSTANDARD LVCMOS33} [get_ports clk]\nset_input_delay -clock sys_clk 2 [get_ports {a b}\n",
            ConstraintDialect.Sdc);

        Assert.Equal([ConstraintCommandKind.CreateClock, ConstraintCommandKind.SetProperty, ConstraintCommandKind.SetInputDelay],
            doc.Commands.Select(c => c.Kind));
        Assert.Equal("10.000", doc.Commands[0].OptionValue("-period")!.Value);
        Assert.Equal([("PACKAGE_PIN", "W5"), ("IOSTANDARD", "LVCMOS33")],
            ConstraintPropertyReader.PropertiesOf(doc.Commands[1]).Select(p => (p.Name, p.Value)));
        Assert.True(doc.Commands[2].IsMalformed);
        Assert.Equal(("CSTR0002", 2), (doc.Diagnostics.Single().DiagnosticId, doc.Diagnostics.Single().Span.Line));
    }

    [Fact]
    public void BackslashContinuationJoinsACommandInACrlfFile()
    {
        // The backslash before CRLF joins the two physical lines. As a result, -name is read as an
        // option of the same create_clock rather than starting a second command.
        ConstraintDocument doc = ConstraintParser.Parse("t.xdc",
            "create_clock -period 10.000 \\\r\n    -name sys_clk [get_ports clk]\r\n", ConstraintDialect.Xdc);

        ConstraintCommand clock = Assert.Single(doc.Commands);
        Assert.Equal("sys_clk", clock.OptionValue("-name")!.Value);
    }

    [Fact]
    public void CaretFollowingShowsOnlyOneNewResolvedSymbol()
    {
        // other differs from shown in key, line and revision. Each Decide call varies one input,
        // so the returned decision can be tied to that input.
        var shown = new InspectorSelectionRequest { Kind = InspectorTargetKind.Symbol, FilePath = "top.sv", SymbolKey = "a", Line = 3 };
        var other = shown with { SymbolKey = "b", Line = 4, DocumentRevision = 9 };

        // With the third flag set, Decide returns Pinned even though the candidate is a different
        // symbol.
        Assert.Equal(InspectorFollowDecision.Pinned, InspectorFollowPolicy.Decide(true, true, true, 1, other, shown));
        // A count of 2 gives Ambiguous instead of switching to the other symbol.
        Assert.Equal(InspectorFollowDecision.Ambiguous, InspectorFollowPolicy.Decide(true, true, false, 2, other, shown));
        // The candidate differs from shown only by DocumentRevision and still counts as
        // AlreadyShown, so revision is not part of the identity check.
        Assert.Equal(InspectorFollowDecision.AlreadyShown, InspectorFollowPolicy.Decide(true, true, false, 1, shown with { DocumentRevision = 5 }, shown));
        Assert.Equal(InspectorFollowDecision.UseResolvedSymbol, InspectorFollowPolicy.Decide(true, true, false, 1, other, shown));
        // Locate returns the previous and next keys around the given one. For the first key the
        // previous key is null, and a key missing from the list gives None.
        Assert.Equal(new InspectorAdjacentSymbols(null, "b"), InspectorSymbolNavigator.Locate(["a", "b", "c"], "a"));
        Assert.Equal(InspectorAdjacentSymbols.None, InspectorSymbolNavigator.Locate(["a", "b"], "z"));
    }

    [Fact]
    public void ConstraintCheckReportsAMissingPortAndABitOutsideTheRange()
    {
        // A unique folder per run keeps parallel tests apart. The finally block removes it even
        // when an assertion fails.
        string dir = Directory.CreateTempSubdirectory("constraint-check").FullName;
        try
        {
            // led is declared [3:0], so led[4] is one bit past the range and ledz names no port.
            // clk is valid and raises nothing, which makes exactly two diagnostics expected.
            File.WriteAllText(Path.Combine(dir, "top.v"),
                "module top(input clk, output [3:0] led);\n  assign led = 4'b0;\nendmodule\n");
            var project = new RtlProject { ProjectName = "demo", TopModuleName = "top", RtlFiles = [new RtlProjectFile { FilePath = "top.v" }] };
            RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, dir);
            string xdc = "set_property PACKAGE_PIN W5 [get_ports clk]\n"
                + "set_property PACKAGE_PIN U16 [get_ports {led[4]}]\n"
                + "set_property PACKAGE_PIN E19 [get_ports ledz]\n";
            var file = new LoadedConstraintFile(Path.Combine(dir, "pins.xdc"), xdc, ConstraintDialect.Xdc, "fp");

            ConstraintSemanticResult result = ConstraintSemanticAnalyzer.Analyze(project, index, [file]);

            // Sorting the rule ids makes the check independent of the order in which the analyzer
            // emits diagnostics.
            Assert.Equal(["CSTR0007", "CSTR0012"], result.Diagnostics.Select(d => d.RuleId).Order());
            HdlSyntaxError missing = result.Diagnostics.Single(d => d.RuleId == "CSTR0007");
            Assert.Equal((3, 41), (missing.Line, missing.Column));
            Assert.Contains("'ledz'", missing.Message);
            Assert.Contains("It declares 'led'.", missing.Message);
            HdlSyntaxError range = result.Diagnostics.Single(d => d.RuleId == "CSTR0012");
            Assert.Contains("[3:0]", range.Message);
            Assert.Equal("portDefinition", range.RelatedLocations.Single().Role);
            Assert.True(result.Index.CanProvePortAbsence);
            InspectorTraceStep pin = Assert.Single(InspectorConstraintTraceProjection.StepsFor(result.Index, "top", "clk", "input", 0, Path.Combine(dir, "top.v")));
            Assert.Equal("clk -> W5", pin.SubjectText);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void InspectorShowsAModuleWithItsPortsParameterAndDefinitionSite()
    {
        string dir = Directory.CreateTempSubdirectory("inspector-module").FullName;
        try
        {
            // top overrides W with 8, but the projection is built from the first definition of sub
            // itself. Ports are therefore read in declaration order from sub.v.
            File.WriteAllText(Path.Combine(dir, "sub.v"),
                "module sub #(parameter W = 8) (input [W-1:0] a, output y);\n  assign y = ^a;\nendmodule\n");
            File.WriteAllText(Path.Combine(dir, "top.v"),
                "module top(input [7:0] d, output q);\n  sub #(.W(8)) u_sub (.a(d), .y(q));\nendmodule\n");
            var project = new RtlProject
            {
                ProjectName = "demo", TopModuleName = "top",
                RtlFiles = [new RtlProjectFile { FilePath = "top.v" }, new RtlProjectFile { FilePath = "sub.v" }],
            };
            RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(project, dir);

            InspectorDesignUnitData sub = InspectorProjectProjection.FromDefinition(index.DefinitionsByName["sub"][0], index);

            Assert.Equal("sub", sub.Name);
            Assert.Equal([("a", "input"), ("y", "output")], sub.Ports.Select(p => (p.Name, p.Direction)));
            Assert.Equal("W", sub.Parameters.Single().Name);
            Assert.NotNull(sub.DefinitionSite);
            Assert.Equal(1, sub.DefinitionSite!.Line);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>A project of two files in a temporary folder, its module index and a symbol index per file built by the active-file check.</summary>
    private sealed class TwoFileProject : IDisposable
    {
        /// <summary>
        /// The folder is created during field initialization, before the constructor writes top.v
        /// and sub.v into it.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("inspector").FullName;
        public readonly RtlProject Project;
        public readonly RtlProjectModuleIndex Index;

        public TwoFileProject(string top, string sub)
        {
            File.WriteAllText(Path.Combine(Dir, "top.v"), top);
            File.WriteAllText(Path.Combine(Dir, "sub.v"), sub);
            Project = new RtlProject
            {
                ProjectName = "demo", TopModuleName = "top",
                RtlFiles = [new RtlProjectFile { FilePath = "top.v" }, new RtlProjectFile { FilePath = "sub.v" }],
            };
            // Both files are registered relative to Dir, and the index is built against that
            // folder.
            Index = RtlProjectModuleIndexBuilder.Build(Project, Dir);
        }

        public string PathOf(string name) => Path.Combine(Dir, name);

        /// <summary>
        /// Rereads the file from disk, checks it as Verilog and builds a fresh symbol index on
        /// every call. Changes to the file are therefore picked up, but nothing is cached between
        /// calls.
        /// </summary>
        public HdlEngine.SymbolInfo.HdlSymbolInfoIndex Symbols(string name)
        {
            string path = PathOf(name);
            var check = HdlEngine.HdlAnalysisService.Check(path, File.ReadAllText(path), RtlLanguage.Verilog);
            return HdlEngine.SymbolInfo.HdlSymbolInfoExtractor.Build(check, path, "p", 1, 1);
        }

        /// <summary>
        /// Returns the first symbol with the given name in key order. First throws if the file
        /// declares no such name.
        /// </summary>
        public HdlSymbolInfo Symbol(string file, string name)
        {
            var symbols = Symbols(file);
            return symbols.SymbolKeys.Select(k => symbols.GetSymbol(k)!).First(s => s.Name == name);
        }

        /// <summary>
        /// Deleting recursively also removes headers that tests add after construction.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, recursive: true);
    }

    private const string TopText = "module top(input [7:0] d, output q);\n  sub u_sub (.a(d), .y(q));\nendmodule\n";
    private const string SubText = "module sub(input [7:0] a, output y);\n  assign y = ^a;\nendmodule\n";

    [Fact]
    public void SignalTraceFollowsATopPortIntoTheSubModule()
    {
        using var p = new TwoFileProject(TopText, SubText);

        // Starting from top's port d, the trace runs through the instance to sub.a. Only the
        // starting port is flagged as the selected signal, and only the sub-module port is at
        // depth 1.
        InspectorSignalTrace trace = InspectorSignalTraceBuilder.Build(p.Symbol("top.v", "d"), p.Index);

        Assert.Null(trace.UnavailableReason);
        Assert.Equal([("top.d", 0, true), ("u_sub : sub", 0, false), ("sub.a", 1, false)],
            trace.Steps.Select(s => (s.SubjectText, s.Depth, s.IsSelectedSignal)));
        // The instance step's detail is the named connection text that links the two ports.
        Assert.Equal(".a(d)", trace.Steps[1].Detail);
        Assert.Equal((p.PathOf("sub.v"), 1), (trace.Steps[2].Link!.FilePath, trace.Steps[2].Link!.Line));
    }

    [Fact]
    public void SignalTraceLinesOfAFileThatIncludesAHeaderAreTheFilesOwnLines()
    {
        using var p = new TwoFileProject(TopText, "`include \"defs.vh\"\n" + SubText);
        File.WriteAllText(p.PathOf("defs.vh"), "`define A 1\n`define B 2\n`define C 3\n`define D 4\n`define E 5\n");
        // The index is rebuilt after the header is written, this time with a symbol index request,
        // so the trace sees the included file.
        var index = RtlProjectModuleIndexBuilder.Build(p.Project, p.Dir, symbolIndexRequest: new RtlSymbolIndexRequest("p", 1));

        InspectorSignalTrace trace = InspectorSignalTraceBuilder.Build(p.Symbol("top.v", "d"), index);

        Assert.Equal((p.PathOf("sub.v"), 2), (trace.Steps[2].Link!.FilePath, trace.Steps[2].Link!.Line));
    }

    [Fact]
    public void ReferencesOfASubModulePortSpanItsOwnFileAndTheInstantiatingFile()
    {
        using var p = new TwoFileProject(TopText, SubText);
        var symbols = p.Symbols("sub.v");
        HdlSymbolInfo a = symbols.SymbolKeys.Select(k => symbols.GetSymbol(k)!).First(s => s.Name == "a");

        InspectorReferenceSet local = InspectorReferenceBuilder.Build(a, symbols.GetReferences(a.SymbolKey));
        // The project-wide search keeps the local rows and adds the connection .a(d) from top.v.
        InspectorReferenceSet all = ProjectReferenceSearch.Find(a, local, p.Index, CancellationToken.None);

        Assert.True(all.IsProjectWide);
        Assert.Equal([(InspectorReferenceCategory.Declaration, "sub.v", 1), (InspectorReferenceCategory.Read, "sub.v", 2), (InspectorReferenceCategory.Connection, "top.v", 2)],
            all.Rows.Select(r => (r.Category, Path.GetFileName(r.Link!.FilePath), r.Link.Line)));
        // The connection row is annotated with the instance and its actual, u_sub: d, and with sub
        // as the connected module type.
        Assert.Equal(("u_sub: d", "sub"), (all.Rows[2].Annotation, all.Rows[2].ConnectedModuleType));
        // Rows are grouped per file. The declaring file has its two local rows and the
        // instantiating file has one.
        Assert.Equal([("sub.v", true, 2), ("top.v", false, 1)], all.Groups.Select(g => (g.FileName, g.IsDeclaringFile, g.Rows.Count)));
    }

    [Fact]
    public void ConnectionRowOfAPortPointsAtTheFormalNameTheRenameLocates()
    {
        // In "  sub u_sub (.clk(clk)", the formal clk starts at column 15 and the actual clk at
        // column 20. The test needs column 15.
        const string top = "module top(input clk, output q);\n  sub u_sub (.clk(clk), .y(q));\nendmodule\n";
        using var p = new TwoFileProject(top, "module sub(input clk, output y);\n  assign y = clk;\nendmodule\n");
        HdlSymbolInfo clk = p.Symbol("sub.v", "clk");

        var local = InspectorReferenceBuilder.Build(clk, p.Symbols("sub.v").GetReferences(clk.SymbolKey));
        InspectorReferenceRow row = ProjectReferenceSearch.Find(clk, local, p.Index, CancellationToken.None).Rows
            .Single(r => r.Category == InspectorReferenceCategory.Connection);

        Assert.Equal((2, 15), (row.Link!.Line, row.Link.Column));
        // The rename token map, given the row's position and symbol name, finds the same column.
        // This means a rename started from the row edits the formal name.
        Assert.Equal(15, new Refactoring.RenameTokenMap(top, false).Locate(row.Link.Line, row.Link.Column, row.SymbolName!)?.Column);
    }

    [Fact]
    public void GoToDeclarationOfAnInstantiatedTypeAndANamedFormalLandsInTheSubModule()
    {
        using var p = new TwoFileProject(TopText, SubText);
        string top = p.PathOf("top.v");

        var type = ProjectDeclarationCandidates.ForInstantiationType(top, 2, 3, "sub", p.Index);
        var formal = ProjectDeclarationCandidates.ForNamedFormal(top, 2, 15, "a", p.Index);
        var byName = ProjectDeclarationCandidates.ForName("sub", top, [], p.Index);

        string sub = p.PathOf("sub.v");
        Assert.Equal(("sub", HdlSymbolKind.Module, sub, 1), (type.Single().Name, type.Single().Kind, type.Single().Declaration!.Value.FilePath, type.Single().Declaration!.Value.Line));
        // In "module sub(input [7:0] a", a starts at column 24 (7 + 3 + 1 + 5 + 1 + 5 + 1, plus
        // one).
        Assert.Equal(("a", HdlSymbolKind.Port, sub, 1, 24), (formal.Single().Name, formal.Single().Kind, formal.Single().Declaration!.Value.FilePath, formal.Single().Declaration!.Value.Line, formal.Single().Declaration!.Value.Column));
        Assert.Equal(sub, byName.Single().Declaration!.Value.FilePath);
        Assert.Empty(ProjectDeclarationCandidates.ForNamedFormal(top, 1, 15, "a", p.Index));
    }

    [Fact]
    public void IncludeGraphShowsAHeadersIncluderItsOwnIncludeAndAnUnresolvedOne()
    {
        using var p = new TwoFileProject(
            "`include \"defs.vh\"\nmodule top(input [7:0] d, output q);\n  sub u_sub (.a(d), .y(q));\nendmodule\n", SubText);
        File.WriteAllText(p.PathOf("defs.vh"), "`include \"inner.vh\"\n`include \"nope.vh\"\n`define W 8\n");
        File.WriteAllText(p.PathOf("inner.vh"), "`define V 1\n");
        RtlProjectModuleIndex index = RtlProjectModuleIndexBuilder.Build(p.Project, p.Dir);

        // Path.GetFileName is passed as the display formatter, so DisplayPath is the bare file
        // name.
        InspectorIncludeSummary defs = InspectorIncludeProjection.FromGraph(index.IncludeGraph, p.PathOf("defs.vh"), Path.GetFileName);

        InspectorIncludeSummary inner = InspectorIncludeProjection.FromGraph(index.IncludeGraph, p.PathOf("inner.vh"), Path.GetFileName);

        // The transitive count stays 1 because the unresolved nope.vh is listed under Unresolved
        // rather than counted as an include.
        Assert.Equal(("defs.vh", 1, 1, 1, 1), (defs.DisplayPath, defs.IncluderFileCount, defs.Depth, defs.DirectIncludeCount, defs.TransitiveIncludeCount));
        Assert.Equal((p.PathOf("top.v"), 1), (defs.Includers.Single().IncluderPath, defs.Includers.Single().Line));
        Assert.Equal(p.PathOf("inner.vh"), defs.Includes.Single().IncludedPath);
        Assert.Equal(("nope.vh", 2), (defs.Unresolved.Single().RequestedPath, defs.Unresolved.Single().Line));
        // inner.vh is reached only through top.v and then defs.vh, which gives one chain of three
        // files and depth 2.
        Assert.Equal(["top.v", "defs.vh", "inner.vh"], inner.Chains.Single().Files.Select(Path.GetFileName));
        Assert.Equal(2, inner.Depth);
    }

    [Fact]
    public void ConnectivityOfAnInstanceFlagsAWiderActualAndAConstantTie()
    {
        // d is 8 bits but a is [3:0], b is tied to 1'b1 and y takes q. Each case maps to one of
        // the three assessments checked below.
        using var p = new TwoFileProject(
            "module top(input [7:0] d, output q);\n  sub u_sub (.a(d), .b(1'b1), .y(q));\nendmodule\n",
            "module sub(input [3:0] a, input b, output y);\n  assign y = b & ^a;\nendmodule\n");
        // Connectivity is read from the elaborated instance together with the elaboration
        // diagnostics, not from the raw module index alone.
        RtlProjectElaborationResult elaboration = RtlProjectElaborationService.Elaborate(p.Index);
        RtlProjectElaboratedInstance u = elaboration.Instances.Single(i => i.Instance.InstanceName == "u_sub");

        InspectorInstanceConnectivity page = InspectorConnectivityProjection.FromInstance(u, p.Index, elaboration.Diagnostics);

        Assert.Equal([("a", "8 bits", InspectorConnectionAssessment.WidthDiffers), ("b", "1 bit", InspectorConnectionAssessment.TiedToConstant), ("y", "1 bit", InspectorConnectionAssessment.Connected)],
            page.PortMappings.Select(r => (r.PortName, r.ConnectedWidth, r.Assessment)));
        // 8 connected bits minus 4 port bits leaves the upper 4 bits unconnected, which the
        // assessment text reports.
        Assert.EndsWith("The upper 4 bits are not carried.", page.PortMappings[0].AssessmentText);
    }
}
