using System.IO;

namespace TalnoLor;

/// <summary>Turns the recent project paths of the settings into the Welcome page's entries.</summary>
internal static class RecentProjectsModel
{
    /// <summary>The first <paramref name="max"/> distinct, non-empty recent paths, most recent first.</summary>
    internal static IReadOnlyList<RecentProjectEntry> Build(IEnumerable<string>? recentProjects, int max)
    {
        var entries = new List<RecentProjectEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in recentProjects ?? [])
        {
            if (entries.Count >= max) break;
            if (string.IsNullOrWhiteSpace(path)) continue;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!seen.Add(full)) continue;
            entries.Add(new RecentProjectEntry(Path.GetFileNameWithoutExtension(full), Path.GetDirectoryName(full) ?? "", full));
        }

        return entries;
    }

    /// <summary>The tooltip of an entry: its full path.</summary>
    internal static string DescribeForTooltip(in RecentProjectEntry entry) => $"{entry.ProjectName}\n{entry.FullPath}";
}
