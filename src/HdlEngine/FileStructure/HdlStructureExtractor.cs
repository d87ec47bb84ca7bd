/*
 * Turns parser output into a flat, line-sorted list of outline entries for modules, packages and
 * interfaces. Extract reads the simpler ParseResult and lists only modules, always blocks and
 * instantiations. ExtractFromAst walks the AST and passes each unit child to AddMember, which goes
 * into generate blocks through AddGenerateMembers. Always blocks are numbered per keyword within
 * one unit through a counter dictionary handed down these calls. Each always block gets a clock
 * label from ExtractClockDisplay, which reads its sensitivity text with the regexes and drops
 * names that IsResetSignalName accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.FileStructure;

/// <summary>
/// File Structure 項目の抽出。
/// 入力は <see cref="ParseResult"/> または AST のみで、Document/Workspace/UI の知識を持たない。
/// 出力は行番号昇順。
/// </summary>
internal static class HdlStructureExtractor
{
    /// <summary>
    /// 組み合わせ回路の sensitivity (<c>@*</c> / <c>@(*)</c>) を検出する正規表現。
    /// </summary>
    private static readonly Regex CombSensRe = new(
        @"@\s*(?:\(\s*\*\s*\)|\*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the text between the parentheses of the first @( ... ) list; the capture ends at
    /// the first closing parenthesis.
    /// </summary>
    private static readonly Regex SensListRe = new(
        @"@\s*\(([^)]*)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Captures the signal name after each edge keyword, so "posedge clk or negedge rst_n" yields
    /// clk and rst_n.
    /// </summary>
    private static readonly Regex EdgeRe = new(
        @"(?:posedge|negedge)\s+(\w+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Exact reset names, compared case-insensitively, so "RST_N" matches "rst_n".
    /// </summary>
    private static readonly HashSet<string> ResetNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "rst", "reset",
        "rst_n", "reset_n",
        "arst", "arst_n",
        "srst", "srst_n",
        "nreset",
        "reset_i", "rst_i",
        "i_reset", "i_reset_n", "i_rst", "i_rst_n",
        "processor_rst_n", "reset_sync_n", "rst_sync_n",
    };

    /// <summary>
    /// Returns true for any exact name in ResetNames or, after lowercasing, a name starting with
    /// rst_ or reset_, ending in _rst, _rst_n, _reset or _reset_n, or containing _rst_ or _reset_.
    /// Example: "core_rst_n" passes the suffix rule, while "rstn" passes none and is kept as a
    /// clock.
    /// </summary>
    private static bool IsResetSignalName(string name)
    {
        if (ResetNames.Contains(name))
        {
            return true;
        }

        // Lowercasing once lets the pattern checks below use ordinal comparison and still ignore
        // case.
        string lower = name.ToLowerInvariant();

        if (lower.StartsWith("rst_", StringComparison.Ordinal)
            || lower.StartsWith("reset_", StringComparison.Ordinal))
        {
            return true;
        }

        if (lower.EndsWith("_rst", StringComparison.Ordinal)
            || lower.EndsWith("_rst_n", StringComparison.Ordinal)
            || lower.EndsWith("_reset", StringComparison.Ordinal)
            || lower.EndsWith("_reset_n", StringComparison.Ordinal))
        {
            return true;
        }

        if (lower.Contains("_rst_", StringComparison.Ordinal)
            || lower.Contains("_reset_", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// For each module this adds a Module item, then its always items, then its instantiations, and
    /// finally sorts everything by line. Column, end line and depth stay zero on this path.
    /// </summary>
    internal static List<HdlStructureItem> Extract(ParseResult parseResult)
    {
        if (parseResult.Modules.Count == 0)
        {
            return new List<HdlStructureItem>();
        }

        List<HdlStructureItem> items = new();

        foreach (ModuleDeclarationSyntax module in parseResult.Modules)
        {
            items.Add(new HdlStructureItem
            {
                Kind = HdlStructureItemKind.Module,
                Name = module.Name,
                LineNumber = module.Line,
            });

            // Counts restart for each module, so a module's first always_ff gets BlockIndex 1
            // whatever earlier modules held.
            Dictionary<string, int> alwaysCounts = new(StringComparer.Ordinal);

            foreach (ProceduralBlockSyntax block in module.ProceduralBlocks)
            {
                // Initial and final blocks produce no item on this path.
                if (block.Kind is ProceduralBlockKind.Initial or ProceduralBlockKind.Final)
                {
                    continue;
                }

                // Any kind other than the three SystemVerilog variants is shown as plain "always".
                string name = block.Kind switch
                {
                    ProceduralBlockKind.AlwaysFf => "always_ff",
                    ProceduralBlockKind.AlwaysComb => "always_comb",
                    ProceduralBlockKind.AlwaysLatch => "always_latch",
                    _ => "always",
                };

                // TryGetValue leaves idx at 0 for a new keyword, so the pre-increment gives the
                // first block index 1.
                alwaysCounts.TryGetValue(name, out int idx);
                alwaysCounts[name] = ++idx;

                items.Add(new HdlStructureItem
                {
                    Kind = HdlStructureItemKind.AlwaysBlock,
                    Name = name,
                    BlockIndex = idx,
                    LineNumber = block.Line,
                    ClockDisplay = ExtractClockDisplay(name, block.HeaderText),
                });
            }

            foreach (ModuleInstantiationSyntax inst in module.Instantiations)
            {
                items.Add(new HdlStructureItem
                {
                    Kind = HdlStructureItemKind.Instantiation,
                    Name = inst.InstanceName,
                    Detail = inst.ModuleType,
                    LineNumber = inst.Line,
                });
            }
        }

        // List.Sort is not stable, so items on the same line may come out in any relative order
        // here.
        items.Sort(
            delegate (HdlStructureItem a, HdlStructureItem b)
            {
                return a.LineNumber.CompareTo(b.LineNumber);
            });
        return items;
    }

    /// <summary>
    /// Adds modules, then packages, then interfaces, each followed by its members with column and
    /// range data. The list is then sorted by line, with ties kept in insertion order.
    /// </summary>
    internal static List<HdlStructureItem> ExtractFromAst(HdlAstResult ast)
    {
        List<HdlStructureItem> items = new();

        foreach (HdlModuleNode module in HdlAstQuery.FindModules(ast))
        {
            items.Add(new HdlStructureItem
            {
                Kind = HdlStructureItemKind.Module,
                Name = module.Name,
                LineNumber = module.Span.StartLine,
                Column = module.Span.StartColumn,
                EndLine = module.Span.EndLine,
            });

            AddUnitMembers(items, module.Children);
        }

        foreach (HdlPackageDeclarationNode package in HdlAstQuery.FindPackages(ast))
        {
            items.Add(new HdlStructureItem
            {
                Kind = HdlStructureItemKind.Package,
                Name = package.Name,
                LineNumber = package.Span.StartLine,
                Column = package.Span.StartColumn,
                EndLine = package.Span.EndLine,
            });

            AddUnitMembers(items, package.Children);
        }

        foreach (HdlInterfaceDeclarationNode iface in HdlAstQuery.FindInterfaces(ast))
        {
            items.Add(new HdlStructureItem
            {
                Kind = HdlStructureItemKind.Interface,
                Name = iface.Name,
                LineNumber = iface.Span.StartLine,
                Column = iface.Span.StartColumn,
                EndLine = iface.Span.EndLine,
            });

            AddUnitMembers(items, iface.Children);
        }

        // Records each item's insertion position; HdlStructureItem is a class with no equality
        // overrides, so items are keyed by reference.
        Dictionary<HdlStructureItem, int> order = new(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            order[items[i]] = i;
        }

        items.Sort(
            delegate (HdlStructureItem a, HdlStructureItem b)
            {
                int byLine = a.LineNumber.CompareTo(b.LineNumber);
                // A line tie falls back to insertion order, which makes the sort stable; a module
                // header and a port on the same line keep the module first.
                return byLine == 0 ? order[a].CompareTo(order[b]) : byLine;
            });
        return items;
    }

    /// <summary>
    /// Top-level members get depth 1. One counter dictionary covers the whole unit, including
    /// always blocks inside its generate blocks.
    /// </summary>
    private static void AddUnitMembers(List<HdlStructureItem> items, IEnumerable<HdlAstNode> children)
    {
        Dictionary<string, int> alwaysCounts = new(StringComparer.Ordinal);
        foreach (HdlAstNode child in children)
        {
            AddMember(items, child, 1, alwaysCounts);
        }
    }

    /// <summary>
    /// Generate-for, generate-if, generate-case and case-item nodes produce no item; only their
    /// children are visited, all at depth 2.
    /// </summary>
    private static void AddGenerateMembers(
        List<HdlStructureItem> items,
        IEnumerable<HdlAstNode> children,
        Dictionary<string, int> alwaysCounts)
    {
        foreach (HdlAstNode child in children)
        {
            if (child.Kind is HdlAstNodeKind.GenerateCaseItem
                or HdlAstNodeKind.GenerateFor
                or HdlAstNodeKind.GenerateIf
                or HdlAstNodeKind.GenerateCase)
            {
                // The same counters are passed down, so always numbering continues across generate
                // branches.
                AddGenerateMembers(items, child.Children, alwaysCounts);
            }
            else
            {
                AddMember(items, child, 2, alwaysCounts);
            }
        }
    }

    /// <summary>
    /// Maps one AST node to at most one item, plus the contents of a top-level generate block. Node
    /// types without a case add nothing.
    /// </summary>
    private static void AddMember(List<HdlStructureItem> items, HdlAstNode child, int depth,
        Dictionary<string, int> alwaysCounts)
    {
        switch (child)
        {
            case HdlPortNode port:
                items.Add(Member(HdlStructureItemKind.Port, port.Name, PortDetail(port), port, depth));
                break;
            case HdlParameterNode parameter:
                items.Add(Member(HdlStructureItemKind.Parameter, parameter.Name, parameter.ValueText, parameter, depth));
                break;
            case HdlLocalparamNode localparam:
                items.Add(Member(HdlStructureItemKind.Localparam, localparam.Name, localparam.ValueText, localparam, depth));
                break;
            case HdlTypeParameterDeclarationNode typeParameter:
                // Type parameters share the Parameter kind and show the default type as their
                // detail.
                items.Add(Member(HdlStructureItemKind.Parameter, typeParameter.Name, typeParameter.DefaultTypeText, typeParameter, depth));
                break;
            case HdlNetDeclarationNode net:
                items.Add(Member(HdlStructureItemKind.Signal, net.Name, SignalDetail(net.DeclarationKindText, net.RangeText), net, depth));
                break;
            case HdlVariableDeclarationNode variable:
                items.Add(Member(HdlStructureItemKind.Signal, variable.Name, SignalDetail(variable.DeclarationKindText, variable.RangeText), variable, depth));
                break;
            case HdlDataTypeReferenceNode dataType:
                items.Add(Member(HdlStructureItemKind.Signal, dataType.Name, dataType.TypeName, dataType, depth));
                break;
            case HdlTypedefDeclarationNode typedef:
                items.Add(Member(HdlStructureItemKind.Typedef, typedef.Name, typedef.UnderlyingTypeText, typedef, depth));
                break;
            case HdlEnumDeclarationNode enumDeclaration:
                items.Add(Member(HdlStructureItemKind.Enum, enumDeclaration.Name, enumDeclaration.BaseTypeText, enumDeclaration, depth));
                break;
            case HdlStructDeclarationNode structDeclaration:
                items.Add(Member(HdlStructureItemKind.Struct, structDeclaration.Name, structDeclaration.IsPacked ? "packed" : "", structDeclaration, depth));
                break;
            case HdlImportDeclarationNode import:
                items.Add(Member(HdlStructureItemKind.Import, ImportName(import), "", import, depth));
                break;
            case HdlContinuousAssignmentNode assignment:
                // Assign items are named by their left-hand-side text.
                items.Add(Member(HdlStructureItemKind.Assign, assignment.LhsText, "", assignment, depth));
                break;
            case HdlAlwaysBlockNode always:
            {
                // Numbering is keyed by the keyword text; for example, always_ff, always,
                // always_ff get indices 1, 1, 2.
                string name = always.AlwaysKindText;
                alwaysCounts.TryGetValue(name, out int idx);
                alwaysCounts[name] = ++idx;
                items.Add(new HdlStructureItem
                {
                    Kind = HdlStructureItemKind.AlwaysBlock,
                    Name = name,
                    BlockIndex = idx,
                    LineNumber = always.Span.StartLine,
                    EndLine = always.Span.EndLine,
                    ClockDisplay = ExtractClockDisplay(name, always.SensitivityText),
                    Depth = depth,
                });
                break;
            }
            case HdlInitialBlockNode initial:
                items.Add(Member(HdlStructureItemKind.Initial, "initial", "", initial, depth, withEnd: true));
                break;
            case HdlFunctionNode function:
                items.Add(Member(HdlStructureItemKind.Function, function.Name, "", function, depth, withEnd: true));
                break;
            case HdlTaskNode task:
                items.Add(Member(HdlStructureItemKind.Task, task.Name, "", task, depth, withEnd: true));
                break;
            case HdlModuleInstantiationNode instantiation:
            {
                // Only the first instance name is used; with no instance child the name is empty.
                HdlModuleInstanceNode? instance = instantiation.Children.OfType<HdlModuleInstanceNode>().FirstOrDefault();
                // When the extent is unknown, every range field stays zero.
                HdlAstSourceExtent extent = instantiation.Extent;
                items.Add(new HdlStructureItem
                {
                    Kind = HdlStructureItemKind.Instantiation,
                    Name = instance?.InstanceName ?? "",
                    Detail = instantiation.ModuleType,
                    LineNumber = instantiation.Span.StartLine,
                    Column = instantiation.Span.StartColumn,
                    RangeStartLine = extent.IsKnown ? extent.StartLine : 0,
                    RangeStartColumn = extent.IsKnown ? extent.StartColumn : 0,
                    EndLine = extent.IsKnown ? extent.EndLine : 0,
                    EndColumn = extent.IsKnown ? extent.EndColumn : 0,
                    Depth = depth,
                });
                break;
            }
            case HdlGenerateBlockNode generate:
                items.Add(Member(HdlStructureItemKind.Generate, "generate", "", generate, depth, withEnd: true));
                // Only generate blocks at depth 1 are expanded. A generate block met among
                // generate members (depth 2) gets its own item, but its children are not listed.
                if (depth == 1)
                {
                    AddGenerateMembers(items, generate.Children, alwaysCounts);
                }
                break;
            case HdlModportDeclarationNode modport:
                items.Add(Member(HdlStructureItemKind.Modport, modport.Name, "", modport, depth));
                break;
        }
    }

    /// <summary>
    /// LineNumber and Column come from the span. With withEnd, EndLine is the span's end and the
    /// range and end-column fields stay zero. Otherwise a known extent supplies the range start and
    /// the end line and column, and an unknown extent leaves them zero.
    /// </summary>
    private static HdlStructureItem Member(HdlStructureItemKind kind, string name, string detail, HdlAstNode node, int depth, bool withEnd = false)
    {
        HdlAstSourceSpan span = node.Span;
        HdlAstSourceExtent extent = withEnd || !node.Extent.IsKnown ? HdlAstSourceExtent.None : node.Extent;
        return new HdlStructureItem
        {
            Kind = kind,
            Name = name,
            Detail = detail,
            LineNumber = span.StartLine,
            Column = span.StartColumn,
            EndLine = withEnd ? span.EndLine : (extent.IsKnown ? extent.EndLine : 0),
            EndColumn = extent.IsKnown ? extent.EndColumn : 0,
            RangeStartLine = extent.IsKnown ? extent.StartLine : 0,
            RangeStartColumn = extent.IsKnown ? extent.StartColumn : 0,
            Depth = depth,
        };
    }

    /// <summary>
    /// Joins the non-empty parts with spaces; direction "input", empty type and range "[7:0]" give
    /// "input [7:0]".
    /// </summary>
    private static string PortDetail(HdlPortNode port)
    {
        return string.Join(" ", new[] { port.Direction, port.TypeText, port.RangeText }
            .Where(static text => !string.IsNullOrEmpty(text)));
    }

    /// <summary>
    /// "wire" with "[3:0]" gives "wire [3:0]"; an empty range gives just the kind text.
    /// </summary>
    private static string SignalDetail(string kindText, string rangeText)
    {
        return string.IsNullOrEmpty(rangeText) ? kindText : kindText + " " + rangeText;
    }

    /// <summary>
    /// With no imports the name is "import". With entries (pkg, *) plus one more, it is "pkg::*
    /// (+1)".
    /// </summary>
    private static string ImportName(HdlImportDeclarationNode imp)
    {
        if (imp.Imports.Count == 0)
        {
            return "import";
        }

        (string packageName, string memberName) = imp.Imports[0];
        string first = packageName + "::" + memberName;
        return imp.Imports.Count == 1 ? first : $"{first} (+{imp.Imports.Count - 1})";
    }

    /// <summary>
    /// AlwaysBlock の clock signal 表示文字列を抽出する。
    /// 戻り値: "clk: [NAME]" (resolve 成功) / "clk: [none]" (comb) /
    /// "clk: [unknown]" (signal 名未解決)。
    /// </summary>
    private static string ExtractClockDisplay(string kw, string headerText)
    {
        // always_comb and always_latch count as unclocked whatever their header says.
        if (kw == "always_comb" || kw == "always_latch")
        {
            return "clk: [none]";
        }

        if (string.IsNullOrEmpty(headerText))
        {
            return "clk: [unknown]";
        }

        // This check runs before the list regex, because "@(*)" would otherwise match as a list
        // with no edges and yield unknown.
        if (CombSensRe.IsMatch(headerText))
        {
            return "clk: [none]";
        }

        Match m = SensListRe.Match(headerText);
        if (!m.Success)
        {
            return "clk: [unknown]";
        }

        // For "@(posedge clk or negedge rst_n)", sensList is "posedge clk or negedge rst_n", rst_n
        // is filtered out, and the result is "clk: [clk]". A list like "@(a or b)" has no edges
        // and gives unknown.
        string sensList = m.Groups[1].Value;
        List<string> names = new();
        foreach (Match em in EdgeRe.Matches(sensList))
        {
            string name = em.Groups[1].Value;
            if (!IsResetSignalName(name))
            {
                names.Add(name);
            }
        }

        // Several clocks are joined, for example "clk: [clk_a, clk_b]"; if every edge signal looks
        // like a reset, the result is unknown.
        return names.Count > 0 ? "clk: [" + string.Join(", ", names) + "]" : "clk: [unknown]";
    }
}
