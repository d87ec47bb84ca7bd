namespace TalnoLor.Project
{
    /// <summary>What became of one change to the project: its outcome, whether the file on disk changed, and why it failed.</summary>
    internal sealed record ProjectMutationResult(
        string Operation,
        ProjectMutationOutcome Outcome,
        bool DiskChanged = false,
        bool RolledBack = false,
        string? Detail = null,
        Exception? Error = null,
        ProjectConflictChoice? Choice = null)
    {
        /// <summary>True when the change was applied (saved, or there was nothing to save).</summary>
        public bool Succeeded => Outcome is ProjectMutationOutcome.SuccessDiskChanged or ProjectMutationOutcome.SuccessNoDiskChange;

        /// <summary>The message shown to the user when the change did not succeed.</summary>
        public string BuildUserMessage()
        {
            // Any outcome not listed falls to the last arm and shows the enum name, so a new
            // outcome still produces a readable line.
            string what = Outcome switch
            {
                ProjectMutationOutcome.SuccessDiskChanged or ProjectMutationOutcome.SuccessNoDiskChange => $"{Operation} succeeded.",
                ProjectMutationOutcome.ValidationFailed => $"{Operation} was not applied: the change is not valid.",
                ProjectMutationOutcome.PersistenceFailed => $"{Operation} could not be saved to the project file.",
                ProjectMutationOutcome.VerificationFailed => $"{Operation} was saved, but the project file read back differs from what was written.",
                ProjectMutationOutcome.ExternalConflict => $"{Operation} was not applied: the project file was changed outside RTLStation.",
                ProjectMutationOutcome.Canceled => $"{Operation} was cancelled.",
                ProjectMutationOutcome.RollbackFailed => $"{Operation} failed and the project could not be restored to its previous state.",
                _ => $"{Operation}: {Outcome}."
            };
            // The parts are appended in a fixed order: the rollback note, then Detail, then the
            // exception message, each after a blank line.
            if (RolledBack) what += " The project was restored to its previous state.";
            // Detail that is empty or only whitespace adds nothing.
            if (!string.IsNullOrWhiteSpace(Detail)) what += "\n\n" + Detail;
            if (Error is not null) what += "\n\n" + Error.Message;
            return what;
        }
    }
}
