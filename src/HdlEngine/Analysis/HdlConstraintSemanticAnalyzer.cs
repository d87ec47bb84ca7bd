using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Legality and consistency of the constraint language. This is compile-check grade.
///
/// Two things are checked here:
///
///   - that a constraint body uses the construct correctly --- no assignment where a
///     comparison belongs, no system task, no variable inside a solve-before, a
///     non-negative distribution weight, a well-dimensioned foreach, no repeated index
///     or repeated uniqueness variable.
///
///   - that every name a constraint expression mentions resolves to something it can
///     actually see. A constraint expression is evaluated with the object's 'this'
///     implicit, so a bare identifier may be a member of the class, a member of its
///     base, a formal argument, a controlling variable, or a foreach index --- and may
///     equally be a typo.
/// </summary>
internal static class HdlConstraintSemanticAnalyzer
{
    /// <summary>
    /// A class declaration paired with the scope its <em>declaring</em> scope gave it.
    /// Inline randomization needs both: the receiver's class scope to see its members, and the
    /// scope of the code that makes the call to see that code's own locals and controlling
    /// expression.
    /// </summary>
    private sealed record ClassSite(
        ClassDeclarationSyntax Declaration,
        HdlScope Scope,
        string ContainerName);

    /// <summary>
    /// Extern constraint definitions are collected for the whole file before any class is checked.
    /// Inline randomize calls are analyzed last.
    /// </summary>
    public static void Analyze(
        ParseResult parseResult,
        SymbolTableResult symbols,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // Collected first, whole-file. An "out-of-block" constraint definition in one
        // file refers to a class that another file declares, so scanning is per-class
        // would wrongly report a genuine definition as missing.
        var outOfBlockDefinitions = new HashSet<string>(StringComparer.Ordinal);
        // Only definitions with both an owner class and a body count. Example: 'constraint
        // Pkt::c_len { ... }' at file scope adds "Pkt::c_len", compared ordinally.
        foreach (ConstraintDeclarationSyntax c in parseResult.FileScopeConstraintDefinitions)
        {
            // A source chunk's top level is not a class scope, so an out-of-block definition
            // can appear there: it still defines 'OwnerClass::Name'.
            if (c.OwnerClassName is not null && c.Body is not null)
                outOfBlockDefinitions.Add(c.OwnerClassName + "::" + c.Name);
        }

        // All containers share one definition set. Its keys carry the class's simple name with no
        // package or module prefix.
        foreach (ClassDeclarationSyntax cd in parseResult.FileScopeClasses)
            AnalyzeClass(cd, symbols.FileScope, "", outOfBlockDefinitions, cascade, diags);
        foreach (PackageDeclarationSyntax pd in parseResult.Packages)
        {
            if (!symbols.PackageScopes.TryGetValue(pd.Name, out HdlScope? packageScope))
                continue;
            foreach (ClassDeclarationSyntax cd in pd.Classes)
                AnalyzeClass(cd, packageScope, pd.Name, outOfBlockDefinitions, cascade, diags);
        }
        foreach (ModuleDeclarationSyntax md in parseResult.Modules)
        {
            if (!symbols.ModuleScopes.TryGetValue(md.Name, out HdlScope? moduleScope))
                continue;
            foreach (ClassDeclarationSyntax cd in md.Classes)
                AnalyzeClass(cd, moduleScope, md.Name, outOfBlockDefinitions, cascade, diags);
        }

        // Inline randomize bodies are checked after every class body.
        AnalyzeInlineRandomizeCalls(parseResult, symbols, cascade, diags);
    }

    private static void AnalyzeInlineRandomizeCalls(
        ParseResult parseResult,
        SymbolTableResult symbols,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // Class sites are collected only when at least one randomize call exists.
        if (parseResult.RandomizeCalls.Count == 0)
            return;

        IReadOnlyList<ClassSite> classSites = CollectClassSites(parseResult, symbols);
        if (classSites.Count == 0)
            return;

        foreach (RandomizeCallSyntax call in parseResult.RandomizeCalls)
        {
            // A call without a 'with' block has no constraint body to check.
            if (call.With is null)
                continue;

            // The class whose method body makes the call --- the lexical receiver.
            ClassSite? lexical = null;
            foreach (ClassSite site in classSites)
            {
                if (site.Declaration.Line <= call.Line && call.Line <= site.Declaration.EndLine)
                    if (lexical is null || site.Declaration.Line > lexical.Declaration.Line)
                        lexical = site;
            }

            ClassSite? receiver = ResolveReceiverClass(call, lexical, classSites, symbols);

            // The body sees the receiver object's visible members. With neither a lexical
            // class nor a resolvable receiver there is nothing to check the body against.
            ClassSite? visibleOwner = lexical ?? receiver;
            // For 'obj.randomize() with', an unresolved receiver means its members could not be
            // made visible, and checking the body against the lexical class alone would not see
            // them.
            if (visibleOwner is null || (call.Form == RandomizeCallForm.ObjectMethod && receiver is null))
                continue;

            // A §18.7 argument list and a §18.11 controlling expression are elaborated in the
            // scope that encloses the call --- the lexical class, never the receiver. Scoping
            // them by the receiver (HDLW0069 on a local named at the call site).
            //
            // Built as a fresh class scope rather than as a child of the receiver's class scope:
            // chaining it there would let its transient member copies shadow the receiver's own
            // §8.9 / §12.4 resolution of 'this', 'super', and members the body assigns.
            HdlScope enclosingScope = lexical is null
                ? visibleOwner.Scope.Parent ?? visibleOwner.Scope
                : lexical.Scope;
            // The scope's parent is the lexical class scope. With no lexical class, it is the
            // receiver's parent scope, or the receiver scope itself when it has no parent.
            HdlScope? randomizeScope = new(
                HdlScopeKind.Constraint,
                "randomize",
                enclosingScope);
            // When the receiver is the lexical class, no copies are made; its members are reached
            // through the parent scope.
            if (receiver is not null && !ReferenceEquals(receiver, lexical))
                DeclareVisibleMembers(receiver.Scope, randomizeScope);
            // The order of these three calls sets precedence. Each declares a name only if it is
            // absent, so a receiver member wins over a same-named method local, and both win over
            // a randomize argument name.
            DeclareEnclosingMethodLocals(visibleOwner.Declaration, call.Line, randomizeScope);
            DeclareRandomizeArgumentNames(call, randomizeScope);
            AnalyzeSet(call.With.Body, randomizeScope, visibleOwner.Declaration,
                visibleOwner.ContainerName, cascade, diags);
        }
    }

    /// <summary>
    /// Mirrors the traversal in AnalyzeClass. Nested classes carry the outer container name, and a
    /// class without a ClassScope is dropped with its nested classes.
    /// </summary>
    private static IReadOnlyList<ClassSite> CollectClassSites(
        ParseResult parseResult, SymbolTableResult symbols)
    {
        List<ClassSite> sites = [];
        void AddTree(ClassDeclarationSyntax cd, HdlScope declaringScope, string containerName)
        {
            HdlScope? classScope = declaringScope.FindLocal(cd.Name)?.ClassScope;
            if (classScope is null)
                return;
            sites.Add(new ClassSite(cd, classScope, containerName));
            foreach (ClassDeclarationSyntax nested in cd.NestedClasses)
                AddTree(nested, classScope, containerName);
        }
        foreach (ClassDeclarationSyntax cd in parseResult.FileScopeClasses)
            AddTree(cd, symbols.FileScope, "");
        foreach (PackageDeclarationSyntax pd in parseResult.Packages)
        {
            if (!symbols.PackageScopes.TryGetValue(pd.Name, out HdlScope? packageScope))
                continue;
            foreach (ClassDeclarationSyntax cd in pd.Classes)
                AddTree(cd, packageScope, pd.Name);
        }
        foreach (ModuleDeclarationSyntax md in parseResult.Modules)
        {
            if (!symbols.ModuleScopes.TryGetValue(md.Name, out HdlScope? moduleScope))
                continue;
            foreach (ClassDeclarationSyntax cd in md.Classes)
                AddTree(cd, moduleScope, md.Name);
        }
        return sites;
    }

    /// <summary>
    /// The class of the receiver of an inline <c>randomize with</c>. A receiver recorded as a
    /// bare name is resolved from its declaration: the enclosing method's own argument or
    /// local first, then the visible data declaration. Anything the parser could not reduce
    /// to a name (a subobject, a function result) resolves to <c>null</c>.
    /// </summary>
    private static ClassSite? ResolveReceiverClass(
        RandomizeCallSyntax call, ClassSite? lexical, IReadOnlyList<ClassSite> classSites,
        SymbolTableResult symbols)
    {
        // Only the 'obj.randomize()' form has a receiver distinct from the caller.
        if (call.Form != RandomizeCallForm.ObjectMethod)
            return null;
        // A receiver that is not a bare identifier is not resolved.
        if (call.Receiver is not IdentifierExpressionSyntax named)
            return null;

        // Lookup order: members of the lexical class and its bases, then the lexical scope's
        // general resolution, then file scope.
        HdlSymbol? symbol = lexical?.Scope.ResolveClassMember(named.Name, out _)
            ?? lexical?.Scope.Resolve(named.Name)
            ?? symbols.FileScope.Resolve(named.Name);

        // The method's own local wins over a same-named class-scope entry.
        string? localType = lexical is null
            ? null
            : FindEnclosingMethodLocalTypeName(lexical.Declaration, call.Line, named.Name);

        // A receiver spelled with a type qualifier or a container path cannot be mapped onto a
        // class declaration by its simple name, so it yields no class to search.
        string typeName = localType is not null
            ? StripQualifiers(localType)
            : StripQualifiers(symbol?.DataTypeText ?? "");
        // An empty type, whether from no symbol or only qualifiers, gives no class.
        if (typeName.Length == 0)
            return null;
        // Matching uses the simple class name, and the first site wins. Sites are in file,
        // package, module order, so two packages each declaring 'Pkt' resolve to the earlier one.
        foreach (ClassSite site in classSites)
            if (string.Equals(site.Declaration.Name, typeName, StringComparison.Ordinal))
                return site;
        return null;
    }

    /// <summary>
    /// The receiver's members are made visible inside the <c>randomize with</c> body by
    /// declaring the receiver class's own member names, and those of its bases, in a scope
    /// dedicated to that one body. Nothing here writes anything back onto the receiver's scope.
    /// </summary>
    private static void DeclareVisibleMembers(HdlScope classScope, HdlScope target)
    {
        // The receiver's own scope is visited first, then its bases. Because existing names are
        // kept, the most-derived member wins: if both base and derived declare 'len', the derived
        // symbol is used.
        foreach (HdlScope scope in classScope.BaseChain().Prepend(classScope))
            foreach (HdlSymbol member in scope.Symbols)
                if (target.FindLocal(member.Name) is null)
                    target.TryDeclare(member, out _);
    }

    /// <summary>
    /// A method declares its locals where the source writes them, not at the top of a block,
    /// and a method invoked from a constraint body is bound to the object that is being
    /// randomized. So treat every method argument and every local declared anywhere in the
    /// enclosing method as visible in the randomize body. At worst this is slightly generous
    /// about declaration order; at worst for the analyzer is a local that shadows a member.
    /// </summary>
    private static void DeclareEnclosingMethodLocals(
        ClassDeclarationSyntax cd, int callLine, HdlScope target)
    {
        // Every method whose line span covers the call contributes its arguments and locals.
        foreach (ClassMethodSyntax method in cd.Methods)
        {
            if (method.Line > callLine || callLine > method.EndLine)
                continue;
            foreach (PortDeclarationSyntax arg in method.Parameters)
                DeclareLocalName(target, arg.Name, arg.TypeText, arg.Line, arg.Column);
            foreach (StatementSyntax statement in method.Body)
            {
                if (statement is LocalDeclarationStatementSyntax local)
                    foreach (DeclarationSyntax d in local.Declarations)
                        DeclareLocalName(target, d.Name, d.TypeText, d.Line, d.Column);
            }
        }
    }

    /// <summary>
    /// Arguments are searched before locals. The first same-named entry with non-empty type text
    /// wins, and null means none was found.
    /// </summary>
    private static string? FindEnclosingMethodLocalTypeName(
        ClassDeclarationSyntax cd, int callLine, string name)
    {
        foreach (ClassMethodSyntax method in cd.Methods)
        {
            if (method.Line > callLine || callLine > method.EndLine)
                continue;
            foreach (PortDeclarationSyntax arg in method.Parameters)
                if (string.Equals(arg.Name, name, StringComparison.Ordinal)
                    && arg.TypeText.Length > 0)
                    return arg.TypeText;
            foreach (StatementSyntax statement in method.Body)
            {
                if (statement is not LocalDeclarationStatementSyntax local)
                    continue;
                foreach (DeclarationSyntax d in local.Declarations)
                    if (string.Equals(d.Name, name, StringComparison.Ordinal)
                        && d.TypeText.Length > 0)
                        return d.TypeText;
            }
        }
        return null;
    }

    /// <summary>
    /// A name passed as a <c>randomize</c> argument is treated as visible inside the call's
    /// body, so a controlling expression that mentions it resolves, without touching the
    /// shared semantic model.
    /// </summary>
    private static void DeclareRandomizeArgumentNames(
        RandomizeCallSyntax call, HdlScope target)
    {
        // Only bare identifiers become names. Expressions such as 'a.b' or 'x[0]' declare nothing.
        foreach (ExpressionSyntax arg in call.Arguments)
        {
            if (arg is not IdentifierExpressionSyntax name)
                continue;
            DeclareLocalName(target, name.Name, "", name.Line, name.Column);
        }
    }

    /// <summary>
    /// Declare one local name into <paramref name="target"/>, unless that scope already
    /// declares it. The first declaration keeps its declaration site and its declared type.
    /// </summary>
    private static void DeclareLocalName(
        HdlScope target, string name, string typeText, int line, int col)
    {
        // An empty name is ignored, and a name already in the target scope keeps its first
        // declaration.
        if (string.IsNullOrEmpty(name) || target.FindLocal(name) is not null)
            return;
        target.TryDeclare(new HdlSymbol(
            name,
            HdlSymbolKind.Variable,
            HdlPortDirection.None,
            typeText,
            "",
            "",
            line,
            col,
            "InlineConstraintVisibleName",
            "",
            false), out _);
    }

    private static void AnalyzeClass(
        ClassDeclarationSyntax cd, HdlScope declaringScope, string containerName,
        IReadOnlySet<string> outOfBlockDefinitions,
        HdlCascadeSuppressionContext cascade, List<HdlSemanticDiagnostic> diags)
    {
        // A class without a ClassScope is skipped together with its nested classes.
        if (declaringScope.FindLocal(cd.Name)?.ClassScope is not { } classScope)
            return;

        CheckRandQualifiers(cd, classScope, containerName, diags);
        // Runs before the bodies are analyzed, so an undischarged extern constraint is reported
        // even when every body is clean.
        CheckExternConstraintDefinitions(cd, containerName, outOfBlockDefinitions, diags);

        foreach (ConstraintDeclarationSyntax decl in cd.ConstraintDeclarations)
        {
            // An extern prototype without a body has nothing to analyze.
            if (decl.Body is null)
                continue;
            // Each constraint body is its own named scope, so two bodies can both declare a
            // 'foreach' index without a spurious collision.
            HdlScope bodyScope = new(HdlScopeKind.Constraint, decl.Name, classScope);
            AnalyzeSet(decl.Body, bodyScope, cd, containerName, cascade, diags);
        }

        foreach (ClassDeclarationSyntax nested in cd.NestedClasses)
            AnalyzeClass(nested, classScope, containerName, outOfBlockDefinitions, cascade, diags);
    }

    /// <summary>
    /// 'randc' is only legal on an integral type.
    /// </summary>
    private static void CheckRandQualifiers(
        ClassDeclarationSyntax cd, HdlScope classScope,
        string containerName, List<HdlSemanticDiagnostic> diags)
    {
        foreach (DeclarationSyntax prop in cd.Properties)
        {
            // A property with no symbol in the class scope is skipped.
            if (classScope.FindLocal(prop.Name) is not { } symbol)
                continue;
            if (!symbol.Qualifiers.HasFlag(HdlClassMemberQualifiers.Randc))
                continue;

            // The first word left after removing qualifiers is taken as the base type. Example:
            // "randc real x" yields "real" and is reported, while "randc bit [3:0] y" yields "bit"
            // and passes.
            string baseType = StripQualifiers(prop.TypeText);
            if (!IsNonIntegral(baseType))
                continue;

            diags.Add(Diag("HDLW0070",
                $"'randc' cannot be applied to '{prop.Name}': randc requires an integral type, "
                + $"but '{baseType}' is not integral.",
                containerName, prop.Line, prop.Column));
        }
    }

    /// <summary>
    /// Only these six type names count as non-integral; class names, typedefs and unknown names all
    /// pass.
    /// </summary>
    private static bool IsNonIntegral(string baseType) => baseType is
        "real" or "realtime" or "shortreal" or "string" or "chandle" or "event";

    /// <summary>
    /// Splits on single spaces only. Example: "rand const int" gives "int", while a text made only
    /// of qualifiers gives "".
    /// </summary>
    private static string StripQualifiers(string typeText)
    {
        List<string> parts = typeText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part is not ("rand" or "randc" or "local" or "const"
                or "static" or "protected" or "automatic" or "virtual"))
            .ToList();
        return parts.Count > 0 ? parts[0] : "";
    }

    /// <summary>
    /// §8.9.5: an <c>extern constraint</c> is a prototype that obliges the class to supply its
    /// definition; an in-block definition of the same name, or an out-of-block definition
    /// named 'Class::Constraint' in the file being analyzed, discharges it.
    /// </summary>
    private static void CheckExternConstraintDefinitions(
        ClassDeclarationSyntax cd,
        string containerName,
        IReadOnlySet<string> outOfBlockDefinitions,
        List<HdlSemanticDiagnostic> diags)
    {
        foreach (ConstraintDeclarationSyntax decl in cd.ConstraintDeclarations)
        {
            if (!decl.IsExtern)
                continue;
            // An in-block definition needs the same name, no extern flag and a body.
            bool hasInBlockDefinition = cd.ConstraintDeclarations.Any(d =>
                !d.IsExtern && d.Body is not null
                && string.Equals(d.Name, decl.Name, StringComparison.Ordinal));
            // The key shape "Class::Name" must stay identical to the one built in Analyze.
            if (hasInBlockDefinition
                || outOfBlockDefinitions.Contains(cd.Name + "::" + decl.Name))
                continue;

            // Reported at the constraint's name rather than at the start of its declaration.
            diags.Add(Diag("HDLW0081",
                $"Extern constraint '{decl.Name}' declared in class '{cd.Name}' has no "
                + "out-of-block definition in this file.",
                containerName, decl.NameLine, decl.NameColumn));
        }
    }

    private static void AnalyzeSet(
        ConstraintSetSyntax set, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        foreach (ConstraintItemSyntax item in set.Items)
            AnalyzeItem(item, scope, cd, containerName, cascade, diags);
    }

    private static void AnalyzeItem(
        ConstraintItemSyntax item, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // A null item, and any kind not listed, is ignored.
        switch (item)
        {
            case ConstraintSetSyntax set:
                AnalyzeSet(set, scope, cd, containerName, cascade, diags);
                break;

            case ExpressionConstraintSyntax expr:
                // An expression already flagged for '=' gets no further legality or name checks.
                if (expr.HasIllegalAssignment)
                {
                    diags.Add(Diag("HDLW0072",
                        "An assignment is not legal inside a constraint. Use '==' to constrain "
                        + "equality rather than '=' to assign.",
                        containerName, expr.AssignmentLine, expr.AssignmentColumn));
                    // Leaving here keeps a flagged assignment from also raising name errors on its
                    // operands.
                    break;
                }
                CheckExpressionLegality(expr.Expression, containerName, diags);
                ResolveExpression(expr.Expression, scope, cd, containerName, cascade, diags);
                break;

            case SoftConstraintSyntax soft:
                // 'soft' is a priority, not a constraint: the requested constraint must
                // itself stand on its own, so its legality is checked in full here.
                CheckExpressionLegality(soft.Expression, containerName, diags);
                ResolveExpression(soft.Expression, scope, cd, containerName, cascade, diags);
                break;

            case DisableSoftConstraintSyntax disable:
                // Only the named target is resolved; it is not legality-checked.
                ResolveExpression(disable.Target, scope, cd, containerName, cascade, diags);
                break;

            case DistributionConstraintSyntax dist:
                AnalyzeDistribution(dist, scope, cd, containerName, cascade, diags);
                break;

            case SolveBeforeConstraintSyntax solve:
                AnalyzeSolveBefore(solve, scope, cd, containerName, cascade, diags);
                break;

            case ImplicationConstraintSyntax implication:
                ResolveExpression(implication.Condition, scope, cd, containerName, cascade, diags);
                AnalyzeItem(implication.Consequent, scope, cd, containerName, cascade, diags);
                break;

            case ConditionalConstraintSyntax conditional:
                ResolveExpression(conditional.Condition, scope, cd, containerName, cascade, diags);
                AnalyzeItem(conditional.Then, scope, cd, containerName, cascade, diags);
                AnalyzeItem(conditional.Else, scope, cd, containerName, cascade, diags);
                break;

            case ForeachConstraintSyntax fe:
                AnalyzeForeach(fe, scope, cd, containerName, cascade, diags);
                break;

            case UniquenessConstraintSyntax uni:
                // An empty list is reported, and the loop below then does nothing.
                if (uni.Items.Count == 0)
                    diags.Add(Diag("HDLW0080",
                        "A uniqueness constraint must list at least one variable.",
                        containerName, uni.Line, uni.Column));
                foreach (ExpressionSyntax name in uni.Items)
                    ResolveExpression(name, scope, cd, containerName, cascade, diags);
                break;
        }
    }

    private static void AnalyzeDistribution(
        DistributionConstraintSyntax dist, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // The target is resolved even when the item list is empty.
        ResolveExpression(dist.Target, scope, cd, containerName, cascade, diags);

        if (dist.Items.Count == 0)
        {
            diags.Add(Diag("HDLW0075",
                "A distribution list must contain at least one item.",
                containerName, dist.Line, dist.Column));
            return;
        }

        foreach (DistributionItemSyntax item in dist.Items)
        {
            ResolveExpression(item.Value, scope, cd, containerName, cascade, diags);

            // An item without a weight has only its value resolved.
            if (item.WeightExpression is null)
                continue;
            ResolveExpression(item.WeightExpression, scope, cd, containerName, cascade, diags);

            // Only a literal can be proven negative at this layer; a variable weight is a
            // run-time property the compile-check engine cannot (and should not) judge.
            if (IsNegativeLiteral(item.WeightExpression))
                diags.Add(Diag("HDLW0074",
                    "A distribution weight cannot be negative.",
                    containerName, item.WeightOperatorLine, item.WeightOperatorColumn));
        }
    }

    /// <summary>
    /// Matches only a unary minus applied directly to a literal, such as 'x := -1'.
    /// </summary>
    private static bool IsNegativeLiteral(ExpressionSyntax e)
        => e is UnaryExpressionSyntax { OpText: "-" } u
           && u.Operand is LiteralExpressionSyntax;

    private static void AnalyzeSolveBefore(
        SolveBeforeConstraintSyntax solve, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // solveNames feeds the before-side overlap check; solveSeen detects duplicates within the
        // solve side.
        var solveNames = new List<string>();
        var solveSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ExpressionSyntax target in solve.SolveTargets)
        {
            ResolveExpression(target, scope, cd, containerName, cascade, diags);
            // A target that is not a bare name, such as 'a.b' or 'x[0]', is resolved but excluded
            // from the duplicate, overlap and rand checks.
            string? name = SimpleName(target);
            if (name is null)
                continue;
            solveNames.Add(name);
            // A duplicate is still checked for rand, so one name can produce two errors.
            if (!solveSeen.Add(name))
                diags.Add(Diag("HDLW0077",
                    $"'{name}' is listed more than once in the same solve list.",
                    containerName, target.Line, target.Column));
            CheckSolveTargetIsRandom(name, target, scope, containerName, diags);
        }

        foreach (ExpressionSyntax target in solve.BeforeTargets)
        {
            ResolveExpression(target, scope, cd, containerName, cascade, diags);
            string? name = SimpleName(target);
            if (name is null)
                continue;
            // Example: 'solve a before a' reports the before-side 'a'.
            if (solveNames.Contains(name))
                diags.Add(Diag("HDLW0076",
                    $"'{name}' appears on both sides of the same solve-before constraint.",
                    containerName, target.Line, target.Column));
            CheckSolveTargetIsRandom(name, target, scope, containerName, diags);
        }
    }

    private static void CheckSolveTargetIsRandom(
        string name, ExpressionSyntax at, HdlScope scope,
        string containerName, List<HdlSemanticDiagnostic> diags)
    {
        // An unresolved name was already reported by ResolveExpression, so nothing more is said
        // here.
        if (scope.Resolve(name) is not { } symbol)
            return;

        // Only a class property carries a rand/randc qualifier. A local or an argument being
        // solved is not a random variable, so only class properties are checked here.
        if (symbol.Kind != HdlSymbolKind.ClassProperty)
            return;

        bool isRandom = symbol.Qualifiers.HasFlag(HdlClassMemberQualifiers.Rand)
            || symbol.Qualifiers.HasFlag(HdlClassMemberQualifiers.Randc);
        if (!isRandom)
            diags.Add(Diag("HDLW0071",
                $"'{name}' is not declared 'rand' or 'randc', so it cannot appear in a "
                + "solve-before constraint.",
                containerName, at.Line, at.Column,
                relatedDeclaration: (symbol.Line, symbol.Column)));
    }

    private static void AnalyzeForeach(
        ForeachConstraintSyntax fe, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // Without a target, only the indices and the body are checked.
        if (fe.Target is not null)
        {
            // The name the loop ranges over is an expression and must resolve like any other.
            // Done in the enclosing scope, and before the loop's own scope exists --- so a
            // loop that iterates or indexes itself is caught by the same rule every other
            // expression gets, rather than resolving the loop against its own indices.
            ResolveExpression(fe.Target, scope, cd, containerName, cascade, diags);

            // Only when the array has no dimensions at all can it be proven un-iterable here;
            // an undeclared name is a different wording (HDLW0069, already reported above).
            if (SimpleName(fe.Target) is { } iterableName
                && scope.Resolve(iterableName) is { } iterableSymbol
                && iterableSymbol.Kind == HdlSymbolKind.ClassProperty
                && iterableSymbol.PackedDimensions.Count == 0
                && iterableSymbol.AllUnpackedDimensions.Count == 0
                && iterableSymbol.UnpackedDimensionText.Length == 0
                && iterableSymbol.RangeText.Length == 0)
                diags.Add(Diag("HDLW0078",
                    $"'{iterableName}' has no dimensions, so it cannot be iterated by foreach.",
                    containerName, fe.Target.Line, fe.Target.Column,
                    relatedDeclaration: (iterableSymbol.Line, iterableSymbol.Column)));
        }

        // Indices live in a child scope, so they are visible only in this loop's body, and a
        // nested foreach gets its own scope.
        HdlScope loopScope = new HdlScope(HdlScopeKind.Constraint, "foreach", scope);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ForeachIndexSyntax index in fe.Indices)
        {
            if (index.Name is null)
                continue;
            // A repeated index is reported and not declared again; the first declaration stands.
            if (!seen.Add(index.Name))
            {
                diags.Add(Diag("HDLW0079",
                    $"Loop index '{index.Name}' is declared more than once in the same "
                    + "foreach.",
                    containerName, index.Line, index.Column));
                continue;
            }
            // Every loop index is declared with type "int".
            loopScope.TryDeclare(new HdlSymbol(
                index.Name,
                HdlSymbolKind.Variable,
                HdlPortDirection.None,
                "int",
                "",
                containerName,
                index.Line,
                index.Column,
                "ForeachIndex",
                "",
                false), out _);
        }

        // The body is analyzed in the loop scope, so it sees the indices declared above.
        AnalyzeItem(fe.Body, loopScope, cd, containerName, cascade, diags);
    }

    // ----------------------------------------------------------------------
    // Expression legality
    //
    // A constraint expression is evaluated by the solver, so the constructs that are
    // perfectly good procedurally are illegal inside one: an assignment, a system task,
    // anything with a side effect.
    // ----------------------------------------------------------------------

    private static void CheckExpressionLegality(
        ExpressionSyntax? e, string containerName, List<HdlSemanticDiagnostic> diags)
    {
        switch (e)
        {
            // Must stay above the general BinaryExpressionSyntax case, since the first matching
            // case wins. The assignment's operands are not inspected further.
            case BinaryExpressionSyntax bin when bin.OpText == "=":
                diags.Add(Diag("HDLW0072",
                    "An assignment is not legal inside a constraint. Use '==' to constrain "
                    + "equality rather than '=' to assign.",
                    containerName, bin.Line, bin.Column));
                break;

            case BinaryExpressionSyntax bin:
                CheckExpressionLegality(bin.Left, containerName, diags);
                CheckExpressionLegality(bin.Right, containerName, diags);
                break;

            case UnaryExpressionSyntax u:
                CheckExpressionLegality(u.Operand, containerName, diags);
                break;

            case ParenthesizedExpressionSyntax p:
                CheckExpressionLegality(p.Inner, containerName, diags);
                break;

            // Only system calls on the list below are reported; other system calls and all
            // non-system calls pass.
            case CallExpressionSyntax call when call.IsSystemCall:
                if (IsSystemTaskName(call.Name))
                    diags.Add(Diag("HDLW0073",
                        $"'{call.Name}' is a system task and cannot be called inside a "
                        + "constraint.",
                        containerName, call.Line, call.Column));
                break;
        }
    }

    /// <summary>
    /// Example: "$display" returns true, while "$clog2" is not listed and returns false.
    /// </summary>
    private static bool IsSystemTaskName(string name) => name switch
    {
        "$display" or "$write" or "$monitor" or "$strobe" or "$fopen" or "$fclose"
        or "$fwrite" or "$finish" or "$stop" or "$fatal" or "$error" or "$warning"
        or "$info" => true,
        _ => false,
    };

    // ----------------------------------------------------------------------
    // Name resolution
    // ----------------------------------------------------------------------

    private static void ResolveExpression(
        ExpressionSyntax? e, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // A null expression is a no-op, so optional children can be passed in unchecked.
        switch (e)
        {
            case null:
                break;

            case IdentifierExpressionSyntax id:
                ResolveName(id.Name, id.Line, id.Column, scope, containerName, cascade, diags);
                break;

            case BinaryExpressionSyntax bin:
                ResolveExpression(bin.Left, scope, cd, containerName, cascade, diags);
                ResolveExpression(bin.Right, scope, cd, containerName, cascade, diags);
                break;

            case UnaryExpressionSyntax u:
                ResolveExpression(u.Operand, scope, cd, containerName, cascade, diags);
                break;

            case ParenthesizedExpressionSyntax p:
                ResolveExpression(p.Inner, scope, cd, containerName, cascade, diags);
                break;

            case ConditionalExpressionSyntax cond:
                ResolveExpression(cond.Condition, scope, cd, containerName, cascade, diags);
                ResolveExpression(cond.TrueExpression, scope, cd, containerName, cascade, diags);
                ResolveExpression(cond.FalseExpression, scope, cd, containerName, cascade, diags);
                break;

            case InsideExpressionSyntax ins:
                ResolveExpression(ins.Operand, scope, cd, containerName, cascade, diags);
                foreach (ExpressionSyntax element in ins.Elements)
                    ResolveExpression(element, scope, cd, containerName, cascade, diags);
                break;

            case ValueRangeExpressionSyntax range:
                ResolveExpression(range.Low, scope, cd, containerName, cascade, diags);
                ResolveExpression(range.High, scope, cd, containerName, cascade, diags);
                break;

            case BitSelectExpressionSyntax bs:
                ResolveExpression(bs.Target, scope, cd, containerName, cascade, diags);
                ResolveExpression(bs.Index, scope, cd, containerName, cascade, diags);
                break;

            case PartSelectExpressionSyntax ps:
                ResolveExpression(ps.Target, scope, cd, containerName, cascade, diags);
                break;

            case ConcatenationExpressionSyntax cat:
                foreach (ExpressionSyntax item in cat.Items)
                    ResolveExpression(item, scope, cd, containerName, cascade, diags);
                break;

            case MemberAccessExpressionSyntax ma:
                ResolveMemberAccessTarget(ma, scope, cd, containerName, cascade, diags);
                break;

            // A method call resolves both its target and its arguments.
            case MethodCallExpressionSyntax mc:
                ResolveExpression(mc.Target, scope, cd, containerName, cascade, diags);
                foreach (ExpressionSyntax arg in mc.Arguments)
                    ResolveExpression(arg, scope, cd, containerName, cascade, diags);
                break;

            // A free call resolves only its arguments; the callee's name is never looked up.
            case CallExpressionSyntax call:
                foreach (ExpressionSyntax arg in call.Arguments)
                    ResolveExpression(arg, scope, cd, containerName, cascade, diags);
                break;

            default:
                // ScopedNameSyntax / ThisExpressionSyntax / SuperExpressionSyntax /
                // LiteralExpressionSyntax carry nothing of their own to resolve here.
                break;
        }
    }

    /// <summary>
    /// Both targets of an implicit-member access are names that belong to a class, and which
    /// class depends on the target:
    ///
    /// A <c>this.m</c> must be a member of the class the constraint is written in.
    ///
    /// A <c>super.m</c> must be a member reachable from the class's <em>base</em> scope. That
    /// scope is only non-null when the class's base is a class in the same scope; one declared
    /// elsewhere cannot be followed from here, so those cases fall back to ordinary resolution
    /// rather than reporting a false error.
    ///
    /// Any other target is an ordinary expression and resolves as one.
    /// </summary>
    private static void ResolveMemberAccessTarget(
        MemberAccessExpressionSyntax ma, HdlScope scope, ClassDeclarationSyntax cd,
        string containerName, HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // Walks out from the constraint scope. Inside a randomize body, this reaches the lexical
        // class, not the receiver.
        HdlScope? classScope = EnclosingClassScope(scope);

        if (ma.Target is ThisExpressionSyntax && classScope is not null)
        {
            if (classScope.ResolveClassMember(ma.MemberName, out _) is null)
                diags.Add(Diag("HDLW0069",
                    $"'{ma.MemberName}' is not a member of class '{cd.Name}'.",
                    containerName, ma.Line, ma.Column));
            return;
        }

        // With no known base scope, 'super.m' falls through to ResolveExpression, whose default
        // case ignores a super target.
        if (ma.Target is SuperExpressionSyntax && classScope?.BaseScope is not null)
        {
            if (classScope.ResolveInheritedMember(ma.MemberName, out _) is null)
                diags.Add(Diag("HDLW0069",
                    $"'{ma.MemberName}' is not a member of the base class of '{cd.Name}'.",
                    containerName, ma.Line, ma.Column));
            return;
        }

        // Any other target is resolved as an ordinary expression; the member name itself is never
        // looked up.
        ResolveExpression(ma.Target, scope, cd, containerName, cascade, diags);
    }

    /// <summary>
    /// The class a member access refers to belongs to, found by walking out until a class scope
    /// appears. Null when there is none --- which is what makes <c>this</c> elsewhere unchecked.
    /// </summary>
    private static HdlScope? EnclosingClassScope(HdlScope scope)
    {
        // Scopes are walked outward, and the first class scope met is returned.
        for (HdlScope? s = scope; s != null; s = s.Parent)
            if (s.Kind == HdlScopeKind.Class)
                return s;
        return null;
    }

    private static void ResolveName(
        string name, int line, int column, HdlScope scope, string containerName,
        HdlCascadeSuppressionContext cascade, List<HdlSemanticDiagnostic> diags)
    {
        // An empty name produces no diagnostic.
        if (name.Length == 0)
            return;

        // A scoped name's own components are checked as the analyzer walks them when the
        // whole scoped name is a single expression node; by the time it is an IdentifierExpr,
        // the excess just means the package half is resolved separately, if it is at all.
        if (name.Contains("::", StringComparison.Ordinal))
            return;

        // Resolution succeeds through any enclosing scope, including the class and its declaring
        // container.
        if (scope.Resolve(name) is not null)
            return;

        // A constraint body sees the whole class body, so anchoring by where the name is
        // taken keeps one typo to one finding rather than one per nested scope that shares
        // a scope-path prefix.
        if (!cascade.TryEmitRoot($"constraint-name:{containerName}:{ScopeKey(scope)}:{name}"))
            return;

        // Reported at the identifier's own position.
        diags.Add(Diag("HDLW0069",
            $"'{name}' is not declared in this constraint's scope.",
            containerName, line, column));
    }

    /// <summary>
    /// The chain of constraint scopes up to the first scope that is not one --- i.e. the path
    /// that names the innermost declaration site, which is what distinguishes two constraint
    /// bodies that each declare their own 'foreach' index.
    /// </summary>
    private static string ScopeKey(HdlScope scope)
    {
        // Example: a foreach inside constraint 'c_len' gives the key "c_len/foreach", and a
        // randomize body gives "randomize". The walk stops at the first scope that is not a
        // constraint scope.
        List<string> parts = [];
        for (HdlScope? s = scope; s != null
            && s.Kind == HdlScopeKind.Constraint;
            s = s.Parent)
            parts.Add(s.Name);
        // Reversed so the outermost constraint scope comes first in the key.
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Null for anything but a bare identifier.
    /// </summary>
    private static string? SimpleName(ExpressionSyntax e)
        => e is IdentifierExpressionSyntax id ? id.Name : null;

    /// <summary>
    /// Every constraint diagnostic is an error.
    /// </summary>
    private static HdlSemanticDiagnostic Diag(
        string id, string message, string containerName, int line, int column,
        (int Line, int Column)? relatedDeclaration = null)
        => new(id, SemanticSeverity.Error, message, containerName, line, column,
            relatedDeclaration);
}
