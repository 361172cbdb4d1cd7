namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// The hex view column that a click or selection belongs to.
/// </summary>
internal enum HexColumnKind
{
    None,
    Hex,
    Ascii
}

internal enum TextScrollCommand
{
    None,
    LineUp,
    LineDown,
    PageUp,
    PageDown,
    Top,
    Bottom,
    LineLeft,
    LineRight
}
