namespace TalnoLor.Shutdown
{
    /// <summary>Steps run while the application shuts down.</summary>
    internal enum ShutdownStep
    {
        Documents,
        Project,
        SessionState,
        Settings,
        /// <summary>
        /// Declared after every step that saves content.
        /// </summary>
        RecoveryFinalization,
    }

    /// <summary>Result of one shutdown step.</summary>
    internal enum ShutdownStepStatus
    {
        Saved,
        NothingToDo,
        Failed,
        CanceledByUser,
        TimedOut,
        Discarded,
        /// <summary>
        /// The content is left for recovery instead of being saved.
        /// </summary>
        DeferredToRecovery,
    }
}
