namespace TalnoLor.Project
{
    /// <summary>Outcomes a project mutation can report back to its caller.</summary>
    internal enum ProjectMutationOutcome
    {
        /// <summary>
        /// The two success values separate a mutation that wrote to disk from one that changed
        /// nothing there.
        /// </summary>
        SuccessDiskChanged,
        SuccessNoDiskChange,
        ValidationFailed,
        PersistenceFailed,
        VerificationFailed,
        ExternalConflict,
        /// <summary>
        /// Canceled is its own outcome rather than a failure value.
        /// </summary>
        Canceled,
        RollbackFailed,
    }

    /// <summary>Result of loading a project file.</summary>
    internal enum ProjectLoadStatus
    {
        Loaded,
        NotFound,
        Unreadable,
        Corrupt,
        /// <summary>
        /// A file from a later schema is reported apart from a corrupt or unreadable one.
        /// </summary>
        NewerSchema,
        UnsupportedExtension,
    }

    /// <summary>Loads and saves a project model to and from its project file.</summary>
    internal interface IProjectPersistence
    {
        /// <summary>Writes the project to disk.</summary>
        void Save(RtlProject project, string projectFilePath);

        /// <summary>Reads a project model from disk.</summary>
        RtlProject Load(string projectFilePath);

        /// <summary>Fingerprint of the current saved project file on disk.</summary>
        ProjectFileFingerprint Fingerprint(string projectFilePath);
    }
}
