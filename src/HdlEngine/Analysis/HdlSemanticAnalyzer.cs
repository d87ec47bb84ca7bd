/*
 * Runs a fixed sequence of semantic checks over one parse result, its symbol table and its
 * reference graph, and collects every warning and error into one list that becomes the returned
 * SemanticAnalysisResult. Analyze first runs the per-module checks for each module that has a
 * scope, then file-wide checks on enums, structs, typedefs, type names, time scopes, modports and
 * package imports. It then appends the type checker's output and passes the list to the class,
 * constraint and coverage analyzers with one shared suppression context. The checks here only
 * append, so diagnostics come out in check order.
 */
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

internal static class HdlSemanticAnalyzer
{
    /// <summary>
    /// Per-module checks run only for modules found in symbols.ModuleScopes. activeDefaultNettype
    /// selects which undeclared-signal code is used. externalInterfaces maps interface names from
    /// other parsed files to their modport names. language switches the Verilog-only checks (genvar
    /// loop variables, real edge descriptors, function formals) on or off; other checks run for
    /// every language.
    /// </summary>
    public static SemanticAnalysisResult Analyze(ParseResult parseResult, SymbolTableResult symbols, ReferenceGraphResult references, string? activeDefaultNettype = null, IReadOnlyDictionary<string, IReadOnlySet<string>>? externalInterfaces = null, RtlLanguage language = RtlLanguage.Verilog, CancellationToken cancellationToken = default)
    {
        // The single accumulator shared by every check below; nothing is removed or reordered once
        // added.
        var diags = new List<HdlSemanticDiagnostic>();

        foreach (var module in parseResult.Modules)
        {
            // Polled once per module; a cancellation throws out of Analyze, so the partly filled
            // local list is simply dropped.
            cancellationToken.ThrowIfCancellationRequested();
            // A module with no scope entry gets none of the per-module checks, because most of
            // them resolve names against that scope.
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope))
                continue;
            CheckUndeclaredSignals(module, moduleScope, references, activeDefaultNettype, diags);
            CheckUnusedSignals(module, moduleScope, references, diags);
            CheckAssignmentToInput(module, moduleScope, references, diags);
            CheckUnknownNamedPort(module, symbols, diags);
            CheckUnresolvedModuleInstance(module, symbols, diags);
            CheckMixedPortConnections(module, diags);
            CheckFunctionMissingReturn(module, diags);
            CheckFunctionTimingControl(module, diags);
            CheckVerilogFunctionFormals(module, language, diags);
            CheckInterfacePortTypes(module, moduleScope, externalInterfaces, diags);
            CheckAlwaysFfEventControl(module, diags);
            CheckAlwaysFfMultipleEventControls(module, diags);
            CheckRealEdgeDescriptor(module, moduleScope, language, diags);
            // The same time-scope routine serves modules, packages and interfaces; the label
            // argument only changes the wording of the message.
            CheckTimeScopeDeclarations(module.TimeScopeDeclarations, module.FirstNonTimeItemLine, "module", module.Name, diags);
            CheckDuplicateAttributes(module, diags);
            CheckNetStrength(module, diags);
            CheckConstantContexts(module, moduleScope, diags);
        }

        // The file-wide checks walk parseResult containers or the FileScope tree themselves, so
        // they run once per analysis rather than once per module.
        CheckLoopGenerateVariableIsGenvar(symbols, language, diags);
        CheckEnumDuplicateLiterals(parseResult, diags);
        CheckEnumRange(parseResult, symbols, diags);
        CheckPackedStructUnpackedFields(parseResult, diags);
        CheckCyclicTypedefs(parseResult, symbols, diags);
        // These two start at FileScope and recurse through every child scope reachable from it.
        CheckCyclicStructFields(symbols.FileScope, diags);
        CheckUnknownTypeNames(symbols.FileScope, diags);

        foreach (var pkg in parseResult.Packages)
        {
            CheckTimeScopeDeclarations(pkg.TimeScopeDeclarations, pkg.FirstNonTimeItemLine, "package", pkg.Name, diags);
        }

        foreach (var iface in parseResult.Interfaces)
        {
            CheckTimeScopeDeclarations(iface.TimeScopeDeclarations, iface.FirstNonTimeItemLine, "interface", iface.Name, diags);
        }

        // Second cancellation point, placed before the modport, import and type-checking stages.
        cancellationToken.ThrowIfCancellationRequested();
        CheckDuplicateModports(parseResult, diags);
        CheckUnknownModportSignals(parseResult, symbols, diags);

        // Import checks run in three steps: explicit-import validation per container, then
        // ambiguity among wildcard imports seen through resolved references, then cycles in the
        // package import graph.
        CheckPackageImports(parseResult, symbols, diags);
        CheckAmbiguousWildcardImports(references, diags);
        CheckCircularPackageImports(parseResult, diags);

        cancellationToken.ThrowIfCancellationRequested();
        // The type checker returns its own diagnostics, which are appended after every check in
        // this class.
        diags.AddRange(HdlTypeChecker.Check(parseResult, symbols));

        // One context instance is passed to all three analyzers, so whatever state it collects in
        // an earlier call is visible to the later ones.
        var cascadeSuppression = new HdlCascadeSuppressionContext();
        HdlClassSemanticAnalyzer.Analyze(parseResult, symbols, cascadeSuppression, diags);
        HdlConstraintSemanticAnalyzer.Analyze(parseResult, symbols, cascadeSuppression, diags);
        HdlCoverageSemanticAnalyzer.Analyze(parseResult, symbols, cascadeSuppression, diags);
        return new SemanticAnalysisResult(diags);
    }

    /// <summary>
    /// Reports references that resolved to no symbol, lie inside this module's scope tree and are
    /// not package imports or instance references. The warning code is HDLW0012 when
    /// `default_nettype none` is active and HDLW0001 otherwise; the text and location are otherwise
    /// the same.
    /// </summary>
    private static void CheckUndeclaredSignals(ModuleDeclarationSyntax module, HdlScope moduleScope, ReferenceGraphResult references, string? activeDefaultNettype, List<HdlSemanticDiagnostic> diags)
    {
        // Exact, case-sensitive match: null or any other spelling leaves the plain HDLW0001
        // wording in force.
        bool netTypeNoneActive = string.Equals(activeDefaultNettype, "none", StringComparison.Ordinal);

        // one warning per (owning scope, undeclared name) pair: repeated references to
        // the same undeclared signal in the same scope add no new information
        var reported = new HashSet<(string Name, HdlScope Scope)>();

        // references.References covers the whole file, so each module pass scans the full list and
        // keeps only entries whose owning scope lies under this module.
        foreach (var reference in references.References)
        {
            if (reference.ResolvedSymbol != null || reference.Kind == HdlReferenceKind.PackageImport || reference.Kind == HdlReferenceKind.InstanceReference)
                continue;
            if (!IsInSubtree(reference.OwningScope, moduleScope))
                continue;
            // A reference whose name equals the enclosing module's own name is never reported.
            if (reference.Name == module.Name)
                continue;
            // Code in a generate branch marked inactive is not elaborated, so undeclared names
            // there are ignored.
            if (reference.OwningScope.IsInactiveGenerateBranch())
                continue;
            // Keyed on name and owning scope, so a name used three times in one scope yields one
            // warning, but the same name used in two sibling generate scopes yields one warning
            // each.
            if (!reported.Add((reference.Name, reference.OwningScope)))
                continue;

            if (netTypeNoneActive)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0012", SemanticSeverity.Warning,
                    $"Signal '{reference.Name}' is used but not declared in module '{module.Name}', and " +
                    "`default_nettype none` disallows an implicit net here.",
                    module.Name,
                    reference.Line, reference.Column));
            }
            else
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0001", SemanticSeverity.Warning,
                    $"Signal '{reference.Name}' is used but not declared in module '{module.Name}'.",
                    module.Name,
                    reference.Line, reference.Column));
            }
        }
    }

    /// <summary>
    /// Only symbols held directly in the module scope are examined, and only nets, variables,
    /// integers and genvars; ports and other kinds are never reported as unused.
    /// </summary>
    private static void CheckUnusedSignals(ModuleDeclarationSyntax module, HdlScope moduleScope, ReferenceGraphResult references, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var symbol in moduleScope.Symbols)
        {
            if (symbol.Kind != HdlSymbolKind.Net && symbol.Kind != HdlSymbolKind.Variable && symbol.Kind != HdlSymbolKind.Integer && symbol.Kind != HdlSymbolKind.Genvar)
                continue;
            // Comparing with true means a symbol that has no declaring scope is still checked.
            if (symbol.DeclaringScope?.IsInactiveGenerateBranch() == true)
                continue;
            if (!references.IsReferenced(symbol))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0003", SemanticSeverity.Warning,
                    $"Signal '{symbol.Name}' is declared but never used in module '{module.Name}'.",
                    module.Name,
                    symbol.Line, symbol.Column));
            }
        }
    }

    /// <summary>
    /// Every write reference inside the module tree that resolves to an input port is reported at
    /// its own location. Repeated writes are not merged, so three assignments to one input give
    /// three warnings.
    /// </summary>
    private static void CheckAssignmentToInput(ModuleDeclarationSyntax module, HdlScope moduleScope, ReferenceGraphResult references, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var reference in references.References)
        {
            if (reference.Kind != HdlReferenceKind.Write || !IsInSubtree(reference.OwningScope, moduleScope))
                continue;
            var symbol = reference.ResolvedSymbol;
            // Unresolved writes are left to the undeclared-signal check; writes that sit in an
            // inactive generate branch are skipped.
            if (symbol != null && symbol.Kind == HdlSymbolKind.Port && symbol.Direction == HdlPortDirection.Input
                && !reference.OwningScope.IsInactiveGenerateBranch())
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0004", SemanticSeverity.Warning,
                    $"Input port '{reference.Name}' is being assigned a value in module '{module.Name}'.",
                    module.Name,
                    reference.Line, reference.Column));
            }
        }
    }

    /// <summary>
    /// Checks each named connection of an instance against the child module's local symbols and
    /// reports names that are not ports there. Instance arrays, child modules with no scope and
    /// child modules whose port list is incomplete are skipped, because a missing port cannot be
    /// concluded for them.
    /// </summary>
    private static void CheckUnknownNamedPort(ModuleDeclarationSyntax module, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var inst in module.Instantiations)
        {
            if (inst.ArrayRange != null)
                continue;
            if (!symbols.ModuleScopes.TryGetValue(inst.ModuleType, out var childModuleScope))
                continue;
            if (!childModuleScope.HasCompletePortList)
                continue;
            foreach (var conn in inst.PortConnections)
            {
                // Positional connections carry no formal name, so there is nothing to look up.
                if (conn.FormalName == null) continue;
                var port = childModuleScope.FindLocal(conn.FormalName);
                // A local net or variable with the connection's name does not count; the symbol
                // must be a port.
                if (port == null || port.Kind != HdlSymbolKind.Port)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0005", SemanticSeverity.Warning,
                        $"Unknown named port '{conn.FormalName}' on instance '{inst.InstanceName}' of module '{inst.ModuleType}'.",
                        module.Name,
                        conn.Line, conn.Column));
                }
            }
        }
    }

    /// <summary>
    /// Flags an instance whose connection list uses both positional and named connections. For `u
    /// (a, .b(x))` the first entry is positional, so `.b(x)` is the first mismatch and the NoBuild
    /// error points at it.
    /// </summary>
    private static void CheckMixedPortConnections(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var inst in module.Instantiations)
        {
            // A list with fewer than two connections cannot mix the two styles.
            if (inst.PortConnections.Count < 2)
                continue;
            bool firstIsNamed = inst.PortConnections[0].FormalName != null;
            bool anyNamed = false;
            bool anyOrdered = false;
            PortConnectionSyntax? firstMismatch = null;
            foreach (var conn in inst.PortConnections)
            {
                bool named = conn.FormalName != null;
                if (named) anyNamed = true; else anyOrdered = true;
                // firstMismatch is the first connection whose style differs from the first
                // connection's style, whichever style that is.
                if (firstMismatch == null && named != firstIsNamed)
                    firstMismatch = conn;
            }
            if (anyNamed && anyOrdered && firstMismatch != null)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0011", SemanticSeverity.Error,
                    $"Instance '{inst.InstanceName}' of module '{inst.ModuleType}' mixes ordered " +
                    "and named port connections in the same connection list.",
                    module.Name,
                    firstMismatch.Line, firstMismatch.Column, IsNoBuild: true));
            }
        }
    }

    /// <summary>
    /// An instance type counts as resolved when it names a module scope, a known interface or a
    /// built-in gate primitive. Otherwise a warning is emitted with SubjectName set to the type
    /// name. Instances with an empty type name are skipped.
    /// </summary>
    private static void CheckUnresolvedModuleInstance(ModuleDeclarationSyntax module, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var inst in module.Instantiations)
        {
            if (string.IsNullOrEmpty(inst.ModuleType))
                continue;
            if (symbols.ModuleScopes.ContainsKey(inst.ModuleType)) continue;
            if (symbols.InterfaceNames.Contains(inst.ModuleType)) continue;
            if (PrimitiveGateTypes.Contains(inst.ModuleType)) continue;
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0006", SemanticSeverity.Warning,
                $"Module type '{inst.ModuleType}' referenced by instance '{inst.InstanceName}' " +
                "could not be resolved in the current analysis context.",
                module.Name,
                inst.Line, inst.Column)
            { SubjectName = inst.ModuleType });
        }
    }

    /// <summary>
    /// Relies on two parser flags: a function passes if its body assigns to its own name or
    /// contains a return statement. Tasks are skipped.
    /// </summary>
    private static void CheckFunctionMissingReturn(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var fn in module.TasksAndFunctions)
        {
            if (!fn.IsFunction)
                continue;
            if (fn.AssignsReturnValue || fn.HasReturnStatement)
                continue;
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0013", SemanticSeverity.Warning,
                $"Function '{fn.Name}' never assigns its return value (via '{fn.Name} = ...' or a " +
                "'return' statement).",
                module.Name,
                fn.Line, fn.Column));
        }
    }

    /// <summary>
    /// Verilog only. For each generate-for loop whose variable is not declared inline, the name is
    /// resolved from the loop scope's parent. An error is raised only when it resolves to a symbol
    /// that is not a genvar. A name that resolves to nothing is not reported here.
    /// </summary>
    private static void CheckLoopGenerateVariableIsGenvar(SymbolTableResult symbols, RtlLanguage language, List<HdlSemanticDiagnostic> diags)
    {
        if (language != RtlLanguage.Verilog)
            return;
        foreach (var (loop, loopScope) in symbols.GenerateForScopes)
        {
            if (string.IsNullOrEmpty(loop.GenVar) || loop.HasInlineGenvar)
                continue;
            // Resolution starts at the parent, so declarations inside the loop's own scope are not
            // considered; a loop scope without a parent is skipped.
            var parent = loopScope.Parent;
            if (parent == null)
                continue;
            var existing = parent.Resolve(loop.GenVar);
            if (existing != null && existing.Kind != HdlSymbolKind.Genvar)
            {
                // The symbol kind is printed by lowercasing its enum name, e.g. Integer becomes
                // "integer". The diagnostic is attributed to the nearest enclosing module scope.
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0110", SemanticSeverity.Error,
                    $"Loop generate variable '{loop.GenVar}' is declared as {existing.Kind.ToString().ToLowerInvariant()}, not a genvar.",
                    ContainingModuleName(parent),
                    loop.GenVarLine, loop.GenVarColumn));
            }
        }
    }

    /// <summary>
    /// Climbs parent links to the first Module-kind scope and returns its name; it returns an empty
    /// string when no module encloses the scope.
    /// </summary>
    private static string ContainingModuleName(HdlScope scope)
    {
        for (HdlScope? cursor = scope; cursor != null; cursor = cursor.Parent)
        {
            if (cursor.Kind == HdlScopeKind.Module)
                return cursor.Name;
        }
        return "";
    }

    /// <summary>
    /// Verilog only. For each posedge or negedge sensitivity entry, the signal is resolved from the
    /// module scope, not from the block's own scope. An error is raised when the symbol's data type
    /// text is a real type. Unresolved names and level-sensitive entries are ignored.
    /// </summary>
    private static void CheckRealEdgeDescriptor(ModuleDeclarationSyntax module, HdlScope moduleScope, RtlLanguage language, List<HdlSemanticDiagnostic> diags)
    {
        if (language != RtlLanguage.Verilog)
            return;
        foreach (var proc in module.ProceduralBlocks)
        {
            foreach (var entry in proc.SensitivityEntries)
            {
                if (entry.EdgeKind == HdlSensitivityEdgeKind.None)
                    continue;
                var symbol = moduleScope.Resolve(entry.SignalName);
                if (symbol == null || !HdlTypeResolver.IsRealTypeText(symbol.DataTypeText))
                    continue;
                // None has already been skipped, so Posedge prints "posedge" and any other edge
                // kind prints "negedge".
                string edgeWord = entry.EdgeKind == HdlSensitivityEdgeKind.Posedge ? "posedge" : "negedge";
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0109", SemanticSeverity.Error,
                    $"'{edgeWord}' cannot be applied to real variable '{entry.SignalName}'.",
                    module.Name,
                    entry.Line, entry.Column));
            }
        }
    }

    /// <summary>
    /// Verilog only. Three separate warnings per function: none of its parameters is an input
    /// (HDLW0104, which a function with no parameters also gets), each output or inout parameter at
    /// its own location (HDLW0105), and each task enable the parser recorded inside the body
    /// (HDLW0106).
    /// </summary>
    private static void CheckVerilogFunctionFormals(ModuleDeclarationSyntax module, RtlLanguage language, List<HdlSemanticDiagnostic> diags)
    {
        if (language != RtlLanguage.Verilog)
            return;
        foreach (var fn in module.TasksAndFunctions)
        {
            if (!fn.IsFunction)
                continue;
            if (!fn.Parameters.Any(p => p.Direction == PortDirection.Input))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0104", SemanticSeverity.Warning,
                    "Function '" + fn.Name + "' declares no input - a Verilog function must have at least one input argument.",
                    module.Name,
                    fn.Line, fn.Column));
            }
            foreach (var param in fn.Parameters)
            {
                if (param.Direction == PortDirection.Output || param.Direction == PortDirection.Inout)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0105", SemanticSeverity.Warning,
                        $"Function '{fn.Name}' declares '{param.Name}' as {param.Direction.ToString().ToLowerInvariant()} - a Verilog function's " +
                        "arguments must all be inputs; use a task if an output is needed.",
                        module.Name,
                        param.Line, param.Column));
                }
            }
            foreach (var (taskName, line, column) in fn.TaskEnableLocations)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0106", SemanticSeverity.Warning,
                    $"Function '{fn.Name}' enables task '{taskName}' - a Verilog function cannot " +
                    "enable a task.",
                    module.Name,
                    line, column));
            }
        }
    }

    /// <summary>
    /// Runs for every language. Each timing-control location the parser recorded inside a function
    /// body becomes its own NoBuild error, so a function with two delays gives two errors.
    /// </summary>
    private static void CheckFunctionTimingControl(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var fn in module.TasksAndFunctions)
        {
            if (!fn.IsFunction)
                continue;
            foreach (var (line, column) in fn.TimingControlLocations)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0014", SemanticSeverity.Error,
                    "Function '" + fn.Name + "' contains a timing control, which is not allowed inside a function.",
                    module.Name,
                    line, column, IsNoBuild: true));
            }
        }
    }

    private static void CheckEnumDuplicateLiterals(ParseResult parseResult, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var module in parseResult.Modules)
        {
            foreach (var e in module.Enums)
            {
                CheckEnumDuplicateLiteralsInOne(e, module.Name, diags);
            }
        }
        foreach (var pkg in parseResult.Packages)
        {
            foreach (var e in pkg.Enums)
            {
                CheckEnumDuplicateLiteralsInOne(e, pkg.Name, diags);
            }
        }
        foreach (var e in parseResult.FileScopeEnums)
        {
            CheckEnumDuplicateLiteralsInOne(e, "<file-scope>", diags);
        }
    }

    /// <summary>
    /// Case-sensitive and per enum: the first occurrence is accepted and each later repeat is
    /// reported at its own location. For {A, B, A, A} that gives two errors. Literals with an empty
    /// name are ignored.
    /// </summary>
    private static void CheckEnumDuplicateLiteralsInOne(EnumDeclarationSyntax ed, string containerName, List<HdlSemanticDiagnostic> diags)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lit in ed.Literals)
        {
            if (string.IsNullOrEmpty(lit.Name))
                continue;
            if (!seen.Add(lit.Name))
            {
                // Anonymous enums have an empty DeclaredName, so the message simply omits the type
                // name.
                string typeWord = ed.DeclaredName.Length > 0 ? " type '" + ed.DeclaredName + "'" : "";
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0015", SemanticSeverity.Error,
                    $"Enum literal '{lit.Name}' is declared more than once in the same enum{typeWord}.",
                    containerName,
                    lit.Line, lit.Column));
            }
        }
    }

    /// <summary>
    /// Range evaluation needs a scope for constant lookups, so module and package enums whose
    /// container has no scope entry are skipped; file-scope enums use FileScope.
    /// </summary>
    private static void CheckEnumRange(ParseResult parseResult, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var module in parseResult.Modules)
        {
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var scope))
                continue;
            foreach (var e in module.Enums)
            {
                CheckEnumRangeInOne(e, module.Name, scope, diags);
            }
        }
        foreach (var pkg in parseResult.Packages)
        {
            if (!symbols.PackageScopes.TryGetValue(pkg.Name, out var scope))
                continue;
            foreach (var e in pkg.Enums)
            {
                CheckEnumRangeInOne(e, pkg.Name, scope, diags);
            }
        }
        foreach (var e in parseResult.FileScopeEnums)
        {
            CheckEnumRangeInOne(e, "<file-scope>", symbols.FileScope, diags);
        }
    }

    /// <summary>
    /// Predicts each literal's value and compares it with the unsigned range of the declared packed
    /// width. For `enum logic [1:0] {A, B, C = 5}` the width is 2 and the maximum is 3, so A=0 and
    /// B=1 pass and C=5 is reported.
    /// </summary>
    private static void CheckEnumRangeInOne(EnumDeclarationSyntax ed, string containerName, HdlScope scope, List<HdlSemanticDiagnostic> diags)
    {
        if (ed.RangeExpression == null)
            return; // implicit base type 'int' - no explicit range to check against
        if (ed.RangeExpression.IsIndexed || ed.RangeExpression.Lsb == null)
            return; // indexed (+:/-:) or single-expression range - no static msb:lsb width

        // Only a whole-word "signed" in the base type text counts; the text is split on single
        // spaces.
        if (ed.BaseTypeText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("signed"))
            return; // a signed range's two's-complement encoded values can be assigned literals whose
                    // magnitude exceeds the unsigned prediction this check is built on - skip it
                    // rather than risk a false HDLW0016 against legitimate (compile-clean) code

        var msbResult = HdlConstantEvaluator.Evaluate(ed.RangeExpression.Msb, scope);
        var lsbResult = HdlConstantEvaluator.Evaluate(ed.RangeExpression.Lsb, scope);
        // Both bounds must evaluate to known constants, for example through parameters visible in
        // scope; otherwise the enum is not checked.
        if (!msbResult.IsKnown || !lsbResult.IsKnown)
            return;

        // Absolute difference, so [0:7] and [7:0] both give width 8 and a maximum of 255. The cast
        // to int happens before Math.Abs.
        int width = Math.Abs((int)(msbResult.Value - lsbResult.Value)) + 1;
        // The upper cap keeps the shift below long's sign bit, so 1L << width stays a positive
        // power of two; width 62 gives a maximum of 2^62 - 1.
        if (width <= 0 || width > 62)
            return; // degenerate/huge width - [0:0] width==1 still works below (2^1-1=1)
        long maxValue = (1L << width) - 1;

        // Implicit literal values continue from the previous literal plus one, starting at 0. With
        // {A = 3, B} and [1:0], B is predicted as 4 and reported.
        long? nextImplicit = 0;
        foreach (var lit in ed.Literals)
        {
            long? literalValue;
            if (lit.ValueExpression != null)
            {
                var evaluated = HdlConstantEvaluator.Evaluate(lit.ValueExpression, scope);
                // An explicit value that cannot be evaluated becomes null and is neither reported
                // nor used to count onward.
                literalValue = evaluated.IsKnown ? (long?)evaluated.Value : null;
            }
            else
            {
                literalValue = nextImplicit;
            }

            // Negative explicit values are also reported, since the predicted range starts at 0.
            if (literalValue.HasValue && (literalValue.Value < 0 || literalValue.Value > maxValue))
            {
                string typeText = ed.DeclaredName.Length > 0 ? "enum type '" + ed.DeclaredName + "'" : "this enum";
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0016", SemanticSeverity.Warning,
                    $"Enum literal '{lit.Name}' = {literalValue.Value} does not fit {typeText}'s " +
                    $"declared range (0 to {maxValue}).",
                    containerName,
                    lit.Line, lit.Column));
            }
            // After an unknown value, later implicit literals stay unknown and unchecked until the
            // next explicit value that evaluates.
            nextImplicit = literalValue.HasValue ? literalValue.Value + 1 : null;
        }
    }

    private static void CheckPackedStructUnpackedFields(ParseResult parseResult, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var module in parseResult.Modules)
        {
            foreach (var s in module.Structs)
            {
                CheckPackedStructUnpackedFieldsInOne(s, module.Name, diags);
            }
        }
        foreach (var pkg in parseResult.Packages)
        {
            foreach (var s in pkg.Structs)
            {
                CheckPackedStructUnpackedFieldsInOne(s, pkg.Name, diags);
            }
        }
        foreach (var iface in parseResult.Interfaces)
        {
            foreach (var s in iface.Structs)
            {
                CheckPackedStructUnpackedFieldsInOne(s, iface.Name, diags);
            }
        }
        foreach (var s in parseResult.FileScopeStructs)
        {
            CheckPackedStructUnpackedFieldsInOne(s, "<file-scope>", diags);
        }
    }

    /// <summary>
    /// Unpacked structs are ignored. In a packed struct, every field whose unpacked-dimension text
    /// is non-empty gets its own error at the field's location.
    /// </summary>
    private static void CheckPackedStructUnpackedFieldsInOne(StructDeclarationSyntax sd, string containerName, List<HdlSemanticDiagnostic> diags)
    {
        if (!sd.IsPacked)
            return;
        foreach (var field in sd.Fields)
        {
            if (field.UnpackedDimensionText.Length == 0)
                continue;
            string typeWord = sd.DeclaredName.Length > 0 ? " type '" + sd.DeclaredName + "'" : "";
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0043", SemanticSeverity.Error,
                $"Field '{field.Name}' in packed struct{typeWord} has an unpacked array dimension " +
                $"'{field.UnpackedDimensionText}' - every member of a packed struct must itself be " +
                "a packed type.",
                containerName,
                field.Line, field.Column));
        }
    }

    /// <summary>
    /// Checks typedefs per container against the scope they were declared in; module and package
    /// typedefs whose container has no scope are skipped.
    /// </summary>
    private static void CheckCyclicTypedefs(ParseResult parseResult, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var module in parseResult.Modules)
        {
            HdlScope? scope = symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope) ? moduleScope : null;
            if (scope == null)
                continue;
            foreach (var td in module.Typedefs)
            {
                CheckOneTypedefForCycle(td, scope, diags);
            }
        }
        foreach (var pkg in parseResult.Packages)
        {
            HdlScope? scope = symbols.PackageScopes.TryGetValue(pkg.Name, out var pkgScope) ? pkgScope : null;
            if (scope == null)
                continue;
            foreach (var td in pkg.Typedefs)
            {
                CheckOneTypedefForCycle(td, scope, diags);
            }
        }
        foreach (var td in parseResult.FileScopeTypedefs)
        {
            CheckOneTypedefForCycle(td, symbols.FileScope, diags);
        }
    }

    /// <summary>
    /// Follows an alias chain from a typedef by resolving each symbol's data type text in that
    /// symbol's declaring scope. It stops quietly at a name that does not resolve, a symbol with a
    /// range expression, or empty type text. It reports when a symbol comes up again. With `typedef
    /// b_t a_t; typedef a_t b_t;` the chain from a_t is "a_t -&gt; b_t -&gt; a_t".
    /// </summary>
    private static void CheckOneTypedefForCycle(TypedefDeclarationSyntax td, HdlScope scope, List<HdlSemanticDiagnostic> diags)
    {
        if (string.IsNullOrEmpty(td.Name))
            return;
        var typedefSymbol = scope.FindLocal(td.Name);
        // A typedef whose symbol is missing, carries a range expression or has no type text is not
        // an alias to follow.
        if (typedefSymbol == null || typedefSymbol.RangeExpression != null)
            return;
        if (string.IsNullOrEmpty(typedefSymbol.DataTypeText))
            return;

        var chain = new List<string> { td.Name };
        // visited holds every symbol seen in this walk, so a chain that enters a loop not passing
        // through the starting typedef is also stopped and reported against the starting typedef.
        var visited = new HashSet<HdlSymbol> { typedefSymbol };
        var current = typedefSymbol;
        while (current.RangeExpression == null && !string.IsNullOrEmpty(current.DataTypeText))
        {
            var target = HdlTypeResolver.ResolveTypeName(current.DataTypeText, current.DeclaringScope ?? scope);
            if (target == null)
                return; // terminal: target name does not resolve to any declared symbol
            // Each typedef on a loop starts its own walk, so a two-typedef loop produces two
            // errors, one per typedef.
            if (!visited.Add(target))
            {
                chain.Add(target.Name);
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0019", SemanticSeverity.Error,
                    $"Typedef '{td.Name}' has a cyclic alias chain: {string.Join(" -> ", chain)}.",
                    td.Name,
                    td.Line, td.Column));
                return;
            }
            chain.Add(target.Name);
            current = target;
        }
    }

    /// <summary>
    /// Depth-first over the scope tree: each struct symbol that has a field list is tested in its
    /// own scope, then every child scope is searched the same way.
    /// </summary>
    private static void CheckCyclicStructFields(HdlScope scope, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var symbol in scope.Symbols)
        {
            if (symbol.Kind != HdlSymbolKind.Struct || symbol.StructFields == null)
                continue;
            CheckOneStructForFieldCycle(symbol, diags);
        }
        foreach (var child in scope.Children)
        {
            CheckCyclicStructFields(child, diags);
        }
    }

    /// <summary>
    /// Reports only a cycle that returns to this struct. The chain starts with the struct's name,
    /// so a cycle through S and T is reported from both S and T with names such as "S -&gt; T -&gt;
    /// S".
    /// </summary>
    private static void CheckOneStructForFieldCycle(HdlSymbol structSymbol, List<HdlSemanticDiagnostic> diags)
    {
        var chain = new List<string> { structSymbol.Name };
        var visited = new HashSet<HdlSymbol> { structSymbol };
        var cycle = FindStructFieldCycle(structSymbol, structSymbol, visited, chain);
        if (cycle != null)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0044", SemanticSeverity.Error,
                $"Struct '{structSymbol.Name}' has a cyclic field type chain: {string.Join(" -> ", cycle)}.",
                structSymbol.Name,
                structSymbol.Line, structSymbol.Column));
        }
    }

    /// <summary>
    /// Depth-first search over struct-typed fields. path and chain act as the current stack and are
    /// undone on backtracking. The first route found back to origin is returned as a copy of the
    /// chain; null means no such route exists below this struct.
    /// </summary>
    private static List<string>? FindStructFieldCycle(HdlSymbol structSymbol, HdlSymbol origin, HashSet<HdlSymbol> path, List<string> chain)
    {
        var scope = structSymbol.DeclaringScope;
        if (scope == null || structSymbol.StructFields == null)
            return null;
        foreach (var field in structSymbol.StructFields)
        {
            // Each field gets its own fresh visited set, so the chase through that field's alias
            // types does not interfere with the struct-level path.
            var target = HdlTypeResolver.ChaseFieldToStructSymbol(field, scope, new HashSet<HdlSymbol>());
            if (target == null)
                continue; // not a nested struct-typed field (or unresolvable) - no cycle through this field
            if (target == origin)
            {
                chain.Add(target.Name);
                return new List<string>(chain);
            }
            // A struct already on the current path but different from origin is not entered again,
            // which stops endless recursion through a cycle that does not include origin.
            if (path.Add(target))
            {
                chain.Add(target.Name);
                var found = FindStructFieldCycle(target, origin, path, chain);
                if (found != null)
                    return found;
                // Undo this step so that later fields continue from the same chain and path state.
                chain.RemoveAt(chain.Count - 1);
                path.Remove(target);
            }
        }
        return null;
    }

    /// <summary>
    /// Looks at every symbol whose kind is still Unknown but has type text, in this scope and all
    /// child scopes, and warns when the type name resolves to nothing. The message names the
    /// missing package or member when the text is package-qualified.
    /// </summary>
    private static void CheckUnknownTypeNames(HdlScope scope, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var symbol in scope.Symbols)
        {
            if (symbol.Kind != HdlSymbolKind.Unknown)
                continue;
            if (string.IsNullOrEmpty(symbol.DataTypeText))
                continue;
            if (symbol.DataTypeText.StartsWith("virtual ", StringComparison.Ordinal))
                continue; // `virtual a_class_type` - handled by class semantic analysis, not this check
            // strip any parameter override text (` #(...)`) the parser attaches to some data types
            // (e.g. `class_type #(6) x;`) so only the bare type-name spine being resolved is compared
            string rawText = symbol.DataTypeText;
            int overrideIdx = rawText.IndexOf(" #(", StringComparison.Ordinal);
            // For "my_cls #(6)" only "my_cls" is resolved; the message and SubjectName still use
            // the full text.
            string typeName = overrideIdx >= 0 ? rawText.Substring(0, overrideIdx) : rawText;
            // Symbols without a declaring scope are resolved from the scope currently being
            // walked.
            var declaringScope = symbol.DeclaringScope ?? scope;
            if (HdlTypeResolver.ResolveTypeName(typeName, declaringScope) != null)
                continue;

            // unresolved - either a bare, never-declared type name, or a `pkg::member` reference
            // whose package or member doesn't exist. the multi-segment work is done by
            // ResolveTypeName above; this is purely for naming the specific piece that failed
            // in the warning message.
            int scopeResolutionIdx = rawText.IndexOf("::", StringComparison.Ordinal);
            string message;
            if (scopeResolutionIdx >= 0)
            {
                // The text before the first "::" is taken as the package name, so "p::t" checks
                // for package "p".
                string packageName = rawText.Substring(0, scopeResolutionIdx);
                message = HdlTypeResolver.FindPackageScope(declaringScope, packageName) != null
                    ? $"Type '{rawText}' is not a known typedef, enum, or struct in package '{packageName}'."
                    : $"Package '{packageName}' does not exist (referenced as '{rawText}').";
            }
            else
            {
                message = "'" + rawText + "' is not a known type, typedef, enum, struct, built-in type, or resolvable package-qualified type.";
            }

            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0018", SemanticSeverity.Warning,
                message,
                symbol.ModuleName,
                symbol.Line, symbol.Column)
            {
                SubjectName = rawText
            });
        }
        foreach (var child in scope.Children)
        {
            CheckUnknownTypeNames(child, diags);
        }
    }

    /// <summary>
    /// Only input-direction ports with type text are checked. An interface that is not found
    /// locally is looked up in externalInterfaces. When found there, only the modport name is
    /// validated (HDLW0021). When found nowhere, HDLW0020 is raised unless the full type text
    /// resolves as a typedef, struct or enum. A port without a modport part skips the modport
    /// check.
    /// </summary>
    private static void CheckInterfacePortTypes(ModuleDeclarationSyntax module, HdlScope moduleScope, IReadOnlyDictionary<string, IReadOnlySet<string>>? externalInterfaces, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var port in module.Ports)
        {
            if (port.Direction != PortDirection.Input || string.IsNullOrEmpty(port.TypeText))
                continue;
            var split = HdlTypeResolver.SplitInterfaceTypeText(port.TypeText);
            if (split == null)
                continue; // not an interface-typed port

            var (interfaceName, modportName) = split.Value;
            var interfaceScope = HdlTypeResolver.FindInterfaceScope(moduleScope, interfaceName);
            // No interface scope is visible from the module scope for this name.
            if (interfaceScope == null)
            {
                if (externalInterfaces != null && externalInterfaces.TryGetValue(interfaceName, out var externalModports))
                {
                    // interface resolved from other parsed files - validate the modport
                    // against the modport names known for it
                    if (modportName != null && !externalModports.Contains(modportName))
                    {
                        diags.Add(new HdlSemanticDiagnostic(
                            "HDLW0021", SemanticSeverity.Warning,
                            $"Modport '{modportName}' does not exist on interface " +
                            $"'{interfaceName}' (port '{port.Name}').",
                            module.Name,
                            port.Line, port.Column));
                    }
                    continue;
                }
                // no interface source known for this name - only warn if the text
                // doesn't also resolve to some other known type (typedef/struct/enum as a plain type)
                if (HdlTypeResolver.ResolveTypeName(port.TypeText, moduleScope) == null)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0020", SemanticSeverity.Warning,
                        $"Port '{port.Name}' has type '{port.TypeText}', which is not a known interface, " +
                        "typedef, struct, or enum type.",
                        module.Name,
                        port.Line, port.Column));
                }
                continue;
            }
            // Locally declared interface: the modport must be a key in the interface scope's
            // Modports map.
            if (modportName != null && !interfaceScope.Modports.ContainsKey(modportName))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0021", SemanticSeverity.Warning,
                    $"Modport '{modportName}' does not exist on interface " +
                    $"'{interfaceName}' (port '{port.Name}').",
                    module.Name,
                    port.Line, port.Column));
            }
        }
    }

    /// <summary>
    /// Per interface, case-sensitive: the first modport with a name is accepted and each later one
    /// with the same name gets an error at its own location. Modports with no name are ignored.
    /// </summary>
    private static void CheckDuplicateModports(ParseResult parseResult, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var iface in parseResult.Interfaces)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var modport in iface.Modports)
            {
                if (string.IsNullOrEmpty(modport.Name))
                    continue;
                if (!seen.Add(modport.Name))
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0022", SemanticSeverity.Error,
                        $"Modport '{modport.Name}' is declared more than once in interface '{iface.Name}'.",
                        iface.Name,
                        modport.Line, modport.Column));
                }
            }
        }
    }

    /// <summary>
    /// Reports each modport entry whose Signal was left unset during symbol-table construction,
    /// i.e. a listed name with no matching declaration in the interface. Interfaces without a scope
    /// and modports missing from the scope's Modports map are skipped.
    /// </summary>
    private static void CheckUnknownModportSignals(ParseResult parseResult, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var iface in parseResult.Interfaces)
        {
            if (!symbols.InterfaceScopes.TryGetValue(iface.Name, out var interfaceScope))
                continue;
            foreach (var modport in iface.Modports)
            {
                if (!interfaceScope.Modports.TryGetValue(modport.Name, out var modportInfo))
                    continue;
                foreach (var entry in modportInfo.Entries)
                {
                    if (entry.Signal != null)
                        continue;
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0023", SemanticSeverity.Warning,
                        $"Modport '{modport.Name}' of interface '{iface.Name}' lists signal " +
                        $"'{entry.SignalName}', which is not declared in the interface.",
                        iface.Name,
                        entry.Line, entry.Column));
                }
            }
        }
    }

    /// <summary>
    /// Climbs parent links comparing by reference; a scope counts as inside its own subtree. Cost
    /// grows with the depth of the scope.
    /// </summary>
    private static bool IsInSubtree(HdlScope scope, HdlScope root)
    {
        for (HdlScope? cursor = scope; cursor != null; cursor = cursor.Parent)
        {
            if (ReferenceEquals(cursor, root))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs the per-container import check for modules, packages, interfaces and file scope in that
    /// order. File-scope imports use an empty container name.
    /// </summary>
    private static void CheckPackageImports(ParseResult parseResult, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        // module scope
        foreach (var module in parseResult.Modules)
        {
            if (symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope))
                CheckImportsInContainer(module.Imports, module.Name, moduleScope, symbols, diags);
        }

        // package scope
        foreach (var pkg in parseResult.Packages)
        {
            if (symbols.PackageScopes.TryGetValue(pkg.Name, out var pkgScope))
                CheckImportsInContainer(pkg.Imports, pkg.Name, pkgScope, symbols, diags);
        }

        // interface scope
        foreach (var iface in parseResult.Interfaces)
        {
            if (symbols.InterfaceScopes.TryGetValue(iface.Name, out var ifaceScope))
                CheckImportsInContainer(iface.Imports, iface.Name, ifaceScope, symbols, diags);
        }

        // file scope
        CheckImportsInContainer(parseResult.FileScopeImports, "", symbols.FileScope, symbols, diags);
    }

    /// <summary>
    /// Each import item goes through the checks in this order: the package exists, wildcard imports
    /// stop here, the member is exported, no local declaration has the same name, no earlier
    /// explicit import brings the same name from another package. The first failing check reports,
    /// and the item moves on. Example: `import p::x; import q::x;` gives HDLW0030 on the second
    /// import.
    /// </summary>
    private static void CheckImportsInContainer(IEnumerable<ImportDeclarationSyntax> imports, string containerName, HdlScope containerScope, SymbolTableResult symbols, List<HdlSemanticDiagnostic> diags)
    {
        // explicit imports in this container specifically (wildcards can't explicitly
        // conflict with each other), keyed by the symbol name they bring into scope
        var explicitImports = new Dictionary<string, string>(StringComparer.Ordinal); // symbolName -> package name

        foreach (var imp in imports)
        {
            foreach (var item in imp.Imports)
            {
                string packageName = item.PackageName;
                string symbolName = item.MemberName;
                int line = item.Line;
                int column = item.Column;

                // Only packages declared in this analysis are known; an unknown package stops
                // every further check for that item.
                if (!symbols.PackageScopes.TryGetValue(packageName, out var packageScope))
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0026", SemanticSeverity.Warning,
                        $"Package '{packageName}' is not declared in this file.",
                        containerName, line, column));
                    continue;
                }
                // A wildcard import is checked only for the package's existence.
                if (symbolName == "*")
                    continue;

                if (packageScope.FindExported(symbolName) == null)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0027", SemanticSeverity.Warning,
                        $"Symbol '{symbolName}' is not declared in package '{packageName}'.",
                        containerName, line, column));
                    continue;
                }

                // LRM conflict: explicit import vs a local declaration in the same scope
                if (containerScope.FindLocal(symbolName) != null)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0030", SemanticSeverity.Error,
                        $"Explicit import 'import {packageName}::{symbolName};' conflicts with a local " +
                        $"declaration of '{symbolName}' in this scope.",
                        containerName, line, column, IsNoBuild: true));
                    continue;
                }

                // LRM conflict: two explicit imports in the same scope of a symbol with the
                // same name from different packages
                if (explicitImports.TryGetValue(symbolName, out string? earlierPackage) && earlierPackage != packageName)
                {
                    diags.Add(new HdlSemanticDiagnostic(
                        "HDLW0030", SemanticSeverity.Error,
                        $"Explicit import 'import {packageName}::{symbolName};' conflicts with an earlier " +
                        $"explicit import of '{symbolName}' from package '{earlierPackage}'.",
                        containerName, line, column, IsNoBuild: true));
                    continue;
                }
                // Only items that passed every check are recorded, so a rejected import never
                // replaces the earlier package a name came from.
                explicitImports[symbolName] = packageName;
            }
        }
    }

    // A reference resolved through more than one wildcard import in the same scope.
    private static void CheckAmbiguousWildcardImports(ReferenceGraphResult references, List<HdlSemanticDiagnostic> diags)
    {
        // Only references that did resolve are examined. When the owning scope reports two or more
        // wildcard-imported packages that provide the name, one warning is emitted per (name,
        // scope) pair, attributed to the nearest module, package or interface.
        var reported = new HashSet<(string Name, HdlScope Scope)>();
        foreach (var reference in references.References)
        {
            if (reference.ResolvedSymbol == null || reference.Kind == HdlReferenceKind.InstanceReference || reference.Kind == HdlReferenceKind.PackageImport)
                continue;
            var candidates = reference.OwningScope.FindWildcardCandidates(reference.Name);
            if (candidates == null || candidates.Count < 2)
                continue;
            if (!reported.Add((reference.Name, reference.OwningScope)))
            {
                continue;
            }

            // The separator sits inside the quotes the message adds, so packages p and q print as
            // 'p', 'q'.
            string packageList = string.Join("', '", candidates.Select(c => c.Name));
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0028", SemanticSeverity.Warning,
                $"'{reference.Name}' is ambiguous: it is declared in multiple wildcard-imported packages ('{packageList}').",
                FindEnclosingContainerName(reference.OwningScope),
                reference.Line, reference.Column));
        }
    }

    // A cycle in the package -> imported-package graph. Self-imports are left out of the graph.
    private static void CheckCircularPackageImports(ParseResult parseResult, List<HdlSemanticDiagnostic> diags)
    {
        // Builds a graph with one node per named package and an edge for each package it imports,
        // with the location of its declaration. Packages sharing a name merge their edges and keep
        // the first location. Edges may point at packages that are not declared here; the search
        // stops at those.
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var lineCol = new Dictionary<string, (int Line, int Column)>(StringComparer.Ordinal);
        foreach (var pkg in parseResult.Packages)
        {
            if (string.IsNullOrEmpty(pkg.Name))
                continue;
            if (!graph.ContainsKey(pkg.Name))
            {
                graph[pkg.Name] = new HashSet<string>(StringComparer.Ordinal);
                lineCol[pkg.Name] = (pkg.Line, pkg.Column);
            }
            foreach (var imp in pkg.Imports)
            {
                foreach (var item in imp.Imports)
                {
                    string target = item.PackageName;
                    if (target != pkg.Name)
                    {
                        graph[pkg.Name].Add(target);
                    }
                }
            }
        }

        var loggedCanonicalCycles = new HashSet<string>(StringComparer.Ordinal);
        // A search starts at every package, so the same cycle can be found several times; the
        // canonical-key set lets only the first finding be reported.
        foreach (var pkgName in graph.Keys.ToList())
        {
            DetectPackageImportCycle(pkgName, graph, new List<string>(), new HashSet<string>(StringComparer.Ordinal), lineCol, loggedCanonicalCycles, diags);
        }
    }

    /// <summary>
    /// Depth-first search that copies path and ancestorSet at each level, so sibling branches never
    /// see each other's entries. Example: A imports B and B imports A. From A the path becomes [A,
    /// B], B's edge reaches A again, and "A -&gt; B -&gt; A" is reported at A's declaration. The
    /// search from B finds [B, A], whose key "A -&gt; B" was already logged.
    /// </summary>
    private static void DetectPackageImportCycle(string pkgName, Dictionary<string, HashSet<string>> graph, List<string> path, HashSet<string> ancestorSet, Dictionary<string, (int Line, int Column)> lineCol, HashSet<string> loggedCanonicalCycles, List<HdlSemanticDiagnostic> diags)
    {
        if (ancestorSet.Contains(pkgName))
        {
            // pkgName is package's own previously-visited ancestor in this traversal - a cycle
            int cycleIndex = path.IndexOf(pkgName);
            // Only the part of the path from the repeated package onward forms the cycle; packages
            // leading into it are dropped.
            var cycleNodes = path.Skip(cycleIndex).ToList();
            string canonicalKey = CanonicalCycleKey(cycleNodes);
            if (loggedCanonicalCycles.Add(canonicalKey))
            {
                string cycleText = string.Join(" -> ", cycleNodes.Append(pkgName));
                int line = 0, col = 0;
                // The reported location is that of the first package in the cycle as this search
                // reached it.
                if (lineCol.TryGetValue(cycleNodes[0], out var lc))
                    (line, col) = lc;
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0029", SemanticSeverity.Warning,
                    $"Circular package import detected: {cycleText}.",
                    "",
                    line, col));
            }
            return;
        }
        if (!graph.TryGetValue(pkgName, out var edges))
            return; // target package isn't declared in this file - nothing to recurse into

        var newPath = new List<string>(path) { pkgName };
        var newAncestors = new HashSet<string>(ancestorSet, StringComparer.Ordinal) { pkgName };
        foreach (var next in edges)
        {
            DetectPackageImportCycle(next, graph, newPath, newAncestors, lineCol, loggedCanonicalCycles, diags);
        }
    }

    // Rotates a cycle's node list so it starts at its lexicographically-smallest node - the
    // same package cycle can otherwise be reached (and so reported) repeatedly from different
    // entry points in the outer `foreach` over all package names.
    private static string CanonicalCycleKey(List<string> cycleNodes)
    {
        if (cycleNodes.Count == 0)
            return "";
        int bestStart = 0;
        for (int i = 1; i < cycleNodes.Count; i++)
        {
            if (string.CompareOrdinal(cycleNodes[i], cycleNodes[bestStart]) < 0)
                bestStart = i;
        }
        var rotated = new List<string>(cycleNodes.Count);
        for (int i = 0; i < cycleNodes.Count; i++)
        {
            rotated.Add(cycleNodes[(bestStart + i) % cycleNodes.Count]);
        }
        return string.Join(" -> ", rotated);
    }

    /// <summary>
    /// Climbs parent links to the nearest module, package or interface scope and returns its name,
    /// or an empty string when none encloses the scope.
    /// </summary>
    private static string FindEnclosingContainerName(HdlScope scope)
    {
        for (HdlScope? cursor = scope; cursor != null; cursor = cursor.Parent)
        {
            if (cursor.Kind == HdlScopeKind.Module || cursor.Kind == HdlScopeKind.Package || cursor.Kind == HdlScopeKind.Interface)
                return cursor.Name;
        }
        return "";
    }

    /// <summary>
    /// One warning at most per always_ff block, chosen in this order: star sensitivity, missing
    /// header text, then the first sensitivity entry that has no edge qualifier. Only that first
    /// level-sensitive signal is named, even when there are several.
    /// </summary>
    private static void CheckAlwaysFfEventControl(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var proc in module.ProceduralBlocks)
        {
            if (proc.Kind != ProceduralBlockKind.AlwaysFf) continue;

            string? problem = null;
            if (proc.IsStarSensitivity)
            {
                problem = "'@*'/'@(*)' (level-sensitive, not edge-sensitive)";
            }
            else if (string.IsNullOrEmpty(proc.HeaderText))
            {
                problem = "no event control at all";
            }
            else
            {
                var firstLevelEntry = proc.SensitivityEntries.FirstOrDefault(e => e.EdgeKind == HdlSensitivityEdgeKind.None);
                if (firstLevelEntry != null)
                {
                    problem = "'" + firstLevelEntry.SignalName + "' with no posedge/negedge qualifier";
                }
            }

            if (problem != null)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0031", SemanticSeverity.Warning,
                    "'always_ff' block's event control must be purely edge-sensitive (posedge/negedge); " +
                    "found " + problem + ".",
                    module.Name,
                    proc.Line, proc.Column));
            }
        }
    }

    // case-insensitive substrings: a reset signal may be spelled "rst", "RST", "reset" or "Reset"
    private static readonly System.Text.RegularExpressions.Regex ResetNamePattern = new("rst|reset", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    private static bool LooksLikeResetName(string signalName)
    {
        return !string.IsNullOrEmpty(signalName) && ResetNamePattern.IsMatch(signalName);
    }

    /// <summary>
    /// For always_ff blocks whose event list is fully edge-sensitive, counts the distinct signals,
    /// ignoring case. One signal is allowed, and two are allowed if either name matches the reset
    /// pattern. For `posedge clk or negedge rst_n` nothing is reported; for `posedge clk_a or
    /// posedge clk_b` the warning reports two signals, and any three signals are always reported.
    /// </summary>
    private static void CheckAlwaysFfMultipleEventControls(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        foreach (var proc in module.ProceduralBlocks)
        {
            if (proc.Kind != ProceduralBlockKind.AlwaysFf) continue;
            // Star sensitivity, a missing header and level-sensitive entries are left to HDLW0031,
            // so one block never gets both warnings for the same cause.
            if (proc.IsStarSensitivity) continue;
            if (string.IsNullOrEmpty(proc.HeaderText)) continue;
            var edgeEntries = proc.SensitivityEntries.Where(e => e.EdgeKind != HdlSensitivityEdgeKind.None).ToList();
            if (edgeEntries.Count != proc.SensitivityEntries.Count)
                continue; // a level-sensitive entry is present - HDLW0031's territory, not this one
            // Distinct keeps the first spelling of each name, so `posedge clk or negedge clk`
            // counts as one signal.
            var distinctSignals = edgeEntries.Select(e => e.SignalName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (distinctSignals.Count <= 1)
                continue; // at most one clocking event - allowed

            // exception: exactly two distinct edge signals and one of them looks like a reset
            if (distinctSignals.Count == 2 && distinctSignals.Any(LooksLikeResetName))
                continue;

            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0032", SemanticSeverity.Warning,
                $"'always_ff' block has {distinctSignals.Count} distinct clocking signals in its event " +
                $"control ({string.Join(", ", distinctSignals)}); it should have one clocking event with " +
                "at most one optional (async) reset event.",
                module.Name,
                proc.Line, proc.Column));
        }
    }

    /// <summary>
    /// A 'timeunit'/'timeprecision' declaration must come before every other item
    /// in its time scope (the module, package, or interface body it appears in), repeated
    /// declarations must match, and the precision must not be coarser than the unit.
    /// <paramref name="ownerLabel"/> is the keyword phrase used in the message ("module",
    /// "package", "interface").
    /// </summary>
    private static void CheckTimeScopeDeclarations(System.Collections.Generic.IReadOnlyList<TimeScopeDeclarationSyntax> timeScopeDeclarations, int firstNonTimeItemLine, string ownerLabel, string ownerName, System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
    {
        // No timeunit or timeprecision declarations means there is nothing to check.
        if (timeScopeDeclarations.Count == 0)
            return;

        TimeScopeDeclarationSyntax? firstUnit = null;
        TimeScopeDeclarationSyntax? firstPrecision = null;
        // int.MinValue marks that no value has been recorded yet, matching what ExponentOf returns
        // for a value it cannot classify.
        int firstUnitExponent = int.MinValue;
        int firstPrecisionExponent = int.MinValue;

        foreach (var ts in timeScopeDeclarations)
        {
            // Only declarations that start strictly after the first non-time item's line are
            // reported; one on that same line passes.
            if (ts.Line > firstNonTimeItemLine)
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0102", SemanticSeverity.Error,
                    $"'{(ts.Kind == TimeScopeKind.TimeUnit ? "timeunit" : "timeprecision")}' " +
                    $"must appear before every other item in its time scope; the first non-time item in " +
                    $"{ownerLabel} '{ownerName}' is at line {firstNonTimeItemLine}.",
                    ownerName,
                    ts.Line, ts.Column, IsNoBuild: true));
            }

            int mainExponent = TimeScopeDeclarationSyntax.ExponentOf(ts.Magnitude, ts.UnitExponent);
            // An unclassifiable value is still checked for placement above, but takes no part in
            // the matching or unit-versus-precision comparisons.
            if (mainExponent == int.MinValue)
                continue; // couldn't classify - nothing reliable to compare below

            // A timeunit declaration may also carry a second value, which is recorded as a
            // precision alongside any standalone timeprecision declarations.
            if (ts.Kind == TimeScopeKind.TimeUnit)
            {
                RecordTimeValue(ownerName, ts, ts.ValueText, mainExponent, ref firstUnit, ref firstUnitExponent, "timeunit", diags);
                int precisionExponentFromCombined = TimeScopeDeclarationSyntax.ExponentOf(ts.SecondMagnitude, ts.SecondUnitExponent);
                if (precisionExponentFromCombined != int.MinValue)
                    RecordTimeValue(ownerName, ts, ts.SecondValueText, precisionExponentFromCombined, ref firstPrecision, ref firstPrecisionExponent, "timeprecision", diags);
            }
            else
            {
                RecordTimeValue(ownerName, ts, ts.ValueText, mainExponent, ref firstPrecision, ref firstPrecisionExponent, "timeprecision", diags);
            }
        }

        // A larger exponent is treated as coarser. Only the first unit and the first precision are
        // compared: a unit exponent of -9 with a precision exponent of -6 is reported at the
        // precision declaration.
        if (firstUnitExponent != int.MinValue && firstPrecisionExponent != int.MinValue && firstPrecisionExponent > firstUnitExponent && firstPrecision != null)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0101", SemanticSeverity.Error,
                $"Time precision '{firstPrecision.ValueText}' is coarser than the time unit " +
                $"'{firstUnit?.ValueText}'; the precision must be at least as fine as the unit.",
                ownerName,
                firstPrecision.Line, firstPrecision.Column, IsNoBuild: true));
        }
    }

    /// <summary>
    /// The first declaration of a kind is stored through the ref parameters and becomes the
    /// reference value. Each later one of that kind is compared by exponent only and reported at
    /// its own location when it differs, so equal exponents pass whatever the text.
    /// </summary>
    private static void RecordTimeValue(string ownerName, TimeScopeDeclarationSyntax decl, string valueText, int exponent, ref TimeScopeDeclarationSyntax? first, ref int firstExponent, string keywordLabel, System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
    {
        if (first == null)
        {
            first = decl;
            firstExponent = exponent;
            return;
        }
        if (exponent != firstExponent)
        {
            diags.Add(new HdlSemanticDiagnostic(
                "HDLW0103", SemanticSeverity.Error,
                $"Repeated '{keywordLabel}' declaration specifies '{valueText}', which does not match " +
                $"the earlier '{(keywordLabel == "timeunit" ? first.ValueText : first.ValueText)}' at " +
                $"line {first.Line}; repeated declarations in one time scope must match.",
                ownerName,
                decl.Line, decl.Column, IsNoBuild: true));
        }
    }

    /// <summary>
    /// Runs the duplicate-attribute check on the module itself and on each declaration, instance,
    /// continuous assignment, procedural block, subroutine and port, using a name for the owner
    /// where one exists.
    /// </summary>
    private static void CheckDuplicateAttributes(ModuleDeclarationSyntax module, System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
    {
        ReportDuplicateAttributes(module.Attributes, module.Name, "module", module.Name, diags);

        foreach (var decl in module.Declarations)
            ReportDuplicateAttributes(decl.Attributes, module.Name, "declaration", decl.Name, diags);
        foreach (var instantiation in module.Instantiations)
            ReportDuplicateAttributes(instantiation.Attributes, module.Name, "instance", instantiation.InstanceName, diags);
        foreach (var assignment in module.Assignments)
            ReportDuplicateAttributes(assignment.Attributes, module.Name, "continuous assignment", assignment.LhsText, diags);
        foreach (var proc in module.ProceduralBlocks)
            ReportDuplicateAttributes(proc.Attributes, module.Name, "procedural block", "", diags);
        foreach (var sub in module.TasksAndFunctions)
            ReportDuplicateAttributes(sub.Attributes, module.Name, "subroutine", sub.Name, diags);
        foreach (var port in module.Ports)
            ReportDuplicateAttributes(port.Attributes, module.Name, "port", port.Name, diags);
    }

    /// <summary>
    /// Case-sensitive and per owner: for `(* a, b, a *)` one warning is reported, at the second
    /// `a`. Attributes with an empty name are ignored.
    /// </summary>
    private static void ReportDuplicateAttributes(System.Collections.Generic.List<HdlAttributeSyntax> attributes, string moduleName, string ownerKind, string ownerName, System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
    {
        if (attributes.Count < 2)
            return; // can't be a duplicate with fewer than two entries
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var attr in attributes)
        {
            if (attr.Name.Length == 0)
                continue;
            if (!seen.Add(attr.Name))
            {
                string ownerText = ownerName.Length > 0 ? " '" + ownerName + "'" : "";
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0100", SemanticSeverity.Warning,
                    $"Attribute '{attr.Name}' is specified more than once on this {ownerKind}{ownerText}; " +
                    "the last value is the one that applies.",
                    moduleName,
                    attr.Line, attr.Column));
            }
        }
    }

    /// <summary>
    /// 'charge strength' must only be specified on a trireg net declaration,
    /// and 'drive strength' only when the same declaration also places a continuous
    /// assignment to that net (the line carries an initializer, e.g.
    /// 'wire (strong0, pull1) w = 1;').
    /// </summary>
    private static void CheckNetStrength(ModuleDeclarationSyntax module, List<HdlSemanticDiagnostic> diags)
    {
        // Declarators in one declaration share a single strength clause, so the set, keyed by the
        // clause's location, checks each clause once. Charge strength is an error unless the base
        // type is trireg. Drive strength is an error unless some declarator sharing the clause has
        // an initializer, so `wire (strong0, pull1) a, b = 1;` passes.
        var reported = new HashSet<(int Line, int Column)>();
        foreach (var decl in module.Declarations)
        {
            var strength = decl.Strength;
            if (strength == null || !reported.Add((strength.Line, strength.Column)))
                continue;
            // Only the first space-separated word is compared, so "trireg [3:0]" counts as trireg.
            string baseType = FirstWord(decl.TypeText);
            if (strength.Kind == NetStrengthKind.Charge && !string.Equals(baseType, "trireg", StringComparison.Ordinal))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0115", SemanticSeverity.Error,
                    $"Charge strength '({strength.Text})' can only be used when declaring a trireg " +
                    $"net, but '{decl.Name}' is declared as '{baseType}'.",
                    module.Name,
                    strength.Line, strength.Column, IsNoBuild: true));
            }
            else if (strength.Kind == NetStrengthKind.Drive && !DeclarationGroupHasAssignment(module, strength))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0116", SemanticSeverity.Error,
                    $"Drive strength '({strength.Text})' is only valid when the declaration also " +
                    $"places a continuous assignment on the net, but '{decl.Name}' is declared " +
                    "without one.",
                    module.Name,
                    strength.Line, strength.Column, IsNoBuild: true));
            }
        }
    }

    /// <summary>
    /// Declarators are grouped by the line and column of their strength clause rather than by
    /// object identity; any one of them with value text satisfies the group.
    /// </summary>
    private static bool DeclarationGroupHasAssignment(ModuleDeclarationSyntax module, NetStrengthSyntax strength)
    {
        return module.Declarations.Any(d => d.Strength is NetStrengthSyntax s
            && s.Line == strength.Line && s.Column == strength.Column
            && d.ValueText.Length > 0);
    }

    /// <summary>
    /// Returns the text up to the first space, or the whole text when there is no space; other
    /// whitespace is not treated as a separator.
    /// </summary>
    private static string FirstWord(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        int space = text.IndexOf(' ');
        return space >= 0 ? text.Substring(0, space) : text;
    }

    /// <summary>
    /// A parameter or attribute-value assignment's right-hand side must be a compile-time
    /// constant expression, and a parameter default must not depend on a specparam.
    /// </summary>
    private static void CheckConstantContexts(ModuleDeclarationSyntax module, HdlScope moduleScope, System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
    {
        // names of all specparams declared in the module's specify blocks
        var specparamNames = new HashSet<string>(StringComparer.Ordinal);
        // Specparam names are gathered from every specify block of the module, so one used
        // anywhere in it counts for every parameter.
        foreach (var spb in module.SpecifyBlocks)
            foreach (var sp in spb.Specparams)
                foreach (var assignment in sp.Assignments)
                    if (assignment.Name.Length > 0)
                        specparamNames.Add(assignment.Name);

        // an attribute value must be a constant expression.
        foreach (var attr in AllAttributes(module))
        {
            var value = attr.ValueExpression;
            if (value == null)
                continue; // attribute has no user-specified value at all (implicit value 1)
            foreach (var (refName, refLine, refColumn) in NonConstantOperands(value, moduleScope))
            {
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0117", SemanticSeverity.Error,
                    $"Attribute '{attr.Name}' is assigned a value that references '{refName}', " +
                    "which is not a constant. An attribute value must be a constant expression.",
                    module.Name,
                    refLine > 0 ? refLine : attr.Line,
                    refLine > 0 ? refColumn : attr.Column,
                    IsNoBuild: true));
            }
        }

        // Only declarations whose type text begins with "parameter" or "localparam" are checked
        // here.
        foreach (var decl in module.Declarations)
        {
            // a parameter/localparam declaration's initializer must be a constant expression.
            if (!IsParameterDeclaration(decl.TypeText))
                continue;
            var value = decl.ValueExpression;
            if (value == null)
                continue;
            // Holds the specparam names already reported for this one declaration, so they are
            // skipped in the generic pass below.
            var specparamReported = new HashSet<string>(StringComparer.Ordinal);
            // a module parameter default can't reference a specparam
            if (specparamNames.Count > 0)
            {
                var parameterRefs = new HashSet<string>(StringComparer.Ordinal);
                // Identifiers are collected without resolving them, so any plain name matching a
                // specparam counts, but only through the node kinds ChildExpressions lists.
                CollectIdentifiers(value, parameterRefs);
                foreach (string refName in parameterRefs)
                {
                    if (specparamNames.Contains(refName))
                    {
                        specparamReported.Add(refName);
                        // One error per distinct specparam name, placed at the parameter
                        // declaration rather than at the reference.
                        diags.Add(new HdlSemanticDiagnostic(
                            "HDLW0119", SemanticSeverity.Error,
                            $"Parameter '{decl.Name}' is assigned an expression that includes the specify " +
                            $"parameter '{refName}'. A module parameter cannot depend on a specparam.",
                            module.Name,
                            decl.Line, decl.Column, IsNoBuild: true));
                    }
                }
            }
            foreach (var (refName, refLine, refColumn) in NonConstantOperands(value, moduleScope))
            {
                // a specparam name already produced its own (more specific) diagnostic above -
                // don't also emit the less helpful generic "not a constant" note for the same name
                if (specparamReported.Contains(refName))
                    continue;
                diags.Add(new HdlSemanticDiagnostic(
                    "HDLW0118", SemanticSeverity.Error,
                    $"Parameter '{decl.Name}' is assigned an expression that references '{refName}', " +
                    "which is not a constant. The right-hand side of a parameter assignment must be a " +
                    "constant expression.",
                    module.Name,
                    refLine > 0 ? refLine : decl.Line,
                    refLine > 0 ? refColumn : decl.Column,
                    IsNoBuild: true));
            }
        }
    }

    private static bool IsParameterDeclaration(string typeText)
    {
        string firstWord = FirstWord(typeText);
        return firstWord == "parameter" || firstWord == "localparam";
    }

    /// <summary>
    /// Lazily yields attributes in the same owner order that CheckDuplicateAttributes uses.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<HdlAttributeSyntax> AllAttributes(ModuleDeclarationSyntax module)
    {
        foreach (var a in module.Attributes) yield return a;
        foreach (var decl in module.Declarations)
            foreach (var a in decl.Attributes) yield return a;
        foreach (var inst in module.Instantiations)
            foreach (var a in inst.Attributes) yield return a;
        foreach (var asg in module.Assignments)
            foreach (var a in asg.Attributes) yield return a;
        foreach (var proc in module.ProceduralBlocks)
            foreach (var a in proc.Attributes) yield return a;
        foreach (var sub in module.TasksAndFunctions)
            foreach (var a in sub.Attributes) yield return a;
        foreach (var port in module.Ports)
            foreach (var a in port.Attributes) yield return a;
    }

    /// <summary>
    /// Walks <paramref name="expression"/> looking for identifier references that resolve to a
    /// *runtime* value - a variable, signal, port or integer - rather than a constant.
    /// It errs on the side of NOT warning when something can't be resolved:
    /// unresolved names, hierarchical and package-qualified references (`pkg::X`), and
    /// system function calls are skipped outright.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(string Name, int Line, int Column)> NonConstantOperands(ExpressionSyntax? expression, HdlScope scope)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<(string, int, int)>();
        CollectNonConstantOperands(expression, scope, seen, found);
        return found;
    }

    /// <summary>
    /// Recursive walk: identifiers are resolved from the module scope and kept when they are
    /// variables, nets, ports or integers. Parameters, genvars, unresolved names and other kinds
    /// pass. User function calls are entered through their arguments only, and member accesses and
    /// scoped names stop the walk.
    /// </summary>
    private static void CollectNonConstantOperands(ExpressionSyntax? expression, HdlScope scope, HashSet<string> seen, List<(string, int, int)> found)
    {
        switch (expression)
        {
            case null:
                return;

            case IdentifierExpressionSyntax identifier:
                // The name is marked as seen before it is resolved, so a repeat of a name that did
                // not resolve is also skipped.
                if (!seen.Add(identifier.Name))
                    return;
                var resolved = scope.Resolve(identifier.Name);
                if (resolved != null && (resolved.Kind == HdlSymbolKind.Variable || resolved.Kind == HdlSymbolKind.Net || resolved.Kind == HdlSymbolKind.Port || resolved.Kind == HdlSymbolKind.Integer))
                {
                    found.Add((identifier.Name, identifier.Line, identifier.Column));
                }
                return;

            case CallExpressionSyntax call:
                if (call.IsSystemCall)
                    return; // $clog2 etc. - a system function, handled as a compile-time constant
                foreach (var arg in call.Arguments)
                    CollectNonConstantOperands(arg, scope, seen, found);
                return;

            case MemberAccessExpressionSyntax:
            case ScopedNameSyntax:
                // without package/interface member info we would have to guess whether the
                // leading identifier names a constant or a runtime value - skip
                return;
        }

        // Every case above returns, so only node kinds not handled there reach this point.
        // Literals and other leaves have no children and end here.
        foreach (var child in ChildExpressions(expression))
            CollectNonConstantOperands(child, scope, seen, found);
    }

    /// <summary>Collects every plainly-named identifier anywhere in the expression tree
    /// (no scope resolution, no filtering) - used to find specparam-name references in a
    /// parameter default expression.</summary>
    private static void CollectIdentifiers(ExpressionSyntax? expression, HashSet<string> names)
    {
        // The set removes repeated names. Call arguments and member accesses are not entered,
        // since ChildExpressions yields nothing for them.
        if (expression is IdentifierExpressionSyntax identifier)
        {
            names.Add(identifier.Name);
            return;
        }
        if (expression == null)
            return;
        foreach (var child in ChildExpressions(expression))
            CollectIdentifiers(child, names);
    }

    /// <summary>
    /// Yields the direct child expressions for the node kinds listed. Any other kind yields
    /// nothing, which ends the recursion of both walkers at that node. A child may be null, and
    /// both walkers accept null.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<ExpressionSyntax?> ChildExpressions(ExpressionSyntax? expression)
    {
        switch (expression)
        {
            case UnaryExpressionSyntax unary:
                yield return unary.Operand;
                yield break;
            case BinaryExpressionSyntax binary:
                yield return binary.Left;
                yield return binary.Right;
                yield break;
            case ConditionalExpressionSyntax conditional:
                yield return conditional.Condition;
                yield return conditional.TrueExpression;
                yield return conditional.FalseExpression;
                yield break;
            case ParenthesizedExpressionSyntax parenthesized:
                yield return parenthesized.Inner;
                yield break;
            case ConcatenationExpressionSyntax concatenation:
                foreach (var item in concatenation.Items)
                    yield return item;
                yield break;
            case ReplicationExpressionSyntax replication:
                yield return replication.Count;
                yield return replication.Body;
                yield break;
            case BitSelectExpressionSyntax bitSelect:
                yield return bitSelect.Target;
                yield return bitSelect.Index;
                yield break;
            case PartSelectExpressionSyntax partSelect:
                yield return partSelect.Target;
                yield return partSelect.Msb;
                yield return partSelect.Lsb;
                yield break;
            case IndexedPartSelectExpressionSyntax indexedPartSelect:
                yield return indexedPartSelect.Target;
                yield return indexedPartSelect.Base;
                yield return indexedPartSelect.Width;
                yield break;
            case RangeExpressionSyntax range:
                yield return range.Msb;
                yield return range.Lsb;
                yield break;
            // A cast yields its operand and its size expression; the size is null when absent.
            case CastExpressionSyntax cast:
                yield return cast.Operand;
                yield return cast.SizeExpr;
                yield break;
            // The streaming concatenation's item list is yielded as one expression node.
            case StreamingConcatenationExpressionSyntax streaming:
                yield return streaming.Items;
                yield break;
        }
    }

    // Gate and switch primitives, including the pullup/pulldown primitives: valid instances
    // that never appear among the module scopes.
    private static readonly HashSet<string> PrimitiveGateTypes = new(StringComparer.Ordinal)
    {
        "and", "nand", "or", "nor", "xor", "xnor", "buf", "not",
        "bufif0", "bufif1", "notif0", "notif1",
        "nmos", "pmos", "cmos", "rnmos", "rpmos", "rcmos", "tran", "rtran",
        "tranif0", "tranif1", "rtranif0", "rtranif1", "pullup", "pulldown"
    };
}
