/*
 * Runs project-wide lint over an already built module index and collects every finding into one
 * list of HdlSyntaxError. Analyze first runs the membership checks: CheckUnusedModules reports
 * modules not reachable from the effective top, then hands the same disconnected list to
 * CheckWrongProjectFiles for file-level suspicion. It then runs statement checks on the primary
 * definition of each indexed module name. These statement checks evaluate if conditions and case
 * selectors against the module's own parameter defaults, skipping any expression whose identifiers
 * are overridden at some instantiation. Each diagnostic carries a rule id, a severity and a line
 * chosen by LineOf, or the definition line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>
/// Cross-file lint checks that operate on the assembled <see cref="RtlProjectModuleIndex"/>.
///
/// Two families:
///  - Module membership: identifies modules in the project that are not used to assemble the
///    chip (unreachable from the chip roots) so the user can spot library files accidentally
///    listed or a missing top-level module.
///  - Statement-level: flags `if` / `case` statements whose conditions resolve to a constant
///    (via parameter defaults) and therefore one of their branches is dead code. Conditions
///    that depend on a parameter overridden at any instantiation site are skipped.
///
/// Each diagnostic is attributed to the file where the offending node was authored so the
/// reader can jump straight to the right place.
/// </summary>
internal static class RtlProjectLintAnalyzer
{
    /// <summary>
    /// Membership diagnostics are always placed ahead of statement-level ones in the returned list.
    /// Cancellation is checked only between module names in the statement loop, so the membership
    /// pass runs to completion once started.
    /// </summary>
    public static List<HdlSyntaxError> Analyze(
        RtlProjectModuleIndex index,
        RtlProject project,
        string projectDir,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<HdlSyntaxError>();
        diagnostics.AddRange(AnalyzeProjectMembership(index, project, projectDir));
        foreach (string name in index.DefinitionsByName.Keys)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the primary definition of a name is linted, so other definitions sharing that
            // name get no statement-level checks.
            RtlProjectModuleDefinition? primary = index.GetPrimaryDefinition(name);
            if (primary is null) continue;
            // Modules without a parsed AST, and names listed as IP black boxes, get no
            // statement-level checks.
            if (index.AstByDefinition.TryGetValue(primary, out TalnoLor.HdlEngine.Ast.HdlModuleNode? ast) &&
                !index.IpBlackBoxModules.Contains(name))
            {
                CheckStatementLevelIssues(primary, ast, index, diagnostics);
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// Run only the project-membership checks (disconnected modules). Caller must supply
    /// a complete, unfiltered index — partial indexes (e.g. picker preview) would mark
    /// almost every module as disconnected.
    /// </summary>
    public static List<HdlSyntaxError> AnalyzeProjectMembership(
        RtlProjectModuleIndex index,
        RtlProject project,
        string projectDir)
    {
        var diagnostics = new List<HdlSyntaxError>();
        CheckUnusedModules(index, project, projectDir, diagnostics);
        return diagnostics;
    }

    /// <summary>
    /// Evaluates <c>if</c>/<c>case</c> conditions against the module's own declared
    /// <c>parameter</c> defaults and flags branches that can never execute.
    /// </summary>
    private static void CheckStatementLevelIssues(
        RtlProjectModuleDefinition def,
        HdlModuleNode moduleNode,
        RtlProjectModuleIndex index,
        List<HdlSyntaxError> diagnostics)
    {
        // One defaults map is computed per module and shared by both the if and the case passes.
        IReadOnlyDictionary<string, long?> ownDefaults = RtlProjectElaborationService.GetOwnDefaults(def, index);

        // Each if node yielded by Descendants is checked on its own, so one nested inside a branch
        // already reported as dead can get its own warning.
        foreach (HdlIfStatementNode ifNode in HdlAstQuery.Descendants(moduleNode).OfType<HdlIfStatementNode>())
        {
            CheckUnreachableIf(def, ifNode, ownDefaults, index, diagnostics);
        }

        foreach (HdlCaseStatementNode caseNode in HdlAstQuery.Descendants(moduleNode).OfType<HdlCaseStatementNode>())
        {
            CheckUnreachableCaseItems(def, caseNode, ownDefaults, index, diagnostics);
        }
    }

    /// <summary>
    /// True when any identifier used by <paramref name="expr"/> is given a parameter override
    /// at some instantiation of <paramref name="moduleName"/>; the own defaults then do not
    /// describe every instance.
    /// </summary>
    private static bool IsConditionParameterEverOverridden(
        HdlExpressionAstNode? expr,
        string moduleName,
        RtlProjectModuleIndex index)
    {
        if (expr is null) return false;

        // Ordinal comparison makes the match against override names case-sensitive.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        RtlProjectSemanticAnalyzer.CollectIdentifierNames(expr, identifiers);
        // An expression with no identifiers, such as a literal comparison, can never be
        // overridden, so a constant result from it is always reported.
        if (identifiers.Count == 0) return false;

        // Every instance in every parent is scanned, so the cost grows with the project's total
        // instance count for each constant condition found.
        foreach (List<RtlProjectInstanceReference> instances in index.InstancesByParentModule.Values)
        {
            foreach (RtlProjectInstanceReference instance in instances)
            {
                // Matching is by instance type name only, so one override anywhere disables the
                // warning for every instance; e.g. if (WIDTH > 8) with WIDTH defaulting to 4 is
                // reported until some instance passes WIDTH, after which it is not.
                if (!string.Equals(instance.InstanceType, moduleName, StringComparison.Ordinal)) continue;

                // Instances with no instantiation node or no override name list contribute
                // nothing.
                List<string>? overrideNames = instance.InstantiationNode?.ParameterOverrideNames;
                if (overrideNames is null) continue;

                foreach (string overrideName in overrideNames)
                {
                    if (overrideName is not null && identifiers.Contains(overrideName))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private static void CheckUnreachableIf(
        RtlProjectModuleDefinition def,
        HdlIfStatementNode ifNode,
        IReadOnlyDictionary<string, long?> ownDefaults,
        RtlProjectModuleIndex index,
        List<HdlSyntaxError> diagnostics)
    {
        // A null result means the condition could not be reduced to a constant, and no warning is
        // issued.
        bool? condition = RtlProjectConstantEvaluator.EvaluateCondition(ifNode.ConditionExpression, ownDefaults, null);
        if (!condition.HasValue) return;

        // The instance scan runs only once the condition is known to be constant.
        if (IsConditionParameterEverOverridden(ifNode.ConditionExpression, def.Name, index)) return;

        // An always-true if with no else has no dead code, so nothing is reported.
        if (condition.Value)
        {
            if (ifNode.Else is null) return;

            // The warning points at the else node's own line rather than the if statement's.
            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                def.FilePath, RtlLanguage.Verilog, LineOf(ifNode.Else, def),
                $"Unreachable branch in module '{def.Name}': the 'else' branch can never execute because the 'if' condition is always true.",
                ruleId: "PROJ0028",
                ruleTitle: "Unreachable branch",
                severity: HdlDiagnosticSeverity.Warning));
            return;
        }

        // An always-false condition marks the if branch dead at the if node's line; any else
        // branch is then the live one and is not reported.
        diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
            def.FilePath, RtlLanguage.Verilog, LineOf(ifNode, def),
            $"Unreachable branch in module '{def.Name}': the 'if' branch can never execute because its condition is always false.",
            ruleId: "PROJ0028",
            ruleTitle: "Unreachable branch",
            severity: HdlDiagnosticSeverity.Warning));
    }

    private static void CheckUnreachableCaseItems(
        RtlProjectModuleDefinition def,
        HdlCaseStatementNode caseNode,
        IReadOnlyDictionary<string, long?> ownDefaults,
        RtlProjectModuleIndex index,
        List<HdlSyntaxError> diagnostics)
    {
        // The selector must reduce to a numeric constant; otherwise no item of this case is
        // judged.
        long? selector = RtlProjectConstantEvaluator.Evaluate(caseNode.SelectorExpression, ownDefaults, null);
        if (!selector.HasValue) return;

        if (IsConditionParameterEverOverridden(caseNode.SelectorExpression, def.Name, index)) return;

        // Only equality with the selector is tested per item, so an item repeating the label of an
        // earlier matching item is not flagged here.
        foreach (HdlCaseItemNode item in caseNode.Items)
        {
            // Default items and items without labels can always be reached by this test, so they
            // are skipped.
            if (item.IsDefault || item.LabelExpressions.Count == 0) continue;

            bool matches = false;
            bool allLabelsKnown = true;
            // E.g. with selector 2: labels 0,1 are both known and unequal, so the item is flagged;
            // labels 2,Y stop at the match; labels X,3 stop at the unresolved X and are not
            // flagged even though 3 is known.
            foreach (HdlExpressionAstNode label in item.LabelExpressions)
            {
                long? labelValue = RtlProjectConstantEvaluator.Evaluate(label, ownDefaults, null);
                if (!labelValue.HasValue)
                {
                    allLabelsKnown = false;
                    break;
                }

                if (labelValue.Value == selector.Value)
                {
                    matches = true;
                    break;
                }
            }

            if (allLabelsKnown && !matches)
            {
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    def.FilePath, RtlLanguage.Verilog, LineOf(item, def),
                    $"Unreachable case item in module '{def.Name}': this item can never match because the case " +
                    $"selector's value ({selector.Value}) is constant and known.",
                    ruleId: "PROJ0028",
                    ruleTitle: "Unreachable branch",
                    severity: HdlDiagnosticSeverity.Warning));
            }
        }
    }

    /// <summary>
    /// A start line of zero or less is taken as unknown and falls back to the module definition's
    /// line.
    /// </summary>
    private static int LineOf(HdlAstNode node, RtlProjectModuleDefinition def)
    {
        return node.Span.StartLine <= 0 ? def.Line : node.Span.StartLine;
    }

    private static void CheckUnusedModules(
        RtlProjectModuleIndex index,
        RtlProject project,
        string projectDir,
        List<HdlSyntaxError> diagnostics)
    {
        // Without an effective top module there is nothing to measure reachability against, so no
        // membership diagnostics are produced.
        string? effectiveTop = RtlProjectModuleIndexBuilder.ResolveEffectiveTopModuleName(project, index);
        if (string.IsNullOrEmpty(effectiveTop)) return;

        // A top name with no definition in the index also yields no membership diagnostics.
        if (index.GetPrimaryDefinition(effectiveTop) is null) return;

        List<RtlProjectModuleDefinition> disconnected =
            RtlProjectModuleIndexBuilder.FindDisconnectedModules(project, index, projectDir);
        HashSet<string> libraryOnlyPaths =
            RtlProjectModuleIndexBuilder.LibraryOnlyFilePaths(project, projectDir);

        // IP cores are first-class top-level candidates for standalone verification.
        // Surface the info-level "Library-only module" diagnostic so the user still sees
        // the module in the build output, but skip the "Unused module" warning that fires
        // for any module not reachable from the chip top.
        foreach (RtlProjectModuleDefinition def in disconnected)
        {
            // The library-only test comes first, so a module that is both library-only and an IP
            // component gets the library-only message.
            if (libraryOnlyPaths.Contains(def.FilePath))
            {
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    def.FilePath, RtlLanguage.Verilog, def.Line,
                    $"Module '{def.Name}' is marked library-only, so disconnected-module warnings are suppressed.",
                    ruleId: "PROJ0037", ruleTitle: "Library-only module", severity: HdlDiagnosticSeverity.Info));
            }
            else if (index.ClassifyModule(def.Name) == RtlModuleClassification.IpComponent)
            {
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    def.FilePath, RtlLanguage.Verilog, def.Line,
                    $"Module '{def.Name}' is marked as an IP component and is not instantiated from the " +
                    "selected top module; disconnected-module warnings are suppressed for it.",
                    ruleId: "PROJ0037", ruleTitle: "Library-only module", severity: HdlDiagnosticSeverity.Info));
            }
            else
            {
                // The message shows only the file name, while the diagnostic itself carries the
                // full path.
                string fileName = System.IO.Path.GetFileName(def.FilePath);
                diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                    def.FilePath, RtlLanguage.Verilog, def.Line,
                    $"Module '{def.Name}' in file '{fileName}' is not reachable from the selected top module " +
                    $"('{effectiveTop}'). Connect it through an instance, change the selected top, or mark it " +
                    $"as library-only.",
                    ruleId: "PROJ0027",
                    ruleTitle: "Unused module",
                    severity: HdlDiagnosticSeverity.Warning));
            }
        }

        // File-level warnings are issued in addition to the per-module ones above, not instead of
        // them.
        CheckWrongProjectFiles(index, effectiveTop, disconnected, libraryOnlyPaths, diagnostics);
    }

    private static void CheckWrongProjectFiles(
        RtlProjectModuleIndex index,
        string effectiveTop,
        List<RtlProjectModuleDefinition> disconnected,
        HashSet<string> libraryOnlyPaths,
        List<HdlSyntaxError> diagnostics)
    {
        // The same two exclusions as the per-module warning branch are applied; grouping treats
        // paths differing only in letter case as one file.
        foreach (IGrouping<string, RtlProjectModuleDefinition> fileGroup in disconnected
                     .Where(d => !libraryOnlyPaths.Contains(d.FilePath))
                     .Where(d => index.ClassifyModule(d.Name) != RtlModuleClassification.IpComponent)
                     .GroupBy(d => d.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            string filePath = fileGroup.Key;

            // Files that also declare packages or interfaces are never suspected, whatever their
            // modules' reachability.
            bool fileHasPackages = index.PackagesByName.Values.Any(p =>
                string.Equals(p.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

            bool fileHasInterfaces = index.FilesWithInterfaces.Contains(filePath);

            if (fileHasPackages || fileHasInterfaces)
            {
                continue;
            }

            HashSet<string> fileModuleNames = fileGroup.Select(d => d.Name).ToHashSet(StringComparer.Ordinal);

            // This query is lazy and is enumerated again for each name tested below.
            IEnumerable<string> otherFileModuleNames = index.DefinitionsByName.Values
                .SelectMany(defs => defs)
                .Where(d => !string.Equals(d.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                .Select(d => d.Name)
                .Distinct(StringComparer.Ordinal);

            // Despite the name, this tests whether a module of the same name is defined in another
            // file. E.g. a.v has disconnected fifo and ram: if b.v defines both, a.v is flagged;
            // if ram exists only in a.v, it is not.
            bool allReferencedElsewhere = fileModuleNames.All(n => otherFileModuleNames.Contains(n, StringComparer.Ordinal));

            if (!allReferencedElsewhere)
            {
                continue;
            }

            // The warning is placed at the line of the group's first disconnected definition.
            RtlProjectModuleDefinition firstDef = fileGroup.First();
            string fileName = System.IO.Path.GetFileName(filePath);

            diagnostics.Add(RtlProjectModuleIndexBuilder.MakeDiagnostic(
                filePath, RtlLanguage.Verilog, firstDef.Line,
                $"File '{fileName}' contains modules that are not used by selected top module " +
                $"('{effectiveTop}'). This may be a library file (mark it library-only) or a file " +
                $"that belongs to a different project.",
                ruleId: "PROJ0038",
                ruleTitle: "Wrong-project file suspected",
                severity: HdlDiagnosticSeverity.Warning));
        }
    }
}
