using System;

namespace TalnoLor.Shutdown
{
    /// <summary>The window's shutdown steps, in the form the coordinator runs them.</summary>
    internal sealed class ShutdownCallbacks
    {
        /// <summary>
        /// Each delegate returns its step's result. The coordinator sets the run order itself, not
        /// this declaration order.
        /// </summary>
        public required Func<ShutdownStepResult> PersistDocuments { get; init; }
        public required Func<ShutdownStepResult> PersistProject { get; init; }
        public required Func<ShutdownStepResult> PersistSettings { get; init; }
        public required Func<ShutdownStepResult> PersistSessionState { get; init; }
        public required Func<ShutdownStepResult> FinalizeRecovery { get; init; }
    }
}
