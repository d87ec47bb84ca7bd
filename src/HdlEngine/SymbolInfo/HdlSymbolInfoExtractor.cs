using System.Numerics;
using System.Globalization;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Constants;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.Types;

namespace TalnoLor.HdlEngine.SymbolInfo;

/// <summary>
/// Walks one completed analysis and writes down, explicitly, what each symbol
/// is, its detected type, where it lives, how it is used, and its status and
/// provenance. Every field on the produced records carries the real value, or a
/// state saying why there is none — nothing is copied from a neighbouring symbol,
/// nothing is guessed.
///
/// A failed computation does not abort the others: a struct member whose width
/// cannot be resolved leaves that width Unknown while its scope and location
/// are still recorded.
/// </summary>
static class HdlSymbolInfoExtractor
{
    /// <param name="includeContextFilePath">
    /// Recorded on the index verbatim when the check was produced by an
    /// include-context analysis. Null when the index was built from the file's
    /// own single-file check.
    /// </param>
    public static HdlSymbolInfoIndex Build(HdlCheckResult check,
        string filePath, string projectId, long documentRevision, long analysisVersion,
        CancellationToken cancellationToken = default,
        string? includeContextFilePath = null)
    {
        var index = BuildCore(check, filePath, projectId,
            documentRevision, analysisVersion, cancellationToken);
        // Null leaves the index's include-context path as the builder set it.
        if (includeContextFilePath != null)
            index.IncludeContextFilePath = includeContextFilePath;
        return index;
    }

    private static HdlSymbolInfoIndex BuildCore(HdlCheckResult check,
        string filePath, string projectId, long documentRevision, long analysisVersion,
        CancellationToken cancellationToken)
    {
        var empty = HdlSymbolInfoIndex.Empty(projectId, filePath, documentRevision, analysisVersion);
        // With no scopes, no AST and no macro events there is nothing to report, and the index
        // stays empty.
        if (check.Scopes == null && check.Ast == null && check.MacroEvents.Count == 0)
            return empty;

        var entries = new List<HdlSymbolInfoIndex.Entry>();
        // Instantiated type names are resolved against the design units
        // recorded in CollectDesignUnits; an instantiation whose type is not a
        // design unit of this analysis simply stays unnavigable.
        var infos = new Dictionary<string, HdlSymbolInfo>(StringComparer.Ordinal);
        var references = new Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>>(StringComparer.Ordinal);
        var sourceMap = check.SourceMap;

        CollectMacros(check, filePath, projectId, documentRevision, analysisVersion,
            entries, infos, references, cancellationToken);

        // Filled before the scope pass, so instantiation type names can be resolved at the end.
        var designUnitKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        if (check.Ast != null)
            CollectDesignUnits(check.Ast, filePath, projectId, documentRevision,
                analysisVersion, entries, infos, designUnitKeys, cancellationToken);

        // Without a scope table, macros and design units are still returned.
        var table = check.Scopes;
        if (table == null)
            return Finish(projectId, filePath, documentRevision, analysisVersion,
                entries, infos, references);

        // Packages contribute only when this file belongs to them: pulling
        // every package in would attribute their members to this file's symbol
        // list and navigator.
        var thisFilePackages = new HashSet<string>(StringComparer.Ordinal);
        if (check.Ast != null)
            foreach (var pkg in HdlAstQuery.FindPackages(check.Ast))
                if (!string.IsNullOrEmpty(pkg.Name)) thisFilePackages.Add(pkg.Name);

        // The file scope contributes only its own symbols, not its children. Everything below it
        // is reached only through the roots listed after it, which is how the package filter takes
        // effect.
        var roots = new List<HdlScope> { table.FileScope };
        roots.AddRange(table.ModuleScopes.Values);
        foreach (var kv in table.PackageScopes)
            if (thisFilePackages.Contains(kv.Key)) roots.Add(kv.Value);
        roots.AddRange(table.InterfaceScopes.Values);
        roots.AddRange(table.CheckerScopes.Values);

        // A scope reachable from more than one root is walked once, and a symbol already keyed is
        // skipped. Each symbol therefore appears in `collected` exactly once.
        var visited = new HashSet<HdlScope>();
        var keyBySymbol = new Dictionary<HdlSymbol, string>();

        // Pass 1: give every symbol a unique key first, so that references can
        // be attributed to their owning symbol.
        var collected = new List<(HdlSymbol Symbol, string Key, string ScopePath)>();
        foreach (var root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The file scope is identified by reference, since it is also the first root.
            CollectScope(root, ownSymbolsOnly: ReferenceEquals(root, table.FileScope),
                visited, collected, keyBySymbol, cancellationToken);
        }

        // Pass 2: usage counts, keyed by the owning symbol.
        var usage = new Dictionary<string, (int writes, int reads, int portActuals, bool opaque, int unclassifiedPortActuals)>(StringComparer.Ordinal);
        var refsByKey = new Dictionary<string, List<HdlSymbolReferenceInfo>>(StringComparer.Ordinal);
        var graph = check.References;
        if (graph != null)
            CollectReferences(graph, keyBySymbol, sourceMap, filePath, entries,
                usage, refsByKey, cancellationToken);

        // Pass 3: the records themselves.
        foreach (var (symbol, key, scopePath) in collected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var location = Remap(sourceMap, filePath, symbol.Line, symbol.Column);
            // Paths are compared case-insensitively, here and throughout.
            var isOwnFile = string.Equals(location.FilePath, filePath, StringComparison.OrdinalIgnoreCase);

            usage.TryGetValue(key, out var counts);
            refsByKey.TryGetValue(key, out var instanceRefs);
            var info = BuildSymbolInfo(symbol, key, scopePath, location, projectId, filePath,
                documentRevision, analysisVersion, counts, instanceRefs?.Count ?? 0,
                cancellationToken);
            infos[key] = info;
            if (instanceRefs != null) references[key] = instanceRefs;

            // Symbols declared elsewhere still get a panel, but only declarations in this file
            // with a line get a navigator entry.
            if (isOwnFile && location.Line > 0)
                entries.Add(new HdlSymbolInfoIndex.Entry(location.Line, location.Column,
                    location.ColumnReliable, symbol.Name, key, IsDeclaration: true));

            // Struct/union members get navigator entries of their own.
            if (symbol.StructFields is { Count: > 0 })
                CollectStructFields(symbol, key, scopePath, sourceMap, filePath, projectId,
                    documentRevision, analysisVersion, entries, infos, cancellationToken);
        }

        // This runs last, after all design units are known. A type name with no matching unit adds
        // nothing.
        if (check.Ast != null)
            CollectInstantiationTypeNames(check.Ast, designUnitKeys, filePath, entries,
                cancellationToken);

        return Finish(projectId, filePath, documentRevision, analysisVersion,
            entries, infos, references);
    }

    private static HdlSymbolInfoIndex Finish(string projectId, string filePath,
        long documentRevision, long analysisVersion,
        List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, HdlSymbolInfo> infos,
        Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> references)
        => new(projectId, filePath, documentRevision, analysisVersion, entries, infos, references);

    /// <summary>
    /// Macros defined in this analysis rarely become symbols (an object-like
    /// macro names nothing in the AST), but a symbol navigator that cannot
    /// resolve `FOO` makes macro-heavy code unusable. Every definition gets a
    /// panel, and every recorded use of it is kept as a reference.
    /// </summary>
    private static void CollectMacros(HdlCheckResult check, string filePath,
        string projectId, long documentRevision, long analysisVersion,
        List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, HdlSymbolInfo> infos,
        Dictionary<string, IReadOnlyList<HdlSymbolReferenceInfo>> references,
        CancellationToken cancellationToken)
    {
        if (check.MacroEvents.Count == 0) return;

        // `undef` and `undefineall` are real runtime events, and
        // `HdlMacroTable.Define` only overwrites. A definition that precedes an
        // `undef` or a redefinition of the same name describes the previous
        // generation's text, not the text in effect later. Record, per name,
        // the last event that changed it.
        var lastMutation = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each name maps to the index of the last event that defined, redefined or undefined it.
        // For the events define A (0), undef A (1), define A (2), A maps to 2. The replay below
        // uses this to decide which macros a preview may expand.
        for (int i = 0; i < check.MacroEvents.Count; i++)
        {
            var e = check.MacroEvents[i];
            // `undefineall` moves every name seen so far to this index. A name first defined after
            // it gets its own later index when its event arrives.
            if (e.Kind == HdlMacroEventKind.UndefineAll)
            {
                // Snapshot the keys before mutating them.
                foreach (var k in lastMutation.Keys.ToList())
                    lastMutation[k] = i;
            }
            else
            {
                lastMutation[e.Name] = i;
            }
        }

        var refsByKey = new Dictionary<string, List<HdlSymbolReferenceInfo>>(StringComparer.Ordinal);
        foreach (var u in check.MacroUsages)
        {
            // Uses that resolved to no definition have no key to attach to.
            if (u.Definition is not { } def) continue;
            var key = MacroKey(def);
            if (!refsByKey.TryGetValue(key, out var list))
                refsByKey[key] = list = new();
            list.Add(new HdlSymbolReferenceInfo(
                new HdlSymbolLocation(u.OriginalFilePath, u.OriginalLine, u.Column,
                    u.ColumnReliable, u.IsFromInclude, IsFromMacroExpansion: false),
                u.Kind switch
                {
                    HdlMacroUsageKind.ConditionTest => "Condition test",
                    HdlMacroUsageKind.Undef => "`undef",
                    _ => "Macro expansion"
                },
                IsWrite: null, ScopePath: "",
                HdlReferenceKind.MacroUse, HdlReferenceForm.Unspecified, null, "",
                HdlDriverEvidence.NotApplicable, ""));

            // Uses in this file get a navigator entry of their own.
            if (string.Equals(u.OriginalFilePath, filePath, StringComparison.OrdinalIgnoreCase)
                && u.OriginalLine > 0)
                entries.Add(new HdlSymbolInfoIndex.Entry(u.OriginalLine, u.Column,
                    u.ColumnReliable, u.Name, key, IsDeclaration: false));
        }

        // Replaying the history through a scratch table, rather than asking the
        // definitions themselves, is what makes the displayed text an answer to
        // "what did this definition mean" instead of "what does the macro say now".
        var table = new HdlMacroTable();
        for (int i = 0; i < check.MacroEvents.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var e = check.MacroEvents[i];
            if (e.Kind == HdlMacroEventKind.Undef) { table.Undef(e.Name); continue; }
            if (e.Kind == HdlMacroEventKind.UndefineAll) { table.Clear(); continue; }
            // Events without a definition, other than the undef kinds handled above, change
            // nothing in the replay.
            if (e.Definition is not { } def) continue;

            // Replayed, so the expansion sees the macros as they stand at this event.
            table.Define(def);

            var key = MacroKey(def);
            // A definition already recorded under this key keeps its first report.
            if (infos.ContainsKey(key)) continue;
            var isOwnFile = string.Equals(def.OriginalFilePath, filePath,
                StringComparison.OrdinalIgnoreCase);
            // A provenance line that points past the end of the map counts as
            // not coming from an include.
            var afterSourceLineIsRemapped = check.SourceMap is { } sourceMap
                && e.AfterExpandedLine > 0 && e.AfterExpandedLine <= sourceMap.Lines.Count
                && sourceMap.Lines[e.AfterExpandedLine - 1].IsFromInclude;
            var location = new HdlSymbolLocation(def.OriginalFilePath, def.OriginalLine,
                def.OriginalColumn, def.OriginalColumn > 0, afterSourceLineIsRemapped,
                IsFromMacroExpansion: false);

            // The expansion is rendered against the macros as this event leaves
            // them; a macro changed after this event is not expanded, so the
            // panel shows the text the reader is looking at. null when no
            // expansion could be rendered.
            var expansion = HdlMacroExpansionPreview.TryExpand(def, n => table.TryGet(n, out var d) ? d : null,
                n => !lastMutation.TryGetValue(n, out var mutatedAt) || mutatedAt <= i);

            refsByKey.TryGetValue(key, out var uses);
            infos[key] = new HdlSymbolInfo
            {
                SymbolKey = key, ProjectId = projectId, FilePath = filePath,
                DocumentRevision = documentRevision, AnalysisVersion = analysisVersion,
                Name = def.Name, KindLabel = HdlSymbolInfoText.KindLabel(HdlSymbolKind.Macro),
                Kind = HdlSymbolKind.Macro, Declaration = location,
                DeclarationState = HdlSymbolInfoState.Known,
                DeclarationNote = DeclarationNote(location, filePath),
                MacroSignature = def.Signature, MacroBody = def.Body,
                MacroExpansion = expansion is { } a && a != def.Body ? a : null,
                RuntimeValueNotice = null,
                ReferencesAvailable = uses is { Count: > 0 },
                ReferenceCount = uses?.Count ?? 0,
            };
            if (uses is { Count: > 0 }) references[key] = uses;

            if (isOwnFile && def.OriginalLine > 0)
                entries.Add(new HdlSymbolInfoIndex.Entry(def.OriginalLine, def.OriginalColumn,
                    def.OriginalColumn > 0, def.Name, key, IsDeclaration: true));
        }
    }

    /// <summary>
    /// The key the macro's navigator is stored under. It includes the
    /// defining file, line and column, so same-named macros defined in
    /// different places stay distinct.
    /// </summary>
    internal static string MacroKey(HdlMacroDefinition def)
        => $"macro#{def.Name}@{def.OriginalFilePath}:{def.OriginalLine}:{def.OriginalColumn}";

    /// <summary>
    /// Module / package / interface names, so type-instantiation occurrences can
    /// open their declaration's info. None of these are child scopes in the
    /// symbol table, so without this the declarations themselves have no
    /// navigator entry.
    /// </summary>
    private static void CollectDesignUnits(HdlAstResult ast, string filePath,
        string projectId, long documentRevision, long analysisVersion,
        List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, HdlSymbolInfo> infos,
        Dictionary<string, string> keysByName,
        CancellationToken cancellationToken)
    {
        foreach (var m in HdlAstQuery.FindModules(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            AddDesignUnit(m.Name, HdlSymbolKind.Module, HdlSymbolInfoText.KindLabel(HdlSymbolKind.Module),
                "module", m.Span, filePath, projectId, documentRevision, analysisVersion, entries, infos, keysByName);
        }
        foreach (var p in HdlAstQuery.FindPackages(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            AddDesignUnit(p.Name, HdlSymbolKind.Package, HdlSymbolInfoText.KindLabel(HdlSymbolKind.Package),
                "package", p.Span, filePath, projectId, documentRevision, analysisVersion, entries, infos, keysByName);
        }
        foreach (var i in HdlAstQuery.FindInterfaces(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            AddDesignUnit(i.Name, HdlSymbolKind.Unknown, "Interface", "interface",
                i.Span, filePath, projectId, documentRevision, analysisVersion, entries, infos, keysByName);
        }
    }

    private static void AddDesignUnit(string name, HdlSymbolKind kind, string kindLabel, string declaredType,
        HdlAstSourceSpan span, string filePath, string projectId,
        long documentRevision, long analysisVersion,
        List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, HdlSymbolInfo> infos,
        Dictionary<string, string> keysByName)
    {
        // Units without a name or a start line are skipped, so every key has a real position.
        if (string.IsNullOrEmpty(name) || span.StartLine <= 0) return;
        // The kind label and position keep a module and a package of the same name apart, for
        // example "unit#Interface#bus_if@3:11".
        var key = $"unit#{kindLabel}#{name}@{span.StartLine}:{span.StartColumn}";
        if (infos.ContainsKey(key)) return;
        // The provenance flags travel with the span, so a unit declared from
        // an include or under a macro says so.
        var location = new HdlSymbolLocation(
            span.FilePath.Length > 0 ? span.FilePath : filePath,
            span.StartLine, span.StartColumn, span.StartColumn > 0,
            span.IsFromInclude, span.IsFromMacroExpansion);
        infos[key] = new HdlSymbolInfo
        {
            SymbolKey = key, ProjectId = projectId, FilePath = filePath,
            DocumentRevision = documentRevision, AnalysisVersion = analysisVersion,
            Name = name, Kind = kind, KindLabel = kindLabel, DeclaredType = declaredType,
            Declaration = location, DeclarationState = HdlSymbolInfoState.Known,
            ScopePath = "compilation unit",
            Constant = HdlConstantInfo.NotApplicable,
            Usage = HdlUsageCounts.NotApplicable,
        };
        // Keyed by name alone, so a later unit with the same name replaces an earlier one. Modules
        // are added first, then packages, then interfaces, and the last one wins for instantiation
        // lookups.
        keysByName[name] = key;
        if (IsOwnFile(span, filePath))
            entries.Add(new HdlSymbolInfoIndex.Entry(span.StartLine, span.StartColumn, span.StartColumn > 0,
                name, key, IsDeclaration: true));
    }

    private static bool IsOwnFile(HdlAstSourceSpan span, string filePath)
        => span.FilePath.Length == 0
           || string.Equals(span.FilePath, filePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each module instantiation in this file whose type name resolves to a
    /// design unit of this analysis gets a reference entry on the type name;
    /// an unresolved type name adds nothing.
    /// </summary>
    private static void CollectInstantiationTypeNames(HdlAstResult ast,
        Dictionary<string, string> designUnitKeys, string filePath,
        List<HdlSymbolInfoIndex.Entry> entries, CancellationToken cancellationToken)
    {
        if (designUnitKeys.Count == 0) return;
        foreach (var module in HdlAstQuery.FindModules(ast))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var inst in HdlAstQuery.FindInstances(module))
                if (inst.TypeNameLine > 0
                    && designUnitKeys.TryGetValue(inst.ModuleType, out var key)
                    && IsOwnFile(inst.Span, filePath))
                    entries.Add(new HdlSymbolInfoIndex.Entry(inst.TypeNameLine,
                        inst.TypeNameColumn, inst.TypeNameColumn > 0,
                        inst.ModuleType, key, IsDeclaration: false));
        }
    }

    private static void CollectScope(HdlScope scope, bool ownSymbolsOnly,
        HashSet<HdlScope> visited,
        List<(HdlSymbol, string, string)> collected,
        Dictionary<HdlSymbol, string> keyBySymbol,
        CancellationToken cancellationToken)
    {
        if (!visited.Add(scope)) return;
        cancellationToken.ThrowIfCancellationRequested();
        var scopePath = BuildScopePath(scope);
        foreach (var symbol in scope.Symbols)
        {
            if (string.IsNullOrEmpty(symbol.Name) || keyBySymbol.ContainsKey(symbol)) continue;
            // Line and column keep same-named symbols in one scope distinct. With scope path P, a
            // Net named clk at 12:5 gets "P#Net#clk@12:5".
            var key = $"{scopePath}#{symbol.Kind}#{symbol.Name}@{symbol.Line}:{symbol.Column}";
            keyBySymbol[symbol] = key;
            collected.Add((symbol, key, scopePath));
        }
        if (ownSymbolsOnly) return;
        foreach (var child in scope.Children)
            CollectScope(child, ownSymbolsOnly: false, visited, collected, keyBySymbol, cancellationToken);
    }

    internal static string BuildScopePath(HdlScope? scope)
    {
        // The file scope is left out of the display chain.
        var parts = new List<string>();
        for (var s = scope; s != null; s = s.Parent)
        {
            if (s.Kind == HdlScopeKind.File || string.IsNullOrEmpty(s.Name)) continue;
            parts.Add(HdlSymbolInfoText.ScopeKindLabel(s.Kind) + " " + s.Name);
        }
        parts.Reverse();
        // The walk goes from the innermost scope outward, so the parts are reversed. A module top
        // containing a block g gives "<module label> top › <block label> g". No named scope, or a
        // null scope, gives "compilation unit".
        return parts.Count == 0 ? "compilation unit" : string.Join(" › ", parts);
    }

    private static void CollectReferences(ReferenceGraphResult graph,
        Dictionary<HdlSymbol, string> keyBySymbol, HdlSourceMap? sourceMap,
        string filePath, List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, (int writes, int reads, int portActuals, bool opaque, int unclassifiedPortActuals)> usage,
        Dictionary<string, List<HdlSymbolReferenceInfo>> refsByKey,
        CancellationToken cancellationToken)
    {
        foreach (var reference in graph.References)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var symbol = reference.ResolvedSymbol;
            // References to symbols collected in pass 1 are attributed. Unresolved ones and ones
            // outside those roots are dropped.
            if (symbol == null || !keyBySymbol.TryGetValue(symbol, out var key)) continue;

            var location = Remap(sourceMap, filePath, reference.Line, reference.Column);
            var isOwnFile = string.Equals(location.FilePath, filePath, StringComparison.OrdinalIgnoreCase);

            // A missing key yields the all-zero tuple. The tuple is a value type, so the updated
            // copy must be written back below.
            usage.TryGetValue(key, out var c);
            switch (reference.Kind)
            {
                case HdlReferenceKind.Write: c.writes++; break;
                case HdlReferenceKind.Read: c.reads++; break;
                case HdlReferenceKind.PortConnectionActual:
                    c.portActuals++;
                    if (reference.DriverEvidence == HdlDriverEvidence.Unknown) c.unclassifiedPortActuals++;
                    break;
                case HdlReferenceKind.Opaque: c.opaque = true; break;
            }
            usage[key] = c;

            if (!refsByKey.TryGetValue(key, out var list))
                refsByKey[key] = list = new();
            // A non-positive owner-block line means the reference sits in no recorded block.
            HdlSymbolLocation? ownerBlock = reference.OwnerBlockLine <= 0
                ? null
                : Remap(sourceMap, filePath, reference.OwnerBlockLine, reference.OwnerBlockColumn);
            list.Add(new HdlSymbolReferenceInfo(
                location,
                HdlSymbolInfoText.ReferenceKindLabel(reference.Kind),
                IsWrite: reference.Kind == HdlReferenceKind.Write ? true : reference.Kind == HdlReferenceKind.Read ? false : null,
                ScopePath: BuildScopePath(reference.OwningScope),
                reference.Kind, reference.Form, ownerBlock, reference.OwnerBlockKeyword,
                reference.DriverEvidence, reference.ConnectedModuleType));

            if (isOwnFile && location.Line > 0)
                entries.Add(new HdlSymbolInfoIndex.Entry(location.Line, location.Column,
                    location.ColumnReliable, reference.Name, key, IsDeclaration: false));
        }
    }

    private static HdlSymbolInfo BuildSymbolInfo(HdlSymbol symbol, string key, string scopePath,
        HdlSymbolLocation declaration, string projectId, string filePath,
        long documentRevision, long analysisVersion,
        (int writes, int reads, int portActuals, bool opaque, int unclassifiedPortActuals) counts,
        int referenceCount,
        CancellationToken cancellationToken)
    {
        var type = symbol.TypeInfo;
        var typed = TypedKinds.Contains(symbol.Kind);

        var (widthState, widthBits, widthDetail) = DescribeWidth(symbol, type, typed);
        var (signState, signedness) = DescribeSignedness(type, typed);
        var isSignal = SignalKinds.Contains(symbol.Kind);
        // A value range is given only for signals whose width and signedness are both Known.
        HdlValueRange? range = isSignal && widthState == HdlSymbolInfoState.Known && widthBits is { } w && signState == HdlSymbolInfoState.Known && type != null
            ? HdlValueRange.For(w, type.Signedness == HdlSignedness.Signed)
            : null;

        return new HdlSymbolInfo
        {
            SymbolKey = key, ProjectId = projectId, FilePath = filePath,
            DocumentRevision = documentRevision, AnalysisVersion = analysisVersion,
            Name = symbol.Name, Kind = symbol.Kind, KindLabel = DescribeKind(symbol),
            DeclaredType = typed && symbol.DataTypeText.Length > 0 ? symbol.DataTypeText.Trim() : null,
            ResolvedType = ResolveUnderlyingType(symbol),
            WidthState = widthState, WidthBits = widthBits, WidthDetail = widthDetail,
            SignednessState = signState, Signedness = signedness,
            ValueRangeApplies = isSignal, ValueRange = range,
            PackedDimensions = DescribePackedDimensions(symbol, type),
            UnpackedDimensions = DescribeUnpackedDimensions(symbol, type),
            DirectionState = symbol.Kind != HdlSymbolKind.Port ? HdlSymbolInfoState.NotApplicable
                : symbol.Direction == HdlPortDirection.None ? HdlSymbolInfoState.Unresolved
                : HdlSymbolInfoState.Known,
            Direction = symbol.Kind == HdlSymbolKind.Port && symbol.Direction != HdlPortDirection.None
                ? symbol.Direction.ToString().ToLowerInvariant() : null,
            Declaration = declaration.Line > 0 ? declaration : null,
            DeclarationState = declaration.Line > 0 ? HdlSymbolInfoState.Known : HdlSymbolInfoState.Unavailable,
            DeclarationNote = DeclarationNote(declaration, filePath),
            ScopePath = scopePath,
            ModuleType = symbol.Kind == HdlSymbolKind.Instance && symbol.DataTypeText.Length > 0
                ? symbol.DataTypeText : null,
            ElaborationState = symbol.Kind == HdlSymbolKind.Instance
                ? HdlElaborationState.NotElaborated : HdlElaborationState.NotApplicable,
            Constant = DescribeConstant(symbol, cancellationToken),
            // Nets, variables, ports and class properties carry runtime values
            // that static analysis cannot know.
            RuntimeValueNotice = RuntimeObjectKinds.Contains(symbol.Kind)
                ? "Runtime value unavailable in static analysis. Use simulation to inspect signal values."
                : null,
            Usage = CountableKinds.Contains(symbol.Kind)
                ? new HdlUsageCounts(true, counts.writes, counts.reads, counts.portActuals,
                    counts.opaque,
                    counts.opaque
                        ? "in this file, from the current analysis - partial: some references come from an unstructured scan"
                        : "in this file, from the current analysis",
                    counts.unclassifiedPortActuals,
                    DriverEvidence: counts.unclassifiedPortActuals == 0 ? HdlDriverEvidenceState.Complete
                        : counts.writes > 0 ? HdlDriverEvidenceState.Complete
                        : HdlDriverEvidenceState.Unknown)
                : HdlUsageCounts.NotApplicable,
            ReferencesAvailable = referenceCount > 0,
            ReferenceCount = referenceCount,
        };
    }

    private static string DescribeKind(HdlSymbol symbol)
    {
        if (symbol.Kind == HdlSymbolKind.Port && symbol.PortObjectKind is { } obj)
            return obj switch
            {
                HdlSymbolKind.Net => "Port (net)",
                HdlSymbolKind.Variable => "Port (variable)",
                _ => "Port"
            };
        if (symbol.Kind == HdlSymbolKind.Variable && symbol.StructFields is { Count: > 0 })
            return "Struct/union variable";
        return HdlSymbolInfoText.KindLabel(symbol.Kind);
    }
    private static string? DeclarationNote(HdlSymbolLocation location, string filePath)
    {
        // A declaration outside this file came either from an include or, in an include-context
        // analysis, from the file that includes this one.
        if (location.Line <= 0) return "The current analysis recorded no declaration location";
        if (!string.Equals(location.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
            return location.IsFromInclude ? "Declared in an included file" : "Declared in the including file";
        return !location.ColumnReliable
            ? "Line only - the column could not be recovered from macro expansion"
            : null;
    }

    /// <summary>
    /// Widths are read from the symbol's own HdlTypeInfo, the same type
    /// information the rest of the analysis uses.
    /// </summary>
    private static (HdlSymbolInfoState state, int? bits, string? reason)
        DescribeWidth(HdlSymbol symbol, HdlTypeInfo? type, bool typed)
    {
        if (!typed)
            return (HdlSymbolInfoState.NotApplicable, null, null);
        if (type == null)
            return (HdlSymbolInfoState.Unavailable, null, null);

        // Integral keywords with no packed range (int, integer, byte,
        // shortint, longint, time) are fixed-width types whose width is not
        // modelled here. Recognise the keyword and say so.
        var unmodelled = UnmodelledIntegralKeyword(symbol);
        // This check runs before PackedWidth, so an `int` or `byte` without a range is reported as
        // not modelled even when the type info carries a width.
        if (unmodelled is not null)
            return (HdlSymbolInfoState.Unresolved, null,
                $"the width of '{unmodelled}' is not modelled");

        var width = type.PackedWidth;
        if (width.IsKnown)
            return (HdlSymbolInfoState.Known, width.BitWidth, null);

        var reason = width.UnknownReason
                     ?? (symbol.RangeText.Length > 0 ? $"declared {symbol.RangeText}" : null);
        return (HdlSymbolInfoState.Unresolved, null, reason);
    }

    /// <summary>The integral keyword of a symbol whose declaration names one
    /// with no packed range, or null when the declared width is something the
    /// caller can report any other way.</summary>
    private static string? UnmodelledIntegralKeyword(HdlSymbol symbol)
    {
        // A declared packed range defines the width, so there is nothing to explain.
        if (symbol.RangeText.Length > 0) return null;
        if (symbol.Kind == HdlSymbolKind.Integer) return "integer";
        var text = symbol.DataTypeText;
        // A null separator splits on any whitespace. Leading qualifiers are skipped, and only the
        // first other word decides. "const int" yields "int", "var byte" yields "byte", and "wire
        // int" yields null because "wire" is not a qualifier here.
        foreach (var w in text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            if (UnmodelledIntegralKeywords.Contains(w))
                return w;
            // Qualifiers may precede the type keyword.
            if (w != "signed" && w != "unsigned" && w != "var"
                && w != "const" && w != "static" && w != "automatic")
                return null;
        }
        return null;
    }

    private static (HdlSymbolInfoState state, string? signedness)
        DescribeSignedness(HdlTypeInfo? type, bool typed)
    {
        if (!typed)
            return (HdlSymbolInfoState.NotApplicable, null);
        if (type == null)
            return (HdlSymbolInfoState.Unavailable, null);

        return type.Signedness switch
        {
            HdlSignedness.Signed => (HdlSymbolInfoState.Known, "signed"),
            HdlSignedness.Unsigned => (HdlSymbolInfoState.Known, "unsigned"),
            _ => (HdlSymbolInfoState.Unresolved, null)
        };
    }

    private static IReadOnlyList<HdlDimensionInfo> DescribePackedDimensions(HdlSymbol symbol, HdlTypeInfo? type)
    {
        if (type == null || type.PackedDimensions.Count == 0)
            return Array.Empty<HdlDimensionInfo>();

        var dims = new List<HdlDimensionInfo>(type.PackedDimensions.Count);
        for (int i = 0; i < type.PackedDimensions.Count; i++)
        {
            var d = type.PackedDimensions[i];
            // Evaluated bounds show as "[7:0]". A known width without bounds shows as "[8 bits]".
            // Anything else gets the " (unresolved)" suffix.
            if (d.MsbValue is { } msb && d.LsbValue is { } lsb)
                dims.Add(new HdlDimensionInfo($"[{msb}:{lsb}]", true, d.BitWidth));
            else if (d.IsKnown)
                dims.Add(new HdlDimensionInfo($"[{d.BitWidth} bits]", true, d.BitWidth));
            else
            {
                // Bounds that are not evaluable constants are shown with the
                // declared range text where it is known; per-dimension text is
                // not tracked, so only the first dimension carries the real text.
                var dimText = i == 0 && symbol.RangeText.Length > 0
                    ? symbol.RangeText : "[…]";
                dims.Add(new HdlDimensionInfo($"{dimText} ({nameof(HdlSymbolInfoState.Unresolved).ToLowerInvariant()})", false, null));
            }
        }
        return dims;
    }

    private static IReadOnlyList<HdlDimensionInfo> DescribeUnpackedDimensions(HdlSymbol symbol, HdlTypeInfo? type)
    {
        if (type == null || !type.HasUnpackedDimension)
            return Array.Empty<HdlDimensionInfo>();
        // An unpacked dimension that was detected but not parsed into entries is shown once, as
        // its raw text.
        if (type.UnpackedDimensions.Count == 0)
            return [new HdlDimensionInfo(type.UnpackedDimensionText, false, null)];

        var dims = new List<HdlDimensionInfo>(type.UnpackedDimensions.Count);
        foreach (var dim in type.UnpackedDimensions)
        {
            if (dim is { IsKnown: true, Low: { } low, High: { } high })
                dims.Add(new HdlDimensionInfo($"[{low}:{high}]", true, dim.Count));
            else
                dims.Add(new HdlDimensionInfo($"{type.UnpackedDimensionText} ({nameof(HdlSymbolInfoState.Unresolved).ToLowerInvariant()})", false, null));
        }
        return dims;
    }

    /// <summary>
    /// The type a declared type name actually means: declaring a symbol as a
    /// typedef that points at an enum or struct shows both. Reads exactly one
    /// hop through HdlTypeResolver; primitives (`int`, `bit`, ...) and unknown
    /// names resolve to nothing, so neither is shown a second time here.
    /// </summary>
    private static string? ResolveUnderlyingType(HdlSymbol symbol)
    {
        var scope = symbol.DeclaringScope;
        if (scope == null) return null;

        var declared = symbol.DataTypeText.Trim();
        if (declared.Length == 0) return null;

        // The last word is taken as the type name.
        var words = declared.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        var typeName = words[^1];
        // A type name equal to the symbol's own name would resolve back to the declaration itself.
        if (typeName == symbol.Name) return null;

        HdlSymbol? target;
        // A resolver failure only leaves ResolvedType empty. The rest of the record is still
        // built.
        try { target = HdlTypeResolver.ResolveTypeName(typeName, scope); }
        catch { return null; }
        if (target is null || ReferenceEquals(target, symbol)) return null;

        var kind = target.Kind;
        if (kind is not (HdlSymbolKind.Enum or HdlSymbolKind.Struct or HdlSymbolKind.Typedef))
            return null;

        var text = target.DataTypeText.Trim();
        if (text.Length == 0 || string.Equals(text, declared, StringComparison.Ordinal))
            return null; // nothing to show twice
        // The target's range is appended, so a typedef of "logic" with range "[7:0]" shows "logic
        // [7:0]".
        return target.RangeText.Length > 0 ? $"{text} {target.RangeText}" : text;
    }

    /// <summary>
    /// Struct/union members as their own navigator entries: a member is keyed
    /// `{owner}::{member}`, and its panel shows the member's width resolved
    /// through HdlTypeResolver.ResolveFieldWidth.
    /// </summary>
    private static void CollectStructFields(HdlSymbol owner, string ownerKey, string scopePath,
        HdlSourceMap? sourceMap, string filePath, string projectId,
        long documentRevision, long analysisVersion,
        List<HdlSymbolInfoIndex.Entry> entries,
        Dictionary<string, HdlSymbolInfo> infos,
        CancellationToken cancellationToken)
    {
        if (owner.StructFields is null) return;
        foreach (var field in owner.StructFields)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(field.Name)) continue;
            // A member is keyed under its owner, for example "<ownerKey>::valid". A repeated
            // member name in the same owner keeps its first record.
            var key = ownerKey + "::" + field.Name;
            if (infos.ContainsKey(key)) continue;

            var location = Remap(sourceMap, filePath, field.Line, field.Column);
            HdlWidthInfo width;
            try
            {
                // A fresh set per field, so no state carries from one member to the next.
                width = HdlTypeResolver.ResolveFieldWidth(field, owner.DeclaringScope,
                    new HashSet<HdlSymbol>());
            }
            catch
            {
                width = HdlWidthInfo.Unknown;
            }

            infos[key] = new HdlSymbolInfo
            {
                SymbolKey = key, ProjectId = projectId, FilePath = filePath,
                DocumentRevision = documentRevision, AnalysisVersion = analysisVersion,
                Name = field.Name, Kind = HdlSymbolKind.Unknown, KindLabel = "Struct or union member",
                DeclaredType = field.TypeText.Length > 0 ? field.TypeText : null,
                WidthState = width.IsKnown ? HdlSymbolInfoState.Known : HdlSymbolInfoState.Unresolved,
                WidthBits = width.IsKnown ? width.BitWidth : null,
                WidthDetail = width.IsKnown ? null : width.UnknownReason,
                SignednessState = HdlSymbolInfoState.Unavailable,
                UnpackedDimensions = field.HasUnpackedDimension
                    ? [new HdlDimensionInfo(field.UnpackedDimensionText, false, null)]
                    : Array.Empty<HdlDimensionInfo>(),
                Declaration = location.Line > 0 ? location : null,
                DeclarationState = location.Line > 0 ? HdlSymbolInfoState.Known : HdlSymbolInfoState.Unavailable,
                ScopePath = scopePath + " › " + owner.Name,
                Constant = HdlConstantInfo.NotApplicable,
                RuntimeValueNotice = "Runtime value unavailable in static analysis. Use simulation to inspect signal values.",
                Usage = HdlUsageCounts.NotApplicable,
            };
            if (location.Line > 0 && string.Equals(location.FilePath, filePath, StringComparison.OrdinalIgnoreCase))
                entries.Add(new HdlSymbolInfoIndex.Entry(location.Line, location.Column,
                    location.ColumnReliable, field.Name, key, IsDeclaration: true));
        }
    }

    private static HdlConstantInfo DescribeConstant(HdlSymbol symbol, CancellationToken cancellationToken)
    {
        if (!StaticallyValuedKinds.Contains(symbol.Kind))
            return HdlConstantInfo.NotApplicable;
        // Type parameters keep their text but state no value.
        if (symbol.IsTypeParameter)
            return new HdlConstantInfo(HdlConstantValueState.NotApplicable,
                symbol.ValueText.Length > 0 ? symbol.ValueText : null, null, null, null,
                null, null, false, false,
                "A type parameter names a type, not a value.");
        if (symbol.ValueExpression is null)
        {
            // A genvar has no single value: it takes one per generate
            // iteration, so none is stated here.
            if (symbol.Kind == HdlSymbolKind.Genvar)
                return new HdlConstantInfo(HdlConstantValueState.NotApplicable, null, null, null, null,
                    null, null, false, false,
                    "A genvar takes a value only within a generate iteration.");
            // A symbol without a value expression may still carry a known
            // constant value on its type information.
            if (symbol.TypeInfo is { ConstantValue: { IsKnown: true } } t)
                return FromKnownInteger(t.ConstantValue!, t.PackedWidth, t.Signedness == HdlSignedness.Signed);
            return new HdlConstantInfo(HdlConstantValueState.Unknown, null, null, null, null,
                null, null, false, false,
                "The declaration records no value expression.");
        }

        HdlConstResult result;
        try
        {
            var ctx = new HdlConstEvalContext(cancellationToken);
            result = HdlConstEvaluationEngine.EvaluateSyntax(symbol.ValueExpression, symbol.DeclaringScope, ctx);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return new HdlConstantInfo(HdlConstantValueState.EvaluationFailed, null, null, null, null,
                null, null, false, false,
                "The value could not be evaluated.");
        }

        if (!result.Success || result.Value is null)
            return new HdlConstantInfo(HdlSymbolInfoText.ConstantStateFor(result.Reason), null, null, null, null,
                null, null, false, false,
                HdlSymbolInfoText.ConstantFailureReason(result.Reason));

        return FromConstValue(result.Value);
    }

    /// <summary>
    /// A value the analysis already carries as a known integer, displayed the
    /// way FromConstValue displays an HdlConstValue.
    /// </summary>
    private static HdlConstantInfo FromKnownInteger(HdlResolvedValue value, HdlWidthInfo? width, bool isSigned)
    {
        // Binary is produced only when the width is known and the value is non-negative. Hex is
        // produced only for non-negative values. 255 becomes "0xFF", and 0 becomes "0x0" through
        // the PadLeft.
        var bits = width is { IsKnown: true } ? width.BitWidth : (int?)null;
        return new HdlConstantInfo(
            HdlConstantValueState.Known,
            value.Value.ToString(CultureInfo.InvariantCulture),
            bits is { } b && value.Value >= 0
                ? FormatBinary(new BigInteger(value.Value), BigInteger.Zero, BigInteger.Zero, b) : null,
            value.Value.ToString(CultureInfo.InvariantCulture),
            value.Value >= 0 ? "0x" + new BigInteger(value.Value).ToString("X").TrimStart('0').PadLeft(1, '0')
                : null,
            bits, isSigned, false, false, null);
    }

    private static HdlConstantInfo FromConstValue(HdlConstValue v)
    {
        // An all-unknown value of width 8 shows "8'x". Without a width it shows "'x".
        if (v.IsAllUnknown)
            return new HdlConstantInfo(HdlConstantValueState.Unknown,
                v.Width is { } w ? $"{w}'x" : "'x", null, null, null,
                v.Width, v.IsSigned, true, false,
                "Every bit of the value is unknown.");

        // Without a width, a value with unknown bits falls through to the numeric display below.
        if (v.HasUnknownBits && v.Width is { } knownWidth)
        {
            // A partially-unknown value is shown bit by bit, x and z included.
            var bits = FormatBinary(v.Value, v.XMask, v.ZMask, knownWidth);
            return new HdlConstantInfo(HdlConstantValueState.PartiallyUnknown,
                $"{knownWidth}'b{bits}", $"{knownWidth}'b{bits}", null, null, knownWidth, v.IsSigned,
                !v.XMask.IsZero, !v.ZMask.IsZero,
                "Some bits are x or z, so there is no single numeric value.");
        }

        var display = v.Value.ToString(CultureInfo.InvariantCulture);
        string? binary = null;
        string? hex = null;
        // Negative values show decimal only. Sized non-negative values get sized binary and hex,
        // such as "8'b00001111" and "8'hF".
        if (v.Width is { } width && v.Value.Sign >= 0)
        {
            binary = $"{width}'b{FormatBinary(v.Value, BigInteger.Zero, BigInteger.Zero, width)}";
            hex = $"{width}'h{ToHex(v.Value)}";
        }
        else if (v.Value.Sign >= 0)
            hex = "0x" + ToHex(v.Value);

        return new HdlConstantInfo(HdlConstantValueState.Known, display, binary, display, hex,
            v.Width, v.IsSigned, false, false, null);
    }

    private static string ToHex(BigInteger value)
    {
        // BigInteger hex output of a positive value can carry a leading 0 as a sign digit, so 255
        // formats as "0FF". Trimming gives "FF". Zero trims to empty and is restored as "0".
        var hex = value.ToString("X", CultureInfo.InvariantCulture).TrimStart('0');
        return hex.Length == 0 ? "0" : hex;
    }

    // Renders the low bits of the value at the given width, at most 256 of
    // them; a wider value is marked with a leading ellipsis.
    private static string FormatBinary(BigInteger value, BigInteger xMask, BigInteger zMask, int width)
    {
        // Width is clamped to 1..256. A zero or negative width still renders one bit. A width of
        // 300 renders the low 256 bits behind a leading "…". For each bit, x takes precedence over
        // z.
        int shownWidth = Math.Clamp(width, 1, 256);
        var chars = new char[shownWidth];
        for (int i = shownWidth - 1, j = 0; i >= 0; i--, j++)
        {
            // Shifting right by i and testing parity reads bit i. With value 0101, an x mask of
            // 0010 and width 4, the output is "01x1".
            if (!(xMask >> i).IsEven) chars[j] = 'x';
            else if (!(zMask >> i).IsEven) chars[j] = 'z';
            else chars[j] = (value >> i).IsEven ? '0' : '1';
        }
        var display = new string(chars);
        return width > 256 ? "…" + display : display;
    }

    private static HdlSymbolLocation Remap(HdlSourceMap? sourceMap, string fallbackPath, int line, int column)
    {
        if (line <= 0)
            return new HdlSymbolLocation(fallbackPath, 0, 0, false, false, IsFromMacroExpansion: false);
        if (sourceMap is null)
            return new HdlSymbolLocation(fallbackPath, line, column, column > 0, false, IsFromMacroExpansion: false);

        var mapping = sourceMap.Resolve(line, column);
        var path = mapping.OriginalFilePath.Length > 0 ? mapping.OriginalFilePath : fallbackPath;
        // When columns are not reliable, the column is dropped to 0 and the location is flagged as
        // coming from macro expansion, even if no macro name was recorded.
        var col = mapping.ColumnsReliable ? column : 0;
        return new HdlSymbolLocation(path, mapping.OriginalLine, col,
            mapping.ColumnsReliable && col > 0, mapping.IsFromInclude,
            IsFromMacroExpansion: mapping.ExpandedMacroName != null || !mapping.ColumnsReliable);
    }

    private static readonly HashSet<HdlSymbolKind> RuntimeObjectKinds = new()
        { HdlSymbolKind.Net, HdlSymbolKind.Variable, HdlSymbolKind.Integer, HdlSymbolKind.Port, HdlSymbolKind.ClassProperty };
    private static readonly HashSet<HdlSymbolKind> StaticallyValuedKinds = new()
        {
            HdlSymbolKind.Parameter, HdlSymbolKind.LocalParam, HdlSymbolKind.EnumLiteral,
            HdlSymbolKind.Genvar, HdlSymbolKind.ClassParameter
        };
    /// <summary>
    /// Genvars are counted but are not signals, so they get no value range.
    /// </summary>
    private static readonly HashSet<HdlSymbolKind> CountableKinds = new()
        { HdlSymbolKind.Net, HdlSymbolKind.Variable, HdlSymbolKind.Integer, HdlSymbolKind.Port, HdlSymbolKind.Genvar };
    private static readonly HashSet<HdlSymbolKind> SignalKinds = new()
        { HdlSymbolKind.Net, HdlSymbolKind.Variable, HdlSymbolKind.Integer, HdlSymbolKind.Port };
    /// <summary>
    /// Unknown is included, so symbols of unrecognised kind still get width and signedness
    /// reported, or a reason why not.
    /// </summary>
    private static readonly HashSet<HdlSymbolKind> TypedKinds = new()
        {
            HdlSymbolKind.Net, HdlSymbolKind.Variable, HdlSymbolKind.Integer, HdlSymbolKind.Port,
            HdlSymbolKind.Parameter, HdlSymbolKind.LocalParam, HdlSymbolKind.Genvar,
            HdlSymbolKind.Typedef, HdlSymbolKind.Enum, HdlSymbolKind.EnumLiteral,
            HdlSymbolKind.Struct, HdlSymbolKind.ClassProperty, HdlSymbolKind.ClassParameter,
            HdlSymbolKind.Event, HdlSymbolKind.Unknown
        };

    /// <summary>
    /// Integral type keywords that carry no packed range in the declaration
    /// (`int`, `byte`, `longint`, ...). Used to explain the missing width.
    /// </summary>
    private static readonly HashSet<string> UnmodelledIntegralKeywords = new(StringComparer.Ordinal)
        { "int", "integer", "byte", "shortint", "longint", "time" };
}
