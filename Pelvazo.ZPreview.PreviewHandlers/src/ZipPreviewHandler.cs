/*
 * Offers an archive preview option that accepts existing files the archive source factory
 * recognizes, and creates a ZipPreviewControl for them with the embedded preview provider.
 */
using Pelvazo.ZPreview.Abstractions;
namespace Pelvazo.ZPreview.PreviewHandlers;

public sealed class ZipPreviewHandler : PreviewHandlerBase
{
    private readonly IEmbeddedPreviewProvider _embeddedPreviewProvider;

    public ZipPreviewHandler(IEmbeddedPreviewProvider? embeddedPreviewProvider = null)
    {
        // A missing provider is replaced by the null instance instead of being passed on as null.
        _embeddedPreviewProvider = embeddedPreviewProvider ?? NullEmbeddedPreviewProvider.Instance;
    }

    public override string Id => "builtin.zip";

    public override string DisplayName => "Archive";

    public override int DefaultPriority => 150;

    public override bool CanPreview(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        return ArchivePreviewSourceFactory.CanPreview(filePath);
    }

    public override System.Windows.Forms.Control CreatePreviewControl(string filePath)
    {
        return new ZipPreviewControl(filePath, _embeddedPreviewProvider);
    }
}
