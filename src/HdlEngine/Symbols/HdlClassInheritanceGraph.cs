/*
 * Resolves each class binding's extends clause to a base scope, then walks those base links to
 * find inheritance loops. FindCycles only follows the BaseScope links that WireInheritance sets,
 * so wiring must come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.HdlEngine.Symbols;

/// <summary>Links each class scope to the scope of the class it extends, and finds inheritance cycles.</summary>
internal static class HdlClassInheritanceGraph
{
    /// <summary>Classes that extend each other in a loop, in extension order.</summary>
    internal sealed record InheritanceCycle(IReadOnlyList<HdlClassScopeBinding> Participants)
    {
        /// <summary>
        /// Repeats the first name at the end, so participants A, B print as A -&gt; B -&gt; A.
        /// </summary>
        public string Describe() =>
            string.Join(" -> ", Participants.Select(p => p.Symbol.Name).Append(Participants[0].Symbol.Name));
    }

    public static void WireInheritance(IReadOnlyList<HdlClassScopeBinding> bindings)
    {
        foreach (var binding in bindings)
        {
            string baseName = BareName(binding.Declaration.BaseClassName);
            if (baseName.Length == 0)
                continue;
            // Looks up the bare name from the parent scope first; if that gives no class scope,
            // the first binding with that name is used, else BaseScope becomes null.
            HdlScope? baseScope = binding.Scope.Parent?.Resolve(baseName)?.ClassScope
                ?? bindings.FirstOrDefault(b => string.Equals(b.Symbol.Name, baseName, StringComparison.Ordinal))?.Scope;
            binding.Scope.BaseScope = baseScope;
        }
    }

    public static IEnumerable<InheritanceCycle> FindCycles(IReadOnlyList<HdlClassScopeBinding> bindings)
    {
        var byScope = new Dictionary<HdlScope, HdlClassScopeBinding>();
        foreach (var binding in bindings)
            byScope.TryAdd(binding.Scope, binding);

        var reported = new HashSet<HdlScope>();
        var cycles = new List<InheritanceCycle>();
        foreach (var start in bindings)
        {
            var path = new List<HdlScope>();
            var onPath = new HashSet<HdlScope>();
            // Stopping at scopes already in a reported cycle keeps a loop from being reported
            // again from another start.
            for (var scope = start.Scope; scope != null && !reported.Contains(scope); scope = scope.BaseScope)
            {
                if (!onPath.Add(scope))
                {
                    // Keeps only the path from the repeated scope on: path A, B, C revisiting B
                    // yields B, C.
                    var loop = path.Skip(path.IndexOf(scope)).ToList();
                    // A loop is reported only when every scope in it has a binding.
                    if (loop.All(byScope.ContainsKey))
                    {
                        cycles.Add(new InheritanceCycle(loop.Select(s => byScope[s]).ToList()));
                        foreach (var s in loop) reported.Add(s);
                    }
                    break;
                }
                path.Add(scope);
            }
        }
        return cycles;
    }

    /// <summary>The class name without a package prefix or parameter list.</summary>
    private static string BareName(string? text)
    {
        string name = (text ?? "").Trim();
        int hash = name.IndexOf('#');
        if (hash >= 0) name = name[..hash].Trim();
        int colons = name.LastIndexOf("::", StringComparison.Ordinal);
        if (colons >= 0) name = name[(colons + 2)..];
        return name;
    }
}
