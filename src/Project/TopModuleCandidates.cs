namespace TalnoLor;

/// <summary>The modules that can be a project's top: those no other module of the project instantiates.</summary>
internal static class TopModuleCandidates
{
    /// <summary>Every module definition (not interfaces) that no other project module instantiates, by name then file.</summary>
    public static IReadOnlyList<TopModuleCandidate> Build(RtlProjectModuleIndex index, string projectDir) =>
        RtlProjectModuleIndexBuilder.FindRootModules(index)
            .SelectMany(name => index.DefinitionsByName[name])
            .Where(d => !d.IsInterface && !string.IsNullOrEmpty(d.Name))
            .Select(d => new TopModuleCandidate(d.Name, RtlProjectFileStore.ResolvePath(projectDir, d.FilePath)))
            .Distinct()
            .OrderBy(c => c.ModuleName, StringComparer.Ordinal)
            .ThenBy(c => c.DeclaringFilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Why the picker has nothing to offer: no files, no module declarations, or every module instantiated by another.</summary>
    public static string DescribeNoCandidates(RtlProject project, RtlProjectModuleIndex index)
    {
        // Checks run from the most basic fact, so an empty project never reaches the module
        // messages.
        if (project.RtlFiles.Count == 0)
            return "The project has no files yet. Add Verilog or SystemVerilog files, then choose the top module.";
        // Every non-interface name in the index, roots or not. The last message below assumes
        // Build already found no candidate.
        var modules = index.DefinitionsByName.Values
            .SelectMany(definitions => definitions)
            .Where(d => !d.IsInterface)
            .Select(d => d.Name)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        // An index holding only interfaces counts as having no module declarations.
        if (modules.Count == 0)
            return $"No module declarations were found in the project's {project.RtlFiles.Count} file(s). " +
                   "Check that the files are Verilog or SystemVerilog sources and that they parse.";
        // Modules exist but none is left uninstantiated. Within a finite set that can only happen
        // through a cycle.
        return "Every module of the project is instantiated by another module, so none of them can be the top: " +
               string.Join(", ", modules) + ". Look for an instantiation cycle.";
    }
}
