using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalnoLor.Project;

/// <summary>
/// <see cref="StoredPath"/> is the stored candidate exactly as the user's project
/// file recorded it — undecoded, unnormalised (never mutate one of these).
/// </summary>
internal sealed record ModulePreferenceProblem(
    string ModuleName, string StoredPath, ModulePreferenceStaleReason Reason)
{
    /// <summary>The single user-facing string per problem, shared by the Status text and the Message Center.</summary>
    public string Describe() => Reason switch
    {
        ModulePreferenceStaleReason.ModuleNotFound =>
            $"Module '{ModuleName}' is no longer declared by any project file, so the saved " +
            $"choice of '{StoredPath}' was ignored.",
        _ => $"'{StoredPath}' no longer declares module '{ModuleName}', so the saved choice was " +
             "ignored and the usual first-in-project-order declaration is being used."
    };
}

/// <param name="Applied">The module names whose stored choice was honoured.</param>
/// <param name="Problems">The stored choices that could not be honoured.</param>
internal sealed record ModulePreferenceResult(
    System.Collections.Generic.IReadOnlySet<string> Applied,
    System.Collections.Generic.IReadOnlyList<ModulePreferenceProblem> Problems)
{
    public bool HasProblems => Problems.Count > 0;

    /// <summary>
    /// Shared empty result. The set uses the ordinal comparer, like the sets Apply builds.
    /// </summary>
    public static readonly ModulePreferenceResult None = new(
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal),
        System.Array.Empty<ModulePreferenceProblem>());
}

/// <summary>
/// Applies a project's stored module-definition choices to an already scanned module index,
/// so it can be called on any index, from anywhere.
/// </summary>
internal static class ModuleDefinitionPreferences
{
    /// <summary>
    /// Reorders the index's own per-module declaration lists in place, so the index passed in is
    /// changed. Single-declaration modules are only checked, never moved.
    /// </summary>
    public static ModulePreferenceResult Apply(
        RtlProject project,
        string projectDirectory,
        RtlProjectModuleIndex index)
    {
        var preferences = project?.ModuleDefinitionPreferences;
        // A null project or no stored choices returns the shared None and leaves the index
        // untouched.
        if (preferences is null || preferences.Count == 0) return ModulePreferenceResult.None;

        var applied = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var problems = new System.Collections.Generic.List<ModulePreferenceProblem>();

        foreach (var preference in preferences)
        {
            // A choice with a blank name or path is skipped silently. It is neither applied nor
            // reported as a problem.
            if (string.IsNullOrWhiteSpace(preference.ModuleName) || string.IsNullOrWhiteSpace(preference.FilePath))
                continue;

            // A name missing from the index and a name mapped to an empty list are both reported
            // as ModuleNotFound.
            if (!index.DefinitionsByName.TryGetValue(preference.ModuleName, out var definitions) || definitions.Count == 0)
            {
                problems.Add(new ModulePreferenceProblem(
                    preference.ModuleName, preference.FilePath, ModulePreferenceStaleReason.ModuleNotFound));
                continue;
            }

            if (definitions.Count == 1)
            {
                // With a single declaration, the choice is stale if its stored path
                // no longer agrees with where that one declaration actually is.
                if (Matches(definitions[0], preference, projectDirectory))
                    applied.Add(preference.ModuleName);
                else
                    problems.Add(new ModulePreferenceProblem(
                        preference.ModuleName, preference.FilePath, ModulePreferenceStaleReason.DeclarationNotFound));
                continue;
            }

            // With several declarations the stored line only picks between declarations in the
            // same file. It cannot choose a different file.
            var chosenIndex = IndexOfChosen(definitions, preference, projectDirectory);
            if (chosenIndex < 0)
            {
                problems.Add(new ModulePreferenceProblem(
                    preference.ModuleName, preference.FilePath, ModulePreferenceStaleReason.DeclarationNotFound));
                continue;
            }

            applied.Add(preference.ModuleName);
            // Index 0 is already first, so nothing moves. Otherwise only the chosen entry is
            // lifted to the front, e.g. [A, B, C] with index 2 becomes [C, A, B].
            if (chosenIndex != 0)
            {
                // Mutate the same list the index already owns — no new scan,
                // no new parse; only the order of this module's declarations moves.
                var moved = definitions[chosenIndex];
                definitions.RemoveAt(chosenIndex);
                definitions.Insert(0, moved);
            }
        }

        // Reaching here with both collections empty means every choice was blank. The shared None
        // is returned instead of a new result.
        return applied.Count == 0 && problems.Count == 0
            ? ModulePreferenceResult.None
            : new ModulePreferenceResult(applied, problems);
    }

    // Same path and line wins; otherwise the first declaration on the same path.
    private static int IndexOfChosen(
        System.Collections.Generic.IReadOnlyList<RtlProjectModuleDefinition> definitions,
        RtlModuleDefinitionPreference preference,
        string projectDirectory)
    {
        int pathMatchIndex = -1;
        for (int i = 0; i < definitions.Count; i++)
        {
            if (!Matches(definitions[i], preference, projectDirectory)) continue;
            if (preference.Line is { } line && definitions[i].Line == line) return i;
            if (pathMatchIndex < 0) pathMatchIndex = i;
        }
        return pathMatchIndex;
    }

    // A relative stored path is resolved through ProjectPathPolicy against the
    // project's directory, never the process's current directory.
    private static bool Matches(
        RtlProjectModuleDefinition definition, RtlModuleDefinitionPreference preference, string projectDirectory)
    {
        var candidatePath = preference.FilePath;
        // An empty projectDirectory, or a resolution that is unusable or has no absolute path,
        // falls back to comparing the stored path exactly as recorded.
        if (!string.IsNullOrEmpty(projectDirectory))
        {
            var resolution = ProjectPathPolicy.Resolve(projectDirectory, preference.FilePath);
            if (resolution.IsUsable && !string.IsNullOrEmpty(resolution.Absolute))
                candidatePath = resolution.Absolute!;
        }

        return ProjectPathPolicy.AreSameFile(definition.FilePath, candidatePath);
    }

    /// <summary>The saved choice for <paramref name="moduleName"/>, or null.</summary>
    public static RtlModuleDefinitionPreference? Find(RtlProject? project, string moduleName)
    {
        if (project is null) return null;
        // Names compare ordinally, so case differs counts as a different module. If a name is
        // stored twice, the first entry wins.
        return project.ModuleDefinitionPreferences.FirstOrDefault(
            p => string.Equals(p.ModuleName, moduleName, System.StringComparison.Ordinal));
    }

    public static bool IsChosenFile(
        RtlProject project, string projectDirectory, string moduleName, string filePath)
    {
        var pref = Find(project, moduleName);
        if (pref is null) return false;
        return Matches(new RtlProjectModuleDefinition { FilePath = filePath }, pref, projectDirectory);
    }

    public static bool HasPreference(RtlProject project, string moduleName) => Find(project, moduleName) is not null;
}
