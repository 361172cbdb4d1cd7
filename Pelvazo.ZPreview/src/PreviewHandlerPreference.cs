/*
 * Pairs a handler Id with a PreviewHandlerMode, defaulting to an empty Id.
 */
namespace Pelvazo.ZPreview;

public sealed class PreviewHandlerPreference
{
    public string Id { get; set; } = string.Empty;

    public PreviewHandlerMode Mode { get; set; }
}
