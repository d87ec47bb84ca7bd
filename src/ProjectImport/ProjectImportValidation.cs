using TalnoLor.Project;

namespace TalnoLor.ProjectImport
{
    /// <summary>Per-line outcome when a file list is converted to workspace entries.</summary>
    internal enum ProjectFileListStatus
    {
        New,
        AlreadyInProject,
        /// <summary>
        /// Repeated marks a duplicate line within the list; AlreadyInProject marks an entry the
        /// workspace already has.
        /// </summary>
        Repeated,
        Missing,
        Unsupported,
        InvalidPath,
    }
}
