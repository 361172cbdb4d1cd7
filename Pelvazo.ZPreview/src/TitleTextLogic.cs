/*
 * Builds the window caption from a path's last folder name, falling back to the application name
 * alone and adding a frozen prefix.
 */
namespace Pelvazo.ZPreview;

internal static class TitleTextLogic
{
    private const string APPLICATION_TITLE = "ZPreview";

    public static string BuildWindowTitle(string? path, bool frozen)
    {
        // Trimming the trailing separator makes C:\Photos\Trip\ yield Trip rather than an empty
        // name. Frozen then gives "[Frozen] Trip - ZPreview".
        var normalizedPath = string.IsNullOrWhiteSpace(path)
            ? null
            : Path.TrimEndingDirectorySeparator(path);
        var folderName = string.IsNullOrWhiteSpace(normalizedPath)
            ? null
            : Path.GetFileName(normalizedPath);
        var title = string.IsNullOrWhiteSpace(folderName)
            ? APPLICATION_TITLE
            : $"{folderName} - {APPLICATION_TITLE}";
        return frozen ? $"[Frozen] {title}" : title;
    }
}
