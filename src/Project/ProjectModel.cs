using System.Linq;

namespace TalnoLor.Project
{
    /// <summary>Status of a file in the project.</summary>
    internal enum ProjectFileStatus
    {
        /// <summary>
        /// Build maps RtlActiveDesignFileStatus values onto these. Missing outranks every analysis
        /// result.
        /// </summary>
        Active,
        Inactive,
        PartiallyInactive,
        Supported,
        TestFile,
        LibraryOnly,
        /// <summary>
        /// The fallback for any analysis status that Build does not map explicitly.
        /// </summary>
        NoActiveDesign,
        NotAnalyzed,
        Missing,
    }

    /// <summary>How a path is interpreted at project-open time.</summary>
    internal enum ProjectPathKind
    {
        ProjectRelative,
        ExternalAbsolute,
        EscapesProjectRoot,
        Invalid,
        ExternalRelative,
    }

    /// <summary>Whether a requested project-source target may be opened by Find References.</summary>
    internal enum ProjectSourceAccessOutcome
    {
        AllowedInsideProject,
        AllowedExternalReference,
        BlockedEscapesProjectRoot,
        BlockedInvalidPath,
    }

    /// <summary>Why a stored module preference no longer applies.</summary>
    internal enum ModulePreferenceStaleReason
    {
        ModuleNotFound,
        DeclarationNotFound,
    }

    /// <summary>How many of a file's entries are IP.</summary>
    internal enum ProjectFileIpState
    {
        /// <summary>
        /// Also used when a file declares no modules at all.
        /// </summary>
        None,
        Some,
        All,
    }

    /// <summary>Kind of pass a project refresh runs.</summary>
    internal enum ProjectRefreshPass
    {
        Rebuild,
        Warm,
        Verify,
    }

    /// <summary>Whether the project's analysis is current.</summary>
    internal enum ProjectRefreshStatus
    {
        UpToDate,
        RefreshRequired,
        Refreshing,
    }
}
