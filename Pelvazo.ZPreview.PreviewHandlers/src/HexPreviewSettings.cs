namespace Pelvazo.ZPreview.PreviewHandlers;

/// <summary>
/// Controls how the ASCII panel represents unprintable byte values.
/// </summary>
public enum HexAsciiMode
{
    /// <summary>
    /// Shows printable ASCII characters and replaces unprintable values with a placeholder.
    /// </summary>
    ReplaceUnprintable,

    /// <summary>
    /// Replaces unprintable values with dots, matching classic hex editor output.
    /// </summary>
    Dots,

    /// <summary>
    /// Renders the byte value inside the ASCII panel.
    /// </summary>
    ValueGlyphs,

    /// <summary>
    /// Renders compact PUA fallback glyphs for unprintable values.
    /// </summary>
    FallbackGlyphs,

    /// <summary>
    /// Uses no encoding: printable ASCII as it is, every other byte as a middle dot.
    /// </summary>
    Hide,

    /// <summary>
    /// Decodes each byte with the OEM code page.
    /// </summary>
    Oem,

    /// <summary>
    /// Decodes each byte with the ANSI code page.
    /// </summary>
    Ansi
}

/// <summary>
/// Stores persisted settings for the built-in hex preview handler.
/// </summary>
public sealed class HexPreviewSettings
{
    public string FontFamily
    {
        get; set;
    } = "Consolas";

    public float FontSizeInPoints
    {
        get; set;
    } = 10f;

    public string FontStyle
    {
        // Stored as the enum name string so it serializes as text.
        get; set;
    } = nameof(System.Drawing.FontStyle.Regular);

    /// <summary>
    /// Gets or sets the rendered number of bytes per hex line.
    /// </summary>
    public int BytesPerLine
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets how the ASCII column represents unprintable byte values.
    /// </summary>
    public HexAsciiMode AsciiMode
    {
        get; set;
    }

    /// <summary>
    /// Gets or sets the selection inspector configuration.
    /// </summary>
    public HexInspectorSettings Inspector
    {
        get; set;
    } = new HexInspectorSettings();

    /// <summary>
    /// Gets or sets whether the inspector pane is visible. If null, defaults to true.
    /// </summary>
    public bool? InspectorVisible
    {
        get; set;
    }
}
