/*
 * Builds one display row per entry of a console projection, keeping the projection's order and
 * filling each column with ready-to-show text.
 */
using System.Globalization;

namespace TalnoLor.ConsoleModel;

/// <summary>Turns a console projection into the list's rows.</summary>
internal static class ConsoleListRowBuilder
{
    public static IReadOnlyList<ConsoleEntryRow> Build(ConsoleProjection projection, ConsoleSnapshot snapshot, bool showTimestamps)
    {
        var rows = new List<ConsoleEntryRow>(projection.Entries.Count);
        foreach (var entry in projection.Entries)
        {
            // Retention notices leave time, severity and source blank, so only their message
            // stands out; session name, message and location are still filled as for any entry.
            bool notice = entry.Kind == ConsoleEntryKind.RetentionNotice;
            rows.Add(new ConsoleEntryRow(
                entry,
                showTimestamps && !notice ? entry.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "",
                notice ? "" : ConsoleText.SeverityLabel(entry.Severity),
                notice ? "" : ConsoleText.SourceLabel(entry.Source),
                snapshot.FindSession(entry.SessionId)?.DisplayName ?? "",
                entry.Message,
                entry.Location is { IsNavigable: true } location ? location.DisplayText : ""));
        }
        return rows;
    }
}
