using System.Text;

namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// An encoding as a combo box shows it: its display name with its web name.
/// </summary>
internal sealed class EncodingDisplayItem(EncodingInfo encodingInfo)
{
    public EncodingInfo EncodingInfo { get; } = encodingInfo;

    public override string ToString() => $"{EncodingInfo.DisplayName} ({EncodingInfo.Name})";
}
