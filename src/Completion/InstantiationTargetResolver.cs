using TalnoLor.HdlEngine.Symbols;

namespace TalnoLor.Completion;

/// <summary>Finds the declaration of the module an instantiation names, in the analysed file.</summary>
internal static class InstantiationTargetResolver
{
    /// <summary>The module's ports and parameters, or null when the analysis has no module of that name.</summary>
    public static InstantiationTarget? Resolve(CompletionContext context, string moduleType)
    {
        if (string.IsNullOrEmpty(moduleType) || context.Analysis is null) return null;
        if (!context.Analysis.Scopes.ModuleScopes.TryGetValue(moduleType, out HdlScope? scope)) return null;

        var ports = scope.Symbols.Where(s => s.Kind == HdlSymbolKind.Port).OrderBy(s => s.Line).ThenBy(s => s.Column).ToList();
        var parameters = scope.Symbols.Where(s => s.Kind == HdlSymbolKind.Parameter).OrderBy(s => s.Line).ThenBy(s => s.Column).ToList();
        return new InstantiationTarget(moduleType, ports, parameters);
    }
}
