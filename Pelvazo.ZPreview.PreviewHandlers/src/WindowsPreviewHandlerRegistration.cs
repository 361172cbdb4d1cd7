/*
 * Immutable record pairing a handler CLSID, display name and preference flag.
 */
namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Being a record, two instances are equal when all three values match.
/// </summary>
public sealed record WindowsPreviewHandlerRegistration(
    string Clsid,
    string DisplayName,
    bool IsPreferredForFile);
