using System;
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor;

/// <summary>
/// The project panel's sections. Their numeric order is the precedence
/// used to sort panel rows.
/// </summary>
internal enum ProjectPanelSection
{
    /// <summary>
    /// Members' numeric values are the sort precedence used by Sort and AllInOrder, so inserting or
    /// reordering members here moves rows in the panel.
    /// </summary>
    Hierarchy,
    IncludeDirectories,
    TestFiles,
    SupportedFiles,
    NotInActiveDesign,
    LibraryOnly,

    // Files that could not be read off disk.
    MissingFiles,

    // Modules designated as IP components.
    IpComponents,

    // Unresolved instantiations grouped per referenced module.
    ModulesNotFound
}

/// <summary>
/// Orders project panel rows by section precedence.
/// </summary>
internal static class ProjectPanelSectionOrder
{
    /// <summary>
    /// Orders rows by section precedence, stable within a section so rows of
    /// equal rank keep their incoming order rather than being reshuffled.
    /// </summary>
    public static List<T> Sort<T>(IEnumerable<T> rows, Func<T, ProjectPanelSection> sectionOf)
    {
        // A null sequence yields an empty list rather than throwing.
        if (rows == null)
        {
            return new List<T>();
        }

        // OrderBy is a stable sort, so rows in the same section keep their incoming order.
        return rows.OrderBy(r => (int)sectionOf(r)).ToList();
    }

    /// <summary>
    /// True for the section that comes last in the order.
    /// </summary>
    public static bool IsLastSection(ProjectPanelSection section) =>
        section == ProjectPanelSection.ModulesNotFound;

    /// <summary>
    /// The order sections appear in, derived from the enum rather than
    /// listed by hand.
    /// </summary>
    public static IReadOnlyList<ProjectPanelSection> AllInOrder { get; } =
        Enum.GetValues<ProjectPanelSection>().OrderBy(s => (int)s).ToArray();
}
