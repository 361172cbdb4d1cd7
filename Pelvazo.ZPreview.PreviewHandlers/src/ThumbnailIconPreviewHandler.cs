/*
 * Offers any existing file as a Thumbnail/Icon preview, but only when the user picks it by hand.
 */
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class ThumbnailIconPreviewHandler : PreviewHandlerBase, IManualSelectionOnlyPreviewHandler
{
    public override string Id => "builtin.thumbicon";
    public override string DisplayName => "Thumbnail/Icon";
    public override int DefaultPriority => 850;
    public bool IsManualSelectionOnly => true;

    public override bool CanPreview(string filePath)
    {
        // Blank paths are refused, and so are paths that are not files, such as folders.
        return !string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath);
    }

    public override Control CreatePreviewControl(string filePath)
    {
        return new ThumbnailIconPreviewControl(filePath);
    }
}
