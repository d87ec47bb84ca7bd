namespace TalnoLor;

/// <summary>The empty states of the project panel's hierarchy section and how they are coloured.</summary>
internal static class ProjectPanelEmptyStates
{
    /// <summary>Shown while the hierarchy is being rebuilt.</summary>
    internal static readonly ProjectPanelEmptyState Refreshing =
        new("Refreshing the project hierarchy...", ProjectPanelEmptySeverity.Info);

    /// <summary>Why the hierarchy has no root, with the action that fixes it; null when it should have one.</summary>
    internal static ProjectPanelEmptyState? TopModuleState(ProjectPanelEmptyContext context)
    {
        // The first failing check wins, so each empty state assumes every check above it passed.
        if (!context.ProjectHasFiles)
            return new("The project has no files yet.", ProjectPanelEmptySeverity.Info, "addProjectFile", "Add Files...");
        // Files exist, but none can yield a hierarchy, so selecting a top would not help.
        if (!context.HasAnalyzableHdlFiles)
            return new("The project has no HDL files to build a hierarchy from.", ProjectPanelEmptySeverity.Warning,
                "addProjectFile", "Add Files...");
        if (!context.HasTopModuleName)
            return new("No top module is selected.", ProjectPanelEmptySeverity.Info, "selectTopModule", "Select Top Module...");
        // A name is chosen but matches no declaration, so the action changes it rather than
        // selecting one.
        if (!context.TopModuleResolved)
            return new("The top module is not declared in any project file.", ProjectPanelEmptySeverity.Warning,
                "changeTopModule", "Change Top Module...");
        // Null means the hierarchy should have a root and no empty state is shown.
        return null;
    }

    /// <summary>The theme brush key the message of a severity is drawn with.</summary>
    internal static string ForegroundKeyFor(ProjectPanelEmptySeverity severity) =>
        severity == ProjectPanelEmptySeverity.Warning ? "ThemeWarningStrongBrush" : "ThemeMutedTextBrush";
}
