/*
 * Side-effect-free helpers for the text preview: capping how many bytes are read, counting lines,
 * and building the status text shown during and after loading.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Pelvazo.ZPreview.PreviewHandlers;

internal static class TextPreviewLogic
{
    internal const int MAX_PREVIEW_BYTES = 4 * 1024 * 1024;

    /// <summary>
    /// Negative lengths clamp to 0 and anything above 4 MiB clamps to 4,194,304, so the int cast
    /// cannot overflow; e.g. a 10,000,000-byte file previews 4,194,304 bytes.
    /// </summary>
    public static int GetPreviewByteCount(long fileLength) =>
        (int)Math.Min(Math.Max(0L, fileLength), MAX_PREVIEW_BYTES);

    public static int CountLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        // Counts '\n' plus one, so "a\nb" is 2 lines and a trailing newline adds a final empty
        // line.
        int lines = 1;
        foreach (char ch in text)
        {
            if (ch == '\n')
            {
                lines++;
            }
        }
        return lines;
    }

    public static string BuildLoadedStatus(int lineCount, long fileLength, int previewByteCount)
    {
        List<string> parts = ["Text", $"{lineCount:N0} lines"];
        // The truncation note appears only when the preview cap cut the file short.
        if (previewByteCount < fileLength)
        {
            parts.Add($"previewing first {previewByteCount:N0} of {fileLength:N0} bytes");
        }
        return string.Join(" | ", parts);
    }

    public static string BuildLoadingStatus(long fileLength, int previewByteCount) =>
        previewByteCount >= fileLength
            ? "Text | Loading..."
            : $"Text | Loading first {previewByteCount:N0} of {fileLength:N0} bytes...";
}
