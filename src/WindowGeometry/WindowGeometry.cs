/*
 * Fits a requested window rectangle onto a list of monitor work areas, all in the same coordinate
 * space. Validate drops empty work areas and grows the window to a minimum size. It then takes the
 * monitor with the largest overlap and shrinks the window to fit that monitor. Last, it moves the
 * window so it stays horizontally inside that monitor with a title-bar strip visible. A window
 * with no overlap is centred on the first work area instead. The result carries the adjustment
 * reason, and WasChanged reads it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalnoLor.WindowGeometry
{
    /// <summary>
    /// Clamp rettangolo nello stesso spazio WPF delle superfici monitor.
    /// </summary>
    internal readonly record struct ScreenRect(
        double Left,
        double Top,
        double Width,
        double Height)
    {
        public double Right => Left + Width;
        public double Bottom => Top + Height;
        /// <summary>
        /// Validate filters out work areas whose width or height is zero or negative.
        /// </summary>
        public bool IsEmpty => Width <= 0d || Height <= 0d;

        /// <summary>
        /// Example: (0,0,100,100) with (50,50,100,100) gives left 50, top 50, right 100, bottom
        /// 100, so 50×50 = 2500; rectangles that are disjoint or only touch at an edge give 0.
        /// </summary>
        public double IntersectionAreaWith(ScreenRect other)
        {
            double left = System.Math.Max(Left, other.Left);
            double top = System.Math.Max(Top, other.Top);
            double right = System.Math.Min(Right, other.Right);
            double bottom = System.Math.Min(Bottom, other.Bottom);
            double width = right - left;
            double height = bottom - top;
            return width <= 0d || height <= 0d ? 0d : width * height;
        }
    }

    /// <summary>
    /// Geometria calcolata e ragione dell'eventuale correzione.
    /// </summary>
    internal readonly record struct WindowGeometryResult(
        ScreenRect Bounds,
        WindowGeometryAdjustment Adjustment)
    {
        /// <summary>
        /// NoTopologyAvailable counts as unchanged because Validate returns the desired rectangle
        /// untouched in that case.
        /// </summary>
        public bool WasChanged =>
            Adjustment is not WindowGeometryAdjustment.None
                and not WindowGeometryAdjustment.NoTopologyAvailable;
    }

    /// <summary>
    /// Valida una geometria senza eventi, rete, persistenza o disponibilita' dell'HWND.
    /// </summary>
    internal static class WindowGeometryValidator
    {
        public const double MinWidth = 640d;
        public const double MinHeight = 480d;
        public const double MinimumVisibleTitleBar = 120d;

        public static WindowGeometryResult Validate(
            ScreenRect desired,
            IReadOnlyList<ScreenRect> workAreas)
        {
            System.ArgumentNullException.ThrowIfNull(workAreas);

            List<ScreenRect> monitors = workAreas.Where(static m => !m.IsEmpty).ToList();
            // With no usable work area, even a window below the minimum size is returned as given.
            if (monitors.Count == 0)
            {
                return new WindowGeometryResult(
                    desired,
                    WindowGeometryAdjustment.NoTopologyAvailable);
            }

            var adjustment = WindowGeometryAdjustment.None;
            ScreenRect bounds = desired;

            // Example: a 500×400 request becomes 640×480 and keeps its Left and Top.
            if (bounds.Width < MinWidth || bounds.Height < MinHeight)
            {
                bounds = bounds with
                {
                    Width = System.Math.Max(bounds.Width, MinWidth),
                    Height = System.Math.Max(bounds.Height, MinHeight)
                };
                adjustment = WindowGeometryAdjustment.GrownToMinimumSize;
            }

            ScreenRect? overlap = BestOverlap(bounds, monitors);
            if (overlap is null)
            {
                // The first non-empty work area in caller order is used as the primary one.
                // Example: an 800×600 window on 1920×1080 at (0,0) lands at (560,240). This reason
                // replaces GrownToMinimumSize.
                ScreenRect primary = monitors[0];
                double width = System.Math.Min(bounds.Width, primary.Width);
                double height = System.Math.Min(bounds.Height, primary.Height);
                return new WindowGeometryResult(
                    new ScreenRect(
                        primary.Left + ((primary.Width - width) / 2d),
                        primary.Top + ((primary.Height - height) / 2d),
                        width,
                        height),
                    WindowGeometryAdjustment.RelocatedToPrimary);
            }

            ScreenRect target = overlap.Value;
            // After this step the size can fall below MinWidth/MinHeight when the target monitor
            // is smaller, and ShrunkToFitMonitor replaces GrownToMinimumSize.
            if (bounds.Width > target.Width || bounds.Height > target.Height)
            {
                bounds = bounds with
                {
                    Width = System.Math.Min(bounds.Width, target.Width),
                    Height = System.Math.Min(bounds.Height, target.Height)
                };
                adjustment = WindowGeometryAdjustment.ShrunkToFitMonitor;
            }

            // A window fully covered by the union of monitors keeps its position, even when it
            // spans more than one monitor.
            if (IsFullyCovered(bounds, monitors))
            {
                return new WindowGeometryResult(bounds, adjustment);
            }

            // Width is already no larger than the target's, so pulling the right edge in and then
            // clamping the left always leaves the window inside horizontally. Vertically, only the
            // top 120 px must fit: with a target bottom of 1080, a top of 1000 becomes 960.
            double left = bounds.Left;
            double top = bounds.Top;
            if (left + bounds.Width > target.Right)
            {
                left = target.Right - bounds.Width;
            }
            if (left < target.Left)
            {
                left = target.Left;
            }
            if (top + MinimumVisibleTitleBar > target.Bottom)
            {
                top = target.Bottom - MinimumVisibleTitleBar;
            }
            if (top < target.Top)
            {
                top = target.Top;
            }

            // MovedOntoMonitor is recorded only when no earlier step set a reason, so a grow or
            // shrink reason wins.
            if (left != bounds.Left || top != bounds.Top)
            {
                bounds = bounds with { Left = left, Top = top };
                if (adjustment == WindowGeometryAdjustment.None)
                {
                    adjustment = WindowGeometryAdjustment.MovedOntoMonitor;
                }
            }
            return new WindowGeometryResult(bounds, adjustment);
        }

        private static bool IsFullyCovered(
            ScreenRect bounds,
            IReadOnlyList<ScreenRect> monitors)
        {
            double boundsArea = bounds.Width * bounds.Height;
            if (boundsArea <= 0d)
            {
                return false;
            }

            double covered = 0d;
            // I monitor fisici sono rettangoli disgiunti: somma e' un confronto sicuro,
            // senza clip geometry pesanti in un evento ad alta frequenza.
            foreach (ScreenRect monitor in monitors)
            {
                covered += bounds.IntersectionAreaWith(monitor);
            }
            // Tolerance is max(1, area×1e-6). For 640×480 = 307200 the tolerance is 1, so at least
            // 307199 must be covered.
            return covered >= boundsArea - System.Math.Max(1d, boundsArea * 1e-6);
        }

        private static ScreenRect? BestOverlap(
            ScreenRect bounds,
            IReadOnlyList<ScreenRect> monitors)
        {
            // Because the comparison is strictly greater, a tie keeps the earlier monitor, and a
            // window with no overlap gives null.
            ScreenRect? best = null;
            double bestArea = 0d;
            foreach (ScreenRect monitor in monitors)
            {
                double area = bounds.IntersectionAreaWith(monitor);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = monitor;
                }
            }
            return best;
        }
    }
}
