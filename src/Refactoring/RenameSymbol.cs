using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalnoLor.CodeActions;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.Lexer;
using TalnoLor.HdlEngine.SymbolInfo;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Inspector;

namespace TalnoLor.Refactoring;

/// <summary>Plans a rename of the symbol under the caret, or refuses one that cannot be done
/// completely and exactly.
///
/// Reference search reports declarations as well as uses, so the planner takes those rows as the
/// <b>set to change</b> and then checks each one against the file. A row whose token cannot be
/// located, a declaration inside a macro expansion, or an occurrence of the identifier that nothing
/// accounts for is reported as a refusal rather than edited.</summary>
internal static class RenameSymbolPlanner
{
    /// <summary>The kinds a rename may be planned for.</summary>
    private static readonly HashSet<HdlSymbolKind> SupportedKinds = new()
    {
        HdlSymbolKind.Net, HdlSymbolKind.Variable,
        HdlSymbolKind.Port, HdlSymbolKind.Parameter, HdlSymbolKind.LocalParam, HdlSymbolKind.Integer,
        HdlSymbolKind.Genvar, HdlSymbolKind.Task, HdlSymbolKind.Function, HdlSymbolKind.Module,
    };


    /// <summary>Why <paramref name="symbol"/> cannot be renamed, or null.</summary>
    public static string? UnsupportedReason(HdlSymbolInfo symbol)
    {
        if (!SupportedKinds.Contains(symbol.Kind))
            return RenameText.UnsupportedKind(symbol.KindLabel.Length > 0 ? symbol.KindLabel : symbol.Kind.ToString(), symbol.Name);

        // A module has no enclosing module, so the scope test below does not apply to it.
        if (symbol.Kind is HdlSymbolKind.Module) return null;
        var scope = symbol.ScopePath;
        // Only symbols declared inside a module, and outside any class, interface, covergroup or constraint.
        if (!scope.StartsWith("module ", StringComparison.Ordinal)) return RenameText.UnsupportedScope(symbol.Name, scope);
        // Every segment is checked, so a class or interface anywhere in the chain refuses the
        // rename.
        foreach (var part in scope.Split(" › ", StringSplitOptions.None))
            if (part.StartsWith("class ", StringComparison.Ordinal) || part.StartsWith("interface ", StringComparison.Ordinal)
                || part.StartsWith("covergroup ", StringComparison.Ordinal) || part.StartsWith("constraint ", StringComparison.Ordinal))
                return RenameText.UnsupportedScope(symbol.Name, scope);
        return null;
    }

    /// <summary>True when renaming <paramref name="symbol"/> could be planned at all.</summary>
    public static bool IsSupported(HdlSymbolInfo symbol) => UnsupportedReason(symbol) is null;

    /// <summary>The rename target for a symbol under the caret.</summary>
    public static RenameTarget TargetOf(HdlSymbolInfo symbol)
    {
        var declaration = symbol.Declaration;
        // This falls back to the symbol's own file when there is no declaration or its path is
        // empty.
        var declaringFile = declaration is { FilePath.Length: > 0 } d ? d.FilePath : symbol.FilePath;
        return new RenameTarget(symbol.Name, symbol.Kind, symbol.KindLabel, symbol.ScopePath,
            declaringFile, declaration is { } l ? l.Line : 0, symbol.SymbolKey);
    }

    /// <summary>Analyses one symbol: which sites to change and which to refuse.
    ///
    /// Nothing is written and nothing is invented. Reference search supplies the declaration and
    /// every use it could find; every file is then scanned for <em>other</em> occurrences of the
    /// identifier that search did not report. Anything that cannot be decided is reported as a
    /// refusal rather than accepted or guessed — see <see cref="Account"/>.</summary>
    public static RenameAnalysis Analyse(HdlSymbolInfo symbol, InspectorReferenceSet references,
        RtlProjectModuleIndex? moduleIndex, IReadOnlyList<RenameSourceDocument> documents,
        RenameScope renameScope, string? projectId, long projectRevision, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(renameScope);

        var target = TargetOf(symbol);
        if (UnsupportedReason(symbol) is { } reason)
            return RenameAnalysis.Refused(target, renameScope, new[] { new RenameBlocker(reason) });

        // Keyed by canonical path so one file is one document however it was spelled.
        var byPath = new Dictionary<string, RenameSourceDocument>(StringComparer.OrdinalIgnoreCase);
        // A later document with the same canonical path replaces an earlier one.
        foreach (var document in documents) byPath[RtlProjectFilePolicy.NormalizePath(document.FilePath)] = document;

        // A token map is built only for files that need it, once per file.
        var maps = new Dictionary<string, RenameTokenMap>(StringComparer.OrdinalIgnoreCase);
        RenameTokenMap MapFor(RenameSourceDocument document)
        {
            var key = RtlProjectFilePolicy.NormalizePath(document.FilePath);
            // Each file is tokenized at most once across the reference, instance and scan passes.
            if (!maps.TryGetValue(key, out var map)) maps[key] = map = new RenameTokenMap(document.Text, document.IsSystemVerilog);
            return map;
        }

        var blockers = new List<RenameBlocker>();
        var warnings = new List<string>();
        var sitesByFile = new Dictionary<string, List<RenameSite>>(StringComparer.OrdinalIgnoreCase);

        // The offsets already planned, so the scan can tell a site search already reported from one
        // it missed.
        var plannedOffsets = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        void AddSite(RenameSourceDocument document, in Token token, InspectorReferenceRow row)
        {
            var key = RtlProjectFilePolicy.NormalizePath(document.FilePath);
            if (!plannedOffsets.TryGetValue(key, out var offsets)) plannedOffsets[key] = offsets = new();
            // A site is keyed by its start offset, so a reference reported twice, or a declaration
            // that search also reported, becomes one site. The first report wins, and search rows
            // come before the synthesized declaration row.
            if (!offsets.Add(token.StartOffset)) return;

            var (context, line) = MapFor(document).LineOf(token);
            if (!sitesByFile.TryGetValue(key, out var list)) sitesByFile[key] = list = new();
            list.Add(new RenameSite(document.FilePath, token.Line, token.Column, token.StartOffset, token.Length,
                token.Text, context, line, row.Category, row.KindLabel, row.ScopePath, row.Annotation));
        }

        foreach (var row in references.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rows without a link or a symbol name have nothing to locate and are skipped.
            if (row.Link is not { } link || row.SymbolName is null) continue;

            // Files outside the rename scope are skipped, not refused.
            if (renameScope.Excludes(link.FilePath))
                continue;

            // A reported site in a file that was not supplied cannot be edited, so it refuses the
            // rename.
            if (!byPath.TryGetValue(RtlProjectFilePolicy.NormalizePath(link.FilePath), out var document))
            {
                blockers.Add(new RenameBlocker(RenameText.FileNotAvailable(FileName(link.FilePath)), link.FilePath, link.Line, link.Column));
                continue;
            }

            if (MapFor(document).Locate(link.Line, link.Column, row.SymbolName) is not { } token)
            {
                blockers.Add(new RenameBlocker(RenameText.SiteNotLocated(target.Name, FileName(link.FilePath), link.Line), link.FilePath, link.Line, link.Column));
                continue;
            }
            AddSite(document, token, row);
        }

        // The declaration itself: the change has to reach every site or none.
        if (symbol.Declaration is { } declaration && declaration.HasLine && !declaration.IsFromMacroExpansion
            && byPath.TryGetValue(RtlProjectFilePolicy.NormalizePath(declaration.FilePath), out var declarationFile))
        {
            // An unreliable column is not passed to Locate; column 0 is passed in its place.
            if (MapFor(declarationFile).Locate(declaration.Line, declaration.ColumnReliable ? declaration.Column : 0, target.Name) is { } declarationToken)
                AddSite(declarationFile, declarationToken, new InspectorReferenceRow { Category = InspectorReferenceCategory.Declaration, KindLabel = "Declaration", ScopePath = symbol.ScopePath, SymbolName = target.Name });
            else
                blockers.Add(new RenameBlocker(RenameText.SiteNotLocated(target.Name, FileName(declaration.FilePath), declaration.Line), declaration.FilePath, declaration.Line, declaration.Column));
        }
        // A declaration inside a macro expansion would edit the macro text and so change every use of
        // the macro rather than this symbol: a refusal, not a site.
        else if (symbol.Declaration is { } macroDeclaration && macroDeclaration.IsFromMacroExpansion)
            blockers.Add(new RenameBlocker(RenameText.SiteInMacroExpansion(target.Name, FileName(macroDeclaration.FilePath), macroDeclaration.Line), macroDeclaration.FilePath, macroDeclaration.Line, macroDeclaration.Column));

        RtlProjectModuleDefinition? definition = null;
        var instanceTypes = new HashSet<string>(StringComparer.Ordinal);
        if (moduleIndex is not null)
        {
            if (target.ModuleName is { } moduleOfSymbol)
            {
                // The module itself, or the module that declares the symbol.
                definition = ProjectReferenceSearch.MatchDefinition(
                    moduleIndex, target.Kind is HdlSymbolKind.Module ? target.Name : moduleOfSymbol,
                    target.DeclaringFile, target.DeclarationLine, target.Kind is HdlSymbolKind.Module);
                // These are the module types instantiated directly inside the matched definition.
                if (definition is not null && moduleIndex.InstancesByParentModule.TryGetValue(definition.Name, out var directInstances))
                    foreach (var instance in directInstances) instanceTypes.Add(instance.InstanceType);
            }
            else if (target.Kind is HdlSymbolKind.Module)
                definition = ProjectReferenceSearch.MatchDefinition(moduleIndex, target.Name, target.DeclaringFile, target.DeclarationLine, true);
        }

        // Instantiation sites are only examined when search was project-wide and a module index
        // exists.
        var isProjectWide = references.IsProjectWide && moduleIndex is not null;
        // All three kinds are covered by the pattern. Without a matched definition, instantiation
        // sites cannot be enumerated for them, so the rename is refused.
        if (isProjectWide && definition is null && target.Kind is HdlSymbolKind.Module or HdlSymbolKind.Port or HdlSymbolKind.Parameter)
            blockers.Add(new RenameBlocker(RenameText.DefinitionNotMatched(target.Name)));

        // A port or parameter is also named at every instantiation of its module.
        if (isProjectWide && definition is not null && target.Kind is HdlSymbolKind.Port or HdlSymbolKind.Parameter)
        {
            var hasPositional = false;
            foreach (var (parent, instance) in InspectorSignalTraceBuilder.InstantiationSitesOf(definition, moduleIndex!))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (renameScope.Excludes(instance.FilePath)) continue;
                if (!byPath.TryGetValue(RtlProjectFilePolicy.NormalizePath(instance.FilePath), out var instanceDocument))
                {
                    blockers.Add(new RenameBlocker(RenameText.FileNotAvailable(FileName(instance.FilePath)), instance.FilePath, instance.Line, instance.Column));
                    continue;
                }

                var map = MapFor(instanceDocument);
                // Override sites are labelled with the scope of the module that contains the
                // instance.
                var scopePath = "module " + parent.Name;
                if (target.Kind is HdlSymbolKind.Parameter)
                {
                    if (instance.InstantiationNode is { } pOwner)
                    {
                        var pOverrides = pOwner.ParameterOverrideNames;
                        // Overrides are counted as positional only when none of them is named. A
                        // mix of named and positional overrides does not raise the warning.
                        if (!pOverrides.Any(n => n is { Length: > 0 }) && pOverrides.Count > 0)
                            hasPositional = true;

                        if (pOverrides.Any(name => string.Equals(name, target.Name, StringComparison.Ordinal)))
                        {
                            if (map.LocateOverrideFormal(instance.TypeLine, instance.TypeColumn, instance.Line, instance.Column, target.Name) is { } formalToken)
                            {
                                AddSite(instanceDocument, formalToken, new InspectorReferenceRow { Category = InspectorReferenceCategory.Other, KindLabel = "Parameter override", ScopePath = scopePath, SymbolName = target.Name, Annotation = instance.DisplayName });
                            }
                            else
                            {
                                blockers.Add(new RenameBlocker(RenameText.SiteNotLocated(target.Name, FileName(instance.FilePath), instance.Line), instance.FilePath, instance.Line, instance.Column));
                            }
                        }
                    }
                    // A parameter is only named in override lists, so port connections are never
                    // examined for it.
                    continue;
                }

                if (instance.InstantiationNode is not { } owner) continue;
                // A wildcard connection names the port with no token to edit, so renaming the port
                // would silently break that connection.
                if (owner.HasWildcardConnection) { blockers.Add(new RenameBlocker(RenameText.ImplicitConnection(target.Name, FileName(instance.FilePath), instance.Line, instance.DisplayName), instance.FilePath, instance.Line, instance.Column)); continue; }
                foreach (var (formalName, connection) in InspectorSignalTraceBuilder.ConnectionsOf(instance, moduleIndex!, parent))
                    if (string.Equals(formalName, target.Name, StringComparison.Ordinal))
                        if (connection.FormalName is null) hasPositional = true;
                        else if (connection.Span.StartLine > 0
                            && map.IsShorthandFormal(connection.Span.StartLine, connection.Span.StartColumn + 1, target.Name))
                            blockers.Add(new RenameBlocker(RenameText.ImplicitConnection(target.Name, FileName(instance.FilePath), connection.Span.StartLine, instance.DisplayName), instance.FilePath, connection.Span.StartLine, connection.Span.StartColumn));
            }
            if (hasPositional)
                warnings.Add("Positional parameter overrides and positional port connections name nothing and are left unchanged.");
        }

        // Without a module index, a name after a dot falls through to the member-chain check.
        var formals = moduleIndex is not null ? FormalTokenIndex.Build(moduleIndex) : null;

        var candidatesScanned = 0;
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = RtlProjectFilePolicy.NormalizePath(document.FilePath);
            // An escaped name is matched without its leading backslash, here and by the filter
            // below.
            var identifier = target.Name.TrimStart('\\');
            // A cheap text filter before tokenizing: an escaped name's characters follow its
            // backslash, so this text is present whenever the file spells the identifier.
            if (document.Text.IndexOf(identifier, StringComparison.Ordinal) < 0) continue;
            candidatesScanned++;

            var map = MapFor(document);
            // This stays null for a file with no planned sites, in which case every matching token
            // is accounted.
            plannedOffsets.TryGetValue(key, out var offsets);
            for (var k = 0; k < map.Tokens.Count; k++)
            {
                var token = map.Tokens[k];
                if (token.Kind is not (TokenKind.Identifier or TokenKind.EscapedIdentifier)) continue;
                if (!RenameTokenMap.Spells(in token, target.Name)) continue;

                // Already planned: search reported it or the declaration pass located it, so
                // accounting again would only produce a blocker for a site there is no
                // reason to refuse.
                if (offsets is not null && offsets.Contains(token.StartOffset)) continue;

                var problem = Account(document, map, k, in token, target, formals, definition, blockers, out var roleConflict);
                if (!roleConflict && problem is not null) blockers.Add(new RenameBlocker(RenameText.UnaccountedOccurrence(target.Name, FileName(document.FilePath), token.Line, problem), document.FilePath, token.Line, token.Column));
            }
        }
        // The declaring file is listed first, then the other files in path order. Sites within a
        // file are ordered by offset.
        var files = sitesByFile.OrderBy(kv => !RtlProjectFilePolicy.AreSameFile(kv.Key, target.DeclaringFile) ? 1 : 0).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new RenameFileSites(byPath[kv.Key], kv.Value.OrderBy(s => s.Offset).ToList())).ToList();

        // The declarations of every edited file, for checking the new name against them.
        var declarations = new List<RenameDeclaration>();
        foreach (var file in files)
        {
            // A file without an index contributes no declarations to the new-name check.
            if (file.Document.Index is not { } fileIndex) continue;
            foreach (var key in fileIndex.DeclarationKeysInSourceOrder)
                if (fileIndex.GetSymbol(key) is { } decl)
                    declarations.Add(new RenameDeclaration(file.FilePath, decl.Name, decl.ScopePath, decl.Kind, decl.KindLabel,
                        decl.Declaration is { } dl ? dl.Line : 0));
        }

        // Every module, interface and package name the project knows.
        var knownDefinitionNames = new HashSet<string>(StringComparer.Ordinal);
        // With no matched definition scope, no name counts as imported.
        var localImportNames = new Func<string, bool>(_ => false);
        if (moduleIndex is not null)
        {
            knownDefinitionNames.UnionWith(moduleIndex.DefinitionsByName.Keys);
            knownDefinitionNames.UnionWith(moduleIndex.InterfaceDefinitionsByName.Keys);
            knownDefinitionNames.UnionWith(moduleIndex.PackagesByName.Keys);
            // Names the owning module imports, by name or from a wildcard-imported package.
            if (definition is not null && moduleIndex.TryGetScope(definition, out var definitionScope))
            {
                var scope = definitionScope;
                localImportNames = name => scope.NamedImports.ContainsKey(name)
                    || scope.ImportedPackageScopes.Any(package => package.FindExported(name) is not null);
            }
        }

        if (moduleIndex is null)
            warnings.Add("No project is open, so only this file was examined. Other files that use this name were not checked.");
        else if (!isProjectWide)
            warnings.AddRange(references.Notes);
        // The scanned-file note is added only when nothing was refused.
        if (candidatesScanned > 0 && blockers.Count == 0)
            warnings.Add(RenameText.ScannedNote(candidatesScanned));
        return new RenameAnalysis(target, files, blockers, warnings, declarations, knownDefinitionNames, instanceTypes, localImportNames, isProjectWide, projectId, projectRevision) { ScopeDescription = renameScope.Description };
    }

    /// <summary>Decides whether one occurrence of the identifier that no planned site covers belongs
    /// to something else (null), or returns why it cannot be left alone — which makes the offset a
    /// refused candidate.
    ///
    /// The index resolution is consulted first: if every symbol it names is something other than the
    /// target the site is left alone, otherwise it is an occurrence search missed. Only when the index
    /// has no record of the identifier at that position do the syntactic cases below decide.</summary>
    private static string? Account(RenameSourceDocument document, RenameTokenMap map, int index, in Token token,
        RenameTarget target, FormalTokenIndex? formals,
        RtlProjectModuleDefinition? definition, List<RenameBlocker> blockers, out bool conflict)
    {
        conflict = false;
        if (document.Index is { } fileIndex)
        {
            var resolved = fileIndex.Resolve(token.Line, token.Column, token.Text);
            // An escaped identifier may be indexed without its backslash, so a miss is retried
            // with the bare spelling.
            if (resolved.Count == 0 && token.Kind == TokenKind.EscapedIdentifier)
                resolved = fileIndex.Resolve(token.Line, token.Column, token.Text.TrimStart('\\'));
            if (resolved.Count > 0)
            {
                // The occurrence is left alone when every binding is a different symbol key or is
                // declared in another file. A binding with the target's key in the declaring file
                // means the target sits at an offset nothing planned, so the occurrence is
                // refused.
                if (resolved.All(b => !string.Equals(b.SymbolKey, target.SymbolKey, StringComparison.Ordinal)
                    || !RtlProjectFilePolicy.AreSameFile(b.FilePath, target.DeclaringFile)))
                    return null;
                return "an identifier the current analysis did not resolve (an inactive conditional region, a defparam, a bind, or a construct the index does not record)";
            }
        }

        // After a dot is a formal name of an instantiation, or a member or hierarchical reference.
        var previousSignificant = map.PreviousSignificant(index);
        if (previousSignificant is { Kind: TokenKind.Dot })
        {
            if (formals is not null && formals.TryGet(document.FilePath, token.Line, token.Column, out var owner))
            {
                // If the formal belongs to an instance whose module was not resolved, ownership
                // cannot be decided. It is refused rather than left alone.
                if (owner is null) return "a port or parameter name of an instance whose module the project did not resolve";
                // A formal of another module's instance is that module's port or parameter, not
                // the target.
                if (!ReferenceEquals(owner, definition)) return null;
                return "an identifier the current analysis did not resolve (an inactive conditional region, a defparam, a bind, or a construct the index does not record)";
            }
            // A member of a value whose root resolves to no module or instance is not this symbol.
            if (map.MemberChainRoot(index) is { } chainRoot && document.Index is { } rootIndex)
            {
                var resolved = rootIndex.Resolve(chainRoot.Line, chainRoot.Column, chainRoot.Text);
                // If every binding of the chain root is something other than a module or an
                // instance, the name is a member of a value, not this symbol. A root with no
                // bindings falls through to refusal.
                if (resolved.Count > 0 && resolved.All(r => r.Kind is not (HdlSymbolKind.Module or HdlSymbolKind.Instance)))
                    return null;
            }

            return document.Index is null ? NotAnalysed(document, target) : "a member or hierarchical reference";
        }

        if (document.Index is null) return NotAnalysed(document, target);
        if (map.LineStartsWithDirective(token.Line))
            return "inside a compiler directive or macro body";
        return "an identifier the current analysis did not resolve (an inactive conditional region, a defparam, a bind, or a construct the index does not record)";
    }

    private static string NotAnalysed(RenameSourceDocument document, RenameTarget target) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            RenameText.FileNotAnalysed(FileName(document.FilePath)), target.Name);

    /// <summary>Builds the concrete edit for every analysed file, or refuses if an edit cannot be
    /// applied to the source.</summary>
    public static RenamePlan Plan(RenameAnalysis analysis, string newName)
    {
        // A null name is treated as empty, so the validator decides.
        var trimmed = (newName ?? "").Trim();
        var verdict = RenameNameValidator.Validate(analysis, trimmed);
        var fileEdits = new List<RenameFileEdit>();
        // When the name is invalid or the analysis is blocked, the plan still carries the verdict
        // but has no edits.
        if (verdict.IsValid && !analysis.IsBlocked)
        foreach (var file in analysis.Files)
        {
            // Each edit carries the original token text along with the replacement.
            var edits = file.Sites.OrderBy(s => s.Offset).Select(s => new SourceEdit(file.FilePath, s.Offset, s.Length, s.TokenText, trimmed)).ToList();
            var text = SourceEditApplier.Apply(file.Document.Text, edits);
            // A null from Apply refuses the whole plan. No file gets edits, and the first site of
            // the failing file is reported.
            if (text is null)
                return new RenamePlan(analysis with { Blockers = new[] { new RenameBlocker(RenameText.SiteNotLocated(analysis.Target.Name, FileName(file.FilePath), file.Sites[0].Line), file.FilePath, file.Sites[0].Line, file.Sites[0].Column) } }, trimmed, verdict, Array.Empty<RenameFileEdit>());
            fileEdits.Add(new RenameFileEdit(file.Document, file.Sites, edits, text));
        }
        return new RenamePlan(analysis, trimmed, verdict, fileEdits);
    }

    private static string FileName(string path)
    {
        try
        {
            var name = Path.GetFileName(path);
            // A path ending in a separator yields an empty name, so the full path is shown
            // instead.
            return name is { Length: > 0 } ? name : path;
        }
        catch (ArgumentException)
        {
            // A path the runtime rejects is shown as given.
            return path;
        }
    }

    /// <summary>The formal-name tokens of every instantiation in the project, and the parameter
    /// override regions between an instance's type and its label, each mapped to the module the
    /// instance names.</summary>
    private sealed class FormalTokenIndex
    {
        private readonly Dictionary<(string File, int Line, int Column), RtlProjectModuleDefinition?> _formals = new();
        private readonly List<(string File, int TypeLine, int TypeColumn, int Line, int Column, RtlProjectModuleDefinition? Owner)> _overrideRegions = new();

        public static FormalTokenIndex Build(RtlProjectModuleIndex moduleIndex)
        {
            var result = new FormalTokenIndex();
            var seen = new HashSet<HdlModuleInstantiationNode>(ReferenceEqualityComparer.Instance);
            foreach (var instances in moduleIndex.InstancesByParentModule.Values)
                foreach (var instance in instances)
                {
                    if (instance.InstantiationNode is not { } node) continue;
                    var file = RtlProjectFilePolicy.NormalizePath(instance.FilePath);
                    var owner = instance.ResolvedDefinition;
                    // A region is recorded only when at least one override is named and both
                    // positions are known. Positional overrides have no formal token to own.
                    if (node.ParameterOverrideNames.Any(n => n is { Length: > 0 }) && instance.TypeLine > 0 && instance.Line > 0)
                        result._overrideRegions.Add((file, instance.TypeLine, instance.TypeColumn, instance.Line, instance.Column, owner));
                    // One instantiation node can carry several instances, each reaching it
                    // separately. Override regions are still recorded for every instance, because
                    // each label ends a different region. The formals, however, are recorded once
                    // per node.
                    if (!seen.Add(node)) continue;
                    foreach (var child in node.Children.OfType<HdlModuleInstanceNode>())
                        foreach (var connection in child.Children.OfType<HdlPortConnectionNode>())
                            if (connection.FormalName is { Length: > 0 } && connection.Span.StartLine > 0)
                                result._formals[(file, connection.Span.StartLine, connection.Span.StartColumn + 1)] = owner;
                }
            return result;
        }

        public bool TryGet(string filePath, int line, int column, out RtlProjectModuleDefinition? owner)
        {
            var file = RtlProjectFilePolicy.NormalizePath(filePath);
            if (_formals.TryGetValue((file, line, column), out owner)) return true;
            // This allows a token that starts up to three columns either side of the recorded span
            // start. With a span recorded at column 10, columns 7 to 13 are tried after the exact
            // key.
            for (var c = column - 3; c <= column + 3; c++)
                if (_formals.TryGetValue((file, line, c), out owner)) return true;
            foreach (var region in _overrideRegions)
            {
                if (!string.Equals(region.File, file, StringComparison.OrdinalIgnoreCase)) continue;
                // The region is open at both ends. It lies strictly after the instance type and
                // strictly before the instance label. With the type at 5:1 and the label at 5:19,
                // a token at 5:9 is inside, but one at 5:19 is not.
                var afterType = line > region.TypeLine || line == region.TypeLine && column > region.TypeColumn;
                var beforeLabel = line < region.Line || line == region.Line && column < region.Column;
                if (afterType && beforeLabel)
                {
                    owner = region.Owner;
                    return true;
                }
            }
            owner = null;
            return false;
        }
    }
}
