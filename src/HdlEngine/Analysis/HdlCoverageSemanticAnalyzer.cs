/*
 * Checks functional-coverage declarations for structural mistakes and appends an error-severity
 * diagnostic for each one it finds. Analyze walks file-scope, package, module and class
 * covergroups, recursing into nested classes, and hands each covergroup to AnalyzeCovergroup
 * together with the scope that owns it. Each covergroup gets a fresh scope that is filled in a
 * fixed order: formals, then coverpoints with their bin scopes, then crosses. A second pass over
 * the items then validates bins, cross items, cross selections and option assignments. The
 * coverpoint-to-bin-scope map returned by the declaration step is what the later binsof checks
 * look bins up in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>
/// Semantic analysis for functional coverage constructs - covergroups,
/// coverpoints, bins, crosses, and coverage options.
///
/// Every covergroup gets a scope created here, declared inside the scope
/// that owns it (file, package, module, or class). Formals, coverpoints,
/// bins, and crosses are declared into that scope, and cross items and
/// cross selections resolve against it.
///
/// Every check below is LOCAL and STRUCTURAL: names declared in THIS
/// covergroup, and ranges whose literal bounds are already inverted. Types
/// of value sets, option value types, and inherited coverpoints are not
/// checked.
/// </summary>
internal static class HdlCoverageSemanticAnalyzer
{
    // -------------------------------------------------------------------
    // option.<name> - covergroup scope (IEEE 1800-2023 §19.7.1 / §19.8.1)
    // -------------------------------------------------------------------

    private enum CoverageOptionScope { Covergroup, Coverpoint, Cross }

    /// <summary>
    /// Maps each name that may follow `option.` to the scopes where it may be set, and is used when
    /// the assignment is not a type option. Because the comparer is ordinal, names are
    /// case-sensitive, so `option.Weight` is reported as unrecognized. For example, `option.name`
    /// inside a coverpoint is found here but only allows Covergroup, so it yields HDLW0095.
    /// </summary>
    private static readonly Dictionary<string, CoverageOptionScope[]> InstanceOptions =
        new(StringComparer.Ordinal)
        {
            ["weight"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["goal"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["name"] = new[] { CoverageOptionScope.Covergroup },
            ["comment"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["at_least"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["detect_overlap"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint },
            ["auto_bin_max"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint },
            ["cross_num_print_missing"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Cross },
            ["per_instance"] = new[] { CoverageOptionScope.Covergroup },
            ["get_inst_coverage"] = new[] { CoverageOptionScope.Covergroup },
        };

    /// <summary>
    /// Has the same shape as InstanceOptions but is consulted for type options. An instance-only
    /// name such as `at_least` is absent here, so writing it as a type option yields HDLW0094
    /// rather than HDLW0095.
    /// </summary>
    private static readonly Dictionary<string, CoverageOptionScope[]> TypeOptions =
        new(StringComparer.Ordinal)
        {
            ["weight"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["goal"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            ["comment"] = new[] { CoverageOptionScope.Covergroup, CoverageOptionScope.Coverpoint, CoverageOptionScope.Cross },
            // `strobe`, `merge_instances`, and `distribute_first` are
            // covergroup-level type options only.
            ["strobe"] = new[] { CoverageOptionScope.Covergroup },
            ["merge_instances"] = new[] { CoverageOptionScope.Covergroup },
            ["distribute_first"] = new[] { CoverageOptionScope.Covergroup },
        };

    /// <summary>
    /// Only appends to `diags` and never clears it. Diagnostics come out in traversal order:
    /// file-scope covergroups, then packages, then modules, then file-scope classes. File-level
    /// items use an empty container name.
    /// </summary>
    public static void Analyze(
        ParseResult parseResult,
        SymbolTableResult symbols,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // File-scope covergroups live in the file scope itself.
        foreach (CovergroupDeclarationSyntax cg in parseResult.FileScopeCovergroups)
            AnalyzeCovergroup(cg, symbols.FileScope, containerName: "", cascade, diags);

        foreach (PackageDeclarationSyntax pkg in parseResult.Packages)
        {
            // A package with no entry in the symbol table's package scopes is skipped entirely, so
            // none of its covergroups or classes produce diagnostics.
            if (!symbols.PackageScopes.TryGetValue(pkg.Name, out HdlScope? pkgScope))
                continue;

            foreach (CovergroupDeclarationSyntax cg in pkg.Covergroups)
                AnalyzeCovergroup(cg, pkgScope, pkg.Name, cascade, diags);

            // Class covergroups are reported under the package name as their container, not the
            // class name.
            foreach (ClassDeclarationSyntax cd in pkg.Classes)
                AnalyzeClassCovergroups(cd, pkgScope, pkg.Name, cascade, diags);
        }

        foreach (ModuleDeclarationSyntax mod in parseResult.Modules)
        {
            // As with packages, a module missing from the module scopes contributes no coverage
            // diagnostics at all.
            if (!symbols.ModuleScopes.TryGetValue(mod.Name, out HdlScope? modScope))
                continue;

            foreach (CovergroupDeclarationSyntax cg in mod.Covergroups)
                AnalyzeCovergroup(cg, modScope, mod.Name, cascade, diags);

            foreach (ClassDeclarationSyntax cd in mod.Classes)
                AnalyzeClassCovergroups(cd, modScope, mod.Name, cascade, diags);
        }

        // File-scope classes run last, after every package and module, and carry the empty
        // container name.
        foreach (ClassDeclarationSyntax cd in parseResult.FileScopeClasses)
            AnalyzeClassCovergroups(cd, symbols.FileScope, "", cascade, diags);
    }

    /// <summary>
    /// Finds the scope a class's body is declared in by looking the class up
    /// in its owner's scope, then analyzes its covergroups and nested classes.
    /// </summary>
    private static void AnalyzeClassCovergroups(
        ClassDeclarationSyntax cd,
        HdlScope declaringScope,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // The class symbol is looked up only locally in the declaring scope. If the symbol is
        // missing or has no ClassScope, the class and all of its nested classes are skipped.
        HdlScope? classScope = declaringScope.FindLocal(cd.Name)?.ClassScope;
        if (classScope is null)
            return;

        foreach (CovergroupDeclarationSyntax cg in cd.Covergroups)
            AnalyzeCovergroup(cg, classScope, containerName, cascade, diags);

        // Nested classes are looked up in the outer class's scope and keep the same containerName.
        // A covergroup in a nested class is therefore reported under the outermost package or
        // module name.
        foreach (ClassDeclarationSyntax nested in cd.NestedClasses)
            AnalyzeClassCovergroups(nested, classScope, containerName, cascade, diags);
    }

    // -------------------------------------------------------------------
    // Covergroup -> coverpoint -> bin / cross
    // -------------------------------------------------------------------

    private static void AnalyzeCovergroup(
        CovergroupDeclarationSyntax cg,
        HdlScope declaringScope,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // The scope is built per call with `declaringScope` as its parent, so everything declared
        // below lives only in this fresh scope.
        var cgScope = new HdlScope(HdlScopeKind.Covergroup, cg.Name, declaringScope);
        DeclareFormals(cg, cgScope, containerName, diags);

        // Every declaration step finishes before the item loop, so a cross or binsof may name a
        // coverpoint that appears later in the source.
        Dictionary<string, HdlScope> coverpointScopes = DeclareCoverpoints(cg, cgScope, containerName, diags);
        // Crosses are declared after coverpoints and formals. The coverpoint map is already
        // complete before any cross is analyzed.
        DeclareCrosses(cg, cgScope, containerName, diags);

        // This second pass visits items in source order. Item kinds other than the three handled
        // here are ignored.
        foreach (CoverageItemSyntax item in cg.Items)
        {
            switch (item)
            {
                case CoverpointDeclarationSyntax cp:
                    AnalyzeCoverpoint(cp, cgScope, coverpointScopes, containerName, cascade, diags);
                    break;
                case CrossDeclarationSyntax cx:
                    AnalyzeCross(cx, cgScope, coverpointScopes, containerName, cascade, diags);
                    break;
                case CoverageOptionAssignmentSyntax opt:
                    ValidateOption(opt, CoverageOptionScope.Covergroup, containerName, diags);
                    break;
            }
        }
    }

    /// <summary>
    /// Covergroup formals (and a formal-list `sample()`'s formals) are
    /// covergroup variables visible to both coverpoints and crosses. A
    /// duplicate name is reported as `HDLW0084`.
    /// </summary>
    private static void DeclareFormals(
        CovergroupDeclarationSyntax cg,
        HdlScope cgScope,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // Header formals come before sample() formals. When a name appears in both lists, the
        // sample() formal is the one reported: `covergroup cg(int a) with function sample(int a)`
        // gives HDLW0084 at the second `a`.
        IEnumerable<CovergroupFormalSyntax> formals = cg.Formals
            .Concat(cg.SampleMethod?.Formals ?? Enumerable.Empty<CovergroupFormalSyntax>());

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (CovergroupFormalSyntax f in formals)
        {
            // An unnamed formal is neither declared nor counted toward duplicates.
            if (string.IsNullOrEmpty(f.Name))
                continue;
            if (!seen.Add(f.Name))
            {
                diags.Add(Diag("HDLW0084",
                    $"Covergroup formal '{f.Name}' is declared more than once.",
                    containerName, f.Line, f.Column));
                // The duplicate is not declared, so the first formal with that name is the one
                // that stays in the scope.
                continue;
            }

            // A formal with no written type is declared with the type text "logic". Duplicates
            // were already filtered by `seen`, so the TryDeclare result is not checked.
            cgScope.TryDeclare(new HdlSymbol(
                    f.Name,
                    HdlSymbolKind.CovergroupFormal,
                    HdlPortDirection.None,
                    f.TypeText.Length > 0 ? f.TypeText : "logic",
                    "",
                    containerName,
                    f.Line,
                    f.Column,
                    "CovergroupFormal",
                    "",
                    false),
                out _);
        }
    }

    /// <summary>
    /// Declares every named coverpoint and its child bin scope. Returns the
    /// coverpoint scopes for `binsof(coverpoint_name)` / option validation.
    /// </summary>
    private static Dictionary<string, HdlScope> DeclareCoverpoints(
        CovergroupDeclarationSyntax cg,
        HdlScope cgScope,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // Only coverpoints that were declared successfully get an entry. An unlabeled coverpoint
        // or a rejected duplicate has no bin scope, so its bins are never declared or looked up.
        var scopes = new Dictionary<string, HdlScope>(StringComparer.Ordinal);

        foreach (CoverageItemSyntax item in cg.Items)
        {
            // Unlabeled coverpoints (null or empty label) are skipped here. They are still
            // analyzed later by AnalyzeCoverpoint.
            if (item is not CoverpointDeclarationSyntax cp || string.IsNullOrEmpty(cp.Label))
                continue;

            var symbol = new HdlSymbol(
                cp.Label!,
                HdlSymbolKind.Coverpoint,
                HdlPortDirection.None,
                "coverpoint",
                "",
                containerName,
                cp.LabelLine,
                cp.LabelColumn,
                "Coverpoint",
                "",
                false);

            // A failed declaration reports HDLW0082 at the later label. The related location is
            // attached only when TryDeclare hands back the existing symbol.
            if (!cgScope.TryDeclare(symbol, out HdlSymbol? existing))
            {
                diags.Add(Diag("HDLW0082",
                    $"Coverpoint '{cp.Label}' is declared more than once in covergroup '{cg.Name}'.",
                    containerName, cp.LabelLine, cp.LabelColumn,
                    relatedDeclaration: existing is null ? null : (existing.Line, existing.Column)));
                // Skipping here means a duplicate coverpoint's bins are never declared and never
                // checked for duplicate names or extra default bins.
                continue;
            }

            // Bins live in their own scope so a bin may share a name with the
            // coverpoint.
            var cpScope = new HdlScope(HdlScopeKind.Covergroup, cp.Label!, cgScope);
            // The map key is the label itself. binsof(name) and selection references look up
            // exactly this string.
            scopes[cp.Label!] = cpScope;
            DeclareBins(cp, cpScope, cg.Name, containerName, diags);
        }

        return scopes;
    }

    private static void DeclareBins(
        CoverpointDeclarationSyntax cp,
        HdlScope binScope,
        string cgName,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // The flag is per coverpoint. For `bins a = default; bins b = default; bins c = default;`,
        // both `b` and `c` get HDLW0092, because the flag stays true after the first default.
        bool defaultSeen = false;
        foreach (CoverageBinSyntax bin in cp.Bins)
        {
            // A coverpoint may declare at most one `default` bin. Only
            // `default`, not `default sequence`, is counted here.
            if (bin.IsDefault && !bin.IsDefaultSequence)
            {
                if (defaultSeen)
                    diags.Add(Diag("HDLW0092",
                        $"Coverpoint '{cp.Label ?? "(anonymous)"}' declares more than one default bin.",
                        containerName, bin.Line, bin.Column));
                defaultSeen = true;
            }

            // An unnamed bin still counts toward the default-bin check above, but it is not
            // declared.
            if (string.IsNullOrEmpty(bin.Name))
                continue;

            // The bin's kind becomes the symbol's type text, so bins, ignore_bins and illegal_bins
            // share one scope and one namespace.
            var symbol = new HdlSymbol(
                bin.Name,
                HdlSymbolKind.CoverageBin,
                HdlPortDirection.None,
                DescribeBinKind(bin),
                "",
                containerName,
                bin.NameLine,
                bin.NameColumn,
                "CoverageBin",
                "",
                false);

            // Because all bin kinds share this scope, a name reused across kinds, such as `bins x`
            // and `ignore_bins x`, reaches the same TryDeclare check.
            if (!binScope.TryDeclare(symbol, out HdlSymbol? existing))
                diags.Add(Diag("HDLW0083",
                    $"Bin '{bin.Name}' is declared more than once in coverpoint " +
                    $"'{cp.Label ?? "(anonymous)"}'.",
                    containerName, bin.NameLine, bin.NameColumn,
                    relatedDeclaration: existing is null ? null : (existing.Line, existing.Column)));
        }
    }

    /// <summary>
    /// Any kind other than ignore_bins or illegal_bins is described as "bins".
    /// </summary>
    private static string DescribeBinKind(CoverageBinSyntax bin) => bin.Kind switch
    {
        CoverageBinKind.IgnoreBins => "ignore_bins",
        CoverageBinKind.IllegalBins => "illegal_bins",
        _ => "bins",
    };

    /// <summary>
    /// Declares every named cross. Must run after `DeclareCoverpoints`: a
    /// cross's item list and `with` selection resolve against the
    /// coverpoints and covergroup variables already in `cgScope`.
    /// </summary>
    private static void DeclareCrosses(
        CovergroupDeclarationSyntax cg,
        HdlScope cgScope,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // Only labeled crosses are declared. Unlabeled crosses are still analyzed later, under the
        // name "(anonymous)" in messages.
        foreach (CoverageItemSyntax item in cg.Items)
        {
            if (item is not CrossDeclarationSyntax cx || string.IsNullOrEmpty(cx.Label))
                continue;

            var symbol = new HdlSymbol(
                cx.Label!,
                HdlSymbolKind.Cross,
                HdlPortDirection.None,
                "cross",
                "",
                containerName,
                cx.LabelLine,
                cx.LabelColumn,
                "Cross",
                "",
                false);

            // The TryDeclare result is discarded, so a repeated cross label adds no diagnostic
            // here.
            cgScope.TryDeclare(symbol, out _);
        }
    }

    // -------------------------------------------------------------------
    // Coverpoint / bin semantics
    // -------------------------------------------------------------------

    private static void AnalyzeCoverpoint(
        CoverpointDeclarationSyntax cp,
        HdlScope cgScope,
        Dictionary<string, HdlScope> coverpointScopes,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // This runs for every coverpoint, labeled or not. Value-set and option checks apply even
        // to coverpoints whose bins were never declared.
        foreach (CoverageBinSyntax bin in cp.Bins)
            ValidateBin(bin, containerName, diags);

        foreach (CoverageOptionAssignmentSyntax opt in cp.Options)
            ValidateOption(opt, CoverageOptionScope.Coverpoint, containerName, diags);
    }

    /// <summary>
    /// Flags an explicit empty value set, and any range written with literal
    /// bounds whose low bound already exceeds its high bound.
    /// </summary>
    private static void ValidateBin(
        CoverageBinSyntax bin,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // A bin with no value set gets no value checks at all.
        if (bin.ValueSet is null)
            return;

        // `bins b = {};` - a value set with no items at all.
        if (bin.ValueSet.Items.Count == 0 && !bin.IsDefault)
        {
            // After an empty-set report the method returns, because there are no ranges left to
            // inspect.
            diags.Add(Diag("HDLW0093",
                $"Bin '{bin.Name}' has an empty value set, so it can never be covered.",
                containerName, bin.ValueSet.Line, bin.ValueSet.Column));
            return;
        }

        // Only ranges whose two bounds are both literals are compared. `[7:3]` gives HDLW0091,
        // `[3:7]` and `[5:5]` pass, and `[a:7]` is skipped.
        foreach (ExpressionSyntax item in bin.ValueSet.Items)
        {
            if (item is not ValueRangeExpressionSyntax r)
                continue;
            if (!TryLiteralValue(r.Low, out long low) || !TryLiteralValue(r.High, out long high))
                continue;
            if (low <= high)
                continue;

            // Each inverted range in one value set gets its own diagnostic at that range's
            // position.
            diags.Add(Diag("HDLW0091",
                $"Bin '{bin.Name}' declares the range [{low}:{high}], whose low bound exceeds its " +
                "high bound, so it can never be covered.",
                containerName, r.Line, r.Column));
        }
    }

    /// <summary>
    /// Returns false, with `value` left at 0, for any non-literal expression or a literal whose
    /// parsed value has no Int64 form.
    /// </summary>
    private static bool TryLiteralValue(ExpressionSyntax e, out long value)
    {
        value = 0;
        if (e is not LiteralExpressionSyntax lit)
            return false;
        long? parsed = HdlConstLiteralParser.ParseToken(lit.Token).ToNullableInt64();
        if (parsed is null)
            return false;
        value = parsed.Value;
        return true;
    }

    // -------------------------------------------------------------------
    // Cross semantics
    // -------------------------------------------------------------------

    private static void AnalyzeCross(
        CrossDeclarationSyntax cx,
        HdlScope cgScope,
        Dictionary<string, HdlScope> coverpointScopes,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // Only a count of exactly one is reported. A cross with no items gets no diagnostic here.
        if (cx.Items.Count == 1)
            diags.Add(Diag("HDLW0087",
                $"Cross '{cx.Label ?? "(anonymous)"}' lists only one item; a cross requires at least two coverage points.",
                containerName, cx.Line, cx.Column));

        // `crossItems` collects the names that are both first-seen and resolvable, in listed
        // order. It can be empty even when items are listed.
        var crossItems = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (CrossItemReferenceSyntax item in cx.Items)
        {
            // A repeated name is reported once per repeat and is not resolved again.
            if (!seen.Add(item.Name))
            {
                diags.Add(Diag("HDLW0086",
                    $"'{item.Name}' is listed more than once in the same cross.",
                    containerName, item.Line, item.Column));
                continue;
            }

            // Names are resolved through the covergroup scope, which already holds the formals and
            // the labels of coverpoints and crosses. A formal can therefore be a valid cross item.
            if (cgScope.Resolve(item.Name) is null)
            {
                // The key combines the container, the covergroup name and the item name, so every
                // repeat of one missing name in the same covergroup presents the same key to the
                // cascade context.
                if (cascade.TryEmitRoot($"cross-item:{containerName}:{cgScope.Name}:{item.Name}"))
                    diags.Add(Diag("HDLW0085",
                        $"Cross item '{item.Name}' does not resolve to a coverpoint or a variable visible in this covergroup.",
                        containerName, item.Line, item.Column));
                continue;
            }

            crossItems.Add(item.Name);
        }

        // Selections are checked after `crossItems` is complete, because HDLW0090 compares against
        // it.
        foreach (CrossBinSyntax crossBin in cx.CrossBins)
            ValidateCrossSelection(crossBin.Selection, cx, crossItems, coverpointScopes,
                containerName, cascade, diags);

        foreach (CoverageOptionAssignmentSyntax opt in cx.Options)
            ValidateOption(opt, CoverageOptionScope.Cross, containerName, diags);
    }

    /// <summary>
    /// Walks a cross bin's selection expression. `crossItems` is the set of
    /// coverpoint names this cross actually crosses; `HDLW0090` compares a
    /// selected coverpoint name against it.
    /// </summary>
    private static void ValidateCrossSelection(
        CrossSelectExpressionSyntax? selection,
        CrossDeclarationSyntax cx,
        List<string> crossItems,
        Dictionary<string, HdlScope> coverpointScopes,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        // A cross bin without a selection expression produces nothing.
        if (selection is null)
            return;

        // Composite nodes recurse into their children, leaf references and binsof are checked, and
        // any other node kind is ignored.
        switch (selection)
        {
            case CrossSelectBinarySyntax bin:
                ValidateCrossSelection(bin.Left, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                ValidateCrossSelection(bin.Right, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                break;
            case CrossSelectUnarySyntax un:
                ValidateCrossSelection(un.Operand, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                break;
            case CrossSelectParenSyntax paren:
                ValidateCrossSelection(paren.Inner, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                break;
            case CrossSelectWithSyntax with:
                ValidateCrossSelection(with.Target, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                // The `with (...)` filter expression itself is not
                // name-checked here.
                break;
            case CrossSelectItemReferenceSyntax r:
                ValidateCrossSelectItemReference(r, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                break;
            case BinsofExpressionSyntax bs:
                ValidateBinsof(bs, cx, crossItems, coverpointScopes,
                    containerName, cascade, diags);
                break;
        }
    }

    private static void ValidateCrossSelectItemReference(
        CrossSelectItemReferenceSyntax r,
        CrossDeclarationSyntax cx,
        List<string> crossItems,
        Dictionary<string, HdlScope> coverpointScopes,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        if (string.IsNullOrEmpty(r.Name))
            return;

        // A name counts as declared if it is a coverpoint label with a bin scope, or a resolved
        // item of this cross such as a formal. Only an unknown name reaches HDLW0088.
        if (!coverpointScopes.ContainsKey(r.Name) && !crossItems.Contains(r.Name))
        {
            if (cascade.TryEmitRoot($"crosssel-item:{containerName}:{cx.Label}:{r.Name}"))
                diags.Add(Diag("HDLW0088",
                    $"Cross selection references coverage item '{r.Name}', which is not declared in this covergroup.",
                    containerName, r.Line, r.Column));
            // After HDLW0088 the HDLW0090 check is skipped, so one bad name gets one diagnostic.
            return;
        }

        // The `Count > 0` guard suppresses HDLW0090 when none of the cross's items resolved. For
        // `c: cross a, b` with coverpoint `d` declared, a selection naming `d` gives HDLW0090.
        if (crossItems.Count > 0 && !crossItems.Contains(r.Name))
            diags.Add(Diag("HDLW0090",
                $"Cross selection references coverpoint '{r.Name}', which is not one of the " +
                $"coverpoints crossed by '{cx.Label ?? "(anonymous)"}'.",
                containerName, r.Line, r.Column));
    }

    /// <summary>
    /// `HDLW0088` - `binsof(coverpoint)` names a coverpoint this covergroup
    /// does not declare. `HDLW0090` - the coverpoint is not one this cross
    /// crosses. `HDLW0089` - `binsof(coverpoint).bin` names a bin the
    /// coverpoint does not declare. Bins inherited from another covergroup
    /// are not looked up.
    /// </summary>
    private static void ValidateBinsof(
        BinsofExpressionSyntax bs,
        CrossDeclarationSyntax cx,
        List<string> crossItems,
        Dictionary<string, HdlScope> coverpointScopes,
        string containerName,
        HdlCascadeSuppressionContext cascade,
        List<HdlSemanticDiagnostic> diags)
    {
        if (string.IsNullOrEmpty(bs.CoverpointName))
            return;

        // This uses the same declared-name test as item references. A cross item that is a formal
        // passes even though it is not a coverpoint.
        if (!coverpointScopes.ContainsKey(bs.CoverpointName) && !crossItems.Contains(bs.CoverpointName))
        {
            // The key uses the cross label, which is null for an anonymous cross, so anonymous
            // crosses in one container share keys for the same name.
            if (cascade.TryEmitRoot($"binsof-cp:{containerName}:{cx.Label}:{bs.CoverpointName}"))
                diags.Add(Diag("HDLW0088",
                    $"'binsof' references coverpoint '{bs.CoverpointName}', which is not declared in this covergroup.",
                    containerName, bs.CoverpointLine, bs.CoverpointColumn));
            return;
        }

        // Unlike the HDLW0088 branch, this does not return. A coverpoint outside the cross still
        // goes on to have its bin name checked.
        if (crossItems.Count > 0 && !crossItems.Contains(bs.CoverpointName))
            diags.Add(Diag("HDLW0090",
                $"'binsof' references coverpoint '{bs.CoverpointName}', which is not one of the " +
                $"coverpoints crossed by '{cx.Label ?? "(anonymous)"}'.",
                containerName, bs.CoverpointLine, bs.CoverpointColumn));

        // Plain `binsof(cp)` with no `.bin` part ends here.
        if (bs.BinName is null)
            return;

        // A name that matched only as a cross item, with no coverpoint bin scope, has nowhere to
        // look bins up, so it is not checked.
        if (!coverpointScopes.TryGetValue(bs.CoverpointName, out HdlScope? declaredScope))
            return;
        // FindLocal searches only this coverpoint's own bin scope. For `binsof(cp.low)`, when `cp`
        // declares only `high`, the result is HDLW0089 at `low`.
        if (declaredScope.FindLocal(bs.BinName) is null)
            diags.Add(Diag("HDLW0089",
                $"Coverpoint '{bs.CoverpointName}' declares no bin named '{bs.BinName}'.",
                containerName, bs.BinLine, bs.BinColumn));
    }

    /// <summary>
    /// `HDLW0094` - an unrecognized `option.<name>`. `HDLW0095` - a known
    /// option used at a scope the LRM does not allow (IEEE 1800-2023
    /// §19.7.1 / §19.8.1).
    /// </summary>
    private static void ValidateOption(
        CoverageOptionAssignmentSyntax opt,
        CoverageOptionScope scope,
        string containerName,
        List<HdlSemanticDiagnostic> diags)
    {
        // An assignment with no option name is ignored.
        if (string.IsNullOrEmpty(opt.OptionName))
            return;

        // The table depends on whether the assignment is a type option, so the same name can be
        // known in one table and unknown in the other.
        Dictionary<string, CoverageOptionScope[]> table = opt.IsTypeOption ? TypeOptions : InstanceOptions;
        if (!table.TryGetValue(opt.OptionName, out CoverageOptionScope[]? allowed))
        {
            diags.Add(Diag("HDLW0094",
                $"'{opt.QualifiedName}' is not a recognized coverage option.",
                containerName, opt.NameLine, opt.NameColumn));
            return;
        }

        // For example, `option.auto_bin_max` inside a cross is found in InstanceOptions but lists
        // only Covergroup and Coverpoint, so the message reads "cannot be set at cross scope".
        if (!allowed.Contains(scope))
            diags.Add(Diag("HDLW0095",
                $"'{opt.QualifiedName}' cannot be set at {Describe(scope)} scope.",
                containerName, opt.NameLine, opt.NameColumn));
    }

    /// <summary>
    /// Any value other than Coverpoint or Cross is described as "covergroup".
    /// </summary>
    private static string Describe(CoverageOptionScope scope) => scope switch
    {
        CoverageOptionScope.Coverpoint => "coverpoint",
        CoverageOptionScope.Cross => "cross",
        _ => "covergroup",
    };

    // -------------------------------------------------------------------
    // Diagnostic construction
    // -------------------------------------------------------------------

    private static HdlSemanticDiagnostic Diag(
        string id,
        string message,
        string containerName,
        int line,
        int column,
        (int line, int col)? relatedDeclaration = null)
        => new(id, SemanticSeverity.Error, message, containerName, line, column,
               relatedDeclaration);
}
