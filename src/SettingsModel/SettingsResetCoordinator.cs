namespace TalnoLor.SettingsModel;

/// <summary>Which settings a reset affected, with the words to tell the user about it.</summary>
internal sealed record SettingsResetResult
{
    /// <summary>The identifiers whose value actually changed - not merely were visited.</summary>
    public required IReadOnlyList<string> ChangedSettingIds { get; init; }

    /// <summary>Which scope was reset.</summary>
    public required SettingsScope Scope { get; init; }

    /// <summary>The section reset, or null for a whole-scope reset.</summary>
    public SettingsSection? Section { get; init; }

    /// <summary>True when the reset changed at least one value.</summary>
    public bool ChangedAnything => ChangedSettingIds.Count > 0;

    /// <summary>
    /// A one-line confirmation for the status area, honest about how many settings changed.
    /// A reset that found every value already at its default says exactly that, instead of
    /// pretending something was done.
    /// </summary>
    public string StatusText
    {
        get
        {
            // A section reset is described by the section's heading. A whole-scope reset is
            // described by the scope's name.
            var what = Section is { } section
                ? SettingsSections.Label(section)
                : SettingsSections.ScopeLabel(Scope);
            // Zero changes produces its own sentence. One change uses the singular, and any other
            // count is inserted as a number, for example "Reset 3 settings in Editor.".
            return ChangedSettingIds.Count switch
            {
                0 => $"{what} was already at its defaults. Nothing changed.",
                1 => $"Reset 1 setting in {what}.",
                var count => $"Reset {count} settings in {what}.",
            };
        }
    }
}

/// <summary>
/// The single path that resets settings to built-in defaults.
/// </summary>
/// <remarks>
/// Every reset in the application goes through here - the whole page, one section, or the
/// whole application - so there is one place that answers the questions with safety
/// consequences: which settings may a reset never touch, which scopes can a reset ever
/// reach, and which results count as "changed".
/// </remarks>
internal static class SettingsResetCoordinator
{
    /// <summary>
    /// Settings a reset must NEVER touch, because resetting them would silently destroy
    /// something the user did not ask to lose.
    /// </summary>
    /// <remarks>
    /// Empty today. The point of the set is that the rule lives at the SETTINGS level,
    /// not as a convention each page has to remember: a descriptor that named its recent
    /// files list here would be left alone by every reset path, present and future.
    /// </remarks>
    internal static IReadOnlySet<string> NeverResetSettingIds { get; } =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Reset one section of the currently loaded settings only.</summary>
    /// <param name="target">The live settings; every other section is left untouched.</param>
    /// <param name="section">An application-scope section.</param>
    public static SettingsResetResult ResetSection(AppSettings target, SettingsSection section)
    {
        // Only Project maps to the project scope, so every other section passes this check.
        if (SettingsSections.ScopeOf(section) != SettingsScope.Application)
        {
            // Project settings reset through the project pipeline (History, dirty state,
            // verified save). Routing one here would muddle text history with disk state.
            throw new ArgumentException(
                $"{section} is a project section and cannot be reset through application settings.",
                nameof(section));
        }

        // Only the descriptors listed under this section are visited, so settings in other
        // sections keep their current values.
        var changed = Apply(target, SettingsCatalog.BySection(section));
        return new SettingsResetResult
        {
            ChangedSettingIds = changed,
            Scope = SettingsScope.Application,
            Section = section,
        };
    }

    /// <summary>Reset every application setting to its default.</summary>
    public static SettingsResetResult ResetApplication(AppSettings target)
    {
        // Project-scope descriptors are never visited here, even though the same target object is
        // passed in.
        var changed = Apply(target, SettingsCatalog.ForScope(SettingsScope.Application));
        return new SettingsResetResult
        {
            ChangedSettingIds = changed,
            Scope = SettingsScope.Application,
        };
    }

    /// <summary>
    /// Copy each descriptor's default into <paramref name="target"/> and report what moved.
    /// </summary>
    private static IReadOnlyList<string> Apply(
        AppSettings target, IEnumerable<SettingDescriptor> descriptors)
    {
        // A fresh defaults object is built for each reset, so defaults are never taken from the
        // target being changed.
        var defaults = SettingsDefaults.CreateApplicationDefaults();
        var changed = new List<string>();
        foreach (var descriptor in descriptors)
        {
            // A protected setting is left exactly as it is, not "re-defaulted".
            if (NeverResetSettingIds.Contains(descriptor.Id)) { continue; }

            // A descriptor without both a reader and a reset action is skipped. It is neither
            // reset nor counted.
            if (descriptor.Read is not { } read ||
                descriptor.ResetToDefault is not { } reset) { continue; }

            // A change is detected by comparing the read text before and after the reset. A
            // setting already at its default reads the same and is not reported.
            var before = read(target);
            reset(target, defaults);
            if (!string.Equals(before, read(target), StringComparison.Ordinal))
            {
                changed.Add(descriptor.Id);
            }
        }

        // Validate the result the same way a load does rather than trusting the defaults
        // outright.
        SettingsValidator.Validate(target);
        return changed;
    }

    /// <summary>
    /// The sentence to read before a reset, so a destructive action is confirmed with its
    /// consequences rather than accepted blind.
    /// </summary>
    public static string BuildResetAllConfirmation(SettingsScope scope)
    {
        // Any scope other than Project gets the application wording.
        return scope == SettingsScope.Project
            ? "Reset every project setting in this project to its default?\n\n" +
              "This clears the top module, the include directories, the per-file language " +
              "overrides, the test-file markings and the project notes.\n\n" +
              "It does NOT remove any file from the project, remove your diagnostic " +
              "suppressions, delete anything from disk, or change your application settings. " +
              "The project file is saved through the normal verified save, so a failure " +
              "leaves it as it was."
            : "Reset every application setting to its default?\n\n" +
              "This restores the appearance, editor, analysis, Problems, panel, Console, " +
              "recovery and HDL File Structure preferences.\n\n" +
              "It does NOT delete any file, close or change your project, remove crash-" +
              "recovery snapshots, clear your recent files or recent projects, or change " +
              "any project setting.";
    }

    /// <summary>The confirmation sentence for resetting one section.</summary>
    public static string BuildResetSectionConfirmation(SettingsSection section)
    {
        // The same label is used in both sentences, so the question and the reassurance name the
        // same section.
        return $"Reset every setting in {SettingsSections.Label(section)} to its default?\n\n" +
               $"Only {SettingsSections.Label(section)} is affected. Every other section keeps its " +
               "current values.";
    }
}
