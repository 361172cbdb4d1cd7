namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Contains helpers for hex preview error handling.
/// </summary>
public static class HexPreviewErrorLogic
{
    /// <summary>
    /// Builds a status message for a load error.
    /// </summary>
    public static string BuildLoadErrorStatus(Exception exception)
    {
        // Uses only the exception message, so the status line stays one short line.
        return $"Hex | Error: {exception.Message}";
    }
}
