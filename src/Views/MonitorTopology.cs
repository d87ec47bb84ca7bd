/*
 * Scales each screen's working-area left, top, width and height by dipsPerPixel. For example, 1920
 * pixels at 0.8 gives 1536 units.
 */
using System.Collections.Generic;
using System.Linq;
using TalnoLor.WindowGeometry;

namespace TalnoLor.Views;

/// <summary>The connected monitors' work areas in WPF units, the primary monitor first.</summary>
internal static class MonitorTopology
{
    /// <summary>
    /// OrderByDescending on a bool puts true first, and LINQ ordering is stable, so the other
    /// screens keep their AllScreens order.
    /// </summary>
    public static IReadOnlyList<ScreenRect> GetWorkAreas(double dipsPerPixel) =>
        System.Windows.Forms.Screen.AllScreens
            .OrderByDescending(screen => screen.Primary)
            .Select(screen => new ScreenRect(
                screen.WorkingArea.Left * dipsPerPixel,
                screen.WorkingArea.Top * dipsPerPixel,
                screen.WorkingArea.Width * dipsPerPixel,
                screen.WorkingArea.Height * dipsPerPixel))
            .ToList();
}
