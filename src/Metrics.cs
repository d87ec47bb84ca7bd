/*
 * Holds fixed layout constants in WPF device-independent units: a spacing scale, corner radii,
 * card padding, and sizes for nav markers, tree indentation, controls and message dialogs.
 */
using System.Windows;
namespace TalnoLor;

/// <summary>The spacing, radius and size tokens the code builds its layout with.</summary>
internal static class Metrics
{
    internal const double Space2 = 2;
    internal const double Space4 = 4;
    internal const double Space6 = 6;
    internal const double Space8 = 8;
    internal const double Space12 = 12;
    internal const double Space16 = 16;
    internal const double Space24 = 24;

    internal static readonly CornerRadius RadiusSmall = new(2);
    internal static readonly CornerRadius RadiusMedium = new(4);
    /// <summary>
    /// Card padding reuses Space8, giving 8 on all four sides.
    /// </summary>
    internal static readonly Thickness CardPadding = new(Space8);

    internal const double NavActiveMarkerThickness = 3;
    internal const double NavActiveMarkerRadius = 1.5;
    internal const double TreeIndentCompact = 12;
    internal const double StandardControlHeight = 28;
    internal const double MessageDialogWidth = 440;
}
