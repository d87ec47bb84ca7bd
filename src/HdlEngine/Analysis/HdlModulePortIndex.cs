/*
 * Builds a case-sensitive lookup from module name to port signature for resolving instance
 * connections. Signatures supplied from outside are loaded first, and modules parsed from the
 * current file then replace them. When two modules in the current file share a name but differ in
 * ports, the name is marked ambiguous, which makes later resolution return unknown evidence.
 */
using TalnoLor.HdlEngine.Analysis;

using System.Linq;

using TalnoLor.HdlEngine.Ast;

namespace TalnoLor.HdlEngine.Analysis;

/// <summary>Module⇒port lookup table for the instance analyzer (catalog then own-file scan).</summary>
internal sealed class HdlModulePortIndex
{
    public static readonly HdlModulePortIndex Empty = new HdlModulePortIndex(
        new System.Collections.Generic.Dictionary<string, HdlModulePortSignature>(
        System.StringComparer.Ordinal));

    private readonly System.Collections.Generic.IReadOnlyDictionary<string, HdlModulePortSignature> _byName;

    private HdlModulePortIndex(System.Collections.Generic.IReadOnlyDictionary<string, HdlModulePortSignature> byName)
    {
        _byName = byName;
    }

    /// <summary>Build: external (session) entries first, then override with current-file parse.</summary>
    public static HdlModulePortIndex Build(
        HdlAstResult? ownFileAst,
        System.Collections.Generic.IReadOnlyDictionary<string, HdlModulePortSignature>? externalModulePorts)
    {
        System.Collections.Generic.Dictionary<string, HdlModulePortSignature> merged = new System.Collections.Generic.Dictionary<string, HdlModulePortSignature>(
            System.StringComparer.Ordinal);

        if (externalModulePorts != null)
        {
            foreach ((string? name, HdlModulePortSignature? sig) in externalModulePorts)
            {
                merged[name] = sig;
            }
        }

        if (ownFileAst != null)
        {
            // Modules found in the current file replace external entries of the same name.
            foreach (HdlModuleNode module in HdlAstQuery.FindModules(ownFileAst))
            {
                if (string.IsNullOrEmpty(module.Name))
                {
                    continue;
                }

                HdlModulePortSignature fresh = SignatureOf(module);
                // Only a prior entry with IsOwnFile set and different ports becomes ambiguous; any
                // other prior entry is simply overwritten.
                if (merged.TryGetValue(module.Name, out HdlModulePortSignature? prior)
                    && prior.IsOwnFile && !prior.SamePortsAs(fresh))
                {
                    merged[module.Name] = fresh.AsAmbiguous();
                }
                else
                {
                    merged[module.Name] = fresh;
                }
            }
        }

        // An empty merge reuses the shared Empty instance instead of allocating a new one.
        return merged.Count == 0 ? Empty : new HdlModulePortIndex(merged);
    }

    public int Count => _byName.Count;

    public HdlModulePortSignature? Find(string moduleType)
    {
        // Null or empty names return null before the lookup, because Dictionary throws on a null
        // key.
        return !string.IsNullOrEmpty(moduleType) && _byName.TryGetValue(moduleType, out HdlModulePortSignature? found)
            ? found
            : null;
    }

    public static HdlModulePortSignature SignatureOf(HdlModuleNode module)
    {
        System.Collections.Generic.List<HdlModulePortEntry> entries = new System.Collections.Generic.List<HdlModulePortEntry>();
        foreach (HdlPortNode port in module.Children.OfType<HdlPortNode>())
        {
            // Any other direction text is stored as empty, which Resolve maps to Unknown evidence.
            string dir = port.Direction is "input" or "output" or "inout" ? port.Direction : string.Empty;
            entries.Add(new HdlModulePortEntry(port.Name, dir));
        }

        // Ports keep the module's child order, which positional connections index into; IsOwnFile
        // feeds the ambiguity check in Build.
        return new HdlModulePortSignature(entries, module.HasCompletePortList, isAmbiguous: false) { IsOwnFile = true };
    }
}
