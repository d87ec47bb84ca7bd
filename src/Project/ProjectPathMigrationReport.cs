namespace TalnoLor.Project
{
    /// <summary>How many stored file paths were rewritten into the canonical stored form when a project was opened, and whether that was saved.</summary>
    internal readonly record struct ProjectPathMigrationReport(int Count)
    {
        /// <summary>True when at least one stored path changed.</summary>
        public bool AnyChange => Count > 0;

        /// <summary>The outcome of writing the rewritten project back, or null when no write was attempted.</summary>
        public ProjectMutationResult? PersistResult { get; init; }
    }
}
