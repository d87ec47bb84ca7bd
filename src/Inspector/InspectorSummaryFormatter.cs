/*
 * Writes the title with its kind label in parentheses, then the Overview sections followed by the
 * Declaration sections, each with a blank line, a header and two-space-indented rows.
 */
using System.Text;

namespace TalnoLor.Inspector;

/// <summary>The Inspector's summary as plain text for the clipboard: title, state, then every section's rows.</summary>
internal static class InspectorSummaryFormatter
{
    public static string Build(InspectorSnapshot snapshot)
    {
        var sb = new StringBuilder(512);
        sb.Append(snapshot.Title);
        if (snapshot.KindLabel.Length > 0) sb.Append(" (").Append(snapshot.KindLabel).Append(')');
        sb.Append('\n');
        if (snapshot.StateDescription.Length > 0) sb.Append(snapshot.StateDescription).Append('\n');

        foreach (InspectorSection section in snapshot.Overview.Concat(snapshot.Declaration))
        {
            sb.Append('\n').Append(section.Header).Append('\n');
            foreach (InspectorRow row in section.Rows)
            {
                sb.Append("  ");
                // A row with an empty label prints only its value.
                if (row.Label.Length > 0) sb.Append(row.Label).Append(": ");
                sb.Append(row.Value).Append('\n');
            }
        }

        // Trailing newlines are trimmed and one is added back, so the text ends with exactly one
        // newline.
        return sb.ToString().TrimEnd('\n') + "\n";
    }
}
