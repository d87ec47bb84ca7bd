/*
 * Reports case statements that have no default branch and whose labels leave some selector values
 * unhandled, as HDLR0005 warnings. Analyze visits each procedural block of each module that has a
 * scope. WalkForCaseStatements finds every case statement, including nested ones, and hands each
 * to AnalyzeCaseStatement. That method drops cases that cannot be checked or that have a default
 * branch. It then asks ComputeCoverage, which tries enum-member coverage first and falls back to
 * bit-pattern coverage of the selector width. The result feeds the sentence and suggestion
 * builders, and a latch-risk sentence is added for combinational blocks.
 */
using TalnoLor.HdlEngine.RuleEngine;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

internal static class HdlIncompleteCaseAnalyzer
{
    /// <summary>
    /// Selectors wider than this are not enumerated value by value. At 16 bits the space is already
    /// 65,536 values, which CountCoveredExact walks once for every pattern it is given.
    /// </summary>
    internal const int MaxExactEnumerationWidth = 16;

    /// <summary>
    /// Upper bound on the missing values requested for the message. Once the collected list reaches
    /// this size, the true total is found by counting covered values instead.
    /// </summary>
    private const int MaxMissingValuesToCollect = 64;

    /// <summary>
    /// Returns one warning per incomplete case statement. Modules without an entry in
    /// symbols.ModuleScopes are skipped, because label evaluation and type resolution both need a
    /// scope. Cancellation is checked once per module.
    /// </summary>
    public static List<HdlSyntaxError> Analyze(
        ParseResult parse,
        SymbolTableResult symbols,
        string filePath,
        RtlLanguage language,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<HdlSyntaxError>();

        foreach (ModuleDeclarationSyntax module in parse.Modules)
        {
            cancellationToken.ThrowIfCancellationRequested();

            symbols.ModuleScopes.TryGetValue(module.Name, out HdlScope? moduleScope);
            if (moduleScope is null)
                continue;

            foreach (ProceduralBlockSyntax block in module.ProceduralBlocks)
            {
                if (block.Body is null)
                    continue;

                // The block kind is computed once per block and shared by every case found inside
                // it. It only decides whether the latch-risk sentence can appear.
                RtlBlockKind blockKind = HdlRtlAnalyzer.ClassifyBlock(block);

                IReadOnlyList<StatementSyntax> statements = HdlRtlAnalyzer.GetDirectStatements(block.Body);
                // The callback receives the statement list that holds the case and the case's
                // index in it. The latch check uses these to look at earlier statements in the
                // same list.
                WalkForCaseStatements(statements, (caseStmt, siblings, index) =>
                {
                    AnalyzeCaseStatement(caseStmt, siblings, index, blockKind, module, moduleScope, filePath, language, diagnostics);
                });
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Depth-first recursion over statement lists. onCase is invoked with the exact list and index
    /// where each case statement sits, so nested cases get their own local sibling list. Statement
    /// kinds not matched below are passed over without recursion.
    /// </summary>
    internal static void WalkForCaseStatements(
        IReadOnlyList<StatementSyntax> statements,
        Action<CaseStatementSyntax, IReadOnlyList<StatementSyntax>, int> onCase)
    {
        for (int i = 0; i < statements.Count; i++)
        {
            StatementSyntax statement = statements[i];
            switch (statement)
            {
                case CaseStatementSyntax caseStmt:
                    // The callback fires before the case items are descended into, so an outer
                    // case is analyzed before any case nested inside its items.
                    onCase(caseStmt, statements, i);
                    foreach (CaseItemSyntax item in caseStmt.CaseItems)
                    {
                        if (item.Statement is not null)
                            WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(item.Statement), onCase);
                    }
                    break;
                case BlockStatementSyntax block:
                    // A block's Statements list is walked directly, making it the sibling list for
                    // cases inside the block.
                    WalkForCaseStatements(block.Statements, onCase);
                    break;
                case IfStatementSyntax ifStmt:
                    if (ifStmt.ThenStatement is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(ifStmt.ThenStatement), onCase);
                    if (ifStmt.ElseStatement is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(ifStmt.ElseStatement), onCase);
                    break;
                case ForStatementSyntax forStmt:
                    if (forStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(forStmt.Body), onCase);
                    break;
                case WhileStatementSyntax whileStmt:
                    if (whileStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(whileStmt.Body), onCase);
                    break;
                case RepeatStatementSyntax repeatStmt:
                    if (repeatStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(repeatStmt.Body), onCase);
                    break;
                case ForeverStatementSyntax foreverStmt:
                    if (foreverStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(foreverStmt.Body), onCase);
                    break;
                case ForeachStatementSyntax foreachStmt:
                    if (foreachStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(foreachStmt.Body), onCase);
                    break;
                case EventControlStatementSyntax eventControl:
                    if (eventControl.Statement is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(eventControl.Statement), onCase);
                    break;
                case WaitStatementSyntax waitStmt:
                    if (waitStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(waitStmt.Body), onCase);
                    break;
                case DoWhileStatementSyntax doWhileStmt:
                    if (doWhileStmt.Body is not null)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(doWhileStmt.Body), onCase);
                    break;
                case ForkJoinStatementSyntax forkStmt:
                    // Each fork branch is walked as its own list, so a case in one branch never
                    // sees statements of another branch as siblings.
                    foreach (StatementSyntax child in forkStmt.Statements)
                        WalkForCaseStatements(HdlRtlAnalyzer.GetDirectStatements(child), onCase);
                    break;
            }
        }
    }

    /// <summary>
    /// Adds at most one diagnostic for the given case statement, and only when coverage is
    /// incomplete and no default exists.
    /// </summary>
    private static void AnalyzeCaseStatement(
        CaseStatementSyntax caseStmt,
        IReadOnlyList<StatementSyntax> siblings,
        int ownIndex,
        RtlBlockKind blockKind,
        ModuleDeclarationSyntax module,
        HdlScope moduleScope,
        string filePath,
        RtlLanguage language,
        List<HdlSyntaxError> diagnostics)
    {
        // Cases with no items, a default item, no selector, or no labels at all are not reported.
        // In the last situation there are no patterns to measure against.
        if (caseStmt.CaseItems.Count == 0)
            return;

        if (caseStmt.CaseItems.Any(i => i.IsDefault))
            return;

        if (caseStmt.SelectorExpression is null)
            return;

        if (caseStmt.CaseItems.All(i => i.LabelExpressions.Count == 0))
            return;

        CoverageResult coverage = ComputeCoverage(caseStmt, moduleScope);

        if (coverage.IsFullyCovered)
            return;

        string selectorText = HdlCaseCoverageFormatter.DescribeSelector(caseStmt.ExpressionText);
        string flavor = HdlCaseCoverageFormatter.DescribeCaseFlavor(caseStmt.KindText, caseStmt.QualifierText);
        // The capitalized flavor starts the unknown-width and wide-selector sentences.
        string flavorCap = char.ToUpperInvariant(flavor[0]) + flavor[1..];
        string flavorShort = HdlCaseCoverageFormatter.DescribeCaseFlavorShort(caseStmt.KindText, caseStmt.QualifierText);

        string coverageSentence = BuildCoverageSentence(coverage, selectorText, flavorCap, flavorShort);

        // A null result means no latch risk was found, and the message is just the coverage
        // sentence.
        string? latchSentence = BuildAssignmentRiskSentence(caseStmt, siblings, ownIndex, blockKind);

        string message = latchSentence is null
            ? coverageSentence
            : coverageSentence + " " + latchSentence;

        string suggestion = BuildSuggestion(coverage, hasLatchRisk: latchSentence is not null);

        // Any language other than SystemVerilog gets the Verilog rule id and standard.
        string ruleId = language == RtlLanguage.SystemVerilog ? "SV1800_0124" : "V1364_0059";
        string standard = language == RtlLanguage.SystemVerilog
            ? "systemverilog"
            : "verilog";

        // The registry lookup can yield null. The ?. accesses then leave the title, category and
        // standard null while the diagnostic is still emitted.
        var rule = HdlRuleRegistry.GetRuleById(ruleId, standard);

        // The warning is anchored at the case statement's own line and column. Message carries the
        // "RTL: [HDLR0005]" prefix, and Details keeps the bare text.
        diagnostics.Add(new HdlSyntaxError(
            filePath,
            language,
            caseStmt.Line,
            caseStmt.Column,
            "RTL: [HDLR0005] " + message,
            HdlDiagnosticSeverity.Warning)
        {
            InternalId = "HDLR0005",
            RuleId = ruleId,
            RuleTitle = rule?.SafeTitle,
            RuleSuggestion = suggestion,
            RuleCategory = rule?.SafeCategory,
            RuleStandard = rule?.SafeStandard,
            SourceStage = HdlDiagnosticSourceStage.LintAnalyzer,
            Details = message
        });
    }

    /// <summary>
    /// Enum coverage takes priority. Otherwise each label becomes a bit pattern over the selector
    /// width and the patterns are checked against the whole 2^width space.
    /// </summary>
    private static CoverageResult ComputeCoverage(CaseStatementSyntax caseStmt, HdlScope moduleScope)
    {
        if (TryComputeEnumCoverage(caseStmt, moduleScope, out CoverageResult enumResult))
        {
            return enumResult;
        }

        HdlExpressionInfo selectorInfo = HdlTypeResolver.ResolveExpressionType(caseStmt.SelectorExpression, moduleScope);
        // Unknown or non-positive widths are treated as not covered. BuildCoverageSentence reports
        // them with the unknown-width wording.
        if (!selectorInfo.Width.IsKnown)
        {
            return new CoverageResult { IsFullyCovered = false, WidthKnown = false };
        }

        int width = selectorInfo.Width.BitWidth;
        if (width <= 0)
        {
            return new CoverageResult { IsFullyCovered = false, WidthKnown = false };
        }

        // The case kind is compared case-insensitively, and these flags tell the literal parser
        // which case kind it is parsing for.
        bool isCaseZ = string.Equals(caseStmt.KindText, "casez", StringComparison.OrdinalIgnoreCase);
        bool isCaseX = string.Equals(caseStmt.KindText, "casex", StringComparison.OrdinalIgnoreCase);

        var patterns = new List<HdlCaseCoverageAnalyzer.BitPattern>();

        foreach (CaseItemSyntax item in caseStmt.CaseItems)
        {
            if (item.IsDefault || item.LabelExpressions.Count == 0)
                continue;

            foreach (ExpressionSyntax label in item.LabelExpressions)
            {
                HdlCaseCoverageAnalyzer.BitPattern? pattern = null;

                // Only based integer literals are parsed as patterns. Other labels, and literals
                // the parser rejects, fall back to constant evaluation as an exact value.
                if (label is LiteralExpressionSyntax literal
                    && literal.Token.Kind == TokenKind.BasedIntegerLiteral)
                {
                    pattern = HdlCaseCoverageAnalyzer.TryParseLiteralPattern(
                        literal.Token.Text, isCaseZ, isCaseX, width);
                }

                if (pattern is null)
                {
                    HdlResolvedValue resolved = HdlConstantEvaluator.Evaluate(label, moduleScope);
                    if (!resolved.IsKnown)
                    {
                        // A label that cannot be evaluated adds no coverage, so the case may be
                        // reported even if that label would have covered the remaining values.
                        continue;
                    }

                    pattern = HdlCaseCoverageAnalyzer.ExactValue(resolved.Value, width);
                }

                patterns.Add(pattern.Value);
                // A zero mask compares no bits, so the pattern matches every value (see
                // CountCoveredExact). Coverage is then complete regardless of width or the other
                // labels.
                if (pattern.Value.Mask == 0UL)
                {
                    return new CoverageResult { IsFullyCovered = true, WidthKnown = true, Width = width };
                }
            }
        }

        // The width limit is checked only after patterns are collected, so a match-all label still
        // counts as full coverage even on a wide selector. Other wide selectors are reported
        // without a list of missing values.
        if (width > MaxExactEnumerationWidth)
        {
            return new CoverageResult
            {
                IsFullyCovered = false,
                WidthKnown = true,
                Width = width,
                IsWide = true
            };
        }

        if (HdlCaseCoverageAnalyzer.IsFullyCovered(patterns, width))
        {
            return new CoverageResult { IsFullyCovered = true, WidthKnown = true, Width = width };
        }

        List<ulong> missing = HdlCaseCoverageAnalyzer.FindMissingValues(
            patterns, width, MaxMissingValuesToCollect);

        // Width is at most 16 here, so the shift stays small.
        long spaceSize = 1L << width;
        // If fewer values than the cap came back, the list is complete and its length is the
        // total. For example, a 4-bit selector with labels 0 to 12 has 3 missing. Otherwise the
        // total is recounted. For example, an 8-bit selector whose patterns cover 100 values gives
        // 256 − 100 = 156.
        long totalMissing = missing.Count < MaxMissingValuesToCollect
            ? missing.Count
            : spaceSize - CountCoveredExact(patterns, width);

        return new CoverageResult
        {
            IsFullyCovered = false,
            WidthKnown = true,
            Width = width,
            MissingValues = missing,
            TotalMissingCount = totalMissing
        };
    }

    /// <summary>
    /// Counts values matched by at least one pattern. A value matches when it agrees with the
    /// pattern on every masked bit. The break stops overlapping patterns from counting a value
    /// twice. Cost is 2^width times the pattern count.
    /// </summary>
    private static long CountCoveredExact(IReadOnlyList<HdlCaseCoverageAnalyzer.BitPattern> patterns, int width)
    {
        long count = 0;
        ulong totalCount = 1UL << width;
        for (ulong value = 0; value < totalCount; value++)
        {
            foreach (HdlCaseCoverageAnalyzer.BitPattern p in patterns)
            {
                if ((value & p.Mask) == (p.Value & p.Mask))
                {
                    count++;
                    break;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Succeeds only when the selector is a plain identifier whose declared type text resolves to
    /// an enum symbol with at least one literal whose values can all be computed. Returning false
    /// sends ComputeCoverage to the bit-pattern path.
    /// </summary>
    private static bool TryComputeEnumCoverage(
        CaseStatementSyntax caseStmt,
        HdlScope moduleScope,
        out CoverageResult result)
    {
        result = new CoverageResult();

        if (caseStmt.SelectorExpression is not IdentifierExpressionSyntax selectorIdentifier)
            return false;

        HdlSymbol? selectorSymbol = moduleScope.Resolve(selectorIdentifier.Name);
        if (selectorSymbol is null || string.IsNullOrEmpty(selectorSymbol.DataTypeText))
            return false;

        HdlSymbol? enumTypeSym = HdlTypeResolver.ResolveTypeName(selectorSymbol.DataTypeText, moduleScope);
        if (enumTypeSym is null || enumTypeSym.Kind != HdlSymbolKind.Enum)
            return false;

        List<HdlSymbol> literalsInOrder = FindEnumLiterals(moduleScope, selectorSymbol.DataTypeText);
        if (literalsInOrder.Count == 0)
            return false;

        if (!TryComputeEnumMemberValues(literalsInOrder, moduleScope, out Dictionary<string, long> memberValue))
            return false;

        var coveredValues = new HashSet<long>();
        foreach (CaseItemSyntax item in caseStmt.CaseItems)
        {
            if (item.IsDefault)
                continue;

            foreach (ExpressionSyntax label in item.LabelExpressions)
            {
                // A label naming an enum member uses that member's computed value. Other labels
                // are evaluated as constants, and unresolvable ones are ignored. Coverage is
                // tracked by value, so a label naming an alias covers every member sharing that
                // value.
                if (label is IdentifierExpressionSyntax id
                    && memberValue.TryGetValue(id.Name, out long value))
                {
                    coveredValues.Add(value);
                    continue;
                }

                HdlResolvedValue resolved = HdlConstantEvaluator.Evaluate(label, moduleScope);
                if (resolved.IsKnown)
                    coveredValues.Add(resolved.Value);
            }
        }

        // Members sharing a value are reported once, under the first such member in literal order.
        // With A=0, B=1, C=1 and only an A label, just B is listed.
        var reported = new HashSet<long>();
        var missingOrdered = new List<string>();
        foreach (HdlSymbol literal in literalsInOrder)
        {
            long value = memberValue[literal.Name];
            if (coveredValues.Contains(value))
                continue;
            if (!reported.Add(value))
                continue;
            missingOrdered.Add(literal.Name);
        }

        // Width is left at zero here because enum messages do not mention it.
        result = new CoverageResult
        {
            IsFullyCovered = missingOrdered.Count == 0,
            WidthKnown = true,
            IsEnumSelector = true,
            MissingEnumMembers = missingOrdered
        };
        return true;
    }

    /// <summary>
    /// Collects enum literals whose type text equals enumTypeName exactly. The search starts in the
    /// given scope and moves outward through parents, appending inner-scope symbols before outer
    /// ones. This order drives the implicit numbering in TryComputeEnumMemberValues.
    /// </summary>
    internal static List<HdlSymbol> FindEnumLiterals(HdlScope scope, string enumTypeName)
    {
        var literals = new List<HdlSymbol>();
        for (HdlScope? current = scope; current is not null; current = current.Parent)
        {
            foreach (HdlSymbol symbol in current.Symbols)
            {
                if (symbol.Kind == HdlSymbolKind.EnumLiteral && symbol.DataTypeText == enumTypeName)
                {
                    literals.Add(symbol);
                }
            }
        }
        return literals;
    }

    /// <summary>
    /// Assigns each literal its explicit value, or else one more than the previous literal,
    /// starting from 0. For example, A, B=5, C gives 0, 5, 6. A repeated name keeps its last value.
    /// </summary>
    private static bool TryComputeEnumMemberValues(
        List<HdlSymbol> literalsInOrder,
        HdlScope scope,
        out Dictionary<string, long> values)
    {
        values = new Dictionary<string, long>(StringComparer.Ordinal);
        long next = 0;

        foreach (HdlSymbol literal in literalsInOrder)
        {
            long value;
            if (literal.ValueExpression is not null)
            {
                HdlResolvedValue resolved = HdlConstantEvaluator.Evaluate(literal.ValueExpression, scope);
                if (!resolved.IsKnown)
                {
                    // The dictionary is emptied so a failed attempt never returns partial values.
                    values.Clear();
                    return false;
                }
                value = resolved.Value;
            }
            else
            {
                value = next;
            }

            values[literal.Name] = value;
            next = value + 1;
        }

        return true;
    }

    /// <summary>
    /// Returns a sentence only for combinational blocks, naming signals assigned in some case item
    /// but not assigned earlier in the same statement list. Names are sorted ordinally so the
    /// message text is stable.
    /// </summary>
    private static string? BuildAssignmentRiskSentence(
        CaseStatementSyntax caseStmt,
        IReadOnlyList<StatementSyntax> siblings,
        int ownIndex,
        RtlBlockKind blockKind)
    {
        if (blockKind != RtlBlockKind.Combinational)
            return null;

        var assignedInCases = new HashSet<string>(StringComparer.Ordinal);
        foreach (CaseItemSyntax item in caseStmt.CaseItems)
        {
            if (item.Statement is null)
                continue;
            assignedInCases.UnionWith(HdlRtlAnalyzer.CollectBaseNamesAssigned(item.Statement));
        }

        if (assignedInCases.Count == 0)
            return null;

        var priorUnconditional = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < ownIndex; i++)
        {
            // Only plain procedural assignments placed directly before the case in its own list
            // count as prior defaults. An assignment nested inside an earlier if or block does
            // not.
            if (siblings[i] is ProceduralAssignmentSyntax pa)
            {
                string baseName = HdlRtlAnalyzer.ExtractBaseName(pa.LeftText);
                if (!string.IsNullOrEmpty(baseName))
                    priorUnconditional.Add(baseName);
            }
        }

        var uncovered = assignedInCases
            .Where(n => !priorUnconditional.Contains(n))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();

        if (uncovered.Count == 0)
            return null;

        string signalList = HdlCaseCoverageFormatter.JoinWithAnd(
            uncovered.Select(n => $"'{n}'").ToList());
        // The pronoun follows the number of signals, for example "'a' may retain its" versus "'a'
        // and 'b' may retain their".
        string pronounPhrase = uncovered.Count == 1 ? "its" : "their";

        return $"{signalList} may retain {pronounPhrase} previous value for uncovered selector values, " +
               "which can infer latch-like behavior.";
    }

    /// <summary>
    /// Checks run in a fixed priority: enum, then unknown width, then wide selector, then an
    /// explicit list of missing values. The enum sentence does not use the case flavor.
    /// </summary>
    private static string BuildCoverageSentence(CoverageResult coverage, string selectorText, string flavorCap, string flavorShort)
    {
        if (coverage.IsEnumSelector)
        {
            string memberList = HdlCaseCoverageFormatter.FormatMissingEnumMembers(coverage.MissingEnumMembers);
            string memberNoun = coverage.MissingEnumMembers.Count == 1 ? "member" : "members";
            return $"Enum selector '{selectorText}' does not handle {memberNoun} {memberList} " +
                   "and has no default branch.";
        }

        if (!coverage.WidthKnown)
        {
            return $"{flavorCap} selector '{selectorText}' has an unknown width, so complete coverage could not be established. There is no default branch.";
        }

        if (coverage.IsWide)
        {
            return $"{flavorCap} selector '{selectorText}' is {coverage.Width} bits wide, and the listed case " +
                   "items do not cover all possible values. No default branch is present.";
        }

        string valueList = HdlCaseCoverageFormatter.FormatMissingValues(
            coverage.MissingValues, coverage.TotalMissingCount);

        // Width 1 gets the singular "bit".
        return $"{flavorShort} selector '{selectorText}' is {coverage.Width} bit{(coverage.Width == 1 ? "" : "s")} wide. " +
               $"Values {valueList} are not handled and there is no default branch.";
    }

    /// <summary>
    /// The unknown-width case is neither enum nor wide, so it receives the generic missing-values
    /// advice.
    /// </summary>
    private static string BuildSuggestion(CoverageResult coverage, bool hasLatchRisk)
    {
        string coverageSuggestion = coverage.IsEnumSelector
            ? "Add a case item for enum member " +
              $"{HdlCaseCoverageFormatter.FormatMissingEnumMembers(coverage.MissingEnumMembers)}, or add a default branch."
            : coverage.IsWide
                ? "Add a default branch or expand the case patterns to cover the remaining selector space."
                : "Add case items for the missing values, or add a default branch.";

        // Advice about assigning before the case is appended only when a latch-risk sentence was
        // produced.
        if (!hasLatchRisk)
            return coverageSuggestion;

        return coverageSuggestion + " If retaining the previous value is not intended, also assign the affected signal(s) an explicit value before the case statement.";
    }

    /// <summary>
    /// A mutable result holder filled differently per path. The enum path sets MissingEnumMembers.
    /// The exact path sets MissingValues and TotalMissingCount. IsWide is set only for selectors
    /// wider than MaxExactEnumerationWidth.
    /// </summary>
    private sealed class CoverageResult
    {
        public bool IsFullyCovered;
        public bool WidthKnown;
        public int Width;
        public bool IsEnumSelector;
        public List<ulong> MissingValues = [];
        public List<string> MissingEnumMembers = [];
        public long TotalMissingCount;
        public bool IsWide;
    }
}
