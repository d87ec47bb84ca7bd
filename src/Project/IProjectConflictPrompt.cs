using System.Collections.Generic;

namespace TalnoLor.Project
{
    /// <summary>Choices offered when the project file changed underneath the editor.</summary>
    internal enum ProjectConflictChoice
    {
        Cancel,
        Overwrite,
        Reload,
        SaveAs,
    }

    /// <summary>What happened to the project file externally.</summary>
    internal enum ProjectFileChange
    {
        /// <summary>
        /// None means no external change was detected.
        /// </summary>
        None,
        ModifiedExternally,
        Deleted,
        AppearedExternally,
        Unreadable,
    }

    /// <summary>Prompt raised before an unplanned external change is overwritten or adopted.</summary>
    internal interface IProjectConflictPrompt
    {
        /// <summary>
        /// The returned choice decides what happens to the external change: overwrite it, adopt it
        /// by reloading, write elsewhere, or cancel.
        /// </summary>
        ProjectConflictChoice Ask(
            string projectPath,
            ProjectFileChange change,
            IReadOnlyList<ProjectDifference> differences);
    }
}
