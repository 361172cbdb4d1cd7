/*
 * Holds a device name and two rectangles as an immutable record compared by value.
 */
using System.Drawing;

namespace Pelvazo.ZPreview
{
    internal sealed record MonitorPlacement(
        string DeviceName,
        Rectangle Bounds,
        Rectangle WorkingArea);
}
