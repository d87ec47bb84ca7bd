namespace TalnoLor.Shutdown
{
    /// <summary>What one shutdown step did, with a sentence for the user when it matters.</summary>
    internal sealed record ShutdownStepResult(ShutdownStep Step, ShutdownStepStatus Status, string? Message = null);
}
