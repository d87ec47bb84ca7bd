using System.Linq;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.Analysis
{
    /// <summary>
    /// Class-level legality checks: extern and pure virtual methods, overrides, this and super, and
    /// base specialization. Results are appended to the diagnostics list passed in.
    /// </summary>
    internal static class HdlClassSemanticAnalyzer
    {
        /// <summary>
        /// The order of passes matters. Every declaration is mapped before any class is checked,
        /// because override and specialization checks look up a base's syntax that may come later
        /// in the file. Out-of-block definitions are recorded before CheckClass so the
        /// extern-prototype check can see them.
        /// </summary>
        public static void Analyze(
            ParseResult parseResult,
            SymbolTableResult symbols,
            HdlCascadeSuppressionContext cascade,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            // Map each user-declared class scope back to its AST so the
            // inheritance/extern/out-of-block/this-super rules below can relate a scope to its
            // syntax without re-binding.
            var classDeclarationsByScope = new System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax>();
            // One registry serves every CheckClass call in this run, across all containers.
            var classRegistry = new HdlClassTypeRegistry();
            foreach (var cd in parseResult.FileScopeClasses)
                MapDeclarations(cd, symbols.FileScope, classDeclarationsByScope);
            foreach (var pkg in parseResult.Packages)
            {
                // A package the symbol table holds no scope for is skipped, so none of its classes
                // are mapped or checked.
                if (!symbols.PackageScopes.TryGetValue(pkg.Name, out var packageScope)) continue;
                foreach (var cd in pkg.Classes)
                    MapDeclarations(cd, packageScope, classDeclarationsByScope);
            }
            foreach (var module in parseResult.Modules)
            {
                if (!symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope)) continue;
                foreach (var cd in module.Classes)
                    MapDeclarations(cd, moduleScope, classDeclarationsByScope);
            }

            // Out-of-block definitions are registered before per-class analysis so the
            // extern-prototype check can see them.
            CheckOutOfBlockDefinitions(parseResult.FileScopeOutOfBlockMethods, symbols.FileScope, "", cascade, diags);
            foreach (var pkg in parseResult.Packages)
            {
                if (!symbols.PackageScopes.TryGetValue(pkg.Name, out var packageScope)) continue;
                CheckOutOfBlockDefinitions(pkg.OutOfBlockMethods, packageScope, pkg.Name, cascade, diags);
            }

            // File-scope classes get an empty container name in their diagnostics.
            foreach (var cd in parseResult.FileScopeClasses)
                CheckClass(cd, symbols.FileScope, "", classDeclarationsByScope, classRegistry, cascade, diags);
            foreach (var pkg in parseResult.Packages)
            {
                if (!symbols.PackageScopes.TryGetValue(pkg.Name, out var packageScope)) continue;
                foreach (var cd in pkg.Classes)
                    CheckClass(cd, packageScope, pkg.Name, classDeclarationsByScope, classRegistry, cascade, diags);
            }
            foreach (var module in parseResult.Modules)
            {
                if (!symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope)) continue;
                foreach (var cd in module.Classes)
                    CheckClass(cd, moduleScope, module.Name, classDeclarationsByScope, classRegistry, cascade, diags);
            }
        }

        /// <summary>
        /// Keys are scope objects, not names, so two same-named classes in different containers get
        /// separate entries. A class whose name has no ClassScope is skipped together with its
        /// whole nested subtree.
        /// </summary>
        private static void MapDeclarations(
            ClassDeclarationSyntax cd,
            HdlScope declaringScope,
            System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> map)
        {
            var classScope = declaringScope.FindLocal(cd.Name)?.ClassScope;
            if (classScope == null) return;
            // The indexer, unlike Add, replaces an existing entry for the same scope instead of
            // throwing.
            map[classScope] = cd;
            foreach (var nested in cd.NestedClasses)
                MapDeclarations(nested, classScope, map);
        }

        /// <summary>
        /// Per-class checks, recursing into nested classes with this class's scope as their
        /// declaring scope.
        /// </summary>
        private static void CheckClass(
            ClassDeclarationSyntax cd,
            HdlScope declaringScope,
            string containerName,
            System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> declarationsByScope,
            HdlClassTypeRegistry registry,
            HdlCascadeSuppressionContext cascade,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            var classScope = declaringScope.FindLocal(cd.Name)?.ClassScope;
            if (classScope == null) return;
            // True when the class names a base but the symbol table bound none. The checks that
            // walk the base chain are then skipped; the syntax-level checks below still run.
            bool unresolvedBackingBase = !string.IsNullOrEmpty(cd.BaseClassName) && classScope.BaseScope == null;

            // These three need only the class's own syntax and scope, so they run even when the
            // base is unresolved.
            CheckExternPrototypes(cd, classScope, containerName, diags);
            CheckPureVirtual(cd, containerName, diags);
            CheckThisAndSuperContext(cd, classScope, containerName, diags);

            if (!unresolvedBackingBase)
            {
                CheckOverrides(cd, classScope, containerName, declarationsByScope, diags);
                CheckPureVirtualImplemented(cd, classScope, containerName, diags);
                CheckBaseSpecialization(cd, classScope, declaringScope, containerName, declarationsByScope, registry, diags);
            }

            // Nested classes inherit the outer container name and are checked even when the outer
            // base is unresolved.
            foreach (var nested in cd.NestedClasses)
                CheckClass(nested, classScope, containerName, declarationsByScope, registry, cascade, diags);
        }

        /// <summary>
        /// Specializes the base class with the derived class's base arguments through the
        /// <see cref="HdlClassTypeRegistry"/> and reports every error it returns, pointing at
        /// the base class declaration.
        /// </summary>
        private static void CheckBaseSpecialization(
            ClassDeclarationSyntax cd,
            HdlScope classScope,
            HdlScope declaringScope,
            string containerName,
            System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> declarationsByScope,
            HdlClassTypeRegistry registry,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            // Nothing to specialize without a base, or when the base is not a user class mapped to
            // syntax.
            var baseScope = classScope.BaseScope;
            if (baseScope == null) return;
            if (!declarationsByScope.TryGetValue(baseScope, out var baseAst)) return;
            // Example: 'class B extends A' where A has no parameters and B passes no '#(...)'
            // arguments returns here.
            if (baseAst.Parameters.Count == 0 && cd.BaseArguments.Count == 0) return;
            var baseSym = FindSymbolForScope(baseScope);

            // Null when the base scope's parent has no Class symbol under the base's name.
            if (baseSym == null) return;
            // Errors keep the positions the registry reports; the base class symbol is attached as
            // the related declaration.
            var outcome = registry.Specialize(
                baseSym, baseAst, cd.BaseArguments, declaringScope, cd.Line, cd.Column);
            foreach (var err in outcome.Errors)
                diags.Add(ClassDiag(err.InternalDiagnosticId, SemanticSeverity.Error, err.Message,
                    containerName, err.Line, err.Column, (baseSym.Line, baseSym.Column)));
        }

        /// <summary>
        /// A class scope's own symbol lives in its parent under the scope's name. A root scope, or
        /// a non-class symbol of that name, yields null.
        /// </summary>
        private static HdlSymbol? FindSymbolForScope(HdlScope classScope)
        {
            var sym = classScope.Parent?.FindLocal(classScope.Name);
            return sym?.Kind == HdlSymbolKind.Class ? sym : null;
        }

        /// <summary>
        /// A pure virtual method may only be declared in a <c>virtual class</c> or an
        /// <c>interface class</c>.
        /// </summary>
        private static void CheckPureVirtual(
            ClassDeclarationSyntax cd,
            string containerName,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            // Only a class that is neither virtual nor an interface class can misuse 'pure'.
            if (cd.IsVirtual || cd.IsInterfaceClass) return;
            // Only prototypes are scanned for the pure flag; inline method definitions are not.
            foreach (var method in cd.ExternPrototypes)
            {
                if (!method.IsPureVirtual) continue;
                diags.Add(ClassDiag(
                    "HDLW0066",
                    SemanticSeverity.Error,
                    $"Pure virtual method '{method.Name}' can only be declared in a virtual class or an interface class; " +
                    $"'{cd.Name}' is neither.",
                    containerName, method.Line, method.Column));
            }
        }

        /// <summary>
        /// A non-virtual class must provide an implementation for every pure virtual method it
        /// inherits, either itself or through a base class that overrides it. This walks every
        /// ancestor's own members and resolves the name from the most-derived scope first, so
        /// an override in this class - or in a closer base - hides a pure method declared
        /// further up the chain.
        /// </summary>
        private static void CheckPureVirtualImplemented(
            ClassDeclarationSyntax cd,
            HdlScope classScope,
            string containerName,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            // A virtual or interface class may leave inherited pure methods unimplemented.
            if (cd.IsVirtual || cd.IsInterfaceClass) return;
            foreach (var ancestorScope in classScope.BaseChain())
            {
                foreach (var sym in ancestorScope.Symbols)
                {
                    // Only methods can be pure; properties and other members are ignored.
                    if (sym.Kind != HdlSymbolKind.ClassMethod) continue;
                    if (!sym.Qualifiers.HasFlag(HdlClassMemberQualifiers.Pure)) continue;

                    // Resolve the most-derived definition of this method name along this
                    // class's chain. Only a real method definition in a scope other than the
                    // one declaring the pure method counts as an implementation.
                    var resolved = classScope.ResolveClassMember(sym.Name, out var resolvedScope);
                    // Example: A declares pure f, B extends A and defines f, C extends B.
                    // Resolving f from C finds B's definition, and B differs from A, so C is
                    // satisfied. A pure f redeclared in several ancestors is checked once per
                    // declaring ancestor.
                    if (resolved != null && resolved.IsMethodDefinition && resolvedScope != ancestorScope)
                        continue; // overridden with a real implementation

                    // Reported at the class, not at the inherited method, since the missing body
                    // belongs to this class.
                    diags.Add(ClassDiag(
                        "HDLW0065",
                        SemanticSeverity.Error,
                        $"Class '{cd.Name}' does not implement inherited pure virtual method '{sym.Name}' " +
                        $"declared in '{ancestorScope.Name}'.",
                        containerName, cd.Line, cd.Column));
                }
            }
        }

        /// <summary>
        /// Compares a derived method against the inherited method it overrides: kind
        /// (function vs task), parameter count, and visibility.
        /// </summary>
        private static void CheckOverrides(
            ClassDeclarationSyntax cd,
            HdlScope classScope,
            string containerName,
            System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> declarationsByScope,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            foreach (var method in cd.Methods)
            {
                // Constructors are never compared with a base constructor; nameless methods cannot
                // be resolved.
                if (string.IsNullOrEmpty(method.Name) || method.IsConstructor) continue;
                var inherited = classScope.ResolveInheritedMember(method.Name, out var baseScope);
                // Only an inherited method is compared; a method that shadows an inherited
                // property is not.
                if (inherited == null || inherited.Kind != HdlSymbolKind.ClassMethod || baseScope == null) continue;

                var signatureError = CompareSignatures(method, inherited, declarationsByScope);
                if (signatureError == null) continue; // signatures match

                // Example: three mismatches produce the first message plus " (2 further
                // difference(s))".
                var tail = signatureError.Value.MoreDifferences > 0 ? $" ({signatureError.Value.MoreDifferences} further difference(s))" : "";
                diags.Add(ClassDiag("HDLW0061", SemanticSeverity.Error,
                    $"Method '{method.Name}' does not match the signature of the method it overrides in " +
                    $"'{baseScope.Name}': {signatureError.Value.First}{tail}.",
                    containerName, method.Line, method.Column,
                    (inherited.Line, inherited.Column)));
            }
        }

        /// <summary>
        /// Returns the first signature mismatch found, plus how many further mismatches
        /// remain, or <c>null</c> when the two match.
        /// </summary>
        private static (string First, int MoreDifferences)? CompareSignatures(
            ClassMethodSyntax derived,
            HdlSymbol baseSym,
            System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> declarationsByScope)
        {
            // Mismatches are collected in a fixed order: kind, then argument count, then
            // visibility. That order decides which one is reported first.
            var problems = new System.Collections.Generic.List<string>();
            // The base's kind comes from DataTypeText; any value other than exactly "function"
            // counts as a task.
            bool baseIsFunction = baseSym.DataTypeText == "function";
            if (derived.IsFunction != baseIsFunction)
                problems.Add(baseIsFunction
                    ? "the base declares a function but this declares a task"
                    : "the base declares a task but this declares a function");

            int derivedParamCount = derived.Parameters.Count;
            int baseParamCount = BaseParameterCount(baseSym, declarationsByScope);
            // A negative count means the base method's syntax is unavailable, so the
            // argument-count comparison is skipped.
            if (baseParamCount >= 0 && derivedParamCount != baseParamCount)
                problems.Add($"the base takes {baseParamCount} argument(s) but this takes {derivedParamCount}");

            // Only the visibility part of the parsed modifiers takes part in the comparison.
            var (_, derivedVisibility, _) = HdlClassMemberQualifierRules.Parse(derived.Modifiers);
            if (derivedVisibility != baseSym.Visibility)
                problems.Add($"the base declares it '{Describe(baseSym.Visibility)}' but this declares it '{Describe(derivedVisibility)}'");

            if (problems.Count == 0) return null;
            return (problems[0], problems.Count - 1);
        }

        /// <summary>
        /// Any visibility other than Protected or Local is printed as "public".
        /// </summary>
        private static string Describe(HdlMemberVisibility v) => v switch
        {
            HdlMemberVisibility.Protected => "protected",
            HdlMemberVisibility.Local => "local",
            _ => "public"
        };

        /// <summary>
        /// Returns -1 when no count can be found. An inline method of that name takes precedence
        /// over an extern prototype, and the first match by name wins.
        /// </summary>
        private static int BaseParameterCount(HdlSymbol baseSym, System.Collections.Generic.Dictionary<HdlScope, ClassDeclarationSyntax> declarationsByScope)
        {
            // Without a declaring scope or a mapped AST there is nothing to compare against.
            if (baseSym.DeclaringScope == null) return -1;
            if (!declarationsByScope.TryGetValue(baseSym.DeclaringScope, out var baseAst)) return -1;
            var method = baseAst.Methods.FirstOrDefault(m => m.Name == baseSym.Name);
            if (method != null) return method.Parameters.Count;
            var proto = baseAst.ExternPrototypes.FirstOrDefault(p => p.Name == baseSym.Name);
            return proto?.Parameters.Count ?? -1;
        }

        /// <summary>
        /// Every <c>extern</c> method prototype must have a body: either a method of the same
        /// name declared inline in the class or an out-of-block definition recorded by
        /// <see cref="CheckOutOfBlockDefinitions"/> in
        /// <see cref="HdlScope.OutOfBlockDefinitionNames"/> on the class's own scope.
        /// </summary>
        private static void CheckExternPrototypes(
            ClassDeclarationSyntax cd,
            HdlScope classScope,
            string containerName,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            foreach (var proto in cd.ExternPrototypes)
            {
                // A prototype without a name cannot be matched to any definition.
                if (string.IsNullOrEmpty(proto.Name)) continue;
                // A pure virtual method has no body by definition; it is covered by
                // CheckPureVirtual and CheckPureVirtualImplemented instead.
                if (!proto.IsExtern || proto.IsPureVirtual) continue;
                // Matching is by name only; signatures are compared elsewhere.
                bool definedInline = cd.Methods.Any(m => m.Name == proto.Name);
                // This set is filled by CheckOutOfBlockDefinitions, which Analyze runs before any
                // CheckClass call.
                bool definedOutOfBlock = classScope.OutOfBlockDefinitionNames.Contains(proto.Name);
                if (definedInline || definedOutOfBlock) continue;
                diags.Add(ClassDiag(
                    "HDLW0062",
                    SemanticSeverity.Error,
                    $"Extern method '{proto.Name}' declared in class '{cd.Name}' has no out-of-block definition.",
                    containerName, proto.Line, proto.Column));
            }
        }

        /// <summary>
        /// Resolves each out-of-block method definition's class from the definition site's
        /// scope, checks that the class declares the method, and records the definition in
        /// <see cref="HdlScope.OutOfBlockDefinitionNames"/> on that class's own scope.
        /// </summary>
        private static void CheckOutOfBlockDefinitions(
            System.Collections.Generic.IReadOnlyList<OutOfBlockMethodDefinitionSyntax> definitions,
            HdlScope scope,
            string containerName,
            HdlCascadeSuppressionContext cascade,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            foreach (var def in definitions)
            {
                if (string.IsNullOrEmpty(def.ClassName) || string.IsNullOrEmpty(def.MethodName)) continue;
                // The class is looked up from the scope of the definition site, not from any class
                // scope.
                var classSym = scope.Resolve(def.ClassName);
                if (classSym == null || classSym.Kind != HdlSymbolKind.Class || classSym.ClassScope == null)
                {
                    // The key combines the container and the class name, so several definitions
                    // naming the same unknown class in one container share a single key.
                    if (cascade.TryEmitRoot("outofblock-class:" + containerName + ":" + def.ClassName))
                        diags.Add(ClassDiag(
                            "HDLW0064",
                            SemanticSeverity.Error,
                            $"Out-of-block definition names unknown class '{def.ClassName}'.",
                            containerName, def.Line, def.Column));
                    continue;
                }

                // Look the method up in the class's own scope only, so a method declared in a
                // nested class is not taken as a member of the enclosing class.
                var methodSym = classSym.ClassScope.FindLocal(def.MethodName);
                // This error bypasses the cascade context, so each definition naming a missing
                // method is reported.
                if (methodSym == null || methodSym.Kind != HdlSymbolKind.ClassMethod)
                {
                    diags.Add(ClassDiag(
                        "HDLW0063",
                        SemanticSeverity.Error,
                        $"Class '{def.ClassName}' declares no method '{def.MethodName}' for this out-of-block definition.",
                        containerName, def.Line, def.Column));
                    continue;
                }
                // Only record the definition when the class and the definition site share the
                // same root scope.
                if (HdlScope.ShareRoot(classSym.ClassScope, scope))
                    classSym.ClassScope.OutOfBlockDefinitionNames.Add(def.MethodName);
            }
        }

        /// <summary>
        /// 'this' is valid only inside a non-static method - a static method has no instance.
        /// 'super' additionally requires a base class to exist at all. Both are reported as
        /// errors.
        /// </summary>
        private static void CheckThisAndSuperContext(
            ClassDeclarationSyntax cd,
            HdlScope classScope,
            string containerName,
            System.Collections.Generic.List<HdlSemanticDiagnostic> diags)
        {
            // A named but unresolved base still counts as a base, so 'super' in such a class is
            // not reported here.
            bool hasBaseClass = classScope.BaseScope != null || !string.IsNullOrEmpty(cd.BaseClassName);
            foreach (var method in cd.Methods)
            {
                // Only the qualifier flags matter here; visibility is discarded.
                var (methodQualifiers, _, _) = HdlClassMemberQualifierRules.Parse(method.Modifiers);
                bool isStatic = methodQualifiers.HasFlag(HdlClassMemberQualifiers.Static);

                // Each occurrence found is reported separately, in walk order.
                foreach (var stmt in method.Body)
                foreach (var (line, column, isSuper) in FindThisOrSuper(stmt))
                {
                    // Only 'this' is tied to static; 'super' is judged only by whether a base
                    // exists.
                    if (!isSuper && isStatic)
                        diags.Add(ClassDiag("HDLW0067", SemanticSeverity.Error,
                            $"'this' is not valid inside static method '{method.Name}' - a static method has no instance.",
                            containerName, line, column));
                    if (isSuper && !hasBaseClass)
                        diags.Add(ClassDiag("HDLW0068", SemanticSeverity.Error,
                            $"'super' is not valid in class '{cd.Name}' - it has no base class.",
                            containerName, line, column));
                }
            }
        }

        /// <summary>
        /// Collected eagerly into a list; a null statement yields an empty sequence.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(int Line, int Column, bool IsSuper)> FindThisOrSuper(StatementSyntax? stmt)
        {
            var found = new System.Collections.Generic.List<(int, int, bool)>();
            WalkStatement(stmt, found);
            return found;
        }

        /// <summary>
        /// A null statement, and any kind not listed, contributes nothing.
        /// </summary>
        private static void WalkStatement(StatementSyntax? stmt, System.Collections.Generic.List<(int Line, int Column, bool IsSuper)> into)
        {
            switch (stmt)
            {
                case ProceduralAssignmentSyntax pa:
                    WalkExpr(pa.LeftExpression, into);
                    WalkExpr(pa.RightExpression, into);
                    break;
                case BlockStatementSyntax block:
                    foreach (var s in block.Statements) WalkStatement(s, into);
                    break;
                case IfStatementSyntax ifs:
                    WalkExpr(ifs.ConditionExpression, into);
                    WalkStatement(ifs.ThenStatement, into);
                    WalkStatement(ifs.ElseStatement, into);
                    break;
                case TaskCallStatementSyntax call:
                    foreach (var a in call.Arguments) WalkExpr(a, into);
                    break;
                default:
                    // Other statements are not inspected.
                    break;
            }
        }

        /// <summary>
        /// A null expression, and any kind not listed, contributes nothing.
        /// </summary>
        private static void WalkExpr(ExpressionSyntax? expr, System.Collections.Generic.List<(int Line, int Column, bool IsSuper)> into)
        {
            switch (expr)
            {
                case ThisExpressionSyntax th:
                    into.Add((th.Line, th.Column, false));
                    break;
                case SuperExpressionSyntax sp:
                    into.Add((sp.Line, sp.Column, true));
                    break;
                case BinaryExpressionSyntax b:
                    WalkExpr(b.Left, into);
                    WalkExpr(b.Right, into);
                    break;
                case UnaryExpressionSyntax u:
                    WalkExpr(u.Operand, into);
                    break;
                case ParenthesizedExpressionSyntax p:
                    WalkExpr(p.Inner, into);
                    break;
                case MemberAccessExpressionSyntax m:
                    // Deliberately skips the member name itself - it's a name resolved
                    // against the target's type, not an expression in its own right.
                    WalkExpr(m.Target, into);
                    break;
                // Only the arguments are walked; the callee is not an expression that could hold
                // 'this' or 'super'.
                case CallExpressionSyntax c:
                    foreach (var a in c.Arguments) WalkExpr(a, into);
                    break;
            }
        }

        /// <summary>
        /// The container name fills the moduleName slot, so for file-scope classes it is empty.
        /// </summary>
        private static HdlSemanticDiagnostic ClassDiag(string id, SemanticSeverity severity, string message,
            string moduleName, int line, int column, (int Line, int Column)? relatedDeclaration = null) =>
            new(id, severity, message, moduleName, line, column, relatedDeclaration, true);
    }
}
