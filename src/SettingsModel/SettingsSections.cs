namespace TalnoLor.SettingsModel;

/// <summary>
/// Which kind of location a section lives in - the single most important distinction in
/// the page, because the wrong owner means a preference lost or state written behind the
/// project's back.
/// </summary>
internal enum SettingsScope
{
    /// <summary>Per user; survives across projects; saved to the settings file.</summary>
    Application,

    /// <summary>Per design; travels with the project; saved to the project file.</summary>
    Project,
}

/// <summary>
/// The settings sections, in the order the navigation presents them and the content is
/// laid out - ordinary preferences first, riskier and rarely-changed controls last.
/// </summary>
internal enum SettingsSection
{
    /// <summary>
    /// The member order is the presentation order. All, search result ordering and the navigation
    /// depend on it, so moving a member moves it everywhere. Member names also form the element
    /// names below, so renaming a member renames those elements.
    /// </summary>
    General,
    Appearance,
    Editor,
    Analysis,
    Problems,
    Panels,
    Console,
    Recovery,
    HdlStructure,
    CodeHeader,
    Documentation,

    /// <summary>The one section that describes a project rather than the application.</summary>
    Project,
}

/// <summary>Ordering, naming and scope-classification helpers for the sections.</summary>
internal static class SettingsSections
{
    /// <summary>Every section in presentation order.</summary>
    public static IReadOnlyList<SettingsSection> All { get; } =
        Enum.GetValues<SettingsSection>();

    /// <summary>The scope a section's values are saved into.</summary>
    /// <remarks>
    /// Only the Project section is project-backed. Everything else - including HDL File
    /// Structure and Documentation - writes the application settings file, so a reset or
    /// restored default never reaches a project.
    /// </remarks>
    public static SettingsScope ScopeOf(SettingsSection section)
    {
        // Only Project maps to the project scope. A new section added here defaults to the
        // application scope.
        return section == SettingsSection.Project
            ? SettingsScope.Project
            : SettingsScope.Application;
    }

    /// <summary>The human heading for a section.</summary>
    /// <remarks>
    /// These are the words the navigation, the page headings, the status line, the
    /// confirmation dialogue and search results all show - one list, so the same concept
    /// cannot be called two names in two places.
    /// </remarks>
    public static string Label(SettingsSection section)
    {
        // A value without an arm falls back to its member name instead of throwing.
        return section switch
        {
            SettingsSection.General => "General",
            SettingsSection.Appearance => "Appearance",
            SettingsSection.Editor => "Editor",
            SettingsSection.Analysis => "Analysis",
            SettingsSection.Problems => "Problems",
            SettingsSection.Panels => "Panels",
            SettingsSection.Console => "Console",
            SettingsSection.Recovery => "Recovery",
            SettingsSection.HdlStructure => "HDL File Structure",
            SettingsSection.CodeHeader => "Code Header",
            SettingsSection.Documentation => "Documentation",
            SettingsSection.Project => "Project",
            _ => section.ToString(),
        };
    }

    /// <summary>A short name for which location a scope is, for confirmation wording.</summary>
    public static string ScopeLabel(SettingsScope scope)
    {
        // Any scope other than Project is described as application settings.
        return scope == SettingsScope.Project ? "project settings" : "application settings";
    }

    /// <summary>
    /// The element name the navigation button and the matching panel share, so scrolling to
    /// a section is a lookup rather than a parallel mapping that could drift out of step.
    /// </summary>
    public static string NavElementName(SettingsSection section) => "Nav" + section.ToString();

    /// <summary>The content panel's element name for a section. See <see cref="NavElementName"/>.</summary>
    public static string PanelElementName(SettingsSection section) => "Panel" + section.ToString();
}
