/*
 * Picks the handler used for a preview: an enabled handler matching the preferred id, else one
 * matching the remembered id, else the first automatic handler, else the first enabled one.
 */
using Pelvazo.ZPreview.Abstractions;

namespace Pelvazo.ZPreview;

internal static class PreviewHandlerSelectionResolver
{
    public static IPreviewHandler? Resolve(
        IReadOnlyList<IPreviewHandler> enabledHandlers,
        IReadOnlyList<IPreviewHandler> automaticHandlers,
        string? preferredHandlerId,
        string? rememberedHandlerId)
    {
        return ResolveHandlerById(enabledHandlers, preferredHandlerId)
            ?? ResolveHandlerById(enabledHandlers, rememberedHandlerId)
            ?? automaticHandlers.FirstOrDefault()
            ?? enabledHandlers.FirstOrDefault();
    }

    public static IPreviewHandler? ResolveHandlerById(
        IReadOnlyList<IPreviewHandler> handlers,
        string? handlerId)
    {
        // Null or blank ids match nothing; otherwise the first handler whose id is exactly equal,
        // case included, wins.
        return string.IsNullOrWhiteSpace(handlerId)
            ? null
            : handlers.FirstOrDefault(handler => string.Equals(handler.Id, handlerId, StringComparison.Ordinal));
    }
}
