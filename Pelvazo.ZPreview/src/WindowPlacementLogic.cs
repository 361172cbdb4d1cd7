/*
 * Decides whether, and where, a saved window placement can be restored on the current monitors. It
 * returns null when no monitors are given or when the chosen rectangle overlaps none of them.
 * Otherwise it returns that rectangle, grown to at least the minimum size.
 */
using System.Drawing;

namespace Pelvazo.ZPreview;

internal static class WindowPlacementLogic
{
    public static Rectangle? ResolveRestoreBounds(
        StoredWindowPlacement placement,
        IReadOnlyList<MonitorPlacement> monitors,
        Size minimumSize)
    {
        if (monitors.Count == 0)
        {
            return null;
        }

        Rectangle rawBounds;
        // A maximized window goes back onto the working area of the same monitor, matched by
        // device name without regard to case. If that monitor is absent, the stored rectangle is
        // used.
        if (string.Equals(placement.State, "Maximized", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(placement.ScreenDeviceName))
        {
            var match = monitors.FirstOrDefault(
                monitor => string.Equals(monitor.DeviceName, placement.ScreenDeviceName, StringComparison.OrdinalIgnoreCase));
            rawBounds = match is not null
                ? match.WorkingArea
                : new Rectangle(placement.X, placement.Y, placement.Width, placement.Height);
        }
        else
        {
            rawBounds = new Rectangle(placement.X, placement.Y, placement.Width, placement.Height);
        }

        // Any overlap with any monitor keeps the rectangle. Only a rectangle lying wholly outside
        // every monitor is rejected.
        if (!monitors.Any(
                monitor => monitor.WorkingArea.IntersectsWith(rawBounds)
                    || monitor.Bounds.IntersectsWith(rawBounds)))
        {
            return null;
        }

        // Growing happens after the overlap check, so enlarging a small rectangle can never turn a
        // rejected placement into an accepted one.
        rawBounds.Width = Math.Max(minimumSize.Width, rawBounds.Width);
        rawBounds.Height = Math.Max(minimumSize.Height, rawBounds.Height);
        return rawBounds;
    }
}
