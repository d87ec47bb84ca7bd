namespace TalnoLor.ConsoleModel;

/// <summary>The console's severity, source, session and text filters.</summary>
internal readonly partial record struct ConsoleFilter
{
    /// <summary>
    /// Only a null SessionId turns the session filter off.
    /// </summary>
    public bool HasSessionFilter => SessionId is not null;
}
