using System.Globalization;

namespace TalnoLor.ConsoleModel;

/// <summary>
/// One analysis run as the console reports it: it accepts output while running, reaches exactly one
/// terminal state, and then writes its footer with the counts.
/// </summary>
internal sealed class ConsoleRunSession
{
    public ConsoleRunSession(long runId, string operationType, string targetLabel, DateTimeOffset startedAt)
    {
        RunId = runId;
        OperationType = operationType;
        TargetLabel = targetLabel;
        StartedAt = startedAt;
    }

    public long RunId { get; }
    public string OperationType { get; }
    public string TargetLabel { get; }
    public DateTimeOffset StartedAt { get; }

    /// <summary>The console buffer's session the run writes into.</summary>
    public long ConsoleSessionId { get; init; }

    public ConsoleRunState State { get; private set; } = ConsoleRunState.Running;
    public int LineCount { get; private set; }
    public int Errors { get; private set; }
    public int Warnings { get; private set; }
    public int Information { get; private set; }

    /// <summary>Accepts one output line while running; false once the run has ended.</summary>
    public bool WriteLine(string message, ConsoleMessageType type)
    {
        if (State != ConsoleRunState.Running)
            return false;
        LineCount++;
        return true;
    }

    public bool TryComplete(int errors, int warnings, int information) => TryFinish(ConsoleRunState.Completed, errors, warnings, information);

    public bool TryCancel(int errors, int warnings, int information) => TryFinish(ConsoleRunState.Canceled, errors, warnings, information);

    public bool TryFail(int errors, int warnings, int information) => TryFinish(ConsoleRunState.Failed, errors, warnings, information);

    /// <summary>The closing line of an ended run, or null while it runs.</summary>
    public string? BuildFooterText()
    {
        if (State == ConsoleRunState.Running)
            return null;
        string outcome = State switch
        {
            ConsoleRunState.Completed => "finished",
            ConsoleRunState.Canceled => "canceled",
            _ => "failed",
        };
        return string.Create(CultureInfo.InvariantCulture,
            $"{OperationType} {outcome} - {TargetLabel}: {Errors} error(s), {Warnings} warning(s), {Information} info.");
    }

    private bool TryFinish(ConsoleRunState state, int errors, int warnings, int information)
    {
        if (State != ConsoleRunState.Running)
            return false;
        State = state;
        Errors = errors;
        Warnings = warnings;
        Information = information;
        return true;
    }
}
