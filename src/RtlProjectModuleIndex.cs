using System.Diagnostics.CodeAnalysis;
using TalnoLor.HdlEngine.Analysis;
using TalnoLor.HdlEngine.Ast;
using TalnoLor.HdlEngine.FileStructure;
using TalnoLor.HdlEngine.Parser;
using TalnoLor.HdlEngine.Preprocessor;
using TalnoLor.HdlEngine.Symbols;
using TalnoLor.Snapshots;

namespace TalnoLor;

/// <summary>
/// The include-expanded analysis of one file: its parse, scopes, references,
/// source map and the macro events seen while preprocessing it.
/// </summary>
internal sealed record RtlProjectFileContextArtifacts(
    RtlLanguage Language,
    ParseResult Parse,
    SymbolTableResult Scopes,
    ReferenceGraphResult References,
    HdlSourceMap SourceMap,
    int AnalyzedTextLength,
    IReadOnlyList<HdlMacroEvent>? MacroEvents = null);

/// <summary>
/// Definitions, instances, packages and per-file analysis gathered for one
/// workspace load.
/// </summary>
internal sealed class RtlProjectModuleIndex
{
    /// <summary>
    /// A name maps to every definition found for it, so duplicates across files are kept rather
    /// than overwritten. Lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, List<RtlProjectModuleDefinition>> DefinitionsByName { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, List<RtlProjectInstanceReference>> InstancesByParentModule { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The value of each package-qualified constant, keyed by the qualified
    /// name; null where the value could not be resolved.
    /// </summary>
    public Dictionary<string, long?> QualifiedPackageConstants { get; set; }

    public Dictionary<string, RtlProjectPackageDefinition> PackagesByName { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// This is keyed by the definition object rather than by name. Each of several definitions
    /// sharing one name gets its own scope.
    /// </summary>
    public Dictionary<RtlProjectModuleDefinition, HdlScope> ScopeByDefinition { get; } = new();

    public Dictionary<string, HdlScope> PackageScopeByName { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, HdlScope> InterfaceScopeByName { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A module's declared ports and parameters, by module name.
    /// </summary>
    public Dictionary<string, HdlModulePortSignature> ModulePortSignatures { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The workspace's module port index.
    /// </summary>
    public HdlModulePortIndex ModulePortIndex { get; set; } = HdlModulePortIndex.Empty;

    public Dictionary<RtlProjectModuleDefinition, HdlModuleNode> AstByDefinition { get; } = new();

    /// <summary>
    /// The names of declared interfaces. An interface is instantiable by its
    /// name, so these classify as resolved.
    /// </summary>
    public HashSet<string> InterfaceNames { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The files that declare an interface. Only membership is queried.
    ///
    /// Case-insensitive, as file paths are.
    /// </summary>
    public HashSet<string> FilesWithInterfaces { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, RtlProjectModuleDefinition> InterfaceDefinitionsByName { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<RtlProjectModuleDefinition, HdlInterfaceDeclarationNode>
        AstByInterfaceDefinition { get; } = new();

    /// <summary>
    /// The declaration site of each checker, by name. Programs and primitives below use the same
    /// shape.
    /// </summary>
    public Dictionary<string, (string FilePath, int Line, int Column)> CheckersByName { get; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, (string FilePath, int Line, int Column)> ProgramsByName { get; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, (string FilePath, int Line, int Column)> PrimitivesByName { get; }
        = new(StringComparer.Ordinal);

    public List<HdlSyntaxError> Diagnostics { get; } = new();

    /// <summary>
    /// Keys are file paths, so lookups ignore case. Module-name dictionaries in this class do not.
    /// </summary>
    public Dictionary<string, List<HdlStructureItem>> StructureByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, RtlProjectFileSemantics> SymbolIndexByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    // Include-expanded per-file analysis, cached for the life of this index.
    public Dictionary<string, RtlProjectFileContextArtifacts> ContextArtifactsByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    // The files that include each file, keyed by the included file.
    public Dictionary<string, List<RtlIncludeHost>> IncludersByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts empty so readers need no null check before a load has set it.
    /// </summary>
    public RtlIncludeGraph IncludeGraph { get; internal set; } = RtlIncludeGraph.Empty;

    // The whole dependency graph of the workspace.
    public RtlProjectDependencyGraph DependencyGraph { get; internal set; } =
        RtlProjectDependencyGraph.Empty;

    /// <summary>
    /// Files classified as include fragments.
    ///
    /// Only the paths live here. The context of each is
    /// <see cref="FragmentContextByFile"/>.
    /// </summary>
    public HashSet<string> IncludeFragmentPaths { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The fragment context for each fragment path, where one was identified.
    /// </summary>
    public Dictionary<string, RtlProjectFragmentContext> FragmentContextByFile { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> ExplicitlySelectedModules { get; } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Module names, compared case-sensitively. ClassifyModule consults only the IP component set.
    /// </summary>
    public HashSet<string> IpComponentModules { get; } = new(StringComparer.Ordinal);
    public HashSet<string> IpBlackBoxModules { get; } = new(StringComparer.Ordinal);

    public IReadOnlyList<string> UninstantiatedIpComponents { get; set; } = Array.Empty<string>();

    public IReadOnlyList<Project.ModulePreferenceProblem> ModulePreferenceProblems
    { get; set; } = Array.Empty<Project.ModulePreferenceProblem>();

    /// <summary>
    /// Whether the symbol indexes have been built for this workspace.
    /// </summary>
    public bool HasSymbolIndexes { get; set; }

    public bool HasContextArtifacts { get; set; }

    /// <summary>
    /// Consulted for scopes and file semantics this index does not hold itself.
    /// </summary>
    public ISnapshotIndexProvider? SnapshotProvider { get; set; }

    public bool TryGetScope(
        RtlProjectModuleDefinition definition,
        [NotNullWhen(true)] out HdlScope? scope)
    {
        // An entry held here shadows whatever the snapshot provider would return for the same
        // definition. The provider is asked only on a local miss.
        if (ScopeByDefinition.TryGetValue(definition, out scope))
            return true;
        if (SnapshotProvider is not null)
            return SnapshotProvider.TryGetScope(definition, out scope);
        scope = null;
        return false;
    }

    public bool TryGetFileSemantics(
        string normalizedPath,
        out RtlProjectFileSemantics semantics)
    {
        // When this returns false, semantics is default despite the non-nullable type. Callers
        // must test the return value before using it.
        if (SymbolIndexByFile.TryGetValue(normalizedPath, out semantics!))
            return true;
        if (SnapshotProvider is not null)
            return SnapshotProvider.TryGetFileSemantics(normalizedPath, out semantics);
        semantics = default!;
        return false;
    }

    public bool HasDefinition(string moduleName)
    {
        return DefinitionsByName.ContainsKey(moduleName);
    }

    /// <summary>
    /// HasDefinition can return true while this returns null, because a name may map to an empty
    /// list. With several definitions, the first one added is primary.
    /// </summary>
    public RtlProjectModuleDefinition? GetPrimaryDefinition(string moduleName)
    {
        return DefinitionsByName.TryGetValue(moduleName, out var definitions) && definitions.Count > 0
            ? definitions[0]
            : null;
    }

    /// <summary>
    /// Classifies <paramref name="moduleName"/>: interfaces, primitives and
    /// module definitions are resolved, IP components are reported as such,
    /// and anything else is unresolved.
    /// </summary>
    public RtlModuleClassification ClassifyModule(string? moduleName)
    {
        // A null or empty name is Unresolved and never reaches the lookups.
        if (string.IsNullOrEmpty(moduleName))
            return RtlModuleClassification.Unresolved;

        // An interface declaration is instantiable by its name.
        if (InterfaceNames.Contains(moduleName))
            return RtlModuleClassification.Resolved;

        if (PrimitivesByName.ContainsKey(moduleName))
            return RtlModuleClassification.Resolved;

        // This is checked before DefinitionsByName. A name that is both an IP component and a
        // defined module classifies as IpComponent, while interfaces and primitives are checked
        // first and always win as Resolved.
        if (IpComponentModules.Contains(moduleName))
            return RtlModuleClassification.IpComponent;

        if (DefinitionsByName.ContainsKey(moduleName))
            return RtlModuleClassification.Resolved;

        return RtlModuleClassification.Unresolved;
    }
}

internal sealed class RtlProjectPackageDefinition
{
    /// <summary>
    /// Empty until a package declaration is parsed into it.
    /// </summary>
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Line { get; set; }
    public List<RtlProjectParameterDeclaration> Parameters { get; set; } = new();
    public HashSet<string> SymbolNames { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// One <c>package::name</c> or <c>package::*</c> import per element,
    /// declaration order preserved.
    /// </summary>
    public List<(string ImportedPackage, string ImportedName)> Imports { get; } = new();

    /// <summary>
    /// The user-defined types the package declares, by name.
    /// </summary>
    public Dictionary<string, RtlProjectTypedefInfo> Typedefs { get; } =
        new(StringComparer.Ordinal);
}

/// <summary>
/// A user-defined type as a package declared it, kept by its range.
/// </summary>
internal sealed class RtlProjectTypedefInfo
{
    /// <summary>
    /// Null when the typedef declares no range.
    /// </summary>
    public HdlRangeExpressionNode? RangeExpression { get; }

    public RtlProjectTypedefInfo(HdlRangeExpressionNode? rangeExpression)
    {
        RangeExpression = rangeExpression;
    }
}
