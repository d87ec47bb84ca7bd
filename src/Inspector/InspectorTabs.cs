namespace TalnoLor.Inspector;

/// <summary>The Design Inspector's tabs, in tab order, by the names settings and commands use.</summary>
internal static class InspectorTabs
{
    public static IReadOnlyList<string> All { get; } = ["Overview", "Symbol", "Connectivity", "Trace"];

    public static bool IsKnownTab(string? name) => name is not null && IndexOf(name) >= 0;

    /// <summary>Tab position of a name (case-insensitive), or -1.</summary>
    public static int IndexOf(string? name)
    {
        for (int i = 0; i < All.Count; i++)
        {
            if (string.Equals(All[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        }

        return -1;
    }

    /// <summary>The words the Settings page shows for a tab name.</summary>
    public static string Label(string name) => name switch
    {
        "Symbol" => "Symbol and references",
        _ => name,
    };
}
