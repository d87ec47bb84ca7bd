/*
 * Builds the project-wide find-references result for a symbol by combining the same-file rows
 * already found with rows from other files in the project module index. Classify picks one of six
 * search kinds, and only design units, ports and parameters declared directly in a module are
 * searched across files. That search runs only when an index is supplied. CollectCrossFile matches
 * the module's definition and walks every instantiation site, adding instantiation,
 * port-connection or parameter-override rows to lists shared with Find. Find then merges and sorts
 * the rows, caps them at RowCap and groups them by file with the declaring file first.
 */
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Inspector;

/// <summary>
/// The project-wide half of find-references. Scans the source files already indexed for the
/// project.
/// </summary>
internal static class ProjectReferenceSearch
{
    /// <summary>
    /// Limit on the merged list. Rows past it are dropped and counted in Truncated. For example, 3
    /// already truncated plus 2050 merged rows gives 2000 kept and Truncated = 53.
    /// </summary>
    private const int RowCap = 2000;

    /// <summary>
    /// Adds the project-wide rows to <paramref name="local"/>'s same-file rows and groups
    /// everything by file.
    /// </summary>
    public static InspectorReferenceSet Find(
        HdlSymbolInfo symbol,
        InspectorReferenceSet local,
        RtlProjectModuleIndex? moduleIndex,
        CancellationToken cancellationToken)
    {
        var notes = new List<string>(2);
        var rows = new List<InspectorReferenceRow>();
        // Uses the declaration's path when it has one, otherwise the symbol's own file. This path
        // decides which definitions can match, which links count as other-file links, and which
        // group leads.
        string declaringFile = DeclaringFileOf(symbol);
        bool projectWide = false;

        switch (Classify(symbol))
        {
            case SearchKind.DesignUnit:
            case SearchKind.Port:
            case SearchKind.Parameter:
                // Without an index no cross-file rows are gathered, so the result keeps
                // IsProjectWide false and only explains how to get more rows.
                if (moduleIndex is null)
                {
                    notes.Add("Instantiations, port connections and parameter overrides in other "
                        + "files are listed after Check Project (Shift+F7).");
                }
                else
                {
                    projectWide = true;
                    CollectCrossFile(symbol, declaringFile, moduleIndex, rows, notes, cancellationToken);
                }
                break;

            case SearchKind.PackageMember:
                notes.Add("Uses of a package member in other files through import are not indexed; "
                    + "only references inside the package's own file are listed.");
                break;

            case SearchKind.Macro:
                notes.Add("Uses of a macro in other files are not indexed; "
                    + "only expansions in this file are listed.");
                break;

            // Reached for ScopeConfined, which covers every port or parameter not declared
            // directly in a module and every other symbol kind.
            default:
                notes.Add("This symbol is visible only inside its declaring scope, so every "
                    + "reference is in this file. Hierarchical references from other modules are "
                    + "not indexed.");
                break;
        }

        var all = new List<InspectorReferenceRow>(local.Rows.Count + rows.Count);
        all.AddRange(local.Rows);
        all.AddRange(rows);
        // Sorting comes before the cap, so the rows kept are the first RowCap in
        // CompareBySourceOrder order, whichever list they came from.
        all.Sort(InspectorReferenceBuilder.CompareBySourceOrder);

        int truncated = local.Truncated;
        if (all.Count > RowCap)
        {
            truncated += all.Count - RowCap;
            all.RemoveRange(RowCap, all.Count - RowCap);
        }

        // Copies the local set and replaces only these properties. Available stays true if the
        // local set had it, or becomes true once any row survives.
        return local with
        {
            Rows = all,
            Groups = GroupByFile(all, declaringFile),
            Notes = notes,
            IsProjectWide = projectWide,
            Truncated = truncated,
            Available = local.Available || all.Count > 0
        };
    }

    /// <summary>
    /// The order of the checks matters. Macro and Module are decided by kind alone, and a "package
    /// " scope wins over kind, so a parameter inside a package is a PackageMember rather than a
    /// Parameter.
    /// </summary>
    private static SearchKind Classify(HdlSymbolInfo symbol)
    {
        if (symbol.Kind == HdlSymbolKind.Macro)
        {
            return SearchKind.Macro;
        }

        if (symbol.Kind == HdlSymbolKind.Module)
        {
            return SearchKind.DesignUnit;
        }

        if (symbol.ScopePath.StartsWith("package ", StringComparison.Ordinal))
        {
            return SearchKind.PackageMember;
        }

        bool declaredInModule = ModuleNameOf(symbol.ScopePath) is not null;

        return (symbol.Kind, declaredInModule) switch
        {
            (HdlSymbolKind.Port, true) => SearchKind.Port,
            (HdlSymbolKind.Parameter, true) => SearchKind.Parameter,
            _ => SearchKind.ScopeConfined
        };
    }

    /// <summary>The unit's name for a module declaration's scope path, or <see langword="null"/>.</summary>
    internal static string? ModuleNameOf(string scopePath)
    {
        if (!scopePath.StartsWith("module ", StringComparison.Ordinal))
        {
            return null;
        }

        string name = scopePath["module ".Length..];
        // Only a scope that is exactly "module X" yields a name. "module top" gives "top", while
        // "module " or a path containing '›' gives null, so symbols in deeper scopes fall to
        // ScopeConfined.
        return name.Length > 0 && !name.Contains('›') ? name : null;
    }

    private static string DeclaringFileOf(HdlSymbolInfo symbol) =>
        symbol.Declaration is { FilePath.Length: > 0 } declaration ? declaration.FilePath : symbol.FilePath;

    // -- project-wide collection --

    private static void CollectCrossFile(
        HdlSymbolInfo symbol,
        string declaringFile,
        RtlProjectModuleIndex moduleIndex,
        List<InspectorReferenceRow> rows,
        List<string> notes,
        CancellationToken cancellationToken)
    {
        bool isUnit = symbol.Kind == HdlSymbolKind.Module;
        // Never null here, because Find only calls this for a Module symbol or for a port or
        // parameter whose scope ModuleNameOf accepted.
        string? moduleName = isUnit ? symbol.Name : ModuleNameOf(symbol.ScopePath);
        // 0 means no declaration line is known. MatchDefinition then cannot pin a unit and, for
        // members, skips no candidate.
        int declarationLine = symbol.Declaration?.Line ?? 0;
        RtlProjectModuleDefinition? definition = MatchDefinition(moduleIndex, moduleName!, declaringFile, declarationLine, isUnit);
        if (definition is null)
        {
            notes.Add("The module's definition could not be matched in the project index, "
                + "so its instantiation sites are not listed.");
            return;
        }

        if (symbol.Kind == HdlSymbolKind.Parameter)
        {
            notes.Add("defparam statements are not followed.");
        }

        // Each pair is an instance of the matched definition together with the module definition
        // that contains that instance.
        foreach ((RtlProjectModuleDefinition owner, RtlProjectInstanceReference reference) in
            InspectorSignalTraceBuilder.InstantiationSitesOf(definition, moduleIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string scope = $"module {owner.Name}";
            string instance = reference.DisplayName;

            if (isUnit)
            {
                rows.Add(new InspectorReferenceRow
                {
                    Category = InspectorReferenceCategory.Other,
                    KindLabel = "Instantiation",
                    Link = TypeLink(reference, declaringFile),
                    ScopePath = scope,
                    SymbolName = symbol.Name,
                    Annotation = instance
                });
                continue;
            }

            if (symbol.Kind == HdlSymbolKind.Port)
            {
                // One instance can yield several pairs, and only those whose port name equals the
                // symbol name ordinally become rows.
                foreach ((string port, HdlPortConnectionNode node) in
                    InspectorSignalTraceBuilder.ConnectionsOf(reference, moduleIndex, owner))
                {
                    if (string.Equals(port, symbol.Name, StringComparison.Ordinal))
                    {
                        rows.Add(ConnectionRow(symbol, reference, node, scope, instance, declaringFile));
                    }
                }

                continue;
            }

            // Only a Parameter symbol reaches this point, since Classify sends nothing else here.
            foreach (InspectorReferenceRow row in ParameterOverrideRows(
                symbol, definition, reference, scope, instance, declaringFile))
            {
                rows.Add(row);
            }
        }
    }

    /// <summary>
    /// Chooses the module definition (or interface) an instantiation or declaration names.
    /// Only units declared in the declaring file are considered; ambiguity among them is
    /// resolved with the declaration line.
    /// </summary>
    internal static RtlProjectModuleDefinition? MatchDefinition(
        RtlProjectModuleIndex moduleIndex, string moduleName, string declaringFile, int declarationLine, bool isUnit)
    {
        // Looks in both the module and interface tables, so an interface with the same name is
        // also a candidate.
        var candidates = new List<RtlProjectModuleDefinition>();
        if (moduleIndex.DefinitionsByName.TryGetValue(moduleName, out List<RtlProjectModuleDefinition>? byName))
        {
            candidates.AddRange(byName);
        }

        if (moduleIndex.InterfaceDefinitionsByName.TryGetValue(moduleName, out RtlProjectModuleDefinition? interfaceDefinition))
        {
            candidates.Add(interfaceDefinition);
        }

        // An empty declaringFile rejects every candidate, so the method returns null and Find adds
        // the unmatched note.
        var sameFile = candidates
            .Where(c => declaringFile.Length > 0 && RtlProjectFilePolicy.AreSameFile(c.FilePath, declaringFile))
            .ToList();
        if (sameFile.Count == 0)
        {
            return null;
        }

        if (sameFile.Count == 1)
        {
            return sameFile[0];
        }

        if (isUnit)
        {
            // A unit needs an exact line match. If several candidates share the file and none sits
            // on the declaration line, the result is null.
            return sameFile.FirstOrDefault(c => c.Line == declarationLine);
        }

        // The nearest unit declared at or before the declaration line.
        RtlProjectModuleDefinition? best = null;
        foreach (RtlProjectModuleDefinition candidate in sameFile)
        {
            if (declarationLine > 0 && candidate.Line > declarationLine)
            {
                continue;
            }

            if (best is null || candidate.Line > best.Line)
            {
                best = candidate;
            }
        }

        return best;
    }

    private static InspectorSourceLink TypeLink(RtlProjectInstanceReference reference, string declaringFile)
    {
        // Points at the module type name when its position is recorded (TypeLine > 0), otherwise
        // at the instance reference itself.
        int line = reference.TypeLine > 0 ? reference.TypeLine : reference.Line;
        int column = reference.TypeLine > 0 ? reference.TypeColumn : reference.Column;
        return Link(reference.FilePath, line, column, declaringFile);
    }

    private static InspectorReferenceRow ConnectionRow(
        HdlSymbolInfo symbol,
        RtlProjectInstanceReference reference,
        HdlPortConnectionNode node,
        string scope,
        string instance,
        string declaringFile)
    {
        // pinned means the connection node carries a real source span. Without one the row points
        // at the instance line with column 0.
        bool pinned = node.Span.StartLine > 0;
        bool named = node.FormalName is { Length: > 0 };
        int line = pinned ? node.Span.StartLine : reference.Line;

        // A named connection moves one column right of its span start, toward the port name after
        // the leading dot, while a positional one stays at the span start.
        int column = pinned ? node.Span.StartColumn + (named ? 1 : 0) : 0;

        // There are three cases: a named connection without a span is reported as coming through
        // .*, an empty actual as unconnected, and otherwise the actual text is shown, such as "u0:
        // data_in".
        string annotation = !pinned && named
            ? instance + ": connected through .*"
            : node.ActualText.Length == 0 ? instance + ": left unconnected" : instance + ": " + node.ActualText;

        return new InspectorReferenceRow
        {
            Category = InspectorReferenceCategory.Connection,
            KindLabel = "Port connection",
            Link = Link(reference.FilePath, line, column, declaringFile),
            ScopePath = scope,
            SymbolName = pinned && named ? symbol.Name : null,
            Annotation = annotation,
            ConnectedModuleType = reference.InstanceType,
            DriverEvidence = HdlDriverEvidence.NotApplicable
        };
    }

    private static IEnumerable<InspectorReferenceRow> ParameterOverrideRows(
        HdlSymbolInfo symbol,
        RtlProjectModuleDefinition definition,
        RtlProjectInstanceReference reference,
        string scope,
        string instance,
        string declaringFile)
    {
        // No instantiation node means no override data, so this instance adds no rows.
        HdlModuleInstantiationNode? node = reference.InstantiationNode;
        if (node is null)
        {
            yield break;
        }

        IReadOnlyList<string> names = node.ParameterOverrideNames;
        // If any entry is named, positional binding is switched off entirely, so an unnamed entry
        // in a mixed list binds to null and never matches.
        bool anyNamed = names.Any(static n => n is { Length: > 0 });

        // A fully positional override list still names the parameter it overrides through the
        // definition's declaration order.
        List<string> positional = anyNamed
            ? []
            : definition.Parameters.Where(static p => !p.IsLocalparam).Select(static p => p.Name).ToList();

        for (int index = 0; index < names.Count; index++)
        {
            // With non-local parameters WIDTH and DEPTH, "#(8, 4)" binds index 1 to DEPTH. A third
            // positional value binds to null.
            string? bound = names[index] is { Length: > 0 } named ? named
                : !anyNamed && index < positional.Count ? positional[index]
                : null;

            if (!string.Equals(bound, symbol.Name, StringComparison.Ordinal))
            {
                continue;
            }

            // When there is no expression at this index the span is Unknown, and the link falls
            // back to TypeLink.
            HdlAstSourceSpan span = index < node.ParameterOverrideExpressions.Count
                ? node.ParameterOverrideExpressions[index].Span
                : HdlAstSourceSpan.Unknown;

            bool pinned = span.StartLine > 0;
            // Prefers the recorded raw text, then the expression's ToString, then an empty string.
            string actualText = index < node.ParameterOverrideRawTexts.Count && node.ParameterOverrideRawTexts[index].Length > 0
                ? node.ParameterOverrideRawTexts[index]
                : (index < node.ParameterOverrideExpressions.Count ? node.ParameterOverrideExpressions[index].ToString() ?? "" : "");

            // Yields "u0: .WIDTH(8)" for a named override and "u0: positional override 2 (4)" for
            // a positional one, numbered from 1.
            yield return new InspectorReferenceRow
            {
                Category = InspectorReferenceCategory.Other,
                KindLabel = "Parameter override",
                Link = pinned
                    ? Link(reference.FilePath, span.StartLine, span.StartColumn, declaringFile)
                    : TypeLink(reference, declaringFile),
                ScopePath = scope,
                SymbolName = null,
                Annotation = names[index] is { Length: > 0 }
                    ? $"{instance}: .{bound}({actualText})"
                    : $"{instance}: positional override {index + 1} ({actualText})"
            };
        }
    }

    /// <summary>
    /// A negative column becomes 0. The final flag is true only when both paths are non-empty and
    /// name different files.
    /// </summary>
    private static InspectorSourceLink Link(string filePath, int line, int column, string declaringFile) =>
        new(filePath, line, Math.Max(column, 0),
            filePath.Length > 0 && declaringFile.Length > 0
                && !RtlProjectFilePolicy.AreSameFile(filePath, declaringFile));

    // -- grouping --

    internal static IReadOnlyList<InspectorReferenceFileGroup> GroupByFile(
        IReadOnlyList<InspectorReferenceRow> rows,
        string declaringFile)
    {
        // A row whose path is empty, or a declaringFile that is empty, never counts as the
        // declaring file.
        bool IsDeclaringFile(string path) =>
            path.Length > 0 && declaringFile.Length > 0 && RtlProjectFilePolicy.AreSameFile(path, declaringFile);

        // Keys compare case-insensitively, and rows without a link share the "" key, which is
        // labelled as having no recorded location. The order list records each key once, the first
        // time it is seen.
        var byFile = new Dictionary<string, List<InspectorReferenceRow>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (InspectorReferenceRow row in rows)
        {
            string key = row.Link?.FilePath ?? "";
            if (!byFile.TryGetValue(key, out List<InspectorReferenceRow>? bucket))
            {
                byFile[key] = bucket = [];
                order.Add(key);
            }

            bucket.Add(row);
        }

        // The declaring file's group leads; the rest follow alphabetically.
        return order
            .OrderBy(p => IsDeclaringFile(p) ? 0 : 1)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(p => new InspectorReferenceFileGroup(
                p, p.Length > 0 ? FileNameOf(p) : "No source location recorded", byFile[p], IsDeclaringFile(p)))
            .ToList();
    }

    /// <summary>
    /// Falls back to the full path when Path.GetFileName returns an empty string or throws
    /// ArgumentException.
    /// </summary>
    private static string FileNameOf(string path)
    {
        try
        {
            string name = Path.GetFileName(path);
            return name.Length > 0 ? name : path;
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>
    /// Each value selects one branch of the switch in Find. Only the first three can lead to a
    /// cross-file search.
    /// </summary>
    private enum SearchKind
    {
        DesignUnit,
        Port,
        Parameter,
        PackageMember,
        Macro,
        ScopeConfined
    }
}
