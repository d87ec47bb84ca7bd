using System.Globalization;
using System.Text;

namespace TalnoLor.ConsoleModel;

/// <summary>The one text form of console entries, shared by copy and save.</summary>
internal static class ConsoleExportFormatter
{
    /// <summary>One entry: time, severity, source, session, message, then its location and details indented.</summary>
    public static string FormatEntry(ConsoleEntry entry, ConsoleSession? session)
    {
        var text = new StringBuilder();
        if (entry.Kind == ConsoleEntryKind.RetentionNotice)
            return "# " + entry.Message;
        text.Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(ConsoleText.SeverityLabel(entry.Severity)).Append(']')
            .Append(" [").Append(ConsoleText.SourceLabel(entry.Source)).Append(']');
        if (session is not null)
            text.Append(" [").Append(session.DisplayName).Append(']');
        text.Append(' ').Append(entry.Message);
        if (entry.Location is { IsNavigable: true } location)
            text.Append(Environment.NewLine).Append("    at ").Append(location.CopyText);
        if (!string.IsNullOrEmpty(entry.Details))
            foreach (string line in entry.Details.Split('\n'))
                text.Append(Environment.NewLine).Append("    ").Append(line.TrimEnd('\r'));
        return text.ToString();
    }

    /// <summary>The header, then every entry in order.</summary>
    public static string FormatEntries(IEnumerable<ConsoleEntry> entries, ConsoleSnapshot snapshot, string header)
    {
        var text = new StringBuilder(header).Append(Environment.NewLine);
        foreach (var entry in entries)
            text.Append(FormatEntry(entry, snapshot.FindSession(entry.SessionId))).Append(Environment.NewLine);
        return text.ToString();
    }

    /// <summary>The header of an export of what the filters show.</summary>
    public static string VisibleScopeHeader(ConsoleProjection projection) => string.Create(CultureInfo.InvariantCulture,
        $"# RTLStation console - visible entries: {projection.ResultText}{(projection.IsFiltered ? " (filtered)" : "")}");

    /// <summary>The header of an export of every retained session.</summary>
    public static string AllScopeHeader(ConsoleSnapshot snapshot) => string.Create(CultureInfo.InvariantCulture,
        $"# RTLStation console - all retained sessions: {snapshot.MessageCount} entries in {snapshot.Sessions.Count} session(s){(snapshot.PrunedCount > 0 ? $", {snapshot.PrunedCount} older entries removed" : "")}");

    /// <summary>The save dialog's proposed name.</summary>
    public static string SuggestedFileName(bool visibleOnly) =>
        visibleOnly ? "rtlstation-console-visible.log" : "rtlstation-console.log";
}
