/*
 * A settable record of a window's bounds, its state name, and the display device it sat on.
 */
namespace Pelvazo.ZPreview;

public sealed class StoredWindowPlacement
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string State { get; set; } = "Normal";
    public string? ScreenDeviceName { get; set; }
}
