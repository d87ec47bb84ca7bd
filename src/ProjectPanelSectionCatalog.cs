using System.Collections.Generic;

namespace TalnoLor;

/// <summary>
/// Titles, nouns and default behaviour of the project panel's sections.
/// </summary>
internal static class ProjectPanelSectionCatalog
{
    /// <summary>The section header title shown in the panel.</summary>
    public static string Title(ProjectPanelSection section) => section switch
    {
        ProjectPanelSection.Hierarchy => "Project Hierarchy",
        ProjectPanelSection.IncludeDirectories => "Include Directories",
        ProjectPanelSection.TestFiles => "Test Files",
        ProjectPanelSection.SupportedFiles => "Supported Files",
        ProjectPanelSection.NotInActiveDesign => "Not in Active Design",
        ProjectPanelSection.LibraryOnly => "Library Only",
        ProjectPanelSection.MissingFiles => "Missing Files",
        ProjectPanelSection.IpComponents => "IP Components",
        ProjectPanelSection.ModulesNotFound => "Modules Not Found",
        _ => section.ToString()
    };

    /// <summary>
    /// The noun that follows a section's numeric badge, matching what the
    /// section's rows are: include directories hold directories, library-only,
    /// IP-component and not-found sections hold modules, and everything else
    /// holds files. Hierarchy keeps "items", since it can mix module rows
    /// with file rows.
    /// </summary>
    public static string ItemNoun(ProjectPanelSection section) => section switch
    {
        ProjectPanelSection.Hierarchy => "items",
        ProjectPanelSection.IncludeDirectories => "directories",
        ProjectPanelSection.LibraryOnly => "modules",
        ProjectPanelSection.IpComponents => "modules",
        ProjectPanelSection.ModulesNotFound => "modules",
        _ => "files"
    };

    /// <summary>
    /// Whether the section draws a header row at all. Library-only attaches
    /// to individual modules instead, so its section would be a second place
    /// for the same fact.
    /// </summary>
    public static bool HasHeader(ProjectPanelSection section) =>
        section != ProjectPanelSection.LibraryOnly;

    /// <summary>
    /// Whether an empty header still renders. No section shows while empty.
    /// </summary>
    public static bool ShowWhenEmpty(ProjectPanelSection section) => false;

    /// <summary>
    /// The hierarchy and the include directories open by default, every
    /// other section is closed by default.
    /// </summary>
    public static bool DefaultExpanded(ProjectPanelSection section) =>
        section is ProjectPanelSection.Hierarchy or ProjectPanelSection.IncludeDirectories;

    /// <summary>
    /// The sections presented by importance rather than by the enum's
    /// numbering.
    /// </summary>
    public static IReadOnlyList<ProjectPanelSection> RequiredOrder { get; } = new[]
    {
        ProjectPanelSection.Hierarchy,
        ProjectPanelSection.TestFiles,
        ProjectPanelSection.SupportedFiles,
        ProjectPanelSection.NotInActiveDesign,
        ProjectPanelSection.MissingFiles,
        ProjectPanelSection.ModulesNotFound
    };
}
