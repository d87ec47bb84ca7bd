namespace TalnoLor;

/// <summary>
/// The per-file descriptor a verified build leaves in the project file: each file's class, the
/// units it declares and its content fingerprint, so the next open can list files before any index is read.
/// </summary>
internal static class ProjectDescriptorMetadata
{
    /// <summary>The descriptor of one project file, keyed by its stored path.</summary>
    internal sealed record Entry(string StoredPath, string Classification, string? Fingerprint, IReadOnlyList<RtlProjectDeclaredUnit> DeclaredUnits);

    /// <summary>The descriptor of every project file from a verified build's index and classification; fingerprints come from the workspace cache manifest when one is given.</summary>
    public static IReadOnlyList<Entry> Compute(
        RtlProject project,
        string projectDir,
        RtlProjectModuleIndex index,
        RtlActiveDesignResult design,
        Func<string, string?>? manifestFingerprint)
    {
        var unitsByFile = new Dictionary<string, List<RtlProjectDeclaredUnit>>(StringComparer.OrdinalIgnoreCase);
        foreach (var definitions in index.DefinitionsByName.Values)
            foreach (var definition in definitions)
            {
                var key = RtlProjectModuleIndexBuilder.NormalizePath(definition.FilePath);
                if (!unitsByFile.TryGetValue(key, out var units))
                    unitsByFile[key] = units = new List<RtlProjectDeclaredUnit>();
                units.Add(new RtlProjectDeclaredUnit
                {
                    Name = definition.Name,
                    Kind = definition.IsInterface ? "interface" : "module",
                    Line = definition.Line,
                });
            }

        var entries = new List<Entry>(project.RtlFiles.Count);
        foreach (var file in project.RtlFiles)
        {
            if (file.IsMissing)
                continue;
            string key;
            try { key = RtlProjectModuleIndexBuilder.NormalizePath(RtlProjectFileStore.ResolvePath(projectDir, file.FilePath)); }
            catch { continue; }
            var units = unitsByFile.TryGetValue(key, out var found)
                ? found.OrderBy(u => u.Line).ThenBy(u => u.Name, StringComparer.Ordinal).ToList()
                : new List<RtlProjectDeclaredUnit>();
            entries.Add(new Entry(file.FilePath, design.StatusOf(key).ToString(), manifestFingerprint?.Invoke(key), units));
        }
        return entries;
    }

    /// <summary>Writes the descriptors into the project's file entries; true when any entry changed.</summary>
    public static bool Apply(RtlProject project, IReadOnlyList<Entry> entries)
    {
        var byPath = entries.ToDictionary(e => e.StoredPath, StringComparer.OrdinalIgnoreCase);
        bool changed = false;
        foreach (var file in project.RtlFiles)
        {
            if (!byPath.TryGetValue(file.FilePath, out var entry))
                continue;
            if (file.Classification != entry.Classification)
            {
                file.Classification = entry.Classification;
                changed = true;
            }
            if (entry.Fingerprint is not null && file.Fingerprint != entry.Fingerprint)
            {
                file.Fingerprint = entry.Fingerprint;
                changed = true;
            }
            if (!SameUnits(file.DeclaredUnits, entry.DeclaredUnits))
            {
                file.DeclaredUnits = entry.DeclaredUnits
                    .Select(u => new RtlProjectDeclaredUnit { Name = u.Name, Kind = u.Kind, Line = u.Line })
                    .ToList();
                changed = true;
            }
        }
        return changed;
    }

    private static bool SameUnits(List<RtlProjectDeclaredUnit>? current, IReadOnlyList<RtlProjectDeclaredUnit> computed) =>
        (current?.Count ?? 0) == computed.Count
        && (current ?? []).Zip(computed).All(p => p.First.Name == p.Second.Name && p.First.Kind == p.Second.Kind && p.First.Line == p.Second.Line);
}
