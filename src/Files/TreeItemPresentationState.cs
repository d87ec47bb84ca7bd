using System.Collections.Generic;

namespace TalnoLor.Files;

/// <summary>
/// How a project-tree item shows its <see cref="TreeItemStateFlags"/>: the active marker, one
/// marker glyph with its theme brush (the most serious state wins) and a text for screen readers.
/// </summary>
internal static class TreeItemPresentationState
{
    /// <summary>Whether the item is the file of the active editor tab.</summary>
    public static bool ShowsActiveMarker(TreeItemStateFlags flags) => (flags & TreeItemStateFlags.Active) != 0;

    /// <summary>The marker glyph: "!" missing, "~" changed on disk, "*" unsaved changes; empty with none.</summary>
    public static string MarkerGlyph(TreeItemStateFlags flags)
    {
        if ((flags & TreeItemStateFlags.Missing) != 0) return "!";
        if ((flags & TreeItemStateFlags.ExternallyChanged) != 0) return "~";
        if ((flags & TreeItemStateFlags.Dirty) != 0) return "*";
        return "";
    }

    /// <summary>The theme brush resource key for the glyph of <see cref="MarkerGlyph"/>.</summary>
    public static string MarkerBrushKey(TreeItemStateFlags flags)
    {
        if ((flags & TreeItemStateFlags.Missing) != 0) return "ThemeErrorTextBrush";
        if ((flags & TreeItemStateFlags.ExternallyChanged) != 0) return "ThemeWarningStrongBrush";
        return "ThemeAccentBrush";
    }

    /// <summary>Every state of the item as one sentence; empty with none.</summary>
    public static string DescribeForAccessibility(TreeItemStateFlags flags)
    {
        var parts = new List<string>();
        if ((flags & TreeItemStateFlags.Active) != 0) parts.Add("open in the active tab");
        if ((flags & TreeItemStateFlags.Dirty) != 0) parts.Add("has unsaved changes");
        if ((flags & TreeItemStateFlags.Missing) != 0) parts.Add("missing on disk");
        if ((flags & TreeItemStateFlags.ExternallyChanged) != 0) parts.Add("changed on disk");
        if (parts.Count == 0) return "";
        string text = string.Join(", ", parts);
        return char.ToUpperInvariant(text[0]) + text[1..] + ".";
    }
}
