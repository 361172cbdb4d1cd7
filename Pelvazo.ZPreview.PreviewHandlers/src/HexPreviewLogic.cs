namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Contains pure helper methods for the hex preview.
/// </summary>
public static class HexPreviewLogic
{
    /// <summary>
    /// Maximum decoded byte window for source-backed hex navigation.
    /// </summary>
    internal const int WINDOW_SIZE_BYTES = 4 * 1024 * 1024;

    /// <summary>
    /// Minimum buffered tail/head space before the fixed 4 MiB window is reloaded.
    /// </summary>
    internal const int WINDOW_MARGIN_BYTES = 512 * 1024;

    /// <summary>
    /// Returns the number of bytes that source-backed hex navigation keeps loaded.
    /// </summary>
    public static int GetWindowByteCount(long fileLength)
    {
        // Negative lengths count as empty; for example a 10 MiB file keeps 4 MiB loaded and a
        // 1000-byte file keeps 1000.
        return (int)Math.Min(Math.Max(0L, fileLength), WINDOW_SIZE_BYTES);
    }

    /// <summary>
    /// Calculates a clamped 4 MiB byte window centered on the requested file position.
    /// </summary>
    public static long GetWindowStart(long fileLength, long targetPosition)
    {
        int windowByteCount = GetWindowByteCount(fileLength);
        if (windowByteCount <= 0)
        {
            return 0;
        }

        // The start never lets the window run past the file end; for example a 10 MiB file and a
        // target at 9.5 MiB starts at 6 MiB, not 7.5 MiB.
        long maximumStart = Math.Max(0L, fileLength - windowByteCount);
        return Math.Clamp(targetPosition - (windowByteCount / 2), 0L, maximumStart);
    }

    /// <summary>
    /// Determines whether the desired file position is near the loaded window boundaries.
    /// </summary>
    public static bool ShouldReloadWindow(long position, long windowStart, int windowByteCount, long fileLength)
    {
        // A file that fits entirely in one window never needs reloading.
        if (windowByteCount <= 0 || fileLength <= windowByteCount)
        {
            return false;
        }

        long windowEndExclusive = windowStart + windowByteCount;
        // Reloading within 512 KiB of either edge keeps buffered bytes ahead of the cursor in both
        // directions; an edge at the start or end of the file can't move, so it never reloads.
        return (position < windowStart + WINDOW_MARGIN_BYTES && windowStart > 0) ||
            (position >= windowEndExclusive - WINDOW_MARGIN_BYTES && windowEndExclusive < fileLength);
    }

    /// <summary>
    /// Determines whether the complete visible row range fits inside the loaded source window.
    /// </summary>
    public static bool DoesViewportRequireWindowReload(long firstVisibleByte, long lastVisibleByte, long windowStart, int windowByteCount, long fileLength)
    {
        // An inverted visible range is treated as empty and never triggers a reload.
        if (windowByteCount <= 0 || fileLength <= windowByteCount || firstVisibleByte > lastVisibleByte)
        {
            return false;
        }

        long windowEndExclusive = windowStart + windowByteCount;
        return firstVisibleByte < windowStart || lastVisibleByte >= windowEndExclusive;
    }

    /// <summary>
    /// Builds the shared status text for loaded hex content.
    /// </summary>
    public static string BuildLoadedStatus(int bytesPerLine, long fileLength, int windowByteCount)
    {
        if (fileLength <= windowByteCount)
        {
            return $"Hex | {bytesPerLine} bytes/line | full file";
        }

        // Integer division rounds the window size down to whole MiB.
        return $"Hex | {bytesPerLine} bytes/line | virtualized window {windowByteCount / (1024 * 1024)} MiB";
    }
}
