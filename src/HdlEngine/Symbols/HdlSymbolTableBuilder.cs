/*
 * Turns one parsed HDL file into a tree of HdlScope objects with their declared symbols, and
 * collects symbol diagnostics along the way. Build sets the order of work: file-scope types,
 * classes, checkers and programs come first, then packages with their imports, file-scope imports
 * and external packages, then modules, interfaces and checker scopes, and finally class
 * inheritance with cycle breaking. The helpers share state only through parameters: one
 * diagnostics list, the classBindings list that DeclareClass appends to, the packageScopes
 * dictionary that WireImports can extend, and the syntax-to-scope dictionaries that are returned
 * in SymbolTableResult. Packages must be built and wired before modules so that module imports can
 * find them.
 */
using System.Linq;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

internal static class HdlSymbolTableBuilder
{
    /// <summary>
    /// Returns the file scope, the name-keyed package, module, interface and checker scopes, the
    /// syntax-keyed block and generate scopes, and all diagnostics. Cancellation is checked once
    /// per package, module, interface and checker, so a single large module is never interrupted
    /// partway. When externalPackageScopes is null, only packages declared in this file can satisfy
    /// imports.
    /// </summary>
    public static SymbolTableResult Build(ParseResult parseResult, System.Collections.Generic.IReadOnlyDictionary<string, HdlScope>? externalPackageScopes = null, System.Threading.CancellationToken cancellationToken = default)
    {
        var diagnostics = new System.Collections.Generic.List<SymbolDiagnostic>();
        // The root scope has an empty name and no parent, and every other scope built here hangs
        // below it.
        var fileScope = new HdlScope(HdlScopeKind.File, "");
        // Filled by each DeclareClass call in every container, including nested classes, and read
        // only at the end when inheritance is wired.
        var classBindings = new System.Collections.Generic.List<HdlClassScopeBinding>();

        // The order of these file-scope loops matters: when two declarations share a name,
        // TryDeclareSymbol reports the later one as the duplicate, so a typedef claims its name
        // before an enum, struct or class of the same name.
        foreach (var typedef in parseResult.FileScopeTypedefs)
        {
            TryDeclareSymbol(fileScope, MakeTypedefSymbol(typedef, ""), diagnostics);
        }

        foreach (var en in parseResult.FileScopeEnums)
        {
            DeclareEnum(en, fileScope, "", diagnostics);
        }

        foreach (var st in parseResult.FileScopeStructs)
        {
            DeclareStruct(st, fileScope, "", diagnostics);
        }

        foreach (var cls in parseResult.FileScopeClasses)
        {
            DeclareClass(cls, fileScope, "", diagnostics, classBindings);
        }

        // Checker declarations are file-scope
        foreach (var chk in parseResult.FileScopeCheckers)
        {
            // The checker also gets its own scope further down in Build; this call only makes its
            // name visible in the file scope.
            DeclareChecker(chk, fileScope, "", diagnostics);
        }

        foreach (var prog in parseResult.Programs)
        {
            DeclareProgram(prog, fileScope, "", diagnostics);
        }

        // packageFirstDecl is filled in step with packageScopes, so the duplicate branch below can
        // attach the position of the first declaration as the related location.
        var packageScopes = new System.Collections.Generic.Dictionary<string, HdlScope>(System.StringComparer.Ordinal);
        var packageFirstDecl = new System.Collections.Generic.Dictionary<string, (int Line, int Column)>(System.StringComparer.Ordinal);
        foreach (var pkg in parseResult.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A package whose name is blank is neither built nor registered, so no import can ever
            // reach it.
            if (string.IsNullOrWhiteSpace(pkg.Name))
                continue;

            // The scope is built before the duplicate check, so the members and classes of an
            // ignored duplicate still add their diagnostics and class bindings, but the scope
            // itself is never stored in packageScopes.
            var pkgScope = BuildPackageSymbols(pkg, fileScope, diagnostics, classBindings);

            if (!packageScopes.ContainsKey(pkg.Name))
            {
                // First definition of this name wins.
                packageScopes[pkg.Name] = pkgScope;
                packageFirstDecl[pkg.Name] = (pkg.Line, pkg.Column);
            }
            else
            {
                // Duplicate definition — keep the first, report the duplicate
                diagnostics.Add(new SymbolDiagnostic(
                    "HDLS0007",
                    SymbolSeverity.Error,
                    $"Package '{pkg.Name}' is declared more than once in this file; the first declaration is used and this one is ignored.",
                    pkg.Name, pkg.Line, pkg.Column,
                    packageFirstDecl.TryGetValue(pkg.Name, out var first) ? first : null));
            }
        }

        // Resolve package imports/wildcards so symbols are lexically reachable.
        // Done before module scopes build so they can inherit import lookup.
        foreach (var pkg in parseResult.Packages)
        {
            // Imports are wired in a second pass, after every package is registered, so a package
            // can import one that is declared later in the same file.
            if (!packageScopes.TryGetValue(pkg.Name, out var pkgScope))
                continue;
            // Looks up the scope by name, so a duplicate package resolves to the first
            // declaration's scope.
            WireImports(pkg.Imports, pkgScope, packageScopes, fileScope, externalPackageScopes);
        }

        // Resolve file-scope imports (belongs to fileScope, not any package)
        WireImports(parseResult.FileScopeImports, fileScope, packageScopes, fileScope, externalPackageScopes);

        // Fold in externally loaded packages
        if (externalPackageScopes != null)
        {
            // A package declared in this file shadows an external one with the same name. External
            // packages already pulled in by WireImports are in packageScopes by now, so the
            // ContainsKey check stops them from being added to fileScope.Children a second time.
            foreach (var (name, scope) in externalPackageScopes)
            {
                if (!packageScopes.ContainsKey(name))
                {
                    packageScopes[name] = scope;
                    fileScope.Children.Add(scope);
                }
            }
        }

        // These dictionaries are keyed by syntax node so that later passes can map a block,
        // subroutine or generate construct back to the scope built for it. Every module fills the
        // same instances.
        var moduleScopes = new System.Collections.Generic.Dictionary<string, HdlScope>(System.StringComparer.Ordinal);
        var blockScopes = new System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope>();
        var taskFunctionScopes = new System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope>();
        var generateForScopes = new System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope>();
        var generateIfScopes = new System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)>();
        var generateCaseItemScopes = new System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope>();
        var generateRegionScopes = new System.Collections.Generic.Dictionary<GenerateRegionSyntax, HdlScope>();
        // Holds only the line of the first declaration of each module name; it is used just for
        // the text of the HDLS0002 warning.
        var seenModuleLines = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        foreach (var module in parseResult.Modules)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(module.Name))
            {
                // A repeated module name draws only a warning, and the repeated module is still
                // built in full below.
                if (seenModuleLines.TryGetValue(module.Name, out var firstLine))
                {
                    diagnostics.Add(new SymbolDiagnostic(
                        "HDLS0002",
                        SymbolSeverity.Warning,
                        $"Module '{module.Name}' is declared more than once in this file. First declaration at line {firstLine}.",
                        module.Name, module.Line, module.Column));
                }
                else
                {
                    seenModuleLines[module.Name] = module.Line;
                }
            }

            // Every module scope is built, even for an unnamed or repeated module, so its block
            // and generate scopes still appear in the shared dictionaries.
            var moduleScope = BuildModuleScope(module, fileScope, packageScopes, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, generateRegionScopes, externalPackageScopes, diagnostics, classBindings);
            // As with packages, the first module with a given name is the one reachable by name.
            if (!string.IsNullOrEmpty(module.Name) && !moduleScopes.ContainsKey(module.Name))
                moduleScopes[module.Name] = moduleScope;
        }

        // Build interface and modport scopes
        var interfaceNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var interfaceScopes = new System.Collections.Generic.Dictionary<string, HdlScope>(System.StringComparer.Ordinal);
        foreach (var iface in parseResult.Interfaces)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(iface.Name))
            {
                // interfaceNames takes every named interface, while a later interface with a
                // repeated name is never built at all, so its members produce no diagnostics.
                interfaceNames.Add(iface.Name);
                if (!interfaceScopes.ContainsKey(iface.Name))
                    interfaceScopes[iface.Name] = BuildInterfaceScope(iface, fileScope, packageScopes, externalPackageScopes, diagnostics, classBindings);
            }
        }

        // Build checker scopes
        var checkerScopes = new System.Collections.Generic.Dictionary<string, HdlScope>(System.StringComparer.Ordinal);
        foreach (var chk in parseResult.FileScopeCheckers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A checker with a repeated name keeps only the first scope; later ones are skipped
            // without a diagnostic here, though the file-scope symbol step above already reported
            // the clash through TryDeclareSymbol.
            if (!string.IsNullOrEmpty(chk.Name) && !checkerScopes.ContainsKey(chk.Name))
                checkerScopes[chk.Name] = BuildCheckerScope(chk, fileScope, packageScopes, externalPackageScopes, diagnostics);
        }

        // Wire class inheritance (the parser captured `extends`) and detect cycles.
        HdlClassInheritanceGraph.WireInheritance(classBindings);
        // Each cycle produces one HDLS0005 error at its first participant; the second
        // participant's position is attached as the related location only when the cycle has more
        // than one class.
        foreach (var cycle in HdlClassInheritanceGraph.FindCycles(classBindings))
        {
            var first = cycle.Participants[0];
            diagnostics.Add(new SymbolDiagnostic(
                "HDLS0005", SymbolSeverity.Error,
                $"Class '{first.Symbol.Name}' is part of an inheritance cycle: {cycle.Describe()}.",
                first.ContainerName, first.Symbol.Line, first.Symbol.Column,
                cycle.Participants.Count > 1 ? (cycle.Participants[1].Symbol.Line, cycle.Participants[1].Symbol.Column) : null));

            // Break all links so lookup terminates.
            foreach (var participant in cycle.Participants)
                participant.Scope.BaseScope = null;
        }

        // Only scopes kept by name reach the dictionaries of this result, while the syntax-keyed
        // dictionaries hold every construct that was walked.
        return new SymbolTableResult(fileScope, moduleScopes, packageScopes, interfaceNames, interfaceScopes, checkerScopes, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, generateRegionScopes, diagnostics);
    }

    // ── Packages ─────────────────────────────────────────────────────────

    private static HdlScope BuildPackageSymbols(PackageDeclarationSyntax pkg,
        HdlScope fileScope,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics,
        System.Collections.Generic.List<HdlClassScopeBinding>? classBindings)
    {
        // Plain declarations (parameters, variables and nets) are declared before typedefs, enums,
        // structs and classes, so on a name clash they are the ones kept.
        var scope = new HdlScope(HdlScopeKind.Package, pkg.Name, fileScope);

        foreach (var decl in pkg.Declarations)
        {
            DeclareDeclarationSymbol(decl, scope, pkg.Name, diagnostics);
        }

        foreach (var td in pkg.Typedefs)
        {
            TryDeclareSymbol(scope, MakeTypedefSymbol(td, pkg.Name), diagnostics);
        }

        foreach (var en in pkg.Enums)
        {
            DeclareEnum(en, scope, pkg.Name, diagnostics);
        }

        foreach (var st in pkg.Structs)
        {
            DeclareStruct(st, scope, pkg.Name, diagnostics);
        }

        foreach (var cls in pkg.Classes)
        {
            DeclareClass(cls, scope, pkg.Name, diagnostics, classBindings);
        }

        // Package properties / sequences
        foreach (var prop in pkg.Properties)
        {
            if (!string.IsNullOrEmpty(prop.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(prop.Name, HdlSymbolKind.Property, HdlPortDirection.None, "", "", pkg.Name, prop.Line, prop.Column, "PropertyDeclaration"), diagnostics);
            }
        }

        foreach (var seq in pkg.Sequences)
        {
            if (!string.IsNullOrEmpty(seq.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(seq.Name, HdlSymbolKind.Sequence, HdlPortDirection.None, "", "", pkg.Name, seq.Line, seq.Column, "SequenceDeclaration"), diagnostics);
            }
        }

        foreach (var tf in pkg.TasksAndFunctions)
        {
            if (!string.IsNullOrEmpty(tf.Name))
            {
                // A function is recorded by name in ConstantFunctions as well as declared as a
                // symbol; tasks only get the symbol.
                if (tf.IsFunction) scope.ConstantFunctions[tf.Name] = tf;
                TryDeclareSymbol(scope, MakeSubroutineSymbol(tf, pkg.Name), diagnostics);
            }
        }

        // `let` declarations are registered as functions.
        foreach (var let in pkg.Lets)
        {
            if (!string.IsNullOrEmpty(let.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(let.Name, HdlSymbolKind.Function, HdlPortDirection.None, "", "", pkg.Name, let.Line, let.Column, "LetDeclaration"), diagnostics);
            }
        }

        foreach (var dpi in pkg.DpiSubroutines)
        {
            DeclareDpiImport(dpi, scope, pkg.Name, diagnostics);
        }

        return scope;
    }

    // ── Interfaces / Modports ────────────────────────────────────────────

    private static HdlScope BuildInterfaceScope(InterfaceDeclarationSyntax iface,
        HdlScope fileScope,
        System.Collections.Generic.Dictionary<string, HdlScope> packageScopes,
        System.Collections.Generic.IReadOnlyDictionary<string, HdlScope>? externalPackageScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics,
        System.Collections.Generic.List<HdlClassScopeBinding>? classBindings = null)
    {
        // Builds an interface scope under the file scope. Ports are declared first, then the body
        // items, and modports last, so modport entries can point at anything the interface
        // declares locally.
        var scope = new HdlScope(HdlScopeKind.Interface, iface.Name, fileScope);

        // Ports go in through TryDeclare directly, so duplicate ports give no diagnostic, and they
        // take their names before any body declaration does.
        BuildInterfacePorts(iface, scope);

        foreach (var decl in iface.Declarations)
        {
            DeclareDeclarationSymbol(decl, scope, iface.Name, diagnostics);
        }

        foreach (var td in iface.Typedefs)
        {
            TryDeclareSymbol(scope, MakeTypedefSymbol(td, iface.Name), diagnostics);
        }

        foreach (var en in iface.Enums)
        {
            DeclareEnum(en, scope, iface.Name, diagnostics);
        }

        foreach (var st in iface.Structs)
        {
            DeclareStruct(st, scope, iface.Name, diagnostics);
        }

        // Imports are attached before subroutines and classes, but they only change lookup through
        // this scope, not which symbols are declared in it.
        WireImports(iface.Imports, scope, packageScopes, fileScope, externalPackageScopes);

        foreach (var tf in iface.TasksAndFunctions)
        {
            if (!string.IsNullOrEmpty(tf.Name))
            {
                if (tf.IsFunction) scope.ConstantFunctions[tf.Name] = tf;
                TryDeclareSymbol(scope, MakeSubroutineSymbol(tf, iface.Name), diagnostics);
            }
        }

        foreach (var cls in iface.Classes)
        {
            DeclareClass(cls, scope, iface.Name, diagnostics, classBindings);
        }

        // Interface properties / sequences / clocking blocks / lets / DPI.
        foreach (var prop in iface.Properties)
        {
            if (!string.IsNullOrEmpty(prop.Name))
                TryDeclareSymbol(scope, new HdlSymbol(prop.Name, HdlSymbolKind.Property, HdlPortDirection.None, "", "", iface.Name, prop.Line, prop.Column, "PropertyDeclaration"), diagnostics);
        }
        foreach (var seq in iface.Sequences)
        {
            if (!string.IsNullOrEmpty(seq.Name))
                TryDeclareSymbol(scope, new HdlSymbol(seq.Name, HdlSymbolKind.Sequence, HdlPortDirection.None, "", "", iface.Name, seq.Line, seq.Column, "SequenceDeclaration"), diagnostics);
        }
        foreach (var cb in iface.ClockingBlocks)
        {
            if (!string.IsNullOrEmpty(cb.Name))
                TryDeclareSymbol(scope, new HdlSymbol(cb.Name, HdlSymbolKind.Clocking, HdlPortDirection.None, "", "", iface.Name, cb.Line, cb.Column, "ClockingDeclaration"), diagnostics);
        }
        foreach (var let in iface.Lets)
        {
            if (!string.IsNullOrEmpty(let.Name))
                TryDeclareSymbol(scope, new HdlSymbol(let.Name, HdlSymbolKind.Function, HdlPortDirection.None, "", "", iface.Name, let.Line, let.Column, "LetDeclaration"), diagnostics);
        }
        foreach (var dpi in iface.DpiSubroutines)
        {
            DeclareDpiImport(dpi, scope, iface.Name, diagnostics);
        }

        // Must stay last, because BuildModports resolves each entry with FindLocal against what is
        // already in the scope.
        BuildModports(iface, scope);

        return scope;
    }

    /// <summary>
    /// Only named DPI imports become symbols; exports and unnamed entries are skipped. The import's
    /// return type text goes in as the symbol's type, and the role DpiImport marks where it came
    /// from.
    /// </summary>
    private static void DeclareDpiImport(DpiSubroutineDeclarationSyntax dpi, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (!dpi.IsImport || string.IsNullOrEmpty(dpi.Name)) return;
        var kind = dpi.IsFunction ? HdlSymbolKind.Function : HdlSymbolKind.Task;
        TryDeclareSymbol(scope, new HdlSymbol(dpi.Name, kind, HdlPortDirection.None, dpi.ReturnTypeText, "", containerName, dpi.Line, dpi.Column, "DpiImport"), diagnostics);
    }

    /// <summary>
    /// Uses one of two modes. If the header lists bare names (non-ANSI), each name is matched with
    /// the first body port declaration of that name. Otherwise the ANSI port list is used as it
    /// stands. In both modes a repeated name is skipped without a diagnostic.
    /// </summary>
    private static void BuildInterfacePorts(InterfaceDeclarationSyntax iface, HdlScope scope)
    {
        // Non-ANSI: header names are resolved against body port declarations
        if (iface.PortNames.Count > 0)
        {
            var portByName = new System.Collections.Generic.Dictionary<string, PortDeclarationSyntax>(System.StringComparer.Ordinal);
            foreach (var port in iface.Ports)
            {
                if (!string.IsNullOrEmpty(port.Name) && !portByName.ContainsKey(port.Name))
                    portByName[port.Name] = port;
            }

            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // Example: for header (a, b, a) with a body "input [3:0] a", a becomes an Input port
            // with the body's range and body position, b has no body match and gets direction None
            // at its header position, and the second a is skipped.
            foreach (var (name, line, col) in iface.PortNames)
            {
                if (string.IsNullOrEmpty(name) || !seen.Add(name))
                    continue;
                HdlSymbol sym;
                if (portByName.TryGetValue(name, out var found))
                {
                    sym = new HdlSymbol(name, HdlSymbolKind.Port,
                        HdlSymbolTableBuilder.MapPortDirection(found.Direction), found.TypeText, found.RangeText,
                        iface.Name, found.Line, found.Column, "NonAnsiBodyDeclaration")
                    {
                        RangeExpression = found.RangeExpression,
                        PackedDimensions = found.PackedDimensions,
                    };
                }
                else
                {
                    sym = new HdlSymbol(name, HdlSymbolKind.Port,
                        HdlPortDirection.None, "", "", iface.Name, line, col, "NonAnsiHeaderOnly");
                }
                // The header order decides the declaration order, while direction, type and range
                // come from the body.
                scope.TryDeclare(sym, out _);
            }
        }
        else
        {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var port in iface.Ports)
            {
                if (string.IsNullOrEmpty(port.Name) || !seen.Add(port.Name))
                    continue;
                var sym = new HdlSymbol(port.Name, HdlSymbolKind.Port,
                    HdlSymbolTableBuilder.MapPortDirection(port.Direction), port.TypeText, port.RangeText,
                    iface.Name, port.Line, port.Column, "AnsiPort")
                {
                    RangeExpression = port.RangeExpression,
                    PackedDimensions = port.PackedDimensions,
                    UnpackedDimensionText = port.UnpackedDimensionText,
                    UnpackedDimensionExpression = port.UnpackedDimensionExpression,
                    AllUnpackedDimensions = port.AllUnpackedDimensions,
                };
                scope.TryDeclare(sym, out _);
            }
        }
    }

    /// <summary>
    /// The first modport with a given name wins, and entries with an empty port name are dropped.
    /// Each entry stores whatever FindLocal returns for its port name in the interface scope
    /// itself, so the target comes only from local declarations, not from imports or the parent
    /// scope.
    /// </summary>
    private static void BuildModports(InterfaceDeclarationSyntax iface, HdlScope ifaceScope)
    {
        foreach (var mp in iface.Modports)
        {
            if (string.IsNullOrEmpty(mp.Name) || ifaceScope.Modports.ContainsKey(mp.Name))
                continue;

            var info = new HdlModportInfo(mp.Name, mp.Line, mp.Column);
            foreach (var (dir, portName, entryLine, entryCol) in mp.Entries)
            {
                if (string.IsNullOrEmpty(portName))
                    continue;

                var target = ifaceScope.FindLocal(portName);
                info.Entries.Add(new HdlModportEntryInfo(dir, portName, target, entryLine, entryCol));
            }

            ifaceScope.Modports[mp.Name] = info;
        }
    }


    /// <summary>
    /// Creates the module scope and declares ports, body declarations, types, classes, imports,
    /// instances, assertions and subroutines, and then walks generate regions and procedural blocks
    /// to create nested scopes. Module-level declarations are in place before generate regions are
    /// built, so generate conditions are evaluated against a scope that already holds the module's
    /// parameters.
    /// </summary>
    private static HdlScope BuildModuleScope(
        ModuleDeclarationSyntax module,
        HdlScope fileScope,
        System.Collections.Generic.Dictionary<string, HdlScope> packageScopes,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.Dictionary<GenerateRegionSyntax, HdlScope> generateRegionScopes,
        System.Collections.Generic.IReadOnlyDictionary<string, HdlScope>? externalPackageScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics,
        System.Collections.Generic.List<HdlClassScopeBinding>? classBindings)
    {
        var scope = new HdlScope(HdlScopeKind.Module, module.Name, fileScope);
        // Copied from the syntax so that later checks can tell whether the header port list was
        // complete.
        scope.HasCompletePortList = module.HasCompletePortList;

        System.Collections.Generic.HashSet<string> portNames;

        // A non-empty header name list selects non-ANSI handling. portNames then holds the ports
        // whose body type declaration was merged into the port symbol; for ANSI modules it stays
        // empty.
        if (module.PortNames.Count > 0)
        {
            portNames = BuildNonAnsiPorts(module, scope, diagnostics);
        }
        else
        {
            BuildAnsiPorts(module, scope);
            portNames = new System.Collections.Generic.HashSet<string>();
        }

        foreach (var decl in module.Declarations)
        {
            // Skips body declarations that were already folded into a non-ANSI port, so a port
            // such as "output q; reg q;" does not clash with its own type declaration.
            if (!portNames.Contains(decl.Name))
            {
                DeclareDeclarationSymbol(decl, scope, module.Name, diagnostics);
            }
        }

        foreach (var td in module.Typedefs)
        {
            TryDeclareSymbol(scope, MakeTypedefSymbol(td, module.Name), diagnostics);
        }

        foreach (var en in module.Enums)
        {
            DeclareEnum(en, scope, module.Name, diagnostics);
        }

        foreach (var st in module.Structs)
        {
            DeclareStruct(st, scope, module.Name, diagnostics);
        }

        foreach (var cls in module.Classes)
        {
            DeclareClass(cls, scope, module.Name, diagnostics, classBindings);
        }

        WireImports(module.Imports, scope, packageScopes, fileScope, externalPackageScopes);

        foreach (var inst in module.Instantiations)
        {
            if (!string.IsNullOrEmpty(inst.InstanceName))
            {
                // An instance symbol stores the instantiated module's name as its type text, which
                // is how the target module can be found from the instance.
                TryDeclareSymbol(scope, new HdlSymbol(inst.InstanceName, HdlSymbolKind.Instance, HdlPortDirection.None, inst.ModuleType, "", module.Name, inst.Line, inst.Column, "ModuleInstantiation"), diagnostics);
            }
        }

        // Module-level properties / sequences / clocking blocks.
        foreach (var prop in module.Properties)
        {
            if (!string.IsNullOrEmpty(prop.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(prop.Name, HdlSymbolKind.Property, HdlPortDirection.None, "", "", module.Name, prop.Line, prop.Column, "PropertyDeclaration"), diagnostics);
            }
        }

        foreach (var seq in module.Sequences)
        {
            if (!string.IsNullOrEmpty(seq.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(seq.Name, HdlSymbolKind.Sequence, HdlPortDirection.None, "", "", module.Name, seq.Line, seq.Column, "SequenceDeclaration"), diagnostics);
            }
        }

        // Clocking blocks declared directly in a module (interface clocking blocks
        // are handled in BuildInterfaceScope).
        foreach (var clk in module.ClockingBlocks)
        {
            if (!string.IsNullOrEmpty(clk.Name))
            {
                TryDeclareSymbol(scope, new HdlSymbol(clk.Name, HdlSymbolKind.Clocking, HdlPortDirection.None, "", "", module.Name, clk.Line, clk.Column, "ClockingBlockDeclaration"), diagnostics);
            }
        }

        foreach (var tf in module.TasksAndFunctions)
        {
            // The function is recorded for constant evaluation before its scope is built.
            if (tf.IsFunction) scope.ConstantFunctions[tf.Name] = tf;
            BuildTaskOrFunctionScope(tf, scope, module.Name, taskFunctionScopes, blockScopes, diagnostics);
        }

        foreach (var dpi in module.DpiSubroutines)
        {
            DeclareDpiImport(dpi, scope, module.Name, diagnostics);
        }

        // Each generate region gets its own unnamed scope below the module, built after all
        // module-level names exist.
        foreach (var genRegion in module.GenerateRegions)
        {
            BuildGenerateRegionScopes(genRegion, scope, module.Name, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, generateRegionScopes, diagnostics);
        }

        foreach (var proc in module.ProceduralBlocks)
        {
            // Procedural blocks add no scope of their own; only the begin/end blocks and loop
            // variables inside them do.
            WalkStatementForScopes(proc.Body, scope, module.Name, blockScopes, diagnostics);
        }

        return scope;
    }

    // ── Generate region scopes ────────────────────────────────────────────────

    private static void BuildGenerateRegionScopes(
        GenerateRegionSyntax region,
        HdlScope parentScope,
        string moduleName,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.Dictionary<GenerateRegionSyntax, HdlScope> generateRegionScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // The region scope is unnamed and registered under its syntax node before its body is
        // walked.
        var regionScope = new HdlScope(HdlScopeKind.Generate, "", parentScope);
        generateRegionScopes[region] = regionScope;
        BuildGenerateBodyScope(region.Body, regionScope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
    }

    private static void BuildGenerateForScope(
        GenerateForSyntax forGen,
        HdlScope parentScope,
        string moduleName,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // The scope is named by the block label, or empty if there is none. The genvar is declared
        // inside this scope, not in the parent, so it is visible only to the loop body.
        var forScope = new HdlScope(HdlScopeKind.Generate, forGen.BlockLabel ?? "", parentScope);
        generateForScopes[forGen] = forScope;

        if (!string.IsNullOrEmpty(forGen.GenVar))
        {
            TryDeclareSymbol(forScope, new HdlSymbol(forGen.GenVar, HdlSymbolKind.Genvar, HdlPortDirection.None,
                "genvar", "", moduleName, forGen.GenVarLine, forGen.GenVarColumn, "GenerateForHeader"), diagnostics);
        }

        BuildGenerateBodyScope(forGen.Body, forScope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
    }

    private static void BuildGenerateIfScope(
        GenerateIfSyntax ifGen,
        HdlScope parentScope,
        string moduleName,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // Both branch scopes are always created and registered, even when a branch has no body, so
        // every GenerateIfSyntax maps to a pair.
        var thenScope = new HdlScope(HdlScopeKind.Generate, ifGen.ThenLabel ?? "", parentScope);
        var elseScope = new HdlScope(HdlScopeKind.Generate, ifGen.ElseLabel ?? "", parentScope);
        generateIfScopes[ifGen] = (thenScope, elseScope);

        // Evaluated against the parent scope, which by now holds the enclosing declarations.
        // Example: with a parameter W = 0 and condition W, the value is known as 0, so the then
        // scope is marked inactive and the else scope active.
        var cond = HdlConstantEvaluator.Evaluate(ifGen.Condition, parentScope);
        // When the value can't be evaluated, both flags are left at their defaults, so neither
        // branch is marked as chosen.
        if (cond.IsKnown)
        {
            bool condValue = cond.Value != 0;
            thenScope.IsGenerateBranchActive = condValue;
            elseScope.IsGenerateBranchActive = !condValue;
        }

        // Both bodies are walked whatever the condition, so symbols exist in inactive branches
        // too.
        BuildGenerateBodyScope(ifGen.ThenBody, thenScope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
        BuildGenerateBodyScope(ifGen.ElseBody, elseScope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
    }

    private static void BuildGenerateCaseScope(
        GenerateCaseSyntax caseGen,
        HdlScope parentScope,
        string moduleName,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // Non-default items are scanned in source order, and the first label whose value is known
        // and equal to the case expression selects its item. If nothing matches, the default item
        // is chosen, if there is one.
        var caseExprValue = HdlConstantEvaluator.Evaluate(caseGen.CaseExpression, parentScope);
        GenerateCaseItemSyntax? matchedItem = null;

        if (caseExprValue.IsKnown)
        {
            foreach (var item in caseGen.Items)
            {
                if (!item.IsDefault)
                {
                    foreach (var label in item.Labels)
                    {
                        var labelValue = HdlConstantEvaluator.Evaluate(label, parentScope);
                        if (labelValue.IsKnown && labelValue.Value == caseExprValue.Value)
                        {
                            matchedItem = item;
                            break;
                        }
                    }
                    if (matchedItem != null) break;
                }
            }
            // Example: a case expression of 2 with items (1), (2) and default picks the second
            // item. With a value of 5 and no default item, matchedItem stays null and every item
            // is marked inactive.
            if (matchedItem == null)
            {
                matchedItem = caseGen.Items.FirstOrDefault(i => i.IsDefault);
            }
        }

        // Every item gets its own scope, including unmatched items and the default, and the bodies
        // of all of them are walked.
        foreach (var item in caseGen.Items)
        {
            var itemScope = new HdlScope(HdlScopeKind.Generate, item.BlockLabel ?? "", parentScope);
            generateCaseItemScopes[item] = itemScope;
            // With an unknown case expression, no item is marked active or inactive.
            if (caseExprValue.IsKnown)
            {
                // Compares by reference so that two items with identical content are still told
                // apart.
                itemScope.IsGenerateBranchActive = ReferenceEquals(item, matchedItem);
            }
            BuildGenerateBodyScope(item.Body, itemScope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
        }
    }

    /// <summary>
    /// Declares the items of one generate body into the given scope, then handles nested loops,
    /// conditionals and cases last. Because of that order, a nested generate condition is evaluated
    /// against a scope that already holds this body's declarations.
    /// </summary>
    private static void BuildGenerateBodyScope(
        GenerateBodySyntax body,
        HdlScope scope,
        string moduleName,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<GenerateForSyntax, HdlScope> generateForScopes,
        System.Collections.Generic.Dictionary<GenerateIfSyntax, (HdlScope ThenScope, HdlScope ElseScope)> generateIfScopes,
        System.Collections.Generic.Dictionary<GenerateCaseItemSyntax, HdlScope> generateCaseItemScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        foreach (var decl in body.Declarations)
        {
            DeclareDeclarationSymbol(decl, scope, moduleName, diagnostics);
        }

        foreach (var td in body.Typedefs)
        {
            TryDeclareSymbol(scope, MakeTypedefSymbol(td, moduleName), diagnostics);
        }

        foreach (var en in body.Enums)
        {
            DeclareEnum(en, scope, moduleName, diagnostics);
        }

        foreach (var st in body.Structs)
        {
            DeclareStruct(st, scope, moduleName, diagnostics);
        }

        foreach (var inst in body.Instantiations)
        {
            if (!string.IsNullOrEmpty(inst.InstanceName))
            {
                TryDeclareSymbol(scope, new HdlSymbol(inst.InstanceName, HdlSymbolKind.Instance, HdlPortDirection.None, inst.ModuleType, "", moduleName, inst.Line, inst.Column, "ModuleInstantiation"), diagnostics);
            }
        }

        foreach (var tf in body.TasksAndFunctions)
        {
            // Unlike module-level subroutines, these are not added to the scope's
            // ConstantFunctions.
            BuildTaskOrFunctionScope(tf, scope, moduleName, taskFunctionScopes, blockScopes, diagnostics);
        }

        foreach (var proc in body.ProceduralBlocks)
        {
            WalkStatementForScopes(proc.Body, scope, moduleName, blockScopes, diagnostics);
        }

        foreach (var nestedFor in body.NestedForLoops)
        {
            BuildGenerateForScope(nestedFor, scope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
        }

        foreach (var nestedCond in body.NestedConditionals)
        {
            BuildGenerateIfScope(nestedCond, scope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
        }

        foreach (var nestedCase in body.NestedCases)
        {
            BuildGenerateCaseScope(nestedCase, scope, moduleName, blockScopes, taskFunctionScopes, generateForScopes, generateIfScopes, generateCaseItemScopes, diagnostics);
        }
    }

    /// <summary>
    /// Tasks get an empty type and range. Functions carry their return type text, range expression
    /// and a new list copied from the return packed dimensions, so the symbol does not share that
    /// list with the syntax node.
    /// </summary>
    private static HdlSymbol MakeSubroutineSymbol(TaskOrFunctionSyntax tf, string containerName)
    {
        var kind = tf.IsFunction ? HdlSymbolKind.Function : HdlSymbolKind.Task;
        var sym = new HdlSymbol(tf.Name, kind, HdlPortDirection.None, tf.IsFunction ? tf.ReturnTypeText : "", tf.IsFunction ? tf.ReturnRangeText : "", containerName, tf.Line, tf.Column, tf.IsFunction ? "FunctionDeclaration" : "TaskDeclaration");
        sym.IsAutomatic = tf.IsAutomatic;
        if (tf.IsFunction)
        {
            sym.RangeExpression = tf.ReturnRangeExpression;
            sym.PackedDimensions = new System.Collections.Generic.List<RangeExpressionSyntax>(tf.ReturnPackedDimensions);
        }
        return sym;
    }

    /// <summary>
    /// Declares the subroutine's name in the enclosing scope, but only when it has one. The
    /// subroutine's own scope is created and registered in every case. Parameters are declared with
    /// TryDeclare directly, so a repeated parameter name is dropped without a diagnostic. Parameter
    /// symbols use the subroutine name as their container.
    /// </summary>
    private static void BuildTaskOrFunctionScope(
        TaskOrFunctionSyntax tf,
        HdlScope moduleScope,
        string moduleName,
        System.Collections.Generic.Dictionary<TaskOrFunctionSyntax, HdlScope> taskFunctionScopes,
        System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (!string.IsNullOrEmpty(tf.Name))
        {
            TryDeclareSymbol(moduleScope, MakeSubroutineSymbol(tf, moduleName), diagnostics);
        }

        var tfScope = new HdlScope(
            tf.IsFunction ? HdlScopeKind.Function : HdlScopeKind.Task,
            tf.Name, moduleScope);
        taskFunctionScopes[tf] = tfScope;

        foreach (var param in tf.Parameters)
        {
            if (!string.IsNullOrEmpty(param.Name))
            {
                var paramSym = new HdlSymbol(param.Name, HdlSymbolKind.Port,
                    MapPortDirection(param.Direction), param.TypeText, param.RangeText,
                    tf.Name, param.Line, param.Column, "TaskFunctionParameter")
                {
                    RangeExpression = param.RangeExpression,
                };
                tfScope.TryDeclare(paramSym, out _);
            }
        }

        foreach (var stmt in tf.Body)
        {
            // The body is walked with the subroutine scope as the current scope, so locals and
            // begin/end blocks nest under it.
            WalkStatementForScopes(stmt, tfScope, tf.Name, blockScopes, diagnostics);
        }
    }

    /// <summary>
    /// Creates scopes only for begin/end blocks and for for and foreach loops that declare loop
    /// variables. The other control statements pass their bodies through to the current scope,
    /// statement kinds not listed are ignored, and a null statement ends the walk.
    /// </summary>
    private static void WalkStatementForScopes(StatementSyntax? stmt, HdlScope currentScope, string containerName, System.Collections.Generic.Dictionary<BlockStatementSyntax, HdlScope> blockScopes, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (stmt == null) return;

        switch (stmt)
        {
            case BlockStatementSyntax block:
                // Each block gets a scope, named or not, registered under its syntax node so later
                // passes can find it.
                var blockScope = new HdlScope(HdlScopeKind.Block, block.BlockName ?? "", currentScope);
                blockScopes[block] = blockScope;

                foreach (var nested in block.Statements)
                {
                    // Local declarations directly inside the block go into the block scope.
                    // Everything else is walked with the block scope as current, so nested blocks
                    // become its children.
                    if (nested is LocalDeclarationStatementSyntax localDecls)
                    {
                        foreach (var d in localDecls.Declarations)
                            DeclareDeclarationSymbol(d, blockScope, containerName, diagnostics);
                    }
                    else
                    {
                        WalkStatementForScopes(nested, blockScope, containerName, blockScopes, diagnostics);
                    }
                }
                break;

            // A declaration statement that is not directly in a block, for example the only body
            // of an if, lands in the current scope.
            case LocalDeclarationStatementSyntax localDecl:
                foreach (var d in localDecl.Declarations)
                    DeclareDeclarationSymbol(d, currentScope, containerName, diagnostics);
                break;

            case IfStatementSyntax ifStmt:
                WalkStatementForScopes(ifStmt.ThenStatement, currentScope, containerName, blockScopes, diagnostics);
                WalkStatementForScopes(ifStmt.ElseStatement, currentScope, containerName, blockScopes, diagnostics);
                break;

            case CaseStatementSyntax caseStmt:
                foreach (var item in caseStmt.CaseItems)
                {
                    WalkStatementForScopes(item.Statement, currentScope, containerName, blockScopes, diagnostics);
                }
                break;

            case ForStatementSyntax forStmt:
                // A scope is added only when the loop header declares variables, and each of them
                // is typed "int". Example: "for (int i = 0; ...) begin int t; end" puts i in the
                // new loop scope, and the begin block scope holding t becomes that loop scope's
                // child.
                var loopVarNames = forStmt.DeclaredLoopVariableNames();
                var forScope = currentScope;
                if (loopVarNames.Count > 0)
                {
                    forScope = new HdlScope(HdlScopeKind.Block, "", currentScope);
                    foreach (var varName in loopVarNames)
                    {
                        forScope.TryDeclare(new HdlSymbol(varName, HdlSymbolKind.Variable,
                            HdlPortDirection.None, "int", "", "", forStmt.Line, forStmt.Column, containerName), out _);
                    }
                }
                WalkStatementForScopes(forStmt.Body, forScope, containerName, blockScopes, diagnostics);
                break;

            case WhileStatementSyntax whileStmt:
                WalkStatementForScopes(whileStmt.Body, currentScope, containerName, blockScopes, diagnostics);
                break;

            case RepeatStatementSyntax repeatStmt:
                WalkStatementForScopes(repeatStmt.Body, currentScope, containerName, blockScopes, diagnostics);
                break;

            case ForeverStatementSyntax foreverStmt:
                WalkStatementForScopes(foreverStmt.Body, currentScope, containerName, blockScopes, diagnostics);
                break;

            case ForeachStatementSyntax foreachStmt:
                var loopScope = currentScope;
                // Iterator names are declared as int variables in a fresh scope, which keeps them
                // out of the enclosing scope.
                if (foreachStmt.IteratorNames.Count > 0)
                {
                    loopScope = new HdlScope(HdlScopeKind.Block, "", currentScope);
                    foreach (var iterName in foreachStmt.IteratorNames)
                    {
                        loopScope.TryDeclare(new HdlSymbol(iterName, HdlSymbolKind.Variable, HdlPortDirection.None, "int", "", containerName, foreachStmt.Line, foreachStmt.Column, "ForeachIterator"), out _);
                    }
                }
                WalkStatementForScopes(foreachStmt.Body, loopScope, containerName, blockScopes, diagnostics);
                break;

            case EventControlStatementSyntax evStmt:
                WalkStatementForScopes(evStmt.Statement, currentScope, containerName, blockScopes, diagnostics);
                break;

            case WaitStatementSyntax waitStmt:
                WalkStatementForScopes(waitStmt.Body, currentScope, containerName, blockScopes, diagnostics);
                break;

            case DoWhileStatementSyntax doWhileStmt:
                WalkStatementForScopes(doWhileStmt.Body, currentScope, containerName, blockScopes, diagnostics);
                break;

            case ForkJoinStatementSyntax forkStmt:
                // A fork/join adds no scope of its own; each branch is walked in the current
                // scope, so a begin/end branch still gets its block scope.
                foreach (var nested in forkStmt.Statements)
                    WalkStatementForScopes(nested, currentScope, containerName, blockScopes, diagnostics);
                break;
        }
    }

    /// <summary>
    /// HdlNonAnsiPortCanonicalizer merges the header names with the body declarations into one
    /// result per name, and each result becomes a port symbol. The role depends on whether a
    /// direction was found. The returned set holds the names that had a TypeDeclaration
    /// contribution, so the caller can skip those body declarations.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> BuildNonAnsiPorts(ModuleDeclarationSyntax module, HdlScope scope, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        var merged = HdlNonAnsiPortCanonicalizer.Canonicalize(module);
        var typedInModule = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        foreach (var (name, result) in merged)
        {
            var sym = new HdlSymbol(name, HdlSymbolKind.Port, result.Direction, result.DataTypeText, result.RangeText, module.Name, result.Line, result.Column, result.Direction == HdlPortDirection.None ? "NonAnsiHeaderOnly" : "NonAnsiBodyDeclaration")
            {
                RangeExpression = result.RangeExpression,
                PackedDimensions = result.PackedDimensions,
                PortObjectKind = result.PortObjectKind,
                HasDeclarationConflict = result.HasConflict,
                ContributingDeclarations = result.ContributingDeclarations,
            };

            // Declared with TryDeclare directly, so merged ports never raise the generic duplicate
            // warning; conflicts come only from the canonicalizer result below.
            scope.TryDeclare(sym, out _);

            if (result.ContributingDeclarations.Any(c => c.Role == "TypeDeclaration"))
            {
                typedInModule.Add(name);
            }

            // HDLS0006 is placed at the redeclaration, with the port's own position attached as
            // the related location.
            if (result.RedeclaredAfterCompleteDeclaration is { } redecl)
            {
                diagnostics.Add(new SymbolDiagnostic(
                    "HDLS0006", SymbolSeverity.Error,
                    $"Port '{name}' is already completely declared with a net or variable type; it cannot be declared again.",
                    module.Name, redecl.Line, redecl.Column, (result.Line, result.Column)));
            }

            // The conflict warning reuses HDLS0001 and attaches the type declaration's position
            // when one contributed; the Role check decides whether a related location is attached.
            if (result.HasConflict && result.ConflictMessage is not null)
            {
                var typeDecl = result.ContributingDeclarations.FirstOrDefault(c => c.Role == "TypeDeclaration");
                diagnostics.Add(new SymbolDiagnostic(
                    "HDLS0001", SymbolSeverity.Warning,
                    result.ConflictMessage, module.Name, result.Line, result.Column,
                    typeDecl.Role != null ? ((int Line, int Column)?)(typeDecl.Line, typeDecl.Column) : null));
            }
        }

        return typedInModule;
    }

    /// <summary>
    /// The first port with a given name wins and later ones are skipped without a diagnostic.
    /// PortObjectKind comes from the head word of the type text. Example: "logic" gives Variable,
    /// "wire signed" gives Net, empty text falls back to Net, and a user type name such as "my_t"
    /// stays Unknown because its text is not empty.
    /// </summary>
    private static void BuildAnsiPorts(ModuleDeclarationSyntax module, HdlScope scope)
    {
        var declared = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var port in module.Ports)
        {
            if (string.IsNullOrEmpty(port.Name) || !declared.Add(port.Name))
                continue;

            var (symbolKind, _) = ClassifyDeclaration(port.TypeText);
            if (symbolKind == HdlSymbolKind.Unknown && string.IsNullOrEmpty(port.TypeText))
                symbolKind = HdlSymbolKind.Net; // default ANSI port kind

            var sym = new HdlSymbol(port.Name, HdlSymbolKind.Port,
                HdlSymbolTableBuilder.MapPortDirection(port.Direction), port.TypeText, port.RangeText,
                module.Name, port.Line, port.Column, "AnsiPort", port.DefaultValueText)
            {
                RangeExpression = port.RangeExpression,
                PackedDimensions = port.PackedDimensions,
                PortObjectKind = symbolKind,
                UnpackedDimensionText = port.UnpackedDimensionText,
                UnpackedDimensionExpression = port.UnpackedDimensionExpression,
                AllUnpackedDimensions = port.AllUnpackedDimensions,
                ValueExpression = port.DefaultValueExpression,
            };
            scope.TryDeclare(sym, out _);
        }
    }

    /// <summary>
    /// Unnamed declarations are skipped. Kind and role come from ClassifyDeclaration, so for
    /// example "localparam int" becomes a LocalParam, and duplicates go through the reporting path.
    /// </summary>
    private static void DeclareDeclarationSymbol(DeclarationSyntax decl, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (string.IsNullOrEmpty(decl.Name))
            return;

        var (symbolKind, role) = ClassifyDeclaration(decl.TypeText);
        var sym = new HdlSymbol(decl.Name, symbolKind, HdlPortDirection.None, decl.TypeText, decl.RangeText, containerName, decl.Line, decl.Column, role, decl.ValueText, decl.IsTypeParameter)
        {
            RangeExpression = decl.RangeExpression,
            ValueExpression = decl.ValueExpression,
            UnpackedDimensionExpression = decl.UnpackedDimensionExpression,
            UnpackedDimensionText = decl.UnpackedDimensionText,
            PackedDimensions = decl.PackedDimensions,
            AllUnpackedDimensions = decl.AllUnpackedDimensions,
        };
        TryDeclareSymbol(scope, sym, diagnostics);
    }

    /// <summary>
    /// The typedef symbol stores the underlying type text as its type, so a lookup can see what the
    /// alias stands for.
    /// </summary>
    private static HdlSymbol MakeTypedefSymbol(TypedefDeclarationSyntax td, string containerName) =>
        new(td.Name, HdlSymbolKind.Typedef, HdlPortDirection.None, td.UnderlyingTypeText, td.RangeText, containerName, td.Line, td.Column, "TypedefDeclaration")
        {
            RangeExpression = td.RangeExpression,
            PackedDimensions = td.PackedDimensions,
        };

    /// <summary>
    /// A named typedef enum becomes an Enum symbol, while a named variable of an anonymous enum
    /// type becomes a Variable. Each literal is declared in the same scope as the enum, with the
    /// enum's declared name, which may be empty, as its type text.
    /// </summary>
    private static void DeclareEnum(EnumDeclarationSyntax ed, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (!string.IsNullOrEmpty(ed.DeclaredName))
        {
            var kind = ed.IsTypedef ? HdlSymbolKind.Enum : HdlSymbolKind.Variable;
            var enumSym = new HdlSymbol(ed.DeclaredName, kind, HdlPortDirection.None, ed.BaseTypeText, "", containerName, ed.Line, ed.Column, ed.IsTypedef ? "EnumTypedefDeclaration" : "EnumVariableDeclaration")
            {
                RangeExpression = ed.RangeExpression,
            };
            TryDeclareSymbol(scope, enumSym, diagnostics);
        }

        // prev is the last literal with an explicit value and offset is the number of steps since
        // it. Example: {A, B=5, C, D} gives A base null offset 0, B explicit, C base B offset 1,
        // and D base B offset 2. Unnamed literals do not advance the offset.
        HdlSymbol? prev = null;
        int offset = 0;
        foreach (var lit in ed.Literals)
        {
            if (!string.IsNullOrEmpty(lit.Name))
            {
                var litSym = new HdlSymbol(lit.Name, HdlSymbolKind.EnumLiteral, HdlPortDirection.None, ed.DeclaredName, "", containerName, lit.Line, lit.Column, "EnumLiteral", lit.ValueText)
                {
                    ValueExpression = lit.ValueExpression,
                    EnumBaseLiteral = lit.ValueExpression is null ? prev : null,
                    EnumImplicitOffset = lit.ValueExpression is null ? offset : 0,
                };
                TryDeclareSymbol(scope, litSym, diagnostics);

                if (lit.ValueExpression != null)
                {
                    prev = litSym;
                    offset = 1;
                }
                else
                {
                    offset++;
                }
            }
        }
    }

    private static void DeclareStruct(StructDeclarationSyntax sd, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // An unnamed struct declares nothing, and its fields are not declared anywhere either.
        if (string.IsNullOrEmpty(sd.DeclaredName)) return;
        var kind = sd.IsTypedef ? HdlSymbolKind.Struct : HdlSymbolKind.Variable;
        var sym = new HdlSymbol(sd.DeclaredName, kind, HdlPortDirection.None,
            sd.IsPacked ? "struct packed" : "struct", "",
            containerName, sd.Line, sd.Column, sd.IsTypedef ? "StructTypedefDeclaration" : "StructVariableDeclaration")
        {
            StructFields = sd.Fields.Where(f => !string.IsNullOrEmpty(f.Name)).Select(f => new HdlStructFieldInfo(f.Name, f.RangeExpression, f.Line, f.Column, f.PackedDimensions, f.UnpackedDimensionText.Length > 0, f.UnpackedDimensionText, f.TypeText)).ToList(),
        };
        TryDeclareSymbol(scope, sym, diagnostics);
    }

    /// <summary>
    /// Declares the class name in the containing scope and creates a Class scope below it, linked
    /// to the symbol through ClassScope. The binding is recorded even when the name is a duplicate.
    /// Members and nested classes get the outer containerName, not the class name.
    /// </summary>
    private static void DeclareClass(ClassDeclarationSyntax cd, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics, System.Collections.Generic.List<HdlClassScopeBinding>? classBindings = null)
    {
        if (string.IsNullOrEmpty(cd.Name)) return;
        var sym = new HdlSymbol(cd.Name, HdlSymbolKind.Class, HdlPortDirection.None,
            cd.IsVirtual ? "class virtual" : "class", "",
            containerName, cd.Line, cd.Column, "ClassDeclaration");
        TryDeclareSymbol(scope, sym, diagnostics);

        var classScope = new HdlScope(HdlScopeKind.Class, cd.Name, scope) { IsInterfaceClass = cd.IsInterfaceClass };
        sym.ClassScope = classScope;
        classBindings?.Add(new HdlClassScopeBinding(cd, classScope, sym, containerName));
        DeclareClassMembers(cd, classScope, containerName, diagnostics, classBindings);
    }

    private static void DeclareClassMembers(ClassDeclarationSyntax cd, HdlScope classScope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics, System.Collections.Generic.List<HdlClassScopeBinding>? classBindings)
    {
        // Declaration order inside the class decides which one is reported on a name clash:
        // parameters, then properties, methods, extern prototypes, constraints, covergroups and
        // nested classes.
        foreach (var param in cd.Parameters)
        {
            if (string.IsNullOrEmpty(param.Name)) continue;
            var paramSym = new HdlSymbol(param.Name, HdlSymbolKind.ClassParameter,
                HdlPortDirection.None,
                param.IsTypeParameter ? "type" : "parameter", "", containerName,
                param.Line, param.Column, "ClassParameter",
                param.DefaultText, param.IsTypeParameter)
            { ValueExpression = param.DefaultExpression };
            TryDeclareSymbol(classScope, paramSym, diagnostics);
        }

        foreach (var prop in cd.Properties)
        {
            if (string.IsNullOrEmpty(prop.Name)) continue;
            // Property qualifiers are not stored separately, so every space-separated word of the
            // type text is given to the qualifier parser, type words included.
            var (quals, vis, dup) = HdlClassMemberQualifierRules.Parse(SplitTypeModifiers(prop.TypeText));
            var propSym = new HdlSymbol(prop.Name, HdlSymbolKind.ClassProperty,
                HdlPortDirection.None, prop.TypeText, prop.RangeText,
                containerName, prop.Line, prop.Column, "ClassProperty")
            {
                Qualifiers = quals,
                Visibility = vis,
                RangeExpression = prop.RangeExpression,
                ValueExpression = prop.ValueExpression,
                UnpackedDimensionExpression = prop.UnpackedDimensionExpression,
                UnpackedDimensionText = prop.UnpackedDimensionText,
                PackedDimensions = prop.PackedDimensions,
                AllUnpackedDimensions = prop.AllUnpackedDimensions,
            };
            TryDeclareSymbol(classScope, propSym, diagnostics);

            // Properties are validated as non-methods, so method-only qualifier rules apply only
            // to methods and prototypes.
            ReportQualifierViolations(propSym, quals, dup, false, false, containerName, diagnostics);
        }

        foreach (var method in cd.Methods)
        {
            if (string.IsNullOrEmpty(method.Name)) continue;
            // Methods and extern prototypes take their qualifiers from their own modifier lists,
            // and the two are told apart only by the definition or prototype flag and role.
            var (quals, vis, dup) = HdlClassMemberQualifierRules.Parse(method.Modifiers);
            var methSym = new HdlSymbol(method.Name, HdlSymbolKind.ClassMethod,
                HdlPortDirection.None, method.IsFunction ? "function" : "task", "",
                containerName, method.Line, method.Column, "ClassMethod")
            {
                Qualifiers = quals,
                Visibility = vis,
                IsMethodDefinition = true,
            };
            TryDeclareSymbol(classScope, methSym, diagnostics);

            ReportQualifierViolations(methSym, quals, dup, true, method.IsConstructor, containerName, diagnostics);
        }

        foreach (var proto in cd.ExternPrototypes)
        {
            if (string.IsNullOrEmpty(proto.Name)) continue;
            var (quals, vis, dup) = HdlClassMemberQualifierRules.Parse(proto.Modifiers);
            var protoSym = new HdlSymbol(proto.Name, HdlSymbolKind.ClassMethod,
                HdlPortDirection.None, proto.IsFunction ? "function" : "task", "",
                containerName, proto.Line, proto.Column, "ClassMethodPrototype")
            {
                Qualifiers = quals,
                Visibility = vis,
                IsMethodPrototype = true,
            };
            TryDeclareSymbol(classScope, protoSym, diagnostics);

            ReportQualifierViolations(protoSym, quals, dup, true, proto.IsConstructor, containerName, diagnostics);
        }

        foreach (var con in cd.Constraints)
        {
            if (!string.IsNullOrEmpty(con.Name))
            {
                TryDeclareSymbol(classScope, new HdlSymbol(con.Name, HdlSymbolKind.Constraint, HdlPortDirection.None,
                    "constraint", "", containerName, con.Line, con.Column, "ClassConstraint"), diagnostics);
            }
        }

        foreach (var cov in cd.Covergroups)
        {
            if (!string.IsNullOrEmpty(cov.Name))
            {
                TryDeclareSymbol(classScope, new HdlSymbol(cov.Name, HdlSymbolKind.Covergroup, HdlPortDirection.None,
                    "covergroup", "", containerName, cov.Line, cov.Column, "ClassCovergroup"), diagnostics);
            }
        }

        foreach (var nested in cd.NestedClasses)
            DeclareClass(nested, classScope, containerName, diagnostics, classBindings);
    }

    /// <summary>
    /// A repeated qualifier adds one HDLS0003 error. Each violation returned by Validate adds its
    /// own error, using the violation's id and prefixing the member name to its message.
    /// </summary>
    private static void ReportQualifierViolations(HdlSymbol sym, HdlClassMemberQualifiers quals, bool duplicate, bool isMethod, bool isConstructor, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (duplicate)
        {
            diagnostics.Add(new SymbolDiagnostic("HDLS0003", SymbolSeverity.Error,
                $"Class member '{sym.Name}' repeats a qualifier.",
                containerName, sym.Line, sym.Column));
        }

        foreach (var v in HdlClassMemberQualifierRules.Validate(quals, isMethod, isConstructor))
        {
            diagnostics.Add(new SymbolDiagnostic(v.InternalDiagnosticId, SymbolSeverity.Error,
                $"Class member '{sym.Name}': {v.Message}", containerName, sym.Line, sym.Column));
        }
    }

    /// <summary>
    /// Splits only on single spaces and drops empty pieces. Example: "rand  bit" gives "rand" and
    /// "bit".
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SplitTypeModifiers(string typeText) =>
        typeText.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

    // ── Checker / program / imports ──────────────────────────────────────

    private static void DeclareChecker(CheckerDeclarationSyntax chk, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // Declares only the checker's name in the given scope; its body is handled by
        // BuildCheckerScope.
        if (string.IsNullOrEmpty(chk.Name))
            return;
        TryDeclareSymbol(scope, new HdlSymbol(chk.Name, HdlSymbolKind.Checker, HdlPortDirection.None,
            "checker", "", containerName, chk.Line, chk.Column, "CheckerDeclaration"), diagnostics);
    }

    private static void DeclareProgram(ProgramDeclarationSyntax prog, HdlScope scope, string containerName, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        // A program only gets a name symbol; no scope is built for its body.
        if (string.IsNullOrEmpty(prog.Name))
            return;
        TryDeclareSymbol(scope, new HdlSymbol(prog.Name, HdlSymbolKind.Program, HdlPortDirection.None,
            "program", "", containerName, prog.Line, prog.Column, "ProgramDeclaration"), diagnostics);
    }

    /// <summary>
    /// Builds a checker scope under the file scope. Ports are declared first with TryDeclare, so a
    /// repeated port is silently dropped and ports claim their names before body declarations.
    /// Imports are wired last.
    /// </summary>
    private static HdlScope BuildCheckerScope(CheckerDeclarationSyntax chk,
        HdlScope fileScope,
        System.Collections.Generic.Dictionary<string, HdlScope> packageScopes,
        System.Collections.Generic.IReadOnlyDictionary<string, HdlScope>? externalPackageScopes,
        System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        var scope = new HdlScope(HdlScopeKind.Checker, chk.Name, fileScope);

        var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var port in chk.Ports)
        {
            if (string.IsNullOrEmpty(port.Name) || !seen.Add(port.Name))
                continue;
            var sym = new HdlSymbol(port.Name, HdlSymbolKind.Port,
                MapPortDirection(port.Direction), port.TypeText, port.RangeText,
                chk.Name, port.Line, port.Column, "AnsiPort")
            {
                RangeExpression = port.RangeExpression,
                PackedDimensions = port.PackedDimensions,
                UnpackedDimensionText = port.UnpackedDimensionText,
                UnpackedDimensionExpression = port.UnpackedDimensionExpression,
                AllUnpackedDimensions = port.AllUnpackedDimensions,
            };
            scope.TryDeclare(sym, out _);
        }

        foreach (var decl in chk.Declarations)
            DeclareDeclarationSymbol(decl, scope, chk.Name, diagnostics);

        foreach (var td in chk.Typedefs)
            TryDeclareSymbol(scope, MakeTypedefSymbol(td, chk.Name), diagnostics);

        foreach (var en in chk.Enums)
            DeclareEnum(en, scope, chk.Name, diagnostics);

        foreach (var st in chk.Structs)
            DeclareStruct(st, scope, chk.Name, diagnostics);

        foreach (var prop in chk.Properties)
        {
            if (!string.IsNullOrEmpty(prop.Name))
                TryDeclareSymbol(scope, new HdlSymbol(prop.Name, HdlSymbolKind.Property, HdlPortDirection.None, "", "", chk.Name, prop.Line, prop.Column, "PropertyDeclaration"), diagnostics);
        }

        foreach (var seq in chk.Sequences)
        {
            if (!string.IsNullOrEmpty(seq.Name))
                TryDeclareSymbol(scope, new HdlSymbol(seq.Name, HdlSymbolKind.Sequence, HdlPortDirection.None, "", "", chk.Name, seq.Line, seq.Column, "SequenceDeclaration"), diagnostics);
        }

        WireImports(chk.Imports, scope, packageScopes, fileScope, externalPackageScopes);

        return scope;
    }

    /// <summary>
    /// For each imported item, a package declared in this file is used first, then an external one,
    /// and an unknown package is skipped without a diagnostic. An external package found here is
    /// added to packageScopes and the file scope's children, so later imports and the fold-in loop
    /// in Build see it as already registered. Example: "import p::*; import q::x;" adds p to
    /// ImportedPackageScopes and maps x to q in NamedImports.
    /// </summary>
    private static void WireImports(
        System.Collections.Generic.IEnumerable<ImportDeclarationSyntax> imports,
        HdlScope scope,
        System.Collections.Generic.Dictionary<string, HdlScope> packageScopes,
        HdlScope fileScope,
        System.Collections.Generic.IReadOnlyDictionary<string, HdlScope>? externalPackageScopes)
    {
        foreach (var import in imports)
        {
            foreach (var (pkgName, member, _, _) in import.Imports)
            {
                if (!packageScopes.TryGetValue(pkgName, out var pkgScope))
                {
                    // Not seen in the current file — try external packages
                    if (externalPackageScopes == null || !externalPackageScopes.TryGetValue(pkgName, out var extPkg))
                        continue;
                    pkgScope = extPkg;
                    // Register locally so later references in this file resolve
                    packageScopes[pkgName] = extPkg;
                    fileScope.Children.Add(extPkg);
                }

                if (member == "*")
                {
                    // The wildcard list keeps each package only once, however many times it is
                    // imported.
                    if (!scope.ImportedPackageScopes.Contains(pkgScope))
                        scope.ImportedPackageScopes.Add(pkgScope);
                }
                else if (!string.IsNullOrEmpty(member))
                {
                    scope.NamedImports[member] = pkgScope;
                }
            }
        }
    }

    /// <summary>
    /// When the scope refuses the symbol, an HDLS0001 warning is placed at the new symbol, with the
    /// earlier symbol's position attached when TryDeclare returns one. The symbol's ModuleName is
    /// used as the container in the diagnostic.
    /// </summary>
    private static void TryDeclareSymbol(HdlScope scope, HdlSymbol symbol, System.Collections.Generic.List<SymbolDiagnostic> diagnostics)
    {
        if (!scope.TryDeclare(symbol, out var existing))
        {
            diagnostics.Add(new SymbolDiagnostic(
                "HDLS0001",
                SymbolSeverity.Warning,
                $"Symbol '{symbol.Name}' is declared more than once in this scope.",
                symbol.ModuleName, symbol.Line, symbol.Column,
                existing is null ? null : (existing.Line, existing.Column)));
        }
    }

    /// <summary>
    /// Every direction other than input, output and inout maps to None.
    /// </summary>
    internal static HdlPortDirection MapPortDirection(PortDirection dir) => dir switch
    {
        PortDirection.Input => HdlPortDirection.Input,
        PortDirection.Output => HdlPortDirection.Output,
        PortDirection.Inout => HdlPortDirection.Inout,
        _ => HdlPortDirection.None
    };

    /// <summary>
    /// Only the first space-delimited word of the type text decides the result. Example: "parameter
    /// int" gives Parameter, "logic signed" gives Variable, "tri1" gives Net, and "my_t" or an
    /// empty string gives Unknown. The role is "BodyDeclaration" for everything except parameter
    /// and localparam.
    /// </summary>
    internal static (HdlSymbolKind Kind, string Role) ClassifyDeclaration(string typeText)
    {
        var head = typeText.Contains(' ') ? typeText[..typeText.IndexOf(' ')] : typeText;
        return head switch
        {
            "parameter" => (HdlSymbolKind.Parameter, "ParameterDeclaration"),
            "localparam" => (HdlSymbolKind.LocalParam, "LocalParamDeclaration"),
            "genvar" => (HdlSymbolKind.Genvar, "BodyDeclaration"),
            "integer" => (HdlSymbolKind.Integer, "BodyDeclaration"),
            "event" => (HdlSymbolKind.Event, "BodyDeclaration"),
            "wire" or "tri" or "wand" or "wor" or "tri0" or "tri1" or
            "supply0" or "supply1" or "triand" or "trior" or "trireg" or "uwire"
                => (HdlSymbolKind.Net, "BodyDeclaration"),
            _ when head is "bit" or "logic" or "reg" or "var" or
                          "int" or "shortint" or "longint" or "byte" or
                          "real" or "realtime" or "time"
                => (HdlSymbolKind.Variable, "BodyDeclaration"),
            _ => (HdlSymbolKind.Unknown, "BodyDeclaration")
        };
    }
}
