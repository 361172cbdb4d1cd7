/*
 * Holds a loaded text preview's text, encoding name and counts as one immutable value.
 */
namespace Pelvazo.ZPreview.PreviewHandlers;

internal readonly record struct TextPreviewLoadResult(
    string Text,
    string EncodingWebName,
    long FileLength,
    int PreviewByteCount,
    int LineCount);
