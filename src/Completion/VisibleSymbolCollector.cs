namespace TalnoLor.Completion
{
    using TalnoLor.HdlEngine.Symbols;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// Gathers every symbol visible at a given scope, in lexical-resolution order.
    /// <para>
    /// The same declaration can be reached through more than one scope, so collection is keyed by name rather than
    /// by object identity: the nearest binding of a name wins.
    /// </para>
    /// </summary>
    internal static class VisibleSymbolCollector
    {
        /// <summary>
        /// Enumerates the declarations visible from <paramref name="innermost"/>, nearest binding first.
        /// </summary>
        /// <param name="innermost">The scope holding the caret.</param>
        /// <param name="designUnitScope">
        /// The scope for the design unit the caret sits in, used to tag its declarations as
        /// <see cref="SymbolOrigin.DesignUnit"/>. Pass <c>null</c> when the caller has not resolved it.
        /// </param>
        /// <param name="cancellationToken">
        /// Checked between scope steps and symbols, so a stale request stops early rather than finishing.
        /// </param>
        public static IReadOnlyList<VisibleSymbol> Collect(HdlScope innermost, HdlScope? designUnitScope = null, CancellationToken cancellationToken = default)
        {
            var results = new List<VisibleSymbol>();
            // A null scope yields an empty list, not an exception.
            if (innermost is null)
            {
                return results;
            }

            // Names are compared ordinally, so they are case-sensitive. The first symbol added
            // under a name hides every later one, so insertion order is the shadowing order.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            bool isInnermost = true;
            for (HdlScope? step = innermost; step is not null; step = step.Parent)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The innermost scope is always Local, even when it is itself a module. Outer
                // scopes are DesignUnit when they are the given scope or have a design-unit kind.
                SymbolOrigin stepOrigin = isInnermost
                    ? SymbolOrigin.Local
                    : ReferenceEquals(step, designUnitScope) || IsDesignUnit(step)
                        ? SymbolOrigin.DesignUnit
                        : SymbolOrigin.Enclosing;
                // Within one step, the scope's own declarations come before base-class,
                // named-import and wildcard-import symbols, so they shadow them. Imports of an
                // inner scope still shadow declarations of outer scopes.
                AddAll(step.Symbols, stepOrigin, "", results, seen, cancellationToken);

                // A class scope also exposes the declarations along its extends-base chain.
                if (step.Kind == HdlScopeKind.Class)
                {
                    // Base-class members are tagged Enclosing, not Local, even when the caret is
                    // in the class itself.
                    foreach (HdlScope baseScope in step.BaseChain())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        AddAll(baseScope.Symbols, SymbolOrigin.Enclosing, "", results, seen, cancellationToken);
                    }
                }

                // A named import contributes only the one name, tagged with the owning package's
                // name.
                foreach ((string name, HdlScope owner) in step.NamedImports)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A package whose exports cannot be read contributes nothing rather than failing the whole
                    // request.
                    HdlSymbol? exportedSymbol = FindExportedSafely(owner, name);
                    if (exportedSymbol is not null)
                    {
                        Add(exportedSymbol, SymbolOrigin.Imported, owner.Name, results, seen);
                    }
                }

                foreach (HdlScope imported in step.ImportedPackageScopes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each wildcard import starts a fresh visiting set, so a package reachable by
                    // two imports is walked twice. The shared name set still drops the duplicates.
                    CollectFromPackage(imported, results, seen, new HashSet<HdlScope>(), cancellationToken);
                }

                isInnermost = false;
            }

            return results;
        }

        /// <summary>
        /// Pulls a package's own declarations, its named re-exports, and (transitively) everything its imported
        /// packages provide in turn.
        /// </summary>
        private static void CollectFromPackage(HdlScope packageScope, List<VisibleSymbol> results, HashSet<string> emitted, HashSet<HdlScope> visiting, CancellationToken cancellationToken)
        {
            // Each package is visited once per walk, which also stops import cycles.
            if (!visiting.Add(packageScope))
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            AddAll(packageScope.Symbols, SymbolOrigin.Imported, packageScope.Name, results, emitted, cancellationToken);
            foreach ((string name, HdlScope owner) in packageScope.NamedImports)
            {
                // A package already visited in this walk has added all its own declarations, so a
                // named import from it adds nothing new.
                if (visiting.Contains(owner))
                {
                    continue;
                }

                HdlSymbol? exportedSymbol = FindExportedSafely(owner, name);
                if (exportedSymbol is not null)
                {
                    Add(exportedSymbol, SymbolOrigin.Imported, owner.Name, results, emitted);
                }
            }

            foreach (HdlScope imported in packageScope.ImportedPackageScopes)
            {
                // Recursion depth follows the import chain. The visiting set bounds it to the
                // number of distinct packages.
                CollectFromPackage(imported, results, emitted, visiting, cancellationToken);
            }
        }

        private static void AddAll(IReadOnlyList<HdlSymbol> symbols, SymbolOrigin origin, string packageName, List<VisibleSymbol> results, HashSet<string> emitted, CancellationToken cancellationToken)
        {
            foreach (HdlSymbol symbol in symbols)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Add(symbol, origin, packageName, results, emitted);
            }
        }

        private static void Add(HdlSymbol symbol, SymbolOrigin origin, string packageName, List<VisibleSymbol> results, HashSet<string> emitted)
        {
            // Unnamed symbols are skipped without reserving a name, so they never hide a later
            // named symbol.
            if (symbol.Name.Length == 0)
            {
                return;
            }

            // A name already emitted belongs to a nearer binding, so this one is dropped.
            if (!emitted.Add(symbol.Name))
            {
                return;
            }

            results.Add(new VisibleSymbol(symbol, origin, packageName));
        }

        private static HdlSymbol? FindExportedSafely(HdlScope packageScope, string name)
        {
            try
            {
                return packageScope.FindExported(name);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static bool IsDesignUnit(HdlScope scope)
        {
            // Module, Program and Interface scopes count as design units even when they are not
            // the scope the caller resolved.
            return scope.Kind is HdlScopeKind.Module or HdlScopeKind.Program or HdlScopeKind.Interface;
        }

        /// <summary>One candidate, together with where it was found and the package it came from.</summary>
        internal readonly record struct VisibleSymbol(HdlSymbol Symbol, SymbolOrigin Origin, string PackageName);

        /// <summary>
        /// Where a collected declaration sits relative to the caret.
        /// </summary>
        internal enum SymbolOrigin
        {
            /// <summary>Declared in the innermost scope, the one holding the caret.</summary>
            Local,

            /// <summary>Declared in an outer enclosing scope or in a class's extends-base chain.</summary>
            Enclosing,

            /// <summary>Declared in the design unit enclosing the caret.</summary>
            DesignUnit,

            /// <summary>Declared in a directly or wildcard-imported package.</summary>
            Imported,
        }
    }
}
