using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.Shutdown
{
    /// <summary>The steps a shutdown ran and what they mean for closing and for the next start.</summary>
    internal sealed class ShutdownReport
    {
        /// <summary>
        /// The list is kept as given. An empty list means ShouldClose is true and HasFailures
        /// false.
        /// </summary>
        public ShutdownReport(IReadOnlyList<ShutdownStepResult> steps) => Steps = steps;

        public IReadOnlyList<ShutdownStepResult> Steps { get; }

        /// <summary>False when the user cancelled a step: the window stays open.</summary>
        public bool ShouldClose => Steps.All(s => s.Status != ShutdownStepStatus.CanceledByUser);

        /// <summary>
        /// TimedOut counts as a failure just like Failed.
        /// </summary>
        public bool HasFailures => Steps.Any(s => s.Status is ShutdownStepStatus.Failed or ShutdownStepStatus.TimedOut);

        /// <summary>
        /// Whether the next start may treat this run as closed cleanly: nothing failed and no unsaved
        /// document was left to crash recovery.
        /// </summary>
        public bool MayMarkSessionClean => ShouldClose && !HasFailures
            && Steps.All(s => s.Status != ShutdownStepStatus.DeferredToRecovery
                              && !(s.Step == ShutdownStep.Documents && s.Status == ShutdownStepStatus.Discarded));

        public string BuildFailureSummary()
        {
            var failed = Steps.Where(s => s.Status is ShutdownStepStatus.Failed or ShutdownStepStatus.TimedOut).ToList();
            // Returns an empty string, not null, when no step failed or timed out.
            if (failed.Count == 0) return "";
            // Each line shows the step's message, or its status name when it gave none, e.g. "-
            // Project: TimedOut".
            return "RTLStation could not finish every step while closing:\n" +
                   string.Join("\n", failed.Select(s => $"- {s.Step}: {s.Message ?? s.Status.ToString()}"));
        }
    }
}
