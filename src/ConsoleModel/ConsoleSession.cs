using System.Globalization;

namespace TalnoLor.ConsoleModel;

/// <summary>A run of console output (the application's own, or one analysis, import or recovery) that entries belong to.</summary>
internal sealed class ConsoleSession
{
    public ConsoleSession(long id, ConsoleSessionType type, string displayName, DateTimeOffset startedAt)
    {
        Id = id;
        Type = type;
        DisplayName = displayName;
        StartedAt = startedAt;
    }

    public long Id { get; }
    public ConsoleSessionType Type { get; }
    public string DisplayName { get; }
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? EndedAt { get; private set; }
    public ConsoleSessionState State { get; private set; } = ConsoleSessionState.Active;

    /// <summary>How many retained entries belong to the session.</summary>
    public int EntryCount { get; set; }

    public bool IsActive => State == ConsoleSessionState.Active;

    /// <summary>The application session lives as long as the application and is never pruned.</summary>
    public bool IsPermanent => Type == ConsoleSessionType.Application;

    /// <summary>The session filter's menu text.</summary>
    public string SelectorText => string.Create(CultureInfo.InvariantCulture,
        $"{DisplayName} - {StartedAt:HH:mm:ss} ({(IsActive ? "running" : State.ToString().ToLowerInvariant())}, {EntryCount} entries)");

    /// <summary>The session filter item's accessible name.</summary>
    public string AccessibleName => string.Create(CultureInfo.InvariantCulture,
        $"Show only session {DisplayName}, started {StartedAt:HH:mm:ss}, {State}, {EntryCount} entries");

    /// <summary>Ends an active session once; false when it already ended or the state is not terminal.</summary>
    public bool TryEnd(ConsoleSessionState state, DateTimeOffset endedAt)
    {
        if (!IsActive || state == ConsoleSessionState.Active)
            return false;
        State = state;
        EndedAt = endedAt;
        return true;
    }
}
