/*
 * Builds a documentation model for one HDL source file from its parse result and symbol table.
 * Extract passes each module and interface to BuildUnit, along with that unit's scope when the
 * symbol table has one. Modules also get the state machines from HdlFsmDetector whose module name
 * matches. The units are then ordered by source line. BuildUnit checks the section selection flags
 * and calls one builder per chosen section, each returning a table of string rows. Symbol-table
 * data is used where a scope exists, with raw syntax as a fallback for ports and the parameter
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.Documentation
{
    internal static class HdlDocumentationExtractor
    {
        /// <summary>
        /// Placeholder for blank cells, used by Cell and JoinTypeAndRange; it is also built into
        /// FsmConditionNote, so changing it changes that note's text.
        /// </summary>
        internal const string Empty = "-";
        /// <summary>
        /// Shown when a port direction or a packed width cannot be determined.
        /// </summary>
        internal const string Unresolved = "Unresolved";
        internal const string StateMachinesTitle = "Finite State Machines";
        internal const string FsmTitlePrefix = "FSM: ";
        internal const string FsmStatesTitle = "States";
        internal const string FsmTransitionsTitle = "Transitions";
        internal const string FsmConditionNote = "A condition of " + Empty + " is a transition the analysis found unconditional or whose guard it could not label; otherwise "
                                                 + "is the final else of a branch chain.";
        internal const string PortWidthNote = "Widths are computed with this module's own default parameters. An instance that overrides them will differ.";
        internal const string IncompletePortListNote = "The parser could not read this unit's complete port list; entries may be missing.";
        internal const string FsmDiagramTitle = "State Diagram";

        internal const string NormalizedValuesNote = "Values are normalized from the analysis - not a copy of the source text.";

        public static HdlDocumentationModel Extract(
            ParseResult parse,
            SymbolTableResult symbols,
            string sourceFileName,
            RtlLanguage language,
            HdlDocumentationSections sections,
            Func<HdlFsm, string>? renderStateDiagram = null)
        {
            // Every language value other than SystemVerilog is labelled "Verilog".
            string languageLabel = language == RtlLanguage.SystemVerilog ? "SystemVerilog" : "Verilog";
            // Detection only runs when the state machine section is selected, and it runs without
            // a cancellation token, so it cannot be interrupted from here.
            var machines = sections.StateMachines
                ? HdlFsmDetector.Detect(parse, symbols, CancellationToken.None)
                : new List<HdlFsm>();
            // Each unit is kept with its source line so the final list follows file order rather
            // than the modules-then-interfaces order of the loops.
            var units = new List<(int Line, HdlDocUnit Unit)>();

            foreach (var module in parse.Modules)
            {
                // When no scope is found, scope stays null and the builders either fall back to
                // syntax or return empty sections.
                symbols.ModuleScopes.TryGetValue(module.Name, out var scope);
                // Machines are matched to modules by exact ordinal name, so two modules with the
                // same name would both receive the same machines.
                var moduleFsms = machines
                    .Where(m => string.Equals(m.ModuleName, module.Name, StringComparison.Ordinal))
                    .ToList();
                units.Add((module.Line, BuildUnit("Module", module.Name, sourceFileName, languageLabel, sections, scope,
                    module.Ports, module.PortNames, module.HasCompletePortList, module.Declarations, module.Typedefs,
                    module.Enums, module.Structs, module.Instantiations, module.TasksAndFunctions, module.Imports, null,
                    moduleFsms, renderStateDiagram)));
            }
            foreach (var iface in parse.Interfaces)
            {
                symbols.InterfaceScopes.TryGetValue(iface.Name, out var scope);
                // Interfaces always report a complete port list and pass no tasks, FSMs or diagram
                // renderer, so they never get Functions or FSM sections; only they supply
                // modports.
                units.Add((iface.Line, BuildUnit("Interface", iface.Name, sourceFileName, languageLabel, sections, scope,
                    iface.Ports, iface.PortNames, true, iface.Declarations, iface.Typedefs,
                    iface.Enums, iface.Structs, iface.Instantiations, null, iface.Imports, iface.Modports,
                    Array.Empty<HdlFsm>(), null)));
            }

            var sorted = units.OrderBy(u => u.Line).Select(u => u.Unit).ToList();
            return new HdlDocumentationModel(sourceFileName, languageLabel, sorted);
        }

        private static HdlDocUnit BuildUnit(
            string kindLabel,
            string name,
            string sourceFileName,
            string languageLabel,
            HdlDocumentationSections selected,
            HdlScope? scope,
            List<PortDeclarationSyntax> ports,
            List<(string Name, int Line, int SourceOffset)> portNames,
            bool hasCompletePortList,
            List<DeclarationSyntax> declarations,
            List<TypedefDeclarationSyntax> typedefs,
            List<EnumDeclarationSyntax> enums,
            List<StructDeclarationSyntax> structs,
            List<ModuleInstantiationSyntax> instantiations,
            List<TaskOrFunctionSyntax>? tasksAndFunctions,
            List<ImportDeclarationSyntax> imports,
            List<ModportDeclarationSyntax>? modports,
            IReadOnlyList<HdlFsm> machines,
            Func<HdlFsm, string>? renderStateDiagram)
        {
            // Port order comes from the header name list when it has entries, otherwise from the
            // declarations; blank names are dropped and repeats keep only their first position,
            // e.g. [clk, rst, clk] becomes [clk, rst].
            var orderedPortNames = (portNames.Count > 0
                ? portNames.Select(p => p.Name)
                : ports.Select(p => p.Name)).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            var sections = new List<HdlDocSection>();

            if (selected.Overview)
            {
                // With a scope, only Parameter symbols are counted and local parameters are left
                // out; without one, declarations whose type text begins with "parameter" are
                // counted instead.
                int paramCount = scope != null
                    ? scope.Symbols.Count(s => s.Kind == HdlSymbolKind.Parameter)
                    : declarations.Count(d => IsParameterText(d.TypeText, "parameter"));
                sections.Add(new HdlDocSection("Overview", new[] { "Property", "Value" }, new[]
                {
                    Row(kindLabel, name),
                    Row("Source file", sourceFileName),
                    Row("Language", languageLabel),
                    Row("Ports", orderedPortNames.Count.ToString()),
                    Row("Parameters", paramCount.ToString()),
                    Row("Instances", instantiations.Count.ToString()),
                }));
            }
            if (selected.Ports)
            {
                // Modports appear only when the Ports section is selected, and only for
                // interfaces, since modules pass null.
                AddIfAny(sections, BuildPortsSection(orderedPortNames, ports, scope, hasCompletePortList));
                if (modports != null) AddIfAny(sections, BuildModportsSection(modports));
            }
            if (selected.Parameters)
                AddIfAny(sections, BuildParameterSection("Parameters", HdlSymbolKind.Parameter, scope));
            if (selected.LocalParameters)
                AddIfAny(sections, BuildParameterSection("Local Parameters", HdlSymbolKind.LocalParam, scope));
            if (selected.Signals)
                AddIfAny(sections, BuildSignalsSection(scope));
            // FSM sections are added directly rather than through AddIfAny, because the heading
            // section has no rows and would otherwise be dropped.
            if (selected.StateMachines && machines.Count > 0)
                sections.AddRange(BuildStateMachineSections(machines, renderStateDiagram));
            if (selected.Types)
                AddIfAny(sections, BuildTypesSection(typedefs, enums, structs));
            if (selected.Instances)
                AddIfAny(sections, BuildInstancesSection(instantiations));
            if (selected.FunctionsAndTasks && tasksAndFunctions != null)
                AddIfAny(sections, BuildFunctionsSection(tasksAndFunctions));
            if (selected.Imports)
                AddIfAny(sections, BuildImportsSection(imports));

            return new HdlDocUnit(kindLabel, name, sections);
        }

        /// <summary>
        /// Drops sections with zero rows, so a selected section with nothing to show leaves no
        /// empty table.
        /// </summary>
        private static void AddIfAny(List<HdlDocSection> sections, HdlDocSection section)
        {
            if (section.Rows.Count > 0) sections.Add(section);
        }

        private static IReadOnlyList<string> Row(params string[] cells) => cells;
        /// <summary>
        /// Blank or whitespace text becomes the Empty placeholder; anything else is trimmed.
        /// </summary>
        private static string Cell(string value) => string.IsNullOrWhiteSpace(value) ? Empty : value.Trim();

        private static HdlDocSection BuildPortsSection(
            IReadOnlyList<string> orderedPortNames,
            List<PortDeclarationSyntax> ports,
            HdlScope? scope,
            bool hasCompletePortList)
        {
            var rows = new List<IReadOnlyList<string>>();
            foreach (string portName in orderedPortNames)
            {
                // The symbol gives resolved data; the syntax port is the first declaration with
                // the same name and is used when no symbol exists.
                var symbol = scope?.FindLocal(portName);
                var syntaxPort = ports.FirstOrDefault(p => string.Equals(p.Name, portName, StringComparison.Ordinal));
                string name = portName;
                // A non-empty unpacked dimension from the symbol wins over the syntax one; it is
                // appended to the name, e.g. "mem [0:3]".
                string dimension = symbol?.UnpackedDimensionText is { Length: > 0 } symbolDimension
                    ? symbolDimension
                    : syntaxPort?.UnpackedDimensionText ?? "";
                if (dimension.Length > 0) name = portName + " " + dimension;

                // Direction and type come entirely from the symbol when one is found, otherwise
                // from syntax; a missing or Unknown direction shows as Unresolved.
                string dir = symbol != null ? DirectionLabel(symbol.Direction) : DirectionLabel(syntaxPort?.Direction ?? PortDirection.Unknown);
                string type = symbol != null ? JoinTypeAndRange(symbol.DataTypeText, symbol.RangeText)
                                             : JoinTypeAndRange(syntaxPort?.TypeText, syntaxPort?.RangeText);
                // Width comes only from the symbol's type info, so ports without a symbol always
                // show Unresolved.
                rows.Add(Row(name, dir, type, WidthLabel(symbol?.TypeInfo)));
            }
            // The incomplete-list warning is put before the width note, and no note is attached
            // when there are no rows.
            string note = hasCompletePortList ? PortWidthNote : IncompletePortListNote + " " + PortWidthNote;
            return new HdlDocSection("Ports", new[] { "Name", "Direction", "Type", "Width" }, rows,
                Note: rows.Count > 0 ? note : null);
        }

        private static HdlDocSection BuildModportsSection(List<ModportDeclarationSyntax> modports)
        {
            var rows = new List<IReadOnlyList<string>>();
            foreach (var modport in modports)
            {
                // Each entry is direction then name, trimmed so that a blank direction leaves just
                // the name, e.g. "input a, output b".
                string entries = string.Join(", ",
                    modport.Entries.Select(e => (e.Direction + " " + e.Name).Trim()));
                rows.Add(Row(Cell(modport.Name), Cell(entries)));
            }
            return new HdlDocSection("Modports", new[] { "Modport", "Entries" }, rows);
        }

        private static HdlDocSection BuildParameterSection(string title, HdlSymbolKind kind, HdlScope? scope)
        {
            var rows = new List<IReadOnlyList<string>>();
            if (scope != null)
                foreach (var symbol in scope.Symbols)
                    if (symbol.Kind == kind)
                    {
                        // Type parameters show the literal "type"; other parameters show their
                        // data type with the leading keyword removed, plus the range.
                        string type = symbol.IsTypeParameter ? "type" : JoinTypeAndRange(StripParameterKeyword(symbol.DataTypeText), symbol.RangeText);
                        rows.Add(Row(symbol.Name, type, Cell(symbol.ValueText)));
                    }
            return new HdlDocSection(title, new[] { "Name", "Type", "Default" }, rows,
                Note: rows.Count > 0 ? NormalizedValuesNote : null);
        }

        /// <summary>
        /// Removes only a leading "parameter" or "localparam" (ordinal match), so "parameter int"
        /// becomes "int"; other text is returned trimmed, and null becomes "".
        /// </summary>
        private static string StripParameterKeyword(string dataTypeText)
        {
            string text = (dataTypeText ?? "").Trim();
            foreach (string kw in new[] { "parameter", "localparam" })
                if (text.StartsWith(kw, StringComparison.Ordinal)) return text[kw.Length..].Trim();
            return text;
        }

        private static HdlDocSection BuildSignalsSection(HdlScope? scope)
        {
            var rows = new List<IReadOnlyList<string>>();
            // Parameters and local parameters are listed here as well as in their own sections.
            // The Kind column holds type and range text, not the symbol kind.
            if (scope != null)
                foreach (var symbol in scope.Symbols)
                    if (symbol.Kind == HdlSymbolKind.Net || symbol.Kind == HdlSymbolKind.Variable
                        || symbol.Kind == HdlSymbolKind.LocalParam || symbol.Kind == HdlSymbolKind.Parameter)
                    {
                        string name = symbol.UnpackedDimensionText is { Length: > 0 }
                            ? symbol.Name + " " + symbol.UnpackedDimensionText
                            : symbol.Name;
                        rows.Add(Row(name, JoinTypeAndRange(symbol.DataTypeText, symbol.RangeText), WidthLabel(symbol.TypeInfo)));
                    }
            return new HdlDocSection("Signals", new[] { "Name", "Kind", "Width" }, rows);
        }

        private static IEnumerable<HdlDocSection> BuildStateMachineSections(
            IReadOnlyList<HdlFsm> machines, Func<HdlFsm, string>? renderStateDiagram)
        {
            // Untitled-table heading section that groups the per-machine sections after it; it is
            // emitted once, before any machine.
            yield return new HdlDocSection(StateMachinesTitle, Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>());
            foreach (var fsm in machines)
            {
                var summary = new List<IReadOnlyList<string>>
                {
                    Row("State signal", fsm.StateVariableName),
                };
                if (!string.IsNullOrEmpty(fsm.NextStateVariableName))
                    summary.Add(Row("Next-state signal", fsm.NextStateVariableName!));
                if (fsm.StateWidth is int width)
                    summary.Add(Row("Width", width == 1 ? "1 bit" : width + " bits"));
                summary.Add(Row(FsmStatesTitle, fsm.States.Count.ToString()));
                if (!string.IsNullOrEmpty(fsm.ResetStateName))
                    summary.Add(Row("Reset state", fsm.ResetStateName!));
                // Level 1 nests each machine under the heading, and its States, Transitions and
                // Diagram sections sit at level 2 beneath it.
                yield return new HdlDocSection(FsmTitlePrefix + fsm.Name, new[] { "Property", "Value" }, summary, Level: 1);

                var states = fsm.States.Select(s => Row(s.Name, Cell(s.ValueText))).ToList();
                yield return new HdlDocSection(FsmStatesTitle, new[] { "State", "Value" }, states, Level: 2);

                // A blank guard becomes "-", which is the case FsmConditionNote explains.
                var transitions = fsm.Transitions.Select(t => Row(t.FromState, Cell(t.ConditionText), t.ToState)).ToList();
                yield return new HdlDocSection(FsmTransitionsTitle, new[] { "From", "Condition", "To" }, transitions,
                    Note: transitions.Count > 0 ? FsmConditionNote : null, Level: 2);

                // Because this method is an iterator, the renderer runs when BuildUnit enumerates
                // the sections, once per machine. A null renderer or an empty result adds no
                // diagram section.
                string? diagram = renderStateDiagram?.Invoke(fsm);
                if (!string.IsNullOrEmpty(diagram))
                    yield return new HdlDocSection(FsmDiagramTitle, Array.Empty<string>(), Array.Empty<IReadOnlyList<string>>(),
                        DiagramSvg: diagram!, Level: 2);
            }
        }

        private static HdlDocSection BuildTypesSection(
            List<TypedefDeclarationSyntax> typedefs, List<EnumDeclarationSyntax> enums, List<StructDeclarationSyntax> structs)
        {
            var rows = new List<IReadOnlyList<string>>();
            foreach (var td in typedefs)
                rows.Add(Row(Cell(td.Name), "typedef", JoinTypeAndRange(td.UnderlyingTypeText, td.RangeText)));
            foreach (var en in enums)
            {
                string literals = string.Join(", ", en.Literals.Select(l => l.Name));
                // Literal names are listed in declaration order, with a base type prefixed when
                // there is one, e.g. "logic [1:0]: IDLE, RUN".
                string details = en.BaseTypeText is { Length: > 0 } bt ? bt + ": " + literals : literals;
                rows.Add(Row(Cell(en.DeclaredName), "enum", Cell(details)));
            }
            foreach (var st in structs)
            {
                string kind = st.IsUnion ? "union" : "struct";
                // A packed union reads "union (packed)".
                if (st.IsPacked) kind += " (packed)";
                // Singular only for exactly one field, so zero fields reads "0 fields".
                string fields = st.Fields.Count == 1 ? "field" : "fields";
                rows.Add(Row(Cell(st.DeclaredName), kind, $"{st.Fields.Count} {fields}"));
            }
            return new HdlDocSection("Types", new[] { "Name", "Kind", "Details" }, rows);
        }

        private static HdlDocSection BuildInstancesSection(List<ModuleInstantiationSyntax> instantiations)
        {
            var rows = instantiations.Select(i => Row(Cell(i.InstanceName), Cell(i.ModuleType))).ToList();
            return new HdlDocSection("Instances", new[] { "Instance", "Module Type" }, rows);
        }

        private static HdlDocSection BuildFunctionsSection(List<TaskOrFunctionSyntax> tasksAndFunctions)
        {
            var rows = new List<IReadOnlyList<string>>();
            foreach (var tf in tasksAndFunctions)
            {
                // Each formal is rendered by FormatFormal, and a routine with no formals shows
                // "-".
                string args = string.Join(", ", tf.Parameters.Select(FormatFormal));
                rows.Add(Row(Cell(tf.Name), tf.IsFunction ? "function" : "task", Cell(args)));
            }
            return new HdlDocSection("Functions and Tasks", new[] { "Name", "Kind", "Arguments" }, rows);
        }

        private static string FormatFormal(PortDeclarationSyntax formal)
        {
            // Blank parts are skipped, so Input, "logic", "[7:0]", "data" gives "input logic [7:0]
            // data", and an Unknown direction adds nothing.
            var parts = new[]
            {
                formal.Direction == PortDirection.Unknown ? "" : formal.Direction.ToString().ToLowerInvariant(),
                formal.TypeText,
                formal.RangeText,
                formal.Name,
            };
            return string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private static HdlDocSection BuildImportsSection(List<ImportDeclarationSyntax> imports)
        {
            var rows = new List<IReadOnlyList<string>>();
            foreach (var decl in imports)
                foreach (var (pkg, item, _, _) in decl.Imports)
                    rows.Add(Row(Cell(pkg + "::" + item)));
            return new HdlDocSection("Imports", new[] { "Import" }, rows);
        }

        /// <summary>
        /// Overload for the symbol table's direction enum; the next one handles the parser's enum,
        /// with the same labels.
        /// </summary>
        private static string DirectionLabel(HdlPortDirection direction) => direction switch
        {
            HdlPortDirection.Input => "input",
            HdlPortDirection.Output => "output",
            HdlPortDirection.Inout => "inout",
            _ => Unresolved,
        };

        private static string DirectionLabel(PortDirection direction) => direction switch
        {
            PortDirection.Input => "input",
            PortDirection.Output => "output",
            PortDirection.Inout => "inout",
            _ => Unresolved,
        };

        private static string WidthLabel(HdlTypeInfo? typeInfo)
        {
            var width = typeInfo?.PackedWidth;
            // An absent type, an absent width or a width not known at analysis time all show as
            // Unresolved.
            if (width is null || !width.IsKnown) return Unresolved;
            return width.BitWidth == 1 ? "1 bit" : $"{width.BitWidth} bits";
        }

        private static string JoinTypeAndRange(string? typeText, string? rangeText)
        {
            string type = (typeText ?? "").Trim();
            string range = (rangeText ?? "").Trim();
            // Joins with one space and trims, so "logic" and "[3:0]" give "logic [3:0]", and a
            // lone range has no leading space; if both are blank the result is "-".
            string combined = (type + " " + range).Trim();
            return combined.Length == 0 ? Empty : combined;
        }

        /// <summary>
        /// Used only for the scope-less parameter count; leading whitespace is ignored and a null
        /// type text counts as not matching.
        /// </summary>
        private static bool IsParameterText(string typeText, string keyword)
            => (typeText ?? "").TrimStart().StartsWith(keyword, StringComparison.Ordinal);
    }
}
