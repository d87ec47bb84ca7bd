using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Coverage;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// SVA property/sequence analyzer. For every module and package scope known to the symbol table, walks
/// each property/sequence body, each concurrent assertion's structured body, and those bodies inside
/// generate regions, and emits the SVA diagnostics (<c>PROJ0044</c>-<c>PROJ0052</c>, <c>PROJ0064</c>,
/// <c>PROJ0066</c>, <c>PROJ0067</c>). A body the parser could not structure is skipped silently.
/// </summary>
internal static class HdlSvaAnalyzer
{
    /// <summary>
    /// A module/package-level property or sequence declaration, as seen by a call inside an SVA body.
    /// </summary>
    private readonly record struct SvaCallable(bool IsSequence, int FormalCount, int RequiredCount, int DeclLine, int DeclColumn);

    /// <summary>Collects every property/sequence declaration in this parse result (module members first, then packages), first declaration winning on a duplicate name.</summary>
    private static Dictionary<string, SvaCallable> BuildCallables(ParseResult parse)
    {
        // Counts the formals without a default. Example: (a, b=1, c) gives FormalCount 3 and
        // RequiredCount 2.
        int requiredCount(List<SvaFormalArgSyntax> formals)
        {
            var count = 0;
            foreach (var f in formals)
                if (!f.HasDefault)
                    count++;
            return count;
        }

        var map = new Dictionary<string, SvaCallable>(StringComparer.Ordinal);

        void add(string name, bool isSeq, List<SvaFormalArgSyntax> formals, int line, int col)
        {
            // The map is flat, keyed by name alone across every module and package. Modules are
            // added before packages, so a module-level declaration shadows a package one with the
            // same name, and an earlier module's shadows a later one's. Null or empty names are
            // never entered.
            if (string.IsNullOrEmpty(name) || map.ContainsKey(name))
                return;
            map[name] = new SvaCallable(isSeq, formals.Count, requiredCount(formals), line, col);
        }

        foreach (var module in parse.Modules)
        {
            foreach (var prop in module.Properties)
                add(prop.Name, false, prop.Formals, prop.Line, prop.Column);
            foreach (var seq in module.Sequences)
                add(seq.Name, true, seq.Formals, seq.Line, seq.Column);
        }

        foreach (var pkg in parse.Packages)
        {
            foreach (var prop in pkg.Properties)
                add(prop.Name, false, prop.Formals, prop.Line, prop.Column);
            foreach (var seq in pkg.Sequences)
                add(seq.Name, true, seq.Formals, seq.Line, seq.Column);
        }

        return map;
    }

    public static List<HdlSyntaxError> Analyze(
        ParseResult parse,
        SymbolTableResult symbols,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<HdlSyntaxError>();
        // Built once, before any body is walked, so a body can refer to a property or sequence
        // declared later in the file or in a package.
        var callables = BuildCallables(parse);

        foreach (var module in parse.Modules)
        {
            // Cancellation is observed once per module. The package loop below does not check it.
            cancellationToken.ThrowIfCancellationRequested();
            // A module without a recorded scope is skipped entirely, including its generate
            // regions and both clocking checks.
            if (!symbols.ModuleScopes.TryGetValue(module.Name, out var moduleScope))
                continue;

            foreach (var prop in module.Properties)
                CheckBody(prop.Sva, prop.Formals, "property", callables, moduleScope, filePath, language, diagnostics);

            foreach (var seq in module.Sequences)
                CheckBody(seq.Sva, seq.Formals, "sequence", callables, moduleScope, filePath, language, diagnostics);

            // Assertions have no formals, so only their own local variables count as local names.
            foreach (var assertion in module.ConcurrentAssertions)
                if (assertion.Sva != null)
                    CheckBody(assertion.Sva, System.Array.Empty<SvaFormalArgSyntax>(), "assertion", callables, moduleScope, filePath, language, diagnostics);

            foreach (var region in module.GenerateRegions)
                WalkGenerateRegionForSva(region, symbols, callables, filePath, language, diagnostics);

            CheckClockingConsistency(module, moduleScope, filePath, language, diagnostics);
            CheckClockingReferences(module, moduleScope, filePath, language, diagnostics);
        }

        // Package scopes get only property/sequence body checks. They get no assertions, generate
        // regions, or clocking checks.
        foreach (var package in parse.Packages)
        {
            if (!symbols.PackageScopes.TryGetValue(package.Name, out var pkgScope))
                continue;

            foreach (var prop in package.Properties)
                CheckBody(prop.Sva, prop.Formals, "property", callables, pkgScope, filePath, language, diagnostics);

            foreach (var seq in package.Sequences)
                CheckBody(seq.Sva, seq.Formals, "sequence", callables, pkgScope, filePath, language, diagnostics);
        }

        return diagnostics;
    }

    /// <summary>
    /// Entry point for a generate region: its contents are checked only when the symbol table recorded
    /// a scope for it.
    /// </summary>
    private static void WalkGenerateRegionForSva(
        GenerateRegionSyntax region,
        SymbolTableResult symbols,
        IReadOnlyDictionary<string, SvaCallable> callables,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // A region the symbol table did not record is skipped with everything nested in it.
        if (!symbols.GenerateRegionScopes.TryGetValue(region, out var scope))
            return;

        WalkGenerateBodyForSva(region.Body, scope, symbols, callables, filePath, language, diagnostics);
    }

    /// <summary>
    /// Walks a generate body's directly-nested constructs (concurrent assertions, nested generate
    /// for/if/case) and recurses into them with their own scopes, skipping branches known to be inactive.
    /// </summary>
    private static void WalkGenerateBodyForSva(
        GenerateBodySyntax body,
        HdlScope scope,
        SymbolTableResult symbols,
        IReadOnlyDictionary<string, SvaCallable> callables,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        foreach (var assertion in body.ConcurrentAssertions)
            if (assertion.Sva != null)
                CheckBody(assertion.Sva, System.Array.Empty<SvaFormalArgSyntax>(), "assertion", callables, scope, filePath, language, diagnostics);

        foreach (var nestedFor in body.NestedForLoops)
        {
            // Same for a nested generate for without a scope: its whole body, including deeper
            // nesting, is not checked.
            if (!symbols.GenerateForScopes.TryGetValue(nestedFor, out var loopScope))
                continue;

            WalkGenerateBodyForSva(nestedFor.Body, loopScope, symbols, callables, filePath, language, diagnostics);
        }

        foreach (var nestedIf in body.NestedConditionals)
        {
            if (!symbols.GenerateIfScopes.TryGetValue(nestedIf, out var branchScopes))
                continue;

            // `is not false` walks both a branch known to be active (true) and one whose activity
            // is unknown (null). Only a branch proven inactive is skipped, so unknown elaboration
            // results still get checked.
            if (branchScopes.ThenScope.IsGenerateBranchActive is not false)
                WalkGenerateBodyForSva(nestedIf.ThenBody, branchScopes.ThenScope, symbols, callables, filePath, language, diagnostics);

            if (branchScopes.ElseScope.IsGenerateBranchActive is not false)
                WalkGenerateBodyForSva(nestedIf.ElseBody, branchScopes.ElseScope, symbols, callables, filePath, language, diagnostics);
        }

        foreach (var nestedCase in body.NestedCases)
        {
            foreach (var item in nestedCase.Items)
            {
                // Case items are looked up and filtered independently, so some items of one case
                // can be checked while others are skipped.
                if (!symbols.GenerateCaseItemScopes.TryGetValue(item, out var itemScope))
                    continue;

                if (itemScope.IsGenerateBranchActive is not false)
                    WalkGenerateBodyForSva(item.Body, itemScope, symbols, callables, filePath, language, diagnostics);
            }
        }
    }

    /// <summary>
    /// Checks one property/sequence body, or one concurrent assertion's structured body: clocking-event
    /// signal checks, disable-iff and assertion-local-variable signal checks, then the body itself, whose
    /// root term is walked as top-level. Local formals and local variables always resolve.
    /// </summary>
    private static void CheckBody(
        SvaBodySyntax sva,
        IReadOnlyList<SvaFormalArgSyntax> formals,
        string declKind,
        IReadOnlyDictionary<string, SvaCallable> callables,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // Body the parser could not structure: already reported by the parser, so the analyzer stays
        // silent on it.
        if (!sva.IsStructured)
            return;

        // Formals and local variables share one ordinal, case-sensitive namespace. Every local
        // variable is added before any initializer is checked, so an initializer may name any
        // local regardless of declaration order.
        var localNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var formal in formals)
            localNames.Add(formal.Name);
        foreach (var localVariable in sva.LocalVariables)
            localNames.Add(localVariable.Name);

        if (sva.ClockingEvent != null)
            CheckClockingEvent(sva.ClockingEvent, localNames, scope, filePath, language, diagnostics);

        if (sva.DisableIff != null)
        {
            foreach (var (name, line, column) in CollectIdentifiers(sva.DisableIff))
                CheckPlainSignal(name, line, column, context: "disable iff", localNames, scope, filePath, language, diagnostics);
        }

        // Initializer identifiers use the "assertion" context, so an unknown one reports PROJ0046,
        // not PROJ0047.
        foreach (var localVariable in sva.LocalVariables)
        {
            if (localVariable.Initializer == null)
                continue;

            foreach (var (name, line, column) in CollectIdentifiers(localVariable.Initializer))
                CheckPlainSignal(name, line, column, context: "assertion", localNames, scope, filePath, language, diagnostics);
        }

        // Only the root term is walked with isTopLevel true. That is what makes an unresolved bare
        // root name a reference error (PROJ0044/PROJ0045) rather than a signal error.
        WalkSvaExpr(sva.Body, localNames, declKind, callables, scope, filePath, language, diagnostics, isTopLevel: true);
    }

    /// <summary>Structural clocking-event check: each named signal must be a local name or resolve against
    /// the scope.</summary>
    private static void CheckClockingEvent(
        SvaClockingEventSyntax clk,
        IReadOnlySet<string> localNames,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // The first signal is always checked. The second only when the clocking event has one.
        CheckClockSignal(clk.SignalName, clk.SignalLine, clk.SignalColumn, localNames, scope, filePath, language, diagnostics);
        if (clk.SecondSignalName != null)
            CheckClockSignal(clk.SecondSignalName, clk.SecondSignalLine, clk.SecondSignalColumn, localNames, scope, filePath, language, diagnostics);
    }

    private static void CheckClockSignal(
        string name,
        int line,
        int col,
        IReadOnlySet<string> localNames,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // Local names pass first, so a clock supplied as a formal is never looked up in scope.
        if (localNames.Contains(name))
            return;
        if (HdlTypeResolver.ResolveTypeName(name, scope) != null)
            return;

        diagnostics.Add(MakeDiagnostic(
            filePath,
            language,
            line,
            col,
            $"Clocking event references '{name}', which is not a declared signal or port in this module.",
            ruleId: "PROJ0048",
            ruleTitle: "Unknown clock signal in clocking event"));
    }

    /// <summary>
    /// PROJ0067: a module-level <c>default clocking &lt;name&gt;;</c> / <c>global clocking &lt;name&gt;;</c>
    /// must name a declared clocking block; an unresolved name is flagged, and any other resolved kind is
    /// flagged with a related location pointing at where that name was declared.
    /// </summary>
    private static void CheckClockingReferences(
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        foreach (var clocking in module.ClockingReferences)
        {
            // A reference the parser left without a name is not reported here.
            if (string.IsNullOrEmpty(clocking.Name))
                continue;

            var keyword = clocking.IsGlobal ? "global clocking" : "default clocking";
            var symbol = moduleScope.Resolve(clocking.Name);
            if (symbol == null)
            {
                diagnostics.Add(MakeDiagnostic(
                    filePath,
                    language,
                    clocking.Line,
                    clocking.Column,
                    $"'{keyword} {clocking.Name};' names no clocking block declared in this scope.",
                    ruleId: "PROJ0067",
                    ruleTitle: "Unresolved clocking block"));
                continue;
            }

            // Only a symbol of kind Clocking satisfies the reference. Any other resolved kind is
            // reported with a pointer to where it is declared.
            if (symbol.Kind == HdlSymbolKind.Clocking)
                continue;

            var diagnostic = MakeDiagnostic(
                filePath,
                language,
                clocking.Line,
                clocking.Column,
                $"'{keyword} {clocking.Name};' requires a clocking block, but '{clocking.Name}' " +
                $"is declared as {DescribeSymbolKind(symbol.Kind)}.",
                ruleId: "PROJ0067",
                ruleTitle: "Unresolved clocking block");
            // The related location takes its line and column from the resolved symbol.
            diagnostic.RelatedLocations.Add(new HdlRelatedLocation(
                Role: "declaration",
                FilePath: filePath,
                Line: symbol.Line,
                Column: symbol.Column,
                Message: $"'{clocking.Name}' is declared here."));
            diagnostics.Add(diagnostic);
        }
    }

    /// <summary>Human-readable noun for a non-clocking symbol kind, used by PROJ0067 messages.</summary>
    private static string DescribeSymbolKind(HdlSymbolKind kind) => kind switch
    {
        HdlSymbolKind.Net or HdlSymbolKind.Variable => "a signal",
        HdlSymbolKind.Port => "a port",
        HdlSymbolKind.Parameter or HdlSymbolKind.LocalParam => "a parameter",
        HdlSymbolKind.Property => "a property",
        HdlSymbolKind.Sequence => "a sequence",
        HdlSymbolKind.Instance => "an instance",
        _ => $"a {kind.ToString().ToLowerInvariant()}",
    };

    /// <summary>
    /// Advisory structural clocking-event comparison (PROJ0052): a concurrent assertion with its own
    /// clocking event whose body references exactly one local property by name is compared against that
    /// property's own clocking-event signal. Only when both sides have a clocking event and the signal names
    /// differ is it flagged. This is a structural check only, never a clock-domain-crossing proof, so it
    /// stays warning-only and the message says so.
    /// </summary>
    private static void CheckClockingConsistency(
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // With no module-level property, no assertion can name one, so the whole pass is skipped.
        if (module.Properties.Count == 0)
            return;

        foreach (var assertion in module.ConcurrentAssertions)
        {
            var sva = assertion.Sva;
            if (sva is not { IsStructured: true, ClockingEvent: not null })
                continue;

            // Yields null for anything but a single reference. `p1 and p2`, or a bare boolean like
            // `a && b`, are never compared.
            var refName = TryGetSoleReferenceName(sva.Body);
            if (refName == null)
                continue;

            // Only this module's own properties are searched, first match by ordinal name. A
            // property that exists only in a package leaves the assertion unchecked.
            var targetSva = module.Properties.FirstOrDefault(p => p.Name == refName)?.Sva;
            if (targetSva is not { IsStructured: true, ClockingEvent: not null })
                continue;

            // Only the primary signal names are compared. SecondSignalName plays no part, and
            // identical names with any other differences are not flagged.
            if (!string.Equals(sva.ClockingEvent.SignalName, targetSva.ClockingEvent.SignalName, StringComparison.Ordinal))
            {
                diagnostics.Add(MakeDiagnostic(
                    filePath,
                    language,
                    sva.ClockingEvent.Line,
                    sva.ClockingEvent.Column,
                    $"This assertion clocks on '{sva.ClockingEvent.SignalName}', but property '{refName}' is " +
                    $"declared with its own clocking event on '{targetSva.ClockingEvent.SignalName}'. Structural " +
                    $"check only, not a full clock-domain-crossing proof - verify this is intentional.",
                    ruleId: "PROJ0052",
                    ruleTitle: "Possibly conflicting clocking events"));
            }
        }
    }

    /// <summary>
    /// Returns the referenced name when, once parenthesized groups are unwrapped, the body is exactly one
    /// non-system call or one identifier expression; otherwise null.
    /// </summary>
    private static string? TryGetSoleReferenceName(SvaExprSyntax expr)
    {
        // Peels any number of nested parentheses, so `((p))` yields "p".
        while (expr is SvaGroupExprSyntax group)
            expr = group.Inner;
        if (expr is SvaBooleanExprSyntax { Expression: IdentifierExpressionSyntax id })
            return id.Name;
        if (expr is SvaBooleanExprSyntax { Expression: CallExpressionSyntax { IsSystemCall: false } call })
            return call.Name;
        return null;
    }

    private static readonly HashSet<string> SampledValueFunctions = new(StringComparer.Ordinal)
    {
        "$rose", "$fell", "$stable", "$past",
    };

    /// <summary>
    /// Walks one SVA body node in source order, applying the construct-specific identifier rules.
    /// <paramref name="isTopLevel"/> is kept only through parenthesized groups down to the body's root
    /// term; every operand of any other SVA operator (repetition, delay chains, implication, sequence and
    /// property operators, strength, first_match, abort, quantifiers, property if/case, sequence methods)
    /// is walked with isTopLevel: false.
    /// </summary>
    private static void WalkSvaExpr(
        SvaExprSyntax expr,
        IReadOnlySet<string> localNames,
        string declKind,
        IReadOnlyDictionary<string, SvaCallable> callables,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics,
        bool isTopLevel = false)
    {
        // A null node matches no case, so a missing operand such as an absent else property is a
        // no-op. Any node type not listed is also passed over silently.
        switch (expr)
        {
            case SvaBooleanExprSyntax boolean:
                CheckTerm(boolean.Expression, localNames, declKind, callables, scope, filePath, language, diagnostics, isTopLevel);
                break;

            case SvaGroupExprSyntax group:
                WalkSvaExpr(group.Inner, localNames, declKind, callables, scope, filePath, language, diagnostics, isTopLevel);
                break;

            case SvaRepeatedExprSyntax repeated:
                WalkSvaExpr(repeated.Inner, localNames, declKind, callables, scope, filePath, language, diagnostics);
                CheckRangeBound(repeated.Min, localNames, scope, filePath, language, diagnostics);
                CheckRangeBound(repeated.Max, localNames, scope, filePath, language, diagnostics);
                break;

            case SvaDelayChainExprSyntax chain:
                foreach (var term in chain.Terms)
                    WalkSvaExpr(term, localNames, declKind, callables, scope, filePath, language, diagnostics);
                foreach (var delay in chain.Delays)
                {
                    CheckRangeBound(delay.Min, localNames, scope, filePath, language, diagnostics);
                    CheckRangeBound(delay.Max, localNames, scope, filePath, language, diagnostics);
                }
                break;

            case SvaImplicationExprSyntax implication:
                WalkSvaExpr(implication.Antecedent, localNames, declKind, callables, scope, filePath, language, diagnostics);
                WalkSvaExpr(implication.Consequent, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaSequenceBinaryExprSyntax seqBinary:
                WalkSvaExpr(seqBinary.Left, localNames, declKind, callables, scope, filePath, language, diagnostics);
                WalkSvaExpr(seqBinary.Right, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaFirstMatchExprSyntax firstMatch:
                WalkSvaExpr(firstMatch.Sequence, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaStrengthExprSyntax strength:
                WalkSvaExpr(strength.Inner, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaUnaryPropertySyntax unary:
                WalkSvaExpr(unary.Operand, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaPropertyBinarySyntax propertyBinary:
                WalkSvaExpr(propertyBinary.Left, localNames, declKind, callables, scope, filePath, language, diagnostics);
                WalkSvaExpr(propertyBinary.Right, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaAbortPropertySyntax abort:
                CheckConditionSignals(abort.Condition, localNames, scope, filePath, language, diagnostics);
                WalkSvaExpr(abort.Operand, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            // Bounds are checked before the operand, unlike repetition, where the inner sequence
            // comes first. Diagnostics come out in this walk order.
            case SvaTemporalQuantifierSyntax quantifier:
                CheckRangeBound(quantifier.RangeMin, localNames, scope, filePath, language, diagnostics);
                CheckRangeBound(quantifier.RangeMax, localNames, scope, filePath, language, diagnostics);
                WalkSvaExpr(quantifier.Operand, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaIfPropertySyntax ifProp:
                CheckConditionSignals(ifProp.Condition, localNames, scope, filePath, language, diagnostics);
                WalkSvaExpr(ifProp.ThenProperty, localNames, declKind, callables, scope, filePath, language, diagnostics);
                WalkSvaExpr(ifProp.ElseProperty, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;

            case SvaCasePropertySyntax caseProp:
                CheckConditionSignals(caseProp.Selector, localNames, scope, filePath, language, diagnostics);
                foreach (var item in caseProp.Items)
                {
                    foreach (var itemExpr in item.ItemExpressions)
                        CheckConditionSignals(itemExpr, localNames, scope, filePath, language, diagnostics);
                    WalkSvaExpr(item.Property, localNames, declKind, callables, scope, filePath, language, diagnostics);
                }
                break;

            // The receiver of .triggered/.ended names a sequence; it is checked like any other nested term.
            case SvaSequenceMethodSyntax method:
                WalkSvaExpr(method.Receiver, localNames, declKind, callables, scope, filePath, language, diagnostics);
                break;
        }
    }

    /// <summary>A condition expression's plain non-local identifier references, with no sequence/property
    /// resolution of their own.</summary>
    private static void CheckConditionSignals(
        ExpressionSyntax? expr,
        IReadOnlySet<string> localNames,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        if (expr == null)
            return;

        foreach (var (name, line, column) in CollectIdentifiers(expr))
            CheckPlainSignal(name, line, column, context: "assertion", localNames, scope, filePath, language, diagnostics);
    }

    /// <summary>A repetition/delay/quantifier range bound: each identifier it names must resolve against
    /// the same signals/parameters any other SVA reference may.</summary>
    private static void CheckRangeBound(
        ExpressionSyntax? expr,
        IReadOnlySet<string> localNames,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        if (expr == null)
            return;

        foreach (var (name, line, column) in CollectIdentifiers(expr))
            CheckPlainSignal(name, line, column, context: "repetition/delay range", localNames, scope, filePath, language, diagnostics);
    }

    /// <summary>
    /// Checks one SVA body term. A term that is neither an identifier nor a non-system call has each of its
    /// identifiers checked as a plain signal. Otherwise the call's arguments are checked as plain signals, a
    /// call to a known property/sequence has its argument count checked (PROJ0064/PROJ0066), and the name
    /// itself must be local or resolve in scope; a property referenced from a sequence is flagged
    /// (PROJ0049). An unresolved name is a plain signal error (PROJ0046) when it is a nested bare
    /// identifier, and an unresolved property/sequence reference (PROJ0044/PROJ0045) when it is a call or the
    /// body's root term.
    /// </summary>
    private static void CheckTerm(
        ExpressionSyntax expr,
        IReadOnlySet<string> localNames,
        string declKind,
        IReadOnlyDictionary<string, SvaCallable> callables,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics,
        bool isTopLevel = false)
    {
        // A system call yields null here, so it falls into the branch below. There only its
        // arguments are checked: `$rose(req)` checks `req`, and `$rose` itself is never looked up.
        var nameRef = expr switch
        {
            IdentifierExpressionSyntax id => (Name: id.Name, Line: id.Line, Column: id.Column),
            CallExpressionSyntax { IsSystemCall: false } call => (Name: call.Name, Line: call.Line, Column: call.Column),
            _ => ((string Name, int Line, int Column)?)null,
        };

        if (nameRef == null)
        {
            // Not a plain name or user call: every identifier in it is checked as a plain signal.
            foreach (var (idName, idLine, idColumn) in CollectIdentifiers(expr))
                CheckPlainSignal(idName, idLine, idColumn, context: "assertion", localNames, scope, filePath, language, diagnostics);
            return;
        }

        var (name, line, column) = nameRef.Value;
        var isCall = expr is CallExpressionSyntax;

        // Arguments are checked as plain signals whether or not the callee itself resolves. So a
        // call to an unknown name can report both its arguments and itself.
        if (expr is CallExpressionSyntax callExpr)
        {
            foreach (var arg in callExpr.Arguments)
                foreach (var (argName, argLine, argColumn) in CollectIdentifiers(arg))
                    CheckPlainSignal(argName, argLine, argColumn, context: "assertion", localNames, scope, filePath, language, diagnostics);
        }

        // The count check runs before the local-name lookup below. So a call whose name is also a
        // local formal is still checked against a same-named declaration in `callables`. Only
        // non-system calls reach here.
        if (isCall && expr is CallExpressionSyntax callableCall && callables.TryGetValue(name, out var callableDecl))
        {
            var kind = callableDecl.IsSequence ? "sequence" : "property";
            // Uppercases only the first letter: "sequence" becomes "Sequence".
            var capitalKind = char.ToUpper(kind[0]) + kind[1..];
            var declKindLiteral = callableDecl.IsSequence ? "sequenceDefinition" : "propertyDefinition";

            // More arguments than formals gives PROJ0064; otherwise too few required ones gives
            // PROJ0066, so a call never gets both. Example: formals (a, b=1) have FormalCount 2
            // and RequiredCount 1. Three arguments gives PROJ0064, none gives PROJ0066, and one or
            // two gives nothing.
            if (callableCall.Arguments.Count > callableDecl.FormalCount)
            {
                var diag = MakeDiagnostic(
                    filePath,
                    language,
                    line,
                    column,
                    $"{capitalKind} '{name}' is passed {callableCall.Arguments.Count} argument(s), " +
                    $"but declares only {callableDecl.FormalCount} formal(s).",
                    ruleId: "PROJ0064",
                    ruleTitle: "Sequence/property argument count mismatch");
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    Role: declKindLiteral,
                    FilePath: filePath,
                    Line: callableDecl.DeclLine,
                    Column: callableDecl.DeclColumn,
                    Message: $"{capitalKind} '{name}' declared here with {callableDecl.FormalCount} formal(s)."));
                diagnostics.Add(diag);
            }
            else if (callableCall.Arguments.Count < callableDecl.RequiredCount)
            {
                // The wording depends on whether some formals have defaults. Example: FormalCount
                // 3 and RequiredCount 2 reads "2 of its 3 formal(s) have no default"; with
                // RequiredCount 3 it reads "none of which have defaults".
                var requirement = callableDecl.FormalCount - callableDecl.RequiredCount > 0
                    ? $"{callableDecl.RequiredCount} of its {callableDecl.FormalCount} formal(s) have no default and must be supplied"
                    : $"it declares {callableDecl.FormalCount} formal(s), none of which have defaults";
                var diag = MakeDiagnostic(
                    filePath,
                    language,
                    line,
                    column,
                    $"{capitalKind} '{name}' is passed {callableCall.Arguments.Count} argument(s), but {requirement}.",
                    ruleId: "PROJ0066",
                    ruleTitle: "Missing required sequence/property argument");
                diag.RelatedLocations.Add(new HdlRelatedLocation(
                    Role: declKindLiteral,
                    FilePath: filePath,
                    Line: callableDecl.DeclLine,
                    Column: callableDecl.DeclColumn,
                    Message: $"{capitalKind} '{name}' declared here with {callableDecl.RequiredCount} required formal(s)."));
                diagnostics.Add(diag);
            }
        }

        // A local name ends the check: no scope lookup and no PROJ0049.
        if (localNames.Contains(name))
            return;

        var resolved = HdlTypeResolver.ResolveTypeName(name, scope);
        if (resolved != null)
        {
            // Only a sequence body referencing a property is flagged. Every other resolved kind,
            // in any body, passes silently.
            if (declKind == "sequence" && resolved.Kind == HdlSymbolKind.Property)
                diagnostics.Add(MakeDiagnostic(filePath, language, line, column,
                    $"'{name}' is a property, but is referenced here where only a sequence is allowed.",
                    ruleId: "PROJ0049",
                    ruleTitle: "Property/sequence reference kind mismatch"));
            return;
        }

        // A nested bare identifier goes through the plain-signal check with context "assertion".
        // That check always reports PROJ0046 here, never PROJ0047, since the name was already
        // found neither local nor in scope.
        if (!isCall && !isTopLevel)
        {
            // An undefined bare identifier, outside any call and not the body's own root term, gets the
            // plain signal rule (PROJ0046) rather than the reference rule.
            CheckPlainSignal(name, line, column, context: "assertion", localNames, scope, filePath, language, diagnostics);
            return;
        }

        // Sequence bodies report PROJ0045. Property and assertion bodies both report PROJ0044.
        var resolutionRuleId = declKind == "sequence" ? "PROJ0045" : "PROJ0044";
        var resolutionRuleTitle = declKind == "sequence" ? "Unresolved sequence reference" : "Unresolved property reference";
        diagnostics.Add(MakeDiagnostic(filePath, language, line, column,
            $"'{name}' does not resolve to a declared signal, property, or sequence in this module.",
            ruleId: resolutionRuleId,
            ruleTitle: resolutionRuleTitle));
    }

    /// <summary>Check for a plain identifier: a local name or one that resolves in scope passes; anything
    /// else is flagged (PROJ0047 inside a disable-iff clause, PROJ0046 otherwise).</summary>
    private static void CheckPlainSignal(
        string name,
        int line,
        int col,
        string context,
        IReadOnlySet<string> localNames,
        HdlScope scope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        if (localNames.Contains(name))
            return;
        if (HdlTypeResolver.ResolveTypeName(name, scope) != null)
            return;

        // Only the "disable iff" context maps to PROJ0047. "assertion" and "repetition/delay
        // range" both give PROJ0046.
        var ruleId = context == "disable iff" ? "PROJ0047" : "PROJ0046";
        var ruleTitle = context == "disable iff" ? "Unknown signal inside disable iff" : "Unknown signal reference inside assertion";
        diagnostics.Add(MakeDiagnostic(
            filePath,
            language,
            line,
            col,
            $"'{name}' is not a declared signal, port, or parameter in this module.",
            ruleId: ruleId,
            ruleTitle: ruleTitle));
    }

    /// <summary>Collects every identifier-like reference in an expression tree, descending every composite
    /// expression type the parser can produce, including indexed part-selects. A non-system call yields its
    /// own name; every call, system calls included, has its arguments descended.</summary>
    private static IEnumerable<(string Name, int Line, int Column)> CollectIdentifiers(ExpressionSyntax expr)
    {
        // Literals and any unlisted node yield nothing. A name used twice is yielded twice, and
        // each occurrence is reported separately.
        switch (expr)
        {
            case IdentifierExpressionSyntax id:
                yield return (id.Name, id.Line, id.Column);
                break;
            // A user call yields its own name plus its arguments' names. `f(a)` gives f and a,
            // while `$past(a, 2)` gives only a.
            case CallExpressionSyntax call:
                if (!call.IsSystemCall)
                    yield return (call.Name, call.Line, call.Column);
                foreach (var arg in call.Arguments)
                    foreach (var got in CollectIdentifiers(arg))
                        yield return got;
                break;
            case UnaryExpressionSyntax unary:
                foreach (var got in CollectIdentifiers(unary.Operand))
                    yield return got;
                break;
            case BinaryExpressionSyntax bin:
                foreach (var got in CollectIdentifiers(bin.Left))
                    yield return got;
                foreach (var got in CollectIdentifiers(bin.Right))
                    yield return got;
                break;
            case ConditionalExpressionSyntax cond:
                foreach (var got in CollectIdentifiers(cond.Condition))
                    yield return got;
                foreach (var got in CollectIdentifiers(cond.TrueExpression))
                    yield return got;
                foreach (var got in CollectIdentifiers(cond.FalseExpression))
                    yield return got;
                break;
            case ConcatenationExpressionSyntax concat:
                foreach (var item in concat.Items)
                    foreach (var got in CollectIdentifiers(item))
                        yield return got;
                break;
            case ReplicationExpressionSyntax repl:
                foreach (var got in CollectIdentifiers(repl.Count))
                    yield return got;
                foreach (var got in CollectIdentifiers(repl.Body))
                    yield return got;
                break;
            case CastExpressionSyntax cast:
                foreach (var got in CollectIdentifiers(cast.Operand))
                    yield return got;
                break;
            case StreamingConcatenationExpressionSyntax stream:
                foreach (var got in CollectIdentifiers(stream.Items))
                    yield return got;
                break;
            case BitSelectExpressionSyntax bs:
                foreach (var got in CollectIdentifiers(bs.Target))
                    yield return got;
                foreach (var got in CollectIdentifiers(bs.Index))
                    yield return got;
                break;
            case PartSelectExpressionSyntax ps:
                foreach (var got in CollectIdentifiers(ps.Target))
                    yield return got;
                foreach (var got in CollectIdentifiers(ps.Msb))
                    yield return got;
                foreach (var got in CollectIdentifiers(ps.Lsb))
                    yield return got;
                break;
            case IndexedPartSelectExpressionSyntax ip:
                foreach (var got in CollectIdentifiers(ip.Target))
                    yield return got;
                foreach (var got in CollectIdentifiers(ip.Base))
                    yield return got;
                foreach (var got in CollectIdentifiers(ip.Width))
                    yield return got;
                break;
            case ParenthesizedExpressionSyntax paren:
                foreach (var got in CollectIdentifiers(paren.Inner))
                    yield return got;
                break;
        }
    }

    /// <summary>Builds a <c>Warning</c>-severity <see cref="HdlSyntaxError"/> for <paramref name="ruleId"/>,
    /// attributed to the semantic analyzer, with the catalog entry's suggestion when it has one.</summary>
    private static HdlSyntaxError MakeDiagnostic(
        string filePath,
        RtlLanguage language,
        int line,
        int column,
        string message,
        string ruleId,
        string ruleTitle)
    {
        // Linear search per diagnostic. A rule with no catalog entry gets an empty suggestion.
        var entry = HdlProjectDiagnosticCatalog.Entries.FirstOrDefault(e => e.RuleId == ruleId);
        var suggestion = entry?.Suggestion ?? "";
        return new HdlSyntaxError(
            filePath,
            language,
            line,
            column,
            message,
            HdlDiagnosticSeverity.Warning)
        {
            RuleId = ruleId,
            InternalId = ruleId,
            RuleTitle = ruleTitle,
            RuleSuggestion = suggestion.Length > 0 ? suggestion : null,
            SourceStage = HdlDiagnosticSourceStage.SemanticAnalyzer,
        };
    }
}
