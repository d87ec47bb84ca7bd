using System;
using System.Collections.Generic;
using TalnoLor.HdlEngine.Parser;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>
/// One lexical scope of the symbol table (file, module, package, generate branch, block, class, ...):
/// its own symbols in declaration order, its child scopes, its imports and, for a class, its base class.
/// </summary>
internal sealed class HdlScope
{
    private readonly List<HdlSymbol> _symbols = new();
    private readonly Dictionary<string, HdlSymbol> _byName = new(StringComparer.Ordinal);

    public HdlScope(HdlScopeKind kind, string name, HdlScope? parent = null)
    {
        Kind = kind;
        Name = name ?? "";
        Parent = parent;
        parent?.Children.Add(this);
    }

    public HdlScopeKind Kind { get; }

    public string Name { get; }

    public HdlScope? Parent { get; }

    public List<HdlScope> Children { get; } = new();

    /// <summary>The symbols declared directly in this scope, in declaration order.</summary>
    public IReadOnlyList<HdlSymbol> Symbols => _symbols;

    /// <summary>Members named by <c>import pkg::name;</c>, mapped to their package scope.</summary>
    public Dictionary<string, HdlScope> NamedImports { get; } = new(StringComparer.Ordinal);

    /// <summary>Packages imported with <c>import pkg::*;</c>, in import order.</summary>
    public List<HdlScope> ImportedPackageScopes { get; } = new();

    /// <summary>For a class scope: the scope of the class it extends, when resolved.</summary>
    public HdlScope? BaseScope { get; set; }

    public bool IsInterfaceClass { get; set; }

    /// <summary>For a generate branch: whether the branch elaborates; null when the condition is not constant.</summary>
    public bool? IsGenerateBranchActive { get; set; }

    /// <summary>For a module: false when its port list could not be fully read.</summary>
    public bool HasCompletePortList { get; set; } = true;

    /// <summary>For an interface: its modports by name.</summary>
    public Dictionary<string, HdlModportInfo> Modports { get; } = new(StringComparer.Ordinal);

    /// <summary>Functions declared in this scope that constant expressions may call, by name.</summary>
    public Dictionary<string, TaskOrFunctionSyntax> ConstantFunctions { get; } = new(StringComparer.Ordinal);

    /// <summary>For a class: the methods whose body is defined outside the class (<c>function C::m</c>).</summary>
    public HashSet<string> OutOfBlockDefinitionNames { get; } = new(StringComparer.Ordinal);

    /// <summary>Declares a symbol; false (with the earlier declaration) when the name is already declared here.</summary>
    public bool TryDeclare(HdlSymbol symbol, out HdlSymbol? existing)
    {
        if (_byName.TryGetValue(symbol.Name, out existing))
            return false;
        _byName[symbol.Name] = symbol;
        _symbols.Add(symbol);
        symbol.DeclaringScope ??= this;
        return true;
    }

    /// <summary>The symbol declared directly in this scope under the name.</summary>
    public HdlSymbol? FindLocal(string name) =>
        !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out var symbol) ? symbol : null;

    /// <summary>A symbol a package makes visible to an importer: its own declaration.</summary>
    public HdlSymbol? FindExported(string name) => FindLocal(name);

    /// <summary>
    /// Lexical lookup: this scope's own symbols, then inherited class members, explicit imports,
    /// wildcard imports, and so on outwards through the enclosing scopes.
    /// </summary>
    public HdlSymbol? Resolve(string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;
        for (var scope = this; scope != null; scope = scope.Parent)
        {
            var found = scope.ResolveHere(name);
            if (found != null)
                return found;
        }
        return null;
    }

    private HdlSymbol? ResolveHere(string name)
    {
        var local = FindLocal(name);
        if (local != null)
            return local;
        if (Kind == HdlScopeKind.Class)
        {
            var inherited = ResolveInheritedMember(name, out _);
            if (inherited != null)
                return inherited;
        }
        if (NamedImports.TryGetValue(name, out var owner))
        {
            var imported = owner.FindExported(name);
            if (imported != null)
                return imported;
        }
        foreach (var package in ImportedPackageScopes)
        {
            var imported = package.FindExported(name);
            if (imported != null)
                return imported;
        }
        return null;
    }

    /// <summary>The wildcard-imported packages of this scope (or its enclosing scopes) that declare the name; null when none.</summary>
    public IReadOnlyList<HdlScope>? FindWildcardCandidates(string name)
    {
        for (var scope = this; scope != null; scope = scope.Parent)
        {
            if (scope.FindLocal(name) != null || scope.NamedImports.ContainsKey(name))
                return null;
            List<HdlScope>? candidates = null;
            foreach (var package in scope.ImportedPackageScopes)
            {
                if (package.FindExported(name) != null)
                    (candidates ??= new List<HdlScope>()).Add(package);
            }
            if (candidates != null)
                return candidates;
        }
        return null;
    }

    /// <summary>The base classes of this class, nearest first; stops at a cycle.</summary>
    public IEnumerable<HdlScope> BaseChain()
    {
        var seen = new HashSet<HdlScope> { this };
        for (var scope = BaseScope; scope != null && seen.Add(scope); scope = scope.BaseScope)
            yield return scope;
    }

    /// <summary>A class member: declared in this class or inherited; <paramref name="owner"/> is the declaring class.</summary>
    public HdlSymbol? ResolveClassMember(string name, out HdlScope? owner)
    {
        var local = FindLocal(name);
        if (local != null)
        {
            owner = this;
            return local;
        }
        return ResolveInheritedMember(name, out owner);
    }

    /// <summary>A member declared in one of the base classes (not in this class).</summary>
    public HdlSymbol? ResolveInheritedMember(string name, out HdlScope? owner)
    {
        foreach (var scope in BaseChain())
        {
            var found = scope.FindLocal(name);
            if (found != null)
            {
                owner = scope;
                return found;
            }
        }
        owner = null;
        return null;
    }

    /// <summary>True when this scope or an enclosing one is a generate branch that does not elaborate.</summary>
    public bool IsInactiveGenerateBranch()
    {
        for (var scope = this; scope != null; scope = scope.Parent)
        {
            if (scope.IsGenerateBranchActive == false)
                return true;
        }
        return false;
    }

    /// <summary>True when both scopes belong to the same scope tree.</summary>
    public static bool ShareRoot(HdlScope? a, HdlScope? b)
    {
        if (a == null || b == null)
            return false;
        return ReferenceEquals(RootOf(a), RootOf(b));
    }

    private static HdlScope RootOf(HdlScope scope)
    {
        while (scope.Parent != null)
            scope = scope.Parent;
        return scope;
    }

    public override string ToString() => $"{Kind} {Name}";
}
