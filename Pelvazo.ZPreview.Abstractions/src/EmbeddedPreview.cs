namespace Pelvazo.ZPreview.Abstractions;

/// <summary>
/// Lets a handler show a file with the other handlers, as the archive preview does for its
/// entries.
/// </summary>
public interface IEmbeddedPreviewProvider
{
    EmbeddedPreviewResult CreatePreview(string filePath, string? preferredHandlerId = null, params string[] excludedHandlerIds);

    IReadOnlyList<IPreviewHandler> GetAvailableHandlers(string filePath, params string[] excludedHandlerIds);
}

/// <summary>
/// A null Handler marks a placeholder control.
/// </summary>
public sealed record EmbeddedPreviewResult(IPreviewHandler? Handler, Control Control, string StatusText);

/// <summary>
/// Used where no host hands in a provider: it offers no handlers and shows a placeholder.
/// </summary>
public sealed class NullEmbeddedPreviewProvider : IEmbeddedPreviewProvider
{
    public static NullEmbeddedPreviewProvider Instance { get; } = new();

    public EmbeddedPreviewResult CreatePreview(string filePath, string? preferredHandlerId = null, params string[] excludedHandlerIds)
    {
        const string message = "No preview available.";
        return new EmbeddedPreviewResult(null, new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = message }, message);
    }

    public IReadOnlyList<IPreviewHandler> GetAvailableHandlers(string filePath, params string[] excludedHandlerIds) => [];
}
