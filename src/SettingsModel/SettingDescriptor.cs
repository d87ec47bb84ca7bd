namespace TalnoLor.SettingsModel;

/// <summary>
/// One configurable value as the settings window, search and reset see it: id, words, section, when it
/// takes effect, and how to read and default it. Built once in <see cref="SettingsCatalog"/> and frozen.
/// </summary>
internal sealed class SettingDescriptor
{
    private string _searchText = "";

    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Description { get; init; }
    public required SettingsSection Section { get; init; }
    public IReadOnlyList<string> Keywords { get; init; } = Array.Empty<string>();
    public SettingApplyTiming ApplyTiming { get; init; } = SettingApplyTiming.Immediate;

    /// <summary>Where in the code the value is used (documentation for maintainers).</summary>
    public string ConsumerReference { get; init; } = "";

    /// <summary>The value as text; null for a project setting, which the application settings do not hold.</summary>
    public Func<AppSettings, string>? Read { get; init; }

    /// <summary>Copies this setting's default (second argument) into the target (first argument).</summary>
    public Action<AppSettings, AppSettings>? ResetToDefault { get; init; }

    public SettingsScope Scope => SettingsSections.ScopeOf(Section);

    public bool IsFrozen { get; private set; }

    /// <summary>The sentence under a setting that does not apply at once, or null.</summary>
    public string? ApplyTimingNote => ApplyTiming switch
    {
        SettingApplyTiming.NextLaunch => "Takes effect the next time RTLStation starts.",
        SettingApplyTiming.NextAnalysis => "Takes effect at the next analysis.",
        SettingApplyTiming.NextFile => "Takes effect for the next file you open.",
        _ => null,
    };

    /// <summary>The screen-reader name of the "changed from default" marker.</summary>
    public string ModifiedAccessibleName => $"{Label} is changed from its default";

    /// <summary>Whether <paramref name="current"/> holds a value other than <paramref name="defaults"/>.</summary>
    public bool IsModified(AppSettings current, AppSettings defaults) =>
        Read is { } read && !string.Equals(read(current), read(defaults), StringComparison.Ordinal);

    /// <summary>Whether a lower-case search term appears in the label, description, keywords, section or id.</summary>
    public bool Matches(string term)
    {
        if (!IsFrozen) Freeze();
        return _searchText.Contains(term, StringComparison.Ordinal);
    }

    /// <summary>Ends construction: the searchable text is built once.</summary>
    public void Freeze()
    {
        _searchText = string.Join("\n", new[] { Label, Description, SettingsSections.Label(Section), Id }.Concat(Keywords))
            .ToLowerInvariant();
        IsFrozen = true;
    }
}
