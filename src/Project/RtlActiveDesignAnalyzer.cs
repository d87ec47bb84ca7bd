/*
 * Designates every project file against the active design. A breadth-first walk from the top
 * module's primary definition follows instances to collect the reachable definitions, which are
 * then grouped by normalized file path. Each project entry then gets a single designation from a
 * priority chain: supported, library-only, active, test, inactive, or neutral. Alongside the
 * designations, the result carries the inactive, test and supported file lists, plus the
 * unreachable modules of each active file.
 */
namespace TalnoLor;

/// <summary>Classifies each project file against the hierarchy reachable from the project's top module.</summary>
internal static class RtlActiveDesignAnalyzer
{
    /// <summary>Whether the path is a Verilog or SystemVerilog header by its type.</summary>
    public static bool IsHeaderRole(string path) =>
        RtlProjectFilePolicy.ClassifyFile(path) is RtlProjectFileRole.VerilogHeader or RtlProjectFileRole.SystemVerilogHeader;

    /// <summary>The file of the top module's primary definition, or null when the top does not resolve.</summary>
    public static string? TopFilePathOf(RtlProject project, RtlProjectModuleIndex index) =>
        string.IsNullOrEmpty(project.TopModuleName)
            ? null
            : index.GetPrimaryDefinition(project.TopModuleName)?.FilePath;

    /// <summary>The modules each file declares, keyed by normalized path, in declaration order.</summary>
    public static Dictionary<string, List<string>> DeclaredModulesByFile(RtlProjectModuleIndex index)
    {
        // Keys compare case-insensitively, so paths that differ only in letter case share one
        // list.
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var definitions in index.DefinitionsByName.Values)
            foreach (var definition in definitions)
            {
                var key = RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath);
                if (!map.TryGetValue(key, out var names))
                    map[key] = names = new List<string>();
                // A module declared twice in the same file is listed once.
                if (!names.Contains(definition.Name))
                    names.Add(definition.Name);
            }
        // Each list ends up in ordinal order: a file declaring "beta" and then "Alpha" yields
        // ["Alpha", "beta"].
        foreach (var names in map.Values)
            names.Sort(StringComparer.Ordinal);
        return map;
    }

    /// <summary>Walks the hierarchy from the top and designates every project file.</summary>
    public static RtlActiveDesignResult Classify(RtlProject project, string? projectDir, RtlProjectModuleIndex index)
    {
        // Top is null when no name is set or the name has no primary definition; then nothing is
        // reachable and no file can become Inactive.
        var top = string.IsNullOrEmpty(project.TopModuleName) ? null : index.GetPrimaryDefinition(project.TopModuleName);

        // Definitions reachable from the top, following each instance to its resolved definition.
        var reachable = new HashSet<RtlProjectModuleDefinition>();
        if (top is not null)
        {
            var queue = new Queue<RtlProjectModuleDefinition>();
            queue.Enqueue(top);
            while (queue.Count > 0)
            {
                var definition = queue.Dequeue();
                // The reachable set is also the visited set, so a definition instanced many times
                // or inside a cycle is expanded only once.
                if (!reachable.Add(definition))
                    continue;
                if (!index.InstancesByParentModule.TryGetValue(definition.Name, out var instances))
                    continue;
                foreach (var instance in instances)
                {
                    // An instance's own resolved definition is preferred over the primary
                    // definition of its type name; an instance that resolves to neither is
                    // skipped.
                    var target = instance.ResolvedDefinition ?? index.GetPrimaryDefinition(instance.InstanceType);
                    if (target is not null)
                        queue.Enqueue(target);
                }
            }
        }
        var reachableNamesByFile = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in reachable)
        {
            var key = RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath);
            if (!reachableNamesByFile.TryGetValue(key, out var names))
                reachableNamesByFile[key] = names = new HashSet<string>(StringComparer.Ordinal);
            names.Add(definition.Name);
        }

        var declared = DeclaredModulesByFile(index);
        var status = new Dictionary<string, RtlActiveDesignFileStatus>(StringComparer.OrdinalIgnoreCase);
        var inactiveFiles = new List<RtlInactiveDesignFile>();
        var testFiles = new List<RtlInactiveDesignFile>();
        var supportedFiles = new List<RtlInactiveDesignFile>();
        var inactiveModules = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in project.RtlFiles)
        {
            string key;
            // If path resolution throws, the stored path is used as the key as given, without
            // normalization.
            try { key = RtlProjectModuleIndexBuilder.NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, entry.FilePath)); }
            catch { key = entry.FilePath; }
            // When several entries resolve to the same key, only the first is designated.
            if (status.ContainsKey(key))
                continue;
            IReadOnlyList<string> modules = declared.TryGetValue(key, out var names) ? names : Array.Empty<string>();

            RtlActiveDesignFileStatus designation;
            // The order of these checks is the priority: a supported file counts as Supported even
            // if the hierarchy reaches it.
            if (RtlProjectTestFileClassifier.IsSupportedFile(entry))
            {
                designation = RtlActiveDesignFileStatus.Supported;
                // The last argument holds only for a file marked as supported whose path is an
                // analyzable HDL source.
                supportedFiles.Add(new RtlInactiveDesignFile(key, modules, entry.IsSupportedFile,
                    entry.IsSupportedFile && RtlProjectFilePolicy.IsAnalyzableHdlSource(key)));
            }
            else if (entry.IsLibraryOnly)
                designation = RtlActiveDesignFileStatus.LibraryOnly;
            else if (reachableNamesByFile.TryGetValue(key, out var used))
            {
                // A file with any reachable definition is Active. Its other modules are recorded:
                // if a file declares A, B and C and only A is reached, it maps to [B, C].
                designation = RtlActiveDesignFileStatus.Active;
                var unused = modules.Where(m => !used.Contains(m)).ToList();
                if (unused.Count > 0)
                    inactiveModules[key] = unused;
            }
            else if (RtlProjectTestFileClassifier.IsTestFile(entry, key, modules))
            {
                designation = RtlActiveDesignFileStatus.TestFile;
                testFiles.Add(new RtlInactiveDesignFile(key, modules));
            }
            else if (top is not null && modules.Count > 0)
            {
                designation = RtlActiveDesignFileStatus.Inactive;
                inactiveFiles.Add(new RtlInactiveDesignFile(key, modules));
            }
            else
                designation = RtlActiveDesignFileStatus.Neutral;
            status[key] = designation;
        }

        // The effective top name comes from the resolved definition rather than the project
        // setting, so it is null, and later empty, when the top does not resolve.
        return new RtlActiveDesignResult(top?.Name, status, inactiveFiles, testFiles, supportedFiles, inactiveModules);
    }
}
