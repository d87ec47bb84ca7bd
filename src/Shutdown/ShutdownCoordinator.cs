using System;
using System.Collections.Generic;
using TalnoLor.Logging;

namespace TalnoLor.Shutdown
{
    /// <summary>
    /// Runs the shutdown steps in order: documents, project, session state, settings, recovery. A step the
    /// user cancels stops the shutdown; a step that throws is recorded as failed and the rest still run.
    /// </summary>
    internal sealed class ShutdownCoordinator
    {
        private readonly ShutdownCallbacks _callbacks;
        private readonly IAppLogger _log;

        public ShutdownCoordinator(ShutdownCallbacks callbacks, IAppLogger? logger)
        {
            _callbacks = callbacks;
            // A null logger falls back to the shared application logger.
            _log = logger ?? AppLog.Logger;
        }

        public ShutdownReport Execute()
        {
            var results = new List<ShutdownStepResult>();
            // This array fixes the run order: session state is persisted before settings, unlike
            // the property order in ShutdownCallbacks.
            var steps = new (ShutdownStep Step, Func<ShutdownStepResult> Run)[]
            {
                (ShutdownStep.Documents, _callbacks.PersistDocuments),
                (ShutdownStep.Project, _callbacks.PersistProject),
                (ShutdownStep.SessionState, _callbacks.PersistSessionState),
                (ShutdownStep.Settings, _callbacks.PersistSettings),
                (ShutdownStep.RecoveryFinalization, _callbacks.FinalizeRecovery),
            };
            foreach (var (step, run) in steps)
            {
                ShutdownStepResult result;
                try
                {
                    // An exception becomes a Failed result carrying its message, so one broken
                    // step never stops the later ones.
                    result = run();
                }
                catch (Exception ex)
                {
                    _log.Error("Shutdown", $"The shutdown step {step} failed.", ex);
                    result = new ShutdownStepResult(step, ShutdownStepStatus.Failed, ex.Message);
                }
                results.Add(result);
                _log.Information("Shutdown", $"{step}: {result.Status}{(result.Message is null ? "" : " - " + result.Message)}");
                // The cancelled step's result is still recorded, which is what makes ShouldClose
                // false; no later step runs.
                if (result.Status == ShutdownStepStatus.CanceledByUser)
                    break;
            }
            return new ShutdownReport(results);
        }
    }
}
