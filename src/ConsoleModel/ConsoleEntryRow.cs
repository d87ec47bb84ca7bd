namespace TalnoLor.ConsoleModel;

/// <summary>One row of the console list: the entry and the texts it shows.</summary>
internal sealed record ConsoleEntryRow(
    ConsoleEntry Entry,
    string TimestampText,
    string SeverityText,
    string SourceText,
    string SessionText,
    string MessageText,
    string LocationText);
