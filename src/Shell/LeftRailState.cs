namespace TalnoLor;

/// <summary>The left rail's rules: which panel is active, how each rail item shows, and the words that describe it.</summary>
internal static class LeftRailState
{
    /// <summary>The panel a setting names; an unknown or empty setting is <see cref="LeftPanel.None"/>.</summary>
    internal static LeftPanel Parse(string? setting) =>
        Enum.TryParse(setting?.Trim(), ignoreCase: true, out LeftPanel panel) && Enum.IsDefined(panel)
            ? panel
            : LeftPanel.None;

    internal static string ToSetting(LeftPanel panel) => panel.ToString();

    /// <summary>
    /// The active panel: the preferred one while it is shown, else the other shown panel (the folder first), else none.
    /// A panel without its folder or project open is never active.
    /// </summary>
    internal static LeftPanel Resolve(LeftPanel preferred, bool folderExists, bool folderVisible,
        bool projectExists, bool projectVisible)
    {
        bool folderShown = folderExists && folderVisible;
        bool projectShown = projectExists && projectVisible;
        if (preferred == LeftPanel.Project && projectShown) return LeftPanel.Project;
        if (folderShown) return LeftPanel.Folder;
        return projectShown ? LeftPanel.Project : LeftPanel.None;
    }

    /// <summary>How a rail item shows: disabled without its context, else active, visible or hidden.</summary>
    internal static LeftRailItemState For(bool contextExists, bool panelVisible, bool isActive)
    {
        if (!contextExists) return LeftRailItemState.Disabled;
        if (!panelVisible) return LeftRailItemState.Hidden;
        return isActive ? LeftRailItemState.Active : LeftRailItemState.Visible;
    }

    /// <summary>The tooltip of a rail item: what a click does, with the shortcut.</summary>
    internal static string TooltipFor(string panelName, LeftRailItemState state, string gesture)
    {
        string shortcut = string.IsNullOrWhiteSpace(gesture) ? string.Empty : " (" + gesture + ")";
        return state switch
        {
            LeftRailItemState.Disabled => $"{panelName} panel - no {panelName.ToLowerInvariant()} is open",
            LeftRailItemState.Hidden => $"Show {panelName} panel{shortcut}",
            _ => $"Hide {panelName} panel{shortcut}",
        };
    }

    internal static string AutomationNameFor(string panelName, LeftRailItemState state) => state switch
    {
        LeftRailItemState.Disabled => $"{panelName} panel, unavailable",
        LeftRailItemState.Hidden => $"{panelName} panel, hidden",
        LeftRailItemState.Active => $"{panelName} panel, shown, active",
        _ => $"{panelName} panel, shown",
    };

    internal static string HelpTextFor(string panelName, LeftRailItemState state) => state switch
    {
        LeftRailItemState.Disabled => $"Open a {panelName.ToLowerInvariant()} to use this panel.",
        LeftRailItemState.Hidden => $"Activate to show the {panelName} panel.",
        _ => $"Activate to hide the {panelName} panel.",
    };
}
