/*
 * Collects declaration candidates for a name or source position from the project module index,
 * each file's semantic index and the current file's structure items. ForName merges indexed module
 * definitions with matching structure items, and drops structure items that repeat a module
 * already found at the same line of the current file. ForInstantiationType and ForNamedFormal scan
 * every recorded instance for one at the requested file and line, then resolve through that
 * instance's resolved definition. ForDefinition and MembersNamed prefer real symbols from the
 * defining file's semantic index and fall back to entries built by Synthesize when none match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.HdlEngine.SymbolInfo;

namespace TalnoLor.Inspector
{
    /// <summary>
    /// Project-level declaration candidates resolved from the module index and the
    /// current file's structure items.
    /// </summary>
    internal static class ProjectDeclarationCandidates
    {
        /// <summary>
        /// Module definitions from the index come first, then matching structure items of the
        /// current file, so callers see project-wide modules ahead of local declarations.
        /// </summary>
        public static IReadOnlyList<HdlSymbolInfo> ForName(
            string name,
            string currentFile,
            IReadOnlyList<HdlStructureItem> structureItems,
            RtlProjectModuleIndex moduleIndex)
        {
            var candidates = new List<HdlSymbolInfo>();
            // A null or empty name yields an empty list without consulting the index or the
            // structure items.
            if (string.IsNullOrEmpty(name))
                return candidates;

            if (moduleIndex != null
                && moduleIndex.DefinitionsByName.TryGetValue(name, out var modules))
            {
                foreach (var definition in modules)
                {
                    // Definitions with no file path are skipped because a candidate needs a
                    // location to navigate to.
                    if (!string.IsNullOrEmpty(definition.FilePath))
                        candidates.Add(ForDefinition(definition, moduleIndex));
                }
            }

            if (structureItems != null)
            {
                foreach (var item in structureItems)
                {
                    // Names are compared case-sensitively, and items without a positive line
                    // number are ignored.
                    if (!string.Equals(item.Name, name, StringComparison.Ordinal) || item.LineNumber <= 0) continue;
                    if (candidates.Any(c =>
                        c.Declaration is HdlSymbolLocation loc
                        && loc.Line == item.LineNumber
                        && currentFile.Length > 0
                        && RtlProjectFilePolicy.AreSameFile(loc.FilePath, currentFile))) continue;
                    // The kind label is the lowercased enum name, so Localparam becomes
                    // "localparam". Column 0 makes the location's column flag false.
                    candidates.Add(Synthesize(name, KindOf(item.Kind), item.Kind.ToString().ToLowerInvariant(),
                        currentFile, item.LineNumber, 0));
                }
            }
            return candidates;
        }

        /// <summary>
        /// Returns the resolved definition of the first instance whose type name, file and type
        /// line match. The column is checked only when both the query and the instance have a
        /// positive column. A matching instance with no resolved definition gives an empty list and
        /// ends the search.
        /// </summary>
        public static IReadOnlyList<HdlSymbolInfo> ForInstantiationType(
            string file,
            int line,
            int column,
            string typeName,
            RtlProjectModuleIndex moduleIndex)
        {
            foreach (var instances in moduleIndex.InstancesByParentModule.Values)
            {
                foreach (var instance in instances)
                {
                    if (!string.Equals(instance.InstanceType, typeName, StringComparison.Ordinal)
                        || !RtlProjectFilePolicy.AreSameFile(instance.FilePath, file)
                        || instance.TypeLine != line)
                    {
                        continue;
                    }

                    if (column > 0 && instance.TypeColumn > 0 && instance.TypeColumn != column)
                        continue;

                    var definition = instance.ResolvedDefinition;
                    return definition == null
                        ? Array.Empty<HdlSymbolInfo>()
                        : new[] { ForDefinition(definition, moduleIndex) };
                }
            }
            return Array.Empty<HdlSymbolInfo>();
        }

        /// <summary>
        /// Resolves the formal name at a position to either a port, through a named port connection
        /// in the instantiation's syntax tree, or a parameter, through a parameter override that
        /// lies between the type name and the instance name.
        /// </summary>
        public static IReadOnlyList<HdlSymbolInfo> ForNamedFormal(
            string file,
            int line,
            int column,
            string name,
            RtlProjectModuleIndex moduleIndex)
        {
            foreach (var instances in moduleIndex.InstancesByParentModule.Values)
            {
                foreach (var instance in instances)
                {
                    var ast = instance.InstantiationNode;
                    if (ast == null || !RtlProjectFilePolicy.AreSameFile(instance.FilePath, file)) continue;

                    foreach (var inst in ast.Children.OfType<HdlModuleInstanceNode>())
                    {
                        foreach (var connection in inst.Children.OfType<HdlPortConnectionNode>())
                        {
                            if (!string.Equals(connection.FormalName, name, StringComparison.Ordinal)
                                || connection.Span.StartLine != line) continue;
                            // Allows a small column tolerance. A connection starting at column 7
                            // is shifted to 8, so query column 10 matches (difference 2) but
                            // column 12 does not (difference 4).
                            if (column > 0
                                && Math.Abs(connection.Span.StartColumn + 1 - column) > 3)
                                continue;

                            var definition = instance.ResolvedDefinition;
                            return definition == null
                                ? Array.Empty<HdlSymbolInfo>()
                                : MembersNamed(definition, name, moduleIndex)
                                      .Where(m => m.Kind == HdlSymbolKind.Port)
                                      .ToList();
                        }
                    }

                    // The parameter branch runs only if the override list contains the name and
                    // both the type and instance lines are known.
                    if (ast.ParameterOverrideNames.Any(n => string.Equals(n, name, StringComparison.Ordinal))
                        && instance.TypeLine > 0 && instance.Line > 0)
                    {
                        var afterType = line > instance.TypeLine
                            || (line == instance.TypeLine && column > instance.TypeColumn);
                        var beforeInstance = line < instance.Line
                            || (line == instance.Line && column < instance.Column);
                        if (afterType && beforeInstance)
                        {
                            var definition = instance.ResolvedDefinition;
                            return definition == null
                                ? Array.Empty<HdlSymbolInfo>()
                                : MembersNamed(definition, name, moduleIndex)
                                      .Where(m => m.Kind == HdlSymbolKind.Parameter)
                                      .ToList();
                        }
                    }
                }
            }
            return Array.Empty<HdlSymbolInfo>();
        }

        /// <summary>
        /// Searches the defining file's semantic index in source order for a module symbol with the
        /// same name and line, and returns the first one found. Otherwise it builds a Module entry
        /// scoped to "compilation unit" from the definition's own file, line and column.
        /// </summary>
        internal static HdlSymbolInfo ForDefinition(
            RtlProjectModuleDefinition definition,
            RtlProjectModuleIndex moduleIndex)
        {
            if (moduleIndex.TryGetFileSemantics(
                RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath), out var semantics))
            {
                foreach (var key in semantics.Index.DeclarationKeysInSourceOrder)
                {
                    var symbol = semantics.Index.GetSymbol(key);
                    if (symbol != null
                        && symbol.Kind == HdlSymbolKind.Module
                        && string.Equals(symbol.Name, definition.Name, StringComparison.Ordinal)
                        && symbol.Declaration is HdlSymbolLocation location
                        && location.Line == definition.Line)
                        return symbol;
                }
            }

            return Synthesize(definition.Name, HdlSymbolKind.Module, "Module",
                definition.FilePath, definition.Line, definition.Column, "compilation unit");
        }

        /// <summary>
        /// Semantic symbols must be a port or a parameter, have the exact name, and have the scope
        /// path "module &lt;definition name&gt;".
        /// </summary>
        internal static IReadOnlyList<HdlSymbolInfo> MembersNamed(
            RtlProjectModuleDefinition definition,
            string name,
            RtlProjectModuleIndex moduleIndex)
        {
            var candidates = new List<HdlSymbolInfo>();
            var scope = "module " + definition.Name;

            if (moduleIndex.TryGetFileSemantics(
                RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath), out var semantics))
            {
                foreach (var key in semantics.Index.DeclarationKeysInSourceOrder)
                {
                    var symbol = semantics.Index.GetSymbol(key);
                    if (symbol == null
                        || (symbol.Kind != HdlSymbolKind.Port && symbol.Kind != HdlSymbolKind.Parameter)
                        || !string.Equals(symbol.Name, name, StringComparison.Ordinal)
                        || !string.Equals(symbol.ScopePath, scope, StringComparison.Ordinal))
                        continue;
                    candidates.Add(symbol);
                }
                // Returns only when the semantic index produced matches. Otherwise control falls
                // through to the definition's port list, which can add ports but never parameters,
                // so a parameter lookup without semantic data comes back empty.
                if (candidates.Count > 0) return candidates;
            }

            foreach (var port in definition.Ports)
            {
                // Ports without a positive line number are skipped, matching the rule in ForName.
                if (!string.Equals(port.Name, name, StringComparison.Ordinal) || port.Line <= 0) continue;
                candidates.Add(Synthesize(name, HdlSymbolKind.Port, "Port", definition.FilePath, port.Line, port.Column, scope));
            }
            return candidates;
        }

        /// <summary>
        /// Builds a candidate marked as Known whose declaration points at the given file, line and
        /// column. The flag after the column is true only when a column is known.
        /// </summary>
        private static HdlSymbolInfo Synthesize(
            string name,
            HdlSymbolKind kind,
            string kindLabel,
            string file,
            int line,
            int column,
            string scope = "")
        {
            return new HdlSymbolInfo
            {
                Name = name,
                Kind = kind,
                KindLabel = kindLabel,
                FilePath = file,
                Declaration = new HdlSymbolLocation(file, line, column, column > 0, false, false),
                DeclarationState = HdlSymbolInfoState.Known,
                ScopePath = scope
            };
        }

        /// <summary>
        /// Signal maps to Net and Instantiation to Instance, and any kind not listed becomes
        /// Unknown.
        /// </summary>
        private static HdlSymbolKind KindOf(HdlStructureItemKind kind)
        {
            switch (kind)
            {
                case HdlStructureItemKind.Module: return HdlSymbolKind.Module;
                case HdlStructureItemKind.Package: return HdlSymbolKind.Package;
                case HdlStructureItemKind.Function: return HdlSymbolKind.Function;
                case HdlStructureItemKind.Task: return HdlSymbolKind.Task;
                case HdlStructureItemKind.Parameter: return HdlSymbolKind.Parameter;
                case HdlStructureItemKind.Localparam: return HdlSymbolKind.LocalParam;
                case HdlStructureItemKind.Port: return HdlSymbolKind.Port;
                case HdlStructureItemKind.Signal: return HdlSymbolKind.Net;
                case HdlStructureItemKind.Typedef: return HdlSymbolKind.Typedef;
                case HdlStructureItemKind.Enum: return HdlSymbolKind.Enum;
                case HdlStructureItemKind.Struct: return HdlSymbolKind.Struct;
                case HdlStructureItemKind.Instantiation: return HdlSymbolKind.Instance;
                default: return HdlSymbolKind.Unknown;
            }
        }
    }
}
