using System;
using System.Collections.Generic;
using System.Linq;
using TalnoLor.HdlEngine.Ast;

namespace TalnoLor;

/// <summary>
/// Which synthesized component a module's nodes belong to.
///
/// This is deliberately a PURE function of (parent context, module name).
///
/// The rule: a module's enclosing IP is PINNED to the module itself when it is
/// designated as an IP, and otherwise INHERITED from its parent context.
/// </summary>
internal static class RtlIpComponentBoundary
{
    /// <summary>The enclosing IP for nodes declared by <paramref name="moduleName"/>.</summary>
    public static string EnclosingIp(
        string parentEnclosingIp,
        string moduleName,
        IReadOnlySet<string> designated)
    {
        // Example: parent "cpu" with undesignated "alu" gives "cpu"; a designated "fifo" gives
        // "fifo" whatever the parent.
        if (!designated.Contains(moduleName))
        {
            return parentEnclosingIp;
        }
        return moduleName;
    }

    /// <summary>
    /// Every module that is treated as a black box rather than unfolded.
    ///
    /// The designated modules are black boxes. In addition, every defined
    /// module reachable from a designated module is a black box when it is not
    /// reachable from a root (a module nothing instantiates, or the top module)
    /// without crossing a designated module.
    /// </summary>
    public static HashSet<string> BlackBoxModules(
        IEnumerable<HdlAstResult> asts,
        IReadOnlySet<string> designated,
        string topModuleName)
    {
        var childrenOf = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var ast in asts)
        {
            if (ast == null)
            {
                continue;
            }
            foreach (var module in HdlAstQuery.FindModules(ast))
            {
                if (string.IsNullOrEmpty(module.Name))
                {
                    continue;
                }
                // A key is created even for a module with no instances, so the ContainsKey test
                // below treats every defined module as known.
                if (!childrenOf.TryGetValue(module.Name, out var set))
                {
                    childrenOf[module.Name] = set = new HashSet<string>(StringComparer.Ordinal);
                }
                foreach (var instance in HdlAstQuery.Descendants(module).OfType<HdlModuleInstantiationNode>())
                {
                    if (!string.IsNullOrEmpty(instance.ModuleType))
                    {
                        set.Add(instance.ModuleType);
                    }
                }
            }
        }

        var instantiated = new HashSet<string>(childrenOf.Values.SelectMany(c => c), StringComparer.Ordinal);
        // Roots are defined modules that nothing instantiates, so a module that instantiates only
        // itself is never a root.
        var roots = childrenOf.Keys.Where(m => !instantiated.Contains(m)).ToList();

        if (!string.IsNullOrEmpty(topModuleName))
        {
            // The top is added even when something instantiates it; a repeat in roots is harmless
            // because Reach drops duplicates.
            roots.Add(topModuleName);
        }

        // White = reachable without ever crossing a designated module.
        var expand = Reach(roots.Where(m => !designated.Contains(m)), childrenOf, designated);
        // The designated modules themselves are the pinned black boxes; anything
        // else a black box instantiates is folded into it rather than expanded.
        var all = Reach(designated, childrenOf, null);

        var result = new HashSet<string>(designated, StringComparer.Ordinal);
        foreach (var module in all)
        {
            // Only defined modules are added here, so an instantiated module with no definition is
            // a black box only when it is designated. Example: top→a (designated)→b→c plus top→c
            // gives {a, b}; c stays expanded because top reaches it directly.
            if (!expand.Contains(module) && childrenOf.ContainsKey(module))
            {
                result.Add(module);
            }
        }
        return result;
    }

    private static HashSet<string> Reach(
        IEnumerable<string> roots,
        Dictionary<string, HashSet<string>> children,
        IReadOnlySet<string>? stopAt)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<string>();
        foreach (var r in roots)
        {
            if (visited.Add(r))
            {
                pending.Enqueue(r);
            }
        }
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            if (!children.TryGetValue(current, out var kids))
            {
                continue;
            }
            foreach (var k in kids)
            {
                // Roots enter the result even when they are in stopAt; stopAt only keeps children
                // from being visited.
                if (stopAt != null && stopAt.Contains(k))
                {
                    continue;
                }
                if (visited.Add(k))
                {
                    pending.Enqueue(k);
                }
            }
        }
        return visited;
    }
}
